/*
 * Runs one post-install or uninstall step for an install directory. The step is chosen by which
 * option key is present in a dictionary, and most steps start an external installer or
 * registration tool and wait for it to exit. InstallCommands and UninstallCommands test the keys
 * in a fixed order and call a single helper, passing the key's value as that helper's source,
 * target or company id. With no matching key they register or unregister the COM servers and
 * controls under Bin. Most failures are caught, logged through ExceptionControl and shown in a
 * message box instead of being thrown. A pair of registry helpers keeps semicolon-separated
 * directory and company lists in HKLM that install grows and uninstall shrinks.
 */
using System.IO;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using SetupTools;


namespace CompleteInstall
{
    /// <summary>
    /// Every member is static, so the class holds no state of its own. What it changes is
    /// process-wide or machine-wide: the current directory, Environment.ExitCode, files copied to
    /// disk and HKLM values.
    /// </summary>
    public class InstallCmds
    {

        /// <summary>
        /// Fills a caller-supplied buffer with the path of the shell special folder whose id is
        /// nFolder. Passing false for fCreate means the folder is not created when it is absent.
        /// GetSystemDirectory is the only caller.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern Boolean SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, Boolean fCreate);

        /// <summary>
        /// Only the first key that matches, in this order, runs. An options set holding both "OFS"
        /// and "PDF" therefore runs only InstallOFS. The bool results of InstallDebugDependencies
        /// and IncrementOEMRegistry are discarded, so a failure shows only through the helpers' own
        /// messages.
        /// </summary>
        public static void InstallCommands(string install_dir, Dictionary<string, string> options)
        {
            if (options.ContainsKey("KBDBlock"))
            {
                // true selects the /install /silent switches of the keyboard-block installer.
                InstallKBDBlock(true, install_dir);
            }
            else if (options.ContainsKey("OFS"))
            {
                // The option value is the folder holding the OFS setup program. install_dir is
                // passed along as the second argument.
                InstallOFS(options["OFS"], install_dir);
            }
            else if (options.ContainsKey("PDF"))
            {
                // The option value is the folder that holds the PDF installer. install_dir becomes
                // that installer's target directory.
                InstallPDF(options["PDF"], install_dir);
            }
            else if (options.ContainsKey("HardKey"))
            {
                InstallHardKey(install_dir);
            }
            else if (options.ContainsKey("Debug"))
            {
                // The direction is reversed here: the option value is the target root that the
                // debug files are copied into, and install_dir is the source they are copied from.
                InstallDebugDependencies(options["Debug"], install_dir);
            }
            else if (options.ContainsKey("Eval"))
            {
                RunEval(install_dir);
            }
            else if (options.ContainsKey("Registry"))
            {
                // The option value is the company id whose directory list gains install_dir.
                IncrementOEMRegistry(options["Registry"], install_dir);
            }
            else
            {
                // This branch also runs for an empty dictionary and for any key not listed above.
                RegisterFiles(install_dir);
            }
        }

        /// <summary>
        /// Options without an uninstall action (KBDBlock, PDF, HardKey, Debug, Eval) match their
        /// branch and do nothing, so they do not fall through to unregistering files.
        /// </summary>
        public static void UninstallCommands(string install_dir, Dictionary<string, string> options)
        {
            if (options.ContainsKey("KBDBlock"))
            {
            }
            else if (options.ContainsKey("PDF"))
            {
            }
            else if (options.ContainsKey("OFS"))
            {
                // Uninstall tests PDF before OFS, the reverse of install. Because the tests are
                // chained with else-if, a set containing both "KBDBlock" and "OFS" matches the
                // empty KBDBlock branch and uninstalls nothing.
                UninstallOFS(options["OFS"], install_dir);
            }
            else if (options.ContainsKey("HardKey"))
            {
            }
            else if (options.ContainsKey("Debug"))
            {
            }
            else if (options.ContainsKey("Eval"))
            {
            }
            else if (options.ContainsKey("Registry"))
            {
                // Removes install_dir from the company's list. When that leaves the list empty, it
                // also removes the company from the OEM list.
                DecrementOEMRegistry(options["Registry"], install_dir);
            }
            else
            {
                // Default branch, mirroring the RegisterFiles default on install.
                UnRegisterFiles(install_dir);
            }
        }

        /// <summary>
        /// Starts the executable under path\Bin with /install and blocks until it exits. The exit
        /// code is never read. Any exception, such as a missing executable, lands in the catch,
        /// which logs the error and shows a fixed message.
        /// </summary>
        public static void RunEval(string path)
        {
            Process startProc = null;

            try
            {
                string exe = System.IO.Path.Combine(path, "Bin\\" + "Studio Manager.exe");
                startProc = Process.Start(exe, " /install");
                startProc.WaitForExit();
            }
            catch
            {
                Exception TE = new Exception("Could not run Studio Manager.exe");
                ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                EC.WriteLog();
                MessageBox.Show("Error in CompleteInstall.exe: Could not run Studio Manager.exe");
            }
        }

        /// <summary>
        /// Tries the x64 installer first and falls back to the x86 one whenever starting it or
        /// waiting on it throws. A missing x64 file is therefore handled the same way as a machine
        /// that cannot run it.
        /// </summary>
        public static void InstallKBDBlock(bool instAux, string path)
        {
            Process startProc = null;
            string args = null;
            string exe = System.IO.Path.Combine(path, "Redist\\KBDBlock\\kbdblockinstallx64\\KBDBLOCKINSTALL.EXE");
            if (instAux)
            {
                // install
                args = " /install /silent";
            }
            else
            {
                // uninstall
                args = " /uninstall /silent";
            }

            // Only an exception triggers the fallback. If the x64 installer starts and exits with
            // a failure code, the x86 installer is not tried.
            try
            {
                startProc = Process.Start(exe, args);
                startProc.WaitForExit();
            }
            catch
            {
                //we are not on a 64bit machine try 32bit
                try
                {
                    // The fallback reuses args, so it runs in the same direction as the first
                    // attempt.
                    exe = System.IO.Path.Combine(path, "Redist\\KBDBlock\\kbdblockinstallx86\\KBDBLOCKINSTALL.EXE");
                    startProc = Process.Start(exe, args);
                    startProc.WaitForExit();
                }
                catch
                {
                    //do not report exceptions on uninstall!!!
                    if (args.Contains("/uninstall"))
                        return;

                    // install
                    Exception TE = new Exception("Could not install KBDBlock");
                    ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                    EC.WriteLog();
                    MessageBox.Show("Error in CompleteInstall.exe: Could not install KBDBlock");
                }
            }
        }

        /// <summary>
        /// Checks the folder first and then the setup file, naming whichever one is missing in a
        /// message box without logging it. Only a failure to start the setup or wait on it is
        /// written through ExceptionControl.
        /// </summary>
        public static void InstallOFS(string sourceDir, string installPath)
        {
            Process startProc = null;
            string caption = "CompleteInstall.exe";
            string args = null;
            string fileName = System.IO.Path.Combine(sourceDir, "silentsetup.exe");
            string relativeFileName = ".\\silentsetup.exe";
            // Checking the folder first makes the message name the folder when it is absent and
            // the full file path otherwise.
            if (System.IO.Directory.Exists(sourceDir))
            {
                if (System.IO.File.Exists(fileName))
                {
                    try
                    {
                        // The process-wide current directory is switched so the relative name
                        // .\silentsetup.exe resolves inside sourceDir. It stays switched after
                        // return, so any later relative path in this process resolves against
                        // sourceDir.
                        System.IO.Directory.SetCurrentDirectory(sourceDir);
                        args = " TLXCDOFS 12345678912 C:";
                        // The argument string is passed to the setup as is. The setup's exit code
                        // is not checked, so only a failure to start it is reported.
                        startProc = Process.Start(relativeFileName, args);
                        startProc.WaitForExit();

                    }
                    catch
                    {
                        Exception TE = new Exception("Could not install OFS");
                        ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                        EC.WriteLog();
                        MessageBox.Show("Error in CompleteInstall.exe: Could not install OFS", caption);
                    }
                }
                else
                {
                    MessageBox.Show("Error in CompleteInstall.exe: Could not find path to OFS installer: " + fileName, caption);
                }
            }
            else
            {
                MessageBox.Show("Error in CompleteInstall.exe: Could not find path to OFS installer: " + sourceDir, caption);
            }
        }

        /// <summary>
        /// Mirrors InstallOFS: same folder and file checks, same current-directory switch and
        /// relative start. Only the /u argument and the message texts differ.
        /// </summary>
        public static void UninstallOFS(string sourceDir, string installPath)
        {
            Process startProc = null;
            string caption = "CompleteInstall.exe";
            string args = null;
            string fileName = System.IO.Path.Combine(sourceDir, "silentsetup.exe");
            string relativeFileName = ".\\silentsetup.exe";
            if (System.IO.Directory.Exists(sourceDir))
            {
                if (System.IO.File.Exists(fileName))
                {
                    try
                    {
                        // Required before the start below for the same reason as in InstallOFS,
                        // and it likewise stays in effect after return.
                        System.IO.Directory.SetCurrentDirectory(sourceDir);
                        args = " /u";
                        startProc = Process.Start(relativeFileName, args);
                        startProc.WaitForExit();

                    }
                    catch
                    {
                        Exception TE = new Exception("Could not uninstall OFS");
                        ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                        EC.WriteLog();
                        MessageBox.Show("Error in CompleteInstall.exe: Could not uninstall OFS", caption);
                    }
                }
                else
                {
                    MessageBox.Show("Error in CompleteInstall.exe: Could not find path to OFS installer: " + fileName, caption);
                }
            }
            else
            {
                MessageBox.Show("Error in CompleteInstall.exe: Could not find path to OFS installer: " + sourceDir, caption);
            }
        }

        /// <summary>
        /// When novapk.exe is absent from installerPath, the method returns quietly with no
        /// message. Otherwise it runs the installer silently into installPath. If the installer
        /// exits with 3010, that code is copied to Environment.ExitCode so this process reports the
        /// same value to whatever launched it.
        /// </summary>
        public static void InstallPDF(string installerPath, string installPath)
        {
            Process startProc = null;
            string args = null;
            string exe = System.IO.Path.Combine(installerPath, "novapk.exe");
            if (System.IO.File.Exists(exe))
            {
                // Each value is wrapped in double quotes so names and paths containing spaces stay
                // one argument. For example, installPath C:\Program Files\X becomes
                // /DIR="C:\Program Files\X". The /RESTARTEXITCODE=3010 switch asks for the same
                // code that the check below looks for.
                args = @" /Log /ApplicationName=" + @"""Studio""" + @" /CompanyName=" + @"""BRADARIA""" +
                        @" /SP- /VERYSILENT /SUPPRESSMSGBOXES /NOCANCEL /NORESTART /RESTARTEXITCODE=3010 /RegisterWin32COM " +
                        @" /NOICONS /DIR=" + @"""" + installPath + @"""" +
                        @" /PrinterName=" + @"""Studio PDF2""";

                try
                {
                    startProc = Process.Start(exe, args);
                    startProc.WaitForExit();
                    // Only 3010 is forwarded. Any other exit code, including failures, leaves
                    // Environment.ExitCode as it was.
                    if (startProc.ExitCode == 3010)
                    {
                        Environment.ExitCode = 3010;
                    }
                }
                catch
                {
                    Exception TE = new Exception("Could not install PDF");
                    ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                    EC.WriteLog();

                    MessageBox.Show("Error in CompleteInstall.exe: Could not install PDF");
                }
            }

        }

        /// <summary>
        /// Runs unins000.exe found directly in path with silent, no-restart switches and waits for
        /// it to exit. When that file is missing, nothing happens and no message is shown.
        /// </summary>
        public static void UninstPDF(string path)
        {
            Process startProc = null;
            string args = null;
            string exe = System.IO.Path.Combine(path, "unins000.exe");
            if (System.IO.File.Exists(exe))
            {
                args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";

                try
                {
                    startProc = Process.Start(exe, args);
                    startProc.WaitForExit();
                }
                catch
                {
                    Exception TE = new Exception("Could not uninstall PDF");
                    ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                    EC.WriteLog();

                    MessageBox.Show("Error in CompleteInstall.exe: Could not uninstall PDF");
                }
            }
        }

        /// <summary>
        /// Runs the REGINI tool in Bin\PROTEQ, giving it the ini file there, and waits for it to
        /// exit. The exe path is absolute; only the ini argument depends on the directory switch,
        /// which stays in effect after return.
        /// </summary>
        public static void InstallHardKey(string path)
        {
            Process startProc = null;
            string exe = System.IO.Path.Combine(path, "Bin\\PROTEQ\\REGINI.exe");
            // The ini name is relative, so REGINI is started in the PROTEQ folder to resolve it.
            string args = " PROTEQ.ini";
            try
            {
                // This must run before Process.Start. If the folder does not exist, it throws and
                // the catch reports the failure without starting the tool.
                System.IO.Directory.SetCurrentDirectory(System.IO.Path.Combine(path, "Bin\\PROTEQ"));
                startProc = Process.Start(exe, args);
                startProc.WaitForExit();
            }
            catch
            {
                Exception TE = new Exception("Could not install the HardKey");
                ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                EC.WriteLog();

                MessageBox.Show("Error in CompleteInstall.exe: Could not install the HardKey");
            }
        }

        /// <summary>
        /// Registers components in a fixed order: the HDA OPC server, the OPC registration tool,
        /// the OLE server registration tool, the SMA server, and then nine controls and DLLs
        /// through regsvr32. Each step has its own try block, so a failure is logged and shown and
        /// the next step still runs. The OEM value read from Program Settings.ini switches only the
        /// first two steps to OEM-specific executables.
        /// </summary>
        public static void RegisterFiles(string path)
        {
            // Register HDAOPCSERVER.EXE
            Process startProc = null;
            string exe = null;
            string targetFile = null;
            string pathToFile = null;
            string OEMcompany = null;

            pathToFile = System.IO.Path.Combine(path, "Bin\\" + "Program Settings.ini");
            // Reads the Company key in the OEM section. This call sits outside every try block, so
            // an exception from it ends the method before anything is registered.
            OEMcompany = CoreFunctions.IniReadValue("OEM", "Company", pathToFile, "");

            try
            {
                // String != is an ordinal, case-sensitive comparison. Any value that differs from
                // the fixed name, even only in letter case, takes the standard executables.
                if (OEMcompany != "Fluke")
                {
                    exe= System.IO.Path.Combine(path, "Bin\\HDAOPCSERVER.EXE");
                    startProc= Process.Start(exe, " -RegServer");
                    startProc.WaitForExit();
                }
                else
                {
                    exe= System.IO.Path.Combine(path, "Bin\\FlukeHDAOPCServer.EXE");
                    startProc= Process.Start(exe, " -RegServer");
                    startProc.WaitForExit();
                }
            }
            catch
            {
                Exception TE = new Exception("Could not register HDAOPCSERVER");
                ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                EC.WriteLog();

                MessageBox.Show("Error in CompleteInstall.exe: Could not register HDAOPCSERVER");
            }

            // Register OPCServerReg.exe
            try
            {
                if (OEMcompany != "Fluke")
                {
                    exe= System.IO.Path.Combine(path, "Bin\\OPCServerReg.exe");
                    startProc= Process.Start(exe, " /s");
                    startProc.WaitForExit();
                }
                else
                {
                    exe= System.IO.Path.Combine(path, "Bin\\FlukeOPCServerReg.exe");
                    startProc= Process.Start (exe, " /s");
                    startProc.WaitForExit();
                }
            }
            catch
            {
                Exception TE = new Exception("Could not register OPCServerReg.exe");
                ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                EC.WriteLog();

                MessageBox.Show("Error in CompleteInstall.exe: Could not register OPCServerReg.exe");
            }

            // Register StudioOleServerReg.exe
            try
            {
                exe = System.IO.Path.Combine(path, "Bin\\StudioOleServerReg.exe");
                startProc = Process.Start(exe, " /s");
                startProc.WaitForExit();
            }
            catch
            {
                Exception TE = new Exception("Could not register StudioOleServerReg.exe");
                ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                EC.WriteLog();

                MessageBox.Show("Error in CompleteInstall.exe: Could not register StudioOleServerReg.exe");
            }

            // Register SMAServer.exe
            try
            {
                exe = System.IO.Path.Combine(path, "Bin\\SMAServer.exe");
                startProc= Process.Start(exe, " /RegServer");
                startProc.WaitForExit();
            }
            catch
            {
                Exception TE = new Exception("Could not register SMAServer");
                ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                EC.WriteLog();

                MessageBox.Show("Error in CompleteInstall.exe: Could not register SMAServer");
            }

            // Register files with regsvr32.exe
            List<string> fileNames = new List<string>();
            // These are the same nine names in the same order as the list in UnRegisterFiles. A
            // name added to only one list would be registered but never unregistered, or the
            // reverse.
            fileNames.Add("Treeview.ocx");
            fileNames.Add("ISSymbol.ocx");
            fileNames.Add("PMControl.ocx");
            fileNames.Add("StOleProxy.dll");
            fileNames.Add("StudioDateTimePicker.ocx");
            fileNames.Add("StudioEdit.ocx");
            fileNames.Add("StudioHstServer.dll");
            fileNames.Add("StudioTabBar.ocx");
            fileNames.Add("StudioTreeView.ocx");
            foreach (string fileName in fileNames)
            {
                try
                {
                    // The path is quoted because the install directory may contain spaces. The /s
                    // switch keeps regsvr32 from showing its own message boxes.
                    targetFile = System.IO.Path.Combine(path, "Bin\\" + fileName);
                    string fileArgs = "/s \"" + targetFile + "\"";
                    System.Diagnostics.Process regProc = new System.Diagnostics.Process();

                    regProc.StartInfo.FileName = "regsvr32.exe";
                    regProc.StartInfo.Arguments = fileArgs;
                    // UseShellExecute false is needed for CreateNoWindow and output redirection to
                    // take effect. regsvr32.exe is then found through the normal executable search
                    // path.
                    regProc.StartInfo.UseShellExecute = false;
                    regProc.StartInfo.CreateNoWindow = true;
                    regProc.StartInfo.RedirectStandardOutput = true;
                    regProc.Start();
                    // regsvr32's exit code is not inspected. A registration that fails but still
                    // exits normally goes unreported; only exceptions reach the catch.
                    regProc.WaitForExit();
                    // Releases the process handle before the next file starts.
                    regProc.Close();
                }
                catch
                {
                    Exception TE = new Exception("Could not register " + fileName);
                    ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                    EC.WriteLog();

                    MessageBox.Show("Error in CompleteInstall.exe: Could not register " + fileName);
                }
            }
        }

        /// <summary>
        /// Reverse counterpart of RegisterFiles. It reads the same INI value to choose the same
        /// executables and walks the same regsvr32 list, each step in its own try block so a
        /// failure does not stop the rest.
        /// </summary>
        public static void UnRegisterFiles(string path)
        {
            // Unregister HDAOPCSERVER.EXE
            Process startProc = null;
            string exe = null;
            string targetFile = null;
            string pathToFile = null;
            string OEMcompany = null;

            pathToFile = System.IO.Path.Combine(path, "Bin\\" + "Program Settings.ini");
            OEMcompany = CoreFunctions.IniReadValue("OEM", "Company", pathToFile, "");

            try
            {
                // Must pick the same executable that RegisterFiles registered. Otherwise the
                // server registered on install is not the one removed here.
                if (OEMcompany != "Fluke")
                {
                    exe = System.IO.Path.Combine(path, "Bin\\HDAOPCSERVER.EXE");
                    startProc = Process.Start(exe, " -UnRegServer");
                    startProc.WaitForExit();
                }
                else
                {
                    exe = System.IO.Path.Combine(path, "Bin\\FlukeHDAOPCServer.EXE");
                    startProc = Process.Start(exe, " -UnRegServer");
                    startProc.WaitForExit();
                }
            }
            catch
            {
                Exception TE = new Exception("Could not unregister HDAOPCSERVER");
                ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                EC.WriteLog();

                MessageBox.Show("Error in CompleteInstall.exe: Could not unregister HDAOPCSERVER");
            }

            // Unregister OPCServerReg.exe
            try
            {
                if (OEMcompany != "Fluke")
                {
                    exe = System.IO.Path.Combine(path, "Bin\\OPCServerReg.exe");
                    // On uninstall the OPC registration tool gets -UnRegServer together with /s;
                    // on install it gets /s alone.
                    startProc = Process.Start(exe, " -UnRegServer /s");
                    startProc.WaitForExit();
                }
                else
                {
                    exe = System.IO.Path.Combine(path, "Bin\\FlukeOPCServerReg.exe");
                    startProc = Process.Start(exe, " -UnRegServer /s");
                    startProc.WaitForExit();
                }
            }
            catch
            {
                Exception TE = new Exception("Could not unregister OPCServerReg.exe");
                ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                EC.WriteLog();

                MessageBox.Show("Error in CompleteInstall.exe: Could not unregister OPCServerReg.exe");
            }

            // Unregister files with regsvr32.exe
            List<string> fileNames = new List<string>();
            fileNames.Add("Treeview.ocx");
            fileNames.Add("ISSymbol.ocx");
            fileNames.Add("PMControl.ocx");
            fileNames.Add("StOleProxy.dll");
            fileNames.Add("StudioDateTimePicker.ocx");
            fileNames.Add("StudioEdit.ocx");
            fileNames.Add("StudioHstServer.dll");
            fileNames.Add("StudioTabBar.ocx");
            fileNames.Add("StudioTreeView.ocx");
            foreach (string fileName in fileNames)
            {
                try
                {
                    targetFile = System.IO.Path.Combine(path, "Bin\\" + fileName);
                    // /u switches regsvr32 to unregistering, and /s keeps it silent.
                    string fileArgs = "/s /u \"" + targetFile + "\"";
                    System.Diagnostics.Process regProc = new System.Diagnostics.Process();

                    regProc.StartInfo.FileName = "regsvr32.exe";
                    regProc.StartInfo.Arguments = fileArgs;
                    regProc.StartInfo.UseShellExecute = false;
                    regProc.StartInfo.CreateNoWindow = true;
                    regProc.StartInfo.RedirectStandardOutput = true;
                    regProc.Start();
                    regProc.WaitForExit();
                    regProc.Close();
                }
                catch
                {
                    Exception TE = new Exception("Could not unregister " + fileName);
                    ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                    EC.WriteLog();

                    MessageBox.Show("Error in CompleteInstall.exe: Could not unregister " + fileName);
                }
            }

        }

        /// <summary>
        /// Asks shell32 for the special folder with id 0x0029, using a 260-character buffer, the
        /// MAX_PATH size that the API expects for lpszPath. The API's boolean result is ignored. If
        /// nothing is written to the buffer, an empty string comes back, which InstallComFile
        /// treats as an error.
        /// </summary>
        static string GetSystemDirectory()
        {
            StringBuilder path = new StringBuilder(260);
            SHGetSpecialFolderPath(IntPtr.Zero, path, 0x0029, false);
            return path.ToString();
        }

        /// <summary>
        /// Builds a four-part dotted version from the numeric file-version fields. For example,
        /// major 15, minor 0, build 4420 and private 1017 give "15.0.4420.1017". The out value is
        /// reset first, so a false return never leaves a stale version behind.
        /// </summary>
        static bool GetFileVersion(out string fileVersion, string filePath)
        {
            fileVersion = "";
            if (String.IsNullOrEmpty(filePath))
                // Parameter Error
                return false;

            // Checking existence first makes a missing file return false. Without it,
            // GetVersionInfo would throw.
            if (!File.Exists(filePath))
                return false;

            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(filePath);
            if (fileInfo == null)
                return false;

            fileVersion = fileInfo.FileMajorPart.ToString();
            fileVersion += "." + fileInfo.FileMinorPart.ToString();
            fileVersion += "." + fileInfo.FileBuildPart.ToString();
            fileVersion += "." + fileInfo.FilePrivatePart.ToString();

            return true;
        }

        /// <summary>
        /// Opens an HKLM subkey read-only, reads one value expected to hold a file path, and
        /// returns that file's version. A missing key, a missing value or a file with no readable
        /// version all return false.
        /// </summary>
        static bool GetFileVersionFromRegistry(out string fileVersion, string keyName, string valueName)
        {
            fileVersion = "";
            Microsoft.Win32.RegistryKey pathKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName);
            if (pathKey == null)
                return false;

            object registryValue = pathKey.GetValue(valueName);
            // The key is closed as soon as the value is read, so the handle is not held during the
            // file check.
            pathKey.Close();
            if (registryValue == null)
                return false;

            string filePath = registryValue.ToString();

            if (!GetFileVersion(out fileVersion, filePath))
                return false;

            return true;
        }

        /// <summary>
        /// Reads the key's default, unnamed value. That is where InprocServer32 and LocalServer32
        /// keys store the server's file path.
        /// </summary>
        static bool GetFileVersionFromRegistry(out string fileVersion, string keyName)
        {
            return GetFileVersionFromRegistry(out fileVersion, keyName, "");
        }

        /// <summary>
        /// Compares parts as integers from left to right and returns their difference; callers use
        /// only its sign. For example, "10.0.1" vs "9.9.9" returns 10 - 9 = 1. When every shared
        /// part matches, the string with more parts is greater: "1.2" vs "1.2.0" returns 2 - 3 =
        /// -1.
        /// </summary>
        static int CompareFileVersion(string version1, string version2)
        {
            string[] v1Values = version1.Split('.');
            string[] v2Values = version2.Split('.');
            int length = Math.Min(v1Values.GetLength(0), v2Values.GetLength(0));

            int v1Value = 0;
            int v2Value = 0;

            for (int idx = 0; idx < length; ++idx)
            {
                // A part that is not a plain integer, such as "4a", counts as 0. So "1.4a"
                // compares equal to "1.0".
                if (!int.TryParse(v1Values[idx], out v1Value))
                    v1Value = 0;

                if (!int.TryParse(v2Values[idx], out v2Value))
                    v2Value = 0;

                if (v1Value != v2Value)
                    return v1Value - v2Value;
            }

            return v1Values.GetLength(0) - v2Values.GetLength(0);
        }

        /// <summary>
        /// Optionally copies the file into the folder from GetSystemDirectory, overwriting any file
        /// of the same name there, and then registers or unregisters it. Files ending in ".exe" run
        /// themselves with /regserver or /unregserver; anything else goes through regsvr32
        /// silently. It returns false only for an empty path, an empty file name or an empty folder
        /// path. Copy and start failures throw to the caller, and the tool's exit code is never
        /// read.
        /// </summary>
        static bool InstallComFile(string filePath, bool register, bool copyToSystem)
        {
            if (String.IsNullOrEmpty(filePath))
                return false;

            filePath.Trim();
            filePath.ToLower();

            if (copyToSystem)
            {
                // The file name is the text after the last backslash, so "D:\t\bin\pdm.dll" gives
                // "pdm.dll". A path ending in a backslash leaves an empty last part and returns
                // false.
                string[] pathParts = filePath.Split('\\');
                int count = pathParts.GetLength(0);
                if (count <= 0)
                    return false;

                string fileName = pathParts[count - 1];
                if (String.IsNullOrEmpty(fileName))
                    return false;

                string systemPath = GetSystemDirectory();
                if (String.IsNullOrEmpty(systemPath))
                    return false;

                systemPath += "\\" + fileName;

                File.Copy(filePath, systemPath, true);
                // From here on the system-folder copy is what gets registered, not the original
                // file.
                filePath = systemPath;
            }

            StringBuilder args = new StringBuilder();
            string exe = "";
            bool isExecutable = filePath.EndsWith(".exe");
            if (isExecutable)
            {
                exe = filePath;
                args.Append(register ? " /regserver" : " /unregserver");
            }
            else
            {
                exe = "regsvr32.exe";
                args.Append("\"" + filePath + "\"");
                // For a DLL or control, /s registers silently and /s /u unregisters silently.
                args.Append(register ? " /s" : " /s /u");
            }

            Process startProc = null;
            startProc = Process.Start(exe, args.ToString());
            startProc.WaitForExit();
            return true;
        }

        /// <summary>
        /// Copies three debugger files from path\bin into target\bin and maps each copy to the HKLM
        /// COM key that names its currently registered file. A file is registered from a
        /// system-folder copy only when no registered version can be read or the copied file is
        /// newer. Per-file failures set the result to false and trigger one summary message at the
        /// end. Any exception, such as a missing source file, is logged and shown and returns false
        /// at once.
        /// </summary>
        public static bool InstallDebugDependencies(string target, string path)
        {
            bool res = true;

            //Install debug dependencies 
            // The files are copied to the target folder and each one is registered
            // unless the registered version is the same or newer
            try
            {
                Dictionary<string, string> fileKeyValues = new Dictionary<string, string>();

                // target\bin is created first because File.Copy does not create missing folders.
                string targetDir = target + "\\" + "bin";
                if (!Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir);

                string relPath = "bin\\pdm.dll";
                string sourceFile = System.IO.Path.Combine(path, relPath);
                string targetFile = System.IO.Path.Combine(target, relPath);
                // Overwrite is true, so a rerun replaces copies left by an earlier run instead of
                // throwing.
                File.Copy(sourceFile, targetFile, true);

                relPath = "bin\\mdm.exe";
                sourceFile = System.IO.Path.Combine(path, relPath);
                targetFile = System.IO.Path.Combine(target, relPath);
                File.Copy(sourceFile, targetFile, true);

                relPath = "bin\\msdbg2.dll";
                sourceFile = System.IO.Path.Combine(path, relPath);
                targetFile = System.IO.Path.Combine(target, relPath);
                File.Copy(sourceFile, targetFile, true);

                // Keys are the copied file paths. Values are the registry subkeys whose default
                // value points at the currently registered file.
                fileKeyValues[target + "\\bin\\pdm.dll"] = "SOFTWARE\\Classes\\CLSID\\{78A51822-51F4-11D0-8F20-00805F2CD064}\\InprocServer32";

                fileKeyValues[target + "\\bin\\mdm.exe"] = "SOFTWARE\\Classes\\CLSID\\{0C0A3666-30C9-11D0-8F20-00805F2CD064}\\LocalServer32";

                // The third file's class id is not fixed. It is read from the default value of an
                // interface's ProxyStubClsid32 key. When that key or value is missing, the map
                // gets an empty key name, which the loop treats as nothing registered, so the file
                // is always registered.
                using (Microsoft.Win32.RegistryKey proxyStubKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Classes\\Interface\\{51973C2A-CB0C-11D0-B5C9-00A0244A0E7A}\\ProxyStubClsid32"))
                {
                    string stubClsid = null;
                    if (proxyStubKey != null)
                    {
                        Object value = proxyStubKey.GetValue("");
                        if (value != null)
                            stubClsid = value.ToString();
                    }

                    fileKeyValues[target + "\\bin\\msdbg2.dll"] = String.IsNullOrEmpty(stubClsid) ? "" : "SOFTWARE\\Classes\\CLSID\\" + stubClsid + "\\InprocServer32";
                }

                string fileVersionInFolder = "";
                string fileVersionInRegistry = "";

                foreach (KeyValuePair<string, string> fileKeyValue in fileKeyValues)
                {
                    string filePath = fileKeyValue.Key;
                    string keyName = fileKeyValue.Value;

                    if (!String.IsNullOrEmpty(keyName) && GetFileVersionFromRegistry(out fileVersionInRegistry, keyName))
                    {
                        if (!GetFileVersion(out fileVersionInFolder, filePath))
                        {
                            // A copied file whose version cannot be read counts as a failure and
                            // is not registered, but the loop carries on with the other files.
                            MessageBox.Show("Error in CompleteInstall.exe (InstallDebugDependencies): \n Could not get the file version for the following file:\n" + filePath);
                            res = false;
                            continue;
                        }

                        if (CompareFileVersion(fileVersionInFolder, fileVersionInRegistry) <= 0)
                            continue;
                    }

                    // res can only go from true to false here, so one failed file keeps the whole
                    // result false.
                    res = InstallComFile(filePath, true/*register*/, true/*copyTosystem*/) ? res : false;
                }

            }
            catch (Exception ex)
            {
                // This path returns before the summary message below. Per-file messages from
                // earlier iterations may already have been shown.
                Exception TE = new Exception("Failed to install debug dependencies: " + ex.Message);
                ExceptionControl EC = new ExceptionControl(TE, "InstallDebugDependencies");
                EC.WriteLog();
                MessageBox.Show("Error in CompleteInstall.exe (InstallDebugDependencies): \n" + TE.Message);
                return false;
            }

            // Display the failure message if needed
            if (!res)
                MessageBox.Show("Error in CompleteInstall.exe:\nFail to install debug dependencies!");

            return res;
        }

        public static bool UninstallDebugDependencies(string path)
        {
            return true;
        }



        /// <summary>
        /// Rebuilds the list without any entry equal to item, using an exact, case-sensitive match,
        /// so every duplicate goes in one call. For example, "A;B;A;C" minus "A" builds ";B;C", and
        /// stripping the leading separator gives "B;C". Removing the only entry returns "".
        /// </summary>
        static string RemoveItemFromStringList(string list, string item, char separator)
        {
            string[] words = list.Split(separator);
            string newList = "";
            foreach (string w in words)
            {
                if (item != w)
                {
                    newList += separator + w;
                }
            }
            //delete separator from first position
            if (newList != "" && newList[0] == separator)
                newList = newList.Remove(0, 1);

            return newList;
        }

        /// <summary>
        /// Appends without checking for duplicates, leaving that to callers. For example, "" plus
        /// "X" gives "X", and "A;B" plus "X" gives "A;B;X".
        /// </summary>
        static string AddItemToStringList(string list, string item, char separator)
        {
            string newList = list;
            if (list != "")
                newList += separator;

            newList += item;

            return newList;
        }

        /// <summary>
        /// Records install_dir for a company under the InstalledOEMs key in HKLM. The value
        /// "&lt;id&gt;_Directories" holds that company's semicolon-separated directories, and
        /// "OEMs" holds the list of companies. The company joins OEMs only when its directory list
        /// is empty before this call, so its first directory also registers the company. Any
        /// exception is logged and shown, and the method returns false.
        /// </summary>
        static bool IncrementOEMRegistry(string company_id, string install_dir)
        {
            string err;
            // Empty input shows a message and returns false before the registry is touched.
            if (install_dir == "" || company_id == "")
            {
                err = "Could not remove common registry (Company ID: " + company_id + "). Invalid Parameters.";

                MessageBox.Show(err);
                return false;
            }

            String root_key_name = @"SOFTWARE\Studio\InstalledOEMs";
            String oems_key_name = @"OEMs";
            // Company id 42, for example, gives the value name "42_Directories".
            String company_directories_key_name = company_id + "_Directories";

            try
            {
                //Open and create keys if not exist
                Microsoft.Win32.RegistryKey root_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(root_key_name, true);
                // The key is opened writable because SetValue follows. CreateSubKey also returns a
                // writable key when the root does not exist yet.
                if (root_key == null)
                    root_key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(root_key_name);

                //read company directories value
                string directories_list = "";
                // The (string) cast below throws for a value of another registry type, such as a
                // DWORD, and the catch reports that.
                object value = root_key.GetValue(company_directories_key_name);
                if (value != null)
                    directories_list = (string)value;

                // Trace: the first install for company 42 finds no "42_Directories", so 42 is
                // appended to OEMs, for example "7" becomes "7;42". A second directory for 42
                // skips this step.
                if (directories_list == "")
                {
                    string oems_list = "";
                    value = root_key.GetValue(oems_key_name);
                    if (value != null)
                        oems_list = (string)value;

                    oems_list = AddItemToStringList(oems_list, company_id, ';');
                    root_key.SetValue(oems_key_name, oems_list);
                }

                // A directory is added only when it is not already an entry of the list, so
                // running the same install twice does not record it twice.
                if (Array.IndexOf(directories_list.Split(';'), install_dir) < 0)
                {
                    // The updated directory list is written back only when the directory was
                    // actually added.
                    directories_list = AddItemToStringList(directories_list, install_dir, ';');
                    root_key.SetValue(company_directories_key_name, directories_list);
                }

                root_key.Close();
            }
            catch (Exception ex)
            {
                string errMsg = "Could not add common registry (Company ID: " + company_id + ").";
                Exception TE = new Exception(errMsg, ex);
                ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                EC.WriteLog();

                MessageBox.Show(errMsg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Undoes IncrementOEMRegistry: removes install_dir from the company's directory list and,
        /// when that list becomes empty, removes the company from OEMs. Unlike the increment, it
        /// never creates anything. A missing root key, directory value or OEMs value shows a
        /// message and returns false.
        /// </summary>
        static bool DecrementOEMRegistry(string company_id, string install_dir)
        {
            string err;
            if (install_dir == "" || company_id == "")
            {
                err = "Could not remove common registry (Company ID: " + company_id + "). Invalid Parameters.";

                MessageBox.Show(err);
                return false;
            }

            String root_key_name = @"SOFTWARE\Studio\InstalledOEMs";
            String oems_key_name = @"OEMs";
            String company_directories_key_name = company_id + "_Directories";

            try
            {
                //Open the key
                Microsoft.Win32.RegistryKey root_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(root_key_name, true);
                // A missing root key means nothing was ever recorded, so there is nothing to
                // remove and no key to close.
                if (root_key == null)
                {
                    err = "Could not remove common registry (Company ID: " + company_id + ") key does not exist.";
                    MessageBox.Show(err);
                    return false;
                }

                //read company directories value
                object value = root_key.GetValue(company_directories_key_name);
                if (value == null)
                {
                    err = "Could not remove common registry (Company ID: " + company_id + ") directories does not exist.";
                    MessageBox.Show(err);
                    root_key.Close();
                    return false;
                }

                string directories_list = (string)value;
                // The match is exact. An entry that differs in letter case or by a trailing
                // backslash stays in the list, and if the directory was recorded twice, both
                // copies go.
                directories_list = RemoveItemFromStringList(directories_list, install_dir, ';');

                // Trace: the list "D1" minus "D1" gives "", so company 42 is dropped from OEMs,
                // for example "7;42" becomes "7".
                if (directories_list == "")
                {
                    value = root_key.GetValue(oems_key_name);
                    if (value == null)
                    {
                        err = "Could not remove common registry (Company ID: " + company_id + ") OEMs does not exist.";
                        MessageBox.Show(err);
                        root_key.Close();
                        return false;
                    }

                    string oems_list = (string)value;
                    oems_list = RemoveItemFromStringList(oems_list, company_id, ';');

                    root_key.SetValue(oems_key_name, oems_list);
                }

                // The directory value is written even when empty. The next IncrementOEMRegistry
                // then reads "" and adds the company back to OEMs.
                root_key.SetValue(company_directories_key_name, directories_list);

                root_key.Close();
            }
            catch (Exception ex)
            {
                string errMsg = "Could not remove common registry (Company ID: " + company_id + ").";
                Exception TE = new Exception(errMsg, ex);
                ExceptionControl EC = new ExceptionControl(TE, "CompleteInstall");
                EC.WriteLog();

                MessageBox.Show(errMsg);
                return false;
            }
            return true;
        }
    }
}

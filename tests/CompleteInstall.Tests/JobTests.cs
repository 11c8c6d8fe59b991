/*
 * Drives the built installer end to end: xUnit makes a new instance for each test, so every test
 * gets its own SampleInstall tree, and Dispose removes that tree afterwards. A test runs the
 * program one or more times with installPath plus job options, then checks the ordered
 * "name|arguments" starts, their working folders, the log text or the recorded registry values.
 * Each Run replaces Started, Folders and Log, so an assertion only sees the run just before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CompleteInstall.Tests
{
    /// <summary>
    /// One test for each job of shared/JOBS.md, then the rules they rest on. Each test gets its
    /// own sample install tree.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The expected registration order: Regsvr32 turns each name into one start in this order,
        /// so reordering the array changes what the register and uninstall tests demand.
        /// </summary>
        static readonly string[] Controls = { "Treeview.ocx", "ISSymbol.ocx", "PMControl.ocx", "StOleProxy.dll",
            "StudioDateTimePicker.ocx", "StudioEdit.ocx", "StudioHstServer.dll", "StudioTabBar.ocx", "StudioTreeView.ocx" };

        readonly SampleInstall tree = new SampleInstall();
        readonly string installPath;

        public JobTests()
        {
            // The trailing space lets a test append options directly, e.g. installPath + "-h"
            // gives "/installpath=<T> -h".
            installPath = "/installpath=" + tree.T + " ";
        }

        public void Dispose()
        {
            // The recursive delete also removes the per-run temp folders and anything a test moved
            // or created under Root.
            Directory.Delete(tree.Root, true);
        }

        List<string> Regsvr32(string switches)
        {
            // Builds the exact text each start must show, separators included, e.g. "/s" gives
            // "regsvr32.exe|/s <T>/Bin\Treeview.ocx" first.
            return Controls.Select(c => "regsvr32.exe|" + switches + " " + tree.T + "/Bin\\" + c).ToList();
        }

        [Fact]
        public void Register_StartsTheServersThenRegsvr32ForEachControl()
        {
            tree.Run(installPath);
            List<string> expected = new List<string> { "HDAOPCSERVER.EXE|-RegServer", "OPCServerReg.exe|/s",
                "StudioOleServerReg.exe|/s", "SMAServer.exe|/RegServer" };
            // Assert.Equal on sequences checks both count and order, so the four servers must come
            // before every control and nothing else may start.
            Assert.Equal(expected.Concat(Regsvr32("/s")), tree.Started);
        }

        [Fact]
        public void Uninst_UnregistersTheServersAndControls()
        {
            tree.Run(installPath + "/uninst");
            // Uninstall starts only the first two servers, the second with both -UnRegServer and
            // /s.
            List<string> expected = new List<string> { "HDAOPCSERVER.EXE|-UnRegServer", "OPCServerReg.exe|-UnRegServer /s" };
            Assert.Equal(expected.Concat(Regsvr32("/s /u")), tree.Started);
        }

        [Fact]
        public void OemServers_ArePickedByCompanyUnderOemInProgramSettings()
        {
            string settings = Path.Combine(tree.T, "Bin/Program Settings.ini");
            // The Company key under [General] is a decoy; the counted value sits under a lowercase
            // section with a padded, lowercase key, so the lookup must ignore case and trim.
            File.WriteAllText(settings, "[General]\nCompany=Other\n[oem]\n  company = Fluke \n");
            tree.Run(installPath);
            // Only the first starts are compared: the company value becomes a prefix of both OPC
            // server names, while the OLE server keeps its name.
            Assert.Equal(new[] { "FlukeHDAOPCServer.EXE|-RegServer", "FlukeOPCServerReg.exe|/s", "StudioOleServerReg.exe|/s" }, tree.Started.Take(3));
            tree.Run(installPath + "/uninst");
            Assert.Equal(new[] { "FlukeHDAOPCServer.EXE|-UnRegServer", "FlukeOPCServerReg.exe|-UnRegServer /s" }, tree.Started.Take(2));

            // A company only under [General], with an OEM section lacking a company key, leaves
            // the default server names.
            File.WriteAllText(settings, "[General]\nCompany=Fluke\n[OEM]\nName=Fluke\n");
            tree.Run(installPath);
            Assert.Equal("HDAOPCSERVER.EXE|-RegServer", tree.Started[0]);
        }

        [Fact]
        public void KBDBlock_RunsX64_ElseX86_ElseLogs()
        {
            string x64 = Path.Combine(tree.T, "Redist/KBDBlock/kbdblockinstallx64/KBDBLOCKINSTALL.EXE");
            string x86 = Path.Combine(tree.T, "Redist/KBDBlock/kbdblockinstallx86/KBDBLOCKINSTALL.EXE");
            string spare = Path.Combine(tree.Root, "KBDBLOCKINSTALL.EXE");
            // With the x86 installer moved outside T, only the x64 one exists, so both -k and -f
            // must start it.
            File.Move(x86, spare);
            foreach (string option in new[] { "-k", "-f" })
            {
                tree.Run(installPath + option);
                Assert.Equal(new[] { "KBDBLOCKINSTALL.EXE|/install /silent" }, tree.Started);
            }

            // Restoring x86 and deleting x64 tests the fallback; the expected text is unchanged
            // because only the folder differs.
            File.Delete(x64);
            File.Move(spare, x86);
            tree.Run(installPath + "-k");
            Assert.Equal(new[] { "KBDBLOCKINSTALL.EXE|/install /silent" }, tree.Started);

            // With neither installer present, nothing starts and the failure goes to the log.
            File.Delete(x86);
            tree.Run(installPath + "-k");
            Assert.Empty(tree.Started);
            Assert.Contains("Could not install KBDBlock", tree.Log);
        }

        [Fact]
        public void Ofs_InstallsAndUninstallsInItsFolder_AndNeedsTheFolder()
        {
            string ofs = Path.Combine(tree.T, "OFS");
            // The arguments are fixed, and Folders shows that silentsetup.exe must run with the
            // OFS folder as its working folder.
            tree.Run(installPath + "-o /parametersofs=" + ofs);
            Assert.Equal(new[] { "silentsetup.exe|TLXCDOFS 12345678912 C:" }, tree.Started);
            Assert.Equal(new[] { ofs }, tree.Folders);

            tree.Run(installPath + "/uninst -o /parametersofs=" + ofs);
            Assert.Equal(new[] { "silentsetup.exe|/u" }, tree.Started);
            Assert.Equal(new[] { ofs }, tree.Folders);

            // A /parametersofs folder that does not exist starts nothing.
            tree.Run(installPath + "-o /parametersofs=" + ofs + "/missing");
            Assert.Empty(tree.Started);
        }

        [Fact]
        public void Pdf_RunsNovapkWithTheInstallPath_AndNothingWithoutIt()
        {
            string pdf = Path.Combine(tree.T, "PDF");
            tree.Run(installPath + "-p /parameterspdf=" + pdf);
            // /DIR= carries the install path, so the expected text depends on tree.T.
            Assert.Equal(new[] { "novapk.exe|/Log /ApplicationName=Studio /CompanyName=BRADARIA /SP- /VERYSILENT /SUPPRESSMSGBOXES " +
                "/NOCANCEL /NORESTART /RESTARTEXITCODE=3010 /RegisterWin32COM /NOICONS /DIR=" + tree.T + " /PrinterName=Studio PDF2" }, tree.Started);

            // Unlike KBDBlock, a missing novapk.exe is skipped silently: no start and an empty
            // log.
            File.Delete(Path.Combine(pdf, "novapk.exe"));
            tree.Run(installPath + "-p /parameterspdf=" + pdf);
            Assert.Empty(tree.Started);
            Assert.Equal("", tree.Log);
        }

        [Fact]
        public void HardKey_RunsReginiInItsFolder()
        {
            tree.Run(installPath + "-h");
            Assert.Equal(new[] { "REGINI.exe|PROTEQ.ini" }, tree.Started);
            // PROTEQ.ini is passed by bare name, so running in Bin/PROTEQ is what lets REGINI find
            // it.
            Assert.Equal(new[] { Path.Combine(tree.T, "Bin/PROTEQ") }, tree.Folders);
        }

        [Fact]
        public void WithoutInstallPath_TheParentOfTheCurrentFolderIsUsed()
        {
            // No /installpath is given; running from T/Bin must produce the same start as an
            // explicit /installpath=T with -e.
            tree.Run("-e", Path.Combine(tree.T, "Bin"));
            Assert.Equal(new[] { "Studio Manager.exe|/install" }, tree.Started);
        }

        [Fact]
        public void Eval_RunsStudioManager_AndNothingOnUninst()
        {
            tree.Run(installPath + "-e");
            Assert.Equal(new[] { "Studio Manager.exe|/install" }, tree.Started);

            tree.Run(installPath + "/uninst -e");
            Assert.Empty(tree.Started);
        }

        [Fact]
        public void Debug_CopiesTheComponentsAndRegistersThemFromTheSystemFolder()
        {
            // target is not created beforehand, so the job itself must create target/bin when
            // copying.
            string target = Path.Combine(tree.Root, "target");
            tree.Run(installPath + "-d /parametersdebug=" + target);
            string system = tree.T + "/Windows\\System32\\";
            // Order matters: pdm.dll through regsvr32, then mdm.exe registering itself, then
            // msdbg2.dll, all from the system folder copies.
            Assert.Equal(new[] { "regsvr32.exe|" + system + "pdm.dll /s", "mdm.exe|/regserver", "regsvr32.exe|" + system + "msdbg2.dll /s" }, tree.Started);
            foreach (string file in new[] { "pdm.dll", "mdm.exe", "msdbg2.dll" })
            {
                Assert.True(File.Exists(Path.Combine(target, "bin", file)), file);
                Assert.True(File.Exists(Path.Combine(tree.T, "Windows/System32", file)), file);
            }
        }

        [Fact]
        public void Debug_SkipsAComponentWhoseRegisteredVersionIsTheSameOrNewer()
        {
            string key = "SOFTWARE\\Classes\\CLSID\\{78A51822-51F4-11D0-8F20-00805F2CD064}\\InprocServer32";
            // The test assembly replaces Bin/pdm.dll and is also registered as the key's server,
            // so the shipped and registered files have the same version and the pdm.dll
            // registration must be skipped.
            File.Copy(typeof(InstallCmds).Assembly.Location, Path.Combine(tree.T, "Bin/pdm.dll"), true);
            tree.SetDefault(key, typeof(InstallCmds).Assembly.Location);
            tree.Run(installPath + "-d /parametersdebug=" + Path.Combine(tree.Root, "target"));
            Assert.Equal(new[] { "mdm.exe|/regserver", "regsvr32.exe|" + tree.T + "/Windows\\System32\\msdbg2.dll /s" }, tree.Started);

            // Once the key points at msdbg2.dll instead, pdm.dll is no longer held back and all
            // three starts are expected.
            tree.SetDefault(key, Path.Combine(tree.T, "Bin/msdbg2.dll"));
            tree.Run(installPath + "-d /parametersdebug=" + Path.Combine(tree.Root, "target"));
            Assert.Equal(3, tree.Started.Count);
        }

        [Fact]
        public void OemRegistry_RecordsEachDirectoryOnceAndEachCompanyOnce()
        {
            string second = Path.Combine(tree.Root, "second");
            Directory.CreateDirectory(second);
            tree.Run(installPath + "-r /companyid=ACME");
            // A repeated company and folder must not be added a second time.
            tree.Run(installPath + "-r /companyid=ACME");
            Assert.Equal(tree.T, tree.Oem("ACME_Directories"));
            Assert.Equal("ACME", tree.Oem("OEMs"));

            tree.Run("/installpath=" + second + " -r /companyid=ACME");
            tree.Run(installPath + "-r /companyid=Other");
            // New entries are appended with ';' in the order they were first recorded.
            Assert.Equal(tree.T + ";" + second, tree.Oem("ACME_Directories"));
            Assert.Equal("ACME;Other", tree.Oem("OEMs"));
        }

        [Fact]
        public void OemRegistry_RemoveDropsTheCompanyWithItsLastDirectory()
        {
            string second = Path.Combine(tree.Root, "second");
            Directory.CreateDirectory(second);
            // Removing a company that was never recorded leaves OEMs absent.
            tree.Run(installPath + "/uninst -r /companyid=ACME");
            Assert.Null(tree.Oem("OEMs"));

            tree.Run(installPath + "-r /companyid=ACME");
            tree.Run("/installpath=" + second + " -r /companyid=ACME");
            tree.Run(installPath + "/uninst -r /companyid=ACME");
            Assert.Equal(second, tree.Oem("ACME_Directories"));
            Assert.Equal("ACME", tree.Oem("OEMs"));

            tree.Run("/installpath=" + second + " /uninst -r /companyid=ACME");
            // After the last directory is removed, both values remain, but as empty strings rather
            // than absent.
            Assert.Equal("", tree.Oem("ACME_Directories"));
            Assert.Equal("", tree.Oem("OEMs"));
        }

        [Fact]
        public void CheckedArguments_AreLoggedAndRunNothing()
        {
            tree.Run(installPath + "-z");
            Assert.Contains("-z is not a valid option", tree.Log);
            Assert.Empty(tree.Started);

            // A nonexistent install folder is reported even with no job given.
            tree.Run("/installpath=" + tree.T + "/missing");
            Assert.Contains("The directory " + tree.T + "/missing is invalid", tree.Log);
            Assert.Empty(tree.Started);

            // An empty /companyid records no OEM values.
            tree.Run(installPath + "-r /companyid=");
            Assert.Null(tree.Oem("OEMs"));
        }
    }
}

/*
 * Reads command-line switches for an install or uninstall run, checks them, and passes an install
 * folder and a settings dictionary to InstallCmds. Arguments are split on double quotes into
 * tokens. Each token is then treated as a dash option or as a slash parameter with an optional
 * value after '='. Dash options add keys to the dictionary, and slash parameters fill local values
 * that are copied into those keys only after every token is read. Any unrecognised token logs an
 * error, shows a message box and ends the run before anything is installed or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SetupTools;
using System.IO;
using System.Windows.Forms;

namespace CompleteInstall
{
    class Program
    {
        static void Main(string[] args)
        {
            string installPath = null;
            string parameter = null;
            string value = null;
            bool uninst = false;
            // Keys are feature names set by dash options. Their values start empty and are later
            // replaced by the matching slash parameter text, which may be null.
            Dictionary<string, string> setupParameters = new Dictionary<string, string>();
            string[] pars;
            string pdfParameters = null;
            string ofsParameters = null;
            string debugParameters = null;
            string companyId = null;

            ParameterType parType = ParameterType.unknown;
            List<string> paramList = new List<string>();
            // A token with quotes is split at each quote, and empty or single-space pieces are
            // dropped, so a"b" yields "a" and "b".
            foreach (string s in args)
                if (s.Contains("\""))
                {
                    pars = s.Split('\"');
                    foreach (string s1 in pars)
                        if (s1.Equals("") == false && s1.Equals(" ") == false)
                            paramList.Add(s1);
                }
                else
                    paramList.Add(s);

            foreach (string s in paramList)
            {
                string s2 = s.Trim(' ');
                // These are reset for each token, so a token with neither prefix keeps a null
                // parameter and falls into the default error case.
                parType = ParameterType.unknown;
                parameter = null;
                value = null;
                if (s2.StartsWith("-"))
                {
                    parType = ParameterType.option;
                    // The whole option is lower-cased, so "-P" matches "-p".
                    parameter = s2.ToLower();
                }
                if (parType == ParameterType.unknown)
                    if (s2.StartsWith("/"))
                    {
                        parType = ParameterType.parameter;
                        // The limit of 2 keeps any later '=' inside the value, so /companyid=a=b
                        // gives the value "a=b". Only a name that has a value is lower-cased; a
                        // bare slash name is matched exactly as typed.
                        pars = s2.Split(new char[] { '=' }, 2);
                        if (pars.GetLength(0) > 1)
                        {
                            parameter = pars[0].ToLower();
                            value = pars[1];
                        }
                        else
                            parameter = pars[0];
                    }
                // A null parameter also reaches default, which produces a message with an empty
                // option name.
                switch (parameter)
                {
                    case "/installpath":
                        installPath = value;
                        parType = ParameterType.path;
                        break;
                    case "/uninst":
                        uninst = true;
                        break;
                    case "/parameterspdf":
                        pdfParameters = value;
                        break;
                    case "/parametersofs":
                        ofsParameters = value;
                        break;
                    case "/parametersdebug":
                        debugParameters = value;
                        break;
                    case "/companyid":
                        companyId = value;
                        break;
                    case "-e":
                        setupParameters["Eval"] = "";
                        break;
                    case "-o":
                        setupParameters["OFS"] = "";
                        break;
                    case "-p":
                        setupParameters["PDF"] = "";
                        break;
                    // This one option turns on three features at once.
                    case "-f":
                        setupParameters["KBDBlock"] = "";
                        setupParameters["PDF"] = "";
                        setupParameters["HardKey"] = "";
                        break;
                    case "-k":
                        setupParameters["KBDBlock"] = "";
                        break;
                    case "-h":
                        setupParameters["HardKey"] = "";
                        break;
                    case "-d":
                        setupParameters["Debug"] = "";
                        break;
                    case "-r":
                        setupParameters["Registry"] = "";
                        break;
                    default:
                        Exception ex = new Exception(parameter + " is not a valid option");
                        ExceptionControl exControl = new ExceptionControl(ex, "CompleteInstall");
                        exControl.WriteLog();
                        MessageBox.Show("Error in CompleteInstall.exe: " + parameter + " is not a valid option");
                        return;
                }

                // Only /installpath reaches this check. The trimmed, unquoted copy is used for the
                // test alone, and installPath keeps the text as it was given.
                if (parType == ParameterType.path)
                {
                    if (value == null)
                        value = "";
                    value = value.TrimStart(' ');
                    value = value.TrimEnd(' ');

                    if (value.EndsWith("\""))
                    {
                        value = value.Replace("\"", "");
                    }

                    // A folder that does not exist is still accepted when its text contains
                    // "Prilaria".
                    if (Directory.Exists(value) == false && value.Contains("Prilaria") == false)
                    {
                        Exception ex = new Exception("The directory " + value + " is invalid");
                        ExceptionControl exControl = new ExceptionControl(ex, "CompleteInstall");
                        exControl.WriteLog();
                        MessageBox.Show("Error in CompleteInstall.exe: The directory " + value + " is invalid");
                        return;
                    }
                }
            }

            // Without /installpath the parent of the working directory is used, so running from
            // C:\A\B installs into C:\A.
            if (installPath == null)
            {
                string curDir = Directory.GetCurrentDirectory();
                installPath = Directory.GetParent(curDir).FullName;
            }

            // This runs after the loop, so a slash value given before or after its dash option
            // still arrives. A key stays absent when its option was not given, and its value is
            // null when the slash parameter was missing.
            if (setupParameters.ContainsKey("PDF"))
                setupParameters["PDF"] = pdfParameters;
            if (setupParameters.ContainsKey("OFS"))
                setupParameters["OFS"] = ofsParameters;
            if (setupParameters.ContainsKey("Debug"))
                setupParameters["Debug"] = debugParameters;
            if (setupParameters.ContainsKey("Registry"))
                setupParameters["Registry"] = companyId;

            // /uninst switches to the uninstall commands, which get the same folder and settings.
            if (uninst)
            {
                InstallCmds.UninstallCommands(installPath, setupParameters);
            }
            else
            {
                InstallCmds.InstallCommands(installPath, setupParameters);
            }
        }
    }


}

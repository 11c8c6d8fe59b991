using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CompleteInstall.Tests
{
    /// <summary>
    /// A sample install tree made by stubs/sample-install in a fresh temp folder, and the built
    /// CompleteInstall.exe started on it under mono with that script's settings and no display.
    /// </summary>
    class SampleInstall
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Assumes the test output folder sits five levels below the repository root, where
        /// stubs/sample-install lives.
        /// </summary>
        static readonly string Repo = Path.GetFullPath(Path.Combine(Output, "../../../../.."));
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ci-" + Guid.NewGuid().ToString("N"));
        public readonly string T;
        readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        int runs;

        /// <summary>The ExceptionControl log of the last run.</summary>
        public string Log;
        /// <summary>"name|arguments" of each stand-in start in the last run, and its folder.</summary>
        public List<string> Started, Folders;

        public SampleInstall()
        {
            T = Path.Combine(Root, "T");
            Directory.CreateDirectory(Root);
            foreach (string line in Start("bash", Path.Combine(Repo, "stubs/sample-install") + " " + T, Root).Split('\n'))
                if (line.StartsWith("export "))
                {
                    // Splitting at the first '=' only keeps values that contain '=' whole;
                    // Trim('"') drops the surrounding quotes.
                    string[] pair = line.Substring(7).Split(new[] { '=' }, 2);
                    settings[pair[0]] = pair[1].Trim('"');
                }
        }

        public void Run(string args, string folder = null)
        {
            // A fresh TMPDIR for each run (tmp1, tmp2, ...) gives the program an empty temp
            // folder, so the log read below holds only this run's entries.
            settings["TMPDIR"] = Path.Combine(Root, "tmp" + ++runs);
            Directory.CreateDirectory(settings["TMPDIR"]);
            File.Delete(settings["STANDIN_LOG"]);
            Start("mono", Path.Combine(Output, "CompleteInstall.exe") + " " + args, folder ?? Root);

            string log = Path.Combine(settings["TMPDIR"], "CompleteInstall.log");
            Log = File.Exists(log) ? File.ReadAllText(log) : "";
            string[] lines = File.Exists(settings["STANDIN_LOG"]) ? File.ReadAllLines(settings["STANDIN_LOG"]) : new string[0];
            // Each line is split at its last '|', e.g. "silentsetup.exe|/u|<folder>" gives
            // "silentsetup.exe|/u" and "<folder>".
            Started = lines.Select(l => l.Substring(0, l.LastIndexOf('|'))).ToList();
            Folders = lines.Select(l => l.Substring(l.LastIndexOf('|') + 1)).ToList();
        }

        /// <summary>A value of HKLM\SOFTWARE\Studio\InstalledOEMs, read from Mono's registry folder.</summary>
        public string Oem(string name)
        {
            string file = Path.Combine(T, "registry/LocalMachine/software/studio/installedoems/values.xml");
            // A missing file or value gives null, while a value that exists but is empty gives "".
            if (!File.Exists(file))
                return null;
            XElement value = XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);
            return value == null ? null : value.Value;
        }

        /// <summary>Writes the default value of an HKLM key into Mono's registry folder.</summary>
        public void SetDefault(string key, string data)
        {
            // Lowercases the key and turns backslashes into slashes, matching the folder layout
            // Oem reads; the new values.xml replaces any other values of that key.
            string dir = Path.Combine(T, "registry/LocalMachine/" + key.ToLower().Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            new XElement("values", new XElement("value", new XAttribute("name", ""), new XAttribute("type", "string"), data)).Save(Path.Combine(dir, "values.xml"));
        }

        string Start(string file, string args, string folder)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.WorkingDirectory = folder;
            // Without DISPLAY the processes run headless, and exported settings override inherited
            // variables.
            info.EnvironmentVariables.Remove("DISPLAY");
            foreach (KeyValuePair<string, string> setting in settings)
                info.EnvironmentVariables[setting.Key] = setting.Value;

            using (Process process = Process.Start(info))
            {
                // Draining stderr in the background stops a full error pipe from blocking the
                // child while stdout is read to its end; the exit code is not checked.
                process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(60000))
                    throw new TimeoutException(file + " " + args);
                return output;
            }
        }
    }
}

/*
 * Gives each test a temporary folder and starts python3 helper servers inside it. Each server's
 * port is read from the first line of its output. Configure then writes those ports into a copy of
 * the service config. The order is: construct, start servers, then Configure. Dispose kills every
 * started server and then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SystemUpdateService.Tests
{
    // What a test starts around the service: a temporary folder, the SQL Server stand-in, a publish server.
    public sealed class Stage : IDisposable
    {
        /// <summary>
        /// Four levels above the test binaries' folder; sqlserver.py is looked up under its stubs
        /// folder.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each Stage gets a distinct
        /// folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "SystemUpdateTests-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> _processes = new List<Process>();

        public Stage()
        {
            Directory.CreateDirectory(Folder);
        }

        // A server of this test, on a free port; its first line names the port.
        int Start(string arguments)
        {
            // -u turns off Python's output buffering; otherwise ReadLine below could wait for a
            // line the server has printed but not flushed.
            Process process = Process.Start(new ProcessStartInfo("python3", "-u " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder
            });
            _processes.Add(process);
            // For a line such as "Serving HTTP on ::1 port 43125 ...", this yields 43125. If no
            // "port" appears, the group is empty and int.Parse throws.
            return int.Parse(Regex.Match(process.StandardOutput.ReadLine(), @"port (\d+)").Groups[1].Value);
        }

        public int SqlServer(string rows)
        {
            string script = Path.Combine(Folder, "rows.sql");
            File.WriteAllText(script, rows);
            // Port 0 lets the system pick a free port; the SQLite file and the rows script both
            // live in the stage folder.
            return Start($"{Root}/stubs/sqlserver.py --port 0 {Folder}/SystemUpdate.sqlite {script}");
        }

        // Application/ERP.zip, API/Authorization.zip, API/ArchiveAPI.zip and API/MobileAPI.zip, each with a file and one in a subfolder.
        public int PublishServer()
        {
            foreach (string name in new[] { "Application/ERP", "API/Authorization", "API/ArchiveAPI", "API/MobileAPI" })
            {
                string content = Path.Combine(Folder, "content", name);
                Directory.CreateDirectory(content + "/bin");
                File.WriteAllText(content + "/new.txt", "new " + name);
                File.WriteAllText(content + "/bin/new.dll", "new " + name);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, "publish", name)));
                // Without the base folder, entries are relative, so each zip holds new.txt and
                // bin/new.dll at its top level.
                ZipFile.CreateFromDirectory(content, Path.Combine(Folder, "publish", name + ".zip"));
            }
            // The server's root is the publish folder, so the archives sit at paths like
            // /API/Authorization.zip.
            return Start($"-m http.server 0 --bind localhost --directory {Folder}/publish");
        }

        // The service's config file, with this stage's settings.
        public void Configure(string file, int sqlPort, int publishPort, int clientCode)
        {
            // The template is always the build's own config, not the target file, so repeated
            // calls don't carry earlier settings over.
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.BaseDirectory + "/SystemUpdateService.exe.config");
            var settings = new Dictionary<string, string>
            {
                ["ServerName"] = "localhost," + sqlPort,
                ["PublishURL"] = "http://localhost:" + publishPort,
                ["TargetDownload"] = Folder + "/TargetDownload",
                ["ClientCode"] = clientCode.ToString(),
            };
            foreach (var setting in settings)
                config.Descendants("add").Single(add => (string)add.Attribute("key") == setting.Key).SetAttributeValue("value", setting.Value);
            config.Save(file);
        }

        public void Dispose()
        {
            // The servers are stopped before their folder is removed.
            foreach (Process process in _processes)
                process.Kill();
            Directory.Delete(Folder, true);
        }
    }
}

/*
 * Two xUnit tests of the service's timing log. The first writes one "next play" line per interval
 * type into the Info folder and checks each line's time. The second copies the build output to a
 * temporary folder, configures it, and runs it under mono-service. It then waits for the first
 * logged play time. Finally it sends SIGTERM and expects a prompt exit with code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SystemUpdateService.Helper;
using Xunit;

namespace SystemUpdateService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void InfoLogGivesTheNextTimeByIntervalType()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory + "/Info";
            // The folder is deleted first so that Single() below finds only the file this test
            // writes.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            DateTime now = DateTime.Now;
            // Days and months are expected at midnight. For example, at 14:30 a Days count of 2
            // gives 00:00 two days later, while seconds to hours keep the clock time.
            DateTime[] expected = { now.AddSeconds(2), now.AddMinutes(2), now.AddHours(2), now.AddDays(2).Date, now.AddMonths(2).Date };
            foreach (IntervalType type in Enum.GetValues(typeof(IntervalType)))
                AppConfiguration.CreateInfoFileAndWritePlay((int)type, type + ": ", 2);

            // Enum.GetValues returns the values in numeric order, so line i belongs to interval
            // type i.
            string[] lines = File.ReadAllLines(Directory.GetFiles(folder).Single()).Where(line => line != "").ToArray();
            Assert.Equal(expected.Length, lines.Length);
            for (int i = 0; i < lines.Length; i++)
            {
                // Casting i back to IntervalType works only because the values run 0 to 4 without
                // gaps.
                string prefix = (IntervalType)i + ": ";
                Assert.StartsWith(prefix, lines[i]);
                // The one-second window allows for the time between capturing now and the service
                // computing its own time.
                Assert.InRange(DateTime.Parse(lines[i].Substring(prefix.Length)), expected[i].AddSeconds(-1), expected[i].AddSeconds(1));
            }
        }

        [Fact]
        public void ServiceLogsItsFirstPassAndStopsCleanlyOnSigterm()
        {
            using (var stage = new Stage())
            {
                string service = Path.Combine(stage.Folder, "service");
                Directory.CreateDirectory(service);
                foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                    File.Copy(file, Path.Combine(service, Path.GetFileName(file)));
                // This uses an empty SQL script, publish port 0 and client code 0.
                stage.Configure(service + "/SystemUpdateService.exe.config", stage.SqlServer(""), 0, 0);

                // --no-daemon keeps the service as this very process, so its Id is the one
                // signalled below; the lock file goes inside the stage folder.
                Process process = Process.Start(new ProcessStartInfo("mono-service", $"--no-daemon -l:{stage.Folder}/service.lock SystemUpdateService.exe")
                {
                    UseShellExecute = false,
                    WorkingDirectory = service
                });
                try
                {
                    const string play = "Next play for ProcessUpdateSystem on Time:  ";
                    string info = service + "/Info/Info" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                    // This polls up to 600 times every 100 ms, so about a minute.
                    for (int i = 0; i < 600 && !(File.Exists(info) && File.ReadAllText(info).Contains(play)); i++)
                        Thread.Sleep(100);
                    string line = File.ReadAllLines(info).Single(l => l != "");
                    Assert.StartsWith(play, line);
                    // The first pass is expected to be scheduled 29 to 30 minutes after start.
                    Assert.InRange(DateTime.Parse(line.Substring(play.Length)), DateTime.Now.AddMinutes(29), DateTime.Now.AddMinutes(30));

                    Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                    Assert.True(process.WaitForExit(30000));
                    Assert.Equal(0, process.ExitCode);
                }
                finally
                {
                    // The service is killed if it is still running, so it does not outlive the
                    // folder that Dispose deletes.
                    if (!process.HasExited)
                        process.Kill();
                }
            }
        }
    }
}

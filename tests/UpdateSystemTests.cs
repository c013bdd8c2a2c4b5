/*
 * Runs UpdateSystemRepository.UpdateSystem in a fresh application domain whose config file points
 * at a Stage's SQL and publish servers. Site Stop/Start lines printed by ServerManager's sites are
 * captured from the console and returned as text. The connection string comes back through domain
 * data so later queries read the same database. The tests check copied files, backups, the Company
 * flags and dates, and the Error log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SST.Dapper;
using SystemUpdateService.BLL;
using SystemUpdateService.Dto;
using SystemUpdateService.Helper;
using Xunit;

namespace SystemUpdateService.Tests
{
    public class UpdateSystemTests
    {
        /// <summary>
        /// Pass deletes this folder before each run, so ErrorLog shows only that pass's errors.
        /// </summary>
        static readonly string ErrorFolder = AppDomain.CurrentDomain.BaseDirectory + "/Error";
        /// <summary>
        /// This is set by each Pass and read by Companies, so Companies must follow the Pass of the
        /// same stage.
        /// </summary>
        static string _connection;

        // Customers 101 and 102 of group 1 share Authorization (2), 101 has ArchiveApi (5), 102 the ERP front (1); 103 is of group 2.
        static string Rows(string folder) => $@"
INSERT INTO [dbo].[Company] VALUES (1, 101, 1, 1, NULL, N'{folder}/c101');
INSERT INTO [dbo].[Company] VALUES (2, 102, 1, 1, NULL, N'{folder}/c102');
INSERT INTO [dbo].[Company] VALUES (3, 103, 1, 2, NULL, N'{folder}/c103');
INSERT INTO [dbo].[ClientApi] VALUES (1, 2, 101, N'auth101', NULL, 1);
INSERT INTO [dbo].[ClientApi] VALUES (2, 2, 102, N'auth102', NULL, 1);
INSERT INTO [dbo].[ClientApi] VALUES (3, 1, 102, N'erp102', NULL, 1);
INSERT INTO [dbo].[ClientApi] VALUES (4, 2, 103, N'auth103', NULL, 1);
INSERT INTO [dbo].[ClientApi] VALUES (5, 5, 101, N'archive101', NULL, 1);
";

        // One update pass as the service runs it, on the rows above and then the given SQL; returns what IIS was told.
        static string Pass(Stage stage, string sql = "", int clientCode = 0, string sites = "auth101 archive101 auth102 erp102 auth103")
        {
            // Each site folder gets old.txt, which the tests later expect in the matching _Backup
            // folder.
            foreach (string folder in new[] { "c101/Authorization", "c101/ArchiveApi", "c102/Authorization", "c102/ERP", "c103/Authorization" })
            {
                Directory.CreateDirectory(Path.Combine(stage.Folder, folder));
                File.WriteAllText(Path.Combine(stage.Folder, folder, "old.txt"), "old");
            }
            // One site name goes on each line. The environment variable is process-wide, so the
            // new domain's ServerManager reads this file.
            File.WriteAllText(stage.Folder + "/sites.txt", sites.Replace(' ', '\n'));
            Environment.SetEnvironmentVariable("IIS_SITES_FILE", stage.Folder + "/sites.txt");
            string config = stage.Folder + "/SystemUpdateService.exe.config";
            // Both servers must be running before Configure, because their ports go into the
            // config.
            stage.Configure(config, stage.SqlServer(Rows(stage.Folder) + sql), stage.PublishServer(), clientCode);
            if (Directory.Exists(ErrorFolder))
                Directory.Delete(ErrorFolder, true);

            // An application domain of its own reads that config file, as the service reads its own.
            AppDomain domain = AppDomain.CreateDomain("pass", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = config
            });
            // DoCallBack takes a static method with no captured state, so results travel back as
            // strings through SetData and GetData.
            domain.DoCallBack(UpdateSystem);
            _connection = (string)domain.GetData("connection");
            string iis = (string)domain.GetData("iis");
            // Carriage returns are stripped so the expected text can use only \n.
            return iis.Replace("\r", "");
        }

        static void UpdateSystem()
        {
            var iis = new StringWriter();
            // Static state is per domain, so this redirect affects only the pass's domain.
            Console.SetOut(iis);
            new UpdateSystemRepository().UpdateSystem();
            AppDomain.CurrentDomain.SetData("iis", iis.ToString());
            AppDomain.CurrentDomain.SetData("connection", AppConfiguration.AppConnection);
        }

        /// <summary>
        /// ToDictionary keys on CustomerCode and throws if a customer code repeats.
        /// </summary>
        static Dictionary<int, CompanyDto> Companies() =>
            DapperDataLayer.Query<CompanyDto>(_connection, "SELECT * FROM [dbo].[Company]", null).ToDictionary(c => c.CustomerCode);

        /// <summary>
        /// This joins all error files, or gives "" when no error was written.
        /// </summary>
        static string ErrorLog => Directory.Exists(ErrorFolder) ? string.Concat(Directory.GetFiles(ErrorFolder).Select(File.ReadAllText)) : "";

        [Fact]
        public void PassGivesEachFlaggedCompanyOfTheGroupTheNewPublish()
        {
            using (var stage = new Stage())
            {
                // A minute of slack below the pass start for the LastUpdateDate check.
                DateTime start = DateTime.Now.AddMinutes(-1);
                // Customer 103 is in group 2, so none of its sites appear.
                Assert.Equal("auth101 Stopped\nauth101 Started\narchive101 Stopped\narchive101 Started\nauth102 Stopped\nauth102 Started\nerp102 Stopped\nerp102 Started\n", Pass(stage));
                foreach (string folder in new[] { "c101/Authorization", "c101/ArchiveApi", "c102/Authorization", "c102/ERP" })
                {
                    string publish = folder.EndsWith("ERP") ? "new Application/ERP" : folder.EndsWith("ArchiveApi") ? "new API/ArchiveAPI" : "new API/Authorization";
                    Assert.Equal(publish, File.ReadAllText($"{stage.Folder}/{folder}/new.txt"));
                    Assert.Equal(publish, File.ReadAllText($"{stage.Folder}/{folder}/bin/new.dll"));
                    // Replacing "/" maps, for example, c101/Authorization to
                    // c101_Backup/Authorization, where the old file must survive.
                    Assert.Equal("old", File.ReadAllText($"{stage.Folder}/{folder.Replace("/", "_Backup/")}/old.txt"));
                }
                Assert.False(File.Exists(stage.Folder + "/c103/Authorization/new.txt"));
                Assert.False(Directory.Exists(stage.Folder + "/c103_Backup"));

                Dictionary<int, CompanyDto> companies = Companies();
                foreach (int customer in new[] { 101, 102 })
                {
                    Assert.False(companies[customer].NeedUpdate);
                    Assert.InRange(companies[customer].LastUpdateDate.Value, start, DateTime.Now);
                }
                Assert.True(companies[103].NeedUpdate);
                Assert.Null(companies[103].LastUpdateDate);
                // Downloads are cleared afterwards, and no other TargetDownload* entry is left
                // beside the folder.
                Assert.Empty(Directory.GetFileSystemEntries(stage.Folder + "/TargetDownload"));
                Assert.Single(Directory.GetFileSystemEntries(stage.Folder, "TargetDownload*"));
                Assert.Equal("", ErrorLog);
            }
        }

        [Fact]
        public void PassTakesOnlyTheConfiguredClientAndWhatIsFlagged()
        {
            using (var stage = new Stage())
            {
                // Client code 102 limits the pass to that customer, so 101 keeps its flag.
                Assert.Equal("auth102 Stopped\nauth102 Started\nerp102 Stopped\nerp102 Started\n", Pass(stage, clientCode: 102));
                Assert.False(Companies()[102].NeedUpdate);
                Assert.True(Companies()[101].NeedUpdate);
            }
            foreach (string table in new[] { "Company", "ClientApi" })
            {
                using (var stage = new Stage())
                {
                    // Clearing the flag in either table leaves nothing to update, so no download
                    // folder is made. Only a ClientApi-only clear leaves Company 101 flagged.
                    Assert.Equal("", Pass(stage, $"UPDATE [dbo].[{table}] SET NeedUpdate=0;"));
                    Assert.False(Directory.Exists(stage.Folder + "/TargetDownload"));
                    Assert.Equal(table == "ClientApi", Companies()[101].NeedUpdate);
                }
            }
        }

        [Fact]
        public void FailureEndsThePassInTheErrorLogAndAMissingSiteDoesNot()
        {
            using (var stage = new Stage())
            {
                // A site that IIS doesn't hold still gets its files, and the pass goes on.
                Assert.Equal("archive101 Stopped\narchive101 Started\nauth102 Stopped\nauth102 Started\nerp102 Stopped\nerp102 Started\n",
                    Pass(stage, sites: "archive101 auth102 erp102 auth103"));
                Assert.Equal("new API/Authorization", File.ReadAllText(stage.Folder + "/c101/Authorization/new.txt"));
                Assert.False(Companies()[102].NeedUpdate);
                Assert.Equal("", ErrorLog);
            }
            using (var stage = new Stage())
            {
                // Putting in the new files fails: the site is started again.
                Directory.CreateDirectory(stage.Folder + "/c101/Authorization");
                // A file named bin blocks creation of the publish's bin folder. The copy throws
                // IOException, the site is started again, and the pass stops before customer 102.
                File.WriteAllText(stage.Folder + "/c101/Authorization/bin", "a file where the publish has a folder");
                Assert.Equal("auth101 Stopped\nauth101 Started\n", Pass(stage));
                Assert.Contains("IOException", ErrorLog);
                Assert.True(Companies()[101].NeedUpdate);
            }
            using (var stage = new Stage())
            {
                // With both tables gone the first query fails, and its SqlException text is
                // expected in the Error log.
                Pass(stage, "DROP TABLE [dbo].[Company]; DROP TABLE [dbo].[ClientApi];");
                Assert.Contains("SqlException (0x80131904): no such table: dbo.Company", ErrorLog);
            }
        }
    }
}

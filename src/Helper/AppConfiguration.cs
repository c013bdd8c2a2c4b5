/*
 * Reads appSettings afresh on every property access and derives from them the connection string,
 * the download and extraction folders, and a local zip path plus a remote URL for each package.
 * SetConnectionString must run before any query, because AppConnection is only set there. Errors
 * are appended to a dated text file under the executable's folder instead of being thrown. The
 * info log records when the next cycle is due.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Configuration;

namespace SystemUpdateService.Helper
{
    public static class AppConfiguration
    {

        /// <summary>
        /// This stays null until SetConnectionString runs, and the repository's queries and updates
        /// all read it.
        /// </summary>
        public static string AppConnection { get; private set; }


        private static string ServerName
        {
            get { return ConfigurationManager.AppSettings["ServerName"]; }
        }

        private static string DatabaseName
        {
            get { return ConfigurationManager.AppSettings["DatabaseName"]; }
        }

        public static string PublishURL
        {
            get { return ConfigurationManager.AppSettings["PublishURL"]; }
        }
        public static string TargetDownload
        {
            get
            {
                // The fallback path is returned only when reading the configuration throws. An
                // absent key gives null, not the fallback.
                try
                {
                    return ConfigurationManager.AppSettings["TargetDownload"];
                }
                catch (Exception ex)
                {
                    return @"c:\TargetDownload";
                }
            }
        }

        /// <summary>
        /// Missing or non-numeric values become 0, which UpdateSystem treats as no customer filter;
        /// for example, "12" gives 12 and "abc" gives 0.
        /// </summary>
        public static int ClientCode
        {
            get
            {
                if (!int.TryParse(ConfigurationManager.AppSettings["ClientCode"], out int s))
                    s = 0;
                return s;
            }
        }

        /// <summary>
        /// Parsed the same way as ClientCode, but 0 is still written into the company query, so a
        /// missing value selects only companies whose GroupCode is 0.
        /// </summary>
        public static int ClientGroupCode
        {
            get
            {
                if (!int.TryParse(ConfigurationManager.AppSettings["ClientGroupCode"], out int s))
                    s = 0;
                return s;
            }
        }



        /// <summary>
        /// Each package has a local zip under TargetDownload, built by plain concatenation; with
        /// TargetDownload C:\Upd this gives C:\Upd/WorkFlowAPI.zip, which Windows file APIs accept
        /// despite the mixed separators.
        /// </summary>
        public static string WorkFlowAPIPath
        {
            get { return TargetDownload + @"/WorkFlowAPI.zip"; }
        }
        /// <summary>
        /// The URL is PublishURL followed by the literal suffix with no separator handling, so any
        /// trailing slash on PublishURL is kept as it is.
        /// </summary>
        public static string WorkFlowAPIUrl
        {
            get { return PublishURL + @"/API/\WorkFlowAPI.zip"; }
        }

        public static string MobileAPIPath
        {
            get { return TargetDownload + @"/MobileAPI.zip"; }
        }
        public static string MobileAPIUrl
        {
            get { return PublishURL + @"/API/\MobileAPI.zip"; }
        }

        public static string ArchiveAPIPath
        {
            get { return TargetDownload + @"/ArchiveAPI.zip"; }
        }
        public static string ArchiveAPIUrl
        {
            get { return PublishURL + @"/API/\ArchiveAPI.zip"; }
        }

        public static string ERPAPIPath
        {
            get { return TargetDownload + @"/ERPAPI.zip"; }
        }
        public static string ERPAPIUrl
        {
            get { return PublishURL + @"/API/\ERPAPI.zip"; }
        }

        public static string PersonalAPIPath
        {
            get { return TargetDownload + @"/PersonalAPI.zip"; }
        }
        public static string PersonalAPIUrl
        {
            get { return PublishURL + @"/API/\PersonalAPI.zip"; }
        }


        public static string PMSAPIPath
        {
            get { return TargetDownload + @"/PMSAPI.zip"; }
        }
        public static string PMSAPIUrl
        {
            get { return PublishURL + @"/API/\PMSAPI.zip"; }
        }

        public static string RecruitmentAPIPath
        {
            get { return TargetDownload + @"/RecruitmentAPI.zip"; }
        }
        public static string RecruitmentAPIUrl
        {
            get { return PublishURL + @"/API/\RecruitmentAPI.zip"; }
        }
        public static string TrainingAPIPath
        {
            get { return TargetDownload + @"/TrainingAPI.zip"; }
        }
        public static string TrainingAPIUrl
        {
            get { return PublishURL + @"/API/\TrainingAPI.zip"; }
        }

        public static string ERPFrontPath
        {
            get { return TargetDownload + @"/ERP.zip"; }
        }
        /// <summary>
        /// Unlike the API packages, the front-end archive is fetched from the Application folder.
        /// </summary>
        public static string ERPFrontUrl
        {
            get { return PublishURL + @"/Application/ERP.zip"; }
        }


        public static string AuthorizationApiPath
        {
            get { return TargetDownload + @"/Authorization.zip"; }
        }
        public static string AuthorizationApiUrl
        {
            get { return PublishURL + @"/API/Authorization.zip"; }
        }


        /// <summary>
        /// Lies inside TargetDownload, so emptying the download folder also removes every earlier
        /// extraction.
        /// </summary>
        public static string ExtractPath
        {
            get { return TargetDownload + @"/ExtractResult"; }
        }




        /// <summary>
        /// Rebuilds the string from ServerName and DatabaseName on each call and stores it before
        /// testing it. AppConnection is therefore set even when the test connection fails, and that
        /// failure goes only to the error log.
        /// </summary>
        public static void SetConnectionString()
        {
          
            try{
                string v_ConnectionString = "data source="+ ServerName +";initial catalog="+ DatabaseName +";persist security info=True;Connection Timeout=5600;user id=<db-user>;password=<db-password>; MultipleActiveResultSets=True;App=EntityFramework;";
                AppConnection = v_ConnectionString;
                CheckConnectionStringValid();
            }
            catch (Exception ex)
            {
                AppConfiguration.CreateErrorFileAndWriteError(ex);
            }
        }

        /// <summary>
        /// Opens and closes one connection to prove the string works. Failures are logged and not
        /// rethrown, so the caller cannot tell success from failure.
        /// </summary>
        public static void CheckConnectionStringValid()
        {
            try{
            using (SqlConnection connection = new SqlConnection(AppConnection))
            {
                connection.Open();
                connection.Close();
            }
            }catch(Exception ex)
            {
                AppConfiguration.CreateErrorFileAndWriteError(ex);
            }
        }



        /// <summary>
        /// Writes to Error/Error&lt;yyyy-MM-dd&gt;.txt under the base directory, one file per
        /// calendar day. The folder and file are created on the day's first error and appended to
        /// afterwards. Each entry is a line break, the exception text with the current time
        /// directly after it, and another line break; a null exception writes only the time.
        /// </summary>
        public static void CreateErrorFileAndWriteError(Exception ex)
        {
            StreamWriter logFile;
            string logPath = @"/Error" + @"/Error" + System.DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + logPath))
            {
                //file not exisit
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Error"))
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Error");

                logFile = File.CreateText(AppDomain.CurrentDomain.BaseDirectory + logPath);
                logFile.Write("\r\n" + ex?.ToString() + System.DateTime.Now.ToString() + "\r\n");
                logFile.Close();
            }
            else
            {
                //file exisit
                logFile = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + logPath, true);
                logFile.Write("\r\n" + ex?.ToString() + System.DateTime.Now.ToString() + "\r\n");
                logFile.Close();
            }
        }

        /// <summary>
        /// Uses the same daily-file pattern under Info and writes asyncPlay followed by the time
        /// transferInterval units from now. For example, Minutes with 30 at 14:10 writes 14:40. An
        /// intervalType with no matching case writes nothing, but the file is still created or
        /// opened.
        /// </summary>
        public static void CreateInfoFileAndWritePlay(int intervalType, string asyncPlay, int transferInterval)
        {
            string logPath = @"/Info" + @"/Info" + System.DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            StreamWriter logFile;
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + logPath))
            {
                //file not exisit
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Info"))
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Info");

                logFile = File.CreateText(AppDomain.CurrentDomain.BaseDirectory + logPath);

                switch (intervalType)
                {
                    case (int)IntervalType.Seconds:
                        logFile.Write("\r\n" + asyncPlay + DateTime.Now.AddSeconds(transferInterval) + "\r\n");
                        break;
                    case (int)IntervalType.Minutes:
                        logFile.Write("\r\n" + asyncPlay + DateTime.Now.AddMinutes(transferInterval) + "\r\n");
                        break;
                    case (int)IntervalType.Hours:
                        logFile.Write("\r\n" + asyncPlay + DateTime.Now.AddHours(transferInterval) + "\r\n");
                        break;
                    case (int)IntervalType.Days:
                        // For Days and Months only the date part is kept, so the logged value is
                        // midnight of the target day.
                        logFile.Write("\r\n" + asyncPlay + DateTime.Now.AddDays(transferInterval).Date + "\r\n");
                        break;
                    case (int)IntervalType.Months:
                        logFile.Write("\r\n" + asyncPlay + DateTime.Now.AddMonths(transferInterval).Date + "\r\n");
                        break;
                }

                logFile.Close();
            }
            else
            {
                //file exisit
                logFile = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + logPath, true);

                switch (intervalType)
                {
                    case (int)IntervalType.Seconds:
                        logFile.Write("\r\n" + asyncPlay + DateTime.Now.AddSeconds(transferInterval) + "\r\n");
                        break;
                    case (int)IntervalType.Minutes:
                        logFile.Write("\r\n" + asyncPlay + DateTime.Now.AddMinutes(transferInterval) + "\r\n");
                        break;
                    case (int)IntervalType.Hours:
                        logFile.Write("\r\n" + asyncPlay + DateTime.Now.AddHours(transferInterval) + "\r\n");
                        break;
                    case (int)IntervalType.Days:
                        logFile.Write("\r\n" + asyncPlay + DateTime.Now.AddDays(transferInterval).Date + "\r\n");
                        break;
                    case (int)IntervalType.Months:
                        logFile.Write("\r\n" + asyncPlay + DateTime.Now.AddMonths(transferInterval).Date + "\r\n");
                        break;
                }
                logFile.Close();
            }
        }


    }
}

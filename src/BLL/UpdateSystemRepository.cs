/*
 * Deploys updated application packages to client sites. UpdateSystem reads the companies and their
 * ClientApi rows that are flagged for update. DownloadPublish fetches and unzips each needed
 * package once into the extraction folder. Then each company's matching folders are backed up and
 * overwritten while its IIS site is stopped. GetPublishData supplies the folder name, download URL
 * and local zip path to every step, so download, backup and copy agree on the same folders. A
 * company is marked updated only after all its packages are copied, and the download folder is
 * emptied only once the company loop finishes without an exception.
 */
using SharpCompress.Archives.Zip;
using SharpCompress.Archives;
using SharpCompress.Common;
using SST.Dapper;
using SystemUpdateService.Helper;
using System;
using System.Collections.Generic;
using System.Diagnostics.SymbolStore;
using System.IO;
using System.Linq;
using System.Text;
using SystemUpdateService.Dto;
using System.Net;
using Microsoft.Web.Administration;

namespace SystemUpdateService.BLL
{
    public class UpdateSystemRepository
    {
        /// <summary>
        /// Values returned by GetPublishData for one package: the folder name appended to the
        /// deployment, backup and extraction roots, the remote archive URL, and the local zip path
        /// the download is saved to.
        /// </summary>
        private class PublishData 
        {
            public string FolderName { get; set; }
            public string PublishUrl { get; set; }
            public string PublishPath { get; set; }
        }
        /// <summary>
        /// Runs one full cycle in a fixed order: load flagged companies, load their flagged
        /// ClientApi rows, download and extract the distinct packages, then back up and redeploy
        /// per company and mark it done. Any exception ends the cycle and is logged. Companies
        /// already marked keep their cleared flag, and the others still have NeedUpdate=1, so the
        /// next call picks them up again.
        /// </summary>
        public void UpdateSystem()
        {
            try
            {
                // The connection string has to be set before the first query. A failed connection
                // test is only logged, so such a failure first surfaces at the query below.
                AppConfiguration.SetConnectionString();

                //Load Companies
                var v_CompanyQuery = new StringBuilder();
                v_CompanyQuery.AppendLine("SELECT * FROM [dbo].[Company] ");
                v_CompanyQuery.AppendLine(" where NeedUpdate=1 ");
                v_CompanyQuery.AppendLine($" and GroupCode={AppConfiguration.ClientGroupCode} ");
                // A ClientCode of 0, from a missing or unparsable setting, leaves out the customer
                // filter, so every flagged company in the group is processed.
                if (AppConfiguration.ClientCode > 0)
                    v_CompanyQuery.AppendLine($" and CustomerCode={AppConfiguration.ClientCode}");

                List<CompanyDto> v_CompanyList = DapperDataLayer.Query<CompanyDto>(AppConfiguration.AppConnection, v_CompanyQuery.ToString(), null).ToList();
                if (v_CompanyList.Count == 0)
                    return;

                // Builds the list for the IN clause; for example, customers 7 and 12 give "7,12".
                // The early return above guarantees the list is never empty.
                var v_ClientIDs = string.Join(",", v_CompanyList.Select(x => x.CustomerCode).ToList());

                //Load ClientApi
                var v_ClientApiQuery = new StringBuilder();
                v_ClientApiQuery.AppendLine("SELECT * FROM [dbo].[ClientApi] ");
                v_ClientApiQuery.AppendLine(" where NeedUpdate=1 ");
                v_ClientApiQuery.AppendLine("AND ClientCode IN (" + v_ClientIDs + ")");


                List<ClientApiDto> v_ClientApiList = DapperDataLayer.Query<ClientApiDto>(AppConfiguration.AppConnection, v_ClientApiQuery.ToString(), null).ToList();
                // Returning here skips the download and leaves every company's NeedUpdate at 1, so
                // the same companies are queried again on the next call.
                if (v_ClientApiList.Count == 0)
                    return;

                //Download Publish
                if (v_ClientApiList.Count > 0)
                {
                    // Distinct makes a package shared by several companies download and extract
                    // only once; for example, ApiIds 4, 4, 2 fetch packages 4 and 2.
                    List<int> apiIDs = v_ClientApiList.Select(x => x.ApiId).Distinct().ToList();
                    DownloadPublish(apiIDs);
                }

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                //Replace Publish

                ServerManager v_Manager = new ServerManager();
                foreach (var companyData in v_CompanyList)
                {
                    // Only this company's packages are redeployed; ClientApi rows are matched on
                    // ClientCode against the company's CustomerCode.
                    var v_CompanyApiList = v_ClientApiList.Where(x => x.ClientCode == companyData.CustomerCode).ToList();
                    foreach (ClientApiDto clientApi in v_CompanyApiList)
                    {
                        // Paths are plain concatenations: with PublishPhysicalPath D:\Sites\C1 and
                        // FolderName /ERPApi, the backup goes to D:\Sites\C1_Backup/ERPApi and the
                        // live folder is D:\Sites\C1/ERPApi.
                        string v_BackupPath = companyData.PublishPhysicalPath + "_Backup";
                        string v_OriginalPath = companyData.PublishPhysicalPath;
                        DirectoryInfo v_BackupDirectoryInfo = new DirectoryInfo(v_BackupPath);
                        if (!v_BackupDirectoryInfo.Exists)
                            Directory.CreateDirectory(v_BackupPath);

                        var v_PublishData = GetPublishData(clientApi.ApiId);
                        string v_FolderName = v_PublishData.FolderName;
                        v_BackupPath += v_FolderName;
                        v_OriginalPath += v_FolderName;
                        // The backup is taken before the site is stopped and overwrites earlier
                        // backup files of the same name; files present only in the older backup
                        // remain. If the live folder does not exist, GetFiles throws and the cycle
                        // ends.
                        CopyDirectory(v_OriginalPath, v_BackupPath);


                        // The site is matched by exact name. With no match, the files are replaced
                        // while the site keeps running.
                        Site v_ClientApiSite = v_Manager.Sites.FirstOrDefault(s => s.Name == clientApi.SiteName);
                        v_ClientApiSite?.Stop();
                        try
                        {
                            // The source is the package folder extracted by DownloadPublish.
                            // Same-named files are overwritten, and live files the package lacks
                            // are left in place.
                            CopyDirectory(AppConfiguration.ExtractPath + v_FolderName, v_OriginalPath);
                        }
                        finally
                        {
                            // The site is restarted even when the copy throws, so a failed copy
                            // leaves a running site with partly replaced files; the exception
                            // still ends the cycle.
                            v_ClientApiSite?.Start();
                        }


                    }

                    //Update CompanyDate
                    var v_UpdateCompanyQuery = new StringBuilder();
                    // This runs only after every flagged package of this company has been copied.
                    // LastUpdateDate is local time, truncated to the minute.
                    v_UpdateCompanyQuery.AppendLine($"Update [dbo].[Company] set LastUpdateDate=CAST(N'{DateTime.Now.ToString("yyyy-MM-dd HH:mm")}' AS DateTime) ,NeedUpdate=0 where CompanyCode={companyData.CompanyCode} ");
                    DapperDataLayer.Execute(AppConfiguration.AppConnection, v_UpdateCompanyQuery.ToString());
                }
                // Empties the download folder, including the extraction results, but keeps the
                // folder itself.
                DeleteDirectory(AppConfiguration.TargetDownload);
            }
            catch (Exception ex)
            {

                // Errors are logged and not rethrown, so the calling service loop just waits for
                // its next pass.
                AppConfiguration.CreateErrorFileAndWriteError(ex);
            }
        }

        /// <summary>
        /// Copies each file into targetDir with overwrite, then deletes the source file, and
        /// recurses into subfolders. Copy and delete failures are each ignored per file, so a file
        /// whose copy failed is still deleted. Source folders are left behind empty.
        /// </summary>
        static void MoveDirectory(string sourceDir, string targetDir)
        {
            DirectoryInfo v_TargetDir = new DirectoryInfo(targetDir);
            if (!v_TargetDir.Exists)
                Directory.CreateDirectory(targetDir);

            if (v_TargetDir.Attributes == FileAttributes.ReadOnly) // 如果目标文件夹具有只读属性，取消只读属性。  
            {
                v_TargetDir.Attributes = FileAttributes.Normal;
            }
            // 移动当前文件夹内文件  
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                try
                {
                    // Clearing the attributes lets a read-only source file be deleted after the
                    // copy.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);

                }
                catch (Exception ex)
                {
                }

                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {

                }

            }
            // 递归移动子文件夹内文件  
            foreach (string dir in Directory.GetDirectories(sourceDir))
                MoveDirectory(dir, Path.Combine(targetDir, Path.GetFileName(dir)));

        }

        /// <summary>
        /// Removes every file and subfolder but keeps the directory itself. A missing directory
        /// does nothing, and the first failure silently stops the remaining deletions.
        /// </summary>
        private static void DeleteDirectory(string directoryPath)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(directoryPath);

                if (dirInfo.Exists)
                {
                    // 删除目录中的所有文件
                    foreach (FileInfo file in dirInfo.GetFiles())
                    {
                        file.Delete();
                    }

                    // 递归删除所有子目录及其内容
                    foreach (DirectoryInfo subDir in dirInfo.GetDirectories())
                    {
                        subDir.Delete(true);
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Recursive copy that creates target folders as needed and overwrites same-named files. It
        /// never deletes anything from the target, and any IO error, including a missing sourceDir,
        /// propagates to the caller.
        /// </summary>
        static void CopyDirectory(string sourceDir, string targetDir)
        {
            DirectoryInfo v_TargetDir = new DirectoryInfo(targetDir);
            if (!v_TargetDir.Exists)
                Directory.CreateDirectory(targetDir);

            // 复制当前文件夹内文件  
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                // The source file's attributes are cleared before copying, so the source itself
                // loses any read-only or hidden flag.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
            }
            // 递归复制子文件夹内文件  
            foreach (string dir in Directory.GetDirectories(sourceDir))
                CopyDirectory(dir, Path.Combine(targetDir, Path.GetFileName(dir)));

        }

        /// <summary>
        /// PrepareTargetDownload empties the download folder first, so each cycle starts from fresh
        /// zips and extraction folders. Each package is saved to its zip path and extracted, with
        /// full paths and overwrite, into ExtractPath plus its folder name; for example, ERPApi
        /// ends up in TargetDownload/ExtractResult/ERPApi.
        /// </summary>
        private void DownloadPublish(List<int> apiIds)
        {
            PrepareTargetDownload();

            WebClient client = new WebClient();

            ExtractionOptions extractionOptions = new ExtractionOptions()
            {
                ExtractFullPath = true,
                Overwrite = true
            };

            foreach (int api in apiIds)
            {
                // An ApiId with no case in GetPublishData yields a null URL and path. The download
                // then throws, and the whole cycle ends before any live folder is touched.
                var v_PublishData = GetPublishData(api);

                string v_FolderName = v_PublishData.FolderName;
                client.DownloadFile(v_PublishData.PublishUrl, v_PublishData.PublishPath);
                var archive = ZipArchive.Open(v_PublishData.PublishPath);
                DirectoryInfo v_TargetPublishDirectory = new DirectoryInfo(AppConfiguration.ExtractPath + v_FolderName);
                if (!v_TargetPublishDirectory.Exists)
                {
                    // The package folder is created before extraction; ExtractFullPath recreates
                    // the archive's inner folders beneath it.
                    Directory.CreateDirectory(AppConfiguration.ExtractPath + v_FolderName);
                }
                archive.WriteToDirectory(AppConfiguration.ExtractPath + v_FolderName, extractionOptions);
                archive.Dispose();
            }
        }

        /// <summary>
        /// Makes TargetDownload exist and be empty, then makes ExtractPath exist beneath it. Any
        /// failure silently skips the remaining steps, and DownloadPublish still creates the
        /// package folders it needs.
        /// </summary>
        private static void PrepareTargetDownload()
        {
            try
            {
                DirectoryInfo v_DirectoryInfo = new DirectoryInfo(AppConfiguration.TargetDownload);
                if (!v_DirectoryInfo.Exists)
                    Directory.CreateDirectory(AppConfiguration.TargetDownload);
                else
                {
                    if (v_DirectoryInfo.Attributes == FileAttributes.ReadOnly) // 如果目标文件夹具有只读属性，取消只读属性。  
                    {
                        v_DirectoryInfo.Attributes = FileAttributes.Normal;
                    }
                }


                // 删除目录中的所有文件
                foreach (FileInfo file in v_DirectoryInfo.GetFiles())
                {
                    file.Delete();
                }
                // 删除目录中的所有子目录
                foreach (DirectoryInfo directory in v_DirectoryInfo.GetDirectories())
                {
                    directory.Delete(true);
                }


                // This is created after the clean-up because ExtractPath lies inside
                // TargetDownload and would otherwise be deleted with the other subfolders.
                DirectoryInfo v_ExtractDirectoryInfo = new DirectoryInfo(AppConfiguration.ExtractPath);
                if (!v_ExtractDirectoryInfo.Exists)
                    Directory.CreateDirectory(AppConfiguration.ExtractPath);


            }
            catch (Exception ex)
            {
                
            }
        }

        /// <summary>
        /// Maps an ApiId to its package data; an ApiId with no case returns an object whose three
        /// properties are all null. Each FolderName starts with a slash so it can be appended
        /// directly to the company, backup and extraction roots.
        /// </summary>
        private static PublishData GetPublishData(int api)
        {
            var publishData = new PublishData();

            switch (api)
            {
                case (int)ClientApi.Web:
                    publishData.FolderName = "/ERP";
                    publishData.PublishPath = AppConfiguration.ERPFrontPath;
                    publishData.PublishUrl = AppConfiguration.ERPFrontUrl;
                    break;

                case (int)ClientApi.Authorization:
                    publishData.FolderName = "/Authorization";
                    publishData.PublishPath = AppConfiguration.AuthorizationApiPath;
                    publishData.PublishUrl = AppConfiguration.AuthorizationApiUrl;
                    break;

                case (int)ClientApi.WorkflowApi:
                    publishData.FolderName = "/WorkFlowAPI";
                    publishData.PublishPath = AppConfiguration.WorkFlowAPIPath;
                    publishData.PublishUrl = AppConfiguration.WorkFlowAPIUrl;
                    break;

                case (int)ClientApi.ERPApi:
                    publishData.FolderName = "/ERPApi";
                    publishData.PublishPath = AppConfiguration.ERPAPIPath;
                    publishData.PublishUrl = AppConfiguration.ERPAPIUrl;
                    break;

                case (int)ClientApi.ArchiveApi:
                    publishData.FolderName = "/ArchiveApi";
                    publishData.PublishPath = AppConfiguration.ArchiveAPIPath;
                    publishData.PublishUrl = AppConfiguration.ArchiveAPIUrl;
                    break;

                case (int)ClientApi.PMSAPI:
                    publishData.FolderName = "/PMSAPI";
                    publishData.PublishPath = AppConfiguration.PMSAPIPath;
                    publishData.PublishUrl = AppConfiguration.PMSAPIUrl;
                    break;

                case (int)ClientApi.RecruitmentAPI:
                    publishData.FolderName = "/RecruitmentAPI";
                    publishData.PublishPath = AppConfiguration.RecruitmentAPIPath;
                    publishData.PublishUrl = AppConfiguration.RecruitmentAPIUrl;
                    break;

                case (int)ClientApi.TrainingAPI:
                    publishData.FolderName = "/TrainingAPI";
                    publishData.PublishPath = AppConfiguration.TrainingAPIPath;
                    publishData.PublishUrl = AppConfiguration.TrainingAPIUrl;
                    break;
            }

            return publishData;
        }
    }
}

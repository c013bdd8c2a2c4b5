CREATE TABLE [dbo].[Company] (
    [CompanyCode] INT NOT NULL PRIMARY KEY,
    [CustomerCode] INT NOT NULL,
    [NeedUpdate] BIT NOT NULL,
    [GroupCode] INT NULL,
    [LastUpdateDate] DATETIME NULL,
    [PublishPhysicalPath] NVARCHAR(500) NULL
);

CREATE TABLE [dbo].[ClientApi] (
    [ClientApiId] INT NOT NULL PRIMARY KEY,
    [ApiId] INT NOT NULL,
    [ClientCode] INT NOT NULL,
    [SiteName] NVARCHAR(200) NULL,
    [FolderPath] NVARCHAR(500) NULL,
    [NeedUpdate] BIT NOT NULL
);

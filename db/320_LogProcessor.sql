-- What LogProcessor.exe reads and fills at its start (014 Program): this server's identity, SQL Server's own
-- language tables (master..syslanguages/sysconfigures, as the stand-in answers them), the system configuration,
-- the localized ID mapping, the DLP compliance templates, its IPC port, and the directory servers of its AD jobs.
CREATE TABLE tb_SystemInfo (SYS_SystemID char(36) NOT NULL)
GO
INSERT INTO tb_SystemInfo (SYS_SystemID) VALUES ('6C4E3F2A-9B1D-4E57-8A60-2F1C7D9E0B35')
GO
CREATE TABLE syslanguages (langid smallint NOT NULL, name nvarchar(128) NOT NULL, alias nvarchar(128) NOT NULL, dateformat nchar(3) NOT NULL)
GO
INSERT INTO syslanguages VALUES (0, 'us_english', 'English', 'mdy'), (2, 'Français', 'French', 'dmy')
GO
CREATE TABLE sysconfigures (value int NOT NULL, config int NOT NULL, comment nvarchar(255) NOT NULL)
GO
INSERT INTO sysconfigures VALUES (0, 124, 'default language')
GO
CREATE TABLE tb_SystemConfiguration (Name varchar(128) NOT NULL PRIMARY KEY, Value nvarchar(1024) NULL)
GO
CREATE TABLE tb_L10nCALLEDOR (TableName varchar(128) NOT NULL, ID varchar(64) NOT NULL, Name nvarchar(256) NOT NULL, CodePage varchar(16) NOT NULL, Text nvarchar(512) NOT NULL)
GO
CREATE TABLE tb_DLPComplianceTemplateSeverityL10n (Severity int NOT NULL, Language varchar(16) NOT NULL, Name nvarchar(64) NOT NULL)
GO
CREATE TABLE tb_DataLossPreventionComplianceTemplate (TemplateID int NOT NULL PRIMARY KEY, Name nvarchar(256) NOT NULL, Severity int NOT NULL, Description nvarchar(1024) NULL)
GO
CREATE TABLE tb_DataLossPreventionComplianceTemplateL10n (TemplateID int NOT NULL, Language varchar(16) NOT NULL, Name nvarchar(256) NOT NULL, Description nvarchar(1024) NULL)
GO
INSERT INTO tb_ProcessInfo (PI_Name, PI_State, PI_FileName, PI_ListenPort, PI_HostName)
VALUES ('ID_LOG_PROCESSOR', 1, 'LogProcessor.exe', 21003, '127.0.0.1')
GO
-- The directory servers of the AD jobs: ServerType 1 AD (OU and computer tree), 2 OfficeScan, 3 Deep Security
-- Manager, 4 the AD user sync; Password through EncryptDecrypt; FailType 1 when the last run failed.
CREATE TABLE tb_ADServiceSetting (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ServerURL nvarchar(512) NOT NULL,
    Username nvarchar(256) NULL,
    Password nvarchar(512) NULL,
    ServerType int NOT NULL,
    IsEnable bit NOT NULL DEFAULT 1,
    FailType int NOT NULL DEFAULT 0,
    LastUpdateTime datetime NULL,
    IntervalInHours int NOT NULL DEFAULT 24
)
GO
-- A one-by-one virus log of LogMeta.5.5.xml (LogProcessor's VirusLog), into the table the widgets count.
CREATE PROCEDURE sp_LogProcessor_InsertVirusLog @EntityGuid char(36), @LogTime datetime, @VirusName nvarchar(256), @Action varchar(32) AS
INSERT INTO tb_VirusLog (EntityGuid, LogTime, VirusName, Action) VALUES (@EntityGuid, @LogTime, @VirusName, @Action)
GO
-- The Deep Security Manager hosts that the directory collection writes (005 DSMServerDataWrapper), per DSM setting.
CREATE TABLE tb_ADComputerOfDSM (NAME nvarchar(256) NOT NULL, DISPLAYNAME nvarchar(256) NULL, PLATFORM nvarchar(256) NULL, HOSTTYPE varchar(32) NULL,
    SECURITYPROFILE nvarchar(256) NULL, GROUPNAME nvarchar(256) NULL, GROUPID varchar(16) NULL, PROTECTIONTYPE varchar(32) NULL,
    ESXSERVERNAME nvarchar(256) NULL, DSVA nvarchar(256) NULL, SETTINGID int NOT NULL)
GO

-- Settings of the outside servers that the widgets use (029 ServerSettingController), by server Type.
-- Password is kept encrypted (EncryptDecrypt); Others is JSON text or ''.
CREATE TABLE tb_ServerList (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ServerID varchar(64) NOT NULL,
    ServerName nvarchar(256) NOT NULL,
    DisplayName nvarchar(256) NULL,
    Type smallint NOT NULL,
    Host nvarchar(256) NOT NULL,
    Port int NOT NULL,
    Username nvarchar(256) NOT NULL DEFAULT '',
    Password nvarchar(512) NOT NULL DEFAULT '',
    Others nvarchar(max) NOT NULL DEFAULT ''
)
GO

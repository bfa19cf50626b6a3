-- Report delivery (022 ReportDeliverer): the accounts of each notification group ((G)<name>) and the extra mail
-- addresses of a group (';'-separated).
CREATE TABLE tb_GroupAndUserRelation (GROUP_ID nvarchar(256) NOT NULL, USER_ID nvarchar(256) NOT NULL)
GO
CREATE TABLE tb_NtfUserGROUP (GROUP_ID nvarchar(256) NOT NULL, Add_EMailAddress nvarchar(2048) NULL)
GO

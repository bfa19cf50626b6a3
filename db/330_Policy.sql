-- Policy management (020 PolicyDatabaseWrapper, 021 PolicyMigrator): profiles (a product's settings), policies (a
-- profile for a scope: a change list of entities; LockFlag 3 and 4 are dynamic policies placed by a sorting rule),
-- change lists, the sorting state per policy type, command tracking. IDs are GUID text; ID lists are separated by ';'
-- or ','; an empty or NULL search criterion matches all. Each procedure returns 0, or a negative code for an invalid parameter.
CREATE TABLE tb_sCloudPolicyProfile (ProfileID char(36) NOT NULL PRIMARY KEY, DisplayName nvarchar(256) NOT NULL, ProductID varchar(12) NOT NULL,
    Settings nvarchar(max) NULL, ActivatedSettings nvarchar(max) NULL, TemplateVersion varchar(48) NULL, UserID varchar(256) NULL, LastModified datetime NOT NULL)
GO
CREATE TABLE tb_sCloudPolicy (ID int IDENTITY(1,1) NOT NULL PRIMARY KEY, PolicyID char(36) NOT NULL, DisplayName nvarchar(256) NOT NULL, ScopeID char(36) NULL,
    ProfileID char(36) NOT NULL, UserID varchar(256) NULL, RepeatCycleInMins int NOT NULL, IsActivated smallint NOT NULL, Context nvarchar(2048) NULL,
    LockFlag smallint NOT NULL, Priority int NOT NULL, LastModified datetime NOT NULL, JournalTime datetime NULL)
GO
CREATE TABLE tb_sCloudPolicySortingRule (RuleID char(36) NOT NULL PRIMARY KEY, PolicyID char(36) NOT NULL, UserID varchar(256) NULL, RuleForUI nvarchar(max) NULL,
    RuleForQuery nvarchar(max) NULL, PolicyType varchar(32) NOT NULL)
GO
CREATE TABLE tb_sCloudPolicySortingState (PolicyType varchar(32) NOT NULL PRIMARY KEY, RunningState smallint NOT NULL, TriggerFlag smallint NOT NULL,
    LastUpdateRuleID char(36) NULL, LastTriggerTime datetime NULL)
GO
CREATE TABLE tb_sCloudPolicyChangeList (ChangeID char(36) NOT NULL PRIMARY KEY, UserID char(36) NOT NULL, ProductID varchar(12) NOT NULL, CreateTime datetime NOT NULL)
GO
-- Action 'A' adds the entity (a tb_TreeNode GUID) to the scope, 'R' removes it.
CREATE TABLE tb_sCloudPolicyChangeEntity (ChangeID char(36) NOT NULL, EntityValue varchar(36) NOT NULL, TreeType int NOT NULL, PolicyID char(36) NULL, Action char(1) NOT NULL)
GO
CREATE TABLE tb_sCloudPolicyCommandTracking (TargetServer char(36) NOT NULL, PolicyType char(32) NOT NULL, CmdID char(36) NOT NULL, CmdItemID char(36) NOT NULL,
    IsSuccess int NOT NULL, ErrCode int NOT NULL, ErrMsg nvarchar(max) NULL, UpdateTime datetime NOT NULL)
GO
CREATE TABLE tb_EntityPLSInfo (EntityID char(36) NOT NULL, ProductID varchar(12) NOT NULL, Status int NOT NULL, ServerURL nvarchar(512) NULL)
GO
CREATE PROCEDURE sp_Policy_CreateProfile @DisplayName nvarchar(256), @Settings nvarchar(max), @ActivatedSettings nvarchar(max), @ProductID varchar(12),
    @TemplateVersion varchar(48), @UserID varchar(256) AS
BEGIN
    DECLARE @ProfileID char(36)
    SET @ProfileID = NEWID()
    INSERT INTO tb_sCloudPolicyProfile VALUES (@ProfileID, @DisplayName, @ProductID, @Settings, @ActivatedSettings, @TemplateVersion, @UserID, GETDATE())
    SELECT @ProfileID AS ProfileID
    RETURN 0
END
GO
CREATE PROCEDURE sp_Policy_GetProfileList @ProductID varchar(12) = NULL, @UserID varchar(256) = NULL, @TemplateVersion varchar(48) = NULL AS
SELECT ProfileID, DisplayName, ProductID, TemplateVersion, UserID, LastModified FROM tb_sCloudPolicyProfile
WHERE (ISNULL(@ProductID, '') = '' OR ProductID = @ProductID) AND (ISNULL(@TemplateVersion, '') = '' OR TemplateVersion = @TemplateVersion) ORDER BY DisplayName
GO
CREATE PROCEDURE sp_Policy_GetProfile @ProfileIDList varchar(max) AS
SELECT ProfileID, DisplayName, ProductID, Settings, ActivatedSettings, TemplateVersion, UserID, LastModified FROM tb_sCloudPolicyProfile
WHERE ',' + REPLACE(@ProfileIDList, ';', ',') + ',' LIKE '%,' + ProfileID + ',%'
GO
-- -2: a profile of the list is used by a policy.
CREATE PROCEDURE sp_Policy_DeleteProfile @ProfileIDList varchar(max), @UserID varchar(256) AS
BEGIN
    IF EXISTS (SELECT * FROM tb_sCloudPolicy WHERE ',' + REPLACE(@ProfileIDList, ';', ',') + ',' LIKE '%,' + ProfileID + ',%') RETURN -2
    DELETE FROM tb_sCloudPolicyProfile WHERE ',' + REPLACE(@ProfileIDList, ';', ',') + ',' LIKE '%,' + ProfileID + ',%'
    RETURN 0
END
GO
CREATE PROCEDURE sp_Policy_UpdateProfile @ProfileID uniqueidentifier, @Settings nvarchar(max), @ActivatedSettings nvarchar(max), @UserID varchar(256), @TemplateVersion varchar(48) AS
BEGIN
    UPDATE tb_sCloudPolicyProfile SET Settings = @Settings, ActivatedSettings = @ActivatedSettings, UserID = @UserID, TemplateVersion = @TemplateVersion, LastModified = GETDATE()
    WHERE ProfileID = @ProfileID
    IF @@ROWCOUNT = 0 RETURN -1
    RETURN 0
END
GO
-- The DLP templates of the list (IDs separated by ',') that a profile's settings name.
CREATE PROCEDURE sp_Policy_FilterInUseDlpTempateIDs @templateIDs varchar(max), @InUseIDs varchar(max) OUTPUT AS
BEGIN
    DECLARE @rest varchar(max), @id varchar(48)
    SET @rest = REPLACE(@templateIDs, ';', ',') + ','
    SET @InUseIDs = ''
    WHILE CHARINDEX(',', @rest) > 0
    BEGIN
        SET @id = SUBSTRING(@rest, 1, CHARINDEX(',', @rest) - 1)
        SET @rest = SUBSTRING(@rest, CHARINDEX(',', @rest) + 1, 8000)
        IF @id <> '' AND EXISTS (SELECT * FROM tb_sCloudPolicyProfile WHERE Settings LIKE '%"' + @id + '"%')
            SET @InUseIDs = @InUseIDs + CASE WHEN @InUseIDs = '' THEN '' ELSE ',' END + @id
    END
    RETURN 0
END
GO
-- 1 when a profile's settings name the DLP template, else 0.
CREATE PROCEDURE sp_Policy_IsDLPTemplateInUse @templateID varchar(48) AS
BEGIN
    IF EXISTS (SELECT * FROM tb_sCloudPolicyProfile WHERE Settings LIKE '%"' + @templateID + '"%') RETURN 1
    RETURN 0
END
GO
-- A new policy comes last in its product's order (Priority).
CREATE PROCEDURE sp_Policy_CreatePolicy @DisplayName nvarchar(256), @ScopeID uniqueidentifier, @ProfileID uniqueidentifier, @UserID varchar(256), @RepeatCycleInMins int,
    @IsActivated smallint, @Context nvarchar(2048), @LockFlag smallint AS
BEGIN
    DECLARE @PolicyID char(36), @Priority int
    IF NOT EXISTS (SELECT * FROM tb_sCloudPolicyProfile WHERE ProfileID = @ProfileID) RETURN -1
    SET @PolicyID = NEWID()
    SELECT @Priority = ISNULL(MAX(p.Priority), 0) + 1 FROM tb_sCloudPolicy p JOIN tb_sCloudPolicyProfile f ON f.ProfileID = p.ProfileID
    WHERE f.ProductID = (SELECT ProductID FROM tb_sCloudPolicyProfile WHERE ProfileID = @ProfileID)
    INSERT INTO tb_sCloudPolicy (PolicyID, DisplayName, ScopeID, ProfileID, UserID, RepeatCycleInMins, IsActivated, Context, LockFlag, Priority, LastModified)
    VALUES (@PolicyID, @DisplayName, @ScopeID, @ProfileID, @UserID, @RepeatCycleInMins, @IsActivated, @Context, @LockFlag, @Priority, GETDATE())
    SELECT @PolicyID AS PolicyID
    RETURN 0
END
GO
CREATE PROCEDURE sp_Policy_GetPolicyTable @UserID varchar(256), @SkipDraft int AS
SELECT p.PolicyID, p.DisplayName, f.ProductID, p.ProfileID, p.ScopeID, p.LockFlag, p.Priority, p.IsActivated FROM tb_sCloudPolicy p
JOIN tb_sCloudPolicyProfile f ON f.ProfileID = p.ProfileID WHERE @SkipDraft = 0 OR p.IsActivated = 1 ORDER BY f.ProductID, p.Priority
GO
-- A task per entity that the policy's scope adds: the policy goes to it.
CREATE PROCEDURE sp_Policy_CreatePolicyDetailTasks @PolicyID uniqueidentifier AS
BEGIN
    IF NOT EXISTS (SELECT * FROM tb_sCloudPolicy WHERE PolicyID = @PolicyID) RETURN -1
    SELECT p.PolicyID, e.EntityValue AS TargetGuid, f.ProductID FROM tb_sCloudPolicy p JOIN tb_sCloudPolicyProfile f ON f.ProfileID = p.ProfileID
    JOIN tb_sCloudPolicyChangeEntity e ON e.ChangeID = p.ScopeID AND e.Action = 'A' WHERE p.PolicyID = @PolicyID
    RETURN 0
END
GO
-- The product's policies in their order, then their count.
CREATE PROCEDURE sp_Policy_GetPolicyList @UserID varchar(256) = NULL, @ProductID varchar(12) = NULL AS
BEGIN
    SELECT p.PolicyID, p.DisplayName, f.ProductID, f.DisplayName AS ProfileName, p.ScopeID, p.LockFlag, p.Priority, p.RepeatCycleInMins, p.LastModified,
        (SELECT COUNT(*) FROM tb_sCloudPolicyChangeEntity e WHERE e.ChangeID = p.ScopeID AND e.Action = 'A') AS TargetCount
    FROM tb_sCloudPolicy p JOIN tb_sCloudPolicyProfile f ON f.ProfileID = p.ProfileID WHERE @ProductID IS NULL OR f.ProductID = @ProductID ORDER BY f.ProductID, p.Priority
    SELECT COUNT(*) AS PolicyCount FROM tb_sCloudPolicy p JOIN tb_sCloudPolicyProfile f ON f.ProfileID = p.ProfileID WHERE @ProductID IS NULL OR f.ProductID = @ProductID
END
GO
CREATE PROCEDURE sp_Policy_GetPolicyListTask @UserID varchar(256) = NULL, @ProductID varchar(12) = NULL, @PolicyIDList varchar(max) = NULL AS
BEGIN
    SELECT p.PolicyID, p.DisplayName, f.ProductID, p.ScopeID, p.LockFlag, p.Priority FROM tb_sCloudPolicy p JOIN tb_sCloudPolicyProfile f ON f.ProfileID = p.ProfileID
    WHERE (@ProductID IS NULL OR f.ProductID = @ProductID) AND (@PolicyIDList IS NULL OR ',' + REPLACE(@PolicyIDList, ';', ',') + ',' LIKE '%,' + p.PolicyID + ',%') ORDER BY p.Priority
    SELECT COUNT(*) AS PolicyCount FROM tb_sCloudPolicy p JOIN tb_sCloudPolicyProfile f ON f.ProfileID = p.ProfileID
    WHERE (@ProductID IS NULL OR f.ProductID = @ProductID) AND (@PolicyIDList IS NULL OR ',' + REPLACE(@PolicyIDList, ';', ',') + ',' LIKE '%,' + p.PolicyID + ',%')
END
GO
CREATE PROCEDURE sp_Policy_GetRuleList @UserID varchar(256) = NULL, @ProductID varchar(12) = NULL AS
BEGIN
    SELECT r.RuleID, r.PolicyID, p.DisplayName, r.RuleForUI, r.PolicyType, p.Priority FROM tb_sCloudPolicySortingRule r JOIN tb_sCloudPolicy p ON p.PolicyID = r.PolicyID
    WHERE @ProductID IS NULL OR r.PolicyType = @ProductID ORDER BY p.Priority
    SELECT COUNT(*) AS RuleCount FROM tb_sCloudPolicySortingRule WHERE @ProductID IS NULL OR PolicyType = @ProductID
END
GO
-- The policy with its profile's settings, then the entities of its scope.
CREATE PROCEDURE sp_Policy_GetPolicy @PolicyID uniqueidentifier, @UserID varchar(256) = NULL AS
BEGIN
    SELECT p.PolicyID, p.DisplayName, f.ProductID, p.ProfileID, f.Settings, f.ActivatedSettings, p.ScopeID, p.RepeatCycleInMins, p.Context, p.LockFlag, p.Priority, p.IsActivated
    FROM tb_sCloudPolicy p JOIN tb_sCloudPolicyProfile f ON f.ProfileID = p.ProfileID WHERE p.PolicyID = @PolicyID
    SELECT p.PolicyID AS PolicyGuid, e.EntityValue, e.TreeType, t.DisplayName FROM tb_sCloudPolicy p JOIN tb_sCloudPolicyChangeEntity e ON e.ChangeID = p.ScopeID AND e.Action = 'A'
    LEFT JOIN tb_TreeNode t ON t.Guid = e.EntityValue WHERE p.PolicyID = @PolicyID
END
GO
CREATE PROCEDURE sp_Policy_DeletePolicy @PolicyIDList varchar(max), @UserID varchar(256) = NULL AS
BEGIN
    DELETE FROM tb_sCloudPolicySortingRule WHERE ',' + REPLACE(@PolicyIDList, ';', ',') + ',' LIKE '%,' + PolicyID + ',%'
    DELETE FROM tb_sCloudPolicy WHERE ',' + REPLACE(@PolicyIDList, ';', ',') + ',' LIKE '%,' + PolicyID + ',%'
    RETURN 0
END
GO
CREATE PROCEDURE sp_Policy_UpdatePolicy @PolicyID uniqueidentifier, @ScopeID uniqueidentifier, @ProfileID uniqueidentifier, @RepeatCycleInMins int, @Context nvarchar(2048),
    @LockFlag smallint, @UserID varchar(256), @DisplayName nvarchar(256) AS
BEGIN
    UPDATE tb_sCloudPolicy SET ScopeID = @ScopeID, ProfileID = ISNULL(@ProfileID, ProfileID), RepeatCycleInMins = @RepeatCycleInMins, Context = @Context,
        LockFlag = @LockFlag, UserID = @UserID, DisplayName = @DisplayName, LastModified = GETDATE() WHERE PolicyID = @PolicyID
    IF @@ROWCOUNT = 0 RETURN -1
    RETURN 0
END
GO
CREATE PROCEDURE sp_Policy_GetPolicyProfileIDList @PolicyIDList varchar(max) AS
SELECT ProfileID FROM tb_sCloudPolicy WHERE ',' + REPLACE(@PolicyIDList, ';', ',') + ',' LIKE '%,' + PolicyID + ',%'
GO
-- How the policy server reaches an entity: its name, its product and its first IP address.
CREATE PROCEDURE sp_Policy_GetConnectionInfo @TargetGuid varchar(36) AS
SELECT t.Guid, t.DisplayName, t.ProductType, t.ProductVersion,
    (SELECT TOP 1 CAST(FirstOctet AS varchar(3)) + '.' + CAST(SecondOctet AS varchar(3)) + '.' + CAST(ThirdOctet AS varchar(3)) + '.' + CAST(FourthOctet AS varchar(3))
     FROM tb_EntityIPAddress WHERE EntityID = t.Guid) AS IPAddress
FROM tb_TreeNode t WHERE t.Guid = @TargetGuid
GO
CREATE PROCEDURE sp_Policy_GetPLSInfo @TargetGuid varchar(36) AS
SELECT EntityID, ProductID, Status, ServerURL FROM tb_EntityPLSInfo WHERE EntityID = @TargetGuid
GO
CREATE PROCEDURE sp_Policy_GetPolicyListTotalCount @UserID varchar(256) = NULL, @ProductID varchar(12) = NULL AS
SELECT COUNT(*) AS PolicyCount FROM tb_sCloudPolicy p JOIN tb_sCloudPolicyProfile f ON f.ProfileID = p.ProfileID WHERE @ProductID IS NULL OR f.ProductID = @ProductID
GO
-- -2: no such policy.
CREATE PROCEDURE sp_Policy_UpdateJournal @PolicyID uniqueidentifier AS
BEGIN
    UPDATE tb_sCloudPolicy SET JournalTime = GETDATE() WHERE PolicyID = @PolicyID
    IF @@ROWCOUNT = 0 RETURN -2
    RETURN 0
END
GO
-- The product's policies with their targets (PolicyTarget: the context the policy page stored) and target counts.
CREATE PROCEDURE sp_GetPolicyListAndCount @strProductType varchar(12) AS
SELECT p.PolicyID, p.DisplayName, p.LockFlag, p.Priority, ISNULL(p.Context, '') AS PolicyTarget,
    (SELECT COUNT(*) FROM tb_sCloudPolicyChangeEntity e WHERE e.ChangeID = p.ScopeID AND e.Action = 'A') AS TargetCount
FROM tb_sCloudPolicy p JOIN tb_sCloudPolicyProfile f ON f.ProfileID = p.ProfileID WHERE f.ProductID = @strProductType ORDER BY p.Priority
GO
-- An entity under its parent in the product tree (sp_ACL_DM_InsertTreeNode), with its product and IP addresses (';').
CREATE PROCEDURE sp_RegisterEntity @Guid varchar(36), @DisplayName nvarchar(256), @ParentGuid varchar(36), @ProductType int, @ProductVersion varchar(19), @IPAddressList varchar(1024) AS
BEGIN
    DECLARE @rest varchar(1024), @ip varchar(16)
    IF NOT EXISTS (SELECT * FROM tb_TreeNode WHERE Guid = @ParentGuid) RETURN -1
    IF NOT EXISTS (SELECT * FROM tb_TreeNode WHERE Guid = @Guid)
        EXEC sp_ACL_DM_InsertTreeNode @Guid, 2, @DisplayName, @ParentGuid, ''
    UPDATE tb_TreeNode SET DisplayName = @DisplayName, ProductType = @ProductType, ProductVersion = @ProductVersion WHERE Guid = @Guid
    DELETE FROM tb_EntityIPAddress WHERE EntityID = @Guid
    SET @rest = @IPAddressList + ';'
    WHILE CHARINDEX(';', @rest) > 0
    BEGIN
        SET @ip = SUBSTRING(@rest, 1, CHARINDEX(';', @rest) - 1) + '.'
        SET @rest = SUBSTRING(@rest, CHARINDEX(';', @rest) + 1, 1024)
        IF @ip <> '.'
            INSERT INTO tb_EntityIPAddress VALUES (@Guid, CAST(SUBSTRING(@ip, 1, CHARINDEX('.', @ip) - 1) AS int),
                CAST(SUBSTRING(@ip, CHARINDEX('.', @ip) + 1, CHARINDEX('.', @ip, CHARINDEX('.', @ip) + 1) - CHARINDEX('.', @ip) - 1) AS int),
                CAST(SUBSTRING(@ip, CHARINDEX('.', @ip, CHARINDEX('.', @ip) + 1) + 1, CHARINDEX('.', @ip, CHARINDEX('.', @ip, CHARINDEX('.', @ip) + 1) + 1) - CHARINDEX('.', @ip, CHARINDEX('.', @ip) + 1) - 1) AS int),
                CAST(REPLACE(SUBSTRING(@ip, CHARINDEX('.', @ip, CHARINDEX('.', @ip, CHARINDEX('.', @ip) + 1) + 1) + 1, 16), '.', '') AS int))
    END
    RETURN 0
END
GO
CREATE PROCEDURE sp_Policy_CreateChangeList @userID uniqueidentifier, @productID varchar(12) AS
BEGIN
    DECLARE @changeID char(36)
    SET @changeID = NEWID()
    INSERT INTO tb_sCloudPolicyChangeList VALUES (@changeID, @userID, @productID, GETDATE())
    SELECT @changeID AS changeID
    RETURN 0
END
GO
-- The change list's entities, a page from @startIndex (1-based), sorted by DisplayName or EntityValue.
CREATE PROCEDURE sp_Policy_GetChangeList @userID uniqueidentifier, @productID varchar(12), @changeID uniqueidentifier, @startIndex int = 1, @pageCount int = 100,
    @sortByField varchar(32) = NULL, @sortDirection varchar(8) = NULL AS
SELECT e.EntityValue, t.DisplayName, e.TreeType, e.PolicyID, e.Action FROM tb_sCloudPolicyChangeEntity e LEFT JOIN tb_TreeNode t ON t.Guid = e.EntityValue
WHERE e.ChangeID = @changeID
ORDER BY CASE WHEN @sortDirection = 'DESC' THEN NULL ELSE CASE WHEN @sortByField = 'EntityValue' THEN e.EntityValue ELSE t.DisplayName END END ASC,
         CASE WHEN @sortDirection = 'DESC' THEN CASE WHEN @sortByField = 'EntityValue' THEN e.EntityValue ELSE t.DisplayName END END DESC
OFFSET @startIndex - 1 ROWS FETCH NEXT @pageCount ROWS ONLY
GO
CREATE PROCEDURE sp_Policy_GetChangeListTotalCount @userID uniqueidentifier, @changeID uniqueidentifier AS
SELECT COUNT(*) AS TotalCount FROM tb_sCloudPolicyChangeEntity WHERE ChangeID = @changeID
GO
-- The entities that the change list gives the policy (those it adds).
CREATE PROCEDURE sp_Policy_GetEvaluatedScope @userID uniqueidentifier, @productID varchar(12), @changeID uniqueidentifier, @policyID uniqueidentifier = NULL,
    @startIndex int = 1, @pageCount int = 100, @sortByField varchar(32) = NULL, @sortDirection varchar(8) = NULL AS
SELECT e.EntityValue, t.DisplayName, e.TreeType FROM tb_sCloudPolicyChangeEntity e LEFT JOIN tb_TreeNode t ON t.Guid = e.EntityValue
WHERE e.ChangeID = @changeID AND e.Action = 'A' AND (@policyID IS NULL OR e.PolicyID IS NULL OR e.PolicyID = @policyID)
ORDER BY t.DisplayName OFFSET @startIndex - 1 ROWS FETCH NEXT @pageCount ROWS ONLY
GO
CREATE PROCEDURE sp_Policy_GetEvaluatedScopeTotalCount @userID uniqueidentifier, @productID varchar(12), @changeID uniqueidentifier, @policyID uniqueidentifier = NULL AS
SELECT COUNT(*) AS TotalCount FROM tb_sCloudPolicyChangeEntity e WHERE e.ChangeID = @changeID AND e.Action = 'A' AND (@policyID IS NULL OR e.PolicyID IS NULL OR e.PolicyID = @policyID)
GO
-- Each entity of the list (';' or ',') into the change list with the action: 'A' adds it to the scope, 'R' removes it.
CREATE PROCEDURE sp_Policy_SetChangeEntities @changeID uniqueidentifier, @treeType int, @entityValue varchar(max), @policyID uniqueidentifier, @action char(1) AS
BEGIN
    DECLARE @rest varchar(max), @entity varchar(36)
    SET @rest = REPLACE(@entityValue, ';', ',') + ','
    WHILE CHARINDEX(',', @rest) > 0
    BEGIN
        SET @entity = SUBSTRING(@rest, 1, CHARINDEX(',', @rest) - 1)
        SET @rest = SUBSTRING(@rest, CHARINDEX(',', @rest) + 1, 8000)
        IF @entity <> ''
        BEGIN
            DELETE FROM tb_sCloudPolicyChangeEntity WHERE ChangeID = @changeID AND EntityValue = @entity
            INSERT INTO tb_sCloudPolicyChangeEntity VALUES (@changeID, @entity, @treeType, @policyID, @action)
        END
    END
END
GO
-- AddEntity and RemoveEntity give the change list back.
CREATE PROCEDURE sp_Policy_AddEntityByChangeID @userID uniqueidentifier, @productID varchar(12), @changeID uniqueidentifier, @treeType int, @entityValue varchar(max),
    @policyID uniqueidentifier = NULL AS
BEGIN
    IF NOT EXISTS (SELECT * FROM tb_sCloudPolicyChangeList WHERE ChangeID = @changeID) RETURN -1
    EXEC sp_Policy_SetChangeEntities @changeID, @treeType, @entityValue, @policyID, 'A'
    SELECT EntityValue, TreeType, PolicyID, Action FROM tb_sCloudPolicyChangeEntity WHERE ChangeID = @changeID
    RETURN 0
END
GO
CREATE PROCEDURE sp_Policy_RemoveEntityByChangeID @userID uniqueidentifier, @productID varchar(12), @changeID uniqueidentifier, @entityValue varchar(max),
    @policyID uniqueidentifier = NULL AS
BEGIN
    IF NOT EXISTS (SELECT * FROM tb_sCloudPolicyChangeList WHERE ChangeID = @changeID) RETURN -1
    EXEC sp_Policy_SetChangeEntities @changeID, 0, @entityValue, @policyID, 'R'
    SELECT EntityValue, TreeType, PolicyID, Action FROM tb_sCloudPolicyChangeEntity WHERE ChangeID = @changeID
    RETURN 0
END
GO
-- Takes the entities of the list out of the change list (whatever their action).
CREATE PROCEDURE sp_Policy_RemoveChangeRequest @userID uniqueidentifier, @changeID uniqueidentifier, @entityValue varchar(max) AS
BEGIN
    DELETE FROM tb_sCloudPolicyChangeEntity WHERE ChangeID = @changeID AND ',' + REPLACE(@entityValue, ';', ',') + ',' LIKE '%,' + EntityValue + ',%'
    SELECT EntityValue, TreeType, PolicyID, Action FROM tb_sCloudPolicyChangeEntity WHERE ChangeID = @changeID
    RETURN 0
END
GO
CREATE PROCEDURE sp_Policy_DeleteChangeList @userID uniqueidentifier, @changeID uniqueidentifier AS
BEGIN
    DELETE FROM tb_sCloudPolicyChangeEntity WHERE ChangeID = @changeID
    DELETE FROM tb_sCloudPolicyChangeList WHERE ChangeID = @changeID
    RETURN 0
END
GO
-- How many entities of the list another policy of the product already has in its scope (0: none).
CREATE PROCEDURE sp_Policy_CheckEntityByChangeID @userID uniqueidentifier, @productID varchar(12), @changeID uniqueidentifier, @treeType int, @entityValue varchar(max),
    @policyID uniqueidentifier = NULL AS
BEGIN
    DECLARE @count int
    SELECT @count = COUNT(*) FROM tb_sCloudPolicy p JOIN tb_sCloudPolicyProfile f ON f.ProfileID = p.ProfileID
    JOIN tb_sCloudPolicyChangeEntity e ON e.ChangeID = p.ScopeID AND e.Action = 'A'
    WHERE f.ProductID = @productID AND (@policyID IS NULL OR p.PolicyID <> @policyID) AND ',' + REPLACE(@entityValue, ';', ',') + ',' LIKE '%,' + e.EntityValue + ',%'
    RETURN @count
END
GO
-- Where the policy goes: the PLS server of each entity that the change list adds.
CREATE PROCEDURE sp_Policy_GetTargetUrlList @userID uniqueidentifier, @productID varchar(12), @changeID uniqueidentifier, @policyID uniqueidentifier = NULL AS
SELECT e.EntityValue, s.ServerURL FROM tb_sCloudPolicyChangeEntity e JOIN tb_EntityPLSInfo s ON s.EntityID = e.EntityValue AND s.ProductID = @productID
WHERE e.ChangeID = @changeID AND e.Action = 'A'
GO
-- The sorting of dynamic policies per policy type: RunningState 1 while entities are being placed; TriggerFlag 1 when a rule changed.
CREATE PROCEDURE sp_Policy_GetSortingState @policyType varchar(32) = NULL AS
BEGIN
    SELECT PolicyType, RunningState, TriggerFlag, LastUpdateRuleID, LastTriggerTime FROM tb_sCloudPolicySortingState WHERE @policyType IS NULL OR PolicyType = @policyType
    RETURN 0
END
GO
CREATE PROCEDURE sp_Policy_SetSortingState @policyType varchar(32) AS
BEGIN
    UPDATE tb_sCloudPolicySortingState SET RunningState = 1 WHERE PolicyType = @policyType
    IF @@ROWCOUNT = 0 INSERT INTO tb_sCloudPolicySortingState (PolicyType, RunningState, TriggerFlag) VALUES (@policyType, 1, 0)
    RETURN 0
END
GO
CREATE PROCEDURE sp_Policy_ResetSortingState @policyType varchar(32) AS
BEGIN
    UPDATE tb_sCloudPolicySortingState SET RunningState = 0, TriggerFlag = 0 WHERE PolicyType = @policyType
    RETURN 0
END
GO
CREATE PROCEDURE sp_Policy_TriggerSorting @policyType varchar(32), @triggerFlag smallint, @LastUpdateRuleID char(36) AS
BEGIN
    UPDATE tb_sCloudPolicySortingState SET TriggerFlag = @triggerFlag, LastUpdateRuleID = @LastUpdateRuleID, LastTriggerTime = GETDATE() WHERE PolicyType = @policyType
    IF @@ROWCOUNT = 0
        INSERT INTO tb_sCloudPolicySortingState VALUES (@policyType, 0, @triggerFlag, @LastUpdateRuleID, GETDATE())
    RETURN 0
END
GO
-- A dynamic policy's rule: the UI's JSON and the query that finds its entities (021 builds it).
CREATE PROCEDURE sp_Policy_CreateSortingRule @PolicyID uniqueidentifier, @UserID varchar(256), @RuleForUI nvarchar(max), @PolicyType varchar(32), @RuleForQuery nvarchar(max),
    @RuleID char(36) OUTPUT AS
BEGIN
    IF NOT EXISTS (SELECT * FROM tb_sCloudPolicy WHERE PolicyID = @PolicyID) RETURN -1
    SET @RuleID = NEWID()
    INSERT INTO tb_sCloudPolicySortingRule VALUES (@RuleID, @PolicyID, @UserID, @RuleForUI, @RuleForQuery, @PolicyType)
    RETURN 0
END
GO
-- A product server's answer to a policy command item, kept per item.
CREATE PROCEDURE sp_Policy_UpdateCommandTracking @TargetServer char(36), @PolicyType char(32), @cmdid char(36), @cmditemid char(36), @isSuccess int, @errCode int,
    @errMsg nvarchar(max) AS
BEGIN
    DELETE FROM tb_sCloudPolicyCommandTracking WHERE CmdID = @cmdid AND CmdItemID = @cmditemid
    INSERT INTO tb_sCloudPolicyCommandTracking VALUES (@TargetServer, @PolicyType, @cmdid, @cmditemid, @isSuccess, @errCode, @errMsg, GETDATE())
    RETURN 0
END
GO

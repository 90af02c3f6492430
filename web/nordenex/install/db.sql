-- Nordenex core schema: tables, indexes and stored procedures of the main module.
-- Run by BXInstaller.RestoreDb on the site's database; batches are separated by GO lines.

CREATE TABLE [dbo].[b_Modules] (
	[ID] varchar(50) NOT NULL,
	[Type] varchar(255) NOT NULL DEFAULT ('BXModule'),
	[DateAdd] datetime NOT NULL DEFAULT (GETDATE()),
	CONSTRAINT [PK_b_Modules] PRIMARY KEY CLUSTERED ([ID])
)
GO

-- Users

CREATE TABLE [dbo].[b_Users] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[UserName] nvarchar(256) NOT NULL,
	[LoweredUserName] nvarchar(256) NOT NULL,
	[ProviderName] nvarchar(128) NOT NULL,
	[LoweredProviderName] nvarchar(128) NOT NULL,
	[Email] nvarchar(256) NULL,
	[LoweredEmail] nvarchar(256) NULL,
	[Password] nvarchar(128) NOT NULL,
	[PasswordFormat] int NOT NULL DEFAULT (0),
	[PasswordSalt] nvarchar(128) NOT NULL DEFAULT (''),
	[PasswordQuestion] nvarchar(256) NULL,
	[PasswordAnswer] nvarchar(128) NULL,
	[CheckWord] nvarchar(50) NULL,
	[CheckWordWindowStart] datetime NULL,
	[IsApproved] bit NOT NULL DEFAULT (1),
	[IsLockedOut] bit NOT NULL DEFAULT (0),
	[CreationDate] datetime NOT NULL,
	[LastLoginDate] datetime NOT NULL,
	[LastActivityDate] datetime NOT NULL,
	[LastPasswordChangedDate] datetime NOT NULL,
	[LastLockoutDate] datetime NOT NULL DEFAULT (CONVERT(datetime, '17540101', 112)),
	[FailedPasswordAttemptCount] int NOT NULL DEFAULT (0),
	[FailedPasswordAttemptWindowStart] datetime NOT NULL DEFAULT (CONVERT(datetime, '17540101', 112)),
	[FailedPasswordAnswerAttemptCount] int NOT NULL DEFAULT (0),
	[FailedPasswordAnswerAttemptWindowStart] datetime NOT NULL DEFAULT (CONVERT(datetime, '17540101', 112)),
	[Comment] ntext NULL,
	[FirstName] nvarchar(50) NULL,
	[SecondName] nvarchar(50) NULL,
	[LastName] nvarchar(50) NULL,
	[SiteID] varchar(50) NULL,
	[BirthdayDate] datetime NULL,
	[DisplayName] nvarchar(256) NULL,
	[ImageId] int NULL,
	[Gender] char(1) NULL,
	CONSTRAINT [PK_b_Users] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE UNIQUE NONCLUSTERED INDEX [IX_b_Users_Name] ON [dbo].[b_Users] ([LoweredProviderName], [LoweredUserName])
GO

CREATE NONCLUSTERED INDEX [IX_b_Users_Email] ON [dbo].[b_Users] ([LoweredEmail])
GO

-- Roles, operations, tasks and their links

CREATE TABLE [dbo].[b_Roles] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[RoleName] nvarchar(256) NOT NULL,
	[LoweredRoleName] nvarchar(256) NOT NULL,
	[Title] nvarchar(256) NULL,
	[Active] bit NOT NULL DEFAULT (1),
	[IsSystem] bit NOT NULL DEFAULT (0),
	[Comment] ntext NULL,
	[Policy] xml NULL,
	[EffectivePolicy] xml NULL,
	CONSTRAINT [PK_b_Roles] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE UNIQUE NONCLUSTERED INDEX [IX_b_Roles_Name] ON [dbo].[b_Roles] ([LoweredRoleName])
GO

CREATE TABLE [dbo].[b_UsersInRoles] (
	[UserID] int NOT NULL,
	[RoleID] int NOT NULL,
	[ActiveFrom] datetime NULL,
	[ActiveTo] datetime NULL,
	CONSTRAINT [PK_b_UsersInRoles] PRIMARY KEY CLUSTERED ([UserID], [RoleID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_UsersInRoles_Role] ON [dbo].[b_UsersInRoles] ([RoleID])
GO

CREATE TABLE [dbo].[b_RolesInRoles] (
	[RoleID] int NOT NULL,
	[SubRoleID] int NOT NULL,
	CONSTRAINT [PK_b_RolesInRoles] PRIMARY KEY CLUSTERED ([RoleID], [SubRoleID])
)
GO

CREATE TABLE [dbo].[b_RolesOperations] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[OperationName] nvarchar(256) NOT NULL,
	[LoweredOperationName] nvarchar(256) NOT NULL,
	[OperationType] nvarchar(128) NULL,
	[ModuleId] nvarchar(128) NULL,
	[Comment] ntext NULL,
	CONSTRAINT [PK_b_RolesOperations] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE UNIQUE NONCLUSTERED INDEX [IX_b_RolesOperations_Name] ON [dbo].[b_RolesOperations] ([LoweredOperationName])
GO

CREATE TABLE [dbo].[b_RolesTasks] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[TaskName] nvarchar(256) NOT NULL,
	[LoweredTaskName] nvarchar(256) NOT NULL,
	[Title] nvarchar(256) NULL,
	[Comment] ntext NULL,
	CONSTRAINT [PK_b_RolesTasks] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE UNIQUE NONCLUSTERED INDEX [IX_b_RolesTasks_Name] ON [dbo].[b_RolesTasks] ([LoweredTaskName])
GO

CREATE TABLE [dbo].[b_RolesTasksInTasks] (
	[TaskID] int NOT NULL,
	[SubTaskID] int NOT NULL,
	CONSTRAINT [PK_b_RolesTasksInTasks] PRIMARY KEY CLUSTERED ([TaskID], [SubTaskID])
)
GO

CREATE TABLE [dbo].[b_RolesTasksInOperations] (
	[TaskID] int NOT NULL,
	[OperationID] int NOT NULL,
	CONSTRAINT [PK_b_RolesTasksInOperations] PRIMARY KEY CLUSTERED ([TaskID], [OperationID])
)
GO

-- ModuleID and ExternalID are '' for a grant that is not limited to a module or an item.
CREATE TABLE [dbo].[b_RolesInTasks] (
	[RoleID] int NOT NULL,
	[TaskID] int NOT NULL,
	[ModuleID] varchar(128) NOT NULL DEFAULT (''),
	[ExternalID] varchar(128) NOT NULL DEFAULT (''),
	CONSTRAINT [PK_b_RolesInTasks] PRIMARY KEY CLUSTERED ([RoleID], [TaskID], [ModuleID], [ExternalID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_RolesInTasks_Module] ON [dbo].[b_RolesInTasks] ([ModuleID], [ExternalID])
GO

CREATE TABLE [dbo].[b_RolesInOperations] (
	[RoleID] int NOT NULL,
	[OperationID] int NOT NULL,
	[ModuleID] varchar(128) NOT NULL DEFAULT (''),
	[ExternalID] varchar(128) NOT NULL DEFAULT (''),
	CONSTRAINT [PK_b_RolesInOperations] PRIMARY KEY CLUSTERED ([RoleID], [OperationID], [ModuleID], [ExternalID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_RolesInOperations_Module] ON [dbo].[b_RolesInOperations] ([ModuleID], [ExternalID])
GO

-- Every operation a role holds: directly, through its tasks (and their sub-tasks) and through
-- its sub-roles. Rebuilt by Roles_RebuildOperationsCache whenever a link changes.
CREATE TABLE [dbo].[b_RolesOperationsCache] (
	[RoleID] int NOT NULL,
	[OperationID] int NOT NULL,
	[ModuleID] varchar(128) NOT NULL DEFAULT (''),
	[ExternalID] varchar(128) NOT NULL DEFAULT (''),
	CONSTRAINT [PK_b_RolesOperationsCache] PRIMARY KEY CLUSTERED ([RoleID], [OperationID], [ModuleID], [ExternalID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_RolesOperationsCache_Operation] ON [dbo].[b_RolesOperationsCache] ([OperationID])
GO

-- Options

CREATE TABLE [dbo].[b_Options] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[EntityId] nvarchar(128) NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[SiteId] varchar(50) NULL,
	[Value] nvarchar(max) NULL,
	[Description] nvarchar(255) NULL,
	CONSTRAINT [PK_b_Options] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_Options_Name] ON [dbo].[b_Options] ([EntityId], [Name], [SiteId])
GO

CREATE TABLE [dbo].[b_UsersOptions] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[UserID] int NULL,
	[Category] nvarchar(128) NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[Value] nvarchar(max) NULL,
	[Common] char(1) NOT NULL DEFAULT ('N'),
	CONSTRAINT [PK_b_UsersOptions] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_UsersOptions_Name] ON [dbo].[b_UsersOptions] ([Category], [Name], [UserID])
GO

-- Sites, domains, languages, templates

CREATE TABLE [dbo].[b_Language] (
	[ID] char(2) NOT NULL,
	[Sort] int NOT NULL DEFAULT (100),
	[Default] bit NOT NULL DEFAULT (0),
	[Active] bit NOT NULL DEFAULT (1),
	[Name] nvarchar(50) NOT NULL,
	[Culture] varchar(50) NOT NULL,
	CONSTRAINT [PK_b_Language] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE TABLE [dbo].[b_Site] (
	[ID] varchar(50) NOT NULL,
	[Sort] int NOT NULL DEFAULT (100),
	[Default] bit NOT NULL DEFAULT (0),
	[Active] bit NOT NULL DEFAULT (1),
	[Name] nvarchar(50) NOT NULL,
	[Directory] nvarchar(50) NOT NULL DEFAULT (N'/'),
	[Culture] varchar(50) NOT NULL,
	[LanguageId] char(2) NOT NULL,
	[DocRoot] nvarchar(255) NULL,
	[DomainLimited] bit NOT NULL DEFAULT (0),
	[ServerName] varchar(255) NULL,
	[SiteName] nvarchar(255) NULL,
	[Email] varchar(255) NULL,
	CONSTRAINT [PK_b_Site] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE TABLE [dbo].[b_Site_Domain] (
	[ID] varchar(50) NOT NULL,
	[Domain] varchar(255) NOT NULL
)
GO

CREATE NONCLUSTERED INDEX [IX_b_Site_Domain_Site] ON [dbo].[b_Site_Domain] ([ID])
GO

CREATE TABLE [dbo].[b_Template_Condition] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[SiteId] varchar(50) NOT NULL,
	[Condition] nvarchar(255) NOT NULL DEFAULT (N''),
	[ConditionType] int NOT NULL DEFAULT (0),
	[Sort] int NOT NULL DEFAULT (50),
	[Template] nvarchar(255) NOT NULL,
	CONSTRAINT [PK_b_Template_Condition] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_Template_Condition_Site] ON [dbo].[b_Template_Condition] ([SiteId])
GO

-- Log

CREATE TABLE [dbo].[b_Log] (
	[id] int IDENTITY(1,1) NOT NULL,
	[type] tinyint NOT NULL DEFAULT (0),
	[code] int NOT NULL DEFAULT (0),
	[source] nvarchar(max) NULL,
	[title] nvarchar(max) NULL,
	[message] ntext NULL,
	[occured] datetime NOT NULL DEFAULT (GETDATE()),
	CONSTRAINT [PK_b_Log] PRIMARY KEY CLUSTERED ([id])
)
GO

-- Scheduler

CREATE TABLE [dbo].[b_Scheduler] (
	[id] int IDENTITY(1,1) NOT NULL,
	[name] nvarchar(128) NOT NULL DEFAULT (N''),
	[classname] nvarchar(128) NOT NULL DEFAULT (N''),
	[assembly] nvarchar(128) NOT NULL DEFAULT (N''),
	[parameters] nvarchar(max) NOT NULL DEFAULT (N''),
	[starttime] datetime NOT NULL DEFAULT (GETDATE()),
	[periodic] bit NOT NULL DEFAULT (0),
	[period] int NOT NULL DEFAULT (0),
	[active] bit NOT NULL DEFAULT (1),
	[last_updated] datetime NOT NULL DEFAULT (GETDATE()),
	CONSTRAINT [PK_b_Scheduler] PRIMARY KEY CLUSTERED ([id])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_Scheduler_Start] ON [dbo].[b_Scheduler] ([active], [starttime])
GO

-- Mailer

CREATE TABLE [dbo].[b_MailerEvents] (
	[id] int IDENTITY(1,1) NOT NULL,
	[template] nvarchar(128) NOT NULL,
	[site] nvarchar(128) NOT NULL,
	[parameters] nvarchar(max) NOT NULL DEFAULT (N''),
	[duplicate] char(1) NOT NULL DEFAULT ('N'),
	[template_id] int NOT NULL DEFAULT (0),
	[status] char(1) NOT NULL DEFAULT ('N'),
	[last_updated] datetime NOT NULL DEFAULT (GETDATE()),
	CONSTRAINT [PK_b_MailerEvents] PRIMARY KEY CLUSTERED ([id])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_MailerEvents_Status] ON [dbo].[b_MailerEvents] ([status])
GO

CREATE TABLE [dbo].[b_MailerTemplates] (
	[id] int IDENTITY(1,1) NOT NULL,
	[name] nvarchar(128) NOT NULL,
	[last_updated] datetime NOT NULL DEFAULT (GETDATE()),
	[active] bit NOT NULL DEFAULT (1),
	[email_from] nvarchar(256) NOT NULL DEFAULT (N''),
	[email_to] nvarchar(256) NOT NULL DEFAULT (N''),
	[subject] nvarchar(256) NOT NULL DEFAULT (N''),
	[message] ntext NOT NULL DEFAULT (N''),
	[body_type] char(4) NOT NULL DEFAULT ('text'),
	[bcc] nvarchar(256) NULL,
	CONSTRAINT [PK_b_MailerTemplates] PRIMARY KEY CLUSTERED ([id])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_MailerTemplates_Name] ON [dbo].[b_MailerTemplates] ([name])
GO

CREATE TABLE [dbo].[b_MailerTemplates_Sites] (
	[templateId] int NOT NULL,
	[siteId] varchar(50) NOT NULL
)
GO

CREATE NONCLUSTERED INDEX [IX_b_MailerTemplates_Sites] ON [dbo].[b_MailerTemplates_Sites] ([templateId], [siteId])
GO

-- Files

CREATE TABLE [dbo].[b_File] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[UpdateDate] datetime NOT NULL DEFAULT (GETDATE()),
	[ModuleId] varchar(128) NOT NULL,
	[Width] int NULL,
	[Height] int NULL,
	[FileSize] int NOT NULL DEFAULT (0),
	[ContentType] varchar(255) NOT NULL DEFAULT ('image'),
	[Folder] varchar(255) NULL,
	[FileName] nvarchar(255) NOT NULL,
	[FileNameOriginal] nvarchar(255) NOT NULL,
	[Description] varchar(255) NULL,
	CONSTRAINT [PK_b_File] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_File_Module] ON [dbo].[b_File] ([ModuleId])
GO

-- Physical file work left for the file_action agent; Action 'D' deletes the file.
CREATE TABLE [dbo].[b_FileAction] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[FileName] nvarchar(255) NOT NULL,
	[Folder] varchar(255) NULL,
	[Action] char(1) NOT NULL DEFAULT ('D'),
	CONSTRAINT [PK_b_FileAction] PRIMARY KEY CLUSTERED ([ID])
)
GO

-- Custom fields (the per-entity value tables b_cts_<key> and b_ctm_<key> are made at run time)

CREATE TABLE [dbo].[b_Custom_Field] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[EntityID] nvarchar(50) NOT NULL,
	[FieldName] nvarchar(255) NOT NULL,
	[CustomTypeID] nvarchar(255) NOT NULL,
	[XmlID] nvarchar(255) NULL,
	[Sort] int NOT NULL DEFAULT (500),
	[Multiple] bit NOT NULL DEFAULT (0),
	[Mandatory] bit NOT NULL DEFAULT (0),
	[ShowInFilter] int NOT NULL DEFAULT (0),
	[ShowInList] bit NOT NULL DEFAULT (1),
	[EditInList] bit NOT NULL DEFAULT (1),
	[IsSearchable] bit NOT NULL DEFAULT (0),
	[Settings] nvarchar(max) NULL,
	CONSTRAINT [PK_b_Custom_Field] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_Custom_Field_Entity] ON [dbo].[b_Custom_Field] ([EntityID], [FieldName])
GO

CREATE TABLE [dbo].[b_Custom_Field_Enum] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[FieldID] int NOT NULL,
	[Value] nvarchar(255) NOT NULL,
	[Default] bit NOT NULL DEFAULT (0),
	[Sort] int NOT NULL DEFAULT (500),
	[XmlID] nvarchar(255) NULL,
	CONSTRAINT [PK_b_Custom_Field_Enum] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_Custom_Field_Enum_Field] ON [dbo].[b_Custom_Field_Enum] ([FieldID])
GO

CREATE TABLE [dbo].[b_Custom_Field_Localization] (
	[FieldID] int NOT NULL,
	[LanguageId] char(2) NOT NULL,
	[EditFormLabel] nvarchar(255) NULL,
	[ListColumnLabel] nvarchar(255) NULL,
	[ListFilterLabel] nvarchar(255) NULL,
	[ErrorMessage] nvarchar(255) NULL,
	[HelpMessage] nvarchar(255) NULL
)
GO

CREATE NONCLUSTERED INDEX [IX_b_Custom_Field_Localization_Field] ON [dbo].[b_Custom_Field_Localization] ([FieldID], [LanguageId])
GO

-- User procedures. Return value 0 = success; 1 user not found, 2 wrong password, 3 wrong answer,
-- 6 invalid answer or check word, 7 e-mail in use, 50 super user, 99 locked out (BXUserManager).

CREATE PROCEDURE [dbo].[Users_GetUserByID]
	@UserId int,
	@UpdateLastActivity bit = 0,
	@CurrentTimeUtc datetime = NULL
AS
BEGIN
	SET NOCOUNT ON

	IF NOT EXISTS (SELECT ID FROM b_Users WHERE ID = @UserId)
		RETURN 1

	IF @UpdateLastActivity = 1 AND @CurrentTimeUtc IS NOT NULL
		UPDATE b_Users SET LastActivityDate = @CurrentTimeUtc WHERE ID = @UserId

	SELECT u.ID AS UserId, u.UserName, u.LoweredUserName, u.ProviderName, u.LoweredProviderName,
		u.Email, u.LoweredEmail, u.Password, u.PasswordQuestion, u.PasswordAnswer,
		u.IsApproved, u.IsLockedOut, u.CreationDate, u.LastLoginDate, u.LastActivityDate,
		u.LastPasswordChangedDate, u.LastLockoutDate, u.Comment, u.FirstName, u.SecondName,
		u.LastName, u.SiteID AS SiteId, u.BirthdayDate, u.DisplayName, u.ImageId, u.Gender
	FROM b_Users u
	WHERE u.ID = @UserId

	RETURN 0
END
GO

CREATE PROCEDURE [dbo].[Users_GetUserByName]
	@UserName nvarchar(256),
	@ProviderName nvarchar(128) = N'self',
	@UpdateLastActivity bit = 0,
	@CurrentTimeUtc datetime = NULL
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @UserId int

	SELECT @UserId = ID FROM b_Users
	WHERE LoweredUserName = LOWER(@UserName) AND LoweredProviderName = LOWER(@ProviderName)

	IF @UserId IS NULL
		RETURN 1

	IF @UpdateLastActivity = 1 AND @CurrentTimeUtc IS NOT NULL
		UPDATE b_Users SET LastActivityDate = @CurrentTimeUtc WHERE ID = @UserId

	SELECT u.ID AS UserId, u.UserName, u.LoweredUserName, u.ProviderName, u.LoweredProviderName,
		u.Email, u.LoweredEmail, u.Password, u.PasswordQuestion, u.PasswordAnswer,
		u.IsApproved, u.IsLockedOut, u.CreationDate, u.LastLoginDate, u.LastActivityDate,
		u.LastPasswordChangedDate, u.LastLockoutDate, u.Comment, u.FirstName, u.SecondName,
		u.LastName, u.SiteID AS SiteId, u.BirthdayDate, u.DisplayName, u.ImageId, u.Gender
	FROM b_Users u
	WHERE u.ID = @UserId

	RETURN 0
END
GO

-- Looks the user up by @UserId when it is positive, otherwise by name and provider. The row
-- holds the values as they were before the login dates are moved.
CREATE PROCEDURE [dbo].[Users_GetPasswordWithFormat]
	@UserId int = 0,
	@UserName nvarchar(256) = NULL,
	@ProviderName nvarchar(128) = N'self',
	@UpdateLastLoginActivityDate bit = 0,
	@CurrentTimeUtc datetime = NULL
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @ID int
	DECLARE @IsLockedOut bit
	DECLARE @IsApproved bit
	DECLARE @Password nvarchar(128)
	DECLARE @PasswordFormat int
	DECLARE @PasswordSalt nvarchar(128)
	DECLARE @FailedPasswordAttemptCount int
	DECLARE @FailedPasswordAnswerAttemptCount int
	DECLARE @LastLoginDate datetime
	DECLARE @LastActivityDate datetime

	IF @UserId > 0
		SELECT @ID = ID, @IsLockedOut = IsLockedOut, @IsApproved = IsApproved, @Password = Password,
			@PasswordFormat = PasswordFormat, @PasswordSalt = PasswordSalt,
			@FailedPasswordAttemptCount = FailedPasswordAttemptCount,
			@FailedPasswordAnswerAttemptCount = FailedPasswordAnswerAttemptCount,
			@LastLoginDate = LastLoginDate, @LastActivityDate = LastActivityDate
		FROM b_Users
		WHERE ID = @UserId
	ELSE
		SELECT @ID = ID, @IsLockedOut = IsLockedOut, @IsApproved = IsApproved, @Password = Password,
			@PasswordFormat = PasswordFormat, @PasswordSalt = PasswordSalt,
			@FailedPasswordAttemptCount = FailedPasswordAttemptCount,
			@FailedPasswordAnswerAttemptCount = FailedPasswordAnswerAttemptCount,
			@LastLoginDate = LastLoginDate, @LastActivityDate = LastActivityDate
		FROM b_Users
		WHERE LoweredUserName = LOWER(@UserName) AND LoweredProviderName = LOWER(@ProviderName)

	IF @ID IS NULL
		RETURN 1

	IF @IsLockedOut = 1
		RETURN 99

	IF @UpdateLastLoginActivityDate = 1 AND @IsApproved = 1 AND @CurrentTimeUtc IS NOT NULL
		UPDATE b_Users SET LastLoginDate = @CurrentTimeUtc, LastActivityDate = @CurrentTimeUtc WHERE ID = @ID

	SELECT @Password AS Password, @PasswordFormat AS PasswordFormat, @PasswordSalt AS PasswordSalt,
		@FailedPasswordAttemptCount AS FailedPasswordAttemptCount,
		@FailedPasswordAnswerAttemptCount AS FailedPasswordAnswerAttemptCount,
		@IsApproved AS IsApproved, @LastLoginDate AS LastLoginDate, @LastActivityDate AS LastActivityDate

	RETURN 0
END
GO

-- Records a login attempt: a wrong password counts against @MaxInvalidPasswordAttempts within
-- @PasswordAttemptWindow minutes and locks the account when reached; a right one clears the counters.
CREATE PROCEDURE [dbo].[Users_UpdateUserInfo]
	@UserId int = 0,
	@UserName nvarchar(256) = NULL,
	@ProviderName nvarchar(128) = N'self',
	@IsPasswordCorrect bit,
	@UpdateLastLoginActivityDate bit,
	@MaxInvalidPasswordAttempts int,
	@PasswordAttemptWindow int,
	@CurrentTimeUtc datetime,
	@LastLoginDate datetime,
	@LastActivityDate datetime
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @ID int
	DECLARE @IsLockedOut bit
	DECLARE @LastLockoutDate datetime
	DECLARE @FailedPasswordAttemptCount int
	DECLARE @FailedPasswordAttemptWindowStart datetime
	DECLARE @FailedPasswordAnswerAttemptCount int
	DECLARE @FailedPasswordAnswerAttemptWindowStart datetime

	IF @UserId > 0
		SELECT @ID = ID, @IsLockedOut = IsLockedOut, @LastLockoutDate = LastLockoutDate,
			@FailedPasswordAttemptCount = FailedPasswordAttemptCount,
			@FailedPasswordAttemptWindowStart = FailedPasswordAttemptWindowStart,
			@FailedPasswordAnswerAttemptCount = FailedPasswordAnswerAttemptCount,
			@FailedPasswordAnswerAttemptWindowStart = FailedPasswordAnswerAttemptWindowStart
		FROM b_Users
		WHERE ID = @UserId
	ELSE
		SELECT @ID = ID, @IsLockedOut = IsLockedOut, @LastLockoutDate = LastLockoutDate,
			@FailedPasswordAttemptCount = FailedPasswordAttemptCount,
			@FailedPasswordAttemptWindowStart = FailedPasswordAttemptWindowStart,
			@FailedPasswordAnswerAttemptCount = FailedPasswordAnswerAttemptCount,
			@FailedPasswordAnswerAttemptWindowStart = FailedPasswordAnswerAttemptWindowStart
		FROM b_Users
		WHERE LoweredUserName = LOWER(@UserName) AND LoweredProviderName = LOWER(@ProviderName)

	IF @ID IS NULL
		RETURN 1

	IF @IsLockedOut = 1
		RETURN 99

	IF @CurrentTimeUtc IS NULL
		SET @CurrentTimeUtc = GETUTCDATE()

	IF @IsPasswordCorrect = 0
	BEGIN
		IF @CurrentTimeUtc > DATEADD(minute, @PasswordAttemptWindow, @FailedPasswordAttemptWindowStart)
			SET @FailedPasswordAttemptCount = 1
		ELSE
			SET @FailedPasswordAttemptCount = @FailedPasswordAttemptCount + 1
		SET @FailedPasswordAttemptWindowStart = @CurrentTimeUtc

		IF @MaxInvalidPasswordAttempts > 0 AND @FailedPasswordAttemptCount >= @MaxInvalidPasswordAttempts
		BEGIN
			SET @IsLockedOut = 1
			SET @LastLockoutDate = @CurrentTimeUtc
		END
	END
	ELSE
	BEGIN
		SET @FailedPasswordAttemptCount = 0
		SET @FailedPasswordAttemptWindowStart = CONVERT(datetime, '17540101', 112)
		SET @FailedPasswordAnswerAttemptCount = 0
		SET @FailedPasswordAnswerAttemptWindowStart = CONVERT(datetime, '17540101', 112)
	END

	IF @UpdateLastLoginActivityDate = 1 AND @LastLoginDate IS NOT NULL AND @LastActivityDate IS NOT NULL
		UPDATE b_Users SET LastLoginDate = @LastLoginDate, LastActivityDate = @LastActivityDate WHERE ID = @ID

	UPDATE b_Users SET
		IsLockedOut = @IsLockedOut,
		LastLockoutDate = @LastLockoutDate,
		FailedPasswordAttemptCount = @FailedPasswordAttemptCount,
		FailedPasswordAttemptWindowStart = @FailedPasswordAttemptWindowStart,
		FailedPasswordAnswerAttemptCount = @FailedPasswordAnswerAttemptCount,
		FailedPasswordAnswerAttemptWindowStart = @FailedPasswordAnswerAttemptWindowStart
	WHERE ID = @ID

	RETURN 0
END
GO

-- Return value is a MembershipCreateStatus: 0 success, 1 invalid user name, 6 duplicate user
-- name, 7 duplicate e-mail.
CREATE PROCEDURE [dbo].[Users_CreateUser]
	@UserName nvarchar(256),
	@Password nvarchar(128),
	@PasswordSalt nvarchar(128) = N'',
	@Email nvarchar(256) = NULL,
	@PasswordQuestion nvarchar(256) = NULL,
	@PasswordAnswer nvarchar(128) = NULL,
	@IsApproved bit = 1,
	@UniqueEmail int = 0,
	@PasswordFormat int = 0,
	@CurrentTimeUtc datetime = NULL,
	@ProviderName nvarchar(128) = N'self',
	@CheckWord nvarchar(50) = NULL,
	@FirstName nvarchar(50) = NULL,
	@SecondName nvarchar(50) = NULL,
	@LastName nvarchar(50) = NULL,
	@SiteId varchar(50) = NULL,
	@BirthdayDate datetime = NULL,
	@Comment ntext = NULL,
	@DisplayName nvarchar(256) = NULL,
	@ImageId int = NULL,
	@Gender char(1) = NULL,
	@UserId int OUTPUT
AS
BEGIN
	SET NOCOUNT ON
	SET @UserId = 0

	IF @ProviderName IS NULL OR @ProviderName = N''
		SET @ProviderName = N'self'
	IF @UserName IS NULL OR LTRIM(RTRIM(@UserName)) = N''
		RETURN 1
	IF @PasswordSalt IS NULL
		SET @PasswordSalt = N''
	IF @CurrentTimeUtc IS NULL
		SET @CurrentTimeUtc = GETUTCDATE()

	IF EXISTS (SELECT ID FROM b_Users WHERE LoweredUserName = LOWER(@UserName) AND LoweredProviderName = LOWER(@ProviderName))
		RETURN 6

	IF @UniqueEmail = 1 AND @Email IS NOT NULL
		IF EXISTS (SELECT ID FROM b_Users WHERE LoweredEmail = LOWER(@Email) AND LoweredProviderName = LOWER(@ProviderName))
			RETURN 7

	INSERT INTO b_Users (UserName, LoweredUserName, ProviderName, LoweredProviderName, Email, LoweredEmail,
		Password, PasswordFormat, PasswordSalt, PasswordQuestion, PasswordAnswer, CheckWord, CheckWordWindowStart,
		IsApproved, IsLockedOut, CreationDate, LastLoginDate, LastActivityDate, LastPasswordChangedDate,
		LastLockoutDate, FailedPasswordAttemptCount, FailedPasswordAttemptWindowStart,
		FailedPasswordAnswerAttemptCount, FailedPasswordAnswerAttemptWindowStart,
		Comment, FirstName, SecondName, LastName, SiteID, BirthdayDate, DisplayName, ImageId, Gender)
	VALUES (@UserName, LOWER(@UserName), @ProviderName, LOWER(@ProviderName), @Email, LOWER(@Email),
		@Password, @PasswordFormat, @PasswordSalt, @PasswordQuestion, @PasswordAnswer, @CheckWord, @CurrentTimeUtc,
		@IsApproved, 0, @CurrentTimeUtc, @CurrentTimeUtc, @CurrentTimeUtc, @CurrentTimeUtc,
		CONVERT(datetime, '17540101', 112), 0, CONVERT(datetime, '17540101', 112),
		0, CONVERT(datetime, '17540101', 112),
		@Comment, @FirstName, @SecondName, @LastName, @SiteId, @BirthdayDate, @DisplayName, @ImageId, @Gender)

	SET @UserId = @@IDENTITY

	RETURN 0
END
GO

-- The user name and provider stay as they are; a NULL login or activity date keeps the stored one.
CREATE PROCEDURE [dbo].[Users_UpdateUser]
	@UserId int,
	@UserName nvarchar(256) = NULL,
	@Email nvarchar(256) = NULL,
	@Comment ntext = NULL,
	@IsApproved bit,
	@LastLoginDate datetime = NULL,
	@LastActivityDate datetime = NULL,
	@UniqueEmail int = 0,
	@CurrentTimeUtc datetime = NULL,
	@ProviderName nvarchar(128) = NULL,
	@FirstName nvarchar(50) = NULL,
	@SecondName nvarchar(50) = NULL,
	@LastName nvarchar(50) = NULL,
	@SiteId varchar(50) = NULL,
	@BirthdayDate datetime = NULL,
	@DisplayName nvarchar(256) = NULL,
	@ImageId int = NULL,
	@Gender char(1) = NULL
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @LoweredProviderName nvarchar(128)

	SELECT @LoweredProviderName = LoweredProviderName FROM b_Users WHERE ID = @UserId
	IF @LoweredProviderName IS NULL
		RETURN 1

	IF @UniqueEmail = 1 AND @Email IS NOT NULL
		IF EXISTS (SELECT ID FROM b_Users WHERE LoweredEmail = LOWER(@Email) AND LoweredProviderName = @LoweredProviderName AND ID <> @UserId)
			RETURN 7

	UPDATE b_Users SET
		Email = @Email,
		LoweredEmail = LOWER(@Email),
		Comment = @Comment,
		IsApproved = @IsApproved,
		LastLoginDate = CASE WHEN @LastLoginDate IS NULL THEN LastLoginDate ELSE @LastLoginDate END,
		LastActivityDate = CASE WHEN @LastActivityDate IS NULL THEN LastActivityDate ELSE @LastActivityDate END,
		FirstName = @FirstName,
		SecondName = @SecondName,
		LastName = @LastName,
		SiteID = @SiteId,
		BirthdayDate = @BirthdayDate,
		DisplayName = @DisplayName,
		ImageId = @ImageId,
		Gender = @Gender
	WHERE ID = @UserId

	RETURN 0
END
GO

-- @NumTablesDeletedFrom counts the tables rows were removed from; the super user (ID 1) is kept.
CREATE PROCEDURE [dbo].[Users_DeleteUser]
	@UserId int,
	@DeleteAllRelatedData bit = 1,
	@NumTablesDeletedFrom int OUTPUT
AS
BEGIN
	SET NOCOUNT ON
	SET @NumTablesDeletedFrom = 0

	IF @UserId = 1
		RETURN 50

	IF NOT EXISTS (SELECT ID FROM b_Users WHERE ID = @UserId)
		RETURN 1

	IF @DeleteAllRelatedData = 1
	BEGIN
		DELETE FROM b_UsersInRoles WHERE UserID = @UserId
		IF @@ROWCOUNT > 0
			SET @NumTablesDeletedFrom = @NumTablesDeletedFrom + 1

		DELETE FROM b_UsersOptions WHERE UserID = @UserId
		IF @@ROWCOUNT > 0
			SET @NumTablesDeletedFrom = @NumTablesDeletedFrom + 1
	END

	DELETE FROM b_Users WHERE ID = @UserId
	IF @@ROWCOUNT > 0
		SET @NumTablesDeletedFrom = @NumTablesDeletedFrom + 1

	RETURN 0
END
GO

CREATE PROCEDURE [dbo].[Users_ChangeCheckWord]
	@UserId int,
	@NewCheckWord nvarchar(50),
	@CurrentTimeUtc datetime
AS
BEGIN
	SET NOCOUNT ON

	IF NOT EXISTS (SELECT ID FROM b_Users WHERE ID = @UserId)
		RETURN 1

	UPDATE b_Users SET CheckWord = @NewCheckWord, CheckWordWindowStart = @CurrentTimeUtc WHERE ID = @UserId

	RETURN 0
END
GO

CREATE PROCEDURE [dbo].[Users_SetPassword]
	@UserId int,
	@NewPassword nvarchar(128),
	@PasswordSalt nvarchar(128),
	@PasswordFormat int = 0,
	@CurrentTimeUtc datetime
AS
BEGIN
	SET NOCOUNT ON

	IF NOT EXISTS (SELECT ID FROM b_Users WHERE ID = @UserId)
		RETURN 1

	UPDATE b_Users SET
		Password = @NewPassword,
		PasswordSalt = @PasswordSalt,
		PasswordFormat = @PasswordFormat,
		LastPasswordChangedDate = @CurrentTimeUtc
	WHERE ID = @UserId

	RETURN 0
END
GO

-- @PasswordAnswer and @CheckWord are sent only when the provider requires them; when given they
-- must match the stored (encoded) answer and the current check word within @CheckWordAttemptWindow
-- minutes of its issue.
CREATE PROCEDURE [dbo].[Users_ResetPassword]
	@UserId int,
	@NewPassword nvarchar(128),
	@MaxInvalidPasswordAttempts int,
	@PasswordAttemptWindow int,
	@PasswordSalt nvarchar(128),
	@PasswordFormat int = 0,
	@CurrentTimeUtc datetime,
	@PasswordAnswer nvarchar(128) = NULL,
	@CheckWord nvarchar(50) = NULL,
	@CheckWordAttemptWindow int = 0
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @ID int
	DECLARE @IsLockedOut bit
	DECLARE @StoredAnswer nvarchar(128)
	DECLARE @StoredCheckWord nvarchar(50)
	DECLARE @CheckWordWindowStart datetime
	DECLARE @FailedCount int
	DECLARE @FailedWindowStart datetime

	SELECT @ID = ID, @IsLockedOut = IsLockedOut, @StoredAnswer = PasswordAnswer,
		@StoredCheckWord = CheckWord, @CheckWordWindowStart = CheckWordWindowStart,
		@FailedCount = FailedPasswordAnswerAttemptCount,
		@FailedWindowStart = FailedPasswordAnswerAttemptWindowStart
	FROM b_Users
	WHERE ID = @UserId

	IF @ID IS NULL
		RETURN 1

	IF @IsLockedOut = 1
		RETURN 99

	IF @PasswordAnswer IS NOT NULL
	BEGIN
		IF @StoredAnswer IS NULL OR @StoredAnswer <> @PasswordAnswer
		BEGIN
			IF @CurrentTimeUtc > DATEADD(minute, @PasswordAttemptWindow, @FailedWindowStart)
				SET @FailedCount = 1
			ELSE
				SET @FailedCount = @FailedCount + 1

			UPDATE b_Users SET
				FailedPasswordAnswerAttemptCount = @FailedCount,
				FailedPasswordAnswerAttemptWindowStart = @CurrentTimeUtc
			WHERE ID = @ID

			IF @MaxInvalidPasswordAttempts > 0 AND @FailedCount >= @MaxInvalidPasswordAttempts
				UPDATE b_Users SET IsLockedOut = 1, LastLockoutDate = @CurrentTimeUtc WHERE ID = @ID

			RETURN 3
		END
	END

	IF @CheckWord IS NOT NULL
	BEGIN
		IF @StoredCheckWord IS NULL OR @StoredCheckWord <> @CheckWord
			RETURN 6
		IF @CheckWordAttemptWindow > 0 AND @CheckWordWindowStart IS NOT NULL
			IF @CurrentTimeUtc > DATEADD(minute, @CheckWordAttemptWindow, @CheckWordWindowStart)
				RETURN 6
	END

	UPDATE b_Users SET
		Password = @NewPassword,
		PasswordSalt = @PasswordSalt,
		PasswordFormat = @PasswordFormat,
		LastPasswordChangedDate = @CurrentTimeUtc,
		FailedPasswordAnswerAttemptCount = 0,
		FailedPasswordAnswerAttemptWindowStart = CONVERT(datetime, '17540101', 112)
	WHERE ID = @ID

	IF @CheckWord IS NOT NULL
		UPDATE b_Users SET CheckWord = NULL WHERE ID = @ID

	RETURN 0
END
GO

CREATE PROCEDURE [dbo].[Users_ChangePasswordQuestionAndAnswer]
	@UserId int,
	@NewPasswordQuestion nvarchar(256),
	@NewPasswordAnswer nvarchar(128)
AS
BEGIN
	SET NOCOUNT ON

	IF NOT EXISTS (SELECT ID FROM b_Users WHERE ID = @UserId)
		RETURN 1

	UPDATE b_Users SET PasswordQuestion = @NewPasswordQuestion, PasswordAnswer = @NewPasswordAnswer WHERE ID = @UserId

	RETURN 0
END
GO

CREATE PROCEDURE [dbo].[Users_UnlockUser]
	@UserId int
AS
BEGIN
	SET NOCOUNT ON

	IF NOT EXISTS (SELECT ID FROM b_Users WHERE ID = @UserId)
		RETURN 1

	UPDATE b_Users SET
		IsLockedOut = 0,
		LastLockoutDate = CONVERT(datetime, '17540101', 112),
		FailedPasswordAttemptCount = 0,
		FailedPasswordAttemptWindowStart = CONVERT(datetime, '17540101', 112),
		FailedPasswordAnswerAttemptCount = 0,
		FailedPasswordAnswerAttemptWindowStart = CONVERT(datetime, '17540101', 112)
	WHERE ID = @UserId

	RETURN 0
END
GO

-- Role procedures. Return value 0 = success; 1 user not found, 2 role not found, 3 user already
-- in role, 4 role exists, 5 role not empty, 6 user not in role, 7 role already in role, 8 task
-- exists, 9 task not found, 10 task already in task, 11 operation exists, 12 operation not found,
-- 13 operation already in task, 14 role already has operation, 50 system role (BXRoleManager).
-- Comma lists of names come in under 4000 characters; names are matched without regard to case.

-- Refills b_RolesOperationsCache from the links: a role holds its own operations, the operations of
-- its tasks and their sub-tasks, and everything its sub-roles hold, each with the module and
-- external id of the grant.
CREATE PROCEDURE [dbo].[Roles_RebuildOperationsCache]
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @Added int
	DECLARE @TaskOps TABLE (TaskID int NOT NULL, OperationID int NOT NULL)
	DECLARE @RoleOps TABLE (RoleID int NOT NULL, OperationID int NOT NULL, ModuleID varchar(128) NOT NULL, ExternalID varchar(128) NOT NULL)

	INSERT INTO @TaskOps (TaskID, OperationID)
		SELECT DISTINCT TaskID, OperationID FROM b_RolesTasksInOperations

	SET @Added = 1
	WHILE @Added > 0
	BEGIN
		INSERT INTO @TaskOps (TaskID, OperationID)
			SELECT DISTINCT tit.TaskID, t.OperationID
			FROM b_RolesTasksInTasks tit
				INNER JOIN @TaskOps t ON t.TaskID = tit.SubTaskID
			WHERE NOT EXISTS (SELECT 1 FROM @TaskOps x WHERE x.TaskID = tit.TaskID AND x.OperationID = t.OperationID)
		SET @Added = @@ROWCOUNT
	END

	INSERT INTO @RoleOps (RoleID, OperationID, ModuleID, ExternalID)
		SELECT DISTINCT RoleID, OperationID, ModuleID, ExternalID FROM b_RolesInOperations

	INSERT INTO @RoleOps (RoleID, OperationID, ModuleID, ExternalID)
		SELECT DISTINCT rit.RoleID, t.OperationID, rit.ModuleID, rit.ExternalID
		FROM b_RolesInTasks rit
			INNER JOIN @TaskOps t ON t.TaskID = rit.TaskID
		WHERE NOT EXISTS (SELECT 1 FROM @RoleOps x WHERE x.RoleID = rit.RoleID AND x.OperationID = t.OperationID
			AND x.ModuleID = rit.ModuleID AND x.ExternalID = rit.ExternalID)

	SET @Added = 1
	WHILE @Added > 0
	BEGIN
		INSERT INTO @RoleOps (RoleID, OperationID, ModuleID, ExternalID)
			SELECT DISTINCT rir.RoleID, r.OperationID, r.ModuleID, r.ExternalID
			FROM b_RolesInRoles rir
				INNER JOIN @RoleOps r ON r.RoleID = rir.SubRoleID
			WHERE NOT EXISTS (SELECT 1 FROM @RoleOps x WHERE x.RoleID = rir.RoleID AND x.OperationID = r.OperationID
				AND x.ModuleID = r.ModuleID AND x.ExternalID = r.ExternalID)
		SET @Added = @@ROWCOUNT
	END

	DELETE FROM b_RolesOperationsCache

	INSERT INTO b_RolesOperationsCache (RoleID, OperationID, ModuleID, ExternalID)
		SELECT RoleID, OperationID, ModuleID, ExternalID FROM @RoleOps
END
GO

CREATE PROCEDURE [dbo].[Roles_CreateRole]
	@RoleName nvarchar(256),
	@RoleTitle nvarchar(256) = NULL,
	@Active bit = 1,
	@Comment ntext = NULL,
	@Policy nvarchar(max) = NULL,
	@RoleId int OUTPUT,
	@IsSystem bit = 0
AS
BEGIN
	SET NOCOUNT ON
	SET @RoleId = 0

	IF EXISTS (SELECT ID FROM b_Roles WHERE LoweredRoleName = LOWER(@RoleName))
		RETURN 4

	INSERT INTO b_Roles (RoleName, LoweredRoleName, Title, Active, IsSystem, Comment, Policy, EffectivePolicy)
	VALUES (@RoleName, LOWER(@RoleName), @RoleTitle, @Active, @IsSystem, @Comment, @Policy, @Policy)

	SET @RoleId = @@IDENTITY

	RETURN 0
END
GO

CREATE PROCEDURE [dbo].[Roles_UpdateRole]
	@RoleId int,
	@RoleName nvarchar(256),
	@RoleTitle nvarchar(256) = NULL,
	@Active bit = 1,
	@Comment ntext = NULL,
	@Policy nvarchar(max) = NULL
AS
BEGIN
	SET NOCOUNT ON

	IF NOT EXISTS (SELECT ID FROM b_Roles WHERE ID = @RoleId)
		RETURN 2

	IF EXISTS (SELECT ID FROM b_Roles WHERE LoweredRoleName = LOWER(@RoleName) AND ID <> @RoleId)
		RETURN 4

	UPDATE b_Roles SET
		RoleName = @RoleName,
		LoweredRoleName = LOWER(@RoleName),
		Title = @RoleTitle,
		Active = @Active,
		Comment = @Comment,
		Policy = @Policy,
		EffectivePolicy = @Policy
	WHERE ID = @RoleId

	RETURN 0
END
GO

CREATE PROCEDURE [dbo].[Roles_DeleteRole]
	@RoleId int,
	@DeleteOnlyIfRoleIsEmpty bit = 0
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @IsSystem bit

	SELECT @IsSystem = IsSystem FROM b_Roles WHERE ID = @RoleId
	IF @IsSystem IS NULL
		RETURN 2

	IF @IsSystem = 1
		RETURN 50

	IF @DeleteOnlyIfRoleIsEmpty = 1
		IF EXISTS (SELECT UserID FROM b_UsersInRoles WHERE RoleID = @RoleId)
			RETURN 5

	DELETE FROM b_UsersInRoles WHERE RoleID = @RoleId
	DELETE FROM b_RolesInRoles WHERE RoleID = @RoleId OR SubRoleID = @RoleId
	DELETE FROM b_RolesInTasks WHERE RoleID = @RoleId
	DELETE FROM b_RolesInOperations WHERE RoleID = @RoleId
	DELETE FROM b_Roles WHERE ID = @RoleId

	EXEC Roles_RebuildOperationsCache

	RETURN 0
END
GO

CREATE PROCEDURE [dbo].[Roles_AddUserToRole]
	@UserName nvarchar(256),
	@ProviderName nvarchar(128) = N'self',
	@RoleName nvarchar(256),
	@ActiveFrom datetime = NULL,
	@ActiveTo datetime = NULL
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @UserId int
	DECLARE @RoleId int

	SELECT @UserId = ID FROM b_Users WHERE LoweredUserName = LOWER(@UserName) AND LoweredProviderName = LOWER(@ProviderName)
	IF @UserId IS NULL
		RETURN 1

	SELECT @RoleId = ID FROM b_Roles WHERE LoweredRoleName = LOWER(@RoleName)
	IF @RoleId IS NULL
		RETURN 2

	IF EXISTS (SELECT UserID FROM b_UsersInRoles WHERE UserID = @UserId AND RoleID = @RoleId)
		RETURN 3

	INSERT INTO b_UsersInRoles (UserID, RoleID, ActiveFrom, ActiveTo) VALUES (@UserId, @RoleId, @ActiveFrom, @ActiveTo)

	RETURN 0
END
GO

CREATE PROCEDURE [dbo].[Roles_RemoveUserFromRole]
	@UserName nvarchar(256),
	@ProviderName nvarchar(128) = N'self',
	@RoleName nvarchar(256)
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @UserId int
	DECLARE @RoleId int

	SELECT @UserId = ID FROM b_Users WHERE LoweredUserName = LOWER(@UserName) AND LoweredProviderName = LOWER(@ProviderName)
	IF @UserId IS NULL
		RETURN 1

	SELECT @RoleId = ID FROM b_Roles WHERE LoweredRoleName = LOWER(@RoleName)
	IF @RoleId IS NULL
		RETURN 2

	IF NOT EXISTS (SELECT UserID FROM b_UsersInRoles WHERE UserID = @UserId AND RoleID = @RoleId)
		RETURN 6

	DELETE FROM b_UsersInRoles WHERE UserID = @UserId AND RoleID = @RoleId

	RETURN 0
END
GO

-- Rows are read by position: ID, RoleName, Title, Active, Comment, Policy, EffectivePolicy,
-- UsersCount, RolesCount. Without @RecursiveCheck only the user's own current memberships;
-- with it also roles 2 and 3 (every user has them; an unknown or anonymous user gets role 2)
-- and all sub-roles, active ones only.
CREATE PROCEDURE [dbo].[Roles_GetUserRoles]
	@UserName nvarchar(256) = NULL,
	@ProviderName nvarchar(128) = N'self',
	@RecursiveCheck bit = 0
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @UserId int
	DECLARE @Now datetime
	DECLARE @Added int
	DECLARE @Roles TABLE (RoleID int NOT NULL)

	SET @Now = GETDATE()

	IF @UserName IS NOT NULL AND @UserName <> N''
		SELECT @UserId = ID FROM b_Users WHERE LoweredUserName = LOWER(@UserName) AND LoweredProviderName = LOWER(@ProviderName)

	IF @UserId IS NOT NULL
		INSERT INTO @Roles (RoleID)
			SELECT uir.RoleID FROM b_UsersInRoles uir
			WHERE uir.UserID = @UserId
				AND (uir.ActiveFrom IS NULL OR uir.ActiveFrom <= @Now)
				AND (uir.ActiveTo IS NULL OR uir.ActiveTo >= @Now)

	IF @RecursiveCheck = 1
	BEGIN
		INSERT INTO @Roles (RoleID)
			SELECT r.ID FROM b_Roles r
			WHERE (r.ID = 2 OR (r.ID = 3 AND @UserId IS NOT NULL))
				AND NOT EXISTS (SELECT 1 FROM @Roles x WHERE x.RoleID = r.ID)

		SET @Added = 1
		WHILE @Added > 0
		BEGIN
			INSERT INTO @Roles (RoleID)
				SELECT DISTINCT rir.SubRoleID
				FROM b_RolesInRoles rir
					INNER JOIN @Roles t ON t.RoleID = rir.RoleID
				WHERE NOT EXISTS (SELECT 1 FROM @Roles x WHERE x.RoleID = rir.SubRoleID)
			SET @Added = @@ROWCOUNT
		END
	END

	SELECT r.ID, r.RoleName, r.Title, r.Active, r.Comment, r.Policy, r.EffectivePolicy,
		(SELECT COUNT(*) FROM b_UsersInRoles uir WHERE uir.RoleID = r.ID) AS UsersCount,
		(SELECT COUNT(*) FROM b_RolesInRoles rir WHERE rir.RoleID = r.ID) AS RolesCount
	FROM b_Roles r
	WHERE r.ID IN (SELECT RoleID FROM @Roles)
		AND (@RecursiveCheck = 0 OR r.Active = 1)
	ORDER BY r.RoleName

	IF @UserId IS NULL
		RETURN 1

	RETURN 0
END
GO

-- Makes each role of @SubRoleNames a sub-role of @RoleName. Unknown sub-roles come back in one
-- row (their names, comma separated) with status 2.
CREATE PROCEDURE [dbo].[Roles_AddRolesToRole]
	@RoleName nvarchar(256),
	@SubRoleNames nvarchar(4000)
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @RoleId int
	DECLARE @List nvarchar(max)
	DECLARE @Pos int
	DECLARE @Item nvarchar(256)
	DECLARE @Count int
	DECLARE @i int
	DECLARE @Bad nvarchar(4000)
	DECLARE @SubRoles TABLE (Idx int NOT NULL, Name nvarchar(256) NOT NULL)

	SELECT @RoleId = ID FROM b_Roles WHERE LoweredRoleName = LOWER(@RoleName)
	IF @RoleId IS NULL
		RETURN 2

	SET @Count = 0
	SET @List = @SubRoleNames + N','
	SET @Pos = CHARINDEX(N',', @List)
	WHILE @Pos > 0
	BEGIN
		SET @Item = LTRIM(RTRIM(SUBSTRING(@List, 1, @Pos - 1)))
		IF @Item <> N''
		BEGIN
			SET @Count = @Count + 1
			INSERT INTO @SubRoles (Idx, Name) VALUES (@Count, @Item)
		END
		SET @List = SUBSTRING(@List, @Pos + 1, LEN(@List))
		SET @Pos = CHARINDEX(N',', @List)
	END

	SET @Bad = N''
	SET @i = 1
	WHILE @i <= @Count
	BEGIN
		SELECT @Item = Name FROM @SubRoles WHERE Idx = @i
		IF NOT EXISTS (SELECT ID FROM b_Roles WHERE LoweredRoleName = LOWER(@Item))
		BEGIN
			IF @Bad <> N''
				SET @Bad = @Bad + N','
			SET @Bad = @Bad + @Item
		END
		SET @i = @i + 1
	END

	IF @Bad <> N''
	BEGIN
		SELECT @Bad AS SubRoleNames
		RETURN 2
	END

	IF EXISTS (SELECT r.ID FROM @SubRoles s INNER JOIN b_Roles r ON r.LoweredRoleName = LOWER(s.Name)
		WHERE r.ID = @RoleId OR EXISTS (SELECT 1 FROM b_RolesInRoles rir WHERE rir.RoleID = @RoleId AND rir.SubRoleID = r.ID))
		RETURN 7

	INSERT INTO b_RolesInRoles (RoleID, SubRoleID)
		SELECT DISTINCT @RoleId, r.ID FROM @SubRoles s INNER JOIN b_Roles r ON r.LoweredRoleName = LOWER(s.Name)

	EXEC Roles_RebuildOperationsCache

	RETURN 0
END
GO

-- Removes all sub-roles of @RoleName.
CREATE PROCEDURE [dbo].[Roles_RemoveRolesFromRole]
	@RoleName nvarchar(256)
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @RoleId int

	SELECT @RoleId = ID FROM b_Roles WHERE LoweredRoleName = LOWER(@RoleName)
	IF @RoleId IS NULL
		RETURN 2

	DELETE FROM b_RolesInRoles WHERE RoleID = @RoleId

	EXEC Roles_RebuildOperationsCache

	RETURN 0
END
GO

-- Grants every operation of @OperationNames to every role of @RoleNames, limited to @ModuleId and
-- @ExternalId when given. Unknown names come back in one row (roles, operations) with status 2 or 12.
CREATE PROCEDURE [dbo].[Roles_AddRolesToOperations]
	@RoleNames nvarchar(4000),
	@OperationNames nvarchar(4000),
	@ModuleId varchar(128) = NULL,
	@ExternalId varchar(128) = NULL
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @List nvarchar(max)
	DECLARE @Pos int
	DECLARE @Item nvarchar(256)
	DECLARE @RoleCount int
	DECLARE @OperationCount int
	DECLARE @i int
	DECLARE @BadRoles nvarchar(4000)
	DECLARE @BadOperations nvarchar(4000)
	DECLARE @Roles TABLE (Idx int NOT NULL, Name nvarchar(256) NOT NULL)
	DECLARE @Operations TABLE (Idx int NOT NULL, Name nvarchar(256) NOT NULL)

	IF @ModuleId IS NULL
		SET @ModuleId = ''
	IF @ExternalId IS NULL
		SET @ExternalId = ''

	SET @RoleCount = 0
	SET @List = @RoleNames + N','
	SET @Pos = CHARINDEX(N',', @List)
	WHILE @Pos > 0
	BEGIN
		SET @Item = LTRIM(RTRIM(SUBSTRING(@List, 1, @Pos - 1)))
		IF @Item <> N''
		BEGIN
			SET @RoleCount = @RoleCount + 1
			INSERT INTO @Roles (Idx, Name) VALUES (@RoleCount, @Item)
		END
		SET @List = SUBSTRING(@List, @Pos + 1, LEN(@List))
		SET @Pos = CHARINDEX(N',', @List)
	END

	SET @OperationCount = 0
	SET @List = @OperationNames + N','
	SET @Pos = CHARINDEX(N',', @List)
	WHILE @Pos > 0
	BEGIN
		SET @Item = LTRIM(RTRIM(SUBSTRING(@List, 1, @Pos - 1)))
		IF @Item <> N''
		BEGIN
			SET @OperationCount = @OperationCount + 1
			INSERT INTO @Operations (Idx, Name) VALUES (@OperationCount, @Item)
		END
		SET @List = SUBSTRING(@List, @Pos + 1, LEN(@List))
		SET @Pos = CHARINDEX(N',', @List)
	END

	SET @BadRoles = N''
	SET @i = 1
	WHILE @i <= @RoleCount
	BEGIN
		SELECT @Item = Name FROM @Roles WHERE Idx = @i
		IF NOT EXISTS (SELECT ID FROM b_Roles WHERE LoweredRoleName = LOWER(@Item))
		BEGIN
			IF @BadRoles <> N''
				SET @BadRoles = @BadRoles + N','
			SET @BadRoles = @BadRoles + @Item
		END
		SET @i = @i + 1
	END

	SET @BadOperations = N''
	SET @i = 1
	WHILE @i <= @OperationCount
	BEGIN
		SELECT @Item = Name FROM @Operations WHERE Idx = @i
		IF NOT EXISTS (SELECT ID FROM b_RolesOperations WHERE LoweredOperationName = LOWER(@Item))
		BEGIN
			IF @BadOperations <> N''
				SET @BadOperations = @BadOperations + N','
			SET @BadOperations = @BadOperations + @Item
		END
		SET @i = @i + 1
	END

	IF @BadRoles <> N'' OR @BadOperations <> N''
	BEGIN
		SELECT @BadRoles AS RoleNames, @BadOperations AS OperationNames
		IF @BadRoles <> N''
			RETURN 2
		RETURN 12
	END

	IF EXISTS (SELECT rio.RoleID
		FROM @Roles tr
			INNER JOIN b_Roles r ON r.LoweredRoleName = LOWER(tr.Name)
			CROSS JOIN @Operations tp
			INNER JOIN b_RolesOperations o ON o.LoweredOperationName = LOWER(tp.Name)
			INNER JOIN b_RolesInOperations rio ON rio.RoleID = r.ID AND rio.OperationID = o.ID
				AND rio.ModuleID = @ModuleId AND rio.ExternalID = @ExternalId)
		RETURN 14

	INSERT INTO b_RolesInOperations (RoleID, OperationID, ModuleID, ExternalID)
		SELECT DISTINCT r.ID, o.ID, @ModuleId, @ExternalId
		FROM @Roles tr
			INNER JOIN b_Roles r ON r.LoweredRoleName = LOWER(tr.Name)
			CROSS JOIN @Operations tp
			INNER JOIN b_RolesOperations o ON o.LoweredOperationName = LOWER(tp.Name)

	EXEC Roles_RebuildOperationsCache

	RETURN 0
END
GO

-- Gives every task of @TaskNames to every role of @RoleNames, limited to @ModuleId and @ExternalId
-- when given; links already there are kept. Unknown names come back in one row (roles, tasks)
-- with status 2 or 9.
CREATE PROCEDURE [dbo].[Roles_AddRolesToTasks]
	@RoleNames nvarchar(4000),
	@TaskNames nvarchar(4000),
	@ModuleId varchar(128) = NULL,
	@ExternalId varchar(128) = NULL
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @List nvarchar(max)
	DECLARE @Pos int
	DECLARE @Item nvarchar(256)
	DECLARE @RoleCount int
	DECLARE @TaskCount int
	DECLARE @i int
	DECLARE @BadRoles nvarchar(4000)
	DECLARE @BadTasks nvarchar(4000)
	DECLARE @Roles TABLE (Idx int NOT NULL, Name nvarchar(256) NOT NULL)
	DECLARE @Tasks TABLE (Idx int NOT NULL, Name nvarchar(256) NOT NULL)

	IF @ModuleId IS NULL
		SET @ModuleId = ''
	IF @ExternalId IS NULL
		SET @ExternalId = ''

	SET @RoleCount = 0
	SET @List = @RoleNames + N','
	SET @Pos = CHARINDEX(N',', @List)
	WHILE @Pos > 0
	BEGIN
		SET @Item = LTRIM(RTRIM(SUBSTRING(@List, 1, @Pos - 1)))
		IF @Item <> N''
		BEGIN
			SET @RoleCount = @RoleCount + 1
			INSERT INTO @Roles (Idx, Name) VALUES (@RoleCount, @Item)
		END
		SET @List = SUBSTRING(@List, @Pos + 1, LEN(@List))
		SET @Pos = CHARINDEX(N',', @List)
	END

	SET @TaskCount = 0
	SET @List = @TaskNames + N','
	SET @Pos = CHARINDEX(N',', @List)
	WHILE @Pos > 0
	BEGIN
		SET @Item = LTRIM(RTRIM(SUBSTRING(@List, 1, @Pos - 1)))
		IF @Item <> N''
		BEGIN
			SET @TaskCount = @TaskCount + 1
			INSERT INTO @Tasks (Idx, Name) VALUES (@TaskCount, @Item)
		END
		SET @List = SUBSTRING(@List, @Pos + 1, LEN(@List))
		SET @Pos = CHARINDEX(N',', @List)
	END

	SET @BadRoles = N''
	SET @i = 1
	WHILE @i <= @RoleCount
	BEGIN
		SELECT @Item = Name FROM @Roles WHERE Idx = @i
		IF NOT EXISTS (SELECT ID FROM b_Roles WHERE LoweredRoleName = LOWER(@Item))
		BEGIN
			IF @BadRoles <> N''
				SET @BadRoles = @BadRoles + N','
			SET @BadRoles = @BadRoles + @Item
		END
		SET @i = @i + 1
	END

	SET @BadTasks = N''
	SET @i = 1
	WHILE @i <= @TaskCount
	BEGIN
		SELECT @Item = Name FROM @Tasks WHERE Idx = @i
		IF NOT EXISTS (SELECT ID FROM b_RolesTasks WHERE LoweredTaskName = LOWER(@Item))
		BEGIN
			IF @BadTasks <> N''
				SET @BadTasks = @BadTasks + N','
			SET @BadTasks = @BadTasks + @Item
		END
		SET @i = @i + 1
	END

	IF @BadRoles <> N'' OR @BadTasks <> N''
	BEGIN
		SELECT @BadRoles AS RoleNames, @BadTasks AS TaskNames
		IF @BadRoles <> N''
			RETURN 2
		RETURN 9
	END

	INSERT INTO b_RolesInTasks (RoleID, TaskID, ModuleID, ExternalID)
		SELECT DISTINCT r.ID, t.ID, @ModuleId, @ExternalId
		FROM @Roles tr
			INNER JOIN b_Roles r ON r.LoweredRoleName = LOWER(tr.Name)
			CROSS JOIN @Tasks tt
			INNER JOIN b_RolesTasks t ON t.LoweredTaskName = LOWER(tt.Name)
		WHERE NOT EXISTS (SELECT 1 FROM b_RolesInTasks x WHERE x.RoleID = r.ID AND x.TaskID = t.ID
			AND x.ModuleID = @ModuleId AND x.ExternalID = @ExternalId)

	EXEC Roles_RebuildOperationsCache

	RETURN 0
END
GO

-- Removes task grants of one role, or of all roles when @RoleName is NULL; a NULL @ModuleId or
-- @ExternalId means the unlimited grants ('').
CREATE PROCEDURE [dbo].[Roles_RemoveRoleFromTasks]
	@RoleName nvarchar(256) = NULL,
	@ModuleId varchar(128) = NULL,
	@ExternalId varchar(128) = NULL
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @RoleId int

	IF @ModuleId IS NULL
		SET @ModuleId = ''
	IF @ExternalId IS NULL
		SET @ExternalId = ''

	IF @RoleName IS NOT NULL AND @RoleName <> N''
	BEGIN
		SELECT @RoleId = ID FROM b_Roles WHERE LoweredRoleName = LOWER(@RoleName)
		IF @RoleId IS NULL
			RETURN 2
		DELETE FROM b_RolesInTasks WHERE RoleID = @RoleId AND ModuleID = @ModuleId AND ExternalID = @ExternalId
	END
	ELSE
		DELETE FROM b_RolesInTasks WHERE ModuleID = @ModuleId AND ExternalID = @ExternalId

	EXEC Roles_RebuildOperationsCache

	RETURN 0
END
GO

-- Removes operation grants of one role, or of all roles when @RoleName is NULL; a NULL @ModuleId
-- or @ExternalId means the unlimited grants ('').
CREATE PROCEDURE [dbo].[Roles_RemoveRoleFromOperations]
	@RoleName nvarchar(256) = NULL,
	@ModuleId varchar(128) = NULL,
	@ExternalId varchar(128) = NULL
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @RoleId int

	IF @ModuleId IS NULL
		SET @ModuleId = ''
	IF @ExternalId IS NULL
		SET @ExternalId = ''

	IF @RoleName IS NOT NULL AND @RoleName <> N''
	BEGIN
		SELECT @RoleId = ID FROM b_Roles WHERE LoweredRoleName = LOWER(@RoleName)
		IF @RoleId IS NULL
			RETURN 2
		DELETE FROM b_RolesInOperations WHERE RoleID = @RoleId AND ModuleID = @ModuleId AND ExternalID = @ExternalId
	END
	ELSE
		DELETE FROM b_RolesInOperations WHERE ModuleID = @ModuleId AND ExternalID = @ExternalId

	EXEC Roles_RebuildOperationsCache

	RETURN 0
END
GO

-- Roles of an external provider are kept as "Provider\Role". Makes the user a member of exactly the
-- listed provider roles (creating missing ones); memberships in other roles are not touched.
CREATE PROCEDURE [dbo].[Roles_SynchronizeProviderUserRoles]
	@UserName nvarchar(256),
	@ProviderName nvarchar(128),
	@RoleNames nvarchar(4000)
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @UserId int
	DECLARE @Prefix nvarchar(256)
	DECLARE @List nvarchar(max)
	DECLARE @Pos int
	DECLARE @Item nvarchar(256)
	DECLARE @Names TABLE (Name nvarchar(256) NOT NULL)

	SELECT @UserId = ID FROM b_Users WHERE LoweredUserName = LOWER(@UserName) AND LoweredProviderName = LOWER(@ProviderName)
	IF @UserId IS NULL
		RETURN 1

	SET @Prefix = LOWER(@ProviderName) + N'\'

	SET @List = @RoleNames + N','
	SET @Pos = CHARINDEX(N',', @List)
	WHILE @Pos > 0
	BEGIN
		SET @Item = LTRIM(RTRIM(SUBSTRING(@List, 1, @Pos - 1)))
		IF @Item <> N''
			INSERT INTO @Names (Name) VALUES (@ProviderName + N'\' + @Item)
		SET @List = SUBSTRING(@List, @Pos + 1, LEN(@List))
		SET @Pos = CHARINDEX(N',', @List)
	END

	INSERT INTO b_Roles (RoleName, LoweredRoleName, Active)
		SELECT DISTINCT n.Name, LOWER(n.Name), 1 FROM @Names n
		WHERE NOT EXISTS (SELECT ID FROM b_Roles r WHERE r.LoweredRoleName = LOWER(n.Name))

	DELETE FROM b_UsersInRoles
	WHERE UserID = @UserId
		AND RoleID IN (SELECT r.ID FROM b_Roles r
			WHERE LEFT(r.LoweredRoleName, LEN(@Prefix)) = @Prefix
				AND NOT EXISTS (SELECT 1 FROM @Names n WHERE LOWER(n.Name) = r.LoweredRoleName))

	INSERT INTO b_UsersInRoles (UserID, RoleID)
		SELECT DISTINCT @UserId, r.ID FROM b_Roles r
		WHERE EXISTS (SELECT 1 FROM @Names n WHERE LOWER(n.Name) = r.LoweredRoleName)
			AND NOT EXISTS (SELECT 1 FROM b_UsersInRoles uir WHERE uir.UserID = @UserId AND uir.RoleID = r.ID)

	RETURN 0
END
GO

-- Keeps the "Provider\Role" rows of one provider equal to the listed roles.
CREATE PROCEDURE [dbo].[Roles_SynchronizeProviderRoles]
	@ProviderName nvarchar(128),
	@RoleNames nvarchar(4000)
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @Prefix nvarchar(256)
	DECLARE @List nvarchar(max)
	DECLARE @Pos int
	DECLARE @Item nvarchar(256)
	DECLARE @Names TABLE (Name nvarchar(256) NOT NULL)
	DECLARE @Gone TABLE (RoleID int NOT NULL)

	SET @Prefix = LOWER(@ProviderName) + N'\'

	SET @List = @RoleNames + N','
	SET @Pos = CHARINDEX(N',', @List)
	WHILE @Pos > 0
	BEGIN
		SET @Item = LTRIM(RTRIM(SUBSTRING(@List, 1, @Pos - 1)))
		IF @Item <> N''
			INSERT INTO @Names (Name) VALUES (@ProviderName + N'\' + @Item)
		SET @List = SUBSTRING(@List, @Pos + 1, LEN(@List))
		SET @Pos = CHARINDEX(N',', @List)
	END

	INSERT INTO b_Roles (RoleName, LoweredRoleName, Active)
		SELECT DISTINCT n.Name, LOWER(n.Name), 1 FROM @Names n
		WHERE NOT EXISTS (SELECT ID FROM b_Roles r WHERE r.LoweredRoleName = LOWER(n.Name))

	INSERT INTO @Gone (RoleID)
		SELECT r.ID FROM b_Roles r
		WHERE LEFT(r.LoweredRoleName, LEN(@Prefix)) = @Prefix
			AND r.IsSystem = 0
			AND NOT EXISTS (SELECT 1 FROM @Names n WHERE LOWER(n.Name) = r.LoweredRoleName)

	IF EXISTS (SELECT RoleID FROM @Gone)
	BEGIN
		DELETE FROM b_UsersInRoles WHERE RoleID IN (SELECT RoleID FROM @Gone)
		DELETE FROM b_RolesInRoles WHERE RoleID IN (SELECT RoleID FROM @Gone) OR SubRoleID IN (SELECT RoleID FROM @Gone)
		DELETE FROM b_RolesInTasks WHERE RoleID IN (SELECT RoleID FROM @Gone)
		DELETE FROM b_RolesInOperations WHERE RoleID IN (SELECT RoleID FROM @Gone)
		DELETE FROM b_Roles WHERE ID IN (SELECT RoleID FROM @Gone)

		EXEC Roles_RebuildOperationsCache
	END

	RETURN 0
END
GO

-- Tasks

CREATE PROCEDURE [dbo].[Roles_CreateTask]
	@TaskName nvarchar(256),
	@TaskTitle nvarchar(256) = NULL,
	@Comment ntext = NULL,
	@TaskId int OUTPUT
AS
BEGIN
	SET NOCOUNT ON
	SET @TaskId = 0

	IF EXISTS (SELECT ID FROM b_RolesTasks WHERE LoweredTaskName = LOWER(@TaskName))
		RETURN 8

	INSERT INTO b_RolesTasks (TaskName, LoweredTaskName, Title, Comment)
	VALUES (@TaskName, LOWER(@TaskName), @TaskTitle, @Comment)

	SET @TaskId = @@IDENTITY

	RETURN 0
END
GO

CREATE PROCEDURE [dbo].[Roles_UpdateTask]
	@TaskId int,
	@TaskName nvarchar(256),
	@TaskTitle nvarchar(256) = NULL,
	@Comment ntext = NULL
AS
BEGIN
	SET NOCOUNT ON

	IF NOT EXISTS (SELECT ID FROM b_RolesTasks WHERE ID = @TaskId)
		RETURN 9

	IF EXISTS (SELECT ID FROM b_RolesTasks WHERE LoweredTaskName = LOWER(@TaskName) AND ID <> @TaskId)
		RETURN 8

	UPDATE b_RolesTasks SET
		TaskName = @TaskName,
		LoweredTaskName = LOWER(@TaskName),
		Title = @TaskTitle,
		Comment = @Comment
	WHERE ID = @TaskId

	RETURN 0
END
GO

CREATE PROCEDURE [dbo].[Roles_DeleteTask]
	@TaskId int
AS
BEGIN
	SET NOCOUNT ON

	IF NOT EXISTS (SELECT ID FROM b_RolesTasks WHERE ID = @TaskId)
		RETURN 9

	DELETE FROM b_RolesTasksInTasks WHERE TaskID = @TaskId OR SubTaskID = @TaskId
	DELETE FROM b_RolesTasksInOperations WHERE TaskID = @TaskId
	DELETE FROM b_RolesInTasks WHERE TaskID = @TaskId
	DELETE FROM b_RolesTasks WHERE ID = @TaskId

	EXEC Roles_RebuildOperationsCache

	RETURN 0
END
GO

-- Makes each task of @SubTaskNames a sub-task of @TaskName. Unknown sub-tasks come back in one
-- row with status 9.
CREATE PROCEDURE [dbo].[Roles_AddTasksToTask]
	@TaskName nvarchar(256),
	@SubTaskNames nvarchar(4000),
	@CurrentTimeUtc datetime = NULL
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @TaskId int
	DECLARE @List nvarchar(max)
	DECLARE @Pos int
	DECLARE @Item nvarchar(256)
	DECLARE @Count int
	DECLARE @i int
	DECLARE @Bad nvarchar(4000)
	DECLARE @SubTasks TABLE (Idx int NOT NULL, Name nvarchar(256) NOT NULL)

	SELECT @TaskId = ID FROM b_RolesTasks WHERE LoweredTaskName = LOWER(@TaskName)
	IF @TaskId IS NULL
		RETURN 9

	SET @Count = 0
	SET @List = @SubTaskNames + N','
	SET @Pos = CHARINDEX(N',', @List)
	WHILE @Pos > 0
	BEGIN
		SET @Item = LTRIM(RTRIM(SUBSTRING(@List, 1, @Pos - 1)))
		IF @Item <> N''
		BEGIN
			SET @Count = @Count + 1
			INSERT INTO @SubTasks (Idx, Name) VALUES (@Count, @Item)
		END
		SET @List = SUBSTRING(@List, @Pos + 1, LEN(@List))
		SET @Pos = CHARINDEX(N',', @List)
	END

	SET @Bad = N''
	SET @i = 1
	WHILE @i <= @Count
	BEGIN
		SELECT @Item = Name FROM @SubTasks WHERE Idx = @i
		IF NOT EXISTS (SELECT ID FROM b_RolesTasks WHERE LoweredTaskName = LOWER(@Item))
		BEGIN
			IF @Bad <> N''
				SET @Bad = @Bad + N','
			SET @Bad = @Bad + @Item
		END
		SET @i = @i + 1
	END

	IF @Bad <> N''
	BEGIN
		SELECT @Bad AS SubTaskNames
		RETURN 9
	END

	IF EXISTS (SELECT t.ID FROM @SubTasks s INNER JOIN b_RolesTasks t ON t.LoweredTaskName = LOWER(s.Name)
		WHERE t.ID = @TaskId OR EXISTS (SELECT 1 FROM b_RolesTasksInTasks tit WHERE tit.TaskID = @TaskId AND tit.SubTaskID = t.ID))
		RETURN 10

	INSERT INTO b_RolesTasksInTasks (TaskID, SubTaskID)
		SELECT DISTINCT @TaskId, t.ID FROM @SubTasks s INNER JOIN b_RolesTasks t ON t.LoweredTaskName = LOWER(s.Name)

	EXEC Roles_RebuildOperationsCache

	RETURN 0
END
GO

-- Puts every operation of @OperationNames into every task of @TaskNames. Unknown names come back
-- in one row (tasks, operations) with status 9 or 12.
CREATE PROCEDURE [dbo].[Roles_AddTasksToOperations]
	@TaskNames nvarchar(4000),
	@OperationNames nvarchar(4000),
	@CurrentTimeUtc datetime = NULL
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @List nvarchar(max)
	DECLARE @Pos int
	DECLARE @Item nvarchar(256)
	DECLARE @TaskCount int
	DECLARE @OperationCount int
	DECLARE @i int
	DECLARE @BadTasks nvarchar(4000)
	DECLARE @BadOperations nvarchar(4000)
	DECLARE @Tasks TABLE (Idx int NOT NULL, Name nvarchar(256) NOT NULL)
	DECLARE @Operations TABLE (Idx int NOT NULL, Name nvarchar(256) NOT NULL)

	SET @TaskCount = 0
	SET @List = @TaskNames + N','
	SET @Pos = CHARINDEX(N',', @List)
	WHILE @Pos > 0
	BEGIN
		SET @Item = LTRIM(RTRIM(SUBSTRING(@List, 1, @Pos - 1)))
		IF @Item <> N''
		BEGIN
			SET @TaskCount = @TaskCount + 1
			INSERT INTO @Tasks (Idx, Name) VALUES (@TaskCount, @Item)
		END
		SET @List = SUBSTRING(@List, @Pos + 1, LEN(@List))
		SET @Pos = CHARINDEX(N',', @List)
	END

	SET @OperationCount = 0
	SET @List = @OperationNames + N','
	SET @Pos = CHARINDEX(N',', @List)
	WHILE @Pos > 0
	BEGIN
		SET @Item = LTRIM(RTRIM(SUBSTRING(@List, 1, @Pos - 1)))
		IF @Item <> N''
		BEGIN
			SET @OperationCount = @OperationCount + 1
			INSERT INTO @Operations (Idx, Name) VALUES (@OperationCount, @Item)
		END
		SET @List = SUBSTRING(@List, @Pos + 1, LEN(@List))
		SET @Pos = CHARINDEX(N',', @List)
	END

	SET @BadTasks = N''
	SET @i = 1
	WHILE @i <= @TaskCount
	BEGIN
		SELECT @Item = Name FROM @Tasks WHERE Idx = @i
		IF NOT EXISTS (SELECT ID FROM b_RolesTasks WHERE LoweredTaskName = LOWER(@Item))
		BEGIN
			IF @BadTasks <> N''
				SET @BadTasks = @BadTasks + N','
			SET @BadTasks = @BadTasks + @Item
		END
		SET @i = @i + 1
	END

	SET @BadOperations = N''
	SET @i = 1
	WHILE @i <= @OperationCount
	BEGIN
		SELECT @Item = Name FROM @Operations WHERE Idx = @i
		IF NOT EXISTS (SELECT ID FROM b_RolesOperations WHERE LoweredOperationName = LOWER(@Item))
		BEGIN
			IF @BadOperations <> N''
				SET @BadOperations = @BadOperations + N','
			SET @BadOperations = @BadOperations + @Item
		END
		SET @i = @i + 1
	END

	IF @BadTasks <> N'' OR @BadOperations <> N''
	BEGIN
		SELECT @BadTasks AS TaskNames, @BadOperations AS OperationNames
		IF @BadTasks <> N''
			RETURN 9
		RETURN 12
	END

	IF EXISTS (SELECT tio.TaskID
		FROM @Tasks tt
			INNER JOIN b_RolesTasks t ON t.LoweredTaskName = LOWER(tt.Name)
			CROSS JOIN @Operations tp
			INNER JOIN b_RolesOperations o ON o.LoweredOperationName = LOWER(tp.Name)
			INNER JOIN b_RolesTasksInOperations tio ON tio.TaskID = t.ID AND tio.OperationID = o.ID)
		RETURN 13

	INSERT INTO b_RolesTasksInOperations (TaskID, OperationID)
		SELECT DISTINCT t.ID, o.ID
		FROM @Tasks tt
			INNER JOIN b_RolesTasks t ON t.LoweredTaskName = LOWER(tt.Name)
			CROSS JOIN @Operations tp
			INNER JOIN b_RolesOperations o ON o.LoweredOperationName = LOWER(tp.Name)

	EXEC Roles_RebuildOperationsCache

	RETURN 0
END
GO

-- Removes all sub-tasks of @TaskName.
CREATE PROCEDURE [dbo].[Roles_RemoveTaskFromTasks]
	@TaskName nvarchar(256)
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @TaskId int

	SELECT @TaskId = ID FROM b_RolesTasks WHERE LoweredTaskName = LOWER(@TaskName)
	IF @TaskId IS NULL
		RETURN 9

	DELETE FROM b_RolesTasksInTasks WHERE TaskID = @TaskId

	EXEC Roles_RebuildOperationsCache

	RETURN 0
END
GO

-- Removes all operations of @TaskName.
CREATE PROCEDURE [dbo].[Roles_RemoveTaskFromOperations]
	@TaskName nvarchar(256)
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @TaskId int

	SELECT @TaskId = ID FROM b_RolesTasks WHERE LoweredTaskName = LOWER(@TaskName)
	IF @TaskId IS NULL
		RETURN 9

	DELETE FROM b_RolesTasksInOperations WHERE TaskID = @TaskId

	EXEC Roles_RebuildOperationsCache

	RETURN 0
END
GO

-- Operations

CREATE PROCEDURE [dbo].[Roles_CreateOperation]
	@OperationName nvarchar(256),
	@OperationType nvarchar(128) = NULL,
	@ModuleId nvarchar(128) = NULL,
	@Comment ntext = NULL,
	@OperationId int OUTPUT
AS
BEGIN
	SET NOCOUNT ON
	SET @OperationId = 0

	IF EXISTS (SELECT ID FROM b_RolesOperations WHERE LoweredOperationName = LOWER(@OperationName))
		RETURN 11

	INSERT INTO b_RolesOperations (OperationName, LoweredOperationName, OperationType, ModuleId, Comment)
	VALUES (@OperationName, LOWER(@OperationName), @OperationType, @ModuleId, @Comment)

	SET @OperationId = @@IDENTITY

	RETURN 0
END
GO

CREATE PROCEDURE [dbo].[Roles_UpdateOperation]
	@OperationId int,
	@OperationName nvarchar(256),
	@OperationType nvarchar(128) = NULL,
	@ModuleId nvarchar(128) = NULL,
	@Comment ntext = NULL
AS
BEGIN
	SET NOCOUNT ON

	IF NOT EXISTS (SELECT ID FROM b_RolesOperations WHERE ID = @OperationId)
		RETURN 12

	IF EXISTS (SELECT ID FROM b_RolesOperations WHERE LoweredOperationName = LOWER(@OperationName) AND ID <> @OperationId)
		RETURN 11

	UPDATE b_RolesOperations SET
		OperationName = @OperationName,
		LoweredOperationName = LOWER(@OperationName),
		OperationType = @OperationType,
		ModuleId = @ModuleId,
		Comment = @Comment
	WHERE ID = @OperationId

	RETURN 0
END
GO

CREATE PROCEDURE [dbo].[Roles_DeleteOperation]
	@OperationId int
AS
BEGIN
	SET NOCOUNT ON

	IF NOT EXISTS (SELECT ID FROM b_RolesOperations WHERE ID = @OperationId)
		RETURN 12

	DELETE FROM b_RolesTasksInOperations WHERE OperationID = @OperationId
	DELETE FROM b_RolesInOperations WHERE OperationID = @OperationId
	DELETE FROM b_RolesOperationsCache WHERE OperationID = @OperationId
	DELETE FROM b_RolesOperations WHERE ID = @OperationId

	RETURN 0
END
GO

-- Files

-- Deletes a b_File row and queues its physical file for the file_action agent; references from
-- users' pictures move to @newFileId.
CREATE PROCEDURE [dbo].[File_Delete]
	@oldFileId int,
	@newFileId int = NULL
AS
BEGIN
	SET NOCOUNT ON

	INSERT INTO b_FileAction (FileName, Folder, Action)
		SELECT FileName, Folder, 'D' FROM b_File WHERE ID = @oldFileId

	UPDATE b_Users SET ImageId = @newFileId WHERE ImageId = @oldFileId

	DELETE FROM b_File WHERE ID = @oldFileId

	RETURN 0
END
GO

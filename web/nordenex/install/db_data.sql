-- Nordenex core data: the main module, the default language and site, the built-in roles,
-- operations and tasks, and the administrator. Run by BXInstaller.RestoreDb after db.sql.

INSERT INTO [dbo].[b_Modules] ([ID], [Type], [DateAdd]) VALUES ('main', 'BXModule', GETDATE())
GO

INSERT INTO [dbo].[b_Language] ([ID], [Sort], [Default], [Active], [Name], [Culture])
VALUES ('en', 100, 1, 1, N'English', 'en-US')
GO

INSERT INTO [dbo].[b_Site] ([ID], [Sort], [Default], [Active], [Name], [Directory], [Culture], [LanguageId],
	[DocRoot], [DomainLimited], [ServerName], [SiteName], [Email])
VALUES ('en', 100, 1, 1, N'Nordenex', N'/', 'en-US', 'en', NULL, 0, '127.0.0.1:8080', N'Nordenex', 'admin@localhost')
GO

-- Menu types of every site: top level and the other levels.
INSERT INTO [dbo].[b_Options] ([EntityId], [Name], [SiteId], [Value], [Description])
VALUES (N'main', N'MenuTypes', NULL,
	N'<?xml version="1.0" encoding="utf-16"?><string>d:2:{s:"top";s:"Top menu";s:"left";s:"Left menu";};</string>', NULL)
GO

-- The mailer sends through the SMTP server of this machine that the start command runs.
INSERT INTO [dbo].[b_Options] ([EntityId], [Name], [SiteId], [Value], [Description])
VALUES (N'main', N'MailerSmtpHost', NULL, N'<?xml version="1.0" encoding="utf-16"?><string>127.0.0.1</string>', NULL)
INSERT INTO [dbo].[b_Options] ([EntityId], [Name], [SiteId], [Value], [Description])
VALUES (N'main', N'MailerSmtpPort', NULL, N'<?xml version="1.0" encoding="utf-16"?><int>2525</int>', NULL)
GO

-- Built-in roles. Every user holds roles 2 and 3 (BXRoleManager.GetAllRolesForUser); anonymous
-- visitors are guests. System roles cannot be deleted.
SET IDENTITY_INSERT [dbo].[b_Roles] ON
INSERT INTO [dbo].[b_Roles] ([ID], [RoleName], [LoweredRoleName], [Title], [Active], [IsSystem], [Comment])
VALUES (1, N'Admin', N'admin', N'Administrators', 1, 1, N'Full access to the site and its control panel.')
INSERT INTO [dbo].[b_Roles] ([ID], [RoleName], [LoweredRoleName], [Title], [Active], [IsSystem], [Comment])
VALUES (2, N'Guest', N'guest', N'Guests', 1, 1, N'Every visitor, anonymous ones included.')
INSERT INTO [dbo].[b_Roles] ([ID], [RoleName], [LoweredRoleName], [Title], [Active], [IsSystem], [Comment])
VALUES (3, N'User', N'user', N'Registered users', 1, 1, N'Every signed-in user.')
SET IDENTITY_INSERT [dbo].[b_Roles] OFF
GO

-- Operations of the main module checked by BXPrincipal.IsCanOperate.
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'AccessAdminSystem', N'accessadminsystem', NULL, N'main', N'Open the control panel.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'ProductSettingsView', N'productsettingsview', NULL, N'main', N'View the product settings.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'ProductSettingsManage', N'productsettingsmanage', NULL, N'main', N'Change the product settings.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'AuthorizationSettingsView', N'authorizationsettingsview', NULL, N'main', N'View roles, tasks and operations.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'UserView', N'userview', NULL, N'main', N'View users.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'UserModify', N'usermodify', NULL, N'main', N'Change users.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'UserModifySelf', N'usermodifyself', NULL, N'main', N'Change one''s own profile.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'SystemMaintenance', N'systemmaintenance', NULL, N'main', N'Maintain the system.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'FileManage', N'filemanage', NULL, N'main', N'Manage files and folders.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'CacheControl', N'cachecontrol', NULL, N'main', N'Clear and control the cache.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'UpdateSystem', N'updatesystem', NULL, N'main', N'Install updates.')
GO

-- File operations (BXFileOperation) used by the folder rules in authorization.config.
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'View', N'view', N'file', N'main', N'View a page or file.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'List', N'list', N'file', N'main', N'List a folder.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'Security', N'security', N'file', N'main', N'Change the access rules of a folder.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'WriteDirectory', N'writedirectory', N'file', N'main', N'Create, rename and delete folders.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'WriteExecutable', N'writeexecutable', N'file', N'main', N'Write executable files.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'WriteNonExecutable', N'writenonexecutable', N'file', N'main', N'Write other files.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'UploadExecutable', N'uploadexecutable', N'file', N'main', N'Upload executable files.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'UploadNonExecutable', N'uploadnonexecutable', N'file', N'main', N'Upload other files.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'ReadExecutable', N'readexecutable', N'file', N'main', N'Read the source of executable files.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'ReadNonExecutable', N'readnonexecutable', N'file', N'main', N'Read other files.')
GO

-- The Admin task holds every operation of the main module and is given to the Admin role;
-- registered users may change their own profile.
INSERT INTO [dbo].[b_RolesTasks] ([TaskName], [LoweredTaskName], [Title], [Comment])
VALUES (N'Admin', N'admin', N'Administration', N'Every operation of the main module.')
GO

INSERT INTO [dbo].[b_RolesTasksInOperations] ([TaskID], [OperationID])
	SELECT t.[ID], o.[ID]
	FROM [dbo].[b_RolesTasks] t
		CROSS JOIN [dbo].[b_RolesOperations] o
	WHERE t.[LoweredTaskName] = N'admin' AND o.[ModuleId] = N'main'
GO

INSERT INTO [dbo].[b_RolesInTasks] ([RoleID], [TaskID], [ModuleID], [ExternalID])
	SELECT 1, t.[ID], '', '' FROM [dbo].[b_RolesTasks] t WHERE t.[LoweredTaskName] = N'admin'
GO

INSERT INTO [dbo].[b_RolesInOperations] ([RoleID], [OperationID], [ModuleID], [ExternalID])
	SELECT 3, o.[ID], '', '' FROM [dbo].[b_RolesOperations] o WHERE o.[LoweredOperationName] = N'usermodifyself'
GO

-- The same grants as Roles_RebuildOperationsCache computes them.
INSERT INTO [dbo].[b_RolesOperationsCache] ([RoleID], [OperationID], [ModuleID], [ExternalID])
	SELECT rit.[RoleID], tio.[OperationID], rit.[ModuleID], rit.[ExternalID]
	FROM [dbo].[b_RolesInTasks] rit
		INNER JOIN [dbo].[b_RolesTasksInOperations] tio ON tio.[TaskID] = rit.[TaskID]
GO

INSERT INTO [dbo].[b_RolesOperationsCache] ([RoleID], [OperationID], [ModuleID], [ExternalID])
	SELECT rio.[RoleID], rio.[OperationID], rio.[ModuleID], rio.[ExternalID]
	FROM [dbo].[b_RolesInOperations] rio
	WHERE NOT EXISTS (SELECT 1 FROM [dbo].[b_RolesOperationsCache] c WHERE c.[RoleID] = rio.[RoleID]
		AND c.[OperationID] = rio.[OperationID] AND c.[ModuleID] = rio.[ModuleID] AND c.[ExternalID] = rio.[ExternalID])
GO

-- The administrator (user 1, the super user): password stored as BXUserManager.EncodePassword makes
-- it, Base64(SHA-256(salt bytes + UTF-16 password)); PasswordFormat 1 = MembershipPasswordFormat.Hashed.
SET IDENTITY_INSERT [dbo].[b_Users] ON
INSERT INTO [dbo].[b_Users] ([ID], [UserName], [LoweredUserName], [ProviderName], [LoweredProviderName],
	[Email], [LoweredEmail], [Password], [PasswordFormat], [PasswordSalt], [IsApproved], [IsLockedOut],
	[CreationDate], [LastLoginDate], [LastActivityDate], [LastPasswordChangedDate], [DisplayName])
VALUES (1, N'admin', N'admin', N'self', N'self',
	N'admin@localhost', N'admin@localhost', N'4vQ1bn0XngqSvZcPYUQZSq9oTsJcWIqqowhp6rGH3ao=', 1, N'TmRueEFkbWluU2FsdDAxIQ==', 1, 0,
	GETUTCDATE(), GETUTCDATE(), GETUTCDATE(), GETUTCDATE(), N'Administrator')
SET IDENTITY_INSERT [dbo].[b_Users] OFF
GO

INSERT INTO [dbo].[b_UsersInRoles] ([UserID], [RoleID], [ActiveFrom], [ActiveTo]) VALUES (1, 1, NULL, NULL)
GO

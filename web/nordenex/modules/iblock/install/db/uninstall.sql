-- Removes the information blocks module schema and its operations with their grants. Run by
-- BXModuleInstaller.UninstallDB.

DELETE FROM [dbo].[b_RolesOperationsCache]
	WHERE [OperationID] IN (SELECT [ID] FROM [dbo].[b_RolesOperations] WHERE [ModuleId] = N'iblock')
DELETE FROM [dbo].[b_RolesInOperations]
	WHERE [OperationID] IN (SELECT [ID] FROM [dbo].[b_RolesOperations] WHERE [ModuleId] = N'iblock')
DELETE FROM [dbo].[b_RolesTasksInOperations]
	WHERE [OperationID] IN (SELECT [ID] FROM [dbo].[b_RolesOperations] WHERE [ModuleId] = N'iblock')
DELETE FROM [dbo].[b_RolesOperations] WHERE [ModuleId] = N'iblock'
GO

DROP TABLE [dbo].[b_IBlockElementInSection]
GO

DROP TABLE [dbo].[b_IBlockElement]
GO

DROP TABLE [dbo].[b_IBlockSection]
GO

DROP TABLE [dbo].[b_IBlockInSite]
GO

DROP TABLE [dbo].[b_IBlock]
GO

DROP TABLE [dbo].[b_IBlockTypeLang]
GO

DROP TABLE [dbo].[b_IBlockType]
GO

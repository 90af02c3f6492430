-- Removes the Search module schema. Run by BXModuleInstaller.UninstallDB.

DROP PROCEDURE [dbo].[Search_GetInvalidTags]
GO

DROP PROCEDURE [dbo].[Search_CreateTag]
GO

DROP TABLE [dbo].[b_Search_ContentFileRoles]
GO

DROP TABLE [dbo].[b_Search_ContentTags]
GO

DROP TABLE [dbo].[b_Search_Tags]
GO

DROP TABLE [dbo].[b_Search_ContentStemIndex]
GO

DROP TABLE [dbo].[b_Search_ContentSites]
GO

DROP TABLE [dbo].[b_Search_Content]
GO

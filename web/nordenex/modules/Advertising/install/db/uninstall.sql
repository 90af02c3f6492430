-- Removes the Advertising module's procedures and tables; run by BXModuleInstaller.UninstallDB.

DROP PROCEDURE [dbo].[Adv_ProcessClientRedirection]
GO

DROP PROCEDURE [dbo].[Adv_ProcessDisplay]
GO

DROP PROCEDURE [dbo].[Adv_GetBanners]
GO

DROP TABLE [dbo].[b_AdvBannerWeekScheduleHourSpan]
GO

DROP TABLE [dbo].[b_AdvBannerUrlTemplate]
GO

DROP TABLE [dbo].[b_AdvBannerInRole]
GO

DROP TABLE [dbo].[b_AdvBannerInSite]
GO

DROP TABLE [dbo].[b_AdvBanner]
GO

DROP TABLE [dbo].[b_AdvSpace]
GO

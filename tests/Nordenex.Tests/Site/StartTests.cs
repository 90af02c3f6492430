/*
 * Starts the shared site with plain requests and checks what its first start leaves behind: the
 * installed module row, the file under the main module, the default site and the page rendered in
 * its template. It then drives the request pipeline through the ACTUAL_PAGE_URL rewrite, with and
 * without a query, and through a page that throws.
 */
using System;
using System.IO;
using Xunit;

namespace Nordenex.Tests.Site
{
	[Collection("Site")]
	public class StartTests
	{
		private readonly SiteHost site;

		public StartTests(SiteHost site)
		{
			this.site = site;
		}

		[Fact]
		public void FirstStartInstallsTheDatabaseStampsTheTrialAndShowsTheHomePageInTheTemplate()
		{
			SiteResponse home = site.Request("GET", "/Default.aspx");

			// The body is passed as the message, so a failed first start shows the server's error
			// page in the test output.
			Assert.True(home.Status == 200, home.Body);
			Assert.Contains("<h1>Nordenex</h1>", home.Body);
			Assert.Contains("<form method=\"post\"", home.Body);
			Assert.Equal("main", site.Scalar("SELECT ID FROM b_Modules"));
			Assert.True(File.Exists(Path.Combine(site.PhysicalPath, "nordenex/modules/main/systemuser.dat")));
			Assert.Equal("en", site.Run(_ => Nordenex.BXSite.DefaultSite.Id));
		}

		[Fact]
		public void PipelineRewritesTheActualPageUrlAndLogsAnUnhandledErrorOnce()
		{
			SiteResponse rewritten = site.Request("GET", "/Default.aspx?ACTUAL_PAGE_URL=%2Flogin.aspx");
			Assert.Equal(200, rewritten.Status);
			Assert.Contains("tbxLogin", rewritten.Body);
			SiteResponse withQuery = site.Request("GET", "/Default.aspx?ACTUAL_PAGE_URL=%2Flogin.aspx%3FReturnUrl%3D%252F");
			Assert.Equal(200, withQuery.Status);
			Assert.Contains("tbxLogin", withQuery.Body);

			// The page is written into the site folder at run time, and the site compiles it on
			// the request below; its inline code throws every time.
			File.WriteAllText(Path.Combine(site.PhysicalPath, "failing.aspx"),
				"<%@ Page Language=\"C#\" %><% throw new InvalidOperationException(\"failing page of the test\"); %>");
			SiteResponse failing = site.Request("GET", "/failing.aspx");

			Assert.Equal(500, failing.Status);
			// Exactly one matching row is expected, so the error must be logged once even though
			// the pipeline handles it.
			Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_Log WHERE source LIKE N'global_asax.Application_Error%' AND message LIKE N'%failing page of the test%'"));
			Assert.Contains("failing page of the test", File.ReadAllText(Path.Combine(site.PhysicalPath, "App_Data/error.log")));
		}
	}
}

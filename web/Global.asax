<%@ Application Language="C#" %>
<%@ Import Namespace="System.Data.SqlClient" %>
<%@ Import Namespace="System.Web.Configuration" %>
<%@ Import Namespace="Nordenex" %>
<%@ Import Namespace="Nordenex.Installer" %>
<script runat="server">
	void Application_Start(object sender, EventArgs e)
	{
		// The first start installs the site: it creates the database and stamps the start of the
		// trial; the schema and its data are restored unless b_Modules shows them there.
		string connectionString = WebConfigurationManager.ConnectionStrings["BXConnectionString"].ConnectionString;
		if (!BXInstaller.CheckConnection(connectionString))
		{
			SqlConnectionStringBuilder master = new SqlConnectionStringBuilder(connectionString);
			string database = master.InitialCatalog;
			master.InitialCatalog = "master";
			BXInstaller.CreateDb(master.ToString(), database);
			BXInstaller.Init("");
			// The failed probe has left the pool refusing the database; a new pool sees it.
			SqlConnection.ClearAllPools();
		}
		BXInstaller.RestoreDb(connectionString, HttpRuntime.AppDomainAppPath);
		BXApplicationHelper.ApplicationStart(this);
	}

	void Application_End(object sender, EventArgs e)
	{
		BXApplicationHelper.ApplicationEnd(this);
	}

	void RoleManager_GetRoles(object sender, RoleManagerEventArgs e)
	{
		BXApplicationHelper.RoleManagerGetRoles(e);
	}

	void Session_Start(object sender, EventArgs e)
	{
		BXApplicationHelper.SessionStart();
	}

	void Session_End(object sender, EventArgs e)
	{
		BXApplicationHelper.SessionEnd();
	}
</script>

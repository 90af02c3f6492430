<%@ Page Language="C#" Inherits="Nordenex.UI.BXPublicPage" Title="Sign out" %>
<%@ Import Namespace="Nordenex.Security" %>
<script runat="server">
	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		BXAuthentication.SignOut();
		Response.Redirect("~/");
	}
</script>

<%@ Page Language="C#" Inherits="Nordenex.UI.BXPublicPage" Title="Page not found" %>
<%@ Import Namespace="Nordenex.Services" %>
<script runat="server">
	protected void Page_Load(object sender, EventArgs e)
	{
		BXError404Manager.Set404Status(Response);
	}
</script>
<asp:Content ContentPlaceHolderID="Content" runat="server">
	<h1>Page not found</h1>
	<p>There is no page at this address.</p>
</asp:Content>

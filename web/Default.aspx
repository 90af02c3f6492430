<%@ Page Language="C#" Inherits="Nordenex.UI.BXPublicPage" Title="Home" %>
<asp:Content ContentPlaceHolderID="Content" runat="server">
	<h1>Nordenex</h1>
	<p>Welcome to the site.</p>
</asp:Content>

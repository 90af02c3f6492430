<%@ Page Language="C#" Inherits="Nordenex.UI.BXAdminPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Administration</title></head>
<body>
	<form id="form" runat="server">
		<h1>Administration</h1>
		<p>Signed in as <%= HttpUtility.HtmlEncode(User.Identity.Name) %>.</p>
	</form>
</body>
</html>

<%@ Page Language="C#" Inherits="Nordenex.UI.BXDialogPage" Title="Delete the page" %>
<%@ Import Namespace="Nordenex.IO" %>
<script runat="server">
	protected void Page_Load(object sender, EventArgs e)
	{
		FileName.Text = Encode(Request.QueryString["path"]);
		DescriptionParagraphs.Add("The page is deleted for good.");
		Save += DeletePage;
	}

	void DeletePage(object sender, EventArgs e)
	{
		string path = Request.QueryString["path"];
		try
		{
			BXSecureIO.FileDelete(path);
		}
		catch (System.Security.SecurityException ex)
		{
			ShowError(ex.Message);
			return;
		}
		Redirect(VirtualPathUtility.GetDirectory(VirtualPathUtility.ToAbsolute(path)), "The page is deleted.");
	}
</script>
<!DOCTYPE html>
<html>
<head runat="server">
	<title></title>
</head>
<body>
	<form id="form" runat="server">
		<bx:BXPageAsDialogBehaviour ID="Behaviour" runat="server" />
		<p>Delete the page <asp:Label ID="FileName" runat="server" />?</p>
	</form>
</body>
</html>

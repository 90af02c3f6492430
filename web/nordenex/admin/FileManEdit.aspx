<%@ Page Language="C#" MasterPageFile="~/nordenex/admin/admin.master" Inherits="Nordenex.UI.BXAdminPage" Title="Edit the file" ValidateRequest="false" %>
<%@ Import Namespace="Nordenex.IO" %>
<script runat="server">
	void Editor_ButtonClick(object sender, CommandEventArgs e)
	{
		if (e.CommandName != "save")
			return;
		BXSecureIO.FileWriteAllText(Editor.Path, Editor.Content);
		string back = Request.QueryString["back_url"];
		Response.Redirect(string.IsNullOrEmpty(back) ? "FileManEdit.aspx?path=" + HttpUtility.UrlEncode(Editor.Path) : back);
	}
</script>
<asp:Content ContentPlaceHolderID="Content" runat="server">
	<bx:BXWebEditor ID="Editor" runat="server" OnButtonClick="Editor_ButtonClick" />
</asp:Content>

<%@ Page Language="C#" MasterPageFile="~/nordenex/admin/admin.master" Inherits="Nordenex.UI.BXAdminPage" Title="User" %>
<%@ Import Namespace="Nordenex.Security" %>
<script runat="server">
	private BXUser user;

	protected void Page_Load(object sender, EventArgs e)
	{
		int id;
		int.TryParse(Request.QueryString["id"], out id);
		user = BXUser.GetById(id);
		if (user == null)
			Response.Redirect("AuthUsersList.aspx");
		UserName.Text = Encode(user.UserName);
		if (!IsPostBack)
		{
			Email.Text = user.Email;
			FirstName.Text = user.FirstName;
			LastName.Text = user.LastName;
		}
	}

	void Tabs_Command(object sender, BXTabControlCommandEventArgs e)
	{
		if (e.CommandName == "cancel")
			Response.Redirect("AuthUsersList.aspx");
		user.Email = Email.Text;
		user.FirstName = FirstName.Text;
		user.LastName = LastName.Text;
		user.Save();
		if (e.CommandName == "save")
			Response.Redirect("AuthUsersList.aspx");
	}
</script>
<asp:Content ContentPlaceHolderID="Content" runat="server">
	<bx:BXContextMenuToolbar ID="Toolbar" runat="server">
		<Items>
			<bx:BXCmImageButton Text="Users" Href="AuthUsersList.aspx" CssClass="context-button icon btn_list" />
		</Items>
	</bx:BXContextMenuToolbar>
	<bx:BXTabControl ID="Tabs" runat="server" OnCommand="Tabs_Command">
		<bx:BXTabControlTab ID="Account" runat="server" Text="Account" Title="The user's account">
			<p>Login: <asp:Label ID="UserName" runat="server" /></p>
			<p>E-mail: <asp:TextBox ID="Email" runat="server" /></p>
		</bx:BXTabControlTab>
		<bx:BXTabControlTab ID="Personal" runat="server" Text="Personal" Title="The user's name">
			<p>First name: <asp:TextBox ID="FirstName" runat="server" /></p>
			<p>Last name: <asp:TextBox ID="LastName" runat="server" /></p>
		</bx:BXTabControlTab>
	</bx:BXTabControl>
</asp:Content>

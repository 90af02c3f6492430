<%@ Page Language="C#" Inherits="Nordenex.UI.BXPublicPage" Title="Sign in" %>
<%@ Import Namespace="Nordenex.Security" %>
<%@ Import Namespace="Nordenex.Services" %>
<script runat="server">
	void SignIn_Click(object sender, EventArgs e)
	{
		string providerName;
		if (BXAuthentication.Authenticate(Login.Login, Login.Password, out providerName))
		{
			BXAuthentication.SetAuthCookie(Login.Login, providerName, false);
			Response.Redirect(FormsAuthentication.GetRedirectUrl(Login.Login, false));
		}
		// The message keys are those of the membership status codes.
		BXUser user = BXUserManager.GetByName(Login.Login, null, false);
		Message.Text = BXLoc.GetModuleMessage("main", user == null ? "UserNotFound" : user.IsLockedOut ? "AccountLockOut" : "WrongPassword");
	}
</script>
<asp:Content ContentPlaceHolderID="Content" runat="server">
	<bx:BXLoginControl ID="Login" runat="server" />
	<asp:Label ID="Message" runat="server" CssClass="error" />
	<asp:Button ID="SignIn" runat="server" Text="Sign in" OnClick="SignIn_Click" />
</asp:Content>

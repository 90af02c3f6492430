<%@ Page Language="C#" MasterPageFile="~/nordenex/admin/admin.master" Inherits="Nordenex.UI.BXAdminPage" Title="Users" %>
<%@ Import Namespace="Nordenex.DataLayer" %>
<%@ Import Namespace="Nordenex.Security" %>
<script runat="server">
	void Users_Select(object sender, BXSelectEventArgs e)
	{
		e.Data = BXUser.GetList(
			new BXFilter(Filter.CurrentFilter, BXUser.Fields),
			new BXOrderBy(BXUser.Fields, string.IsNullOrEmpty(e.SortExpression) ? "UserId" : e.SortExpression),
			null,
			new BXQueryParams(e.PagingOptions));
	}

	void Users_SelectCount(object sender, BXSelectCountEventArgs e)
	{
		e.Count = BXUser.Count(new BXFilter(Filter.CurrentFilter, BXUser.Fields));
	}

	void Users_Delete(object sender, BXDeleteEventArgs e)
	{
		if (BXUserManager.Delete((int)e.Keys["UserId"]))
			e.DeletedCount = 1;
	}

	void Users_PopupMenuClick(object sender, BXPopupMenuClickEventArgs e)
	{
		if (e.CommandName == "edit")
			Response.Redirect("AuthUsersEdit.aspx?id=" + Users.DataKeys[e.EventRowIndex].Value);
	}
</script>
<asp:Content ContentPlaceHolderID="Content" runat="server">
	<bx:BXAdminFilter ID="Filter" runat="server" AssociatedGridView="Users">
		<bx:BXTextBoxStringFilter Key="UserName" Text="Login" Visibility="AlwaysVisible" />
	</bx:BXAdminFilter>
	<bx:BXContextMenuToolbar ID="Toolbar" runat="server" />
	<bx:BXPopupPanel ID="RowMenu" runat="server">
		<Commands>
			<bx:CommandItem UserCommandId="edit" ItemText="Edit" Default="true" />
			<bx:CommandItem UserCommandId="delete" ItemText="Delete" ShowConfirmDialog="true" />
		</Commands>
	</bx:BXPopupPanel>
	<bx:BXGridView ID="Users" runat="server" DataSourceID="Users" DataKeyNames="UserId" AllowPaging="true" AllowSorting="true" PageSize="10"
		PopupCommandMenuId="RowMenu" ContextMenuToolbarId="RowActions" SettingsToolbarId="Toolbar"
		OnSelect="Users_Select" OnSelectCount="Users_SelectCount" OnDelete="Users_Delete"
		OnPopupMenuClick="Users_PopupMenuClick">
		<Columns>
			<asp:BoundField DataField="UserId" HeaderText="ID" SortExpression="UserId" />
			<asp:BoundField DataField="UserName" HeaderText="Login" SortExpression="UserName" />
			<asp:BoundField DataField="Email" HeaderText="E-mail" SortExpression="Email" />
		</Columns>
	</bx:BXGridView>
	<bx:BXMultiActionMenuToolbar ID="RowActions" runat="server">
		<Items>
			<bx:BXMamImageButton CommandName="delete" Title="Delete the checked users" ShowConfirmBar="true" EnabledCssClass="context-button icon delete" DisabledCssClass="context-button icon delete-dis" />
		</Items>
	</bx:BXMultiActionMenuToolbar>
</asp:Content>

<%@ Control Language="C#" Inherits="Nordenex.UI.BXComponentTemplate" %>
<script runat="server">
	public override string Title
	{
		get { return GetMessageRaw("Title"); }
	}
</script>
<asp:Label runat="server" CssClass="date" ToolTip="<%$ Parameters:Format %>" Text="<%$ Results:Date %>" />

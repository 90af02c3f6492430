<%@ Page Language="C#" Inherits="Nordenex.UI.BXJavaScriptLocalizationPage" %>
<script runat="server">
	protected override void OnInit(EventArgs e)
	{
		base.OnInit(e);
		LanguageId = Request.QueryString["lang"];
		JavaScriptVariable = "window.JCLightHTMLEditorMessages";
	}
</script>

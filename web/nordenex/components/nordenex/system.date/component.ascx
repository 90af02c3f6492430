<%@ Control Language="C#" Inherits="Nordenex.UI.BXComponent" %>
<%@ Import Namespace="Nordenex.Components" %>
<script runat="server">
	/// <summary>
	/// The component shows the current date; its parameters are the date's format and the cache
	/// settings.
	/// </summary>
	protected override void PreLoadComponentDefinition()
	{
		Title = GetMessageRaw("Title");
		Description = GetMessageRaw("Description");
		Group = BXComponentGroup.Utility;
		ParamsDefinition.Add("Format", new BXParamText(GetMessageRaw("Param.Format"), "D", BXCategory.Main));
		ParamsDefinition.Add(BXParametersDefinition.Cache);
	}

	protected void Page_Load(object sender, EventArgs e)
	{
		if (!IsCached())
			ComponentCache["Date"] = DateTime.Now.ToString(Parameters["Format"]);
		IncludeComponentTemplate();
	}
</script>

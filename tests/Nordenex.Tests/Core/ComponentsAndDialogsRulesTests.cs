/*
 * Checks page-building helpers through their public results: dynamic expressions written and
 * parsed back as text, the JSON script a dialog renderer emits for its sections, the option string
 * of dialog settings, flag checks of popup menu operations and the registration script of a group
 * view member. Each test builds its objects directly, with a page only where the renderer needs a
 * dialog behaviour attached to one.
 */
using System;
using System.IO;
using System.Web.UI;
using Nordenex.Components.Editor;
using Nordenex.UI;
using Xunit;

namespace Nordenex.Tests.Core
{
	public class ComponentsAndDialogsRulesTests
	{
		[Fact]
		public void DynamicExpressionsAreBuiltAndParsedBackWithPrefixAndExpression()
		{
			// Unencoded, the tag holds prefix, colon and expression with single spaces inside the
			// delimiters.
			Assert.Equal("<%$ Request:page %>", BXDynamicExpressionHelper.GetExpressionText("Request", "page", false));

			string prefix, expression;
			// Whitespace around the tag, the prefix and the colon is ignored.
			Assert.True(BXDynamicExpressionHelper.ParseExpressionText("  <%$Parameters : Item.Name %> ", false, out prefix, out expression));
			Assert.Equal("Parameters", prefix);
			Assert.Equal("Item.Name", expression);

			// Encoding lets the expression hold "%>"; decoding gives it back.
			string encoded = BXDynamicExpressionHelper.GetExpressionText("Results", "a %> b", true);
			Assert.True(BXDynamicExpressionHelper.IsExpression(encoded));
			Assert.True(BXDynamicExpressionHelper.ParseExpressionText(encoded, true, out prefix, out expression));
			Assert.Equal("Results", prefix);
			Assert.Equal("a %> b", expression);
		}

		[Fact]
		public void TextsThatAreNoSingleLineDynamicExpressionAreRefused()
		{
			string prefix, expression;
			// Each text fails for its own reason: a tag of another kind, an empty prefix, a line
			// break in the expression, no tag at all, and null; the out values are set to empty
			// strings even then.
			foreach (string text in new[] { "<%= DateTime.Now %>", "<%$ :page %>", "<%$ Request:a\nb %>", "Request:page", null })
			{
				Assert.False(BXDynamicExpressionHelper.IsExpression(text));
				Assert.False(BXDynamicExpressionHelper.ParseExpressionText(text, true, out prefix, out expression));
				Assert.Equal(string.Empty, prefix);
				Assert.Equal(string.Empty, expression);
			}

			// An empty expression is refused when the text is built, with ArgumentNullException.
			Assert.Throws<ArgumentNullException>(() => BXDynamicExpressionHelper.GetExpressionText("Request", "", false));
		}

		[Fact]
		public void JsonRendererWritesThePresentSectionsAndTakesOutScriptsAndStylesheets()
		{
			BXPage page = new BXPage();
			BXPageAsDialogBehaviour behaviour = new BXPageAsDialogBehaviour();
			page.Controls.Add(behaviour);

			BXDialogData data = new BXDialogData();
			Assert.False(data.HasSections);
			data.CreateSection(BXDialogSectionType.Content).CreateItemFromControl(new LiteralControl(
				"Body<script type=\"text/javascript\">init();</script><link href=\"a.css\" type=\"text/css\" rel=\"stylesheet\" />"));
			// The title section does not exist yet, so CreateSectionIfNeed creates it, after the
			// content section.
			data.CreateSectionIfNeed(BXDialogSectionType.Title).CreateItemFromString("Edit page");
			Assert.True(data.HasSections);
			// A section never created is null, not empty.
			Assert.Null(data.GetSection(BXDialogSectionType.Description));

			BXDialogRendererJson renderer = new BXDialogRendererJson(behaviour);
			renderer.Data = data;
			StringWriter output = new StringWriter();
			renderer.Render(new HtmlTextWriter(output));
			string text = output.ToString();

			// The object is first declared with every member null; the lines checked below fill it
			// in.
			Assert.Contains("var nordenexDialogData = {\"sections\":null, \"scripts\":null, \"externalStylesheets\":null};", text);
			// Sections come in their fixed order (title before content whatever the order of
			// creation), absent ones are left out, and the content keeps only its HTML.
			int title = text.IndexOf("\"title\":{\"innerHTML\":\"Edit page\"}", StringComparison.Ordinal);
			int content = text.IndexOf("\"content\":{\"innerHTML\":\"Body\"}", StringComparison.Ordinal);
			Assert.True(title > 0 && content > title);
			Assert.DoesNotContain("description", text);
			// The script and the stylesheet link are cut out of the content's HTML and sent in
			// their own lists, the script by its text and the stylesheet by its href.
			Assert.Contains("nordenexDialogData.scripts = [{\"text\":\"init();\"}];", text);
			Assert.Contains("nordenexDialogData.externalStylesheets = [\"a.css\"];", text);
		}

		[Fact]
		public void DialogSettingsGiveTheJsPopupOptionsOfTheSetValuesOnly()
		{
			// The arguments give width 500 before height 400, yet the string lists height before
			// width.
			Assert.Equal("min_width:200, min_height:100, height:400, width:500, resize:false",
				new BXDialogSettings(200, 100, 500, 400, false).ToString());

			BXDialogSettings settings = new BXDialogSettings();
			settings.Width = 500;
			// Only the values that were set appear, so one width gives one option and none gives
			// the empty string.
			Assert.Equal("width:500", settings.ToString());
			Assert.Equal(string.Empty, new BXDialogSettings().ToString());
		}

		[Fact]
		public void PopupMenuOperationsAreSingleFlagsThatCombine()
		{
			BXComponentPopupMenuInfo info = new BXComponentPopupMenuInfo(
				BXComponentPopupMenuStandardOperation.EditParameters | BXComponentPopupMenuStandardOperation.RefreshCache);

			Assert.True(info.IsOperationSupported(BXComponentPopupMenuStandardOperation.RefreshCache));
			Assert.False(info.IsOperationSupported(BXComponentPopupMenuStandardOperation.CopyTemplate));
			// A combined value counts as supported only when every flag in it is; EditTemplate was
			// not given, so this is false.
			Assert.False(info.IsOperationSupported(BXComponentPopupMenuStandardOperation.EditParameters | BXComponentPopupMenuStandardOperation.EditTemplate));

			Assert.Equal("icon edit-css", BXComponentPopupMenuInfo.StandardOperationIconCssClass(BXComponentPopupMenuStandardOperation.EditCssFile));
			// A combination is no single operation.
			Assert.Throws<InvalidOperationException>(() => BXComponentPopupMenuInfo.StandardOperationIconCssClass(
				BXComponentPopupMenuStandardOperation.EditParameters | BXComponentPopupMenuStandardOperation.CopyTemplate));
		}

		[Fact]
		public void GroupViewMemberRegistratorJoinsTheGroupsItIsGiven()
		{
			// The paging settings join one group, named as a single argument.
			string script = new ParamClientSideActionGroupViewMember("view1", "PagingMode", "EnablePaging").GetRegistratorConstructionScript();
			Assert.Contains("ensureGroupsCreated(['EnablePaging'], false)", script);
			Assert.Contains("ensureMemberCreated('PagingMode', 'PagingMode', el.id, Nordenex.ParamClientSideActionGroupViewMemberDisplayCondition.or(), ['EnablePaging'])", script);

			script = new ParamClientSideActionGroupViewMember("view1", "Sort", new[] { "A", "B" },
				ParamClientSideActionGroupViewMemberDisplayCondition.And).GetRegistratorConstructionScript();
			Assert.Contains("DisplayCondition.and(), ['A' ,'B']", script);

			// A member with no group is refused.
			Assert.Throws<ArgumentException>(() => new ParamClientSideActionGroupViewMember("view1", "PagingMode"));
		}
	}
}

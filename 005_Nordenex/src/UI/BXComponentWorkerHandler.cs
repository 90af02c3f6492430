/*
 * Serves an editor's background requests to preview a component or to describe its parameters.
 * OnLoad reads query values and every posted "ctrl[key]" field, resolves the named component
 * through the parser's type cache, creates the control in design mode and pushes the posted values
 * into its parameters. Render then writes either the preview HTML or a set of script blocks
 * describing templates and parameters, depending on the "task" value. Both phases share the
 * instance fields set in OnLoad, so Render depends on OnLoad having run first.
 */
using Nordenex.Components;
using Nordenex.Components.Editor;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Js;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	public class BXComponentWorkerHandler : System.Web.UI.Page
	{
		/// <summary>
		/// Posted "ctrl[key]" values keyed by the bracket text, e.g. "ctrl[name]" is stored under
		/// "name"; keys compare case-sensitively.
		/// </summary>
		private Dictionary<string, string> componentDeclaration = new Dictionary<string, string>();

		/// <summary>
		/// Lowercased in OnLoad; only "render" and "loadparams" produce output in Render.
		/// </summary>
		private string task = string.Empty;

		private string srcPageAppVirtualPath = string.Empty;

		private string templateID = string.Empty;

		private string site = string.Empty;

		private string lang = string.Empty;

		private System.Web.UI.WebControls.PlaceHolder componentholder;

		/// <summary>
		/// Cache entry for the named component, used to set the component's Name and to find its
		/// control path.
		/// </summary>
		private Nordenex.Components.BXParser.CompFS2TypeCacheEntry entry;

		private System.Type componentType;

		private System.Web.UI.Control cinst;

		protected override void OnInit(System.EventArgs e)
		{
			base.OnInit(e);
			// The start and end markers enclose the placeholder so Render can cut the component's
			// markup out of the whole page's output; this needs a server-side form in the page
			// markup.
			this.Form.Controls.Add(new System.Web.UI.LiteralControl("----*ASPX-COMPONENT-RENDERING-START*----"));
			this.componentholder = new System.Web.UI.WebControls.PlaceHolder();
			this.componentholder.ID = "componentholder";
			this.Form.Controls.Add(this.componentholder);
			this.Form.Controls.Add(new System.Web.UI.LiteralControl("----*ASPX-COMPONENT-RENDERING-END*----"));
		}

		private static string JSEncode(string s)
		{
			// Null and empty both give an empty string, so callers can format the result into a
			// quoted literal directly.
			if (string.IsNullOrEmpty(s))
			{
				return string.Empty;
			}
			return Nordenex.Services.Js.BXJSUtility.Encode(s);
		}

		private static string EncodeAAJSAttribute(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return s;
			}
			// Splits the literal tags with a '+' concatenation so the emitted text holds no
			// "<script>" or "</script>" sequence; null or empty input is returned unchanged.
			return Nordenex.UI.BXComponentWorkerHandler.JSEncode(s).Replace("<script>", "<'+'script>").Replace("</script>", "<'+'/script>");
		}

		private static string ToCompVirtualPath(string path)
		{
			// Swaps the application's physical root for "~\", e.g. "<root>Components\x" becomes
			// "~\Components\x".
			return path.Replace(System.Web.HttpRuntime.AppDomainAppPath, "~\\");
		}

		private static string AddTemplateCode(string name, string template, string title, string desc)
		{
			// Doubled braces are literal braces for string.Format; each of the four values is
			// JS-encoded before it lands in a single-quoted literal.
			return string.Format("<script>window.arASPXCompTemplates.push({{'name':'{0}', 'template':'{1}', 'title': '{2}', 'description': '{3}'}});", new object[]
			{
				Nordenex.UI.BXComponentWorkerHandler.JSEncode(name),
				Nordenex.UI.BXComponentWorkerHandler.JSEncode(template),
				Nordenex.UI.BXComponentWorkerHandler.JSEncode(title),
				Nordenex.UI.BXComponentWorkerHandler.JSEncode(desc)
			}) + "</script>";
		}

		protected override void OnLoad(System.EventArgs e)
		{
			if (this.Request != null)
			{
				if (!string.IsNullOrEmpty(this.Request.Params["task"]))
				{
					// Lowercased so "Render" and "render" select the same branch in Render.
					this.task = this.Request.Params["task"].ToLowerInvariant();
				}
				if (!string.IsNullOrEmpty(this.Request.Params["templateID"]))
				{
					this.templateID = this.Request.Params["templateID"];
				}
				if (!string.IsNullOrEmpty(this.Request.Params["site"]))
				{
					this.site = this.Request.Params["site"];
				}
				if (!string.IsNullOrEmpty(this.Request.Params["lang"]))
				{
					this.lang = this.Request.Params["lang"];
				}
			}
			if (this.Request.Form.Count > 0)
			{
				for (int i = 0; i < this.Request.Form.Count; i++)
				{
					string key = this.Request.Form.GetKey(i);
					if (key != null)
					{
						// The key must end with the bracketed word, e.g. "form$ctrl[Template]"
						// yields "Template"; characters outside \w do not match.
						Match match = Regex.Match(key, "ctrl\\[([\\w]+)\\]$");
						// The first form field seen for a given key wins; later fields with the
						// same bracket text are ignored.
						if (match.Success && match.Groups[1].Success && !this.componentDeclaration.ContainsKey(match.Groups[1].Value))
						{
							string[] values = this.Request.Form.GetValues(i);
							// When one field carries several values, the last one is kept.
							this.componentDeclaration.Add(match.Groups[1].Value, values[values.Length - 1]);
						}
					}
				}
			}
			string compPath = string.Empty;
			if (this.componentDeclaration.ContainsKey("name"))
			{
				compPath = this.componentDeclaration["name"];
			}
			if (!string.IsNullOrEmpty(compPath))
			{
				// The declared name uses ':' separators while the cache lookup uses '.', e.g.
				// "ns:comp" becomes "ns.comp".
				this.entry = Nordenex.Components.BXParser.GetCompFS2TypeCacheEntry(compPath.Replace(":", "."));
				if (this.entry != null)
				{
					System.Type compType = this.entry.ComponentType = null;
					this.componentType = compType;
					if (compType == null)
					{
						// The control is loaded from the path the manager builds from the group
						// name and component name, and its runtime type is written back onto the
						// cache entry.
						this.cinst = this.LoadControl(Nordenex.Components.BXComponentManager.GetPath(this.entry.ParentGroup.Parent.GroupFSName + ":" + this.entry.ComponentName));
						if (this.cinst != null)
						{
							compType = this.cinst.GetType();
							this.componentType = compType;
							this.entry.ComponentType = compType;
						}
					}
				}
			}
			if (this.componentType != null)
			{
				if (this.cinst == null)
				{
					// Only reached when no instance came from LoadControl; the type is then
					// instantiated by reflection.
					this.cinst = (Nordenex.Modules.BXReflector.CreateObject(this.componentType) as System.Web.UI.Control);
				}
				BXComponent cinstComp = this.cinst as BXComponent;
				if (cinstComp != null && this.entry != null)
				{
					// Turns the namespace back into the ':' form, e.g. "a.b" plus component "c"
					// gives "a:b:c".
					string nameSpace = this.entry.ParentGroup.Parent.Namespace.Replace(".", ":");
					cinstComp.Name = nameSpace + ":" + this.entry.ComponentName;
					cinstComp.SetDesignMode(true);
					if (!string.IsNullOrEmpty(this.site))
					{
						cinstComp.SetDesignSite(this.site);
					}
					if (!string.IsNullOrEmpty(this.lang))
					{
						cinstComp.SetDesignLang(this.lang);
					}
				}
			}
			string incomingValue;
			if (this.componentDeclaration.TryGetValue("srcappvp", out incomingValue))
			{
				this.srcPageAppVirtualPath = incomingValue;
			}
			// Null when the instance is not a template control, in which case only the page's own
			// path is set below.
			System.Web.UI.TemplateControl tc = this.cinst as System.Web.UI.TemplateControl;
			if (!string.IsNullOrEmpty(this.srcPageAppVirtualPath))
			{
				try
				{
					if (tc != null && string.IsNullOrEmpty(tc.AppRelativeVirtualPath))
					{
						tc.AppRelativeVirtualPath = Nordenex.Components.BXComponentManager.GetPath(compPath);
					}
					// Gives the page the source page's app-relative path so relative paths resolve
					// as they would there; any exception from either assignment is swallowed.
					this.AppRelativeVirtualPath = this.srcPageAppVirtualPath;
				}
				catch
				{
				}
			}
			// Only a BXComponent takes the declaration and has definitions to load.
			if (this.componentDeclaration.Count > 0 && this.cinst is BXComponent)
			{
				BXComponent tcbx = this.cinst as BXComponent;
				if (tcbx != null)
				{
					foreach (KeyValuePair<string, string> current in this.componentDeclaration)
					{
						// The source path is a handler setting, not a component parameter, so it
						// is skipped.
						if (current.Key.ToLowerInvariant() == "srcappvp")
						{
							continue;
						}
						if (current.Key.ToLowerInvariant() == "id")
						{
							// Declared keys compare case-insensitively here, so both "ID" and "id"
							// set the control ID, and the one enumerated last wins.
							this.cinst.ID = current.Value;
						}
						else if (current.Key.ToLowerInvariant() == "template")
						{
							// Any casing of "template" is stored under the canonical "Template"
							// parameter name.
							tcbx.Parameters["Template"] = current.Value;
						}
						else
						{
							tcbx.Parameters[current.Key] = current.Value;
						}
					}
				}
				// Component definitions load in both tasks; template definitions are added only
				// for "loadparams", where template-specific parameters must be described.
				tcbx.ForcePreLoadComponentDefinition();
				tcbx.ForceLoadComponentDefinition();
				if (this.task == "loadparams")
				{
					tcbx.ForcePreLoadTemplateDefinition();
					tcbx.ForceLoadTemplateDefinition();
				}
				// Copies each posted value onto the matching definition's SelectedValue, matching
				// names case-insensitively and stopping at the first match.
				foreach (KeyValuePair<string, Nordenex.Components.BXParam> current2 in tcbx.ParamsDefinition)
				{
					foreach (KeyValuePair<string, string> current3 in tcbx.Parameters)
					{
						if (current3.Key.Equals(current2.Key, System.StringComparison.InvariantCultureIgnoreCase))
						{
							current2.Value.SelectedValue = current3.Value;
							break;
						}
					}
				}
			}
			// Under "loadparams" the control is never added to the page, so it is not rendered;
			// only its definitions are read.
			if (this.cinst != null && this.task != "loadparams")
			{
				this.componentholder.Controls.Add(this.cinst);
			}
			base.OnLoad(e);
		}

		protected override void Render(System.Web.UI.HtmlTextWriter writer)
		{
			// Any task other than "render" or "loadparams" writes nothing, and "render" with no
			// instance writes nothing either.
			if (this.task == "render")
			{
				if (this.cinst != null)
				{
					System.Text.StringBuilder sb = new System.Text.StringBuilder();
					System.IO.StringWriter sw = new System.IO.StringWriter(sb);
					System.Web.UI.HtmlTextWriter htmlWriter = new System.Web.UI.HtmlTextWriter(sw);
					string html = string.Empty;
					try
					{
						// The whole page renders into a buffer, not the response, so only the part
						// between the markers is sent.
						base.Render(htmlWriter);
						html = sb.ToString();
						// Any failure here, including a marker that cannot be found and makes
						// Substring throw, gives the fixed fallback markup instead.
						int first = html.IndexOf("----*ASPX-COMPONENT-RENDERING-START*----") + "----*ASPX-COMPONENT-RENDERING-START*----".Length;
						int last = html.IndexOf("----*ASPX-COMPONENT-RENDERING-END*----");
						html = html.Substring(first, last - first);
					}
					catch
					{
						html = "<div>Exception catched.</div>";
					}
					htmlWriter.Dispose();
					sw.Dispose();
					// Response header, then the component declaration built from the control ID
					// and posted name, then the cut-out markup.
					writer.Write(BXHttpRequest.CreateResponseHeader("req.comp.preview"));
					string ctrl_name = this.cinst.ID;
					string comp_name = string.Empty;
					if (this.componentDeclaration.ContainsKey("name"))
					{
						comp_name = this.componentDeclaration["name"];
					}
					writer.Write(BXComponentManager.VisualEditor.CompDeclaration(ctrl_name, comp_name));
					writer.Write(html);
					return;
				}
			}
			else
			{
				if (this.task == "loadparams")
				{
					System.Text.StringBuilder sb2 = new System.Text.StringBuilder();
					sb2.AppendLine("<script>");
					// The three client arrays are reset on every response so the editor never
					// keeps lists from an earlier load.
					sb2.AppendLine("window.arASPXCompTemplates = [];");
					sb2.AppendLine("window.arASPXCompProps = [];");
					sb2.AppendLine("window.arASPXCompTemplateProps = [];");
					sb2.AppendLine("</script>");
					BXComponent compCtrl = this.cinst as BXComponent;
					if (compCtrl != null)
					{
						if (!string.IsNullOrEmpty(this.templateID))
						{
							// Templates are listed only when a template ID was posted.
							List<BXComponentTemplate> templates = new List<BXComponentTemplate>(BXComponentManager.GetTemplates(compCtrl.Name, this.templateID).Values);
							foreach (BXComponentTemplate template in templates)
							{
								string name;
								if (!string.IsNullOrEmpty(template.Title))
								{
									name = template.Title;
								}
								else
								{
									// An untitled ".default" template shows the localized default
									// label; other untitled templates show their own name.
									name = (string.Equals(template.TemplateName, ".default", System.StringComparison.Ordinal) ? BXLoc.GetModuleMessage("main", "Kernel.Default") : template.TemplateName);
								}
								// Both the name and template fields get the template name, and the
								// description is left empty.
								sb2.Append(Nordenex.UI.BXComponentWorkerHandler.AddTemplateCode(template.TemplateName, template.TemplateName, name, string.Empty));
							}
						}
						foreach (KeyValuePair<string, Nordenex.Components.BXParam> current in compCtrl.ParamsDefinition)
						{
							Nordenex.Components.BXParam value = current.Value;
							// Only parameters with a category code are sent; "Template" is left
							// out (exact, case-sensitive match) because templates are listed
							// separately above.
							if (value.Category != null && !string.IsNullOrEmpty(value.Category.Code) && !current.Key.Equals("Template"))
							{
								sb2.AppendLine("<script>");
								sb2.AppendLine("var tempAr = {};");
								sb2.AppendFormat("tempAr.param_name = '{0}';", Nordenex.UI.BXComponentWorkerHandler.JSEncode(current.Key));
								sb2.AppendFormat("tempAr.PARENT = '{0}';", Nordenex.UI.BXComponentWorkerHandler.JSEncode(value.Category.Code));
								if (!string.IsNullOrEmpty(value.Category.Title))
								{
									// Titles are HTML-encoded for display as markup, then
									// JS-encoded for the quoted literal.
									sb2.AppendFormat("tempAr.group_title = '{0}';", Nordenex.UI.BXComponentWorkerHandler.JSEncode(System.Web.HttpUtility.HtmlEncode(value.Category.Title)));
								}
								// The sort value is written unquoted, so the client receives it as
								// a number.
								sb2.AppendFormat("tempAr.group_sort = {0};", Nordenex.UI.BXComponentWorkerHandler.JSEncode(value.Category.Sort.ToString()));
								sb2.AppendFormat("tempAr.NAME = '{0}';", Nordenex.UI.BXComponentWorkerHandler.JSEncode(System.Web.HttpUtility.HtmlEncode(value.Title)));
								string realTypeName = string.Empty;
								// A registered view provider overrides the type mapping below and
								// always gives "CUSTOM".
								IBXComponentParameterViewProvider customDisplay = BXComponentParameterViewFactory.FindProvider(value);
								if (customDisplay != null)
								{
									realTypeName = "CUSTOM";
								}
								else
								{
									// Text gives STRING, every selection type gives LIST, YesNo
									// gives CHECKBOX, DoubleList gives CUSTOM, and any other type
									// falls back to STRING.
									switch (value.Type)
									{
									case Nordenex.Components.BXParamType.Text:
										realTypeName = "STRING";
										break;
									case Nordenex.Components.BXParamType.SingleSelection:
										realTypeName = "LIST";
										break;
									case Nordenex.Components.BXParamType.MultiSelection:
									case Nordenex.Components.BXParamType.MultiSelectionWithText:
										realTypeName = "LIST";
										break;
									case Nordenex.Components.BXParamType.SingleSelectionWithText:
										realTypeName = "LIST";
										break;
									case Nordenex.Components.BXParamType.YesNo:
										realTypeName = "CHECKBOX";
										break;
									case Nordenex.Components.BXParamType.DoubleList:
										realTypeName = "CUSTOM";
										break;
									default:
										realTypeName = "STRING";
										break;
									}
								}
								sb2.AppendFormat("tempAr.TYPE = '{0}';", Nordenex.UI.BXComponentWorkerHandler.JSEncode(realTypeName));
								if (customDisplay != null)
								{
									BXComponentParameterViewRegistrationOptions options = new BXComponentParameterViewRegistrationOptions();
									options.Component = compCtrl;
									options.ParameterName = current.Key;
									options.Flags = BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling;
									// The provider's registrator is inlined as script code, not as
									// a string literal.
									BXWysiwygEditorRegistrator reg = customDisplay.ProvideWysiwygRegistrator(value, options);
									sb2.Append("tempAr.CUSTOM_REGISTRATOR = ");
									sb2.AppendLine(reg.ToString());
									sb2.Append(";");
								}
								else
								{
									switch (value.Type)
									{
									case Nordenex.Components.BXParamType.SingleSelectionWithText:
										sb2.AppendFormat("tempAr.ADDITIONAL_VALUES = 'True';", new object[0]);
										sb2.AppendLine("tempAr.MULTIPLE = 'False';");
										// With no default, DEFAULT is emptied explicitly; a
										// non-empty default is written further down instead.
										if (string.IsNullOrEmpty(value.DefaultValue))
										{
											sb2.AppendLine("tempAr.DEFAULT = '';");
										}
										break;
									case Nordenex.Components.BXParamType.MultiSelection:
										sb2.AppendLine("tempAr.MULTIPLE = 'True';");
										break;
									case Nordenex.Components.BXParamType.MultiSelectionWithText:
										sb2.AppendLine("tempAr.MULTIPLE = 'True';");
										sb2.AppendFormat("tempAr.ADDITIONAL_VALUES = 'True';", new object[0]);
										break;
									case Nordenex.Components.BXParamType.DoubleList:
									{
										BXComponentParameterViewRegistrationOptions options2 = new BXComponentParameterViewRegistrationOptions();
										options2.Component = compCtrl;
										options2.ParameterName = current.Key;
										options2.Flags = BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling;
										// DoubleList without a provider gets its registrator
										// script from the double-list view's own builder.
										string doubleDesktopReg = BXComponentParameterViewDoubleList.GetRegistratorConstructionScript(options2);
										sb2.Append("tempAr.CUSTOM_REGISTRATOR = ");
										sb2.Append(doubleDesktopReg);
										sb2.AppendLine(";");
										break;
									}
									}
								}
								if (!string.IsNullOrEmpty(value.DefaultValue))
								{
									sb2.AppendFormat("tempAr.DEFAULT = '{0}';", Nordenex.UI.BXComponentWorkerHandler.JSEncode(value.DefaultValue));
								}
								if (value.RefreshOnDirty)
								{
									sb2.AppendLine("tempAr.REFRESH = 'True';");
								}
								if (value.Values != null && value.Values.Count > 0)
								{
									// Text parameters list their values as VARIABLES, every other
									// type as VALUES.
									if (value.Type != Nordenex.Components.BXParamType.Text)
									{
										sb2.Append("tempAr.VALUES = {");
									}
									else
									{
										sb2.Append("tempAr.VARIABLES = {");
									}
									foreach (Nordenex.Components.BXParamValue vals in value.Values)
									{
										sb2.AppendLine();
										sb2.AppendFormat("'{0}': '{1}', ", Nordenex.UI.BXComponentWorkerHandler.EncodeAAJSAttribute(vals.Value), Nordenex.UI.BXComponentWorkerHandler.EncodeAAJSAttribute(vals.Title));
									}
									// Drops the trailing ", " after the last pair, e.g. "'a': 'A',
									// \n'b': 'B', " ends as "'b': 'B'"; the count check above
									// ensures at least one pair exists.
									sb2.Remove(sb2.Length - 2, 2);
									sb2.AppendLine();
									sb2.AppendLine("};");
								}
								Nordenex.Components.Editor.ParamClientSideAction csa = value.ClientSideAction;
								if (csa != null)
								{
									string csaFunc = csa.GetRegistratorConstructionScript();
									if (!string.IsNullOrEmpty(csaFunc))
									{
										string csaTypeName = System.Enum.GetName(typeof(Nordenex.Components.Editor.ParamClientSideActionType), csa.ParamClientSideActionType);
										// Unlike CUSTOM_REGISTRATOR, the action's registrator is
										// passed as a quoted, encoded string together with the
										// enum member's name.
										sb2.AppendFormat("tempAr.CLIENT_SIDE_ACTION = {{TYPE: '{0}', REGISTRATOR: '{1}'}};", Nordenex.UI.BXComponentWorkerHandler.JSEncode(csaTypeName), Nordenex.UI.BXComponentWorkerHandler.JSEncode(csaFunc));
									}
								}
								sb2.AppendLine("window.arASPXCompProps.push(tempAr);");
								sb2.AppendLine("</script>");
							}
						}
					}
					writer.Write(BXHttpRequest.CreateResponseHeader("load.comp.params"));
					// Without an instance the control name falls back to the posted "id" value, or
					// stays empty.
					string ctrl_name2 = string.Empty;
					if (this.cinst != null)
					{
						ctrl_name2 = this.cinst.ID;
					}
					else
					{
						if (this.componentDeclaration.ContainsKey("id"))
						{
							ctrl_name2 = this.componentDeclaration["id"];
						}
					}
					string comp_name2 = string.Empty;
					if (this.componentDeclaration.ContainsKey("name"))
					{
						comp_name2 = this.componentDeclaration["name"];
					}
					writer.Write(BXComponentManager.VisualEditor.CompDeclaration(ctrl_name2, comp_name2));
					// The declaration comes before the script blocks, matching the order used by
					// the preview response.
					writer.Write(sb2.ToString());
				}
			}
		}
	}
}

/*
 * Base control for component templates that exposes the owning component's parameters and results,
 * finds that component by walking up the control tree, and takes its own name from its source
 * folder. Before rendering it registers any script.js and style.css found in the template folder.
 * When the component is in design mode it writes visual-editor markers for stylesheets and size
 * hints ahead of its normal output. The writer passed to Render is held only while rendering
 * lasts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.UI;
using Nordenex.Components;
using Nordenex.Components.Editor;
using Nordenex.DataTypes;
using Nordenex.IO;

namespace Nordenex.UI
{
	public class BXComponentTemplate : BXControl
	{
		internal BXParamsBag<object> results;

		internal BXComponentParameters parameters;

		internal BXComponent parentComponent;

		private string templateName;

		private List<string> additionalCssLinks;

		private string minimalWidth;

		private string minimalHeight;

		private string startWidth;

		private string startHeight;

		/// <summary>
		/// Set only for the duration of Render, so CurrentWriter is null outside rendering.
		/// </summary>
		private HtmlTextWriter curWriter;

		[Obsolete("Use direct properties of component template instead")]
		public BXParamsBag<object> Results
		{
			get
			{
				return this.results;
			}
		}

		public BXComponentParameters Parameters
		{
			get
			{
				return this.parameters;
			}
		}

		public bool IsComponentDesignMode
		{
			get
			{
				// A DesignMode value that is present but not a boolean counts as design mode:
				// "False" gives false, "1" makes bool.Parse throw and yields true, and a missing
				// key gives false.
				bool result = false;
				if (this.Parameters.ContainsKey("DesignMode"))
				{
					try
					{
						result = bool.Parse(this.Parameters["DesignMode"]);
					}
					catch
					{
						result = true;
					}
				}
				return result;
			}
		}

		public string MinimalWidth
		{
			get
			{
				return this.minimalWidth;
			}
			set
			{
				this.minimalWidth = value;
			}
		}

		public string MinimalHeight
		{
			get
			{
				return this.minimalHeight;
			}
			set
			{
				this.minimalHeight = value;
			}
		}

		public string StartWidth
		{
			get
			{
				return this.startWidth;
			}
			set
			{
				this.startWidth = value;
			}
		}

		public string StartHeight
		{
			get
			{
				return this.startHeight;
			}
			set
			{
				this.startHeight = value;
			}
		}

		internal List<string> AdditionalCssLinks
		{
			get
			{
				if (this.additionalCssLinks == null)
				{
					this.additionalCssLinks = new List<string>();
				}
				return this.additionalCssLinks;
			}
		}

		public BXComponent Component
		{
			get
			{
				// Walks up the parents to the first BXComponent and caches it; when none is found
				// the field stays null and the walk repeats on the next call.
				if (this.parentComponent == null)
				{
					for (Control p = this.Parent; p != null; p = p.Parent)
					{
						this.parentComponent = (p as BXComponent);
						if (this.parentComponent != null)
						{
							break;
						}
					}
				}
				return this.parentComponent;
			}
		}

		public virtual string Title
		{
			get
			{
				return null;
			}
		}

		public string TemplateName
		{
			get
			{
				// Cached once non-empty; where the separator is '\', "~/a/b/.default/" becomes
				// "~\a\b\.default\", loses its trailing separator and yields ".default", while a
				// path with no separator leaves the name null.
				if (string.IsNullOrEmpty(this.templateName))
				{
					string path = this.AppRelativeTemplateSourceDirectory;
					path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
					if (path[path.Length - 1] == Path.DirectorySeparatorChar)
					{
						path = path.Substring(0, path.Length - 1);
					}
					int sc = path.LastIndexOf(Path.DirectorySeparatorChar);
					if (sc > -1)
					{
						this.templateName = path.Substring(sc + 1);
					}
				}
				return this.templateName;
			}
		}

		protected HtmlTextWriter CurrentWriter
		{
			get
			{
				return this.curWriter;
			}
		}

		protected BXComponentTemplate()
		{
		}

		protected virtual void PrepareDesignMode()
		{
		}

		/// <summary>
		/// Writes the component folder's style.css, then each size hint that is set, then the extra
		/// stylesheet links, all as visual-editor markers; a "~" path is made absolute, and if that
		/// fails it is written unchanged.
		/// </summary>
		protected virtual void PrepareDesignMode(HtmlTextWriter writer)
		{
			string useCSS = string.Empty;
			if (this.Component != null && !string.IsNullOrEmpty(this.Component.TemplateFolder))
			{
				useCSS = BXPath.Combine(this.Component.TemplateFolder, "style.css");
			}
			if (!string.IsNullOrEmpty(useCSS))
			{
				if (useCSS.StartsWith("~"))
				{
					try
					{
						useCSS = VirtualPathUtility.ToAbsolute(useCSS);
					}
					catch
					{
					}
				}
				writer.Write(BXComponentManager.VisualEditor.CompUseCss(useCSS));
			}
			if (!string.IsNullOrEmpty(this.MinimalWidth))
			{
				writer.Write(BXComponentManager.VisualEditor.CompMinimalWidth(this.MinimalWidth));
			}
			if (!string.IsNullOrEmpty(this.MinimalHeight))
			{
				writer.Write(BXComponentManager.VisualEditor.CompMinimalHeight(this.MinimalHeight));
			}
			if (!string.IsNullOrEmpty(this.StartWidth))
			{
				writer.Write(BXComponentManager.VisualEditor.CompStartWidth(this.StartWidth));
			}
			if (!string.IsNullOrEmpty(this.StartHeight))
			{
				writer.Write(BXComponentManager.VisualEditor.CompStartHeight(this.StartHeight));
			}
			foreach (string css in this.AdditionalCssLinks)
			{
				writer.Write(BXComponentManager.VisualEditor.CompUseCss(css));
			}
		}

		protected override void OnPreRender(System.EventArgs e)
		{
			base.OnPreRender(e);
			// Each include is registered only if its file exists on disk, so a template without
			// script.js or style.css adds nothing.
			string js = this.AppRelativeTemplateSourceDirectory + "script.js";
			string mappedJs = System.Web.Hosting.HostingEnvironment.MapPath(js);
			if (File.Exists(mappedJs))
			{
				BXPage.RegisterScriptInclude(js);
			}
			string css = this.AppRelativeTemplateSourceDirectory + "style.css";
			string mappedCss = System.Web.Hosting.HostingEnvironment.MapPath(css);
			if (File.Exists(mappedCss))
			{
				BXPage.RegisterStyle(css);
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// Design markers precede the template markup, and the parameterless overload runs
			// first so a subclass can set size hints or extra stylesheets that the writer overload
			// then emits.
			this.curWriter = writer;
			if (this.IsComponentDesignMode)
			{
				this.PrepareDesignMode();
				this.PrepareDesignMode(writer);
			}
			base.Render(writer);
			this.curWriter = null;
		}

		protected internal virtual void PreLoadTemplateDefinition(BXParametersDefinition def)
		{
		}

		protected internal virtual void LoadTemplateDefinition(BXParametersDefinition def)
		{
		}
	}
}

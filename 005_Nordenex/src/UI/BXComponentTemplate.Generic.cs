using System;
using System.Web.UI;
using System.Web.Compilation;
using Nordenex.IO;

namespace Nordenex.UI
{
	/// <summary>
	/// Provides strongly typed Component ...
	/// </summary>
	/// <typeparam name="T">Specifies Component type.</typeparam>
	public class BXComponentTemplate<T> : BXComponentTemplate
		where T : BXComponent
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BXComponentTemplate&lt;T&gt;"/> class.
		/// </summary>
		protected BXComponentTemplate()
		{
		}

		/// <summary>
		/// Gets strongly typed Component.Получает сильнотипизированный компонент.
		/// </summary>		
		public new T Component
		{
			get { return (T)base.Component; }
		}
	}

	/// <summary>
	/// Renders previously cached template output. Not deserializes content parts.
	/// </summary>
	internal sealed class BXComponentCachedTemplate : BXComponentTemplate
	{
		string output;

		public BXComponentCachedTemplate(string output, string virtualPath)
		{
			this.output = output;
			this.AppRelativeVirtualPath = virtualPath;
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write(output);
		}
	}
}

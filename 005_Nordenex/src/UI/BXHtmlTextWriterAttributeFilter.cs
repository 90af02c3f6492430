/*
 * HTML writer that silently drops attributes on a set list: both AddAttribute overloads taking an
 * attribute enum return early when the key is in the filter and pass everything else on to the
 * base writer. SetFilter swaps the list at any time, and a null filter lets every attribute
 * through.
 */
using System;
using System.IO;
using System.Web.UI;

namespace Nordenex.UI
{
	internal class BXHtmlTextWriterAttributeFilter : HtmlTextWriter
	{
		private HtmlTextWriterAttribute[] filter;

		public BXHtmlTextWriterAttributeFilter(TextWriter writer, params HtmlTextWriterAttribute[] attributes) : base(writer)
		{
			this.filter = attributes;
		}

		public override void AddAttribute(HtmlTextWriterAttribute key, string value)
		{
			if (this.filter != null && Nordenex.DataTypes.BXSet.Contains(this.filter, key))
			{
				return;
			}
			base.AddAttribute(key, value);
		}

		public override void AddAttribute(HtmlTextWriterAttribute key, string value, bool fEncode)
		{
			if (this.filter != null && Nordenex.DataTypes.BXSet.Contains(this.filter, key))
			{
				return;
			}
			base.AddAttribute(key, value, fEncode);
		}

		public void SetFilter(params HtmlTextWriterAttribute[] attributes)
		{
			this.filter = attributes;
		}
	}
}

/*
 * Shows a stored file as an `<img>` tag scaled to fit optional maximum preview bounds, taking
 * either a file object or a numeric id that is resolved to one. Init must run before Render: it
 * stores the file and replaces the width and height fields with the computed display size. Both
 * Render overloads then write that size into an inline style. With no file, Render writes nothing
 * and IsEmpty is true.
 */
using System;

using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.IO;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	public sealed class BXImageFieldView : IBXFieldView<BXFile>, 
		IBXFieldView<Int32>
	{
		private BXFile file = null;
		/// <summary>
		/// Both fields start at 0, which means no limit. They hold the limits from settings before
		/// MakeImageSize runs and the display size after it, so a later Init without those settings
		/// reuses the previous size as its limit.
		/// </summary>
		private Int32 width, height;

		public void Init(BXFile value, BXParamsBag<Object> settings)
		{
			// A null file leaves the field null, so both Render overloads produce nothing.
			if (value == null)
				return;

			this.file = value;

			if (settings != null)
			{
				this.width = settings.GetInt("maxPreviewWidth", this.width);
				this.height = settings.GetInt("maxPreviewHeight", this.height);
			}

			MakeImageSize(this.file, ref this.width, ref this.height);

			
		}

		public void Init(Int32 value, BXParamsBag<Object> settings)
		{
			// An id of 0 counts as no file and skips the lookup.
			this.Init(value != 0 ? BXFile.GetById(value) : null, settings);
		}

		public String Render(String uniqueId)
		{
			if (this.file == null)
				return String.Empty;
			
			return String.Format(@"<img src=""{0}"" alt="""" style=""width:{1}px;height:{2}px"" /><br/>", HttpUtility.HtmlEncode(VirtualPathUtility.ToAbsolute(this.file.FileVirtualPath)), this.width, this.height);
		}

		public void Render(String uniqueId, HtmlTextWriter writer)
		{
			if (this.file == null)
				return;

			writer.Write("<img");
			writer.WriteAttribute("src", VirtualPathUtility.ToAbsolute(this.file.FileVirtualPath));
			writer.Write(" alt=\"\" style=\"width:{0}px;height:{1}px\" /><br/>", this.width, this.height);
		}

		public bool IsEmpty
		{
			get { return this.file == null; }
		}

		/// <summary>
		/// Scales by width first, then height, keeping the aspect ratio with integer division.
		/// Example: for an 800x600 image with limits 200 and 100, the width step gives 200x150 and
		/// the height step gives 133x100. A limit of 0 or below is ignored.
		/// </summary>
		private static void MakeImageSize(BXFile image, ref Int32 maxPreviewWidth, ref Int32 maxPreviewHeight)
		{
			Int32 w = image.Width;
			Int32 h = image.Height;

			if (maxPreviewWidth > 0 && w > maxPreviewWidth)
			{
				h = h * maxPreviewWidth / w;
				w = maxPreviewWidth;
			}

			if (maxPreviewHeight > 0 && h > maxPreviewHeight)
			{
				w = w * maxPreviewHeight / h;
				h = maxPreviewHeight;
			}

			maxPreviewWidth = w;
			maxPreviewHeight = h;
		}
	}
}

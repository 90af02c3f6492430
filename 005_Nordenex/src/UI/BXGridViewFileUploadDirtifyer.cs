/*
 * Reports as dirty each grid row that holds a registered FileUpload which received a file.
 */
using System.Collections.Generic;

using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	internal class BXGridViewFileUploadDirtifyer: BXGridViewDirtyfier
	{
		protected override IEnumerable<int> DoProvideDirtyRows()
		{
			if (this.uploads != null)
				foreach (FileUpload fu in this.uploads)
				{
					if (!fu.HasFile)
						continue;
					GridViewRow r = null;
					Control t = fu.NamingContainer;
					// Climbs naming containers until a GridViewRow is found or a GridView is
					// reached; uploads outside any row are skipped.
					while ((r = t as GridViewRow) == null && !(t is GridView))
					{
						t = t.NamingContainer;
					}
					if (r == null)
						continue;
					yield return r.RowIndex;
				}
		}

		List<FileUpload> uploads;
		/// <summary>
		/// The list is created on first access. DoProvideDirtyRows reads the field directly, so an
		/// unused instance yields nothing.
		/// </summary>
		public List<FileUpload> Uploads
		{
			get
			{
				if (uploads == null)
					uploads = new List<FileUpload>();
				return uploads;
			}
		}
	}
}

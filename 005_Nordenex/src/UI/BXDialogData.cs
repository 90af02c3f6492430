using System.Collections.Generic;

namespace Nordenex.UI
{
	/// <summary>
	/// The model of a popup dialog: at most one section of each type.
	/// </summary>
	public class BXDialogData
	{
		private Dictionary<BXDialogSectionType, BXDialogSectionData> sections = new Dictionary<BXDialogSectionType, BXDialogSectionData>();

		public BXDialogData()
		{
		}

		public bool HasSections
		{
			get { return sections.Count > 0; }
		}

		/// <summary>
		/// Creates a new section of the type, in place of any section of that type.
		/// </summary>
		public BXDialogSectionData CreateSection(BXDialogSectionType type)
		{
			BXDialogSectionData section = new BXDialogSectionData(type);
			sections[type] = section;
			return section;
		}

		/// <summary>
		/// The section of the type, created when there is none yet.
		/// </summary>
		public BXDialogSectionData CreateSectionIfNeed(BXDialogSectionType type)
		{
			return GetSection(type) ?? CreateSection(type);
		}

		/// <summary>
		/// The section of the type, or null.
		/// </summary>
		public BXDialogSectionData GetSection(BXDialogSectionType type)
		{
			BXDialogSectionData section;
			return sections.TryGetValue(type, out section) ? section : null;
		}
	}
}

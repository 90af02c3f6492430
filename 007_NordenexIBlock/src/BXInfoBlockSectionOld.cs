using System;

using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Section of an information block as the old section manager reads it.
	/// </summary>
	[Obsolete("use BXIBlockSection instead")]
	public class BXInfoBlockSectionOld
	{
		private int sectionId;
		private int parentSectionId;
		private string name;
		private int sort;
		private int sectionsCount;

		public BXInfoBlockSectionOld(int sectionId, int parentSectionId, string name, int sort, int sectionsCount)
		{
			this.sectionId = sectionId;
			this.parentSectionId = parentSectionId;
			this.name = name;
			this.sort = sort;
			this.sectionsCount = sectionsCount;
		}

		public int SectionId
		{
			get { return sectionId; }
		}

		/// <summary>
		/// The identifier of the parent section; 0 for a section at the top.
		/// </summary>
		public int ParentSectionId
		{
			get { return parentSectionId; }
		}

		/// <summary>
		/// The name, HTML-encoded.
		/// </summary>
		public string Name
		{
			get { return BXTextEncoder.HtmlTextEncoder.Encode(name); }
		}

		public int Sort
		{
			get { return sort; }
		}

		/// <summary>
		/// The number of the sections nested directly in this one.
		/// </summary>
		public int SectionsCount
		{
			get { return sectionsCount; }
		}
	}
}

/*
 * Holds one element of an information block as the old element manager reads and writes it. Both
 * constructors store their values as given, with no checks; the longer one calls the shorter one
 * and then adds the custom property values. Every value is read-only except Sections, which the
 * caller fills in before an update. Name is HTML-encoded on every read, while the Raw properties
 * return stored text unchanged.
 */
using System;

using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Element of an information block as the old element manager reads and writes it.
	/// </summary>
	[Obsolete("use BXIBlockElement instead")]
	public class BXInfoBlockElementOld
	{
		private int elementId;
		private DateTime updateDate;
		private DateTime createDate;
		private int modifiedBy;
		private int createdBy;
		private int iblockId;
		private bool active;
		private DateTime activeFromDate;
		private DateTime activeToDate;
		private int sort;
		private string name;
		private int previewImageId;
		private string previewText;
		private BXTextType previewTextType;
		private int detailImageId;
		private string detailText;
		private BXTextType detailTextType;
		private string xmlId;
		private string code;
		/// <summary>
		/// Stays null when the element is built with the constructor that takes no property
		/// collection.
		/// </summary>
		private BXCustomPropertyCollection properties;
		/// <summary>
		/// No constructor sets this, so it is null until the Sections setter is called.
		/// </summary>
		private int[] sections;

		/// <summary>
		/// No argument is validated or normalized; null strings and the MinValue/MaxValue activity
		/// bounds are stored exactly as passed.
		/// </summary>
		public BXInfoBlockElementOld(int elementId, DateTime updateDate, DateTime createDate, int modifiedBy, int createdBy,
			int iblockId, bool active, DateTime activeFromDate, DateTime activeToDate, int sort, string name,
			int previewImageId, string previewText, BXTextType previewTextType, int detailImageId, string detailText,
			BXTextType detailTextType, string xmlId, string code)
		{
			this.elementId = elementId;
			this.updateDate = updateDate;
			this.createDate = createDate;
			this.modifiedBy = modifiedBy;
			this.createdBy = createdBy;
			this.iblockId = iblockId;
			this.active = active;
			this.activeFromDate = activeFromDate;
			this.activeToDate = activeToDate;
			this.sort = sort;
			this.name = name;
			this.previewImageId = previewImageId;
			this.previewText = previewText;
			this.previewTextType = previewTextType;
			this.detailImageId = detailImageId;
			this.detailText = detailText;
			this.detailTextType = detailTextType;
			this.xmlId = xmlId;
			this.code = code;
		}

		/// <summary>
		/// Chains to the first constructor for every shared value and then stores the property
		/// collection, which may itself be null.
		/// </summary>
		public BXInfoBlockElementOld(int elementId, DateTime updateDate, DateTime createDate, int modifiedBy, int createdBy,
			int iblockId, bool active, DateTime activeFromDate, DateTime activeToDate, int sort, string name,
			int previewImageId, string previewText, BXTextType previewTextType, int detailImageId, string detailText,
			BXTextType detailTextType, string xmlId, string code, BXCustomPropertyCollection properties)
			: this(elementId, updateDate, createDate, modifiedBy, createdBy, iblockId, active, activeFromDate, activeToDate,
				sort, name, previewImageId, previewText, previewTextType, detailImageId, detailText, detailTextType, xmlId, code)
		{
			this.properties = properties;
		}

		public int ElementId
		{
			get { return elementId; }
		}

		public DateTime UpdateDate
		{
			get { return updateDate; }
		}

		public DateTime CreateDate
		{
			get { return createDate; }
		}

		public int ModifiedBy
		{
			get { return modifiedBy; }
		}

		public int CreatedBy
		{
			get { return createdBy; }
		}

		public int IBlockId
		{
			get { return iblockId; }
		}

		public bool Active
		{
			get { return active; }
		}

		/// <summary>
		/// The start of the activity; DateTime.MinValue means none.
		/// </summary>
		public DateTime ActiveFromDate
		{
			get { return activeFromDate; }
		}

		/// <summary>
		/// The end of the activity; DateTime.MaxValue means none.
		/// </summary>
		public DateTime ActiveToDate
		{
			get { return activeToDate; }
		}

		public int Sort
		{
			get { return sort; }
		}

		/// <summary>
		/// The name, HTML-encoded.
		/// </summary>
		public string Name
		{
			// Encoding runs on each read and the result is never cached, so callers that read Name
			// repeatedly pay for it each time; NameRaw skips it.
			get { return BXTextEncoder.HtmlTextEncoder.Encode(name); }
		}

		public string NameRaw
		{
			// The same stored text as Name but not encoded, for callers that write it back or
			// encode it themselves.
			get { return name; }
		}

		public int PreviewImageId
		{
			get { return previewImageId; }
		}

		public string PreviewTextRaw
		{
			get { return previewText; }
		}

		public BXTextType PreviewTextType
		{
			get { return previewTextType; }
		}

		public int DetailImageId
		{
			get { return detailImageId; }
		}

		public string DetailTextRaw
		{
			get { return detailText; }
		}

		public BXTextType DetailTextType
		{
			get { return detailTextType; }
		}

		public string XmlIdRaw
		{
			get { return xmlId; }
		}

		public string CodeRaw
		{
			get { return code; }
		}

		/// <summary>
		/// The custom property values, when they were read with the element.
		/// </summary>
		public BXCustomPropertyCollection Properties
		{
			get { return properties; }
		}

		/// <summary>
		/// The sections the element is to be linked to on update; null leaves the links as they are.
		/// </summary>
		public int[] Sections
		{
			get { return sections; }
			// The array reference is stored as given, so later changes the caller makes to the
			// array are seen through this property.
			set { sections = value; }
		}
	}
}

using System;
using System.Collections.Generic;
using System.Data;

using Nordenex.DataLayer;
using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Type of information blocks as the old managers read it; its names per language are read
	/// from b_IBlockTypeLang on first use.
	/// </summary>
	[Obsolete("use BXIBlockType instead")]
	public class BXInfoBlockTypeOld
	{
		private int typeId;
		private string name;
		private bool haveSections;
		private int sort;
		private Dictionary<string, BXIBlockTypeLang> typeLang;

		public BXInfoBlockTypeOld(int typeId, string name, bool haveSections, int sort)
		{
			this.typeId = typeId;
			this.name = name;
			this.haveSections = haveSections;
			this.sort = sort;
		}

		public int TypeId
		{
			get { return typeId; }
		}

		/// <summary>
		/// The name, HTML-encoded.
		/// </summary>
		public string Name
		{
			get { return BXTextEncoder.HtmlTextEncoder.Encode(name); }
		}

		public string NameRaw
		{
			get { return name; }
		}

		public bool HaveSections
		{
			get { return haveSections; }
		}

		public int Sort
		{
			get { return sort; }
		}

		/// <summary>
		/// The names of the type keyed by language id.
		/// </summary>
		public IDictionary<string, BXIBlockTypeLang> TypeLang
		{
			get
			{
				if (typeLang == null)
				{
					typeLang = new Dictionary<string, BXIBlockTypeLang>(StringComparer.InvariantCultureIgnoreCase);
					using (BXSqlCommand cmd = new BXSqlCommand())
					{
						cmd.CommandText = "SELECT l.LanguageId, l.Name, l.SectionName, l.ElementName FROM b_IBlockTypeLang l WHERE l.TypeId = @TypeId";
						cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, typeId));
						using (BXSqlDataReader reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								BXIBlockTypeLang lang = new BXIBlockTypeLang(reader.ValueRaw<string>(0), reader.ValueRaw<string>(1), reader.ValueRaw<string>(2), reader.ValueRaw<string>(3));
								typeLang[lang.LanguageId] = lang;
							}
						}
					}
				}
				return typeLang;
			}
		}

		/// <summary>
		/// The names of a type in one language.
		/// </summary>
		public class BXIBlockTypeLang
		{
			private string languageId;
			private string name;
			private string sectionName;
			private string elementName;

			public BXIBlockTypeLang(string languageId, string name, string sectionName, string elementName)
			{
				this.languageId = languageId;
				this.name = name;
				this.sectionName = sectionName;
				this.elementName = elementName;
			}

			public string LanguageId
			{
				get { return languageId; }
			}

			/// <summary>
			/// The name, HTML-encoded.
			/// </summary>
			public string Name
			{
				get { return BXTextEncoder.HtmlTextEncoder.Encode(name); }
			}

			public string NameRaw
			{
				get { return name; }
			}

			public string SectionNameRaw
			{
				get { return sectionName; }
			}

			/// <summary>
			/// The name of an element, HTML-encoded.
			/// </summary>
			public string ElementName
			{
				get { return BXTextEncoder.HtmlTextEncoder.Encode(elementName); }
			}

			public string ElementNameRaw
			{
				get { return elementName; }
			}
		}
	}
}

using System;
using System.Data;

using Nordenex.DataLayer;
using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Type of information blocks: one record of the b_IBlockType table, with its names per
	/// language in b_IBlockTypeLang.
	/// </summary>
	public class BXIBlockType : BXEntity<BXIBlockType, BXIBlockTypeCollection, BXIBlockType.Scheme>
	{
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_IBlockType", "ibt");
				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Name", new BXTableField("Name", SqlDbType.VarChar, 255, false));
				AddField("HaveSections", new BXTableField("HaveSections", SqlDbType.Char, 1, false, "Y"));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 50));

				AddField("Translations", new BXLinkedField<BXInfoBlockTypeLang, BXInfoBlockTypeLangCollection, BXInfoBlockTypeLang.Scheme>
					("Translations", BXInfoBlockTypeLang.Fields.TypeId,
						"ID",
						new BXSchemeFieldBase.BXAssignField(SelectField("ID"), "TypeId", "tl", false)));
			}

			#region scheme properties
			public BXSchemeFieldBase ID { get { return GetField("ID"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase HaveSections { get { return GetField("HaveSections"); } }
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
			public BXInfoBlockTypeLang.Scheme Translations
			{
				get { return ((BXLinkedField)GetField("Translations")).Scheme as BXInfoBlockTypeLang.Scheme; }
			}
			#endregion
		}

		#region links to translations
		/// <summary>
		/// Represents the Strongly Typed collection.
		/// </summary>
		public class BXInfoBlockTypeLangCollection : BXEntityCollection<BXInfoBlockTypeLang, BXInfoBlockTypeLangCollection, BXInfoBlockTypeLang.Scheme>
		{
		}

		/// <summary>
		/// The names of a type in one language: one record of the b_IBlockTypeLang table.
		/// </summary>
		public class BXInfoBlockTypeLang : BXLinkedEntity<BXInfoBlockTypeLang, BXInfoBlockTypeLangCollection, BXInfoBlockTypeLang.Scheme>
		{
			public override string ModuleId
			{
				get { return "iblock"; }
			}

			public override string EntityId
			{
				get { return "InfoBlockTypeLang"; }
			}

			/// <summary>
			/// Gets the identifier of the type the names belong to.
			/// </summary>
			public int TypeId
			{
				get { return GetValue<int>("TypeId"); }
			}

			/// <summary>
			/// Gets and sets the language identifier.
			/// </summary>
			public string LanguageId
			{
				get { return GetValue<string>("LanguageId"); }
				set { SetValue("LanguageId", value); }
			}

			/// <summary>
			/// Gets and sets the name of the type.
			/// </summary>
			public string Name
			{
				get { return TextEncoder.Encode(GetValue<string>("Name")); }
				set { SetValue("Name", value); }
			}

			/// <summary>
			/// Gets and sets the name of a section of blocks of the type.
			/// </summary>
			public string SectionName
			{
				get { return TextEncoder.Encode(GetValue<string>("SectionName")); }
				set { SetValue("SectionName", value); }
			}

			/// <summary>
			/// Gets and sets the name of an element of blocks of the type.
			/// </summary>
			public string ElementName
			{
				get { return TextEncoder.Encode(GetValue<string>("ElementName")); }
				set { SetValue("ElementName", value); }
			}

			public class Scheme : BXScheme<BXInfoBlockTypeLang.Scheme>
			{
				static Scheme()
				{
					SetTable("b_IBlockTypeLang", "ibtl");

					AddField("TypeId", new BXTableField("TypeId", SqlDbType.Int, false));
					AddField("LanguageId", new BXTableField("LanguageId", SqlDbType.VarChar, 2, false));
					AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
					AddField("SectionName", new BXTableField("SectionName", SqlDbType.NVarChar, 255, true));
					AddField("ElementName", new BXTableField("ElementName", SqlDbType.NVarChar, 255, true));
				}

				#region scheme properties
				public BXSchemeFieldBase TypeId { get { return GetField("TypeId"); } }
				public BXSchemeFieldBase LanguageId { get { return GetField("LanguageId"); } }
				public BXSchemeFieldBase Name { get { return GetField("Name"); } }
				public BXSchemeFieldBase SectionName { get { return GetField("SectionName"); } }
				public BXSchemeFieldBase ElementName { get { return GetField("ElementName"); } }
				#endregion
			}
		}
		#endregion

		#region constructors
		public BXIBlockType() { }

		/// <param name="textEncoder">The text encoder for all encodable parameters.</param>
		public BXIBlockType(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{ }
		#endregion

		#region properties
		public override string ModuleId
		{
			get { return "iblock"; }
		}

		public override string EntityId
		{
			get { return "InfoBlockType"; }
		}

		/// <summary>
		/// Gets the unique identifier.
		/// </summary>
		public int Id
		{
			get { return GetValue<int>("ID"); }
			set { SetValue("ID", value); }
		}

		/// <summary>
		/// Gets and sets the name of the type.
		/// </summary>
		public string Name
		{
			get { return TextEncoder.Encode(GetValue<string>("Name")); }
			set { SetValue("Name", value); }
		}

		/// <summary>
		/// Gets and sets whether blocks of the type have sections.
		/// </summary>
		public bool HaveSections
		{
			get { return "Y".Equals(GetValue<string>("HaveSections"), StringComparison.InvariantCultureIgnoreCase); }
			set { SetValue("HaveSections", value ? "Y" : "N"); }
		}

		/// <summary>
		/// Gets and sets the sort index of the type.
		/// </summary>
		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}

		/// <summary>
		/// Gets the names of the type per language.
		/// </summary>
		public BXInfoBlockTypeLangCollection Translations
		{
			get
			{
				return GetLinkedValueCollection<BXInfoBlockTypeLang, BXInfoBlockTypeLangCollection, BXInfoBlockTypeLang.Scheme>
					("Translations", "Translations");
			}
		}
		#endregion
	}
}

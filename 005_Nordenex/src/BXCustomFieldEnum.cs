/*
 * Maps the b_Custom_Field_Enum table, one row per selectable value of a custom field, to an
 * entity. The nested Scheme binds each property name to its column, and the typed properties read
 * and write through GetValue and SetValue. The static GetList overloads fetch the values of one
 * field ordered by Sort. A static event listener removes a field's rows when that field is
 * deleted.
 */
using System.Data;
using System;

using Nordenex.Services.Text;
using Nordenex.DataLayer;
using Nordenex.Modules;

namespace Nordenex
{
	[BXMessageReceiver]
	public class BXCustomFieldEnum : BXEntity<BXCustomFieldEnum, BXCustomFieldEnumCollection, BXCustomFieldEnum.Scheme>
	{
		public class Scheme : BXScheme<Scheme>
		{
			public BXSchemeFieldBase Id
			{
				get { return base.GetField("Id"); }
			}
			public BXSchemeFieldBase FieldId
			{
				get { return base.GetField("FieldId"); }
			}
			public BXSchemeFieldBase Value
			{
				get { return base.GetField("Value"); }
			}
			public BXSchemeFieldBase Default
			{
				get { return base.GetField("Default"); }
			}
			public BXSchemeFieldBase Sort
			{
				get { return base.GetField("Sort"); }
			}
			public BXSchemeFieldBase XmlId
			{
				get { return base.GetField("XmlId"); }
			}

			public Scheme()
			{
				// The table is registered with the alias "cfe"; the Default column name is
				// bracketed because DEFAULT is a reserved word in SQL.
				SetTable("b_Custom_Field_Enum", "cfe");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("FieldId", new BXTableField("FieldID", SqlDbType.Int, false));
				AddField("Value", new BXTableField("Value", SqlDbType.NVarChar, 255, false));
				AddField("Default", new BXTableField("[Default]", SqlDbType.Bit, false, false));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 500));
				AddField("XmlId", new BXTableField("XmlID", SqlDbType.NVarChar, 255, true));
			}
		}

		#region Properties

		public override string ModuleId
		{
			get { return "Main"; }
		}

		public override string EntityId
		{
			get { return "CustomFieldEnum"; }
		}

		public int Id
		{
			get { return GetValue<int>("Id"); }
		}
		public int FieldId
		{
			get { return GetValue<int>("FieldId"); }
			set { SetValue("FieldId", value); }
		}
		public string Value
		{
			// The stored text goes through TextEncoder.Encode on every read, so Value can return a
			// different string than the one assigned through the setter.
			get { return TextEncoder.Encode(GetValue<string>("Value")); }
			set { SetValue("Value", value); }
		}
		public bool Default
		{
			get { return GetValue<bool>("Default"); }
			set { SetValue("Default", value); }
		}
		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}
		public string XmlId
		{
			get { return GetValue<string>("XmlId"); }
			set { SetValue("XmlId", value); }
		}

		#endregion

		public BXCustomFieldEnum()
			: base()
		{
		}

		public BXCustomFieldEnum(BXTextEncoder encoder)
			: base(encoder)
		{
		}

		/// <summary>
		/// Runs when a custom field is deleted. If the command carries no BXCustomField under
		/// "Entity", it returns without deleting anything and without adding a result. Otherwise
		/// one statement deletes every enum row whose FieldID equals the field's Id, and an Ok
		/// result is recorded under this class's name.
		/// </summary>
		[BXEventListener("Nordenex.Main.CustomField.OnDelete")]
		public static void OnCustomFieldDelete(BXCommand command)
		{
			BXCustomField entity = command.Parameters["Entity"] as BXCustomField;
			if (entity == null)
				return;

			using (BXSqlCommand cmd = new BXSqlCommand("DELETE FROM [b_Custom_Field_Enum] WHERE [FieldID] = @id"))
			{
				cmd.PushParam("@id", SqlDbType.Int, entity.Id);
				cmd.ExecuteNonQuery();
			}

			command.AddCommandResult("Nordenex.BXCustomFieldEnum", new BXCommandResult(BXCommandResultType.Ok));
		}

		/// <summary>
		/// Hides the inherited GetList. It filters on FieldId equal to fieldId and sorts by Sort
		/// ascending; rows with equal Sort values get no further ordering here.
		/// </summary>
		public static new BXCustomFieldEnumCollection GetList(int fieldId)
		{
			BXFilter filter =
				new BXFilter(new BXFilterItem(Fields.FieldId, BXSqlFilterOperators.Equal, fieldId));
			return GetList(filter, new BXOrderBy(new BXOrderByPair(Fields.Sort, BXOrderByDirection.Asc)));
		}

		/// <summary>
		/// Returns custom field enums for the specified field.
		/// </summary>
		public static new BXCustomFieldEnumCollection GetList(int fieldId, BXTextEncoder encoder)
		{
			BXFilter filter =
				new BXFilter(new BXFilterItem(Fields.FieldId, BXSqlFilterOperators.Equal, fieldId));
			// Uses the same filter and order as the overload above, with no select list or query
			// parameters, and hands the given encoder to the list query.
			return GetList(filter, new BXOrderBy(new BXOrderByPair(Fields.Sort, BXOrderByDirection.Asc)), (BXSelect)null, (BXQueryParams)null, encoder);
		}
	}
}

/*
 * Holds the custom property values of one object of a custom entity, keyed by property name. The
 * constructor caches the entity's field definitions by name. Load then reads a data row and turns
 * only columns matching a known field into properties, each built by CreateProperty from the
 * field's custom type and multiplicity. The indexer and Get return null or a default for absent
 * names instead of throwing.
 */
using System;
using System.Data;
using Nordenex.DataTypes;
using Nordenex.Services;

namespace Nordenex
{
    public class BXCustomPropertyCollection : BXParamsBag<BXCustomProperty>
	{
		private string entityId;
		private int objectId;
		private BXParamsBag<BXCustomField> fields;

		public BXCustomPropertyCollection():base() { }

		public BXCustomPropertyCollection(string entityId, int objectId)
			: this()
		{
			this.entityId = entityId;
			this.objectId = objectId;

			fields = new BXParamsBag<BXCustomField>();
			foreach (BXCustomField field in BXCustomEntityManager.GetFields(entityId))
            {
				fields.Add(field.Name, field);
			}
		}

		/// <summary>
		/// Hides the base indexer so reading a missing name gives null and assigning to a missing
		/// name adds it.
		/// </summary>
		public new BXCustomProperty this[string propertyName]
		{
			get
			{
				BXCustomProperty returnValue = null;
				if (this.ContainsKey(propertyName))
					returnValue = base[propertyName];
				return returnValue;
			}
			set
			{
				if (this.ContainsKey(propertyName)) base[propertyName] = value;
				else Add(propertyName, value);
			}
		}

		public T Get<T>(string propertyName)
		{
			if (this.ContainsKey(propertyName))
			{
				return (T)this[propertyName].Value;
			}
			return default(T);
		}

		/// <summary>
		/// Unlike the one-argument overload, a failed cast here also falls back to defaultValue.
		/// </summary>
		public T Get<T>(string propertyName, T defaultValue) {
			if (this.ContainsKey(propertyName)) {
				try {
					return (T)this[propertyName].Value;
				} catch {
				}
			}
			return defaultValue;
		}

		internal bool Load(IDataReader reader)
		{
			if (reader == null)
				return false;

			for (int i = 0; i < reader.FieldCount; i++) {
				string fName = reader.GetName(i);
				BXCustomField field;
				// Columns without a matching field are skipped, and a property that fails to build
				// is dropped silently. The result is true if the collection holds any property
				// afterward, including ones set before this call.
				if (fields.TryGetValue(fName, out field)) {
					try {
						this[fName] = CreateProperty(fName, reader.GetValue(i), field.Multiple);
					} catch {
					}
				}
			}
			return this.Count > 0;
		}

		private BXCustomProperty CreateProperty(string fieldName, object value, bool isMultiple)
		{
			// NVarChar and non-file are used when the field's custom type id resolves to no type.
			System.Data.SqlDbType dbType = System.Data.SqlDbType.NVarChar;
			bool isFile = false;

			BXCustomType type = BXCustomTypeManager.GetCustomType(fields[fieldName].CustomTypeId);
			if (type != null)
			{
				dbType = type.DbType;
				isFile = type.IsFile;
			}

			BXCustomProperty returnValue;
			// Multiple-value fields arrive as serialized text, and a null or DBNull becomes an
			// empty string before deserializing.
			if (isMultiple)
			{
				string serialized = String.Empty;
				if (value != null && !Convert.IsDBNull(value))
				{
					serialized = value.ToString();
				}
				returnValue = new BXCustomProperty(fieldName, fields[fieldName].Id, dbType, true, BXSerializer.Deserialize(serialized), isFile);
			}
			else
			{
				returnValue = new BXCustomProperty(fieldName, fields[fieldName].Id, dbType, false, (Convert.IsDBNull(value) ? null : value), isFile);
			}

			if (returnValue != null && fields.ContainsKey(returnValue.Name))
			{
				returnValue.UserLikeName = fields[returnValue.Name].EditFormLabel;
			}

			return returnValue;
		}
	}
}

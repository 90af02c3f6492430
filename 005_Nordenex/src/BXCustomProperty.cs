using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Nordenex
{
	/// <summary>
	/// The value of one custom field of an object.
	/// </summary>
	public class BXCustomProperty
	{
		private string name;
		private string userLikeName;
		private int fieldId;
		private SqlDbType dbType;
		private bool isMultiple;
		private bool isFile;
		private object value;
		private List<object> values;

		/// <param name="value">The value; for a multiple field, the collection of its values.</param>
		public BXCustomProperty(string name, int fieldId, SqlDbType dbType, bool isMultiple, object value, bool isFile)
		{
			this.name = name;
			this.fieldId = fieldId;
			this.dbType = dbType;
			this.isMultiple = isMultiple;
			this.value = value;
			this.isFile = isFile;

			// The values as a list: the items of a multiple field's collection (the values of a
			// dictionary), or the single value; a null value gives an empty list.
			values = new List<object>();
			if (isMultiple && value is IEnumerable && !(value is string))
			{
				IEnumerable items = value is IDictionary ? ((IDictionary)value).Values : (IEnumerable)value;
				foreach (object item in items)
					values.Add(item);
			}
			else if (value != null)
				values.Add(value);
		}

		/// <summary>
		/// Name of the custom field.
		/// </summary>
		public string Name
		{
			get { return name; }
		}

		/// <summary>
		/// The field's label for people.
		/// </summary>
		public string UserLikeName
		{
			get { return userLikeName; }
			set { userLikeName = value; }
		}

		public int FieldId
		{
			get { return fieldId; }
		}

		public SqlDbType DbType
		{
			get { return dbType; }
		}

		public bool IsMultiple
		{
			get { return isMultiple; }
		}

		public bool IsFile
		{
			get { return isFile; }
		}

		/// <summary>
		/// The value as stored; for a multiple field, the collection of its values.
		/// </summary>
		public object Value
		{
			get { return value; }
		}

		/// <summary>
		/// The values as a list, also for a single-valued field.
		/// </summary>
		public List<object> Values
		{
			get { return values; }
		}
	}
}

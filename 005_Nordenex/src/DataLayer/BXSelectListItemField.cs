/*
 * Adapts a scheme field to a select item. The field's query name is the expression, and
 * GetQueryAlias(false) is the alias. Both are read from the field on each access rather than
 * stored.
 */
namespace Nordenex.DataLayer
{
	using System;

	public class BXSelectListItemField : IBXSelectListItem
	{
		private BXSchemeFieldBase _field;

		public BXSelectListItemField(BXSchemeFieldBase field)
		{
			Field = field;
		}

		public BXSchemeFieldBase Field
		{
			get { return _field; }
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				_field = value;
			}
		}

		/// <summary>
		/// Gives the same alias the Alias property would return, without building an item.
		/// </summary>
		public static string GetAlias(BXSchemeFieldBase field)
		{
			if (field == null)
			{
				throw new ArgumentNullException("field");
			}
			return field.GetQueryAlias(false);
		}

		public string Alias
		{
			get { return _field.GetQueryAlias(false); }
		}

		public string Expression
		{
			get { return _field.QueryName; }
		}
	}
}

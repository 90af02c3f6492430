using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace Nordenex.DataLayer
{

	/// <summary>
	/// Pairs one field with a sort direction; both are fixed at construction.
	/// </summary>
	public class BXOrderByPair
	{
		BXSchemeFieldBase field;
		BXOrderByDirection direction;

		public BXOrderByPair(BXSchemeFieldBase field, BXOrderByDirection direction)
		{
			this.field = field;
			this.direction = direction;
		}

		public BXSchemeFieldBase Field
		{
			get { return field; }
		}

		public BXOrderByDirection Direction
		{
			get { return direction; }
		}
	}

	/// <summary>
	/// Sort order of a list query: fields with their directions, in the order given.
	/// </summary>
	public class BXOrderBy : List<KeyValuePair<BXSchemeFieldBase, BXOrderByDirection>>
	{
		private string orderByString;
		private SqlParameter[] orderByParameter;
		/// <summary>
		/// Item count when the string and parameters were built; they are built again when it
		/// changes. Both come from one call of each custom order-by method, because such a method
		/// may name its parameters anew on every call.
		/// </summary>
		private int builtCount = -1;

		public BXOrderBy(params BXOrderByPair[] items)
		{
			foreach (BXOrderByPair item in items)
				Add(item.Field, item.Direction);
		}

		/// <summary>
		/// Parses "Key DIR, Key2 DIR" (DIR is ASC or DESC, ASC when missing; a later direction
		/// token wins). Keys are resolved in the scheme, dotted paths included; unknown keys are
		/// skipped.
		/// </summary>
		public BXOrderBy(BXSchemeBase scheme, string orderBy)
		{
			if (string.IsNullOrEmpty(orderBy))
				return;

			foreach (string part in orderBy.Split(','))
			{
				string[] tokens = part.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
				if (tokens.Length == 0)
					continue;

				BXOrderByDirection direction = BXOrderByDirection.Asc;
				for (int i = 1; i < tokens.Length; i++)
				{
					if (string.Equals(tokens[i], "DESC", StringComparison.OrdinalIgnoreCase))
						direction = BXOrderByDirection.Desc;
					else if (string.Equals(tokens[i], "ASC", StringComparison.OrdinalIgnoreCase))
						direction = BXOrderByDirection.Asc;
				}

				BXSchemeFieldBase field = scheme.SearchField(tokens[0]);
				if (field != null)
					Add(field, direction);
			}
		}

		public void Add(BXSchemeFieldBase field, BXOrderByDirection direction)
		{
			Add(new KeyValuePair<BXSchemeFieldBase, BXOrderByDirection>(field, direction));
		}

		private void Build()
		{
			if (builtCount == Count)
				return;

			StringBuilder sb = new StringBuilder();
			List<SqlParameter> parameters = new List<SqlParameter>();
			foreach (KeyValuePair<BXSchemeFieldBase, BXOrderByDirection> item in this)
			{
				BXSchemeFieldBase field = item.Key;
				if (!field.IsUsableInOrderBy)
					continue;

				if (sb.Length > 0)
					sb.Append(", ");

				BXCalculatedField calculatedField = field as BXCalculatedField;
				if (calculatedField != null && calculatedField.CustomOrderByMethod != null)
				{
					// The custom expression already holds the direction.
					KeyValuePair<string, SqlParameter[]> result = calculatedField.CustomOrderByMethod(item.Value);
					sb.Append(result.Key);
					if (result.Value != null)
						parameters.AddRange(result.Value);
				}
				else
					sb.Append(field.QueryName).Append(item.Value == BXOrderByDirection.Desc ? " DESC" : " ASC");
			}

			orderByString = sb.ToString();
			orderByParameter = parameters.ToArray();
			builtCount = Count;
		}

		/// <summary>
		/// The ORDER BY list, without the keywords, e.g. "st.Sort ASC, st.ID DESC".
		/// </summary>
		public string OrderByString
		{
			get
			{
				Build();
				return orderByString;
			}
		}

		/// <summary>
		/// Parameters of the custom order-by expressions in OrderByString.
		/// </summary>
		public SqlParameter[] OrderByParameter
		{
			get
			{
				Build();
				return orderByParameter;
			}
		}

		/// <summary>
		/// Joins that the sorted fields of other tables need.
		/// </summary>
		public List<BXFrom> OrderByTables
		{
			get
			{
				List<BXFrom> tables = new List<BXFrom>();
				foreach (KeyValuePair<BXSchemeFieldBase, BXOrderByDirection> item in this)
				{
					if (!item.Key.IsUsableInOrderBy || item.Key.AssignTo.Count == 0)
						continue;

					foreach (BXFrom from in BXFrom.GetFrom(item.Key))
					{
						if (!tables.Contains(from))
							tables.Add(from);
					}
				}
				return tables;
			}
		}

		/// <summary>
		/// Key of the sort order for caches, e.g. "Sort ASC|ID DESC".
		/// </summary>
		public string OrderByKey
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				foreach (KeyValuePair<BXSchemeFieldBase, BXOrderByDirection> item in this)
				{
					if (sb.Length > 0)
						sb.Append("|");
					sb.Append(item.Key.GetQueryAlias(false)).Append(item.Value == BXOrderByDirection.Desc ? " DESC" : " ASC");
				}
				return sb.ToString();
			}
		}
	}

	/// <summary>
	/// Keys compare case-insensitively, so "name" and "Name" are one sort entry.
	/// </summary>
	public class BXFormOrderBy : Dictionary<string, string>
	{
		public BXFormOrderBy() : base(StringComparer.InvariantCultureIgnoreCase)
		{

		}

		public BXFormOrderBy(params string[] items):this()
		{
            // Items are read as key/direction pairs, so an odd trailing item is skipped, and a
            // repeated key throws from Dictionary.Add.
            for (int i = 0; i + 1 < items.Length; i += 2)
            {
                this.Add(items[i], items[i + 1]);
            }
		}

		public BXOrderBy ToBXOrderBy(BXSchemeBase scheme)
		{
            StringBuilder sb = new StringBuilder();

            // Each pair becomes "key DIR", joined by ", ", for example "Name asc" and "Id desc"
            // give "Name ASC, Id DESC"; a null direction becomes an empty string.
            foreach (KeyValuePair<string, string> pair in this)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(pair.Key);
                // The space is always appended, so an empty direction leaves "key " and does not
                // clear a direction written inside the key.
                sb.Append(" "); // иначе если в исходных данных direction был пустой, а поле задано как вида "field dir", пустой direction затрет указанный в поле
                sb.Append((pair.Value ?? string.Empty).ToUpperInvariant());
            }

            return new BXOrderBy(scheme, sb.ToString());
		}
	}

    [Obsolete]
    public class BXOrderBy_old : BXFormOrderBy
    {
        public BXOrderBy_old()
            : base()
        {

        }

        public BXOrderBy_old(params string[] items)
            : base(items)
        {

        }
    }
}

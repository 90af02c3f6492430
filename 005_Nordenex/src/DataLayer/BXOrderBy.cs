using System;
using System.Collections.Generic;
using System.Text;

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

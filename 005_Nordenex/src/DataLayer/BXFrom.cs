/*
 * Describes one join in a generated query: a table and alias joined on a field to an earlier table
 * and alias, with the join keyword produced by BXAssignField.GetJoinType. GetFrom walks a scheme
 * field's AssignTo chain and emits one BXFrom per link, each joining the next table to the
 * previous one. It uses Equals to leave out links already in the list.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	public class BXFrom: IEquatable<BXFrom>
	{
		#region Private members
		private string tableFrom;
		private string tableAliasFrom;
		private string fieldFrom;

		private string tableTo;
		private string tableAliasTo;
		private string fieldTo;

		private string joinType;
		#endregion Private members

		#region Public properties
		public string TableFrom
		{
			get { return tableFrom; }
		}
		public string TableAliasFrom
		{
			get { return tableAliasFrom; }
		}
		public string FieldFrom
		{
			get { return fieldFrom; }
		}

		public string TableTo
		{
			get { return tableTo; }
		}
		public string TableAliasTo
		{
			get { return tableAliasTo; }
		}
		public string FieldTo
		{
			get { return fieldTo; }
		}

		public string JoinType
		{
			get { return joinType;}
		}
		#endregion Public properties

		#region Constructors
		/// <summary>
		/// Joins to the target's "ID" column with an inner join.
		/// </summary>
		public BXFrom(string tableFrom, string tableAliasFrom, string fieldFrom, string tableTo, string tableAliasTo)
		{
			this.tableFrom = tableFrom;
			this.tableAliasFrom = tableAliasFrom;
			this.fieldFrom = fieldFrom;

			this.tableTo = tableTo;
			this.tableAliasTo = tableAliasTo;
			this.fieldTo = "ID";

			this.joinType = BXSchemeFieldBase.BXAssignField.GetJoinType(BXSchemeJoinType.Inner);
		}

		public BXFrom(string tableFrom, string tableAliasFrom, string fieldFrom,
			string tableTo, string tableAliasTo, string fieldTo)
		{
			this.tableFrom = tableFrom;
			this.tableAliasFrom = tableAliasFrom;
			this.fieldFrom = fieldFrom;

			this.tableTo = tableTo;
			this.tableAliasTo = tableAliasTo;
			this.fieldTo = fieldTo;

			this.joinType = BXSchemeFieldBase.BXAssignField.GetJoinType(BXSchemeJoinType.Inner);
		}

		public BXFrom(string tableFrom, string tableAliasFrom, string fieldFrom,
			string tableTo, string tableAliasTo, string fieldTo,
			BXSchemeJoinType joinType)
		{
			this.tableFrom = tableFrom;
			this.tableAliasFrom = tableAliasFrom;
			this.fieldFrom = fieldFrom;

			this.tableTo = tableTo;
			this.tableAliasTo = tableAliasTo;
			this.fieldTo = fieldTo;

			this.joinType = BXSchemeFieldBase.BXAssignField.GetJoinType(joinType);
		}
		#endregion Constructors

		public static List<BXFrom> GetFrom(BXSchemeFieldBase field)
		{
			List<BXFrom> tablesFrom = new List<BXFrom>();

			string tableFrom = field.Table;
			string tableAliasFrom = field.QueryTableAlias;

			// The last link's join type decides whether earlier inner links are loosened.
			BXSchemeFieldBase.BXAssignField last = field.AssignTo.Count > 0 ? field.AssignTo[field.AssignTo.Count - 1] : null;
			for (int i = 0; i < field.AssignTo.Count; i++)
			{
				BXSchemeFieldBase.BXAssignField assign = field.AssignTo[i];

				BXSchemeJoinType joinType = assign.JoinType;
				// An inner link before a final Left or Full link becomes Left, so the intermediate
				// tables do not drop rows that the outer final join would keep. Example: AssignTo
				// [B Inner, C Left] joins both B and C Left, while [B Inner, C Inner] stays inner.
				if (i != field.AssignTo.Count - 1 && joinType == BXSchemeJoinType.Inner)
				{
					if (last.JoinType == BXSchemeJoinType.Left || last.JoinType == BXSchemeJoinType.Full)
						joinType = BXSchemeJoinType.Left;
				}

				// The assigned table is the 'from' side and the previous table the 'to' side,
				// joined on assign.JoinField. For the first link, the previous table is the
				// field's own table.
				BXFrom from = new BXFrom(assign.AssignTo.Table, assign.AssignTo.QueryTableAlias, assign.AssignTo.Name,
					tableFrom, tableAliasFrom, assign.JoinField,
					joinType);

				// List.Contains goes through Equals below, so when two links are equal under it,
				// the first one is kept.
				if (!tablesFrom.Contains(from))
					tablesFrom.Add(from);

				// The next link joins against this link's table.
				tableFrom = assign.AssignTo.Table;
				tableAliasFrom = assign.AssignTo.QueryTableAlias;
			}

			return tablesFrom;
		}

		#region IEquatable<BXFrom> Members

		/// <summary>
		/// Compares five of the seven fields ignoring case, with null matching only null; fieldTo
		/// and joinType are not compared.
		/// </summary>
		public bool Equals(BXFrom other)
		{
			if (other == null)
				return false;

			if (this.tableFrom == null && other.tableFrom == null || this.tableFrom != null && this.tableFrom.Equals(other.tableFrom, StringComparison.InvariantCultureIgnoreCase))
				if (this.tableAliasFrom == null && other.tableAliasFrom == null || this.tableAliasFrom != null && this.tableAliasFrom.Equals(other.tableAliasFrom, StringComparison.InvariantCultureIgnoreCase))
					if (this.fieldFrom == null && other.fieldFrom == null || this.fieldFrom != null && this.fieldFrom.Equals(other.fieldFrom, StringComparison.InvariantCultureIgnoreCase))
						if (this.tableTo == null && other.tableTo == null || this.tableTo != null && this.tableTo.Equals(other.tableTo, StringComparison.InvariantCultureIgnoreCase))
							if (this.tableAliasTo == null && other.tableAliasTo == null || this.tableAliasTo != null && this.tableAliasTo.Equals(other.tableAliasTo, StringComparison.InvariantCultureIgnoreCase))
								return true;

			return false;
		}

		#endregion
	}
}

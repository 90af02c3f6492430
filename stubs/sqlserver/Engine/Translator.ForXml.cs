using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Nordenex.Stubs.SqlServer.Engine
{
	public sealed partial class Translator
	{
		public const string XmlColumnName = "XML_F52E2B61-18A1-11d1-B105-00805F49916B";

		/// <summary>
		/// FOR XML PATH/AUTO/RAW [, TYPE] [, ELEMENTS] [, ROOT]: each row becomes an element built by tsql_xml_row,
		/// and the rows are joined in query order. Column names say attribute (@a), element (a) or text ('').
		/// </summary>
		private Query ForXml(XmlForClause xml, Scope scope, Query select, List<string> exprs, string head, string tail)
		{
			string tag = "row";
			bool path = false;
			bool elements = false;
			bool type = false;
			string root = null;
			foreach (XmlForClauseOption option in xml.Options)
			{
				switch (option.OptionKind)
				{
					case XmlForClauseOptions.Path:
						path = true;
						tag = option.Value?.Value ?? "row";
						break;
					case XmlForClauseOptions.Raw:
						tag = option.Value?.Value ?? "row";
						break;
					case XmlForClauseOptions.Auto:
						Source first = scope.Sources.FirstOrDefault();
						tag = first == null ? "row" : first.Alias ?? first.Table;
						break;
					case XmlForClauseOptions.Elements:
					// ELEMENTS XSINIL and ELEMENTS ABSENT act as plain ELEMENTS here, so a NULL
					// column never gives the xsi:nil element that SQL Server's XSINIL writes.
					case XmlForClauseOptions.ElementsXsiNil:
					case XmlForClauseOptions.ElementsAbsent:
						elements = true;
						break;
					case XmlForClauseOptions.Type:
						type = true;
						break;
					case XmlForClauseOptions.Root:
						root = option.Value?.Value ?? "root";
						break;
					default:
						// EXPLICIT, which SQL Server accepts, fails here with error 40517.
						throw new SqlError(40517, "The SQL Server stand-in does not support FOR XML " + option.OptionKind + ".");
				}
			}
			List<string> args = new List<string> { Literal(tag) };
			for (int i = 0; i < exprs.Count; i++)
			{
				ResultColumn column = select.Columns[i];
				bool raw = column.Type.Kind == SqlKind.Xml;
				string name = column.Name;
				if (path)
				{
					if (name == "*" || name.Equals("text()", StringComparison.OrdinalIgnoreCase))
						name = "";
				}
				else
					name = elements || raw ? name : "@" + name;
				args.Add(Literal((raw && !name.StartsWith("@") ? "~" : "") + name));
				args.Add(exprs[i]);
			}
			string rows = "SELECT group_concat(x, '') FROM (" + head + "tsql_xml_row(" + string.Join(", ", args) + ") AS x" + tail + ")";
			if (root != null)
				rows = "SELECT tsql_xml_wrap(" + Literal(root) + ", (" + rows + "))";
			Query result = new Query { Sql = rows, ForXml = true };
			result.Columns.Add(new ResultColumn(XmlColumnName, type ? SqlType.Xml : new SqlType(SqlKind.NText, -1)));
			return result;
		}
	}
}

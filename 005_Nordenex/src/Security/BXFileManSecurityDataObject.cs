/*
 * Exposes every role name as a one-column DataView for declarative data binding. Select builds a
 * table with a single string column "role" and adds one row per role returned by the role manager,
 * while SelectCount asks the manager for the count in a separate call.
 */
using System;
using Nordenex.Services;
using Nordenex.DataLayer;
using System.Data;
using System.ComponentModel;

namespace Nordenex.Security
{
    [DataObject]
	public static class BXFileManSecurityDataObject
	{
		[ DataObjectMethod( DataObjectMethodType.Select ) ]
		public static DataView Select()
		{
			DataTable table = CreateTableSchema();
			BXRoleCollection list = BXRoleManager.GetList( (BXFormFilter)null, (BXOrderBy_old)null );
			foreach ( BXRole r in list )
			{
				DataRow row = table.NewRow();
				row["role"] = r.RoleName;
				table.Rows.Add( row );
			}
			return new DataView( table );
		}

		private static DataTable CreateTableSchema()
		{
			return new DataTable()
			{
				Columns = {
					{"role", typeof(string)}
				}
			};
		}

		public static int SelectCount()
		{
			// This count is fetched independently of Select, so the two can disagree if roles
			// change between the calls.
			return BXRoleManager.Count( null );
		}
	}
}

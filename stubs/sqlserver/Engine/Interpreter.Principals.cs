/*
 * Keeps users, fixed-role memberships and object grants as SQLite rows, raising SQL Server error
 * numbers on bad names.
 */
using System;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Nordenex.Stubs.SqlServer.Engine
{
	public sealed partial class Interpreter
	{
		private static readonly string[] FixedRoles = { "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin", "db_backupoperator", "db_datareader", "db_datawriter", "db_denydatareader", "db_denydatawriter" };

		/// <summary>CREATE USER name [FOR LOGIN login]: a user of the current database mapped to a login of the server.</summary>
		private void CreateUser(CreateUserStatement c)
		{
			string login = c.UserLoginOption?.Identifier?.Value ?? c.Name.Value;
			if (!Server.LoginExists(login))
				throw new SqlError(15007, "'" + login + "' is not a valid login or you do not have permission.");
			if (UserExists(c.Name.Value))
				throw new SqlError(15023, "User, group, or role '" + c.Name.Value + "' already exists in the current database.");
			Principals("INSERT INTO __tsql_users (name, login) VALUES (@0, @1)", c.Name.Value, login);
		}

		/// <summary>sp_addrolemember role, member: a user of this database into a fixed database role.</summary>
		private void AddRoleMember(string role, string member)
		{
			// SQL Server's sp_addrolemember also accepts user-defined roles, but this stub accepts
			// only the fixed ones.
			if (!FixedRoles.Contains(role, StringComparer.OrdinalIgnoreCase))
				throw new SqlError(15151, "Cannot alter the role '" + role + "', because it does not exist or you do not have permission.");
			if (!UserExists(member))
				throw new SqlError(15151, "Cannot add the principal '" + member + "', because it does not exist or you do not have permission.");
			Principals("INSERT OR IGNORE INTO __tsql_grants (principal, permission, target) VALUES (@0, 'MEMBER', @1)", member, role);
		}

		/// <summary>GRANT permission ON object TO principal: the object must be a table or procedure, the principal public or a user.</summary>
		private void Grant(GrantStatement g)
		{
			string target = g.SecurityTargetObject?.ObjectName?.MultiPartIdentifier?.Identifiers.Last().Value;
			if (target == null)
				throw Translator.Unsupported(g);
			if (session.Catalog.Find(target) == null && Scalar("SELECT name FROM __tsql_procs WHERE name = " + Translator.Literal(target), null, null) == null)
				throw new SqlError(15151, "Cannot find the object '" + target + "', because it does not exist or you do not have permission.");
			foreach (SecurityPrincipal p in g.Principals)
			{
				string principal = p.PrincipalType == PrincipalType.Public ? "public" : p.Identifier.Value;
				// Unlike SQL Server, a role as grantee fails with 15151 here, because only users
				// are looked up.
				if (p.PrincipalType != PrincipalType.Public && !UserExists(principal))
					throw new SqlError(15151, "Cannot find the user '" + principal + "', because it does not exist or you do not have permission.");
				foreach (Permission permission in g.Permissions)
					Principals("INSERT OR IGNORE INTO __tsql_grants (principal, permission, target) VALUES (@0, @1, @2)", principal, string.Join(" ", permission.Identifiers.Select(i => i.Value.ToUpperInvariant())), target);
			}
		}

		private bool UserExists(string name)
		{
			return Scalar("SELECT name FROM __tsql_users WHERE name = " + Translator.Literal(name), null, null) != null;
		}

		private void Principals(string sql, params string[] values)
		{
			using (SqliteCommand cmd = session.Connection.CreateCommand())
			{
				cmd.CommandText = sql;
				for (int i = 0; i < values.Length; i++)
					cmd.Parameters.AddWithValue("@" + i, values[i]);
				cmd.ExecuteNonQuery();
			}
		}
	}
}

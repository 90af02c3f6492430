using System;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>
	/// An error as SQL Server numbers it; it goes to the client as an ERROR token, so SqlClient throws a
	/// SqlException with this Number. A statement-level error ends only its statement; others end the batch.
	/// </summary>
	public sealed class SqlError : Exception
	{
		public readonly int Number;
		public readonly byte Class;
		public readonly byte State;
		public string Procedure;
		public int Line;

		public SqlError(int number, string message, byte errorClass = 16, byte state = 1)
			: base(message)
		{
			Number = number;
			Class = errorClass;
			State = state;
		}

		/// <summary>Constraint violations and user errors end the statement; the batch goes on, as in SQL Server.</summary>
		public bool EndsStatementOnly
		{
			get
			{
				switch (Number)
				{
					case 515: case 547: case 2601: case 2627: case 8152: case 245: case 241: case 8134:
						return true;
					default:
						return Number >= 50000;
				}
			}
		}
	}
}

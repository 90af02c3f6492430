/*
 * Carries the finished query that the statistics container passes to LogQuery subscribers when a
 * command ends.
 */
using System;
using System.Security.Cryptography;
using Nordenex.Services;
namespace Nordenex.DataLayer
{
	internal sealed class BXSqlStatisticsLogQueryEventArgs : EventArgs
	{
		private BXSqlStatisticsQuery query;
		public BXSqlStatisticsLogQueryEventArgs(BXSqlStatisticsQuery query)
		{
			this.query = query;
		}
		public BXSqlStatisticsQuery Query
		{
			get
			{
				return this.query;
			}
		}
	}
}

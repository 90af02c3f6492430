/*
 * Collects an ordered log of installer messages, each tagged as Info, Warning, Failure, Start or
 * End. Every Add method appends one item to the same collection in call order. Log returns that
 * collection itself rather than a copy, so callers can read or alter it.
 */
using System;
using System.Collections.ObjectModel;

namespace Nordenex.Modules
{
	public class BXModuleInstallerInfo
	{
		#region Fields
		
		private Collection<BXModuleInstallerInfoItem> _log;
		
		#endregion
		
		public BXModuleInstallerInfo()
		{
			this._log = new Collection<BXModuleInstallerInfoItem>();
		}
		
		public void AddInfo(string description)
		{
			this._log.Add(new BXModuleInstallerInfoItem(BXModuleInstallerInfoItemType.Info, description));
		}
		
		public void AddWarning(string description)
		{
			this._log.Add(new BXModuleInstallerInfoItem(BXModuleInstallerInfoItemType.Warning, description));
		}
		
		public void AddFailure(string description)
		{
			this._log.Add(new BXModuleInstallerInfoItem(BXModuleInstallerInfoItemType.Failure, description));
		}
		
		public void AddFailure(Exception e)
		{
			// Logs the exception's ToString text, which carries its type, message and stack trace.
			this.AddFailure(e.ToString());
		}
		
		public void AddStart(string description)
		{
			this._log.Add(new BXModuleInstallerInfoItem(BXModuleInstallerInfoItemType.Start, description));
		}
		
		public void AddEnd(string description)
		{
			this._log.Add(new BXModuleInstallerInfoItem(BXModuleInstallerInfoItemType.End, description));
		}
		
		public Collection<BXModuleInstallerInfoItem> Log
		{
			get { return this._log; }
		}
	}
}

/*
 * Holds only BXLogProvider instances. Add rejects null and any other provider type. The name
 * indexer falls back to one shared BXDebugLogProvider for unknown names, so lookups never return
 * null.
 */
using System;
using System.Web;
using System.Web.Configuration;
using System.Configuration.Provider;

using Nordenex.Services;
using Nordenex.DataLayer;
using Nordenex.Security;

namespace Nordenex.Services
{
	public class BXLogProviderCollection : ProviderCollection
	{
		private static BXLogProvider dummy = new BXDebugLogProvider();

		public new BXLogProvider this[string name]
		{
			get
			{
				BXLogProvider provider = base[name] as BXLogProvider;
				return (provider != null) ? provider : dummy;
			}
		}

		public override void Add(ProviderBase provider)
		{
			if (provider == null)
			{
				throw new ArgumentNullException("provider");
			}
			if (!(provider is BXLogProvider))
			{
				throw new ArgumentException("Invalid provider type", "provider");
			}
			base.Add(provider);
		}
	}
}

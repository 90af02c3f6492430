using System.Web;

namespace Nordenex.Services
{
	/// <summary>
	/// Cache that lives for the user's session; kept in the session state. Without a session nothing is stored.
	/// </summary>
	public sealed class BXMemorySessionCache : BXMemoryContextCache
	{
		private const string StoreKey = "BXMemorySessionCache";

		internal override BXMemoryCacheStore GetStore(bool create)
		{
			HttpContext context = HttpContext.Current;
			if (context == null || context.Session == null)
				return null;
			BXMemoryCacheStore store = context.Session[StoreKey] as BXMemoryCacheStore;
			if (store == null && create)
				context.Session[StoreKey] = store = new BXMemoryCacheStore();
			return store;
		}

		public override string CacheID
		{
			get { return StoreKey; }
		}
	}
}

using System.Web;

namespace Nordenex.Services
{
	/// <summary>
	/// Cache that lives for the current request; kept in HttpContext.Items. Without a request nothing is stored.
	/// </summary>
	public sealed class BXMemoryRequestCache : BXMemoryContextCache
	{
		private const string StoreKey = "BXMemoryRequestCache";

		internal override BXMemoryCacheStore GetStore(bool create)
		{
			HttpContext context = HttpContext.Current;
			if (context == null)
				return null;
			BXMemoryCacheStore store = context.Items[StoreKey] as BXMemoryCacheStore;
			if (store == null && create)
				context.Items[StoreKey] = store = new BXMemoryCacheStore();
			return store;
		}

		public override string CacheID
		{
			get { return StoreKey; }
		}
	}
}

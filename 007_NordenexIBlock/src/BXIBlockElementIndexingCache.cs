using System;
using System.Collections.Generic;
using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Caches information blocks (with their sites) by id for the lifetime of one instance, so
	/// indexing many elements loads each block only once.
	/// </summary>
	internal class BXIBlockElementIndexingCache
	{
		private Dictionary<int, BXIBlock> _iblocks;

		private Dictionary<int, BXIBlock> IBlocksInternal
		{
			get
			{
				if (_iblocks == null)
					_iblocks = new Dictionary<int, BXIBlock>();
				return _iblocks;
			}
		}

		public BXIBlock GetIBlock(int id)
		{
			if (id <= 0)
				throw new ArgumentException("Is not defined!", "id");

			BXIBlock iblock;
			if (IBlocksInternal.TryGetValue(id, out iblock))
				return iblock;

			BXFilter filter = new BXFilter(new BXFilterItem(BXIBlock.Fields.ID, BXSqlFilterOperators.Equal, id));
			BXIBlockCollection iblocks = BXIBlock.GetList(filter, null, new BXSelectAdd(BXIBlock.Fields.Sites), new BXQueryParams(new BXPagingOptions(0, 1)));

			// A null result is cached too, so a missing block is not queried again.
			return IBlocksInternal[id] = iblocks.Count > 0 ? iblocks[0] : null;
		}
	}
}

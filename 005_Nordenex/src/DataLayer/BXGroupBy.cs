/*
 * List of field names, filled in order from the constructor's arguments.
 */
using System.Collections.Generic;

namespace Nordenex.DataLayer {

	public class BXGroupBy : List<string> {
		public BXGroupBy(params string[] items)
			: base() {
			this.AddRange(items);
		}
	}

}

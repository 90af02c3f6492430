using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Decides the columns of an entity select from the fields asked for.
	/// </summary>
	public interface IBXEntitySelectListBuilder
	{
		ICollection<BXSchemeFieldBase> Build(ICollection<BXSchemeFieldBase> fields, BXSchemeBase scheme);
	}
}

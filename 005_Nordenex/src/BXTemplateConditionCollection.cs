/*
 * Typed entity collection of BXTemplateCondition items bound to its Scheme, with one constructor
 * that starts empty and one that hands an existing list to the base collection.
 */
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.UI;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections.Generic;
using Nordenex.Security;

namespace Nordenex
{
	/// <summary>
	/// Represents a structure of the template condition element.
	/// </summary>
	public class BXTemplateConditionCollection : BXEntityCollection<BXTemplateCondition, BXTemplateConditionCollection, BXTemplateCondition.Scheme>
	{
		public BXTemplateConditionCollection()
		{
		}

		public BXTemplateConditionCollection(List<BXTemplateCondition> list)
			: base(list)
		{
		}
	}
}

/*
 * Defines an abstract editor for an element field on a public form, whose subclasses load from an
 * element and settings, render markup, validate input and save.
 */
using System.Collections.Generic;
using Nordenex.DataTypes;

namespace Nordenex.IBlock
{
	public abstract class BXIBlockElementFieldPublicEditor
	{
		public abstract void Load(BXIBlockElement iblockElement, BXParamsBag<object> settings);
		public abstract string Render(string formFieldName, string uniqueID);
		public abstract void Save(string formFieldName, BXIBlockElement iblockElement, BXCustomPropertyCollection properties);
		public abstract bool Validate(string formFieldName, ICollection<string> errors);
	}
}

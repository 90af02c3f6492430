/*
 * Two parameter types that differ only in the BXParamType they hand to BXParam: SingleSelection
 * and SingleSelectionWithText. Their constructors pass title, value, category and possible values
 * to the base, with null when the values are omitted.
 */
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.Components
{
public class BXParamSingleSelection : BXParam
{
	public BXParamSingleSelection(string title, string value, BXCategory category)
		: base(title, BXParamType.SingleSelection, value, category, null)
	{
	}

	public BXParamSingleSelection(string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues)
		: base(title, BXParamType.SingleSelection, value, category, possibleValues)
	{
	}

	/// <summary>
	/// Only the SingleSelection type has an overload that forwards a client-side action.
	/// </summary>
	public BXParamSingleSelection(string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues, Editor.ParamClientSideAction clientSideAction)
		: base(title, BXParamType.SingleSelection, value, category, possibleValues, clientSideAction)
	{
	}
}

public class BXParamSingleSelectionWithText : BXParam
{
	public BXParamSingleSelectionWithText(string title, string value, BXCategory category)
		: base(title, BXParamType.SingleSelectionWithText, value, category, null)
	{
	}

	public BXParamSingleSelectionWithText(string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues)
		: base(title, BXParamType.SingleSelectionWithText, value, category, possibleValues)
	{
	}
}
}

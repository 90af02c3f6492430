/*
 * A yes/no parameter that hands its boolean to the BXParam base as text from bool.ToString, so
 * true is stored as "True"; the second constructor also forwards a client-side action to the base.
 */
using System.Security.Cryptography;

namespace Nordenex.Components
{
	using Nordenex;
	using Nordenex.IO;
	using Nordenex.Services;
	using Nordenex.Services.Text;
	using Nordenex.DataTypes;
	using Nordenex.DataLayer;
	using Nordenex.UI;
	using Nordenex.Configuration;
	using Nordenex.Security;

	public class BXParamYesNo : BXParam
    {
        public BXParamYesNo(string title, bool value, BXCategory category) :
            base(title, BXParamType.YesNo, value.ToString(), category, null)
        {

        }

        public BXParamYesNo(string title, bool value, BXCategory category, Nordenex.Components.Editor.ParamClientSideAction clientSideAction) :
            base(title, BXParamType.YesNo, value.ToString(), category, null, clientSideAction)
        {

        }
	}
}

/*
 * Generates page code that reads a named value from the current HTTP request at run time, or an
 * empty string when the name is empty or absent; RequestExpressionBuilder reuses it unchanged.
 */
using System;
using System.CodeDom;
using System.Web;
using System.Web.Compilation;
using System.Web.UI;

namespace Nordenex.Components
{
	public class BXRequestExpressionBuilder : ExpressionBuilder
	{
		public static string GetRequestValue(string name)
		{
			if (!String.IsNullOrEmpty(name) && HttpContext.Current.Request[name] != null)
				return HttpContext.Current.Request[name];

			return string.Empty;
		}

		public override CodeExpression GetCodeExpression(BoundPropertyEntry entry, object parsedData,
														 ExpressionBuilderContext context)
		{
			// GetType() names the runtime class in the generated call.
			return new CodeCastExpression(typeof(string),
				new CodeMethodInvokeExpression(
					new CodeTypeReferenceExpression(GetType()),
					"GetRequestValue",
					new CodePrimitiveExpression(entry.Expression)));
		}
	}

	public class RequestExpressionBuilder : BXRequestExpressionBuilder { }
}

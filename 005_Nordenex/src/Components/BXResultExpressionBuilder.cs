/*
 * An ASP.NET expression builder: at page compile time it emits a call to GetResult with the
 * markup's expression text, and at run time GetResult reads the BXComponentResults stored in the
 * current request's Items under BXComponent.ResultsKey, giving null when there is no request or no
 * stored results.
 */
using System.CodeDom;
using System.Web;
using System.Web.UI;
using System.Web.Compilation;

namespace Nordenex.Components
{
	/// <summary>
	/// Класс, предназначенный для парсинга выражений вида $RESULT.
	/// </summary>
	public class BXResultExpressionBuilder : ExpressionBuilder
	{
		/// <summary>
		/// With false, the builder works only in compiled pages, because ASP.NET will not call
		/// EvaluateExpression for no-compile pages.
		/// </summary>
		public override bool SupportsEvaluate
		{
			get
			{
				return false;
			}
		}

		public static object GetResult(string expression)
		{
			if (HttpContext.Current != null)
			{
				BXComponentResults results = HttpContext.Current.Items[Nordenex.UI.BXComponent.ResultsKey] as BXComponentResults;
				if (results != null)
				{
					return results.Get(expression);
				}
			}

			return null;
		}

		public override System.CodeDom.CodeExpression GetCodeExpression(BoundPropertyEntry entry, object parsedData, ExpressionBuilderContext context)
		{
			return new CodeMethodInvokeExpression(
				new CodeTypeReferenceExpression(GetType()),
				"GetResult",
				new CodePrimitiveExpression(entry.Expression));
		}
	}
}

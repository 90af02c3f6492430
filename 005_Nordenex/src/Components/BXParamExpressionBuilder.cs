/*
 * An ASP.NET expression builder that resolves markup expressions to component parameters at run
 * time. The generated code calls GetParameter with the expression text, which looks the text up in
 * the parameters stored in the current request's items.
 */
using System.CodeDom;
using System.Web;
using System.Web.Compilation;
using System.Web.UI;

namespace Nordenex.Components
{
    public class BXParamExpressionBuilder : ExpressionBuilder
    {
        public override bool SupportsEvaluate
        {
            get
            {
                return false;
            }
        }

        public static string GetParameter(string expression)
        {
            if (HttpContext.Current != null)
            {
                BXComponentParameters compParams = HttpContext.Current.Items[UI.BXComponent.ParametersKey] as BXComponentParameters;
                if (compParams != null) { return compParams.Get(expression); }
            }
            return null;
        }

        public override CodeExpression GetCodeExpression(BoundPropertyEntry entry, object parsedData, ExpressionBuilderContext context)
        {
            // Emits a static call, so the lookup happens on every request. SupportsEvaluate is
            // false, so no-compile pages cannot use this builder.
            return new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(GetType()), "GetParameter", new CodePrimitiveExpression(entry.Expression));
        }
    }
}

/*
 * Adds error messages to a validation summary by adding validators that always fail as its child
 * controls. The HTML overloads take markup as given, and the Text overloads HTML-encode first,
 * with null treated as empty.
 */
using System.ComponentModel;
using System.Drawing.Design;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Nordenex.UI
{
	[
		DefaultProperty("Title"),
		ToolboxData("<{0}:BXValidationSummary runat=server></{0}:BXValidationSummary>")
	]

	public sealed class BXValidationSummary : ValidationSummary
	{
		public void AddErrorMessage(string errorHtml)
		{
			// Validate is called at once: EvaluateIsValid returns false, so the validator is
			// invalid and its message appears in the summary.
			BXErrorValidator validator = new BXErrorValidator(errorHtml, this.ValidationGroup);
			this.Controls.Add(validator);
			validator.Validate();
		}

		public void AddErrorMessage(string errorHtml, string controlToValidate)
		{
			this.AddErrorMessage(errorHtml, this.ValidationGroup, controlToValidate);
		}

		/// <summary>
		/// Unlike the two-argument overload, this does not call Validate here; the validator fails
		/// only when validation later runs over it.
		/// </summary>
		public void AddErrorMessage(string errorHtml, string validationGroup, string controlToValidate)
		{
			BXDummyValidatorBase validator = new BXDummyValidatorBase(errorHtml, validationGroup, controlToValidate);
			this.Controls.Add(validator);
		}

		public void AddErrorText(string errorText)
		{
			BXErrorValidator validator = new BXErrorValidator(HttpUtility.HtmlEncode(errorText ?? string.Empty), this.ValidationGroup);
			this.Controls.Add(validator);
			validator.Validate();
		}

		public void AddErrorText(string errorText, string controlToValidate)
		{
			// This passes errorText to the three-argument AddErrorText overload, which HTML
			// encodes it.
			this.AddErrorText(errorText, this.ValidationGroup, controlToValidate);
		}

		public void AddErrorText(string errorText, string validationGroup, string controlToValidate)
		{
			BXDummyValidatorBase validator = new BXDummyValidatorBase(HttpUtility.HtmlEncode(errorText ?? string.Empty), validationGroup, controlToValidate);
			this.Controls.Add(validator);
		}
	}

	internal class BXErrorValidator : BaseValidator
	{
		/// <summary>
		/// Always false, so every validation adds its message.
		/// </summary>
		protected override bool EvaluateIsValid()
		{
			return false;
		}

		public BXErrorValidator(string errorMessage, string validationGroup)
		{
			this.ErrorMessage = errorMessage;
			this.ValidationGroup = validationGroup;
		}

		/// <summary>
		/// Returning true skips the base check that ControlToValidate names a real control, since
		/// this validator is created without one.
		/// </summary>
		protected override bool ControlPropertiesValid()
		{
			return true;
		}
	}

	internal class BXDummyValidatorBase : BaseValidator
	{
		protected override bool EvaluateIsValid()
		{
			return false;
		}

		public BXDummyValidatorBase(string errorMessage, string validationGroup, string controlToValidate)
		{
			this.ErrorMessage = errorMessage;
			this.ValidationGroup = validationGroup;
			ControlToValidate = controlToValidate;
		}

		/// <summary>
		/// The getter always returns false and the setter ignores its value. Because it is declared
		/// with new, this applies only through this type.
		/// </summary>
		public new bool IsValid
		{
			get { return false; }
			set { }
		}
	}
}

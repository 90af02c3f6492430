/*
 * A validator that always reports failure with the message it was given; setting IsValid and
 * calling Validate change nothing.
 */
using System.Web.UI;

namespace Nordenex.UI
{
	internal class BXDummyValidator : IValidator
	{
		private string errorMsg;

		public BXDummyValidator(string msg)
		{
			this.errorMsg = msg;
		}

		public string ErrorMessage
		{
			get
			{
				return this.errorMsg;
			}
			set
			{
				this.errorMsg = value;
			}
		}

		public bool IsValid
		{
			get
			{
				return false;
			}
			set
			{
			}
		}

		public void Validate()
		{
		}
	}
}

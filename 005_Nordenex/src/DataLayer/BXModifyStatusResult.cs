namespace Nordenex.DataLayer
{
	/// <summary>
	/// Result of a modifying operation.
	/// </summary>
	public enum BXModifyStatusResult
	{
		Undefined,
		Success,
		Error,

		/// <summary>Same as Error.</summary>
		Fail = Error,
		/// <summary>Same as Error.</summary>
		Failed = Error,
		/// <summary>Same as Error.</summary>
		VerificationError = Error
	}
}

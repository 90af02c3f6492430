using System;

namespace Nordenex.Security
{
	/// <summary>
	/// Rules of the membership provider that a password breaks; several may be set at once.
	/// </summary>
	[Flags]
	public enum BXUserPasswordPolicyError
	{
		None = 0,
		Length = 1,
		NonAlphanumericsCount = 2,
		StrengthRegex = 4
	}
}

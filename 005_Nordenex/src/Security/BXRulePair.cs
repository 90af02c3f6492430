using System;
using Nordenex.Services;

namespace Nordenex.Security 
{
	/// <summary>
	/// Pairs an operation type with allow or deny. Type comparison ignores case.
	/// </summary>
	public struct BXRulePair
	{
		public string type;
		public bool   allow;
		public override bool Equals(object obj)
		{
			if( obj == null || !(obj is BXRulePair) )
			{
				return false;
			}
			BXRulePair op = (BXRulePair)obj;
			return (String.Equals(type, op.type, StringComparison.InvariantCultureIgnoreCase) && (allow == op.allow));
		}
		/// <summary>
		/// The hash is case-sensitive while Equals is not, so "Read" and "read" are equal but may
		/// hash differently. It also throws when type is null.
		/// </summary>
		public override int GetHashCode()
		{
			return type.GetHashCode() ^ allow.GetHashCode();
		}
		public BXRulePair(string operation, bool isAllow)
    {
		this.type = operation;

		this.allow = isAllow;
    }
	}
}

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
		/// The hash ignores the case of type, as Equals does, so "Read" and "read" hash alike.
		/// A null type is allowed.
		/// </summary>
		public override int GetHashCode()
		{
			return (type == null ? 0 : StringComparer.InvariantCultureIgnoreCase.GetHashCode(type)) ^ allow.GetHashCode();
		}
		public BXRulePair(string operation, bool isAllow)
    {
		this.type = operation;

		this.allow = isAllow;
    }
	}
}

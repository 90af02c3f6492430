using System;
using System.Runtime.Serialization;

namespace Nordenex.Security
{
	/// <summary>
	/// Exception for Nordenex Security 
	/// </summary>
	[Serializable]
	public class BXSecurityException : Exception
	{
		/// <summary>
		/// exception constructor
		/// </summary>
		public BXSecurityException()
		{
		}

		/// <summary>
		/// exception constructor
		/// </summary>
		/// <param name="message"></param>
		public BXSecurityException( string message )
			: base( message )
		{
		}

		/// <summary>
		/// exception constructor
		/// </summary>
		/// <param name="message"></param>
		/// <param name="innerException"></param>
		public BXSecurityException( string message, Exception innerException )
			: base( message, innerException )
		{
		}

		/// <summary>
		/// exception constructor
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected BXSecurityException( SerializationInfo info, StreamingContext context )
			: base( info, context )
		{
		}
	}
}

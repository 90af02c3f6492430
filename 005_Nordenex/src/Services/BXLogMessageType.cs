namespace Nordenex.Services
{
	/// <summary>
	/// Kind of a log message; stored as a byte in b_Log.type.
	/// </summary>
	public enum BXLogMessageType : byte
	{
		Info,
		Warning,
		Error,
		Debug,
		ERROR = Error
	}
}

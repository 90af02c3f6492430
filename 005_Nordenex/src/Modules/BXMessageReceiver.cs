namespace Nordenex.Modules
{
	/// <summary>
	/// A method that receives a command, e.g. a static listener or a per-request hit receiver.
	/// </summary>
	public delegate void BXMessageReceiver(BXCommand command);
}

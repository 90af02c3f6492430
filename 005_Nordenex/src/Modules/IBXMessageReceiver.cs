namespace Nordenex.Modules
{
	/// <summary>
	/// A listener that receives the commands sent through <see cref="BXMediator"/>.
	/// </summary>
	public interface IBXMessageReceiver
	{
		void ReceiveMessage(BXCommand command);
	}
}

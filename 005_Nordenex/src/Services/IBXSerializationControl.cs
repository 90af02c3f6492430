namespace Nordenex.Services
{
	/// <summary>
	/// An object that <see cref="BXASerializer"/> tells about the stages of its serialization.
	/// </summary>
	public interface IBXSerializationControl
	{
		void ProcessSerializationState(SerializationControlState state);
	}
}

namespace Nordenex.Services
{
	/// <summary>
	/// Stage of serialization reported to an <see cref="IBXSerializationControl"/>.
	/// </summary>
	public enum SerializationControlState
	{
		BeforeSerialization,
		Serialized,
		Deserialized
	}
}

using System.Runtime.Serialization;

namespace Nordenex.Services
{
	/// <summary>
	/// An object that <see cref="BXASerializer"/> stores as name/value pairs; it is rebuilt through a
	/// (SerializationInfo, StreamingContext) constructor.
	/// </summary>
	public interface IBXSerializable
	{
		void GetObjectData(SerializationInfo info, StreamingContext context);
	}
}

namespace Nordenex.Services.Text
{
	/// <summary>
	/// Encodes an entity's text values for output, and decodes them back.
	/// </summary>
	public interface IBXTextEncoder
	{
		string Encode(string s);
		string Encode(string s, BXTextType type);
		string Decode(string s);
	}
}

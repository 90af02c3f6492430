namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Describes how a tag's inner content is handled.
	/// </summary>
	public enum BXBBCodeContentMode
	{
		Single,
		PassthroughBlock,
		PassthroughInline,
		Special
	}
}

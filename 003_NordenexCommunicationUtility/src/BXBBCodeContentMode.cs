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
		Special,
		/// <summary>
		/// The tag is written on its own and is not processed further (no closing tag).
		/// </summary>
		DontProcess = Single,
		/// <summary>
		/// The inner content, up to the closing tag, goes raw to the processor's Close, which
		/// processes it as child tags itself.
		/// </summary>
		ProcessAsChildTags = Special
	}
}

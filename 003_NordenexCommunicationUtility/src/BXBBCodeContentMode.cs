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
		/// The inner content is processed as child tags, as the default processor does.
		/// </summary>
		ProcessAsChildTags = PassthroughBlock
	}
}

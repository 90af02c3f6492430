namespace Nordenex.Services
{
	/// <summary>
	/// Body format of a mail template.
	/// </summary>
	public enum BXMailerTemplateBodyType
	{
		Text,
		Html
	}
}

namespace Nordenex.Security
{
	/// <summary>
	/// Action of an authorization rule; the lower-cased name is the rule's element name.
	/// </summary>
	public enum BXAuthorizationConfigAction
	{
		Allow,
		Deny
	}
}

namespace Nordenex.Services
{
	/// <summary>
	/// Level of the memory cache: lives as long as the application, the session or the request.
	/// </summary>
	public enum ContextExpiration
	{
		Application,
		SessionContext,
		RequestContext
	}
}

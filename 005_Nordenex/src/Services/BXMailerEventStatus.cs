namespace Nordenex.Services
{
	/// <summary>
	/// State of a queued mail event (b_MailerEvents.status).
	/// </summary>
	public enum BXMailerEventStatus
	{
		NotProcessed,
		SendOk,
		SendError,
		SendPartial,
		NoTemplate,
		AllSent = SendOk,
		NoneSent = SendError,
		SomeSent = SendPartial
	}
}

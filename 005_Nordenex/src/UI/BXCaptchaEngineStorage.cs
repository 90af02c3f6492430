namespace Nordenex.UI
{
	/// <summary>
	/// Where a captcha is kept until it is checked.
	/// </summary>
	public enum BXCaptchaEngineStorage
	{
		Cache,
		Session
	}
}

namespace Nordenex.UI
{
	/// <summary>
	/// A control that knows whether it started the current asynchronous postback.
	/// </summary>
	public interface IAjaxPostbackState
	{
		bool IsAsyncStarter { get; }

		bool RequiresScriptDataBinding { get; set; }
	}
}

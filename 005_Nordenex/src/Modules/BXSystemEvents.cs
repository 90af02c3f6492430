namespace Nordenex.Modules
{
	/// <summary>
	/// Represents the system events
	/// </summary>
	static class BXSystemEvents
	{
		/// <summary>
		/// Action of the application start event, as listeners receive it.
		/// </summary>
		internal const string ApplicationStart = "Nordenex.Modules.BXSystemEvents.ApplicationStart";
		/// <summary>
		/// Action of the application end event, as listeners receive it.
		/// </summary>
		internal const string ApplicationEnd = "Nordenex.Modules.BXSystemEvents.ApplicationEnd";

		// Methods
		#region Methods

		internal static BXCommand SendListenersLoaded()
		{
			// Event names are matched against listener keys by prefix. Renaming an event detaches
			// the listeners registered under the old name.
			return new BXCommand("ListenersLoaded").Send(typeof(BXSystemEvents));
		}
		internal static BXCommand SendRegisterMailEventTypes()
		{
			return new BXCommand("RegisterMailEventTypes").Send(typeof(BXSystemEvents));
		}
		/// <summary>
		/// Sends the application start event.
		/// </summary>
		/// <returns></returns>
		internal static BXCommand SendApplicationStart()
		{
			return new BXCommand("ApplicationStart").Send(typeof(BXSystemEvents));
		}

		/// <summary>
		/// Sends the application end event.
		/// </summary>
		/// <returns></returns>
		internal static BXCommand SendApplicationEnd()
		{
			return new BXCommand("ApplicationEnd").Send(typeof(BXSystemEvents));
		}
		#endregion
	}
}

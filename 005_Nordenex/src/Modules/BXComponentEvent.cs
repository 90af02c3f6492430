using System.Collections.Generic;

namespace Nordenex.Modules
{
	/// <summary>
	/// A message that components placed on pages answer (e.g. "Nordenex.Main.GeneratePublicMenu"),
	/// with the list of those components.
	/// </summary>
	public class BXComponentEvent
	{
		private string message;
		private List<BXComponentEventListener> listeners = new List<BXComponentEventListener>();

		internal BXComponentEvent(string message)
		{
			this.message = message;
		}

		/// <summary>
		/// The command action the listeners answer.
		/// </summary>
		public string Message
		{
			get { return message; }
		}

		/// <summary>
		/// The components that answer; after a change, <see cref="Update"/> stores it.
		/// </summary>
		public List<BXComponentEventListener> Listeners
		{
			get { return listeners; }
		}

		/// <summary>
		/// Stores the listeners.
		/// </summary>
		public void Update()
		{
			BXComponentEventManager.Save();
		}
	}
}

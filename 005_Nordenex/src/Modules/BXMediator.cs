/*
 * Sends a command to its registered event handlers (narrowed by the command's listener filter when
 * one is set), then to the mail-event, component-event and hit-event receivers, and finally traces
 * it.
 */
using System.Collections.Generic;

namespace Nordenex.Modules
{
	public static class BXMediator
	{
		internal static bool SendMessage(BXCommand command)
		{
			if ( command == null )
				return false;

			BXEventCollection events;
			if ( command.FilterListeners != null )
				events = BXEventManager.FindEventHandlers(command.Action, command.FilterListeners);
			else
				events = BXEventManager.FindEventHandlers(command.Action);

			if ( events != null )
				foreach (BXEvent e in events)
					e.Handler.ReceiveMessage(command);

            BXMailEventTypeManager.ProcessCommand(command);

			BXComponentEventManager.ProcessCommand(command);

			List<IBXMessageReceiver> hitReceivers = new List<IBXMessageReceiver>();
			hitReceivers.AddRange(BXHitEvent.ProvideReceivers(command.Action));
			foreach ( IBXMessageReceiver receiver in hitReceivers )
				receiver.ReceiveMessage(command);

			BXCommandTracer.Trace(command, events);

			// True whenever the handler lookup returned a collection, even an empty one.
			return events != null;
		}
	}
}

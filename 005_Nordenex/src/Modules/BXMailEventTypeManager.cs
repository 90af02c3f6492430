using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Nordenex.Modules
{
	/// <summary>
	/// The registered mail event types. A command whose action is one of a type's events queues a
	/// mail of that type (<see cref="BXMailEventType"/>). Types are registered on the
	/// RegisterMailEventTypes broadcast at application start.
	/// </summary>
	public static class BXMailEventTypeManager
	{
		private static readonly object sync = new object();
		private static List<BXMailEventType> eventTypes = new List<BXMailEventType>();
		/// <summary>
		/// The registered types by the command actions (events) they answer.
		/// </summary>
		private static Dictionary<string, List<BXMailEventType>> typesByEvent = new Dictionary<string, List<BXMailEventType>>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// The registered types.
		/// </summary>
		public static ReadOnlyCollection<BXMailEventType> EventTypes
		{
			get
			{
				lock (sync)
					return new ReadOnlyCollection<BXMailEventType>(eventTypes.ToArray());
			}
		}

		/// <summary>
		/// Registers the type, in place of a type registered before with the same id. Events added
		/// to it later are followed.
		/// </summary>
		public static void Register(BXMailEventType eventType)
		{
			if (eventType == null)
				throw new ArgumentNullException("eventType");

			lock (sync)
			{
				BXMailEventType old = eventTypes.Find(delegate(BXMailEventType item) { return string.Equals(item.Id, eventType.Id, StringComparison.OrdinalIgnoreCase); });
				if (old != null)
				{
					eventTypes.Remove(old);
					foreach (string eventName in old.Events)
						RemoveFromHash(eventName, old);
				}

				eventTypes.Add(eventType);
				foreach (string eventName in eventType.Events)
					AddToHash(eventName, eventType);
			}
		}

		/// <summary>
		/// The types that answer the command action.
		/// </summary>
		public static ReadOnlyCollection<BXMailEventType> FindEventTypesByCommand(string action)
		{
			lock (sync)
			{
				List<BXMailEventType> list;
				if (action == null || !typesByEvent.TryGetValue(action, out list))
					return new ReadOnlyCollection<BXMailEventType>(new BXMailEventType[0]);
				return new ReadOnlyCollection<BXMailEventType>(list.ToArray());
			}
		}

		/// <summary>
		/// Queues the mails of the types that answer the command.
		/// </summary>
		internal static void ProcessCommand(BXCommand command)
		{
			foreach (BXMailEventType eventType in FindEventTypesByCommand(command.Action))
				eventType.ProcessCommand(command);
		}

		/// <summary>
		/// Binds a registered type to an event; called when an event is added to its list.
		/// </summary>
		internal static void AddToHash(string eventName, BXMailEventType eventType)
		{
			if (string.IsNullOrEmpty(eventName))
				return;

			lock (sync)
			{
				if (!eventTypes.Contains(eventType))
					return;

				List<BXMailEventType> list;
				if (!typesByEvent.TryGetValue(eventName, out list))
					typesByEvent.Add(eventName, list = new List<BXMailEventType>());
				if (!list.Contains(eventType))
					list.Add(eventType);
			}
		}

		/// <summary>
		/// Unbinds a type from an event; called when an event is removed from its list.
		/// </summary>
		internal static void RemoveFromHash(string eventName, BXMailEventType eventType)
		{
			if (string.IsNullOrEmpty(eventName))
				return;

			lock (sync)
			{
				List<BXMailEventType> list;
				if (!typesByEvent.TryGetValue(eventName, out list))
					return;
				list.Remove(eventType);
				if (list.Count == 0)
					typesByEvent.Remove(eventName);
			}
		}
	}
}

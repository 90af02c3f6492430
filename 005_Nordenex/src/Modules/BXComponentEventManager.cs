using System;
using System.Collections;
using System.Collections.Generic;
using Nordenex.Configuration;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.UI;

namespace Nordenex.Modules
{
	/// <summary>
	/// The component events and their listeners: components that a page holds and that answer a
	/// command when it is sent (see <see cref="BXComponentEvent"/>). The lists are stored in the
	/// main module's option "ComponentEvents" (serialized by <see cref="BXSerializer"/>).
	/// </summary>
	public static class BXComponentEventManager
	{
		private const string OptionName = "ComponentEvents";
		private const string SiteIdKey = "SiteId";
		private const string PathKey = "Path";
		private const string ComponentNameKey = "ComponentName";
		private const string ParametersKey = "Parameters";

		private static readonly object sync = new object();
		private static Dictionary<string, BXComponentEvent> events;

		/// <summary>
		/// The event of the message; one without listeners is made when there is none yet.
		/// </summary>
		public static BXComponentEvent GetByMessage(string message)
		{
			if (string.IsNullOrEmpty(message))
				throw new ArgumentNullException("message");

			lock (sync)
			{
				EnsureLoaded();
				BXComponentEvent componentEvent;
				if (!events.TryGetValue(message, out componentEvent))
					events.Add(message, componentEvent = new BXComponentEvent(message));
				return componentEvent;
			}
		}

		/// <summary>
		/// All events.
		/// </summary>
		public static IEnumerable<BXComponentEvent> GetList()
		{
			lock (sync)
			{
				EnsureLoaded();
				return new List<BXComponentEvent>(events.Values);
			}
		}

		/// <summary>
		/// Lets each listening component answer the command: it is made, given its parameters and
		/// site, and handed the command with the path of its page.
		/// </summary>
		internal static void ProcessCommand(BXCommand command)
		{
			BXComponentEventListener[] listeners;
			lock (sync)
			{
				EnsureLoaded();
				BXComponentEvent componentEvent;
				if (command.Action == null || !events.TryGetValue(command.Action, out componentEvent) || componentEvent.Listeners.Count == 0)
					return;
				listeners = componentEvent.Listeners.ToArray();
			}

			foreach (BXComponentEventListener listener in listeners)
			{
				BXComponent component = listener.GetComponentInstance();
				if (component == null)
					continue;

				foreach (KeyValuePair<string, string> parameter in listener.Parameters)
					component.Parameters[parameter.Key] = parameter.Value;
				component.SetDesignSite(listener.SiteId);
				component.ProcessMessage(command, false, listener.Path);
			}
		}

		/// <summary>
		/// Stores the listeners of all events.
		/// </summary>
		internal static void Save()
		{
			string value;
			lock (sync)
			{
				EnsureLoaded();
				BXParamsBag<object> data = new BXParamsBag<object>();
				foreach (BXComponentEvent componentEvent in events.Values)
				{
					if (componentEvent.Listeners.Count == 0)
						continue;

					List<object> listeners = new List<object>();
					foreach (BXComponentEventListener listener in componentEvent.Listeners)
					{
						BXParamsBag<object> item = new BXParamsBag<object>();
						item.Add(SiteIdKey, listener.SiteId);
						item.Add(PathKey, listener.Path);
						item.Add(ComponentNameKey, listener.ComponentName);
						item.Add(ParametersKey, new BXParamsBag<string>(listener.Parameters));
						listeners.Add(item);
					}
					data.Add(componentEvent.Message, listeners);
				}
				value = BXSerializer.Serialize(data);
			}
			BXOptionManager.SetOptionString("main", OptionName, value);
		}

		private static void EnsureLoaded()
		{
			if (events != null)
				return;

			events = new Dictionary<string, BXComponentEvent>(StringComparer.OrdinalIgnoreCase);
			BXParamsBag<object> data = BXSerializer.Deserialize(BXOptionManager.GetOptionString("main", OptionName, null)) as BXParamsBag<object>;
			if (data == null)
				return;

			foreach (KeyValuePair<string, object> pair in data)
			{
				BXComponentEvent componentEvent = new BXComponentEvent(pair.Key);
				IEnumerable listeners = pair.Value as IEnumerable;
				if (listeners != null)
				{
					foreach (object obj in listeners)
					{
						BXParamsBag<object> item = obj as BXParamsBag<object>;
						if (item == null)
							continue;

						BXComponentEventListener listener = new BXComponentEventListener(item.Get<string>(SiteIdKey), item.Get<string>(PathKey), item.Get<string>(ComponentNameKey));
						BXParamsBag<string> parameters = item.Get<BXParamsBag<string>>(ParametersKey);
						if (parameters != null)
							foreach (KeyValuePair<string, string> parameter in parameters)
								listener.Parameters[parameter.Key] = parameter.Value;
						componentEvent.Listeners.Add(listener);
					}
				}
				events[pair.Key] = componentEvent;
			}
		}
	}
}

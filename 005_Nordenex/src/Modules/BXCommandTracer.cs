/*
 * Writes a debug log entry describing a command dispatch, but only when tracing is switched on
 * through Enabled. Trace builds the text in order: the command's action, namespace, source,
 * parameters and filter listeners, then the runtime types of its subscribed handlers, then the
 * mail event types found for its action. It sends the message to the named LogProvider, or to
 * every provider when that name is empty.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;

namespace Nordenex.Modules
{
internal static class BXCommandTracer
{
	private static bool _Enabled = false;
	private static string _LogProvider = "";

	private static string CommandDescription(BXCommand command)
	{
		StringBuilder description = new StringBuilder();
		description.AppendFormat("{0}:\r\n", command.Action);
		description.AppendFormat("Action Namespace - {0}\r\n", command.ActionNamespace);
		if (command.Source == null)
			description.Append("No Source\r\n");
		else
			description.AppendFormat("Source - {0}\r\n", command.Source);
		// The parameters and filter-listeners sections are emitted only when non-empty, so the
		// text has no empty headings.
		if (command.Parameters.Count > 0)
		{
			description.Append("Parameters\r\n");
			foreach (string key in command.Parameters.Keys)
				description.AppendFormat("\t{0} = {1}\r\n", key, command.Parameters[key]);
		}
		if (command.FilterListeners != null && command.FilterListeners.Length > 0)
		{
			description.Append("Filter Listeners\r\n");
			foreach (string key in command.FilterListeners)
				description.AppendFormat("\t{0}\r\n", key);
		}
		return description.ToString();
	}

	private static string HandlerDescription(BXEvent handler)
	{
		// Reports the handler object's runtime type name, not the event's name.
		return String.Concat("\t", handler.Handler.GetType().FullName);
	}

	private static string MailEventTypeDescription(BXMailEventType eventType)
	{
		return String.Concat("\t", eventType.NameLid);
	}

	public static bool Enabled
	{
		get { return _Enabled; }
		set { _Enabled = value; }
	}

	/// <summary>
	/// Имя подсистемы логгирования, в которую передаются данные о команде.
	/// </summary>
	public static string LogProvider
	{
		get { return _LogProvider; }
		// Null is stored as an empty string, so Trace needs only one empty check to choose between
		// LogAll and a named provider.
		set
		{
			if (value == null)
				value = String.Empty;

			_LogProvider = value;
		}
	}

	/// <summary>
	/// Трассирует выполнение обработчиков команды.
	/// </summary>
	/// <param name="command">Выполняемая команда.</param>
	/// <param name="handlers">Обработчики команды.</param>
	public static void Trace(BXCommand command, BXEventCollection handlers)
	{
		// When tracing is disabled, or command or handlers is null, this returns before any text
		// is built or mail types are looked up.
		if (!Enabled)
			return;

		if (command == null)
			return;

		if (handlers == null)
			return;

		Services.BXLogMessage logMessage = new Services.BXLogMessage();
		logMessage.Code = 0;
		logMessage.MessageType = Services.BXLogMessageType.Debug;
		logMessage.Source = "Nordenex.Modules.BXCommandTracer";
		logMessage.Title = Services.BXLoc.GetModuleMessage("main", "CommandTracer.LogMessageTitle");
		StringBuilder description = new StringBuilder();
		description.Append(CommandDescription(command));
		if (handlers.Count > 0)
		{
			description.AppendLine(Services.BXLoc.GetModuleMessage("main", "CommandTracer.Subscribers"));
			foreach (BXEvent handler in handlers)
				description.AppendFormat("{0}\r\n", HandlerDescription(handler));
		}
		// Mail event types are looked up by the command's action string even when no handlers are
		// subscribed.
		ReadOnlyCollection<BXMailEventType> eventTypes = BXMailEventTypeManager.FindEventTypesByCommand(command.Action);
		if (eventTypes.Count > 0)
		{
			description.AppendLine(Services.BXLoc.GetModuleMessage("main", "CommandTracer.MailEvents"));
			foreach (BXMailEventType eventType in eventTypes)
				description.AppendFormat("{0}\r\n", MailEventTypeDescription(eventType));
		}
		logMessage.Message = description.ToString();
		if (String.IsNullOrEmpty(LogProvider))
			Services.BXLogService.LogAll(logMessage);
		else
			Services.BXLogService.Providers[LogProvider].LogMessage(logMessage);
	}
}
}

using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Diagnostics;
using System.Security.Permissions;
using System.Web;
using System.Web.Configuration;

namespace Nordenex.Services
{
	/// <summary>
	/// Provider to store log messages.
	/// </summary>
	public abstract class BXLogProvider : ProviderBase
	{
		/// <summary>
		/// Buffered, hidden and messagesToFlush are read from provider config once, in Initialize.
		/// </summary>
		private bool _Buffered;
		private int _MessagesToFlush;
		private bool _Hidden;

		#region ProviderBase members

		/// <summary>
		/// Initializes properties of the provider using values from config.
		/// </summary>
		/// <param name="name">Name of the provider.</param>
		/// <param name="config">Configuration settings for the provider.</param>
		public override void Initialize(string name, NameValueCollection config)
		{
			if (config == null)
				throw new ArgumentNullException("config");

			// The base call consumes the standard name and description entries. The keys handled
			// below are removed afterwards, so derived providers can reject whatever remains as
			// unknown.
			base.Initialize(name, config);

			// Set buffered state
			if (string.IsNullOrEmpty(config["buffered"]))
			{
				this._Buffered = false;
			}
			else
			{
				// Only a case-insensitive "true", surrounding spaces allowed, enables buffering.
				// Any other text, such as "yes" or "1", disables it.
				this._Buffered = (string.Compare(config["buffered"].Trim(), "true", true) == 0);
			}
			config.Remove("buffered");

			if (string.IsNullOrEmpty(config["hidden"]))
			{
				this._Hidden = false;
			}
			else
			{
				this._Hidden = (string.Compare(config["hidden"].Trim(), "true", true) == 0);
			}
			config.Remove("hidden");

			// Set flush number
			if (string.IsNullOrEmpty(config["messagesToFlush"]))
			{
				// 5 is the default when messagesToFlush is absent or empty. Zero is accepted as
				// valid.
				this._MessagesToFlush = 5;
			}
			else
			{
				int number;
				// Non-numeric values and values outside the Int32 range fail here, and a negative
				// number fails in the next check. Both errors stop provider initialization.
				if (!int.TryParse(config["messagesToFlush"], out number))
					throw new ProviderException("Illegal value of 'messagesToFlush'. Must be nonnegative int");

				if (number < 0)
					throw new ProviderException("Illegal value of 'messagesToFlush'. Must be nonnegative int.");

				this._MessagesToFlush = number;
			}
			// The key is removed even when the default was used, so that only unrecognized keys
			// remain in config.
			config.Remove("messagesToFlush");
		}

		#endregion

		/// <summary>
		/// Stores specified log message.
		/// </summary>
		/// <param name="message">Log message <see cref="BXLogMessage"/>.</param>
		public abstract void LogMessage(BXLogMessage message);

		/// <summary>
		/// Flushes buffered messages to the target stream.
		/// </summary>
		public abstract void Flush();

		/// <summary>
		/// Returns buffered state of the provider.
		/// </summary>
		public bool IsBuffered
		{
			[DebuggerStepThrough]
			get { return this._Buffered; }
		}

		/// <summary>
		/// Returns number of messages to flush for buffered logs.
		/// </summary>
		public int MessagesToFlush
		{
			[DebuggerStepThrough]
			get { return this._MessagesToFlush; }
		}

		/// <summary>
		/// Returns flag of hidden mode
		/// </summary>
		public bool IsHidden
		{
			[DebuggerStepThrough]
			get { return this._Hidden; }
		}

		/// <summary>
		/// Stores specified message.
		/// </summary>
		/// <param name="code">Code of the message.</param>
		/// <param name="title">Title of the message.</param>
		/// <param name="message">Message itself.</param>
		/// <param name="messageType"><see cref="BXLogMessageType"/>.</param>
		public void Log(int code, string title, string message, BXLogMessageType messageType)
		{
			LogMessage(new BXLogMessage(code, title, message, messageType));
		}

		/// <summary>
		/// Stores specified message.
		/// </summary>
		/// <param name="title">Title of the message.</param>
		/// <param name="message">Message itself.</param>
		/// <param name="messageType"><see cref="BXLogMessageType"/>.</param>
		public void Log(string title, string message, BXLogMessageType messageType)
		{
			LogMessage(new BXLogMessage(title, message, messageType));
		}

		/// <summary>
		/// Stores specified message.
		/// </summary>
		/// <param name="title">Title of the message.</param>
		/// <param name="message">Message itself.</param>
		/// <param name="messageType"><see cref="BXLogMessageType"/>.</param>
		/// <param name="source">Source of the message (e.g. module).</param>
		public void Log(string title, string message, BXLogMessageType messageType, string source)
		{
			LogMessage(new BXLogMessage(title, message, messageType, source));
		}

		/// <summary>
		/// Stores specified message.
		/// </summary>
		/// <param name="code">Code of the message.</param>
		/// <param name="title">Title of the message.</param>
		/// <param name="message">Message itself.</param>
		/// <param name="messageType"><see cref="BXLogMessageType"/>.</param>
		/// <param name="source">Source of the message (e.g. module).</param>
		public void Log(int code, string title, string message, BXLogMessageType messageType, string source)
		{
			LogMessage(new BXLogMessage(code, title, message, messageType, source));
		}

		/// <summary>
		/// Stores specified exception with code, type and source.
		/// </summary>
		/// <param name="ex">Exception to log.</param>
		/// <param name="code">Code of the message.</param>
		/// <param name="messageType"><see cref="BXLogMessageType"/>.</param>
		/// <param name="source">Source of the message (e.g. module).</param>
		public void Log(Exception ex, int code, BXLogMessageType messageType, string source)
		{
			LogMessage(new BXLogMessage(ex, code, messageType, source));
		}
	}

	/// <summary>
	/// Implemetation of <see cref="BXLogProvider"/> provider for debug mode.
	/// </summary>
	public class BXDebugLogProvider : BXLogProvider
	{
		public override void Initialize(string name, NameValueCollection config)
		{
			if (config == null)
				throw new ArgumentNullException("config");

			// A default name is needed because ProviderBase.Initialize rejects a null or empty
			// name.
			if (string.IsNullOrEmpty(name))
				name = "BXDebugLogProvider";

			// A default description is used when the entry is missing or empty. The empty key is
			// removed first so that Add does not produce a second value under the same key.
			if (string.IsNullOrEmpty(config["description"]))
			{
				config.Remove("description");
				config.Add("description", "BX.NET Debug Log Provider");
			}

			// The base call strips buffered, hidden and messagesToFlush from config before the
			// leftover check below.
			base.Initialize(name, config);

			// Reject unrecognized attributes
			if (config.Count > 0)
			{
				// Only the first leftover key is reported, even if more than one is present.
				string extraAttribute = config.GetKey(0);
				throw new ProviderException(string.Format("Unrecognized attribute '{0}' for BXDebugLogProvider", extraAttribute));
			}
		}

		public override void LogMessage(BXLogMessage message)
		{
			// The text is built with NewLine placed between source and message. The string is then
			// discarded, so this provider stores nothing and Flush has nothing to write.
			string str = string.Format("[{0}] @ {1}{3}{2}",
				HttpUtility.HtmlEncode(message.Title ?? string.Empty),
				HttpUtility.HtmlEncode(message.Source ?? string.Empty),
				HttpUtility.HtmlEncode(message.Message ?? string.Empty),
				Environment.NewLine);
		}

		public override void Flush()
		{
		}
	}
}

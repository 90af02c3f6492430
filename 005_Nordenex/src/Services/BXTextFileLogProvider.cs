/*
 * Appends log messages to a text file mapped from the fileName setting. Each message is formatted
 * with a composite format string, and an optional header line is written when the file is first
 * created. An unbuffered message opens, writes and closes the file itself. Buffered messages are
 * queued under _Lock and written through one shared writer in Flush, which runs when the queue
 * reaches MessagesToFlush, when called directly, or from the finalizer.
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Collections.Generic;
using System.IO;
using Nordenex.IO;
using Nordenex.Configuration;

namespace Nordenex.Services
{
	public class BXTextFileLogProvider : BXLogProvider
	{
		#region Nested type: BXTextFileLogMessageData

		private struct BXTextFileLogMessageData
		{
			public BXLogMessage message;
			public DateTime occured;
		}

		#endregion

		#region Member Variables

		private Queue<BXTextFileLogMessageData> _Messages;

		private string _FileName;
		private string _MessageFormat;
		private string _Header;

		#endregion

		#region Internal & Overrides

		/// <summary>
		/// With a null writer, the method opens the file itself, writes the header if the file is
		/// new, and flushes and closes it after the single message. If opening throws, the message
		/// is silently dropped. A writer passed in by Flush is left open for the caller to close.
		/// </summary>
		private void WriteMessage(BXLogMessage message, DateTime occured, StreamWriter writer)
		{
			bool singleFlush = false;
			if (writer == null)
			{
				bool fileExists = File.Exists(_FileName);
				try
				{
					writer = new StreamWriter(_FileName, true, BXConfigurationUtility.DefaultEncoding);
					writer.AutoFlush = false;
					if (!fileExists)
						writer.WriteLine(_Header);
					singleFlush = true;
				}
				catch
				{
					return;
				}
			}
			// The format arguments are {0} time, {1} message type, {2} source, {3} code, {4} title
			// and {5} message text. The default format lists source before type.
			writer.WriteLine(_MessageFormat, occured, message.MessageType, message.Source, message.Code,
			                 message.Title, message.Message);
			if (singleFlush)
			{
				writer.Flush();
				writer.Dispose();
			}
		}

		~BXTextFileLogProvider()
		{
			Flush();
		}

		#endregion

		public override void Initialize(string name, NameValueCollection config)
		{
			if (config == null)
				throw new ArgumentNullException("config");

			if (String.IsNullOrEmpty(name))
				name = "BXTextFileLogProvider";

			if (String.IsNullOrEmpty(config["description"]))
			{
				config.Remove("description");
				config.Add("description", "BX.NET Text File Log Provider");
			}
			
			base.Initialize(name, config);

			if (String.IsNullOrEmpty(config["fileName"]))
				throw new ProviderException("Empty or missing 'fileName'");

			_FileName = BXPath.MapPath(config["fileName"]);
			// Each recognised key is removed after use, so the config.Count check below sees only
			// unknown attributes.
			config.Remove("fileName");

			if (String.IsNullOrEmpty(config["messageFormat"]))
				_MessageFormat = "Occured: {0}\nSource: {2}\nMessage Type: {1}\nCode: {3}\nTitle: {4}\nMessage: {5}\n";
			else
				_MessageFormat = config["messageFormat"];

			config.Remove("messageFormat");

			if (String.IsNullOrEmpty(config["header"]))
				_Header = "";
			else
				_Header = config["header"];

			config.Remove("header");

			if (config.Count > 0)
				throw new ProviderException(String.Format("Unrecognized attribute '{0}' for BXTextFileLogProvider",
				                                          config.GetKey(0)));

			if (IsBuffered)
			{
				_Messages = new Queue<BXTextFileLogMessageData>();
			}
		}

		public override void LogMessage(BXLogMessage message)
		{
			if (IsBuffered)
			{
				BXTextFileLogMessageData msgData;
				lock (_Lock)
				{
					msgData.message = new BXLogMessage(message);
					msgData.occured = DateTime.Now;
					_Messages.Enqueue(msgData);

					if (MessagesToFlush > 0 && _Messages.Count >= MessagesToFlush)
						Flush();
				}
			}
			else
			{
				lock (_Lock)
					WriteMessage(message, DateTime.Now, null);
			}
		}

		public override void Flush()
		{
			if (IsBuffered)
			{
				bool fileExists;
				StreamWriter output;
				BXTextFileLogMessageData msgData;
				lock (_Lock)
				{
					// An empty queue returns before the file is touched, so no header-only file is
					// created.
					if (_Messages.Count == 0)
						return;

					fileExists = File.Exists(_FileName);
					// Any failure while opening or writing is swallowed, and messages already
					// dequeued are not put back.
					try
					{
						output = new StreamWriter(_FileName, true, BXConfigurationUtility.DefaultEncoding);
						output.AutoFlush = false;
						if (!fileExists)
							output.WriteLine(_Header);

						while (_Messages.Count > 0)
						{
							msgData = _Messages.Dequeue();
							WriteMessage(msgData.message, msgData.occured, output);
						}
						output.Flush();
						output.Dispose();
					}
					catch
					{
					}
				}
			}
		}

		#region Private Fields

		private object _Lock = new object();

		#endregion
	}
}

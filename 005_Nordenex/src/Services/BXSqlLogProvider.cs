/*
 * Writes log messages to the b_Log table. Unbuffered, each message gets its own INSERT. Buffered,
 * messages go into a queue that Flush drains when it reaches MessagesToFlush entries, when called
 * directly, or from the finalizer. One lock object guards both the queue and the writes.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Data;
using System.Configuration.Provider;
using Nordenex.DataLayer;
using Nordenex.Configuration;

namespace Nordenex.Services
{
	public class BXSqlLogProvider : BXLogProvider
	{
		#region Nested type: BXSqlLogMessageData

		/// <summary>
		/// Pairs a copied message with the time it was logged, so buffered rows keep the logging
		/// time rather than the flush time.
		/// </summary>
		private struct BXSqlLogMessageData
		{
			public BXLogMessage message;
			public DateTime occured;
		}

		#endregion

		#region Member Variables

		private Queue<BXSqlLogMessageData> _Messages;

		#endregion

		#region Internal & Overrides

		private void WriteMessage(BXLogMessage message, DateTime occured)
		{
			using (BXSqlCommand cmd = new BXSqlCommand("INSERT INTO b_Log (type, code, source, title, message, occured) VALUES (@type, @code, @source, @title, @message, @occured)"))
			{
				cmd.PushParam("@type", SqlDbType.TinyInt, (byte)message.MessageType);
				cmd.PushParam("@code", SqlDbType.Int, message.Code);
				// The server name is appended to the source, with a line break before it only when
				// a source is present.
				cmd.PushParam("@source", SqlDbType.NVarChar, message.Source + (string.IsNullOrEmpty(message.Source) ? string.Empty : "\r\n") + "(ServerName: " + BXConfigurationUtility.ServerName + ")");
				cmd.PushParam("@title", SqlDbType.NVarChar, message.Title);
				cmd.PushParam("@message", SqlDbType.Text, message.Message);
				cmd.PushParam("@occured", SqlDbType.DateTime, occured);
				cmd.ExecuteNonQuery();
			}
		}

		~BXSqlLogProvider()
		{
			// An exception escaping a finalizer would end the process, so failures are swallowed
			// here and the queued messages are lost.
			try
			{
				Flush();
			}
			catch (Exception)
			{
			}
		}

		#endregion

		#region BXLogProvider Members

		public override void Initialize(string name, NameValueCollection config)
		{
			if (config == null)
				throw new ArgumentNullException("config");

			if (String.IsNullOrEmpty(name))
				name = "BXSqlLogProvider";

			if (String.IsNullOrEmpty(config["description"]))
			{
				config.Remove("description");
				config.Add("description", "DB.NET SQL Server 2005 Log Provider");
			}

			base.Initialize(name, config);

			// Any attribute still left in config after base.Initialize is rejected, and the error
			// names the first one.
			if (config.Count > 0)
				throw new ProviderException(String.Format("Unrecognized attribute '{0}' for BXSqlLogProvider", config.GetKey(0)));

			if (IsBuffered)
			{
				_Messages = new Queue<BXSqlLogMessageData>();
			}
		}

		public override void LogMessage(BXLogMessage message)
		{
			if (IsBuffered)
			{
				BXSqlLogMessageData msgData;
				lock (_Lock)
				{
					msgData.message = new BXLogMessage(message);
					msgData.occured = DateTime.Now;
					_Messages.Enqueue(msgData);

					// Flush runs while _Lock is already held; this works because C# locks are
					// re-entrant on the same thread.
					if (MessagesToFlush > 0 && _Messages.Count >= MessagesToFlush)
						Flush();
				}
			}
			else
			{
				lock (_Lock)
					WriteMessage(message, DateTime.Now);
			}
		}

		public override void Flush()
		{
			if (IsBuffered)
			{
				BXSqlLogMessageData msgData;
				lock (_Lock)
				{
					// A failing insert propagates out of the loop. The message being written has
					// already been dequeued, while the rest stay in the queue.
					while (_Messages.Count > 0)
					{
						msgData = _Messages.Dequeue();
						WriteMessage(msgData.message, msgData.occured);
					}
				}
			}
		}

		#endregion

		#region Private Fields

		private object _Lock = new object();

		#endregion

	}
}

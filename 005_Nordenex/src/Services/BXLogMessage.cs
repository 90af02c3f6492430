/*
 * Holds one log entry: its type, numeric code, source, title and message text. The string setters
 * replace null with a default, "Unknown" for the source and empty for the title and message, so
 * readers never get null. Every constructor that takes strings assigns them through these setters.
 * The copy constructor reads the other instance's fields directly. The exception constructor takes
 * its title from the exception's full type name and its message from the text built by
 * BXLogService.ExceptionResponseText.
 */
using System;
using System.Web;

namespace Nordenex.Services
{

	public class BXLogMessage
	{
		private BXLogMessageType _MessageType;
		private int              _Code;
		private string           _Source = "Unknown";
		private string           _Title  = "";
		private string           _Message  = "";

		public BXLogMessageType MessageType
		{
			get { return _MessageType; }
			set { _MessageType = value; }
		}

		public int Code
		{
			get { return _Code; }
			set { _Code = value; }
		}

		public string Source
		{
			get
			{
				return _Source;
			}
			set
			{
				// A null source reverts to the same "Unknown" that a message gets when no source
				// is given at all.
				if ( value == null )
					value = "Unknown";
				_Source = value;
			}
		}

		public string Title
		{
			get
			{
				return _Title;
			}
			set
			{
				if ( value == null )
					value = "";
				_Title = value;
			}
		}

		public string Message
		{
			get
			{
				return _Message;
			}
			set
			{
				if ( value == null )
					value = "";
				_Message = value;
			}
		}

		public BXLogMessage()
		{
		}

		/// <summary>
		/// The fields of source are read directly, so passing null throws NullReferenceException
		/// rather than ArgumentNullException.
		/// </summary>
		public BXLogMessage( BXLogMessage source )
		{
			this._MessageType = source._MessageType;
			this._Title = source._Title;
			this._Source = source._Source;
			this._Message = source._Message;
			this._Code = source._Code;
		}

		public BXLogMessage( int code, string title, string message, BXLogMessageType messageType )
		{
			this.Code = code;
			this.Title = title;
			this.Message = message;
			this.MessageType = messageType;
		}

		/// <summary>
		/// The code stays 0 and the source keeps its "Unknown" default.
		/// </summary>
		public BXLogMessage( string title, string message, BXLogMessageType messageType )
		{
			this.Title = title;
			this.Message = message;
			this.MessageType = messageType;
		}
		public BXLogMessage( string title, string message, BXLogMessageType messageType, string source )
		{
			this.Title = title;
			this.Message = message;
			this.MessageType = messageType;
			this.Source = source;
		}
		public BXLogMessage( int code, string title, string message, BXLogMessageType messageType, string source )
		{
			this.Code = code;
			this.Title = title;
			this.Message = message;
			this.MessageType = messageType;
			this.Source = source;
		}

		public BXLogMessage( Exception ex, int code, BXLogMessageType messageType, string source )
		{
			// The explicit check is needed because the title and the message text are both derived
			// from ex.
			if ( ex == null ) 
				throw new ArgumentNullException( "ex" );

			this.Code = code;
			// The title comes from the runtime type, so a subclass of an exception is logged under
			// its own name, for example System.IO.FileNotFoundException.
			this.Title = ex.GetType().FullName;
			this.Message = BXLogService.ExceptionResponseText( ex );
			this.MessageType = messageType;
			this.Source = source;
		}

		/// <summary>
		/// As above, with the flags as the code.
		/// </summary>
		public BXLogMessage( Exception ex, BXLogFlags flags, BXLogMessageType messageType, string source )
			: this( ex, (int)flags, messageType, source )
		{
		}
	}
}

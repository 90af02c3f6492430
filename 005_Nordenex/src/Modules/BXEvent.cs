namespace Nordenex.Modules
{
	/// <summary>
	/// Decribes an event
	/// </summary>
	public class BXEvent : IBXMessageReceiver
	{
        /// <summary>
        /// An event binding: a name plus the receiver that handles it. The event forwards each
        /// message to its handler.
        /// </summary>
        private int _id;
        private string _eventName;
        private IBXMessageReceiver _handler;

        /// <summary>
		/// Event's identifier
		/// </summary>
        public int Id
        {
            get { return this._id; }
            set { this._id = value; }
        }

        /// <summary>
		/// Event's name
		/// </summary>
        public string EventName
        {
            get { return this._eventName; }
            set { this._eventName = value; }
        }

        /// <summary>
        /// Event's handler
        /// </summary>
        public IBXMessageReceiver Handler
        {
            get { return this._handler; }
            set { this._handler = value; }
        }

		/// <summary>
		/// ctor
		/// </summary>
		public BXEvent()
		{
		}

		/// <summary>
		/// ctor, which creates an event object
		/// </summary>
		/// <param name="id">identifier</param>
		/// <param name="eventName">name</param>
        /// <param name="listener">Method, that will be called</param>
        public BXEvent(int id, string eventName, IBXMessageReceiver listener)
            : this()
        {
            this.Id = id;
            this.EventName = eventName;
            this.Handler = listener;
        }

        /// <summary>
        /// The hash uses the event name and the handler's type name, not the handler instance. Two
        /// handlers of the same type under one name therefore hash equally. Equals is not
        /// overridden, so equality stays reference-based.
        /// </summary>
        public override int GetHashCode()
        {
            string str1 = this.EventName;
            string str2 = this.Handler != null ? this.Handler.GetType().FullName : null;
            if (str1 == null)
                str1 = string.Empty;
            if (str2 == null)
                str2 = string.Empty;
            int hash1 = str1.GetHashCode();
            int hash2 = str2.GetHashCode();
            // Shift and add bind tighter than XOR, so this is (hash1*33) ^ hash2.
            int hash = (hash1 << 5) + hash1 ^ hash2;
            return hash;
        }

        public void ReceiveMessage(BXCommand command)
        {
            // Throws NullReferenceException if no handler was set.
            Handler.ReceiveMessage(command);
        }
    }
}

/*
 * Keeps per-request subscriptions that tie an event name to a receiver delegate. Register adds an
 * entry to a list held in the current HttpContext items, so subscriptions last only for that
 * request. ProvideReceivers later yields the entries whose name matches a command
 * case-insensitively, and each entry hands the received command to its delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;

namespace Nordenex.Modules
{
    public class BXHitEvent : IBXMessageReceiver
    {
        /// <summary>
        /// A private object instance serves as the items key, so no string key elsewhere can
        /// collide with it.
        /// </summary>
        private static readonly object itemsKey = new object();

        private static List<BXHitEvent> ContextStorage
        {
            get
            {
                if (HttpContext.Current == null) { return null; }
                // The list is created on first access. With no HttpContext the property returns
                // null, which makes Register throw and ProvideReceivers yield nothing.
                if (!HttpContext.Current.Items.Contains(itemsKey)) { HttpContext.Current.Items.Add(itemsKey, new List<BXHitEvent>()); }
                return (List<BXHitEvent>)HttpContext.Current.Items[itemsKey];
            }
        }

        public string EventName { get { return this.eventName; } }
        private string eventName;

        private BXMessageReceiver receiver;

        public static void Register(string eventName, BXMessageReceiver receiver)
        {
            if (ContextStorage == null) { throw new InvalidOperationException("No context storage available"); }
            if (String.IsNullOrEmpty(eventName)) { throw new ArgumentNullException("eventName"); }
            if (receiver == null) { throw new ArgumentNullException("receiver"); }
            BXHitEvent obj = new BXHitEvent();
            obj.eventName = eventName;
            obj.receiver = receiver;
            ContextStorage.Add(obj);
        }

        internal static IEnumerable<IBXMessageReceiver> ProvideReceivers(string commandName)
        {
            if (ContextStorage != null)
            {
                foreach (var item in ContextStorage)
                {
                    if (String.Equals(item.EventName, commandName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        yield return item;
                    }
                }
            }
        }

        void IBXMessageReceiver.ReceiveMessage(BXCommand command)
        {
            this.receiver(command);
        }
    }
}

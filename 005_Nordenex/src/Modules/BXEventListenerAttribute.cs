using System;
using System.Reflection;

namespace Nordenex.Modules
{
    /// <summary>
    /// Attribute for automatic subscription of event listener with a specified event
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class BXEventListenerAttribute : Attribute
    {
        private string _event;

        /// <summary>
        /// Applied to a method or class, this attribute names the event its listener subscribes to.
        /// Several uses per target are allowed.
        /// </summary>
        public BXEventListenerAttribute(string events)
        {
            _event = events;
        }

        public string Event { get { return _event; } set { _event = value; } }

        public virtual IBXMessageReceiver GetListenerInstance(Type t)
        {
            // These events instances are untrusted, therefore we cannot cast it to BXModule
            object obj = Activator.CreateInstance(t, false);
            // Returns null for types that do not implement IBXMessageReceiver, so callers must
            // check for null.
            if (obj == null || !(obj is IBXMessageReceiver))
                return null;
            return (IBXMessageReceiver)obj;
        }
    }

	/// <summary>
	/// Attribute for automatic subscription of a module as event receiver
	/// </summary>	
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public class BXModuleAsEventListenerAttribute : BXEventListenerAttribute
	{
        private string _module;

        /// <summary>
		/// Module identifier
		/// </summary>
        public string ModuleName { get { return _module; } set { _module = value; } }

        public BXModuleAsEventListenerAttribute(string events, string module) : base(events) 
        {
            ModuleName = module;
        }

        /// <summary>
        /// The listener is the module instance named by ModuleName, not the attributed type, so the
        /// argument t is ignored. Any lookup failure yields null instead of throwing.
        /// </summary>
        public override IBXMessageReceiver GetListenerInstance(Type t)
        {
            try
            {
                return BXModuleFactory.GetFactory().GetModule(ModuleName);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Attribute for automatic subscription of a type of a class as message receiver
    /// </summary>	
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BXMessageReceiverAttribute : Attribute
    {
        public BXMessageReceiverAttribute()
        {
        }
    }
}

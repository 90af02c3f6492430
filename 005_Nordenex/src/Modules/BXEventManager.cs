/*
 * Builds one process-wide, sorted list of event listeners by reflecting over the loaded
 * assemblies, then answers event lookups against it. LoadEventHandlers fills _cache once under
 * _syncLock; Listeners and both AddEventListener overloads work on that same list, so they expect
 * LoadEventHandlers to have run first, since _cache stays null until then. Each add is followed by
 * a sort, because the lookup in BXEventListenerCache stops at the first key longer than the event
 * name and so depends on entries being ordered by key length, then case-insensitively by text.
 */
namespace Nordenex.Modules
{
	using System;
	using System.Collections.ObjectModel;
	using System.Collections.Generic;
	using System.Reflection;

	/// <summary>
	/// Represents the event messages manager.
	/// </summary>
	public static class BXEventManager
	{
		// Fields
		#region Fields

		/// <summary>
		/// Synchronization object.
		/// </summary>
		static object _syncLock = new object();

		/// <summary>
		/// Cache of event handlers.
		/// </summary>
		static volatile BXEventListenerCache _cache;
		#endregion

		// Properties
		#region Properties

		/// <summary>
		/// Gets the listeners.
		/// </summary>
		/// <value>The listeners.</value>
		internal static ReadOnlyCollection<BXEventListenerCacheEntry> Listeners
		{
			get
			{
				// The read-only view wraps the live list rather than a copy, so listeners added
				// later also show up through it.
				return _cache.AsReadOnly();
			}
		}
		#endregion

		// Helper Methods
		#region Helper Methods

		/// <summary>
		/// Adds the event listener.
		/// </summary>
		/// <param name="eventTemplate">The event template.</param>
		/// <param name="listener">The listener.</param>
		/// <returns></returns>
		public static bool AddEventListener(string eventTemplate, IBXMessageReceiver listener)
		{
			if (string.IsNullOrEmpty(eventTemplate) || listener == null)
				return false;
			lock (_syncLock)
			{
				_cache.Add(new BXEventListenerCacheEntry(eventTemplate, listener));
				// Re-sorting after each add keeps shorter keys first. For example, with keys
				// "Main" and "Main.User.Add", a lookup for "Main.User" matches "Main" through its
				// "Main." prefix, then stops at "Main.User.Add" because 13 > 9 characters.
				_cache.Sort();
			}
			return true;
		}

		/// <summary>
		/// Adapts a public static method to IBXMessageReceiver. CreateDelegate needs the method's
		/// signature to match BXMessageReceiver and throws if it does not.
		/// </summary>
		internal class StaticMethodReceiver : IBXMessageReceiver
		{
			BXMessageReceiver receiver;
			public StaticMethodReceiver(MethodInfo m)
			{
				receiver = (BXMessageReceiver)Delegate.CreateDelegate(typeof(BXMessageReceiver), m);
			}
			void IBXMessageReceiver.ReceiveMessage(BXCommand command)
			{
				receiver.Invoke(command);
			}
		}
		
		/// <summary>
		/// Same as the public overload, except that the note is stored on the entry. The
		/// static-method scan in LoadEventHandlers sets such notes as "Type.Method".
		/// </summary>
		internal static bool AddEventListener(string eventTemplate, IBXMessageReceiver listener, string note)
		{
			if (string.IsNullOrEmpty(eventTemplate) || listener == null)
				return false;
			lock (_syncLock)
			{
				_cache.Add(new BXEventListenerCacheEntry(eventTemplate, listener, note));
				_cache.Sort();
			}
			return true;
		}

		/// <summary>
		/// Loads the event handlers
		/// </summary>
		/// <returns></returns>
		public static BXEventListenerCache LoadEventHandlers()
		{
			// Double-checked loading: the unlocked test avoids taking the lock once the list
			// exists, and the second test inside the lock stops two threads from both building it.
			// Because _cache is volatile, readers see the list only after the assignment at the
			// end, when it is already filled and sorted.
			if (_cache == null)
			{
				lock (_syncLock)
				{
					if (_cache == null)
					{
						// Populate list
						BXEventListenerCache cache = new BXEventListenerCache();

						// Get installed modules
						Collection<BXModule> moduleInstances = BXModuleManager.InstalledModules;

						// Parse all loaded assemblies
						Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
						foreach (Assembly assembly in assemblies)
						{
							if (assembly.GlobalAssemblyCache)
								continue;
							// Try to find module class
							bool canLoad = true;
							// Only the first module type found in this assembly decides the
							// outcome. The assembly is scanned if some installed module instance
							// has exactly that type, and skipped otherwise. Assemblies that hold
							// no module type are always scanned.
							foreach (Type type in BXModuleFactory.GetFactory().AppDomainModules)
							{
								if (object.ReferenceEquals(assembly, type.Assembly))
								{
									bool finded = false;
									foreach (BXModule module in moduleInstances)
									{
										if (object.ReferenceEquals(module.GetType(), type))
										{
											finded = true;
											break;
										}
									}
									if (finded)
										break;
									canLoad = false;
									break;
								}
							}
							if (canLoad == false)
								continue;

							Type[] types;
							try
							{
								types = assembly.GetTypes();
							}
							catch (ReflectionTypeLoadException e)
							{
								// When some types fail to load, Types holds null in their places,
								// which is why each type is checked for null below.
								types = e.Types;
							}
							if (types == null)
								continue;
							foreach (Type type in types)
							{

								if (type == null)
									continue;
								object[] attributes = type.GetCustomAttributes(typeof(BXEventListenerAttribute), true);
								if (attributes != null)
								{
									IBXMessageReceiver listener = null;
									foreach (object attribute in attributes)
									{
										BXEventListenerAttribute att = attribute as BXEventListenerAttribute;
										if (att == null)
											continue;
										// All class-level attributes of a type share one listener
										// instance. If an attribute returns null, the next
										// attribute is asked to create it.
										if (listener == null)
											listener = att.GetListenerInstance(type);
										if (listener != null)
											cache.Add(new BXEventListenerCacheEntry(att.Event, listener));
									}
								}
								// Static-method listeners are searched only on types that carry
								// BXMessageReceiverAttribute directly, not through inheritance.
								// Each method gets one receiver, shared by all of its event
								// attributes.
								attributes = type.GetCustomAttributes(typeof(BXMessageReceiverAttribute), false);
								if (attributes != null && attributes.Length > 0)
									foreach (MethodInfo method in type.GetMethods(
										BindingFlags.DeclaredOnly | BindingFlags.Static |
										BindingFlags.Public))
									{
										if (!method.IsStatic)
											continue;
										attributes = method.GetCustomAttributes(typeof(BXEventListenerAttribute), false);
										if (attributes == null || attributes.Length == 0)
											continue;
										IBXMessageReceiver receiver = new StaticMethodReceiver(method);
										foreach (BXEventListenerAttribute attr in attributes)
											cache.Add(new BXEventListenerCacheEntry(attr.Event, receiver, type.Name + "." + method.Name));
									}
							}
						}
						cache.Sort();
						_cache = cache;
					}
				}
			}
			return _cache;
		}

		/// <summary>
		/// Finds the BX event handlers.
		/// </summary>
		/// <param name="inEvent">The in event.</param>
		/// <returns></returns>
		public static BXEventCollection FindEventHandlers(string inEvent)
		{
			BXEventListenerCache cache = LoadEventHandlers();
			if (cache != null)
				return cache.FindEventHandlers(inEvent);
			return null;
		}

		/// <summary>
		/// Finds the BX event handlers.
		/// </summary>
		/// <param name="inEvent">The in event.</param>
		/// <param name="filter">The filter.</param>
		/// <returns></returns>
		public static BXEventCollection FindEventHandlers(string inEvent, string[] filter)
		{
			BXEventListenerCache cache = LoadEventHandlers();
			if (cache != null)
				return cache.FindEventHandlers(inEvent, filter);
			return null;
		}
		#endregion
	}
}

/*
 * Loads the log providers listed in the "BXSection/logService" configuration section once, during
 * type initialization, and routes messages to them. Error, Info, Warning and LogDefault write only
 * to the default provider. LogAll writes to every provider not marked hidden, and FlushAll flushes
 * all providers, hidden ones included. The static fields _provider and _providers are set by
 * LoadProviders through the field initializer, so a configuration failure surfaces as a type
 * initialization error on first use. ExceptionResponseText and AssemblyResponseText turn
 * exceptions and assemblies into CRLF-separated text for log messages.
 */
using System;
using System.Web.Configuration;
using System.Configuration.Provider;
using System.Text;
using System.Reflection;
using System.Security;

namespace Nordenex.Services
{
	/// <summary>
	/// Provides access to the configured  LogProvider.
	/// </summary>
	public static class BXLogService
	{
		static private object _Lock = new object();
		static private BXLogProvider     _provider;
		/// <summary>
		/// Static initializers run in textual order, so _Lock already exists when LoadProviders
		/// takes the lock. LoadProviders also sets _provider as a side effect.
		/// </summary>
		static private BXLogProviderCollection _providers = LoadProviders();

		static private BXLogProviderCollection LoadProviders()
		{
			// Avoid claiming lock if providers are already loaded
			if ( _provider == null )
			{
				// The second null check under the lock stops two threads from both building
				// provider collections.
				lock ( _Lock )
				{
					// Do this again to make sure _provider is still null
					if ( _provider == null )
					{
						// Load registered providers and point _provider
						// to the default provider
						BXLogServiceConfigSection section = (BXLogServiceConfigSection)WebConfigurationManager.GetSection( "BXSection/logService" );

						BXLogProviderCollection providers = new BXLogProviderCollection();
						// Each configured provider is created and must derive from BXLogProvider.
						ProvidersHelper.InstantiateProviders( section.Providers, providers, typeof( BXLogProvider ) );
						// After this call the collection is read-only, so no provider can be added
						// or removed later.
						providers.SetReadOnly();

						// Read through the base indexer, which gives null for an unknown name where
						// the typed one gives the no-op provider.
						_provider = ((ProviderCollection)providers)[section.DefaultProvider] as BXLogProvider;
						// A DefaultProvider name that matches no configured provider ends up here,
						// and the exception aborts type initialization.
						if ( _provider == null )
							throw new ProviderException( "Unable to load default BXLogProvider" );

						return providers;
					}
				}
			}
			return _providers;
		}

		static public BXLogProvider DefaultProvider
		{
			get
			{
				return _provider;
			}
		}

		static public BXLogProviderCollection Providers
		{
			get
			{
				return _providers;
			}
		}

		static public void LogDefault( BXLogMessage message )
		{
			_provider.LogMessage( message );
		}

		static public void Error(string message)
		{
			// Error, Info and Warning all use code 0, a title naming the level, and an empty
			// source rather than the "Unknown" default.
			_provider.LogMessage(new BXLogMessage(0, "Error", message, BXLogMessageType.Error, string.Empty));
		}

		static public void Info( string message )
		{
			_provider.LogMessage( new BXLogMessage( 0, "Info", message, BXLogMessageType.Info, string.Empty ) );
		}

		static public void Warning( string message )
		{
			_provider.LogMessage( new BXLogMessage( 0, "Warning", message, BXLogMessageType.Warning, string.Empty ) );
		}

		static public void FlushDefault()
		{
			_provider.Flush();
		}

		/// <summary>
		/// With autoFlush, each provider is flushed right after its own write, before the next
		/// provider receives the message.
		/// </summary>
		static public void LogAll( BXLogMessage message, bool autoFlush )
		{
			foreach ( BXLogProvider provider in _providers )
			{
				if ( !provider.IsHidden )
				{
					provider.LogMessage( message );
					if ( autoFlush )
						provider.Flush();
				}
			}
		}

		static public void LogAll( BXLogMessage message )
		{
			LogAll( message, false );
		}

		static public void LogAll( int code, string title, string message, BXLogMessageType messageType )
		{
			LogAll( new BXLogMessage( code, title, message, messageType ) );
		}

		static public void LogAll( string title, string message, BXLogMessageType messageType)
		{
			LogAll( new BXLogMessage( title, message, messageType ) );
		}
		static public void LogAll(string title, string message, BXLogMessageType messageType, string source)
		{
			LogAll(new BXLogMessage(title, message, messageType, source));
		}
		static public void LogAll( int code, string title, string message, BXLogMessageType messageType, string source )
		{
			LogAll( new BXLogMessage( code, title, message, messageType, source ) );
		}

		static public void LogAll( Exception ex, int code, BXLogMessageType messageType, string source )
		{
			LogAll( new BXLogMessage( ex, code, messageType, source ) );
		}

		static public void LogAll( Exception ex, BXLogFlags flags, BXLogMessageType messageType, string source )
		{
			LogAll( new BXLogMessage( ex, flags, messageType, source ) );
		}

		/// <summary>
		/// Uses code 0 when the caller gives neither a code nor flags.
		/// </summary>
		static public void LogAll( Exception ex, BXLogMessageType messageType, string source )
		{
			LogAll( new BXLogMessage( ex, 0, messageType, source ) );
		}

		/// <summary>
		/// Unlike LogAll, this also flushes providers marked hidden.
		/// </summary>
		static public void FlushAll()
		{
			foreach ( BXLogProvider provider in _providers )
			{
				provider.Flush();
			}
		}

		/// <summary>
		/// A null assembly gives an empty string. Otherwise the result has one "Assembly: ..." line
		/// per property, each ending in CRLF.
		/// </summary>
		public static string AssemblyResponseText(Assembly a)
		{
			if (a == null)
				return "";
			string res = "Assembly: " + a.FullName + "\r\n";
			res += "Assembly: CodeBase: " + a.CodeBase + "\r\n";
			res += "Assembly: GlobalAssemblyCache: " + (a.GlobalAssemblyCache ? "GAC" : "Non GAC") + "\r\n";
			res += "Assembly: ImageRuntimeVersion: " + a.ImageRuntimeVersion + "\r\n";
			// If reading Location throws, only that line is left out and the remaining lines are
			// still built.
			try
			{
				res += "Assembly: Location: " + a.Location + "\r\n";
			}
			catch
			{
			}
			res += "Assembly: ReflectionOnly: " + (a.ReflectionOnly ? "Reflection-only context" : "False") + "\r\n";
			return res;
		}

		/// <summary>
		/// The method recurses into InnerException, and for ReflectionTypeLoadException into each
		/// loader exception, so nested reports appear inline after their own labels.
		/// </summary>
		public static string ExceptionResponseText(Exception ex)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("Message: " + ex.Message + " \r\n ");
			builder.Append("Source: " + ex.Source + " \r\n ");
			builder.Append("Target Site: " + ex.TargetSite + " \r\n ");
			builder.AppendFormat(
				"Help Link: {0}\r\n",
				ex.HelpLink);

			builder.Append("Exception Data:\r\n");
			// Each Data entry is written as "key = value (value's full type name)".
			foreach (object key in ex.Data.Keys)
			{
				builder.AppendFormat(
					"{0} = {1} ({2})\r\n",
					key,
					ex.Data[key],
					ex.Data[key].GetType().FullName);
			}

			builder.Append("Stack Trace:" + ex.StackTrace);
			builder.Append("\r\n");
			if (ex.InnerException != null)
			{
				builder.Append("Inner Exception:" + ExceptionResponseText(ex.InnerException));
			}

			string exceptionType = ex.GetType().FullName;
			builder.Append("\r\nSpecific Information:\r\n");

			// The switch matches the exact full type name, so a subclass of either listed type
			// falls to the default case and prints "None".
			switch (exceptionType)
			{
				case "System.Reflection.ReflectionTypeLoadException":
					{
						System.Reflection.ReflectionTypeLoadException e = (System.Reflection.ReflectionTypeLoadException)ex;
						foreach (Exception loadException in e.LoaderExceptions)
						{
							builder.Append("Loader Exception:" + ExceptionResponseText(loadException));
						}
						break;
					}
				case "System.Security.SecurityException":
					{
						SecurityException e = (SecurityException)ex;
						if (e.PermissionType != null)
						{
							builder.AppendFormat(
								"Permission: {0}\r\n",
								e.PermissionType.FullName);
						}

						try
						{
							System.Security.Permissions.SecurityPermission permission =
								new System.Security.Permissions.SecurityPermission(
								System.Security.Permissions.SecurityPermissionFlag.ControlEvidence
								| System.Security.Permissions.SecurityPermissionFlag.ControlPolicy);

							// Demand throws SecurityException when the caller lacks evidence and
							// policy control. The catch then drops the failed-permission, state
							// and granted-set lines but keeps the text already written.
							permission.Demand();
							System.Security.IPermission failed = e.FirstPermissionThatFailed;
							if (failed != null)
							{
								builder.AppendFormat(
									"First Permission That Failed: {0}\r\n",
									failed.ToString());
							}
							builder.AppendFormat("State: {0}\r\n", e.PermissionState);
							builder.AppendFormat("Granted Set:\r\n{0}\r\n", e.GrantedSet);
						}
						catch (System.Security.SecurityException) { }
						break;
					}
				default:
					builder.Append("None\r\n");
					break;
			}
			return builder.ToString();
		}
	}
}

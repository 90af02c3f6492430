/*
 * When a page is saved, rebuilds the registry of menu-generating components for that site and
 * path. It first clears the cached menu of every listener already registered on the path, then
 * removes those listeners. Next it registers one new listener for each component on the saved page
 * whose GenerateMenu attribute is true, and clears that component's menu for the page's directory.
 * Finally evt.Update() persists the list. Clearing has to come before the removal because it reads
 * the old listeners' parameters.
 */
using System;
using Nordenex.Components;
using Nordenex.IO;
using Nordenex.Main;
using Nordenex.Modules;


namespace Nordenex
{
	[BXEventListener("Nordenex.Main.OnAfterSavePage")]
	internal class BXPublicMenuController : IBXMessageReceiver
	{
		/// <summary>
		/// Only the after-save-page action is handled; any other action is ignored.
		/// </summary>
		void IBXMessageReceiver.ReceiveMessage(BXCommand command)
		{
			switch ( command.Action )
			{
				case "Nordenex.Main.OnAfterSavePage":
					OnAfterPageSave( command );
					break;
			}
		}

		private static void OnAfterPageSave( BXCommand cmd )
		{
			// Normalising keeps the case-insensitive comparisons with the stored listener paths
			// consistent.
			string path = BXPath.NormalizePath( (string)cmd.Parameters["path"] );
			BXSite site = (BXSite)cmd.Parameters["site"];
			BXPageProxy page = (BXPageProxy)cmd.Parameters["page"];

			BXComponentEvent evt = BXComponentEventManager.GetByMessage( "Nordenex.Main.GeneratePublicMenu" );

			foreach ( BXComponentEventListener eListener in evt.Listeners )
			{
				if ( eListener.SiteId.Equals( site.Id, StringComparison.InvariantCultureIgnoreCase ) && eListener.Path.Equals( path, StringComparison.InvariantCultureIgnoreCase ) )
				{
					// A listener without GenerateMenuType falls back to the "left" menu.
					string type = "left";
					if ( eListener.Parameters.ContainsKey( "GenerateMenuType" ) )
						type = eListener.Parameters["GenerateMenuType"];

					string folder = null;

					// EnableSEF counts as on for "Y" or "True" in any case; then only SEFFolder
					// supplies the folder, and without it folder stays null and nothing is
					// cleared.
					if ( eListener.Parameters.ContainsKey( "EnableSEF" ) && ( "Y".Equals( eListener.Parameters["EnableSEF"], StringComparison.InvariantCultureIgnoreCase ) || "True".Equals( eListener.Parameters["EnableSEF"], StringComparison.InvariantCultureIgnoreCase ) ) )
					{
						if ( eListener.Parameters.ContainsKey( "SEFFolder" ) )
							folder = BXPath.Trim( eListener.Parameters["SEFFolder"] );
					}
					else
					{
						// Without SEF the page path itself is cleared, or the directory
						// BXPath.GetDirectory returns for a path ending in "/Default.aspx".
						folder = path;
						if ( path.EndsWith( "/Default.aspx", StringComparison.InvariantCultureIgnoreCase ) )
							folder = BXPath.GetDirectory( path );
					}
					if ( !string.IsNullOrEmpty( folder ) )
					{
						try
						{
							// A failure to clear one old menu is swallowed so the remaining
							// listeners are still processed.
							BXPublicMenu.Menu.ClearMenu( site.Id, type, folder, true );
						}
						catch
						{
						}
					}
				}
			}

			Predicate<BXComponentEventListener> findPredicate = new Predicate<BXComponentEventListener>( match => match.SiteId.Equals( site.Id, StringComparison.InvariantCultureIgnoreCase ) && match.Path.Equals( path, StringComparison.InvariantCultureIgnoreCase ) );
			evt.Listeners.RemoveAll( findPredicate );

			foreach ( BXComponentProxy comp in page.Components.Values )
			{
				if ( comp.Attributes.ContainsKey("GenerateMenu") && comp.Attributes.Get<bool>( "GenerateMenu" ) == true )
				{
					// Every component attribute is copied into the listener, so GenerateMenuType,
					// EnableSEF and SEFFolder read on the next save come from here.
					BXComponentEventListener listener = new BXComponentEventListener( site.Id, path, comp.Attributes["ComponentName"] );
					foreach ( System.Collections.Generic.KeyValuePair<string, string> item in comp.Attributes )
						listener.Parameters.Add( item.Key, item.Value );
					evt.Listeners.Add( listener );
					BXPublicMenu.Menu.ClearMenu( site.Id, comp.Attributes.ContainsKey( "GenerateMenuType" ) ? comp.Attributes["GenerateMenuType"] : "left", BXPath.GetDirectory( path ), true );
				}
			}

			// Runs even when nothing matched, persisting both the removals and the additions.
			evt.Update();
		}
	}
}

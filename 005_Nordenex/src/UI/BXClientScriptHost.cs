/*
 * Collects client-side script snippets into numbered floors and renders them in floor order. Each
 * floor stores code under a key built from the host type's full name and a caller key, so a
 * snippet is registered at most once. When ScriptHostRedirect is set, floor lookups and floor
 * output are delegated to that host's script manager. In that case GetRenderCode returns an empty
 * string, leaving the output to the redirect target.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Nordenex.UI
{
	public class BXClientScriptHost
	{
		public IControlScriptHost ScriptHostRedirect;

		/// <summary>
		/// One floor's snippets, indexed by the combined host and key string.
		/// </summary>
		internal class BXScriptFloor
		{
			private string _floor;

			public string Name
			{
				get { return _floor; }
			}

			private Dictionary<string, string> _script = new Dictionary<string, string>();

			public BXScriptFloor( string floorName )
			{
				_floor = floorName;
			}

			public void GetResultScript( StringBuilder sb )
			{
				foreach ( string code in _script.Values )
					sb.AppendLine( code );
			}

			public string GetDicKey( string hostFullName, string key )
			{
				// For example, host "A.B" and key "init" give "A.B$init".
				return hostFullName + "$" + key;
			}

			public bool Add( Type host, string key, string code )
			{
				// A null host, or an empty key or code, stores nothing and returns false; a
				// duplicate key also returns false and keeps the first code.
				if ( host == null || string.IsNullOrEmpty( key ) || string.IsNullOrEmpty( code ) )
					return false;

				string dicKey = GetDicKey( host.FullName, key );
				if ( _script.ContainsKey( dicKey ) )
					return false;

				_script.Add( dicKey, code );
				return true;
			}

			public bool ContainsKey( Type host, string key )
			{
				string dicKey = GetDicKey( host.FullName, key );
				return _script.ContainsKey( dicKey );
			}
		}

		public enum ScriptFloorOn
		{
			None = 0,
			Start = 1,
			Setup = 2,
			Ready = 3
		}

		internal BXScriptFloor GetScriptFloor( ScriptFloorOn floor, bool createIfMiss )
		{
			// Delegates whenever a redirect is set, so this instance's own _floor dictionary stays
			// unused.
			if ( ScriptHostRedirect != null )
				return ScriptHostRedirect.GetScriptManager().GetScriptFloor( floor, createIfMiss );

			BXScriptFloor sf = null;
			// Floors are keyed by the enum's integer value; with createIfMiss false an unused
			// floor yields null.
			if ( _floor.ContainsKey( (int)floor ) )
				sf = _floor[(int)floor];
			else if ( createIfMiss )
			{
				// For example, ScriptFloorOn.Ready creates a floor named "FloorReady".
				sf = new BXScriptFloor( "Floor" + floor.ToString() );
				_floor.Add( (int)floor, sf );
			}
			return sf;
		}

		public bool RegisterScript( Type host, string key, string code, ScriptFloorOn floor )
		{
			// createIfMiss is true, so sf is never null here.
			BXScriptFloor sf = GetScriptFloor( floor, true );
			return sf.Add( host, key, code );
		}

		private Dictionary<int, BXScriptFloor> _floor = new Dictionary<int, BXScriptFloor>();

		public string GetFloorScript( ScriptFloorOn floor, bool scriptTags )
		{
			if ( ScriptHostRedirect != null )
				return ScriptHostRedirect.GetScriptManager().GetFloorScript( floor, scriptTags );

			StringBuilder sb = new StringBuilder();
			GetFloorScript( floor, scriptTags, sb );
			return sb.ToString();
		}

		public bool IsScriptRegistered( Type host, string key, ScriptFloorOn floor )
		{
			BXScriptFloor sf = GetScriptFloor( floor, false );
			if ( sf == null )
				return false;
			return sf.ContainsKey( host, key );
		}

		public void GetFloorScript( ScriptFloorOn floor, bool scriptTags, StringBuilder sb )
		{
			BXScriptFloor sf = GetScriptFloor( floor, false );
			if ( sf == null )
				return;

			// A floor that was never created adds nothing, not even the script tags.
			if ( scriptTags )
				sb.AppendLine( "<script type=\"text/javascript\"><!--" );
			sf.GetResultScript( sb );
			if ( scriptTags )
				sb.AppendLine( "// --></script>" );
		}

		public string GetRenderCode()
		{
			if ( ScriptHostRedirect != null )
				return string.Empty;

			StringBuilder sb = new StringBuilder();
			// All four floors share one script element, in None, Start, Setup, Ready order.
			sb.AppendLine( "<script type=\"text/javascript\"><!--" );
			GetFloorScript( ScriptFloorOn.None, false, sb );
			GetFloorScript( ScriptFloorOn.Start, false, sb );
			GetFloorScript( ScriptFloorOn.Setup, false, sb );
			GetFloorScript( ScriptFloorOn.Ready, false, sb );
			sb.AppendLine( "// --></script>" );
			return sb.ToString();
		}
	}
}

/*
 * Base for typed lists kept as child nodes of one XML configuration section. Subclasses decide how
 * a value maps to a node through FindNode and AddNode, and Contains and Remove build on FindNode.
 * Changes are made to the in-memory XmlNode tree.
 */
using System.Xml;
using Nordenex.DataTypes;

namespace Nordenex.Configuration
{
	/// <summary>
	/// Summary description for BXWebConfigList.
	/// </summary>
	public abstract class BXWebConfigList< T >
	{
		protected abstract XmlNode FindNode( T value );
		protected abstract void AddNode( T value );

		protected XmlNode FindNode( string name, BXParamsBag<string> parameters )
		{
			return helper.FindNodeByName( name, sectionRoot, parameters );
		}

		#region protected properties
		protected XmlNode sectionRoot;
		protected BXXmlHelper helper = new BXXmlHelper();
		#endregion

		public BXWebConfigList( XmlNode sectionRoot )
		{
			this.sectionRoot = sectionRoot;
		}

		public bool Contains( T value )
		{
			return null != FindNode( value );
		}

		/// <summary>
		/// Detaches the node FindNode returns from its parent; returns false when no node matches.
		/// </summary>
		public bool Remove( T value )
		{
			XmlNode node = FindNode( value );
			if ( null != node )
			{
				node.ParentNode.RemoveChild( node );
				return true;
			}
			return false;
		}

		public void Add( T value )
		{
			AddNode( value );
		}
	} // class BXWebConfigList
} // namespace Nordenex.Configuration

/*
 * Describes a component by site, path and component name, plus a string parameter bag, so that it
 * can be created on demand from its registered virtual path. Property getters turn null fields
 * into empty strings, and Clone gives a copy with its own parameter bag.
 */
using System;
using Nordenex.DataTypes;
using Nordenex.Components;
using System.Web.Compilation;
using Nordenex.UI;

namespace Nordenex.Modules
{
	public class BXComponentEventListener : ICloneable
	{
		#region Fields

		internal BXParamsBag<string> parameters;
		private string siteId;
		private string path;
		private string componentName;

		#endregion

		#region Properties

		public string SiteId
		{
			get { return siteId ?? string.Empty; }
			set { siteId = value; }
		}

		public string Path
		{
			get { return path ?? string.Empty; }
			set { path = value; }
		}

		public string ComponentName
		{
			get { return componentName ?? string.Empty; }
			set { componentName = value; }
		}

		public BXParamsBag<string> Parameters
		{
			get
			{
				// Created on first read, so Parameters is never null.
				if (parameters == null)
					parameters = new BXParamsBag<string>();
				return parameters;
			}
		}

		#endregion

		#region Constructor

		public BXComponentEventListener(string siteId, string path, string componentName)
		{
			this.siteId = siteId;
			this.path = path;
			this.componentName = componentName;
		}

		#endregion

		#region Methods

		public BXComponent GetComponentInstance()
		{
			BXComponent result;

			// Returns null when the name is empty, when it is not registered with
			// BXComponentManager, or when building the instance throws.
			if (!string.IsNullOrEmpty(ComponentName) && BXComponentManager.Exists(ComponentName))
			{
				try
				{
					result = (BXComponent)BuildManager.CreateInstanceFromVirtualPath(BXComponentManager.GetPath(ComponentName), typeof(BXComponent));
				}
				catch
				{
					result = null;
				}
			}
			else
				return null;

			return result;
		}

		public BXComponentEventListener Clone()
		{
			BXComponentEventListener cel = new BXComponentEventListener(this.SiteId, this.Path, this.ComponentName);
			// Entries are added one by one into the copy's fresh bag, so later adds or removals in
			// either bag leave the other intact.
			foreach (var item in Parameters)
			{
				cel.Parameters.Add(item.Key, item.Value);
			}
			return cel;
		}

		object ICloneable.Clone()
		{
			return Clone();
		}

		#endregion
	}
}

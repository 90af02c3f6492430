/*
 * Plain data holders that describe a component: its names, grouping, display details, type and
 * instance, plus a list of its views, each with a name, a relative path and a type.
 */
using System.Collections.Generic;
using System;
using Nordenex.UI;

namespace Nordenex.Components
{
	public class ComponentViewSummary
	{
		public string ViewName;
		public string RelativePath;
		public Type ViewType;		
	}

	public class ComponentSummary
	{
		public string Name;
		public string FullName;
		public string Namespace;
		public string GroupPath;
		public string Title;
		public string Description;
		public int SortIndex;
		public string IconPath;
		public bool IsGroup;
		public bool Complex;

		public Type ComponentType;
		public BXComponent Instance;
		public List<ComponentViewSummary> ViewsSummary;

	}
}

/*
 * Holds one rule that pairs a match expression with a replace expression, together with its
 * component name, path, site, helper id, sort weight and ignore flag, and moves it to and from a
 * "rule" XML element. Read builds an instance from the reader's current element. Write emits one
 * element and leaves out attributes that are empty or at their defaults. The nested FieldComparer
 * and FormFilter select a rule field by its lower-cased name to order or filter lists of rules.
 * Clone is a shallow member copy, so a clone shares the same CachedRegex instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;
using System.Text.RegularExpressions;
using Nordenex;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.UI;

namespace Nordenex.Services
{
	internal class BXSefUrlRuleData: ICloneable
	{
		#region Xml serialize names
		private const string RuleElement = "rule";

		private const string ComponentNameAttribute = "componentName";
		private const string MatchExpressionAttribute = "matchExpression";
		private const string ReplaceExpressionAttribute = "replaceExpression";
		private const string PathAttribute = "path";
		private const string SiteIdAttribute = "siteId";
		private const string SortAttribute = "sort";
		private const string HelperIdAttribute = "helperId";
		private const string IgnoreAttribute = "ignore";

		/// <summary>
		/// Used as the starting Sort, as Read's fallback, and as the value Write leaves out, so an
		/// unwritten sort reads back as 100.
		/// </summary>
		private const int DefaultSort = 100;
		#endregion

		internal bool isAttached = false;

		public string ComponentName;
		public string Path;
		public string SiteId;
		public string MatchExpression;
		public bool Ignore;
		public string ReplaceExpression;
		public string HelperId;

		public int Id;
		public int Sort;

		public Regex CachedRegex = null;

		/// <summary>
		/// Id starts at -1. SiteId takes the default site's Id, or null when there is no default
		/// site.
		/// </summary>
		public BXSefUrlRuleData()
		{
			Id = -1;
			BXSite site = BXSite.DefaultSite;
			SiteId = site == null ? null : site.Id;
			Sort = DefaultSort;
		}

		public BXSefUrlRuleData Clone()
		{
			return (BXSefUrlRuleData)MemberwiseClone();
		}

		public static BXSefUrlRuleData Read(XmlReader xml)
		{
			// Returns null unless the reader is on an element named "rule" (any letter case). The
			// reader is not advanced.
			if (xml.NodeType != XmlNodeType.Element || !xml.Name.Equals(RuleElement, StringComparison.OrdinalIgnoreCase))
				return null;

			BXSefUrlRuleData data = new BXSefUrlRuleData();
			// A missing attribute comes back as null. SiteId is never read from XML, so it keeps
			// the default site set by the constructor.
			data.MatchExpression = xml.GetAttribute(MatchExpressionAttribute);
			data.ReplaceExpression = xml.GetAttribute(ReplaceExpressionAttribute);
			data.ComponentName = xml.GetAttribute(ComponentNameAttribute);
			data.Path = xml.GetAttribute(PathAttribute);
			data.HelperId = xml.GetAttribute(HelperIdAttribute);
			// A missing or non-numeric sort falls back to 100. For example, sort="abc" gives 100.
			if (!int.TryParse(xml.GetAttribute(SortAttribute), out data.Sort))
				data.Sort = DefaultSort;
			// When parsing fails, TryParse leaves Ignore false. Matching is case-insensitive, so
			// "True" and "true" both read as true.
			bool.TryParse(xml.GetAttribute(IgnoreAttribute), out data.Ignore);
			return data;
		}

		public void Write(XmlWriter xml)
		{
			xml.WriteStartElement(RuleElement);

			if (!string.IsNullOrEmpty(ComponentName))
				xml.WriteAttributeString(ComponentNameAttribute, ComponentName);
			if (!string.IsNullOrEmpty(Path))
				xml.WriteAttributeString(PathAttribute, BXPath.ToVirtualRelativePath(Path));
			if (!string.IsNullOrEmpty(MatchExpression))
				xml.WriteAttributeString(MatchExpressionAttribute, MatchExpression);
			if (!string.IsNullOrEmpty(ReplaceExpression))
				xml.WriteAttributeString(ReplaceExpressionAttribute, ReplaceExpression);
			// Sort is written only when it is not 100, matching Read's fallback. Id and SiteId are
			// never written.
			if (Sort != DefaultSort)
				xml.WriteAttributeString(SortAttribute, Sort.ToString());
			if (!string.IsNullOrEmpty(HelperId))
				xml.WriteAttributeString(HelperIdAttribute, HelperId);
			if (Ignore)
				xml.WriteAttributeString(IgnoreAttribute, Ignore.ToString());
			
			xml.WriteEndElement();
		}

		#region ICloneable Members

		object ICloneable.Clone()
		{
			return Clone();
		}

		#endregion

		public class FieldComparer : IComparer<BXSefUrlRuleData>
		{
			string field;
			bool asc;

			public FieldComparer(string field, bool asc)
			{
				this.field = field.ToLowerInvariant();
				this.asc = asc;
			}

			/// <summary>
			/// An unrecognised field name leaves result at 0, so every pair compares equal.
			/// Component name, path and site id compare ignoring case; the expressions and helper
			/// id compare with case.
			/// </summary>
			public int Compare(BXSefUrlRuleData x, BXSefUrlRuleData y)
			{
				int result = 0;

				switch (field)
				{
					case "componentname":
						result = string.Compare(x.ComponentName, y.ComponentName, true);
						break;
					case "path":
						result = string.Compare(x.Path, y.Path, true);
						break;
					case "siteid":
						result = string.Compare(x.SiteId, y.SiteId, true);
						break;
					case "matchexpression":
						result = string.Compare(x.MatchExpression, y.MatchExpression);
						break;
					case "replaceexpression":
						result = string.Compare(x.ReplaceExpression, y.ReplaceExpression);
						break;
					case "id":
						// Subtraction gives the sign of the order. For example, Id 3 against Id 7
						// gives -4, so 3 sorts first when ascending.
						result = x.Id - y.Id;
						break;
					case "sort":
						result = x.Sort - y.Sort;
						break;
					case "helperid":
						result = string.Compare(x.HelperId, y.HelperId);
						break;
					case "ignore":
						// When ascending, rules with Ignore false sort before rules with Ignore
						// true.
						if (x.Ignore == y.Ignore)
							result = 0;
						else
						{
							if (x.Ignore)
								result = 1;
							else
								result = -1;
						}
						break;
				}

				// Descending order negates the result.
				return asc ? result : -result;
			}

		}

		public class FormFilter
		{
			string field;
			BXFormFilterItem filter;

			public FormFilter(BXFormFilterItem item)
			{
				field = item.filterName.ToLowerInvariant();
				filter = item;
			}

			/// <summary>
			/// Picks the field named by the filter item and lets the item judge its value. Id and
			/// Sort are passed as boxed ints and Ignore as a boxed bool.
			/// </summary>
			public bool Check(BXSefUrlRuleData x)
			{
				object value;

				switch (field)
				{
					case "componentname":
						value = x.ComponentName;
						break;
					case "path":
						value = x.Path;
						break;
					case "siteid":
						value = x.SiteId;
						break;
					case "matchexpression":
						value = x.MatchExpression;
						break;
					case "replaceexpression":
						value = x.ReplaceExpression;
						break;
					case "id":
						value = x.Id;
						break;
					case "sort":
						value = x.Sort;
						break;
					case "helperid":
						value = x.HelperId;
						break;
					case "ignore":
						value = x.Ignore;
						break;
					default:
						// A filter on an unknown field name rejects every rule.
						return false;
				}

				return filter.IsTrue(value);
			}
		}
	}
}

/*
 * A keyed bag of component parameter definitions that also records the categories its parameters
 * use, plus static factories for the standard groups: friendly urls, AJAX, caching, RSS, paging,
 * template, search and menu. Adding through Add or the indexer records each new category by Code.
 * The paging helpers run in two phases selected by PagingParamsOptions: first the definitions are
 * added, then client-side view actions and value lists are attached to them by key. With
 * DisablePreLoad set, the bag must already hold those keys.
 */
using System;
using System.Collections.Generic;
using Nordenex.Services;

namespace Nordenex.Components
{
	/// <summary>
	/// Implements information about BXComponent params.
	/// </summary>
	public class BXParametersDefinition : DataTypes.BXParamsBag<BXParam>
	{
		/// <summary>
		/// One category per Code; the first category object seen for a code is kept.
		/// </summary>
		private DataTypes.BXParamsBag<BXCategory> categories = new DataTypes.BXParamsBag<BXCategory>();

		/// <summary>
		/// Lets the paging helpers add through BXParametersDefinition.Add, which records
		/// categories, or through the plain bag's Add when given an ordinary bag.
		/// </summary>
		private delegate void Adder(string key, BXParam value);

		/// <summary>
		/// Collection with categories list which has at least one parameter in it.
		/// </summary>
		public DataTypes.BXParamsBag<BXCategory> Categories
		{
			get { return this.categories; }
		}

		/// <summary>
		/// Returns categories collection sorted by its Sort.
		/// </summary>
		public IList<BXCategory> SortedCategories
		{
			// A new list on each call, ordered by Sort and then by Title.
			get
			{
				List<BXCategory> categoriesSorted = new List<BXCategory>();
				foreach (BXCategory category in this.categories.Values)
					categoriesSorted.Add(category);
				categoriesSorted.Sort(CompareCategory);

				return categoriesSorted;
			}
		}

		/// <summary>
		/// Adds new param to collection and adds its category (unique ones).
		/// </summary>
		/// <param name="key">Param key.</param>
		/// <param name="value">Param definition.</param>
		public void Add(string key, BXParam value)
		{
			// A later parameter with a known Code does not replace the stored category; the
			// parameter itself overwrites any existing key.
			if (value.Category != null && !this.categories.ContainsKey(value.Category.Code))
				this.categories[value.Category.Code] = value.Category;
			base[key] = value;
		}

		/// <summary>
		/// Adds param collection to current collection.
		/// </summary>
		/// <param name="parameters">Param definition collection.</param>
		public void Add(DataTypes.BXParamsBag<BXParam> parameters)
		{
			// Same rules as the single Add, applied to each key of the given bag.
			foreach (string key in parameters.Keys)
			{
				if (parameters[key].Category != null && !this.categories.ContainsKey(parameters[key].Category.Code))
					this.categories[parameters[key].Category.Code] = parameters[key].Category;
				base[key] = parameters[key];
			}
		}

		/// <summary>
		/// Compare two categories.
		/// </summary>
		/// <param name="x">Category 1.</param>
		/// <param name="y">Category 2.</param>
		/// <returns>-1 if first category is less than second one, 0 if equal, 1 if first is more than second one.</returns>
		private static int CompareCategory(BXCategory x, BXCategory y)
		{
			// Lower Sort first; equal Sort falls back to a culture-sensitive title comparison.
			if (x.Sort < y.Sort) return -1;
			if (x.Sort > y.Sort) return 1;
			return (string.Compare(x.Title, y.Title));
		}

		/// <summary>
		/// Gets or sets param definition by its key.
		/// </summary>
		/// <param name="key">Param key.</param>
		/// <returns>Definition of the param.</returns>
		public new BXParam this[string key]
		{
			get { return base[key]; }
			// The setter routes through Add so the category list stays in step with the
			// parameters.
			set { this.Add(key, value); }
		}

		/// <summary>
		/// Param definition collection with parameters defined in current category.
		/// </summary>
		/// <param name="category">Param category.</param>
		/// <returns>Param definition collection.</returns>
		public BXParametersDefinition GetByCategory(BXCategory category)
		{
			// Matches by category Code; parameters without a category are left out.
			BXParametersDefinition outCollection = new BXParametersDefinition();
			foreach (KeyValuePair<string, BXParam> item in this)
				if (item.Value.Category != null && category.Code == item.Value.Category.Code)
					outCollection.Add(item.Key, item.Value);

			return outCollection;
		}

		#region Ready to use sets of params definitions for <see cref="BXComponent"/>

		/// <summary>
		/// SEF mode.
		/// </summary>
		public static DataTypes.BXParamsBag<BXParam> Sef
		{
			get
			{
				// A new bag on each call, so callers may change it freely.
				return new DataTypes.BXParamsBag<BXParam>
				{
					{ "EnableSEF", new BXParamYesNo(BXLoc.GetModuleMessage("main", "ParameterDefinition.EnableFriendlyUrl.Title"), false, BXCategory.Sef) },
					{ "SEFFolder", new BXParamText(BXLoc.GetModuleMessage("main", "ParameterDefinition.FriendlyUrlPath.Title"), string.Empty, BXCategory.Sef) },
				};
			}
		}

		/// <summary>
		/// AJAX mode.
		/// </summary>
		public static DataTypes.BXParamsBag<BXParam> Ajax
		{
			get
			{
				// A new bag on each call; AJAX is off by default.
				return new DataTypes.BXParamsBag<BXParam>
				{
					{ "EnableAjax", new BXParamYesNo(BXLoc.GetModuleMessage("main", "ParameterDefinition.EnableAjax.Title"), false, BXCategory.Ajax) },
				};
			}
		}

		/// <summary>
		/// Cache Settings.
		/// </summary>
		public static DataTypes.BXParamsBag<BXParam> Cache
		{
			get
			{
				// One selection value per BXCacheMode name, with the localized name as label and
				// the enum name as value; the default is None, and the duration text defaults to
				// "30".
				DataTypes.BXParamsBag<BXParam> parameters = new DataTypes.BXParamsBag<BXParam>();
				List<BXParamValue> values = new List<BXParamValue>();
				string[] names = Enum.GetNames(typeof(BXCacheMode));
				for (int i = 0; i < names.Length; i++)
					values.Add(new BXParamValue(BXCacheModeHelper.GetLocalizedName((BXCacheMode)Enum.Parse(typeof(BXCacheMode), names[i],true)), names[i]));

				parameters["CacheMode"] = new BXParamSingleSelection(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.CachingType.Title"), BXCacheMode.None.ToString(),
					BXCategory.CacheSettings, values);
				parameters["CacheDuration"] = new BXParamText(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.CachingTimeSec.Title"), "30",
					BXCategory.CacheSettings);

				return parameters;
			}
		}

		/// <summary>
		/// RSS settings.
		/// </summary>
		public static DataTypes.BXParamsBag<BXParam> Rss
		{
			get
			{
				// Same cache-mode value list as Cache, under RSS-specific keys; RSS itself is on
				// by default.
				DataTypes.BXParamsBag<BXParam> parameters = new DataTypes.BXParamsBag<BXParam>();
				List<BXParamValue> values = new List<BXParamValue>();
				string[] names = Enum.GetNames(typeof(BXCacheMode));
				for (int i = 0; i < names.Length; i++)
					values.Add(new BXParamValue(BXCacheModeHelper.GetLocalizedName((BXCacheMode)Enum.Parse(typeof(BXCacheMode), names[i], true)), names[i]));


				BXCategory category = BXCategory.Rss;

				parameters["EnableRss"] = new BXParamYesNo(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.EnableRss.Title"), true, category);
				parameters["RssCacheMode"] = new BXParamSingleSelection(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.CachingType.Title"),
					BXCacheMode.None.ToString("G"), category, values);
				parameters["RssCacheDuration"] = new BXParamText(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.CachingTimeSec.Title"), "30",
					category);
				// Defaults are strings: 20 items and a TTL of "60".
				parameters["RssItemQuantity"] = new BXParamText(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.RssFeedItemQuantity.Title"), "20",
					category);
				parameters["RssFeedTtl"] = new BXParamText(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.RssFeedTtl.Title"), "60",
					category);

				return parameters;
			}
		}

		public static DataTypes.BXParamsBag<BXParam> GetPaging(string viewId)
		{
			// Default options: every definition is added and configured.
			return GetPaging(viewId, PagingParamsOptions.Default);
		}

		public static DataTypes.BXParamsBag<BXParam> GetPaging(string viewId, PagingParamsOptions options)
		{
			DataTypes.BXParamsBag<BXParam> parameters = new DataTypes.BXParamsBag<BXParam>();
			SetPaging(parameters, viewId, options);
			return parameters;
		}

		/// <summary>
		/// Paging.
		/// </summary>
		public static void SetPaging(DataTypes.BXParamsBag<BXParam> parameters, string viewId, PagingParamsOptions options)
		{
			// A null bag is left alone.
			if (parameters == null)
				return;

			BXParametersDefinition typedParams = parameters as BXParametersDefinition;
			// The cast decides whether added parameters also register their categories.
			Adder adder = typedParams != null ? new Adder(typedParams.Add) : new Adder(parameters.Add);

			// First phase: adds the paging definitions unless DisablePreLoad is set.
			if ((options & PagingParamsOptions.DisablePreLoad) == 0)
			{
				adder("PagingAllow", new BXParamYesNo(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.AllowPaging.Title"), true, BXCategory.Paging));
				// Its choices are filled in the second phase.
				adder("PagingMode", new BXParamSingleSelection(BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingMode.Title"), "direct", BXCategory.Paging));
				adder("PagingTemplate", new BXParamSingleSelection(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.TemplateForPagerComponent.Title"), ".default", BXCategory.Paging));
				adder("PagingShowOne", new BXParamYesNo(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.DisplayPagerIfOnlyOnePage.Title"), false, BXCategory.Paging));
				// DisableShowAll omits PagingAllowAll here and its action in the second phase.
				if ((options & PagingParamsOptions.DisableShowAll) == 0)
				{
					adder("PagingAllowAll", new BXParamYesNo(
						BXLoc.GetModuleMessage("main", "ParameterDefinition.AllowBrowsingAllPages.Title"), false, BXCategory.Paging));
				}
				adder("PagingRecordsPerPage", new BXParamText(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.RecordsPerPage.Title"), "10", BXCategory.Paging));
				adder("PagingTitle", new BXParamText(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerHeader.Title"), 
					BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerHeader.Value"), BXCategory.Paging));
				adder("PagingPosition", new BXParamSingleSelection(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerPosition.Title"), "both", BXCategory.Paging));
				adder("PagingMaxPages", new BXParamText(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerMaxPageCount.Title"), "10", BXCategory.Paging));
				adder("PagingMinRecordsInverse", new BXParamText(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.MinQuantityOfElementsAreAllowedOnPageForInversedMode.Title"), "1", BXCategory.Paging));
			}
			// Second phase: attaches client-side actions and value lists, reading each key by
			// name.
			if ((options & PagingParamsOptions.DisableLoad) == 0)
			{
				bool hasViewID = !string.IsNullOrEmpty(viewId);
				// Without a view id every action is null. With one, PagingAllow becomes the
				// 'PagingAllowSwitch' switch between 'EnablePaging' and 'DisablePaging', and the
				// other paging fields are tied to 'EnablePaging'.
				parameters["PagingAllow"].ClientSideAction =
					hasViewID
						? new Nordenex.Components.Editor.ParamClientSideActionGroupViewSwitch(viewId, "PagingAllowSwitch", "EnablePaging", "DisablePaging")
						: null;

				parameters["PagingMode"].ClientSideAction =
					hasViewID
						? new Nordenex.Components.Editor.ParamClientSideActionGroupViewMember(viewId, "PagingMode", "EnablePaging")
						: null;

				parameters["PagingTemplate"].ClientSideAction =
					hasViewID
						? new Nordenex.Components.Editor.ParamClientSideActionGroupViewMember(viewId, "PagingTemplate", "EnablePaging")
						: null;
				parameters["PagingShowOne"].ClientSideAction =
					hasViewID
						? new Nordenex.Components.Editor.ParamClientSideActionGroupViewMember(viewId, "PagingShowOne", "EnablePaging")
						: null;
				if ((options & PagingParamsOptions.DisableShowAll) == 0)
				{
					parameters["PagingAllowAll"].ClientSideAction =
						hasViewID
							? new Nordenex.Components.Editor.ParamClientSideActionGroupViewMember(viewId, "PagingAllowAll", "EnablePaging")
							: null;
				}
				parameters["PagingTitle"].ClientSideAction =
					hasViewID
						? new Nordenex.Components.Editor.ParamClientSideActionGroupViewMember(viewId, "PagingTitle", "EnablePaging")
						: null;
				parameters["PagingPosition"].ClientSideAction =
					hasViewID
						? new Nordenex.Components.Editor.ParamClientSideActionGroupViewMember(viewId, "PagingPosition", "EnablePaging")
						: null;
				parameters["PagingMaxPages"].ClientSideAction =
					hasViewID
						? new Nordenex.Components.Editor.ParamClientSideActionGroupViewMember(viewId, "PagingMaxPages", "EnablePaging")
						: null;
				parameters["PagingMinRecordsInverse"].ClientSideAction =
					hasViewID
						? new Nordenex.Components.Editor.ParamClientSideActionGroupViewMember(viewId, "PagingMinRecordsInverse", "EnablePaging")
						: null;

				// Direct or inverse paging, shown with localized labels.
				parameters["PagingMode"].Values = new List<BXParamValue>(new BXParamValue[] 
				{
					new BXParamValue(BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingMode.Direct.Value"), "direct"),
					new BXParamValue(BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingMode.Inversed.Value"), "inverse"),
				});

				// Pager position choices: top, bottom or both.
				parameters["PagingPosition"].Values = new List<BXParamValue>(new BXParamValue[] 
				{
					new BXParamValue(BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerPosition.Top.Value"), "top"),
					new BXParamValue(BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerPosition.Bottom.Value"), "bottom"),
					new BXParamValue(BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerPosition.Both.Value"), "both"),
				});

				string componentName = "nordenex:system.pager";
				// Looks up the pager component's templates for the current site template.
				DataTypes.BXParamsBag<UI.BXComponentTemplate> templates = BXComponentManager.GetTemplates(componentName, BXSite.CurrentTemplate);
				if (templates != null && templates.Count > 0)
				{
					List<BXParamValue> pagerTemplates = new List<BXParamValue>();
					foreach (string key in templates.Keys)
					{
						// Titled templates show their title, and '.default' gets a lowercased
						// '(default)' suffix; untitled '.default' shows the localized default text
						// and other untitled templates show their key.
						string title;
						if (!string.IsNullOrEmpty(templates[key].Title))
						{
							title = templates[key].Title;
							if (string.Equals(key, ".default", StringComparison.Ordinal))
								title += " (" + BXLoc.GetModuleMessage("main", "Kernel.Default").ToLower() + ")";
						}
						else
						{
							title = (string.Equals(key, ".default", StringComparison.Ordinal)) ?
								BXLoc.GetModuleMessage("main", "Kernel.Default") :
								key;
						}
						pagerTemplates.Add(new BXParamValue(title, key));
					}
					// When no templates are found, PagingTemplate gets no value list here.
					parameters["PagingTemplate"].Values = pagerTemplates;
				}
			}
		}
		
		/// <summary>
		/// Paging.
		/// </summary>
		public static DataTypes.BXParamsBag<BXParam> Paging
		{
			// Paging parameters without view actions.
			get { return GetPaging((string)null); }
		}

		/// <summary>
		/// Creates parameters bag for URL settings for paging component page
		/// </summary>
		public static DataTypes.BXParamsBag<BXParam> PagingUrl
		{
			// Url paging parameters without view actions.
			get { return GetPagingUrl((string)null); }
		}

		/// <summary>
		/// Creates parameters bag.
		/// </summary>
		public static DataTypes.BXParamsBag<BXParam> GetPagingUrl(string viewId)
		{
			// Default options: every definition is added and configured.
			return GetPagingUrl(viewId, PagingParamsOptions.Default);
		}

		/// <summary>
		/// Creates parameters bag.
		/// </summary>
		public static DataTypes.BXParamsBag<BXParam> GetPagingUrl(string viewId, PagingParamsOptions options)
		{
			DataTypes.BXParamsBag<BXParam> parameters = new DataTypes.BXParamsBag<BXParam>();
			SetPagingUrl(parameters, viewId, options);
			return parameters;
		}

		/// <summary>
		/// Creates parameters bag for URL settings for paging component page
		/// </summary>
		public static void SetPagingUrl(DataTypes.BXParamsBag<BXParam> parameters, string viewId, PagingParamsOptions options)
		{
			// A null bag is left alone.
			if (parameters == null)
				return;

			BXParametersDefinition typedParams = parameters as BXParametersDefinition;
			Adder adder = typedParams != null ? new Adder(typedParams.Add) : new Adder(parameters.Add);


			if ((options & PagingParamsOptions.DisablePreLoad) == 0)
			{
				// Default values are '<%$ Request:… %>' expression strings naming the 'page' and
				// 'showall' request parameters.
				adder("PagingPageID", new BXParamText(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingPageID"), "<%$ Request:page %>", BXCategory.Paging));
				if ((options & PagingParamsOptions.DisableShowAll) == 0)
				{
					adder("PagingShowAll", new BXParamText(
						BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingShowAll"), "<%$ Request:showall %>", BXCategory.Paging));
				}
				adder("PagingIndexTemplate", new BXParamText(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingIndexTemplate"), "", BXCategory.Paging));
				// '#pageid#' in the template stands for the page number in generated links.
				adder("PagingPageTemplate", new BXParamText(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingPageTemplate"), "?page=#pageid#", BXCategory.Paging));
				if ((options & PagingParamsOptions.DisableShowAll) == 0)
				{
					adder("PagingShowAllTemplate", new BXParamText(
						BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingShowAllTemplate"), "?showall=y", BXCategory.Paging));
				}
			}
			// Second phase: attaches view actions when the definitions are present by key.
			if ((options & PagingParamsOptions.DisableLoad) == 0)
			{

				// Without a view id the actions are null; with one, each field is tied to
				// 'EnablePaging'.
				bool hasViewId = !string.IsNullOrEmpty(viewId);
				parameters["PagingPageID"].ClientSideAction = hasViewId ? new Nordenex.Components.Editor.ParamClientSideActionGroupViewMember(viewId, "PagingPageID", "EnablePaging") : null;
				parameters["PagingIndexTemplate"].ClientSideAction = hasViewId ? new Nordenex.Components.Editor.ParamClientSideActionGroupViewMember(viewId, "PagingIndexTemplate", "EnablePaging") : null;
				parameters["PagingPageTemplate"].ClientSideAction = hasViewId ? new Nordenex.Components.Editor.ParamClientSideActionGroupViewMember(viewId, "PagingPageTemplate", "EnablePaging") : null;
				if ((options & PagingParamsOptions.DisableShowAll) == 0)
				{
					parameters["PagingShowAll"].ClientSideAction = hasViewId ? new Nordenex.Components.Editor.ParamClientSideActionGroupViewMember(viewId, "PagingShowAll", "EnablePaging") : null;
					parameters["PagingShowAllTemplate"].ClientSideAction = hasViewId ? new Nordenex.Components.Editor.ParamClientSideActionGroupViewMember(viewId, "PagingShowAllTemplate", "EnablePaging") : null;
				}
			}
		}

		/// <summary>
		/// Template.
		/// </summary>
		public static DataTypes.BXParamsBag<BXParam> Template
		{
			get
			{
				DataTypes.BXParamsBag<BXParam> parameters = new DataTypes.BXParamsBag<BXParam>();
				BXParamText parameter = new BXParamText(
					BXLoc.GetModuleMessage("main", "ParameterDefinition.Template.Title"), ".default", BXCategory.Main);
				parameters.Add("Template", parameter);
				return parameters;
			}
		}

		/// <summary>
		/// Search settings.
		/// </summary>
		public static DataTypes.BXParamsBag<BXParam> Search
		{
			get
			{
				DataTypes.BXParamsBag<BXParam> parameters = new DataTypes.BXParamsBag<BXParam>();
				// Empty bag when the search module is not installed.
				if (Modules.BXModuleManager.IsModuleInstalled("search"))
				{
					parameters.Add("DisplaySearchResults", new
						BXParamYesNo(
						BXLoc.GetModuleMessage("main", "ParameterDefinition.DisplaySearchResults.Title"), true, BXCategory.SearchSettings));
				}
				return parameters;
			}
		}

		/// <summary>
		/// Menu Settings.
		/// </summary>
		public static DataTypes.BXParamsBag<BXParam> Menu(string siteId)
		{
			// Menu generation is off by default; the type list is taken from
			// BXPublicMenu.GetMenuTypes for the given site.
			DataTypes.BXParamsBag<BXParam> parameters = new DataTypes.BXParamsBag<BXParam>();
			parameters.Add("GenerateMenu", new BXParamYesNo(
				BXLoc.GetModuleMessage("main", "ParameterDefinition.BuildMenu.Title"), false, BXCategory.AdditionalSettings));
			parameters.Add("GenerateMenuType", new BXParamSingleSelection(
				BXLoc.GetModuleMessage("main", "ParameterDefinition.MenuType.Title"), string.Empty, BXCategory.AdditionalSettings));

			parameters["GenerateMenuType"].Values = new List<BXParamValue>();
			Dictionary<string, string> types = BXPublicMenu.GetMenuTypes(siteId);
			foreach (KeyValuePair<string, string> pair in types)
				parameters["GenerateMenuType"].Values.Add(new BXParamValue(pair.Value, pair.Key));

			return parameters;
		}

		/// <summary>
		/// Paging options.
		/// </summary>
		[Flags]
		public enum PagingParamsOptions
		{
			/// <summary>
			/// A flags enum, so options combine; Default (0) enables both phases and the show-all
			/// fields.
			/// </summary>
			Default = 0,
			DisableShowAll = 0x1,
			DisablePreLoad = 0x2,
			DisableLoad = 0x4
		}
		#endregion
	}
}

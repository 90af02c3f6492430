/*
 * Provides the base for page components. Each component is a control that owns a placeholder
 * container, collects string parameters, loads a template control into the container, and can
 * serve its rendered HTML from a per-type file cache. During Init, parameters are copied from an
 * enclosing component, the definition is preloaded and defaults are filled in, and then a cache
 * key is hashed from the defined parameters. A subclass may call IsCached, which can extend that
 * key, before IncludeComponentTemplate. On a hit, OnPreRender swaps in a cached template.
 * Otherwise Render captures the output and stores it. Paging, link-mapping and public-panel
 * helpers write their state into ComponentCache for templates to read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Caching;
using System.Xml.Serialization;
using System.Collections;

using Nordenex;
using Nordenex.Services;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.Components;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Configuration;
using Nordenex.DataLayer;

namespace Nordenex.UI
{
    /// <summary>
    /// Keeps the container placeholder last among its children (see AddedControl), so controls
    /// declared inside the component render before the template output.
    /// </summary>
    public class BXComponent : BXControl
    {
        /// <summary>
        /// Identity-only key objects for HttpContext.Items. Lookups compare references, so these
        /// entries cannot collide with string keys that other code puts in the same dictionary.
        /// </summary>
        private static readonly object NordenexPageComponentsKey = new object();
        internal static readonly object CurrentComponentKey = new object();
        /// <summary>
        /// IncludeComponentTemplate stores this component's parameters and results in Context.Items
        /// under these two keys before the template control is loaded.
        /// </summary>
        internal static readonly object ParametersKey = new object();
        internal static readonly object ResultsKey = new object();

        private BXComponent parentComponent;
        /// <summary>
        /// One file cache per concrete component type, because it is built from GetType() in the
        /// constructor.
        /// </summary>
        private readonly BXFileCache cache;
        /// <summary>
        /// Hex hash of the defined parameters, computed in OnInitComponent. cacheKey starts equal
        /// to it, and IsCached appends extra segments to cacheKey only while the two are still
        /// equal.
        /// </summary>
        private string baseCacheKey;
        private string cacheKey;
        /// <summary>
        /// Decided in OnInitComponent from CacheMode and CacheDuration, and cleared by AbortCache.
        /// It controls whether Render captures output and whether CacheComponent stores anything.
        /// </summary>
        private bool shouldBeCached;
        /// <summary>
        /// IncludeComponentTemplate sets this to false. Because IsRenderedFromCache needs both
        /// isCached and this flag, calling IncludeComponentTemplate after a cache hit renders the
        /// live template instead of the stored HTML.
        /// </summary>
        private bool cacheOutput = true;
        private PlaceHolder container;
        private string description;
        private BXComponentGroup group;
        /// <summary>
        /// Holds the HTML captured by Render, or the HTML restored from the cache through
        /// SetCacheOutput. OnPreRender wraps it in a cached template.
        /// </summary>
        private string htmlOutput;
        private string icon;
        private string iconValue;
        internal bool isCached;
        /// <summary>
        /// Set when IncludeComponentTemplate receives a non-empty componentPage. CacheComponent
        /// never stores output for such a component.
        /// </summary>
        private bool isComplex;
        private string name;
        private string note;
        /// <summary>
        /// Chooses how FillParametersFromParent merges the enclosing component's parameters into
        /// this one.
        /// </summary>
        internal BXOverrideMode overrideMode;
        private BXComponentTemplate template;

        private BXPaging paging;
        private BXComponentParameters parameters = new BXComponentParameters();
        private BXParametersDefinition parametersDefinition = new BXParametersDefinition();
        private BXComponentResults results = new BXComponentResults();
        /// <summary>
        /// App-relative path of the included template. It is found by IncludeComponentTemplate or
        /// restored from the first slot of a cache entry.
        /// </summary>
        internal string templatePath;
        private string title;

        /// <summary>
        /// isPreLoaded guards the one-time PreLoadComponentDefinition call. The dirty flag is
        /// raised by any parameter change. isTemplatePreLoaded guards the template preload.
        /// </summary>
        private bool isPreLoaded = false;
        private bool isComponentDefinitionDirty = false;
        private bool isTemplatePreLoaded;
        /// <summary>
        /// Memoized by GetParameterSourceTemplate. It is either the included template or one loaded
        /// only so that its definition can be read.
        /// </summary>
        private BXComponentTemplate parameterSourceTemplate;

        /// <summary>
        /// The container is added first, while it still has no parent, so AddedControl accepts it
        /// through its special branch. Default parameters exist from construction onward, before
        /// Init or any parameter change.
        /// </summary>
        public BXComponent()
        {
            container = new PlaceHolder();
            container.ID = "BX_COMPONENT_CONTAINER";
            this.Controls.Add(container);

            InitDefaultParams();
            this.Init += OnInitComponent;

            // The menu-creation handler is registered at construction. The populate and
            // cache-refresh handlers are registered later, in OnInitComponent.
            BXHitEvent.Register("Nordenex.Modules.BXPublicPanel.CreateMenu", CreateMenu);
            cache = new BXFileCache(this.GetType());
            // Every parameter change after this subscription marks the component definition dirty.
            parameters.ParameterChanged += parameters_ParameterChanged;
        }

        #region Properties

        public string Name
        {
            // Derived once from AppRelativeVirtualPath and then reused. It stays null and is
            // recomputed on each get while the path is null.
            get
            {
                if (name == null && this.AppRelativeVirtualPath != null)
                {
                    name = BXComponentManager.GetName(this.AppRelativeVirtualPath);
                }
                return name;
            }
            set
            {
                name = value;
            }
        }

        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                this.title = value;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        public string Note
        {
            get
            {
                return note;
            }
            set
            {
                note = value;
            }
        }

        /// <summary>
        /// The getter resolves the path lazily through CalculateIcon. The setter stores the raw
        /// value and clears the resolved one, so the next read recomputes it.
        /// </summary>
        public string Icon
        {
            get
            {
                if (icon == null)
                {
                    CalculateIcon();
                }
                return icon;
            }
            set
            {
                iconValue = value;
                icon = null;
            }
        }

        public string Template
        {
            // Falls back to ".default" when no "Template" parameter exists. InitDefaultParams
            // normally adds that key with the definition's default value.
            get
            {
                if (!Parameters.ContainsKey("Template"))
                {
                    return ".default";
                }
                return Parameters["Template"];
            }
        }

        public BXComponentGroup Group
        {
            get
            {
                return group;
            }
            set
            {
                group = value;
            }
        }

        public BXComponent Component
        {
            // Walks up the Parent chain to the nearest BXComponent ancestor and caches it once
            // found. While none is found, the walk repeats on each access. Process sets the field
            // directly for components outside the control tree.
            get
            {
                if (parentComponent == null)
                {
                    Control temp = Parent;
                    while (temp != null)
                    {
                        BXComponent complexParent = temp as BXComponent;
                        if (complexParent != null)
                        {
                            parentComponent = complexParent;
                            break;
                        }
                        temp = temp.Parent;
                    }
                }
                return parentComponent;
            }
        }

        public string DesignerSite
        {
            // An explicit "@site" parameter, set through SetDesignSite, wins. Otherwise the
            // current site is used, or the default site when there is no current one.
            get
            {
                if (!Parameters.ContainsKey("@site"))
                {
                    return (BXSite.Current ?? BXSite.DefaultSite).Id;
                }
                return Parameters["@site"];
            }
        }

        public string DesignerLang
        {
            // "@lang" overrides the language. Otherwise the current site's language is used, or
            // the default locale when no site is current.
            get
            {
                if (!Parameters.ContainsKey("@lang"))
                {
                    return BXSite.Current == null ? BXLoc.DefaultLocale : BXSite.Current.LanguageId;
                }
                return Parameters["@lang"];
            }
        }

        public BXComponentParameters Parameters
        {
            get
            {
                return parameters;
            }
        }

        [Obsolete("use ComponentCache")]
        public BXComponentResults Results
        {
            get
            {
                return results;
            }
        }

        /// <summary>
        /// Returns the same results bag as the obsolete Results property. IsCached can replace this
        /// bag with one restored from the cache.
        /// </summary>
        public BXComponentResults ComponentCache
        {
            get
            {
                return results;
            }
        }

        public BXParametersDefinition ParamsDefinition
        {
            get
            {
                return parametersDefinition;
            }
        }

        public int CacheDuration
        {
            // A missing or non-numeric value yields 0, which disables caching in OnInitComponent.
            get
            {
                int value;
                if (Int32.TryParse(Parameters["CacheDuration"], out value))
                {
                    return value;
                }
                return 0;
            }
            // Negative values are clamped. Setting -30 stores "0".
            set
            {
                Parameters["CacheDuration"] = Math.Max(0, value).ToString();
            }
        }

        public BXCacheMode CacheMode
        {
            // Parsing ignores case, so "standard" matches Standard. Any text that is not an enum
            // name falls back to None instead of throwing.
            get
            {
                try
                {
                    return (BXCacheMode)Enum.Parse(typeof(BXCacheMode), Parameters.Get("CacheMode", BXCacheMode.None.ToString()), true);
                }
                catch
                { }
                return BXCacheMode.None;
            }
            set
            {
                Parameters["CacheMode"] = value.ToString();
            }
        }

        public bool EnableSef
        {
            get
            {
                // Reads the "EnableSef" parameter as a bool, with false when it is missing.
                return Parameters.Get("EnableSef", false);
            }
        }

        public string TemplateFolder
        {
            // Keeps everything up to and including the last slash. "~/a/b/t.ascx" gives "~/a/b/".
            // A path with no slash gives "", because LastIndexOf returns -1 and adding 1 yields a
            // length of 0.
            get
            {
                if (!String.IsNullOrEmpty(templatePath))
                {
                    return templatePath.Substring(0, templatePath.LastIndexOf("/") + 1);
                }
                return String.Empty;
            }
        }

        public string TemplatePath
        {
            get
            {
                return templatePath;
            }
        }

        public bool IsComponentDesignMode
        {
            // A missing key means false. Any value that Boolean.Parse rejects, such as "yes",
            // counts as design mode on.
            get
            {
                bool designMode = false;
                if (Parameters.ContainsKey("DesignMode"))
                {
                    try
                    {
                        designMode = Boolean.Parse(Parameters["DesignMode"]);
                    }
                    catch (Exception)
                    {
                        designMode = true;
                    }
                }
                return designMode;
            }
        }

        public string Root
        {
            get
            {
                return BXPath.VirtualRootPath;
            }
        }

        public string ComponentRoot
        {
            get
            {
                // The component's own source folder as an absolute virtual path. CalculateIcon
                // also resolves relative icon names against this directory.
                return BXPath.ToVirtualAbsolutePath(this.AppRelativeTemplateSourceDirectory);
            }
        }

        public BXComponentTemplate ComponentTemplate
        {
            get
            {
                return template;
            }
        }

        

        public BXPaging Paging
        {
            // Created on first access. The wrapper holds no state beyond a back reference and
            // reads and writes this component's parameters and results.
            get
            {
                if (this.paging == null)
                {
                    this.paging = new BXPaging(this);
                }
                return this.paging;
            }
        }

        #endregion

        internal static BXParamsBag<BXComponent> Components
        {
            // Per-request registry of components, created in HttpContext.Items on first use. It
            // needs a current HttpContext. OnInitComponent fills it under the key Name + "_" + ID,
            // so a later component with the same pair overwrites the earlier entry.
            get
            {
                if (!HttpContext.Current.Items.Contains(NordenexPageComponentsKey))
                {
                    HttpContext.Current.Items.Add(NordenexPageComponentsKey, new BXParamsBag<BXComponent>());
                }
                return (BXParamsBag<BXComponent>)HttpContext.Current.Items[NordenexPageComponentsKey];
            }
        }

        #region AJAX-support

        public event EventHandler TemplateIncluded;

        #endregion

        #region Event Handling

        private void OnInitComponent(object sender, EventArgs e)
        {
            // This step is skipped for a component run through Process, because such a component
            // has no Parent. The order matters: parent values first, then the subclass definition
            // preload, then defaults only for keys still missing.
            BXHashAdminManager.SetResponseFilter(Response);
            if (this.Parent != null)
            {
                Components[Name + "_" + ID] = this;
                FillParametersFromParent();
                EnsureComponentDefinitionPreloaded();
                FillParametersFromDefinition();
            }

            // Custom mode always qualifies. Standard mode qualifies only while the
            // "ComponentsAutoCache" option is on, which it is by default. Either mode also needs
            // CacheDuration > 0. For example, Standard with the option off, or Custom with
            // duration 0, gives false.
            shouldBeCached = (CacheMode == BXCacheMode.Custom || CacheMode == BXCacheMode.Standard && BXOptionManager.GetOption<bool>("main", "ComponentsAutoCache", true)) && CacheDuration > 0;

            if (shouldBeCached)
            {
                // The key text lists each defined parameter as lowercased name, value, and dashes,
                // in ParamsDefinition order, for example "template-.default-cacheduration-60-".
                // Its string hash, formatted as hex, becomes the key.
                StringBuilder keyBuilder = new StringBuilder();
                foreach (string key in ParamsDefinition.Keys)
                {
                    keyBuilder.AppendFormat("{0}-{1}-", key.ToLowerInvariant(), Parameters[key]);
                }
                cacheKey = baseCacheKey = keyBuilder.ToString().GetHashCode().ToString("X");
                keyBuilder.Length = 0;
            }

            // These handlers are registered during each Init, unlike CreateMenu, which is
            // registered in the constructor.
            BXHitEvent.Register("Nordenex.Modules.BXPublicPanel.PopulateMenu", PopulatePublicPanelMenuInternal);
            BXHitEvent.Register("Nordenex.Main.BXPublicPanel.RefreshComponentCache", RefreshComponentCache);
        }

        /// <summary>
        /// Hook for subclasses to change what HTML is stored. CacheComponent reads this value, and
        /// IsCached passes the cached HTML back through SetCacheOutput.
        /// </summary>
        protected virtual string GetCacheOutput()
        {
            return htmlOutput;
        }

        protected virtual void SetCacheOutput(string output)
        {
            htmlOutput = output;
        }

        /// <summary>
        /// Stores nothing in design mode, for complex components, when this response already came
        /// from the cache, or when caching is off or aborted. The entry is a five-slot list.
        /// IsCached reads slots 0 to 2 as path, HTML and results. It expires CacheDuration seconds
        /// from now, with no sliding expiration.
        /// </summary>
        private void CacheComponent()
        {
            if (IsComponentDesignMode || BXConfigurationUtility.IsDesignMode || isComplex || isCached || !shouldBeCached)
            {
                return;
            }
            List<object> componentCache = new List<object>();
            componentCache.Add(TemplatePath);
            componentCache.Add(GetCacheOutput());
            componentCache.Add(ComponentCache);
            componentCache.Add(String.Empty);
            componentCache.Add(String.Empty);
            cache.Insert(cacheKey, componentCache, null, DateTime.Now.AddSeconds(CacheDuration), TimeSpan.Zero, CacheItemPriority.Normal, null);
        }

        private void IncludeComponentTemplate(string componentPage, string siteTemplate)
        {
            // The path lookup is skipped when isCached is set, because IsCached has already
            // restored templatePath from the cache entry.
            isComplex = !String.IsNullOrEmpty(componentPage);
            cacheOutput = false;
            this.Context.Items[ParametersKey] = Parameters;
            this.Context.Items[ResultsKey] = ComponentCache;
            if (!isCached)
            {
                var component = Component;
                // If the named template is missing, the ".default" template is tried. For example,
                // Template "list" with no "list" folder falls back to ".default". If both lookups
                // fail, the method returns and leaves the container as it is.
                templatePath = BXComponentManager.GetTemplatePath(this.Name, this.Template, componentPage, siteTemplate, component);
                if (String.IsNullOrEmpty(templatePath) && !String.Equals(Template, ".default", StringComparison.OrdinalIgnoreCase))
                {
                    templatePath = BXComponentManager.GetTemplatePath(this.Name, ".default", componentPage, siteTemplate, component);
                }
            }
            if (String.IsNullOrEmpty(templatePath))
            {
                return;
            }
            // A loaded control that is not a BXComponentTemplate is still added to the container,
            // but it gets no parameters, results or parent link.
            Control control = LoadControl(this.TemplatePath);
            template = control as BXComponentTemplate;
            if (template != null)
            {
                template.parentComponent = this;
                template.results = ComponentCache;
                template.parameters = Parameters;
                // The template may add its own parameter definitions. This preload happens once
                // per component, and FillParametersFromDefinition then supplies defaults for any
                // newly defined keys.
                if (!isTemplatePreLoaded)
                {
                    isTemplatePreLoaded = true;
                    template.PreLoadTemplateDefinition(parametersDefinition);
                    FillParametersFromDefinition();
                }
            }
            // The template takes the component's ID. Clearing the container first means repeated
            // calls replace the template instead of stacking copies.
            control.ID = this.ID;
            container.Controls.Clear();
            container.Controls.Add(control);
            if (TemplateIncluded != null)
            {
                TemplateIncluded(this, EventArgs.Empty);
            }
        }

        private void FillParametersFromParent()
        {
            // Nothing is copied without an enclosing component or in None mode.
            // OverrideDefinedOnly copies only keys this component lacks. All overwrites every
            // matching key with the parent's value.
            if (Component == null || overrideMode == BXOverrideMode.None)
            {
                return;
            }
            foreach (var param in Component.Parameters)
            {
                if ((overrideMode == BXOverrideMode.OverrideDefinedOnly && !Parameters.ContainsKey(param.Key)) || overrideMode == BXOverrideMode.All)
                {
                    Parameters[param.Key] = param.Value;
                }
            }
        }

        private void FillParametersFromDefinition()
        {
            // Adds default values only for keys that are still absent. Values that are already
            // set, from markup, the parent or earlier calls, are never overwritten.
            foreach (var param in ParamsDefinition)
            {
                if (!parameters.ContainsKey(param.Key))
                {
                    parameters.Add(param.Key, param.Value.DefaultValue);
                }
            }
        }

        private void RefreshComponentCache(BXCommand command)
        {
            ClearCache();
        }

        /// <summary>
        /// Handles the public-panel menu creation event. The command must carry a non-null
        /// "SectionList" result whose value is a section list, or an exception is thrown. The list
        /// is then passed to the overridable CreatePublicPanelMenu.
        /// </summary>
        private void CreateMenu(BXCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            BXCommandResult commandResult;
            if (!command.CommandResultDictionary.TryGetValue("SectionList", out commandResult))
            {
                throw new InvalidOperationException("Could not find section list!");
            }

            if (commandResult == null)
            {
                throw new InvalidOperationException("Result for section list is not defined!");
            }

            BXPublicPanelMenuSectionList sectionList = (BXPublicPanelMenuSectionList)commandResult.Result;

            if (sectionList == null)
            {
                throw new InvalidOperationException("Section list is not defined!");
            }

            CreatePublicPanelMenu(sectionList);
        }

        private void PopulatePublicPanelMenuInternal(BXCommand command)
        {
            // The command must contain a "ShowMode" entry. A value that is not a BXShowMode fails
            // the cast with InvalidCastException. The section-list checks are the same as in
            // CreateMenu.
            const string SHOW_MODE_KEY = "ShowMode";
            object showModeObject;
            if (!command.Parameters.TryGetValue(SHOW_MODE_KEY, out showModeObject))
            {
                throw new InvalidOperationException(String.Format("Could not find '{0}' in command parameters!", SHOW_MODE_KEY));
            }

            BXShowMode showMode = (BXShowMode)showModeObject;
            
            BXCommandResult commandResult;
            if (!command.CommandResultDictionary.TryGetValue("SectionList", out commandResult))
            {
                throw new InvalidOperationException("Could not find section list!");
            }
            
            if (commandResult == null)
            {
                throw new InvalidOperationException("Result for section list is not defined!");
            }

            BXPublicPanelMenuSectionList sectionList = (BXPublicPanelMenuSectionList)commandResult.Result;
            
            if (sectionList == null)
            {
                throw new InvalidOperationException("Section list is not defined!");
            }

            PopulatePublicPanelMenu(sectionList);
        }

        private void parameters_ParameterChanged(object sender, BXComponentParameterChangedEventArgs e)
        {
            // This is a one-way latch. Only ForceLoadComponentDefinition lowers it again.
            if (isComponentDefinitionDirty)
            {
                return;
            }
            isComponentDefinitionDirty = true;
        }

        #endregion

        internal void InitDefaultParams()
        {
            // Registers the built-in Template definition and localized placeholder texts, then
            // fills defaults. This is why the "Template" key exists from construction onward.
            ParamsDefinition.Add(BXParametersDefinition.Template);
            Title = BXLoc.GetModuleMessage("main", "Component.TitleStub");
            Description = BXLoc.GetModuleMessage("main", "Component.DescriptionStub");
            Note = BXLoc.GetModuleMessage("main", "Component.NoteStub");
            FillParametersFromDefinition();
        }

        private void CalculateIcon()
        {
            // Resolution order: the built-in image by default. With a set icon value, a matching
            // file in the component folder is used first. Otherwise the value is read as
            // app-relative when it starts with "~", or relative to the component's source
            // directory.
            icon = BXPath.ToVirtualAbsolutePath("~/nordenex/images/component.gif");
            if (!String.IsNullOrEmpty(iconValue))
            {
                if (!String.IsNullOrEmpty(Name))
                {
                    // Any failure while probing the component folder is ignored, so resolution
                    // falls through to the path rules below.
                    try
                    {
                        string iconPath = BXPath.Combine(BXComponentManager.GetFolder(Name), iconValue);
                        if (BXSecureIO.FileExists(iconPath))
                        {
                            icon = BXPath.ToVirtualAbsolutePath(iconPath);
                            return;
                        }
                    }
                    catch
                    { }
                }
                if (iconValue == "~" || iconValue.StartsWith("~/") || iconValue.StartsWith("~\\"))
                {
                    icon = BXPath.ToVirtualAbsolutePath(iconValue);
                }
                else
                {
                    icon = BXPath.ToVirtualAbsolutePath(BXPath.Combine(AppRelativeTemplateSourceDirectory, iconValue));
                }
            }
        }

        internal void EnsureComponentDefinitionPreloaded()
        {
            // Runs the subclass preload at most once. ForcePreLoadComponentDefinition bypasses
            // this check and also sets the flag, so a later Init does not preload again.
            if (!isPreLoaded)
            {
                PreLoadComponentDefinition();
            }
            isPreLoaded = true;
        }

        protected BXPagingHelper ResolvePagingHelper(int totalCount, BXPagingParams pagingParams)
        {
            return ResolvePagingHelper(Parameters.GetString("PagingMode"), totalCount, pagingParams.RecordsPerPage, Parameters);
        }

        protected BXPagingHelper ResolvePagingHelper(string name, int totalCount, int recordsPerPage, BXParamsBag<string> specialOptions)
        {
            // "inverse" is matched case-insensitively. Any other mode, including null, uses direct
            // paging.
            switch (name == null ? null : name.ToLowerInvariant())
            {
                case "inverse":
                    return new BXInversePagingHelper(totalCount, recordsPerPage, specialOptions.GetInt("PagingMinRecordsInverse"));
                default:
                    return new BXDirectPagingHelper(totalCount, recordsPerPage);
            }
        }

        [Obsolete("Use PreparePaging with PagingParams")]
        protected BXQueryParams PreparePaging(GetTotalCountMethod count, BXParamsBag<object> request, string pageKey, bool showAll, string defaultPageTemplate, string pageTemplate, string showAllTemplate)
        {
            return PreparePaging(PreparePagingParams(), count, request, pageKey, defaultPageTemplate, pageTemplate, showAllTemplate);
        }

        /// <summary>
        /// Fills ComponentCache with paging URLs and state and returns the query limits. A null
        /// result means no limit is applied. isLegalPage reports whether the requested page had to
        /// be clamped.
        /// </summary>
        protected BXQueryParams PreparePaging(BXPagingParams pagingParams, GetTotalCountMethod count, BXParamsBag<object> request, string pageKey, string defaultPageTemplate, string pageTemplate, string showAllTemplate, out bool isLegalPage)
        {
            BXQueryParams queryParams = null;
            isLegalPage = true;
            BXPagingHelper helper;

            // With paging off, the count delegate is never called. RecordsPerPage of 0 or less
            // returns null, for no limit. A positive value, such as 20, returns records 0 to 19,
            // the first page only.
            if (!Parameters.GetBool("PagingAllow"))
            {
                if (pagingParams.RecordsPerPage <= 0)
                {
                    return null;
                }
                queryParams = new BXQueryParams();
                queryParams.AllowPaging = true;
                queryParams.PagingStartIndex = 0;
                queryParams.PagingRecordCount = pagingParams.RecordsPerPage;
                return queryParams;
            }

            int totalCount = count();
            int pageIndex;

            switch (Parameters.GetString("PagingMode").ToLowerInvariant())
            {
                case "inverse":
                    helper = new BXInversePagingHelper(totalCount, pagingParams.RecordsPerPage, Parameters.GetInt("PagingMinRecordsInverse"));
                    break;
                default:
                    helper = new BXDirectPagingHelper(totalCount, pagingParams.RecordsPerPage);
                    break;
            }

            int requestedIndex;
            if (pagingParams.Page.HasValue)
            {
                requestedIndex = helper.GetPageIndex(pagingParams.Page.Value);
                // The requested index is clamped into [1, helper.Count]. With 5 pages, a request
                // for page 9 becomes 5 and page 0 becomes 1, both marked illegal. The lower bound
                // is applied last, so with 0 pages the index is still 1.
                pageIndex = Math.Max(Math.Min(requestedIndex, helper.Count), 1);
                if (pageIndex != requestedIndex)
                {
                    isLegalPage = false;
                }
            }
            else
            {
                // Without a requested page, the helper chooses the default page index.
                pageIndex = helper.DefaultPageIndex;
            }

            // Showing all records needs both the "PagingAllowAll" parameter and the request flag.
            // In that case queryParams stays null, so the query is not limited.
            bool showAll = Parameters.GetBool("PagingAllowAll") && pagingParams.ShowAll;

            if (!showAll)
            {
                queryParams = new BXQueryParams(helper.GetPagingOptions(pageIndex));
            }

            // A copy of the request is used so the caller's bag is not changed. The page key is
            // set to "{0}" so the page URL template keeps a format slot for each page number. The
            // default-page and show-all URLs are built from the original request.
            BXParamsBag<object> copy = new BXParamsBag<object>();
            if (request != null)
            {
                foreach (var pair in request)
                {
                    copy.Add(pair.Key, pair.Value);
                }
            }

            copy[pageKey] = "{0}";
            ComponentCache["PagingPageUrlTemplate"] = ResolveTemplateUrl(pageTemplate, copy, pageKey);
            ComponentCache["PagingDefaultPageUrl"] = ResolveTemplateUrl(defaultPageTemplate, request, pageKey);
            ComponentCache["PagingShowAllUrl"] = ResolveTemplateUrl(showAllTemplate, request, pageKey);
            // The pager is shown only when there is more than one page, unless "PagingShowOne"
            // forces it for a single page.
            ComponentCache["PagingShow"] = Parameters.GetBool("PagingAllow") && (helper.Count > 1 || Parameters.GetBool("PagingShowOne"));
            ComponentCache["PagingShowAll"] = showAll;
            ComponentCache["PagingTotalRecordCount"] = totalCount;
            ComponentCache["PagingPageIndex"] = pageIndex;
            ComponentCache["PagingHelper"] = helper;

            return queryParams;
        }

        protected BXQueryParams PreparePaging(BXPagingParams pagingParams, GetTotalCountMethod count, BXParamsBag<object> request, string pageKey, string defaultPageTemplate, string pageTemplate, string showAllTemplate)
        {
            bool isLegalPage;
            return PreparePaging(pagingParams, count, request, pageKey, defaultPageTemplate, pageTemplate, showAllTemplate, out isLegalPage);
        }

        protected BXQueryParams PreparePaging(BXPagingParams pagingParams, GetTotalCountMethod count, BXParamsBag<object> request, out bool isLegalPage)
        {
            // Defaults: the current file path is the first-page URL unless "PagingIndexTemplate"
            // is non-empty. "?page=#pageid#" is the page template, "?showall=y" is the show-all
            // template, and "pageid" is the substitution key.
            string defaultTemplate = Request.FilePath;
            if (Parameters.Get<string>("PagingIndexTemplate", String.Empty).Length > 0) defaultTemplate = Parameters.Get<string>("PagingIndexTemplate");
            return PreparePaging(pagingParams, count, request, "pageid", defaultTemplate, Parameters.Get<string>("PagingPageTemplate", "?page=#pageid#"), Parameters.Get<string>("PagingShowAllTemplate", "?showall=y"), out isLegalPage);
        }

        protected BXPagingParams PreparePagingParams(string page, bool showAll)
        {
            BXPagingParams pagingParams;
            pagingParams.AllowPaging = Parameters.GetBool("PagingAllow");
            pagingParams.RecordsPerPage = Parameters.GetInt("PagingRecordsPerPage");
            int result;
            // A non-numeric or missing page, such as "abc", leaves Page null, so PreparePaging
            // uses the helper's default page.
            pagingParams.Page = Int32.TryParse(page, out result) ? (int?)result : null;
            pagingParams.ShowAll = showAll;
            return pagingParams;
        }

        protected BXPagingParams PreparePagingParams()
        {
            // Show-all is requested only when paging is allowed and "PagingShowAll" equals "y",
            // ignoring case. Its default is "n".
            return PreparePagingParams(
                Parameters.GetString("PagingPageID"),
                Parameters.GetBool("PagingAllow") &&
                String.Equals(
                    Parameters.GetString("PagingShowAll", "n"),
                    "y",
                    StringComparison.OrdinalIgnoreCase));
        }

        #region Members for consumers

        /// <summary>
        /// Subclass hook that runs during Init through EnsureComponentDefinitionPreloaded, or
        /// directly through ForcePreLoadComponentDefinition.
        /// </summary>
        protected virtual void PreLoadComponentDefinition()
        {
        }

        /// <summary>
        /// Subclass hook that runs only from ForceLoadComponentDefinition, before the Template
        /// selection list is rebuilt.
        /// </summary>
        protected virtual void LoadComponentDefinition()
        {
        }

        protected struct BXPagingParams
        {
            public int? Page;
            public bool ShowAll;
            public int RecordsPerPage;
            public bool AllowPaging;

            public override int GetHashCode()
            {
                // The hash covers Page, ShowAll and RecordsPerPage, but not AllowPaging. A null
                // Page adds an empty segment. For example, no page, not show-all, and 10 per page
                // hash the string "+False+10".
                return (Page + "+" + ShowAll + "+" + RecordsPerPage).GetHashCode();
            }
        }

        /// <summary>
        /// Typed view over the component's "Paging*" parameters. Setters store bools and ints as
        /// strings. Show instead reads the "PagingShow" result that PreparePaging writes, so it is
        /// meaningful only after PreparePaging has run.
        /// </summary>
        public sealed class BXPaging
        {
            private BXComponent component;

            public BXPaging(BXComponent component)
            {
                if (component == null)
                {
                    throw new ArgumentNullException("component");
                }
                this.component = component;
            }

            public bool Allow
            {
                get
                {
                    return component.Parameters.GetBool("PagingAllow");
                }
                set
                {
                    component.Parameters["PagingAllow"] = value.ToString();
                }
            }

            public bool Show
            {
                get
                {
                    return component.ComponentCache.GetBool("PagingShow");
                }
            }

            public string Position
            {
                get
                {
                    // Null becomes "" and the value is lowercased. IsTopPosition and
                    // IsBottomPosition compare against the lowercase words.
                    return (component.Parameters.GetString("PagingPosition") ?? "").ToLowerInvariant();
                }
                set
                {
                    component.Parameters["PagingPosition"] = value;
                }
            }

            public string Mode
            {
                get
                {
                    return (component.Parameters.GetString("PagingMode") ?? "").ToLowerInvariant();
                }
                set
                {
                    component.Parameters["PagingMode"] = value;
                }
            }

            public string Template
            {
                get
                {
                    return component.Parameters.GetString("PagingTemplate");
                }
                set
                {
                    component.Parameters["PagingTemplate"] = value;
                }
            }

            public bool ShowWhenOnePage
            {
                get
                {
                    return component.Parameters.GetBool("PagingShowOne");
                }
                set
                {
                    component.Parameters["PagingShowOne"] = value.ToString();
                }
            }

            public bool AllowShowAll
            {
                get
                {
                    return component.Parameters.GetBool("PagingAllowAll");
                }
                set
                {
                    component.Parameters["PagingAllowAll"] = value.ToString();
                }
            }

            public int RecordsPerPage
            {
                get
                {
                    return component.Parameters.GetInt("PagingRecordsPerPage");
                }
                set
                {
                    component.Parameters["PagingRecordsPerPage"] = value.ToString();
                }
            }

            public string Title
            {
                get
                {
                    return component.Parameters.GetString("PagingTitle");
                }
                set
                {
                    component.Parameters["PagingTitle"] = value;
                }
            }

            public int MaxPagesInPager
            {
                get
                {
                    return component.Parameters.GetInt("PagingMaxPages");
                }
                set
                {
                    component.Parameters["PagingMaxPages"] = value.ToString();
                }
            }

            public int MinRecordsInverse
            {
                get
                {
                    return component.Parameters.GetInt("PagingMinRecordsInverse");
                }
                set
                {
                    component.Parameters["PagingMinRecordsInverse"] = value.ToString();
                }
            }

            public bool IsTopPosition
            {
                // Any position other than "bottom", including an empty one, shows the pager at the
                // top. Only "top" suppresses the bottom, so an empty or unknown position shows
                // both.
                get
                {
                    return Show && Position != "bottom";
                }
            }

            public bool IsBottomPosition
            {
                get
                {
                    return Show && Position != "top";
                }
            }
        }

        /// <summary>
        /// Callback that returns the total record count. PreparePaging calls it only when paging is
        /// allowed.
        /// </summary>
        public delegate int GetTotalCountMethod();

        protected void IncludeComponentTemplate()
        {
            // An empty componentPage keeps the component non-complex, so its output can still be
            // cached.
            IncludeComponentTemplate(String.Empty);
        }

        protected void IncludeComponentTemplate(string componentPage)
        {
            // Uses the current site template for the template lookup.
            IncludeComponentTemplate(componentPage, BXSite.CurrentTemplate);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // On a cache hit that was not followed by IncludeComponentTemplate, the container
            // receives a cached template built from the stored HTML and path. Both guards throw,
            // because a cached template needs a path and must not replace an already included
            // template.
            if (IsRenderedFromCache)
            {
                if (String.IsNullOrEmpty(TemplatePath))
                {
                    throw new InvalidOperationException("Could not include BXComponentCachedTemplate - template path is not defined!");
                }
                if (template != null)
                {
                    throw new InvalidOperationException("Could not include BXComponentCachedTemplate - another template is already included!");
                }
                template = new BXComponentCachedTemplate(htmlOutput, TemplatePath);
                template.ID = ID;
                container.Controls.Clear();
                container.Controls.Add(template);
            }
        }

        public bool IsRenderedFromCache
        {
            get
            {
                return isCached && cacheOutput;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Cached output is rendered directly from the container. Neither capture nor storage
            // happens, because CacheComponent would also skip a cached response.
            if (IsRenderedFromCache)
            {
                container.RenderControl(writer);
                return;
            }
            HtmlTextWriter localWriter = writer;
            StringBuilder output = new StringBuilder();
            try
            {
                // When caching is on, output goes into a local buffer and is copied to the real
                // writer in finally. Otherwise it is written straight through. Without a template
                // path, base.Render renders every child, including the container.
                if (shouldBeCached)
                {
                    localWriter = new HtmlTextWriter(new StringWriter(output));
                }
                if (String.IsNullOrEmpty(TemplatePath))
                {
                    base.Render(localWriter);
                }
                else
                {
                    container.RenderControl(localWriter);
                }
            }
            catch (System.Threading.ThreadAbortException)
            { }
            finally
            {
                if (shouldBeCached)
                {
                    htmlOutput = output.ToString();
                    writer.Write(htmlOutput);
                }
                // Called whether or not capture happened. Its own guards decide whether an entry
                // is written.
                CacheComponent();
            }
        }

        protected override void AddedControl(Control control, int index)
        {
            // This branch accepts the container on its first addition, and again on re-insertion,
            // because Remove clears its parent. For example, with children [container] and a new
            // control X at index 1: removing the container gives [X], re-inserting it gives [X,
            // container], and X is registered at index 0.
            if (control is PlaceHolder && control.ID == "BX_COMPONENT_CONTAINER" && control.Parent == null)
            {
                base.AddedControl(control, index);
            }
            else if (index != 0)
            {
                this.Controls.Remove(container);
                this.Controls.AddAt(index, container);
                base.AddedControl(control, index - 1);
            }
        }
        #endregion

        #region Component Definition Caching

        public void ForcePreLoadComponentDefinition()
        {
            ForcePreLoadComponentDefinition(false);
        }

        public void ForcePreLoadComponentDefinition(bool resetParameters)
        {
            // The flag is set before the call, so Init's EnsureComponentDefinitionPreloaded will
            // not preload again. Resetting clears every parameter, including design and site keys,
            // and refills definition defaults.
            isPreLoaded = true;
            PreLoadComponentDefinition();
            if (resetParameters)
            {
                ResetParameters();
            }
        }

        public void ForceLoadComponentDefinition()
        {
            // Runs the subclass full-definition hook, then rebuilds the "Template" definition as a
            // single-selection list of the templates found for this component under the current
            // site template. It relies on the "Template" entry that InitDefaultParams registers.
            LoadComponentDefinition();
            List<BXParamValue> values = new List<BXParamValue>();
            BXParamsBag<BXComponentTemplate> templates = BXComponentManager.GetTemplates(BXComponentManager.GetName(AppRelativeVirtualPath), BXSite.CurrentTemplate);
            foreach (string key in templates.Keys)
            {
                string title;
                // A titled template keeps its title. ".default" also gets the lowercased localized
                // "default" word in parentheses. An untitled template shows its folder key, except
                // ".default", which shows the localized word.
                if (!String.IsNullOrEmpty(templates[key].Title))
                {
                    title = templates[key].Title;
                    if (String.Equals(key, ".default", StringComparison.Ordinal))
                    {
                        title += " (" + GetMessage("Kernel.Default").ToLower() + ")";
                    }
                }
                else
                {
                    title = !String.Equals(key, ".default", StringComparison.Ordinal) ? key : GetMessage("Kernel.Default");
                }
                values.Add(new BXParamValue(title, key));
            }

            ParamsDefinition["Template"].Values = values;
            ParamsDefinition["Template"].Type = BXParamType.SingleSelection;
            ParamsDefinition["Template"].RefreshOnDirty = true;
            // Lowers the dirty latch, so EnsureComponentDefinition does nothing until the next
            // parameter change.
            if (isComponentDefinitionDirty)
            {
                isComponentDefinitionDirty = false;
            }
        }
        #endregion

        #region Methods for consumers

        internal BXComponentTemplate Process(BXComponent parent)
        {
            // Runs Init, Load and PreRender manually for a component that is not in a control
            // tree, with the given parent as the enclosing component. Because Parent is null,
            // OnInitComponent skips registration and parameter filling, but it still computes
            // caching. The result is whatever template those steps loaded, or null.
            if (Parent != null)
            {
                throw new InvalidOperationException("Process method can't be called when the component resides in page's DOM.");
            }

            parentComponent = parent;
            OnInit(EventArgs.Empty);
            OnLoad(EventArgs.Empty);
            OnPreRender(EventArgs.Empty);

            return template;
        }

        /// <summary>
        /// The instance overloads without an explicit bag use ComponentCache as the substitution
        /// parameters. All of them delegate to BXComponentManager.
        /// </summary>
        public string MakeLink(string root, string template)
        {
            return MakeLink(root, template, ComponentCache);
        }

        public static string MakeLink(string root, string template, BXParamsBag<object> parameters)
        {
            return BXComponentManager.MakeLink(root, template, parameters);
        }

        public static string MakeLink(string root, string template, object parameter)
        {
            return BXComponentManager.MakeLink(root, template, parameter);
        }

        public static string MakeLink(string template, object parameter)
        {
            return BXComponentManager.MakeLink(template, parameter);
        }

        public string MakeLink(string template)
        {
            return MakeLink(template, ComponentCache);
        }

        public string MakeLink(string template, BXParamsBag<object> parameters)
        {
            return BXComponentManager.MakeLink(template, parameters);
        }

        /// <summary>
        /// Forwards the root and template pair to BXComponentManager.MakeLink without any parameter
        /// bag.
        /// </summary>
        public string CombineLink(string root, string template)
        {
            return BXComponentManager.MakeLink(root, template);
        }

        public string Map(BXParamsBag<string> mappingRule, string defaultCode)
        {
            // Same as the rootFolder overload, with an empty root folder.
            return BXComponentManager.Map(String.Empty, mappingRule, defaultCode);
        }

        public string Map(string rootFolder, BXParamsBag<string> mappingRule, string defaultCode)
        {
            return BXComponentManager.Map(rootFolder, mappingRule, defaultCode);
        }

        /// <summary>
        /// The overloads without a variables bag pass ComponentCache. Overloads without currentUri
        /// pass null. The rootFolder-plus-sefUrl form first joins the two through MakeLink.
        /// </summary>
        public void MapVariable(string rootFolder, BXParamsBag<string> mappingUrlRule)
        {
            MapVariable(rootFolder, mappingUrlRule, ComponentCache);
        }

        public string MapVariable(string rootFolder, BXParamsBag<string> mappingUrlRule, BXParamsBag<object> variables, string defaultCode)
        {
            return MapVariable(rootFolder, mappingUrlRule, variables, defaultCode, null);
        }
        
        public string MapVariable(string rootFolder, BXParamsBag<string> mappingUrlRule, BXParamsBag<object> variables, string defaultCode, string currentUri)
        {
            return BXComponentManager.MapVariable(rootFolder, mappingUrlRule, variables, defaultCode, currentUri);
        }

        public string MapVariable(string rootFolder, BXParamsBag<string> mappingUrlRule, BXParamsBag<object> variables)
        {
            return BXComponentManager.MapVariable(rootFolder, mappingUrlRule, variables, null);
        }

        public void MapVariable(string rootFolder, string sefUrl, BXParamsBag<object> variables)
        {
            BXComponentManager.MapVariable(MakeLink(rootFolder, sefUrl), variables);
        }

        public void MapVariable(string sefuTemplate, BXParamsBag<object> variables)
        {
            BXComponentManager.MapVariable(sefuTemplate, variables);
        }

        public void MapVariable(string sefuTemplate)
        {
            MapVariable(sefuTemplate, ComponentCache);
        }

        public void MapVariable(BXParamsBag<string> mappingRule, BXParamsBag<object> variables)
        {
            MapVariable(mappingRule, variables, null);
        }

        public void MapVariable(BXParamsBag<string> mappingRule, BXParamsBag<object> variables, string currentUri)
        {
            BXComponentManager.MapVariable(mappingRule, variables, currentUri);
        }

        public void MapVariable(BXParamsBag<string> mappingRule)
        {
            MapVariable(mappingRule, ComponentCache);
        }

        public void ClearCache()
        {
            // Removes the entry under the current, possibly extended, key. Afterwards baseCacheKey
            // equals cacheKey, so a later IsCached call with extra parameters appends new segments
            // to this key.
            cache.Remove(cacheKey);
            baseCacheKey = cacheKey;
        }

        public virtual bool IsCached(params object[] parameters)
        {
            // Design mode or disabled caching always reports a miss and clears isCached.
            if (IsComponentDesignMode || !shouldBeCached)
            {
                isCached = false;
                return isCached;
            }
            // Extra parameters extend the key only while it still equals the base key, which in
            // practice means the first call after Init. A null parameter adds nothing but still
            // uses up its position number.
            if (cacheKey.Equals(baseCacheKey))
            {
                for (int i = 0; i < parameters.Length; ++i)
                {
                    if (parameters[i] == null) continue;
                    // An enumerable is hashed by XOR-ing its items' hashes, so order does not
                    // matter and equal pairs cancel. [1,2] and [2,1] give the same hash, and [5,5]
                    // gives 0. For example, base key "1A2B" with the single int 7 becomes
                    // "1A2BExtra1-7-".
                    IEnumerable enumerable = parameters[i] as IEnumerable;
                    int hashCode = 0;
                    if (enumerable != null)
                    {
                        foreach (object item in enumerable)
                        {
                            hashCode ^= item == null ? 0 : item.GetHashCode();
                        }
                    }
                    else
                    {
                        hashCode = parameters[i].GetHashCode();
                    }
                    cacheKey += String.Format("Extra{0}-{1}-", i + 1, hashCode);
                }
            }
            List<object> componentInfo = cache.Get(cacheKey) as List<object>;
            if (componentInfo != null)
            {
                // On a hit, the stored path, HTML and results replace the current ones. Empty
                // stored strings leave the current values in place. IncludeComponentTemplate then
                // skips its lookup, and OnPreRender can render the cached HTML.
                isCached = true;
                if (!String.IsNullOrEmpty((string)componentInfo[0]))
                {
                    templatePath = (string)componentInfo[0];
                }
                if (!String.IsNullOrEmpty((string)componentInfo[1]))
                {
                    SetCacheOutput((string)componentInfo[1]);
                }
                if (componentInfo[2] is BXComponentResults)
                {
                    results = componentInfo[2] as BXComponentResults;
                }
            }
            return isCached;
        }

        public void AbortCache()
        {
            // Turns caching off for the rest of this request. It must run before Render to prevent
            // capture and storage. IsCached then always reports a miss.
            this.shouldBeCached = false;
        }

        public virtual bool ProcessCommand(string commandName, BXParamsBag<object> commandParameters, List<string> commandErrors)
        {
            // Default command handler. It performs nothing and reports success. Subclasses
            // override it to act on named commands and add messages to commandErrors.
            return true;
        }

        internal void SetDesignMode(bool turnOn)
        {
            // Turning design mode off writes "False" only when the key already exists. Otherwise
            // the key stays absent, which IsComponentDesignMode already reads as off.
            if (!turnOn && !Parameters.ContainsKey("DesignMode"))
            {
                return;
            }
            Parameters["DesignMode"] = turnOn.ToString();
        }

        internal void SetDesignSite(string value)
        {
            // Adds the key when missing and replaces the value otherwise. SetDesignLang below
            // follows the same pattern for "@lang".
            if (!Parameters.ContainsKey("@site"))
            {
                Parameters.Add("@site", value);
            }
            else
            {
                Parameters["@site"] = value;
            }
        }

        internal void SetDesignLang(string value)
        {
            if (!Parameters.ContainsKey("@lang"))
            {
                Parameters.Add("@lang", value);
            }
            else
            {
                Parameters["@lang"] = value;
            }
        }
        #endregion

        #region Public Panel

        public virtual void ProcessMessage(BXCommand cmd, bool executionContext, string executionVirtualPath)
        {

        }

        public virtual BXComponentPopupMenuInfo PopupMenuInfo
        {
            get
            {
                // Users without the "ProductSettingsManage" operation get no menu operations.
                // Cache refresh is offered under the same mode rule as caching in OnInitComponent,
                // ignoring the duration. Parameter editing and template copying are offered only
                // to components with no enclosing component.
                bool canOperate = BXPrincipal.Current.IsCanOperate("ProductSettingsManage");
                if (!canOperate)
                {
                    return new BXComponentPopupMenuInfo(BXComponentPopupMenuStandardOperation.None);
                }

                bool hasCache = CacheMode != BXCacheMode.None && (CacheMode != BXCacheMode.Standard || BXOptionManager.GetOption<bool>("main", "ComponentsAutoCache", true));
                BXComponentPopupMenuStandardOperation standardOperations = BXComponentPopupMenuStandardOperation.None;

                if (hasCache)
                {
                    standardOperations |= BXComponentPopupMenuStandardOperation.RefreshCache;
                }

                if (Component == null)
                {
                    standardOperations |= BXComponentPopupMenuStandardOperation.EditParameters | BXComponentPopupMenuStandardOperation.CopyTemplate;
                }

                // Template editing is offered only for templates under "~/nordenex/templates/".
                if (!String.IsNullOrEmpty(TemplatePath) && TemplatePath.StartsWith("~/nordenex/templates/"))
                {
                    standardOperations |= BXComponentPopupMenuStandardOperation.EditTemplate;
                }

                return new BXComponentPopupMenuInfo(standardOperations);
            }
        }

        public virtual void CreatePublicPanelMenu(BXPublicPanelMenuSectionList sectionList)
        {

        }

        public virtual void PopulatePublicPanelMenu(BXPublicPanelMenuSectionList sectionList)
        {

        }

        #endregion

        #region Load Component Definition API

        public void EnsureComponentDefinition()
        {
            EnsureComponentDefinition(false);
        }

        public void EnsureComponentDefinition(bool loadTemplate)
        {
            // Reloads only after a parameter change has raised the dirty latch. The template
            // definition is reloaded as well only on request.
            if (!isComponentDefinitionDirty)
            {
                return;
            }
            ForceLoadComponentDefinition();
            if (loadTemplate)
            {
                ForceLoadTemplateDefinition();
            }
        }

        public void ResetParameters()
        {
            // Removes every parameter, then restores definition defaults. Values from markup, the
            // parent or design settings are lost.
            parameters.Clear();
            FillParametersFromDefinition();
        }

        public bool IsComponentDefinitionDirty
        {
            get
            {
                return isComponentDefinitionDirty;
            }
        }

        #endregion

        

        #region Load Template Definition API
        public void ForcePreLoadTemplateDefinition()
        {
            // Setting the flag stops IncludeComponentTemplate from preloading again. A null
            // parameter-source template leaves the definition unchanged.
            isTemplatePreLoaded = true;
            BXComponentTemplate template = GetParameterSourceTemplate();
            if (template != null)
            {
                template.PreLoadTemplateDefinition(ParamsDefinition);
            }
        }

        public void ForceLoadTemplateDefinition()
        {
            // Adds the template's full definition to this component's definition. Nothing happens
            // when no template can be found or loaded.
            BXComponentTemplate template = GetParameterSourceTemplate();
            if (template != null)
            {
                template.LoadTemplateDefinition(ParamsDefinition);
            }
        }

        private BXComponentTemplate GetParameterSourceTemplate()
        {
            // The result is memoized once found. The already included template is preferred.
            // Otherwise a template is loaded only to read its definition, using the same
            // ".default" fallback as IncludeComponentTemplate, with DefaultTemplatePage as the
            // page name.
            if (parameterSourceTemplate != null)
            {
                return parameterSourceTemplate;
            }

            parameterSourceTemplate = template;
            if (parameterSourceTemplate == null)
            {
                try
                {
                    string templatePath = BXComponentManager.GetTemplatePath(this.Name, this.Template, DefaultTemplatePage, BXSite.CurrentTemplate, Component);
                    if (String.IsNullOrEmpty(templatePath) && !String.Equals(Template, ".default", StringComparison.OrdinalIgnoreCase))
                    {
                        templatePath = BXComponentManager.GetTemplatePath(this.Name, ".default", DefaultTemplatePage, BXSite.CurrentTemplate, Component);
                    }
                    // Any failure, such as a missing path or a control that is not a
                    // BXComponentTemplate, is swallowed. The field then stays null and the lookup
                    // is retried on the next call.
                    parameterSourceTemplate = (BXComponentTemplate)LoadControl(templatePath);
                    parameterSourceTemplate.parameters = Parameters;
                    parameterSourceTemplate.results = ComponentCache;
                }
                catch
                {
                }
            }
            return parameterSourceTemplate;
        }

        protected virtual string DefaultTemplatePage
        {
            get
            {
                // The template page name used when a template is loaded only for its definition.
                // Subclasses can override it.
                return "template";
            }
        }
        #endregion

        private string ResolveTemplateUrl(string template, BXParamsBag<object> parameters, params string[] exceptions)
        {
            // Without parameters, the template is returned as is. Otherwise it is expanded through
            // BXSefUrlUtility with the given exception keys. A result starting with "~/" is then
            // resolved against this control.
            string url = parameters == null ? template : BXSefUrlUtility.MakeLink(template, parameters, exceptions);
            if (url.StartsWith("~/"))
            {
                url = this.ResolveUrl(url);
            }
            return url;
        }

        public string ResolveTemplateUrl(string template, BXParamsBag<object> parameters)
        {
            //Cast "params" explicitly to solve ambiguous declaration compilation errors.
            return ResolveTemplateUrl(template, parameters, (string[])null);
        }

        public void RedirectTemplateUrl(string template, BXParamsBag<object> parameters)
        {
            string result = ResolveTemplateUrl(template, parameters);
            // A query-only result is applied to the current URL, replacing its query. For example,
            // "?page=2" keeps the current scheme, host and path and redirects with query "page=2".
            // Any other result is redirected to unchanged.
            if (result.StartsWith("?"))
            {
                UriBuilder builder = new UriBuilder(BXSefUrlManager.CurrentUrl);
                builder.Query = result.Substring(1);
                result = builder.Uri.ToString();
            }
            Response.Redirect(result);
        }
    }
}

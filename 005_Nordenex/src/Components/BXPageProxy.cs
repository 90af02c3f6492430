/*
 * Keeps a page's markup in InnerHtml and a map of component proxies by id, resolves each proxy to
 * a runtime control, and writes edits back to the file. AddComponentProxy and ResolveControlId
 * both go through FillProxy. FillProxy first takes the first entry in Dependencies that can
 * resolve the tag, and otherwise uses TryCommonResolve. TryCommonResolve searches the loaded
 * System.Web assembly for "asp" tags and caches what it finds in depRuntimeCache. The resolved
 * type becomes a component, an IncludeComponent or a plain control with attributes injected by
 * name, and it is recorded in RawControls. Save swaps each dirty proxy's original markup for its
 * rendered form and then writes the file.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Text;
using System.Web.Compilation;
using System.Web.UI;
using Nordenex.UI;
using Nordenex.IO;

namespace Nordenex.Components
{
    public class BXPageProxy : IBXChangeable
    {
        /// <summary>
        /// The collections must exist before LoadCommonControls runs, because that method appends
        /// to Dependencies.
        /// </summary>
        internal BXPageProxy(string path)
        {
            this.dependencies = new List<BXPageDependency>();
            this.components = new Dictionary<string, BXComponentProxy>();
            this.rawControls = new Dictionary<string, Control>();
            this.path = path;
            this.LoadCommonControls();
        }

        internal BXPageProxy() : this(String.Empty) { }

        public string Path { get { return path; } set { path = value; } }
        public string InnerHtml { get { return innerHtml; } set { innerHtml = value; } }
        /// <summary>
        /// Takes the first loaded assembly whose full name matches the pattern and remembers it for
        /// asp tag lookups. If none is loaded, depSystemWeb stays null and TryCommonResolve returns
        /// null for every tag. It also registers IncludeComponent as the first dependency, so
        /// FillProxy checks it before any other.
        /// </summary>
        internal void LoadCommonControls()
        {
            // load asp dependencies
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly a in asms)
            {
                // "System.Web, Version=..." matches because a comma follows.
                // "System.Web.Extensions" does not match, because a dot follows.
                if (Regex.Match(a.FullName, @"System.Web[^.a-zA-Z]", RegexOptions.IgnoreCase).Success)
                {
                    this.depSystemWeb = a;
                    break;
                }
            }

            BXPageDependency dep = new BXPageDependency("IncludeComponent", String.Empty, String.Empty, typeof(IncludeComponent).Assembly.FullName, "Nordenex.UI");
            this.Dependencies.Add(dep);
        }

        /// <summary>
        /// Tries resolve proxy to commonwise deps, i.e. to widely used ASP.NET controls
        /// </summary>
        /// <param name="proxy"></param>
        /// <returns></returns>
        internal BXPageDependency TryCommonResolve(BXComponentProxy proxy)
        {
            // A tag written as asp:Label gives the key "asp.Label", which IsCommonControl also
            // uses.
            string cacheKey = proxy.TagPrefix + "." + proxy.TagName;

            Type runtimeType = null;

            if (depRuntimeCache.ContainsKey(cacheKey))
            {
                runtimeType = depRuntimeCache[cacheKey];
            }

            // Only types that are found get cached, so a tag that cannot be resolved is searched
            // for again on every call.
            if (runtimeType == null)
            {
                if (depSystemWeb != null && proxy.TagPrefix == "asp")
                {
                    runtimeType = this.FindControlType(proxy, depSystemWeb);
                    if (runtimeType != null)
                    {
                        depRuntimeCache.Add(cacheKey, runtimeType);
                    }
                }
            }

            if (runtimeType == null)
            {
                return null;
            }

            BXPageDependency dep = null;
            try
            {
                // Src is empty, so FillProxy builds the type name from this namespace, the tag
                // name and the System.Web full name.
                dep = new BXPageDependency(proxy.TagName, proxy.TagPrefix, String.Empty, depSystemWeb.FullName, runtimeType.Namespace);
            }
            catch
            {
            }
            return dep;
        }

        /// <summary>
        /// The scan is linear and the name match is case-sensitive; the first type that also passes
        /// CheckBaseClassIsWebControl wins. Any exception, including one from GetTypes, gives null.
        /// </summary>
        internal Type FindControlType(BXComponentProxy proxy, Assembly a)
        {
            Type t = null;
            try
            {
                Type[] classes = a.GetTypes();
                foreach (Type c in classes)
                {
                    if (c.Name == proxy.TagName && this.CheckBaseClassIsWebControl(c))
                    {
                        t = c;
                        break;
                    }
                }
            }
            catch
            {
            }
            return t;
        }

        /// <summary>
        /// Walks the ancestors of t, but not t itself, and compares their simple names without case
        /// against "control" or "webcontrol". A type named Control in any namespace therefore
        /// counts, while passing Control itself returns false.
        /// </summary>
        internal bool CheckBaseClassIsWebControl(Type t)
        {
            bool res = false;
            Type cur = t;
            try
            {
                while (cur.BaseType != null)
                {
                    if (cur.BaseType.Name.Equals("control", StringComparison.OrdinalIgnoreCase) || // try innerHTML like Control class
                        cur.BaseType.Name.Equals("webcontrol", StringComparison.OrdinalIgnoreCase)) // try span like WebControl class
                    {
                        res = true;
                        break;
                    }
                    cur = cur.BaseType;
                }
            }
            catch
            {
            }

            return res;
        }

        /// <summary>
        /// This is true only after TryCommonResolve has cached this key in this instance.
        /// </summary>
        internal bool IsCommonControl(BXComponentProxy proxy)
        {
            return this.depRuntimeCache.ContainsKey(proxy.TagPrefix + "." + proxy.TagName);
        }

        /// <summary>
        /// For each writable public property, the first attribute whose key matches the property
        /// name without case is assigned as a string. If the property is not string-typed, SetValue
        /// throws and that property is skipped. Either way the attribute loop stops at the first
        /// name match.
        /// </summary>
        internal void InjectAttributes(BXComponentProxy proxy, Control inst)
        {
            if (!this.IsCommonControl(proxy))
            {
                return;
            }
            try
            {
                Type t = inst.GetType();
                // filter the properties
                PropertyInfo[] props = t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty | BindingFlags.SetField);
                foreach (PropertyInfo pi in props)
                {
                    if (pi.CanWrite)
                    {
                        foreach (KeyValuePair<string, string> attr in proxy.Attributes)
                        {
                            if (attr.Key.Equals(pi.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    pi.SetValue(inst, attr.Value, null);
                                    break;
                                }
                                catch
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public List<BXPageDependency> Dependencies { get { return this.dependencies; } }
        public Dictionary<string, BXComponentProxy> Components { get { return this.components; } }
        public Dictionary<string, Control> RawControls { get { return this.rawControls; } }

        public ComponentUnserializationMode CompUnserMode
        {
            get
            {
                return this.unserialMode;
            }
            set
            {
                // Storing ComponentInstance in place of Default means FillProxy only ever compares
                // against the two concrete modes after a set.
                if (value == ComponentUnserializationMode.Default)
                    this.unserialMode = ComponentUnserializationMode.ComponentInstance;
                else
                    this.unserialMode = value;
            }
        }

        #region IBXChangeable Members
        /// <summary>
        /// Indicates whether this page is changed at least in one of its proxies
        /// </summary>
        public bool IsDirty
        {
            // Any one dirty proxy makes the page dirty; with no components the result is false.
            get
            {
                foreach (BXComponentProxy bxcp in this.Components.Values)
                    if (bxcp.IsDirty) return true;
                return false;
            }
            set
            {
                foreach (BXComponentProxy bxcp in this.Components.Values)
                    bxcp.IsDirty = value;
            }
        }
        #endregion

        /// <summary>
        /// Returns null for an unknown id. A proxy filled in IncludeComponentInstance mode keeps
        /// Instance null. Each call therefore runs FillProxy again and builds a new
        /// IncludeComponent, while RawControls keeps the first one.
        /// </summary>
        public BXComponentProxy ResolveControlId(string id)
        {
            if (this.Components.ContainsKey(id))
            {
                // testing for a unique execution case (one method call)
                if (this.Components[id].Instance != null)
                {
                    return this.Components[id];
                }
                this.FillProxy(this.Components[id]);
                return this.Components[id];
            }
            return null;
        }

        /// <summary>
        /// Dependencies are tried in list order, and the first one whose CanResolve accepts the tag
        /// is used.
        /// </summary>
        private void FillProxy(BXComponentProxy proxy)
        {
            BXPageDependency dependency = null;
            foreach (BXPageDependency pageDep in this.Dependencies)
            {
                if (pageDep.CanResolve(proxy.TagName, proxy.TagPrefix))
                {
                    dependency = pageDep;
                    break;
                }
            }
            if (dependency == null)
            {
                dependency = this.TryCommonResolve(proxy);
            }
            if (dependency == null)
                return;
            Assembly depAssembly = null;
            Type depType = null;
            // case 1. This dependency was src attribute
            if (!String.IsNullOrEmpty(dependency.Src))
            {
                // The page at Src is compiled through BuildManager. The class name comes from
                // BXParser and is looked up ignoring case, giving null rather than throwing when
                // it is missing.
                depAssembly = BuildManager.GetCompiledAssembly(dependency.Src);
                depType = depAssembly.GetType(BXParser.GetClass(dependency.Src), false, true);
            }
            else
            // case 2. Having namespace - waaaay deeper =(
            {
                // For an asp Label this builds "System.Web.UI.WebControls.Label,System.Web,
                // Version=...". That is an assembly-qualified name, which Type.GetType resolves or
                // answers with null.
                StringBuilder sb = new StringBuilder();
                sb.Append(dependency.Namespace);
                sb.Append(".");
                sb.Append(proxy.TagName);
                if (!String.IsNullOrEmpty(dependency.Assembly))
                {
                    sb.Append(",");
                    sb.Append(dependency.Assembly);
                }
                depType = Type.GetType(sb.ToString());
            }
            // Clearing both fields first keeps an earlier fill from surviving a failed one.
            // AddComponentProxy relies on these two fields to decide whether to keep the proxy.
            proxy.Instance = null;
            proxy.Include = null;
            if (depType != null)
            {
                Control ctrl = null;

                if (depType == typeof(IncludeComponent) && !String.IsNullOrEmpty(proxy.Attributes["ComponentName"]))
                {
                    // asspect based filling
                    if (this.CompUnserMode == ComponentUnserializationMode.ComponentInstance)
                    {
                        BXComponent comp = null;
                        string name = proxy.Attributes["ComponentName"];
                        if (!String.IsNullOrEmpty(name))
                            comp = BXComponentManager.CreateInstance(name);
                        if (comp != null)
                        {
                            comp.ID = proxy.Id;
                            foreach (string k in proxy.Attributes.Keys)
                            {
                                comp.Attributes[k] = proxy.Attributes[k];
                            }
                            proxy.Instance = comp;
                            ctrl = comp;
                        }
                    }
                    else if (this.CompUnserMode == ComponentUnserializationMode.IncludeComponentInstance)
                    {
                        IncludeComponent inc = new IncludeComponent();
                        inc.ComponentName = proxy.Attributes["ComponentName"];
                        inc.ID = proxy.Id;
                        foreach (string k in proxy.Attributes.Keys)
                        {
                            inc.Attributes[k] = proxy.Attributes[k];
                        }
                        proxy.Include = inc;
                        ctrl = inc;
                    }
                }
                else
                {
                    try
                    {
                        // Other types need a public parameterless constructor. Failures are
                        // swallowed, and types that are not a Control leave ctrl null. Only
                        // Instance or Include admit a proxy to Components, so a control built here
                        // lands in RawControls alone.
                        object rawInst = depType.GetConstructor(Type.EmptyTypes).Invoke(new object[0]);
                        ctrl = rawInst as Control;
                        if (ctrl != null)
                        {
                            InjectAttributes(proxy, ctrl);
                        }
                    }
                    catch
                    {
                    }
                }

                if (ctrl != null)
                {
                    // The first control built for an id is the one kept.
                    if (!this.RawControls.ContainsKey(proxy.Id))
                        this.RawControls.Add(proxy.Id, ctrl);
                }
            }
        }

        /// <summary>
        /// Proxies with no id, or whose id is already present, are ignored without error. A proxy
        /// is kept only if FillProxy produced a component instance or an include.
        /// </summary>
        public void AddComponentProxy(BXComponentProxy proxy)
        {
            // do not add controls without an id
            if (String.IsNullOrEmpty(proxy.Id))
                return;

            // we cannot add proxies with ids from our already parsed structure
            if (this.Components.ContainsKey(proxy.Id))
                return;

            this.FillProxy(proxy);
            if (proxy.Instance != null || proxy.Include != null)
            {
                this.Components.Add(proxy.Id, proxy);
            }
        }

        public static BXPageProxy Create(string virtualPath)
        {
            return Create(virtualPath, ComponentUnserializationMode.Default);
        }

        public static BXPageProxy Create(string virtualPath, ComponentUnserializationMode cmode)
        {
            BXPageProxy newPage = BXParser.ParsePage(virtualPath, cmode);
            // Clearing the flags right after parsing means Save rewrites only proxies that have
            // changed since then.
            newPage.IsDirty = false;
            return newPage;
        }

        public static BXPageProxy CreateFromContent(string path, string content)
        {
            return CreateFromContent(path, content, ComponentUnserializationMode.Default);
        }

        public static BXPageProxy CreateFromContent(string path, string content, ComponentUnserializationMode cmode)
        {
            BXPageProxy proxy = BXParser.ParseContent(path, content, cmode);
            proxy.IsDirty = false;
            return proxy;
        }

        /// <summary>
        /// String.Replace swaps every occurrence of the proxy's original markup, so identical
        /// markup elsewhere on the page changes too. Replacements must finish before the write,
        /// because both branches take the new InnerHtml. The extension test ignores case, so
        /// ".ASPX" also goes through SaveAspx.
        /// </summary>
        public void Save()
        {
            foreach (BXComponentProxy proxy in this.Components.Values)
            {
                if (proxy.IsDirty)
                {
                    // replace
                    this.InnerHtml = this.InnerHtml.Replace(proxy.InnerHtml, proxy.Render());
                }
            }
            if (System.IO.Path.GetExtension(this.path).Equals(".aspx", StringComparison.InvariantCultureIgnoreCase))
            {
                BXSecureIO.SaveAspx(BXPath.ToVirtualRelativePath(this.path), this, null);
            }
            else
            {
                BXSecureIO.FileWriteAllText(BXPath.ToVirtualRelativePath(this.path), this.InnerHtml);
            }
        }

        /// <summary>
        /// This cache belongs to each instance, keyed "prefix.tagname", and holds only asp types
        /// found in depSystemWeb.
        /// </summary>
        Dictionary<string, Type> depRuntimeCache = new Dictionary<string, Type>();

        string path;
        string innerHtml;
        List<BXPageDependency> dependencies;
        Assembly depSystemWeb;
        Dictionary<string, BXComponentProxy> components;
        Dictionary<string, Control> rawControls;
        ComponentUnserializationMode unserialMode;
    }
}

/*
 * Holds one tag registration for a page: a tag prefix plus either a source file with a tag name,
 * or a namespace with an optional assembly. IsValid checks that one of those combinations is
 * complete. CanResolve tells whether a given prefix and tag name fall under this registration.
 */
using System;
using System.Web.UI;

namespace Nordenex.Components
{
    public class BXPageDependency
    {
        #region Constructors
        public BXPageDependency()
        {
        }

        public BXPageDependency(string tagName, string tagPrefix, string src, string assembly, string namespc)
        {
            this.TagName = tagName;
            this.TagPrefix = tagPrefix;
            this.Src = src;
            this.Assembly = assembly;
            this.Namespace = namespc;
        }
        #endregion

        private string tagName;
        public string TagName
        {
            get { return this.tagName; }
            set { this.tagName = value; }
        }

        private string tagPrefix;
        public string TagPrefix
        {
            get { return this.tagPrefix; }
            set { this.tagPrefix = value; }
        }

        private string src;
        public string Src
        {
            get { return this.src; }
            set { this.src = value; }
        }

        private string assembly;
        public string Assembly
        {
            get { return this.assembly; }
            set { this.assembly = value; }
        }

        private string namespaceParam;
        public string Namespace
        {
            get { return this.namespaceParam; }
            set { this.namespaceParam = value; }
        }

        #region Methods
        /// <summary>
        /// Valid when any one set is completely filled: Src, TagName and TagPrefix; Namespace and
        /// TagPrefix; or Assembly, Namespace and TagPrefix. For example, TagPrefix "bx" with only
        /// Namespace set gives true, while Src and TagName without a prefix give false.
        /// </summary>
        public bool IsValid()
        {
            if ((string.IsNullOrEmpty(this.Src) || string.IsNullOrEmpty(this.TagName) || string.IsNullOrEmpty(this.TagPrefix))
                && (string.IsNullOrEmpty(this.Namespace) || string.IsNullOrEmpty(this.TagPrefix))
                && (string.IsNullOrEmpty(this.Assembly) || string.IsNullOrEmpty(this.Namespace) || string.IsNullOrEmpty(this.TagPrefix)))
                return false;

            return true;
        }

        public bool CanResolve(string tagName, string tagPrefix)
        {
            // An empty argument never resolves, even against a registration whose own names are
            // empty.
            if (string.IsNullOrEmpty(tagName) || string.IsNullOrEmpty(tagPrefix))
                return false;

            // Matches when the tag name and the prefix equal those the registration names, ignoring
            // case: the built-in IncludeComponent names no prefix, a Namespace registration no tag name.
            return (string.IsNullOrEmpty(this.TagName) || tagName.Equals(this.TagName, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(this.TagPrefix) || tagPrefix.Equals(this.TagPrefix, StringComparison.OrdinalIgnoreCase));
        }
        #endregion
    }
}

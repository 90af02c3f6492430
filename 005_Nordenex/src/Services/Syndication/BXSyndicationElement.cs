/*
 * A syndication element base type that exposes the extension-container interface as overridable
 * members. In this type every extension and extension-factory member throws
 * NotImplementedException, as do the three enumerators, while SaveToXml writes nothing. Any real
 * extension handling therefore has to come from a subclass overriding the virtual members.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;


namespace Nordenex.Services.Syndication
{
    public class BXSyndicationElement: IBXSyndicationElementExtensionContainer
    {
        public virtual IList<IBXSyndicationElementExtension> Extensions
        {
            get { throw new NotImplementedException(); }
        }
        public virtual IBXSyndicationElementExtension FindExtension(string localName, string ns)
        {
            throw new NotImplementedException();
        }
        public virtual IList<IBXSyndicationElementExtension> FindExtensions(string localName, string ns)
        {
            throw new NotImplementedException();
        }
        public virtual void AddExtension(IBXSyndicationElementExtension extension)
        {
            throw new NotImplementedException();
        }
        public virtual void AddExtensions(IBXSyndicationElementExtension[] extensions)
        {
            throw new NotImplementedException();
        }
        public virtual void RemoveExtensions(string localName, string ns)
        {
            throw new NotImplementedException();
        }
        public virtual int ExtensionCount
        {
            get { throw new NotImplementedException(); }
        }
        public virtual IList<IBXSyndicationElementExtensionFactory> ExtensionFactories
        {
            get { throw new NotImplementedException(); }
        }
        public virtual void AddExtensionFactory(IBXSyndicationElementExtensionFactory extension)
        {
            throw new NotImplementedException();
        }
        public virtual void RemoveExtensionFactory(string localName, string ns)
        {
            throw new NotImplementedException();
        }
        public virtual int ExtensionFactoryCount
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// The three GetEnumerator implementations are not virtual, so a subclass cannot replace
        /// them through override.
        /// </summary>
        public IEnumerator<IBXSyndicationElementExtension> GetEnumerator()
        {
            throw new NotImplementedException();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Implemented explicitly, so a caller reaches the factory enumeration only through an
        /// IEnumerable&lt;IBXSyndicationElementExtensionFactory&gt; reference. The public
        /// GetEnumerator above serves the extension enumeration.
        /// </summary>
        IEnumerator<IBXSyndicationElementExtensionFactory> IEnumerable<IBXSyndicationElementExtensionFactory>.GetEnumerator()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Virtual with an empty body, so the base type writes nothing to writer and any output
        /// comes from an override.
        /// </summary>
        public virtual void SaveToXml(System.Xml.XmlWriter writer)
        {
        }
    }
}

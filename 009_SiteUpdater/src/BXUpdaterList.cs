/*
 * Gives List and SortedList subclasses a compact custom XML form through IXmlSerializable.
 * WriteXml emits a List element whose children wrap each entry: Item for lists, and alternating
 * Key and Value for sorted lists. The entry itself is serialized with the serializer
 * BXUpdaterSerializerCache returns for its type. ReadXml walks the same shape back, so both sides
 * must keep the element names and their order in step.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;

namespace SiteUpdater
{
    /// <summary>
    /// Class for custom serialization of generic list.
    /// Make xml file smaller!
    /// </summary>
    public class BXUpdaterList<TValue> : List<TValue>, IXmlSerializable
    {
        void IXmlSerializable.WriteXml(XmlWriter w)
        {
            // One serializer per element type is fetched once and reused for every item in the
            // loop.
            XmlSerializer serValue = BXUpdaterSerializerCache.GetSerializer(typeof(TValue));

            w.WriteStartElement(@"List");
            foreach (TValue val in this)
            {
                w.WriteStartElement(@"Item");
                serValue.Serialize(w, val);
                w.WriteEndElement();
            }
            w.WriteEndElement(); // List
        }

        void IXmlSerializable.ReadXml(XmlReader r)
        {
            XmlSerializer serValue = BXUpdaterSerializerCache.GetSerializer(typeof(TValue));
            
            // The first Read moves past the wrapper's start tag. The two ReadEndElement calls at
            // the end close List (unless it was empty) and then the wrapper.
            r.Read();
            r.MoveToContent();
            // An empty list is written as a self-closing List element, and ReadStartElement
            // consumes it whole with no end tag left, so this flag skips both the loop and the
            // matching ReadEndElement.
            bool listEmpty = r.IsEmptyElement;
            r.ReadStartElement(@"List");

            // Items are appended to whatever the list already holds; nothing is cleared first.
            while (!listEmpty && r.NodeType != XmlNodeType.EndElement)
            {
                r.ReadStartElement(@"Item");
                TValue val = (TValue)serValue.Deserialize(r);
                r.ReadEndElement();

                this.Add(val);

                // Skips whitespace so the loop test sees either the next Item or the closing List
                // tag.
                r.MoveToContent();
            }
            if (!listEmpty)
                r.ReadEndElement();
            r.ReadEndElement();
        }

        XmlSchema IXmlSerializable.GetSchema() { return null; }

        /// <summary>
        /// Returns this same instance, not a copy.
        /// </summary>
        public List<TValue> ToList() { return this; }

        public BXUpdaterList() { }
        public BXUpdaterList(List<TValue> list) : base(list) { }
    }

    /// <summary>
    /// Class for custom serialization of generic SortedList.
    /// Make xml file smaller!
    /// </summary>
    public class BXUpdaterSortedList<TKey, TValue> : SortedList<TKey, TValue>, IXmlSerializable
    {
        void IXmlSerializable.WriteXml(XmlWriter w)
        {
            XmlSerializer serKey = BXUpdaterSerializerCache.GetSerializer(typeof(TKey));
            XmlSerializer serValue = BXUpdaterSerializerCache.GetSerializer(typeof(TValue));

            w.WriteStartElement(@"List");
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                w.WriteStartElement(@"Key");
                serKey.Serialize(w, pair.Key);
                w.WriteEndElement();
                
                w.WriteStartElement(@"Value");
                serValue.Serialize(w, pair.Value);
                w.WriteEndElement();
            }
            w.WriteEndElement(); // List
        }

        void IXmlSerializable.ReadXml(XmlReader r)
        {
            XmlSerializer serKey = BXUpdaterSerializerCache.GetSerializer(typeof(TKey));
            XmlSerializer serValue = BXUpdaterSerializerCache.GetSerializer(typeof(TValue));

            r.Read();
            r.MoveToContent();
            bool listEmpty = r.IsEmptyElement;
            // Same empty-list handling as the list reader above.
            r.ReadStartElement(@"List");

            // Each pass expects exactly one Key followed by one Value, the order WriteXml emits
            // them in; SortedList.Add throws if a key repeats.
            while (!listEmpty && r.NodeType != XmlNodeType.EndElement)
            {
                r.ReadStartElement(@"Key");
                TKey key = (TKey)serKey.Deserialize(r);
                r.ReadEndElement();

                r.ReadStartElement(@"Value");
                TValue value = (TValue)serValue.Deserialize(r);
                r.ReadEndElement();

                this.Add(key, value);

                r.MoveToContent();
            }
            if (!listEmpty)
                r.ReadEndElement();
            r.ReadEndElement();
        }

        XmlSchema IXmlSerializable.GetSchema() { return null; }
    }
}

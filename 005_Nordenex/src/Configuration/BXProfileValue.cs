using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace Nordenex.Configuration
{
	/// <summary> Хранит параметр как словарь пар наименование параметра-значение параметра</summary>
	public class BXProfileValue<TValue> : Dictionary<string, TValue>, IXmlSerializable
	{
		/// <summary>
		/// Empty constructor, needed by XmlSerializer.
		/// </summary>
		public BXProfileValue()
		{
		}
		/// <summary>
		/// Lets the binary serializer restore the dictionary contents.
		/// </summary>
		protected BXProfileValue(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		#region IXmlSerializable Members
		/// <summary>
		/// Сериализует значение параметра в строку для сохранения в БД
		/// </summary>
		///<param name="w">Строка, куда запишется значение</param>
		void IXmlSerializable.WriteXml(XmlWriter w)
		{
			// Writes Dictionary/KeyValuePair/Key/Value elements, each key and value being
			// serialized through its own type's serializer.
			XmlSerializer keySerializer = BXSerializerCache.GetSerializer(typeof(string));
			XmlSerializer valueSerializer = BXSerializerCache.GetSerializer(typeof(TValue));

			w.WriteStartElement("Dictionary");
			foreach (KeyValuePair<string, TValue> entry in this)
			{
				w.WriteStartElement("KeyValuePair");
				w.WriteStartElement("Key");
				keySerializer.Serialize(w, entry.Key);
				w.WriteEndElement();
				w.WriteStartElement("Value");
				valueSerializer.Serialize(w, entry.Value);
				w.WriteEndElement();
				w.WriteEndElement();
			}
			w.WriteEndElement();
		}

		/// <summary>
		/// Десериализует значение параметра из строки.
		/// </summary>
		///<param name="r">Строка, откуда читать</param>
		void IXmlSerializable.ReadXml(XmlReader r)
		{
			XmlSerializer keySerializer = BXSerializerCache.GetSerializer(typeof(string));
			XmlSerializer valueSerializer = BXSerializerCache.GetSerializer(typeof(TValue));

			// The first Read moves past the wrapper element that XmlSerializer opens for this
			// type.
			r.Read();
			r.MoveToContent();
			bool emptyDictionary = r.IsEmptyElement;
			r.ReadStartElement("Dictionary");
			// A self-closing Dictionary element has no content and no end tag of its own,
			// so the loop and the Dictionary end read are skipped for it.
			while (!emptyDictionary && r.NodeType != XmlNodeType.EndElement)
			{
				r.ReadStartElement("KeyValuePair");
				r.ReadStartElement("Key");
				string key = (string)keySerializer.Deserialize(r);
				r.ReadEndElement();
				r.ReadStartElement("Value");
				TValue value = (TValue)valueSerializer.Deserialize(r);
				r.ReadEndElement();
				// Add throws on a repeated key in the XML.
				base.Add(key, value);
				r.ReadEndElement();
				r.MoveToContent();
			}
			// The two reads close Dictionary (unless it was self-closing) and then the outer wrapper.
			if (!emptyDictionary)
				r.ReadEndElement();
			r.ReadEndElement();
		}
		System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
		{
			return null;
		}
		#endregion
	}

	/// <summary>
	/// Хранит параметр как словарь пар наименование параметра-значение параметра
	/// </summary>
	/// <remarks>
	/// Значение параметра хранится в виде строки.
	/// Если вам необходимо сохранить в параметре не строку а другие типы данных -
	/// используйте класс BXProfileValue&lt;TValue&gt;
	/// </remarks>
	[Serializable]
	public class BXProfileValue:BXProfileValue<string>
	{
		public BXProfileValue(): base() {}
		protected BXProfileValue(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}

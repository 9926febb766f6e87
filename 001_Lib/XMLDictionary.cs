/*
 * Lets XmlSerializer read and write a Dictionary by implementing IXmlSerializable, with each entry
 * written as an item element that holds a key element and a value element. Keys and values go
 * through separate XmlSerializers, built once per closed generic type.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Common
{
    /// <summary>
    /// XmlSerializerで読み書きできるDictionary（要素は &lt;item&gt;&lt;key/&gt;&lt;value/&gt;&lt;/item&gt;）
    /// </summary>
    public class XMLDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        private static readonly XmlSerializer keySerializer = new XmlSerializer(typeof(TKey), new XmlRootAttribute("key"));
        private static readonly XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue), new XmlRootAttribute("value"));

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement();
            // A self-closing element holds no items, so once it is consumed there is nothing more
            // to read.
            if (isEmpty) return;
            reader.MoveToContent();
            // Items are read until the reader reaches the wrapping end tag.
            while (reader.NodeType == XmlNodeType.Element)
            {
                reader.ReadStartElement("item");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                // Add throws on a duplicate key, and entries already in the dictionary are kept
                // rather than cleared.
                Add(key, value);
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            // Only the items are written; the wrapping element is written by the caller's
            // serializer.
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                writer.WriteStartElement("item");
                keySerializer.Serialize(writer, pair.Key);
                valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
            }
        }
    }
}

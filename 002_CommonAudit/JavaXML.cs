/*
 * Parses a license-site XML response and maps its elements onto objects by name. getRootDict turns
 * the root element's children into a name-to-node dictionary. convTo fills a new T's writable
 * properties from the same-named entries in such a dictionary. convToList repeats that for every
 * element child of a node, giving one T per child.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace Common
{
    /// <summary>
    /// ライセンスサイトの応答XMLを、子要素名→ノードの辞書として読む
    /// </summary>
    public class JavaXML
    {
        private readonly XmlDocument doc = new XmlDocument();

        public JavaXML(string xml)
        {
            // With no resolver, LoadXml does not fetch external resources the document refers to;
            // malformed XML makes LoadXml throw XmlException.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
        }

        /// <summary>ルート要素の子要素</summary>
        public Dictionary<string, XmlNode> getRootDict()
        {
            return convertToDictionary(doc.DocumentElement);
        }

        public Dictionary<string, XmlNode> convertToDictionary(XmlNode node)
        {
            Dictionary<string, XmlNode> dict = new Dictionary<string, XmlNode>();
            foreach (XmlNode child in node.ChildNodes)
            {
                // Text and comment nodes are skipped. A repeated element name keeps the last one:
                // <a>1</a><a>2</a> leaves dict["a"] on the node holding 2.
                if (child.NodeType == XmlNodeType.Element) dict[child.Name] = child;
            }
            return dict;
        }

        /// <summary>要素名と同じ名前のプロパティに要素の値を入れる</summary>
        public T convTo<T>(Dictionary<string, XmlNode> dict) where T : new()
        {
            T bean = new T();
            foreach (PropertyInfo prop in typeof(T).GetProperties())
            {
                XmlNode node;
                // Names match case-sensitively; a property with no setter or no matching element
                // keeps the value T's constructor gave it.
                if (prop.CanWrite && dict.TryGetValue(prop.Name, out node))
                {
                    // The element's text is converted to the property type, e.g. "42" into an int;
                    // unparsable text throws FormatException.
                    prop.SetValue(bean, Convert.ChangeType(node.InnerText, prop.PropertyType), null);
                }
            }
            return bean;
        }

        /// <summary>子要素ごとに convTo する</summary>
        public List<T> convToList<T>(XmlNode node) where T : new()
        {
            List<T> list = new List<T>();
            foreach (XmlNode child in node.ChildNodes)
            {
                // Each element child is converted independently, so <list><item/><item/></list>
                // yields two objects.
                if (child.NodeType == XmlNodeType.Element) list.Add(convTo<T>(convertToDictionary(child)));
            }
            return list;
        }
    }
}

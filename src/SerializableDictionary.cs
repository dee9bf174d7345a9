/*
 * Lets a generic Dictionary be written to and read from XML by XmlSerializer by implementing
 * IXmlSerializable. WriteXml emits one item element per pair, holding a key element and, unless
 * the value is null, a value element, each wrapping what an XmlSerializer built for TKey or TValue
 * writes. ReadXml walks that same shape back and adds each pair, so the two methods must agree on
 * element names and order.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SerializeDictionary
{
    /// <summary>
    /// A Dictionary that XmlSerializer can write and read back, one "item" element per pair.
    /// </summary>
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        /// <summary>
        /// No schema is given; for IXmlSerializable types XmlSerializer expects null here.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // The check must come before Read, which moves past the wrapper; an empty wrapper such
            // as <dictionary/> has no end tag for the final ReadEndElement to match.
            bool isEmpty = reader.IsEmptyElement;
            reader.Read();
            if (isEmpty)
                return;

            reader.MoveToContent();
            // MoveToContent at the end of each pass skips whitespace, so NodeType shows either the
            // next item or the wrapper's end tag.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                // An item without a value element holds a null value.
                TValue value = default(TValue);
                if (reader.IsStartElement("value"))
                {
                    reader.ReadStartElement("value");
                    value = (TValue)valueSerializer.Deserialize(reader);
                    reader.ReadEndElement();
                }

                // Add throws on a repeated key, so XML holding one key twice fails to load instead
                // of overwriting the earlier value.
                this.Add(key, value);

                reader.ReadEndElement();
                reader.MoveToContent();
            }
            // Consumes the wrapper's end tag, leaving the reader just after the dictionary for the
            // caller's serializer.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // The wrapper element is written by the calling serializer, so only the items are
            // emitted here.
            foreach (KeyValuePair<TKey, TValue> kvp in this)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, kvp.Key);
                writer.WriteEndElement();

                // A null value is left out, so ReadXml gives it back as null.
                if (kvp.Value != null)
                {
                    writer.WriteStartElement("value");
                    valueSerializer.Serialize(writer, kvp.Value);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }
        }
    }
}

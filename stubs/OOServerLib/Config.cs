// Stand-in for the host program's plug-in library (OOServerLib): the cache dictionary that is
// saved to and read from a file, and the RSA decryption of the authentication handshake.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace OOServerLib.Config
{
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        // Reads every item of the document back, from the reader's start to its end.
        public void ReadXml(XmlReader reader)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "item")
                {
                    this[(TKey)Convert.ChangeType(reader.GetAttribute("key"), typeof(TKey))] =
                        (TValue)Convert.ChangeType(reader.GetAttribute("value"), typeof(TValue));
                }
            }
        }

        // Writes one whole document holding every entry.
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("dictionary");
            foreach (KeyValuePair<TKey, TValue> kv in this)
            {
                writer.WriteStartElement("item");
                writer.WriteAttributeString("key", Convert.ToString(kv.Key));
                writer.WriteAttributeString("value", Convert.ToString(kv.Value));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }

    // RSA with the key given as .NET RSA key XML; a key that is not valid throws.
    public class Crypto
    {
        private RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

        public Crypto(string key)
        {
            rsa.FromXmlString(key);
        }

        // The phrase is the base64 of the encrypted text.
        public string Decrypt(string phrase)
        {
            return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(phrase), false));
        }
    }
}

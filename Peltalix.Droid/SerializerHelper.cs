/*
 * Converts objects of type T to and from XML strings and files with one XmlSerializer per closed
 * generic type. The static constructor builds the serializer, the writer settings and an empty
 * namespace map once, and the methods reuse them. Reading goes through an XmlReader with DTD
 * processing prohibited and no resolver.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Peltalix
{
    public static class SerializerHelper<T>
    {
        /// <summary>
        /// StringWriter reports UTF-16, which XmlWriter would name in the declaration; overriding
        /// Encoding makes the declaration say utf-8 even though the result is a .NET string.
        /// </summary>
        public class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }
        private readonly static XmlSerializer mSerializer;
        private readonly static XmlWriterSettings mXmlSettings;
        private readonly static XmlSerializerNamespaces mNamespaces;


        static SerializerHelper()
        {
            mNamespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the serializer from adding
            // xmlns:xsi and xmlns:xsd to the root element.
            mNamespaces.Add(string.Empty, string.Empty);
            mXmlSettings = new XmlWriterSettings()
            {
                Indent = true,
                OmitXmlDeclaration = false,
                Encoding = Encoding.UTF8
            };
            mSerializer = new XmlSerializer(typeof(T));
        }

        public static string ObjectToXml(T obj)
        {
            using (Utf8StringWriter sw = new Utf8StringWriter())
            {
                using (XmlWriter w = XmlWriter.Create(sw, mXmlSettings))
                {
                    mSerializer.Serialize(w, obj, mNamespaces);
                }

                return sw.ToString();
            }
        }

        public static T XmlToObject(string Xml)
        {
            using (StringReader str = new StringReader(Xml))
            {
                // Under DtdProcessing.Prohibit, a document containing a DOCTYPE throws
                // XmlException instead of being parsed.
                using (XmlReader xr = XmlReader.Create(str, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    return (T)mSerializer.Deserialize(xr);
                }
            }
        }

        public static bool ObjectToXmlFile(T obj, string xmlPath)
        {
            using (FileStream fs = File.Open(xmlPath, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false)))
                {
                    try
                    {
                        // Writes through the StreamWriter without mXmlSettings; returns true on
                        // success, and any serialization failure is rethrown, so false is never
                        // returned.
                        mSerializer.Serialize(sw, obj, mNamespaces);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
        }
        public static T XmlFileToObject(string xmlPath)
        {
            using (FileStream fs = File.Open(xmlPath, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader sr = new StreamReader(fs, new UTF8Encoding(false)))
                {
                    using (XmlReader xr = XmlReader.Create(sr, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    {
                        return (T)mSerializer.Deserialize(xr);
                    }
                }
            }
        }

    }
}

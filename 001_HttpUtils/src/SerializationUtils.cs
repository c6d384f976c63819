/*
 * Turns objects into UTF-8 XML without a byte order mark, and back, through one shared
 * XmlSerializerCache. The cache builds one XmlSerializer per type on first use and keeps it under
 * the type's full name, so the costly construction happens only once per type. Every call below
 * goes through GetXmlSerializer. Serialize yields bytes and SerializeToString yields text, and
 * both can drop namespace attributes by mapping the empty prefix to the empty namespace.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;

using NLog;

// This is custom serializer for requests/responses,
// which guarantees use of empty XML namespaces and enables serializer caching.

namespace HttpUtils
{
    // Serialize to Utf-8 without BOM signature
    public class Utf8StringWriter : StringWriter
    {
        /// <summary>
        /// StringWriter reports UTF-16 by default; reporting UTF-8 makes XmlWriter write
        /// encoding="utf-8" in the declaration of the returned string.
        /// </summary>
        public override Encoding Encoding { get { return Encoding.UTF8; } }
    }

    // Singleton cache for the "expensive" XmlSerializer factory
    // which uses dynamic method compilation and reflection (slow!).
    // See http://support.microsoft.com/kb/886385
    //     http://support.microsoft.com/kb/886386
    // NOTE! This code has no explicit XML namespaces usage! Use default namespace only!
    public sealed class XmlSerializerCache
    {
        private Hashtable _table;

        private XmlSerializerCache()
        {
            _table = new Hashtable();
        }

        /// <summary>
        /// Being volatile, together with the double check in Instance, means a thread that sees a
        /// non-null value also sees a fully built cache.
        /// </summary>
        static volatile XmlSerializerCache _instance = null;
        /// <summary>
        /// Guards both the creation of the instance and every cache lookup, so threads take turns
        /// in GetXmlSerializer.
        /// </summary>
        static object _syncRoot = new Object();

        public static XmlSerializerCache Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                            _instance = new XmlSerializerCache();
                    }
                }
                return _instance;
            }
        }

        private XmlSerializer GetXmlSerializer(Type type)
        {
            if (type == null) throw new ArgumentNullException("type");

            XmlSerializer ret;
            lock (_syncRoot)
            {
                // On a miss the serializer is built inside the lock, so each type is built only
                // once.
                string key = type.FullName;
                object sObj = _table[key];
                if (sObj == null)
                {
                    sObj = new XmlSerializer(type);
                    _table.Add(key, sObj);
                }
                ret = sObj as XmlSerializer;
            }
            return ret;
        }

        // We really HAVE to use UTF-8 to avoid accidentally writing UTF-16 characters and errors.
        public byte[] Serialize(object obj)
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", ""); // this suppresses all namespace attributes

            using (MemoryStream ms = new MemoryStream())
            {
                XmlWriterSettings ws = new XmlWriterSettings();
                ws.Encoding = new UTF8Encoding(false);
                ws.Indent = true;
                using (XmlWriter w = XmlWriter.Create(ms, ws))
                {
                    GetXmlSerializer(obj.GetType()).Serialize(w, obj, ns);

                    // Closing the writer flushes it into the stream; calling ToArray before that
                    // could miss the tail.
                    w.Close();
                    return ms.ToArray();
                }
            }
        }

        public string SerializeToString(object obj, bool omitXmlDeclaration, bool useEmptyNamespace)
        {
            XmlSerializerNamespaces ns = null;
            if (useEmptyNamespace)
            {
                ns = new XmlSerializerNamespaces();
                ns.Add("", ""); // this suppresses all namespace attributes
            }
            using (StringWriter sw = new Utf8StringWriter())
            {
                XmlWriterSettings ws = new XmlWriterSettings();
                ws.Encoding = new UTF8Encoding(false);
                ws.Indent = true;
                ws.OmitXmlDeclaration = omitXmlDeclaration;
                using (XmlWriter w = XmlWriter.Create(sw, ws))
                {
                    XmlSerializer serializer = GetXmlSerializer(obj.GetType());
                    if (useEmptyNamespace)
                    {
                        serializer.Serialize(w, obj, ns);
                    }
                    else
                    {
                        serializer.Serialize(w, obj);
                    }

                    w.Close();
                    return sw.ToString();
                }
            }
        }

        /// <summary>
        /// XmlSerializer throws InvalidOperationException when the bytes are not valid XML for T.
        /// </summary>
        public T Deserialize<T>(byte[] bytes) where T : class
        {
            XmlSerializer serializer = GetXmlSerializer(typeof(T));

            using (MemoryStream ms = new MemoryStream(bytes))
            {
                return (T)serializer.Deserialize(ms);
            }
        }

        public T DeserializeFromString<T>(string str) where T : class
        {
            XmlSerializer serializer = GetXmlSerializer(typeof(T));

            using (StringReader sr = new StringReader(str))
            {
                return (T)serializer.Deserialize(sr);
            }
        }
    }
}

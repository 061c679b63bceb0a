/*
 * Writes and reads objects as XML with the framework's DataContractSerializer, switching the
 * thread culture to InvariantCulture for the duration and restoring it in finally blocks.
 * Serializers are built with object references preserved and an unlimited object-graph size, plus
 * optional known types, a resolver and, when reading, a surrogate. Reads return default(T) instead
 * of throwing when the stream is empty or its root element does not match T.
 * DeserializeWithBinaryFallback retries with BinarySerializer when XML reading throws a
 * SerializationException.
 */
namespace Maps.Common.Utils
{
    using Maps.Common.Properties;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security;
    using System.Threading;
    using System.Xml;

    public static class DataContractSerializer
    {
        public static void Serialize(Stream s, object data, bool humanReadable = false, IEnumerable<Type> knownTypes = null)
        {
            Serialize(s, data, null, humanReadable, knownTypes);
        }

        /// <summary>
        /// The serializer is created for data's runtime type, so the root element is named after
        /// that type rather than any declared type, and a reader must use a T whose contract yields
        /// the same root name. preserveObjectReferences is true, so shared references and cycles
        /// are written once with ids.
        /// </summary>
        public static void Serialize(Stream s, object data, DataContractResolver dataContractResolver,
            bool humanReadable = false, IEnumerable<Type> knownTypes = null)
        {
            if (data == null)
            {
                throw new ArgumentNullException("Cannot store null data.");
            }

            // Make sure decimals are serialized correctly. Values can change if serializing/deserializing in different locales
            CultureInfo originalCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                if (data != null)
                {
                    System.Runtime.Serialization.DataContractSerializer serializer = new System.Runtime.Serialization.DataContractSerializer(data.GetType(), (XmlDictionaryString)null, (XmlDictionaryString)null, knownTypes, int.MaxValue,
                        false, true, (IDataContractSurrogate)null, dataContractResolver);
                    if (humanReadable)
                    {
                        // Entitize writes newlines inside text as character references, so the
                        // added tab indentation cannot be confused with content when the XML is
                        // read back.
                        XmlWriterSettings settings = new XmlWriterSettings()
                        {
                            NewLineHandling = NewLineHandling.Entitize,
                            Indent = true,
                            IndentChars = "\t"
                        };
                        // Disposing the writer flushes it, and CloseOutput keeps its default, so s
                        // stays open for the caller.
                        using (XmlWriter writer = XmlWriter.Create(s, settings))
                        {
                            serializer.WriteObject(writer, data);
                        }
                    }
                    else
                    {
                        serializer.WriteObject(s, data);
                    }
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = originalCulture;
            }
        }



        public static T Deserialize<T>(Stream s, IEnumerable<Type> knownTypes = null)
        {
            return Deserialize<T>(s, null, knownTypes, null);
        }

        public static T Deserialize<T>(Stream s, DataContractResolver dataContractResolver, IEnumerable<Type> knownTypes = null, IDataContractSurrogate dataContractSurrogate = null)
        {
            // Make sure decimals are serialized correctly. Values can change if serializing/deserializing in different locales
            CultureInfo originalCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                T result = default(T);
                System.Runtime.Serialization.DataContractSerializer serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(T), (XmlDictionaryString)null, (XmlDictionaryString)null, knownTypes, int.MaxValue, false, true,
                    dataContractSurrogate, dataContractResolver);
                // Reading Length requires a seekable stream. IsStartObject consumes part of the
                // stream to check the root element, so the stream is rewound to offset 0 before
                // ReadObject, and the data must therefore begin at the start of the stream
                // whatever its current position. A non-matching root returns default(T) without
                // any exception.
                if (s.Length != 0)
                {
                    XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(s, new XmlDictionaryReaderQuotas());
                    if (serializer.IsStartObject(reader))
                    {
                        s.Seek(0, SeekOrigin.Begin);
                        object obj = serializer.ReadObject(s);
                        if (obj is T)
                        {
                            result = (T)obj;
                        }
                    }
                }
                return result;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = originalCulture;
            }
        }

        public static T DeserializeWithBinaryFallback<T>(Stream s, IEnumerable<Type> knownTypes = null)
        {
            return DeserializeWithBinaryFallback<T>(s, (DataContractResolver)null, knownTypes, (IDataContractSurrogate)null);
        }

        public static T DeserializeWithBinaryFallback<T>(Stream s, DataContractResolver dataContractResolver, IEnumerable<Type> knownTypes = null, IDataContractSurrogate dataContractSurrogate = null)
        {
            T result = default(T);
            try
            {
                // Only a SerializationException triggers the fallback and other exceptions
                // propagate. A default(T) returned for a non-matching root is passed back without
                // trying the binary format.
                result = Deserialize<T>(s, dataContractResolver, knownTypes, dataContractSurrogate);
            }
            catch (SerializationException se)
            {
                try
                {
                    // Failed with DataContractSerializer. Try binary serializer
                    s.Seek(0, SeekOrigin.Begin);
                    result = BinarySerializer.Deserialize<T>(s);
                }
                catch (Exception)
                {
                    Log.Error(string.Format("Exception deserializing data of type {0}.", typeof(T)), se);
                }
            }
            return result;
        }
    }
}

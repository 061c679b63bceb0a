/*
 * Wraps BinaryFormatter so that both writing and reading run with the thread culture set to
 * InvariantCulture, and the caller's culture is restored in a finally block even when the
 * formatter throws. DataContractSerializer.DeserializeWithBinaryFallback calls Deserialize here
 * when reading the XML form fails.
 */
namespace Maps.Common.Utils
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Threading;

    [Obsolete("Use DataContractSerializer instead.")]
    public static class BinarySerializer
    {
        public static void Serialize(Stream s, object data)
        {
            // Make sure decimals are serialized correctly. Values can change if serializing/deserializing in different locales
            CultureInfo originalCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(s, data);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = originalCulture;
            }
        }

        /// <summary>
        /// Returns default(T) for an empty stream or when the stored object is not a T, so a type
        /// mismatch is silent rather than an exception. Reading Length needs a stream that supports
        /// it, and the object is read from the stream's current position.
        /// </summary>
        public static T Deserialize<T>(Stream s)
        {
            // Make sure decimals are serialized correctly. Values can change if serializing/deserializing in different locales
            CultureInfo originalCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                T result = default(T);
                IFormatter formatter = new BinaryFormatter();
                if (s.Length != 0)
                {
                    object obj = formatter.Deserialize(s);
                    if (obj is T)
                    {
                        result = (T)obj;
                    }
                }
                return result;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = originalCulture;
            }
        }
    }
}

using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Serialization;

namespace Ralnedex.MAP.Common.Utility
{
    public class Serialization
    {
        public static readonly Encoding _localEncoding = Encoding.UTF8;

        // Utility function to convert objects to JSON strings...
        public static string SerializeObjectToJsonString<T>(T toSerialize)
        {
            // Uses the runtime type rather than T, so a null argument throws here and derived
            // members are written.
            var ser = new DataContractJsonSerializer(toSerialize.GetType());
            var mstream = new MemoryStream();
            ser.WriteObject(mstream, toSerialize);
            // The serializer writes UTF-8 bytes, so decoding with the same encoding gives back the
            // JSON text.
            return _localEncoding.GetString(mstream.ToArray());
        }

        /// <summary>
        /// Deserialize JSON string to a new object.
        /// </summary>
        /// <param name="toDeserialize">the string representation of the object.</param>
        /// <param name="obj">the destination object of type T.</param>
        public static void DeSerializeObjectFromJsonString<T>(string toDeserialize, ref T obj)
        {
            // obj must be non-null on entry because its runtime type chooses the contract; it is
            // then replaced by a new object.
            var ser = new DataContractJsonSerializer(obj.GetType());
            var mstream = new MemoryStream(_localEncoding.GetBytes(toDeserialize));
            obj = (T)ser.ReadObject(mstream);
        }

        /// <summary>
        /// Serialize an object to an XML string.
        /// </summary>
        /// <typeparam name="T">the type of the object.</typeparam>
        /// <param name="toSerialize">the object to serialize.</param>
        /// <returns>the string.</returns>
        /// <remarks>Utility function to convert objects to XML strings...</remarks>
        public static string SerializeObjectToString<T>(T toSerialize)
        {
            // The runtime type is used here as well, so a null argument throws.
            var ser = new XmlSerializer(toSerialize.GetType());
            var writer = new StringWriter();
            ser.Serialize(writer, toSerialize);
            var result = writer.ToString();
            return result;
        }
    }
}

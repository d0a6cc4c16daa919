/*
 * Deserializes JSON with JavaScriptSerializer, reading a whole stream first when given one. A null
 * or empty string yields default(T), so an empty body gives null for a class type.
 */
using System.IO;
using System.Web.Script.Serialization;

namespace ZendeRio.MQ {
    internal static class Utils {
        public static T JavaScriptDeserialize<T>(Stream inputStream) {

            using (var reader = new StreamReader(inputStream))
            {
                var json = reader.ReadToEnd();
                return JavaScriptDeserialize<T>(json);
            }
        }

        public static T JavaScriptDeserialize<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            var serializer = new JavaScriptSerializer();
            return serializer.Deserialize<T>(json);
        }
    }
}

using System.Linq;
using GST.Library.Utility.Encryption;
using Newtonsoft.Json.Linq;

namespace GST.Library.Utility.ExtensionMethods
{
    /// <summary>
    /// Reading the values of a request of the front end. A path names nested keys; a path of one key
    /// is looked for in the request and then in its "Data" object, where the front end puts its fields.
    /// </summary>
    public static class JObjectExtensions
    {
        /// <summary>
        /// Takes the value at path, trimmed, into Security.TransfDataValue: null when it is missing,
        /// empty, or not plain text of at most maxLength characters.
        /// </summary>
        public static void TryGetSValue(this JObject j, int maxLength, params string[] path)
        {
            string value = j.ToNValue(path)?.Trim();
            Security.TransfDataValue = string.IsNullOrEmpty(value) || !Security.IsPlain(value, maxLength) ? null : value;
        }

        /// <summary>
        /// The value at path as text; null when it is missing or null.
        /// </summary>
        public static string ToNValue(this JObject j, params string[] path)
        {
            JToken token = Find(j, path);
            if (token == null && path.Length == 1) token = Find(j?["Data"] as JObject, path);
            return token == null || token.Type == JTokenType.Null || token is JContainer ? null : token.ToString();
        }

        private static JToken Find(JObject j, string[] path)
        {
            JToken token = j;
            foreach (string key in path)
            {
                token = (token as JObject)?[key];
                if (token == null) return null;
            }
            return token;
        }
    }
}

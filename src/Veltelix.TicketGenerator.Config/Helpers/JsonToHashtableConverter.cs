using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Veltelix.TicketGenerator.Config.Helpers
{
    public class JsonToHashtableConverter
    {
        /// <summary>
        /// Throws if the root of the JSON is not an object, such as an array or a scalar.
        /// </summary>
        public static Hashtable Parse(string json)
        {
            var jObject = JObject.Parse(json);
            return ParseObject(jObject);
        }

        private static Hashtable ParseObject(JObject token)
        {
            var ht = new Hashtable();
            foreach (var p in token.Properties())
            {              
                // Hashtable.Add throws on a duplicate key, so a repeated property name in one
                // object fails the whole parse.
                ht.Add(p.Name, GetValue(p.Value));                
            }

            return ht;
        }

        private static object GetValue(JToken p)
        {
            switch (p.Type)
            {
                case JTokenType.Boolean:
                    return p.Value<bool>();
                case JTokenType.Integer:
                    // Integers are narrowed to int, so a value outside the int range throws here
                    // instead of being widened.
                    return p.Value<int>();
                case JTokenType.Float:
                    // Floats become single precision, so doubles lose digits.
                    return p.Value<float>();
                case JTokenType.String:
                    return p.Value<string>();
                case JTokenType.Uri:
                    return p.Value<string>();
                case JTokenType.Object:
                    return ParseObject((JObject)p);
                case JTokenType.Array:
                    return ParseArray((JArray)p);
                case JTokenType.Null:
                    return null;
                case JTokenType.Undefined:
                    return null;
                default:
                    // Dates, GUIDs, TimeSpans and raw tokens end up as their string form.
                    return p.ToString();
            }
        }

        /// <summary>
        /// Nested arrays come back as object[], and their elements are converted by the same rules
        /// as property values.
        /// </summary>
        private static object ParseArray(JArray array)
        {
            var vals = new List<object>();
            foreach (var p in array)
            {
                vals.Add(GetValue(p));
            }

            return vals.ToArray();
        }
    }
}

/*
 * Turns a JSON text whose top level is an object into a Hashtable of plain .NET values. Parse
 * builds a JObject, and ParseObject and ParseArray call GetValue on each child. GetValue calls
 * back into them for nested objects and arrays, so the result mirrors the JSON tree to any depth.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Veltelix.TicketGenerator.Config.Helpers
{
    public class JsonToHashtableConverter
    {
        public static Hashtable Parse(string json)
        {
            return ParseObject(JObject.Parse(json));
        }

        private static Hashtable ParseObject(JObject jObject)
        {
            var hashtable = new Hashtable();
            foreach (var property in jObject.Properties())
            {              
                // Add rather than the indexer, so a key already present in the table throws
                // instead of being overwritten.
                hashtable.Add(property.Name, GetValue(property.Value));                
            }

            return hashtable;
        }

        private static object GetValue(JToken token)
        {
            // Maps each JSON kind to one CLR type. Integers are read as int and floats as
            // single-precision float. Null and undefined become null. Any kind not listed, such as
            // a date, falls back to its text form.
            switch (token.Type)
            {
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Integer:
                    return token.Value<int>();
                case JTokenType.Float:
                    return token.Value<float>();
                case JTokenType.String:
                    return token.Value<string>();
                case JTokenType.Uri:
                    return token.Value<string>();
                case JTokenType.Object:
                    return ParseObject((JObject)token);
                case JTokenType.Array:
                    return ParseArray((JArray)token);
                case JTokenType.Null:
                    return null;
                case JTokenType.Undefined:
                    return null;
                default:
                    return token.ToString();
            }
        }

        private static object ParseArray(JArray array)
        {
            var values = new List<object>();
            foreach (var item in array)
            {
                values.Add(GetValue(item));
            }

            // Nested arrays become object[] rather than List, for example [1,[true]] gives {1,
            // {true}}.
            return values.ToArray();
        }
    }
}

/*
 * Wraps Newtonsoft.Json for converting between objects, JSON text and JToken trees. The static
 * constructor runs on first use of this class and sets process-wide defaults. From then on,
 * JsonConvert calls anywhere that rely on those defaults write dates in UTC with milliseconds and
 * a trailing Z.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Utility.Json
{
    public static class Serializer
    {
        static Serializer()
        {
            // DateTimeZoneHandling.Utc converts values to UTC before the format string adds its
            // literal Z, so the suffix holds.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
                                              {
                                                  DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                                                  DateFormatString = "yyyy-MM-ddTHH:mm:ss.fffZ"
                                              };
        }
       
        public static string ToJson(object data)
        {
            return JsonConvert.SerializeObject(data);
        }

        public static T ToObject<T>(string jsonString)
        {
            try
            {
                var settings = new JsonSerializerSettings();
                // Replace makes the deserializer build new collections and objects instead of
                // adding to ones the target's constructor already created.
                settings.ObjectCreationHandling = ObjectCreationHandling.Replace;
                return JsonConvert.DeserializeObject<T>(jsonString, settings);
            }
            catch (JsonException e)
            {
                // Malformed JSON surfaces as a FormatException that includes the text; the other
                // methods here let JsonException through.
                throw new FormatException($"Json not formatted correctly '{jsonString}'", e);
            }
        }

        public static object ToObjectFromType(string jsonString, Type type)
        {
            return JsonConvert.DeserializeObject(jsonString, type);
        }

        public static T ToTypeFromObject<T>(JContainer container)
        {
            return container.ToObject<T>();
        }

        public static object SingleOrArrayHack(object json)
        {
            // Turns a JArray into an object array; any other value, including a single object,
            // passes through unchanged.
            var jsonArray = json as JArray;
            if (jsonArray != null)
            {
                return jsonArray.ToObject<object[]>();
            }

            return json;
        }

        public static object GetPropertyValue(object json, string propertyName)
        {
            var jo = json as JObject;
            object value = null;
            if (jo != null)
            {
                value = jo.GetValue(propertyName);
                // Falls back to the dashed spelling, so a missing "user_name" is looked up again
                // as "user-name".
                if (value == null && propertyName.Contains("_"))
                {
                    var propertyNameWithDash = propertyName.Replace("_", "-");
                    value = jo.GetValue(propertyNameWithDash);
                }
                var jv = value as JValue;
                if (jv != null)
                {
                    // Simple values come back as their CLR value; nested objects or arrays stay
                    // JTokens, and input that isn't a JObject gives null.
                    value = jv.Value;
                }
            }

            return value;
        }
        
        public static List<T> ToArray<T>(string jsonString)
        {
            return JsonConvert.DeserializeObject<List<T>>(jsonString);
        }
    }
}

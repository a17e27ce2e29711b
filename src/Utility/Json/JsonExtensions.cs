/*
 * Extension forms of Serializer's JSON parse and write, so strings and objects convert inline.
 */
namespace Shared.Utility.Json
{
    public static class JsonExtensions
    {
        public static T ToObject<T>(this string json)
        {
            return Serializer.ToObject<T>(json);
        }

        public static string ToJson(this object obj)
        {
            return Serializer.ToJson(obj);
        }
    }
}

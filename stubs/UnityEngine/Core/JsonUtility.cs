// Stand-in for the Unity engine: JsonUtility (public fields of plain serializable classes, through System.Text.Json).
using System;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static JsonSerializerOptions Options(bool pretty)
        {
            // System.Text.Json also reads and writes public properties here, unlike Unity's
            // JsonUtility, which handles serializable fields only.
            return new JsonSerializerOptions { IncludeFields = true, WriteIndented = pretty };
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
                return "";
            return JsonSerializer.Serialize(obj, obj.GetType(), Options(prettyPrint));
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
                return default(T);
            try
            {
                return JsonSerializer.Deserialize<T>(json, Options(false));
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }
}

/*
 * Stand-in for UnityEngine.JsonUtility, handed on to Newtonsoft.Json: public fields are written,
 * [NonSerialized] ones skipped.
 */
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}

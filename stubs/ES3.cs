/*
 * Stand-in for Easy Save 3 (ES3): key/value pairs per save file, kept as one JSON object in a file
 * of that name in Application.persistentDataPath (the game folder).
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class ES3
{
    static string PathOf(string filePath) => Path.Combine(Application.persistentDataPath, filePath);

    static JObject Read(string filePath)
    {
        string path = PathOf(filePath);
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static T Load<T>(string key, string filePath)
    {
        JToken value = Read(filePath)[key];
        if (value == null) throw new KeyNotFoundException($"Key \"{key}\" was not found in file \"{filePath}\".");
        return value.ToObject<T>();
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        JObject all = Read(filePath);
        all[key] = JToken.FromObject(value);
        File.WriteAllText(PathOf(filePath), all.ToString());
    }
}

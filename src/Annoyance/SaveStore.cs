/*
 * Reads and writes the annoyance data as one JSON string under a single ES3 key in the game's
 * current save file. Without a save file name, Load returns empty data and Save returns early.
 * Errors are logged, not thrown, so an unreadable entry starts the game with no records.
 */
using System;
using UnityEngine;

namespace TootForTat.Annoyance
{
    /// <summary>
    /// Stores the annoyance data as JSON under one key in the current save file (<c>ES3</c>).
    /// </summary>
    internal static class SaveStore
    {
        /// <summary>
        /// Load checks only this key, so changing it makes existing saves appear empty.
        /// </summary>
        private const string Key = "TootForTat.Data.v1";

        /// <summary>The current save file name, or null without a network manager.</summary>
        private static string SaveFile
            => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;

        public static SaveData Load()
        {
            string saveFile = SaveFile;
            if (string.IsNullOrEmpty(saveFile))
                return new SaveData();
            try
            {
                if (!ES3.KeyExists(Key, saveFile))
                    return new SaveData();
                string json = ES3.Load<string>(Key, saveFile);
                // A null result from JsonUtility also falls back to empty data.
                SaveData data = JsonUtility.FromJson<SaveData>(json) ?? new SaveData();
                Plugin.Log.LogInfo($"Loaded {data.players.Count} player record(s) from {saveFile}.");
                return data;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Could not load TootForTat data from {saveFile}: {ex}");
                return new SaveData();
            }
        }

        public static void Save(SaveData data)
        {
            string saveFile = SaveFile;
            if (string.IsNullOrEmpty(saveFile) || data == null)
                return;
            try
            {
                ES3.Save(Key, JsonUtility.ToJson(data), saveFile);
                if (Plugin.Cfg.DebugEnabled.Value)
                    Plugin.Log.LogInfo($"Saved {data.players.Count} player record(s) to {saveFile}.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Could not save TootForTat data to {saveFile}: {ex}");
            }
        }
    }
}

/*
 * Adds the mod's components to the StartOfRound object when it starts: TootHost on the server only
 * and TootClient everywhere, after an optional game-info dump.
 */
using TootForTat.DebugTools;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TootForTat.Patches
{
    // Els components es creen a l'Start de StartOfRound: TootHost només al
    // servidor, TootClient a tothom.
    [HarmonyPatch(typeof(StartOfRound))]
    internal static class LifecyclePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        private static void StartPostfix(StartOfRound __instance)
        {
            if (Plugin.Cfg.LogGameInfo.Value) GameInfoDump.Run(__instance);
            NetworkManager nm = NetworkManager.Singleton;
            // The GetComponent checks keep a repeated Start from adding a second copy; IsServer is
            // read at that moment.
            if (nm != null && nm.IsServer && __instance.GetComponent<TootHost>() == null)
                __instance.gameObject.AddComponent<TootHost>();
            if (__instance.GetComponent<TootClient>() == null)
                __instance.gameObject.AddComponent<TootClient>();
        }
    }
}

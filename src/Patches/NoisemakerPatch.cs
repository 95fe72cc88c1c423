/*
 * Three Harmony postfixes pass game events to TootHost.Instance. On the server, each noisemaker
 * use is counted for the living player holding it. The ship leaving ends the round, and saving
 * while hosting saves the host state. Each one returns quietly when no TootHost exists.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TootForTat.Patches
{
    // Cada toc d'un objecte sorollós el compta el host per al jugador que el porta
    [HarmonyPatch(typeof(NoisemakerProp), "ItemActivate")]
    internal static class NoisemakerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(NoisemakerProp __instance)
        {
            NetworkManager nm = NetworkManager.Singleton;
            TootHost host = TootHost.Instance;
            // Only the server counts, so clients' ItemActivate calls add nothing here.
            if (nm == null || !nm.IsServer || host == null) return;
            PlayerControllerB player = __instance.playerHeldBy;
            // Uses by a dead player, with no holder or with no item properties are ignored; the
            // item name tells OnHonk which noisemaker it was.
            if (player == null || player.isPlayerDead || __instance.itemProperties == null) return;
            host.Annoyance.OnHonk(player, __instance.itemProperties.itemName);
        }
    }

    // Fi de la ronda quan la nau ha marxat
    [HarmonyPatch(typeof(StartOfRound))]
    internal static class RoundPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("ShipHasLeft")]
        private static void ShipHasLeftPostfix(StartOfRound __instance)
        {
            if (!__instance.IsServer || TootHost.Instance == null) return;
            TootHost.Instance.OnRoundEnd();
        }
    }

    // L'estat del host es desa amb la partida
    [HarmonyPatch(typeof(GameNetworkManager))]
    internal static class SavePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("SaveGameValues")]
        private static void SaveGameValuesPostfix(GameNetworkManager __instance)
        {
            if (!__instance.isHostingGame || TootHost.Instance == null) return;
            TootHost.Instance.Save();
        }
    }
}

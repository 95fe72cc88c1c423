/*
 * Harmony postfix on SpawnDeadBody that gives the new corpse a trumpet. Its size and length come
 * from the player's KillRegistry entry, and it is pushed with the body's spawn velocity.
 * Exceptions are logged rather than escaping into the game's body spawning.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using TootForTat.Haunting;
using TootForTat.Trumpet;
using UnityEngine;

namespace TootForTat.Patches
{
    // El cos del jugador mort rep la trompeta quan la mort ve d'una aparició registrada.
    [HarmonyPatch(typeof(PlayerControllerB), "SpawnDeadBody")]
    internal static class DeadBodyPatch
    {
        public const int SpringRagdoll = 2;

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance, int playerId,
                                    Vector3 bodyVelocity, int causeOfDeath, int deathAnimation)
        {
            try
            {
                // The cheap checks come first, so a registered entry is not consumed by a death of
                // another kind.
                if (deathAnimation != SpringRagdoll
                    || causeOfDeath != (int)CauseOfDeath.Blast) return;
                if (!KillRegistry.TryConsume(playerId, out KillRegistry.CorpseLook look)) return;
                DeadBodyInfo body = __instance.deadBody;
                if (body == null) return;
                CorpseTrumpet.Attach(body, look.size, look.length, bodyVelocity);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not give the corpse its trumpet: {e}");
            }
        }
    }
}

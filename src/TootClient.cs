/*
 * Carries trumpet messages between each player's machine and the host. A haunt request from the
 * host is planned on the targeted player's own machine, which either reports a refusal or shows
 * each trumpet locally and reports it up. The host checks that the sender owns the named player,
 * tells its director, and passes the message on to everyone except the sender. Downward spawns and
 * events are accepted only when they come from the host.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using TootForTat.Haunting;
using TootForTat.Net;
using Unity.Netcode;
using UnityEngine;

namespace TootForTat
{
    /// <summary>Runs on every participant (and on the host). Routes haunt requests to the host and
    /// relays trumpet spawns and events between the players.</summary>
    internal sealed class TootClient : MonoBehaviour
    {
        private const string SpawnUp = "SpawnUp";
        private const string SpawnDown = "SpawnDown";
        private const string EventUp = "EventUp";
        private const string EventDown = "EventDown";
        private const string DeclineUp = "DeclineUp";

        private void Start()
        {
            NetChannel.Register(HauntDirector.HauntMessage, OnHauntRequest);
            NetChannel.Register(SpawnDown, (sender, r) =>
            {
                if (sender == NetworkManager.ServerClientId) TrumpetSpawner.Spawn(TrumpetSpawn.Read(r), isOrigin: false);
            });
            NetChannel.Register(EventDown, (sender, r) =>
            {
                if (sender == NetworkManager.ServerClientId) TrumpetSpawner.OnEvent(TrumpetEvent.Read(r));
            });
            if (NetChannel.IsServer)
            {
                NetChannel.Register(SpawnUp, ServerOnSpawnUp);
                NetChannel.Register(EventUp, ServerOnEventUp);
                NetChannel.Register(DeclineUp, ServerOnDeclineUp);
            }
            // Trumpet events raised by the spawner on this machine go up to the host, which relays
            // them to everyone except this sender.
            TrumpetSpawner.SendEvent = e => NetChannel.SendToServer(EventUp, (ref FastBufferWriter w) => e.Write(ref w));
        }

        private void Update() => VictimLock.Tick();

        /// <summary>
        /// Releases the lock and removes every handler and the spawner hook together, so nothing
        /// set up in Start outlives this component.
        /// </summary>
        private void OnDestroy()
        {
            VictimLock.Release();
            NetChannel.UnregisterAll();
            TrumpetSpawner.Clear();
            TrumpetSpawner.SendEvent = null;
        }

        /// <summary>Runs on the player's own client: acts out the punishment locally and sends the
        /// resulting spawns to the host.</summary>
        private static void OnHauntRequest(ulong sender, FastBufferReader r)
        {
            if (sender != NetworkManager.ServerClientId) return; // only the host may punish me
            var req = HauntRequest.Read(r);
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // With no local player, or a dead one, the request is dropped silently, and the host
            // receives neither a spawn nor a decline for this hauntId.
            if (local == null || local.isPlayerDead) return;

            List<TrumpetSpawn> spawns = HauntPlanner.Plan(req, local, out string decline);
            if (decline != null)
            {
                Plugin.Log.LogDebug($"Not now ({req.type}): {decline}.");
                // The hauntId and reason are passed to the host's director; the player index goes
                // as a byte, the form PlayerOwnedBy checks.
                var msg = new HauntDecline { hauntId = req.hauntId, player = (byte)local.playerClientId, reason = decline };
                NetChannel.SendToServer(DeclineUp, (ref FastBufferWriter w) => msg.Write(ref w));
                return;
            }
            foreach (TrumpetSpawn s in spawns)
            {
                // The owner's own spawn is the origin; the copies relayed to other machines are not.
                TrumpetSpawner.Spawn(s, isOrigin: true);
                // The host relays this to all except the sender, so the owner never gets its own
                // trumpet back to spawn twice. The foreach variable is new on each pass, so each
                // lambda writes its own spawn.
                NetChannel.SendToServer(SpawnUp, (ref FastBufferWriter w) => s.Write(ref w));
            }
        }

        // —— host side —————————————————————————————————————————————————

        private static void ServerOnSpawnUp(ulong sender, FastBufferReader r)
        {
            var msg = TrumpetSpawn.Read(r);
            PlayerControllerB origin = PlayerOwnedBy(msg.player, sender);
            if (origin == null) return;
            // The relay below runs even when no TootHost exists, so other players still see
            // trumpets when the director is not told.
            if (TootHost.Instance != null) TootHost.Instance.Director.OnSpawnReported(origin, msg);
            NetChannel.SendToAllExcept(SpawnDown, sender, (ref FastBufferWriter w) => msg.Write(ref w));
        }

        /// <summary>Trumpet events from the owner are relayed to everyone else.</summary>
        private static void ServerOnEventUp(ulong sender, FastBufferReader r)
        {
            var msg = TrumpetEvent.Read(r);
            if (PlayerOwnedBy(msg.player, sender) == null) return;
            NetChannel.SendToAllExcept(EventDown, sender, (ref FastBufferWriter w) => msg.Write(ref w));
        }

        private static void ServerOnDeclineUp(ulong sender, FastBufferReader r)
        {
            var msg = HauntDecline.Read(r);
            PlayerControllerB origin = PlayerOwnedBy(msg.player, sender);
            if (origin != null && TootHost.Instance != null)
                TootHost.Instance.Director.OnDeclined(origin, msg.hauntId, msg.reason);
        }

        /// <summary>Maps a network player index back to a controller, requiring that it really is
        /// this client's controller so nobody can impersonate someone.</summary>
        private static PlayerControllerB PlayerOwnedBy(byte index, ulong clientId)
        {
            // Returns null for an index past the player array or for a slot whose controller
            // belongs to another client; the byte index is never negative, so only the upper bound
            // is checked.
            PlayerControllerB[] all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (all == null || index >= all.Length) return null;
            PlayerControllerB p = all[index];
            if (p == null || p.actualClientId != clientId)
            {
                Plugin.Log.LogWarning($"Ignoring trumpet message for player {index} from client {clientId}.");
                return null;
            }
            return p;
        }
    }
}

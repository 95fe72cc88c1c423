/*
 * Stand-in for what the game's own RPCs carry between machines: each player's pose and flags from
 * the machine that owns the player, deaths (each machine marks the player dead and spawns the
 * body), honks (each machine runs ItemActivate), players joining and leaving, the ship's landing and
 * leaving from the host. A client sends to the host, which applies a message and passes it on to
 * the other clients. The host owns its own player and the players without the plugin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace StandIn
{
    /// <summary>
    /// Keeps the players, the ship and item honks in step across machines by named messages: each
    /// handler registered through On copies the payload, applies it here and, on the host, sends
    /// the same bytes to every client but the sender, while a client sends only to the host. Every
    /// late frame, each slot in _owned is encoded by PoseOf, with the flags in name order so both
    /// ends agree, and is sent only when those bytes differ from the last ones sent for that slot.
    /// Host makes a new client's id the first slot whose player is neither controlled nor dead. On
    /// connection the host takes that slot, tells the others, clears the sent poses so every owned
    /// pose goes out again, and sends the client the landed flag and each slot's controlled and
    /// dead flags. Join polls until that state message has set the local player, and throws after
    /// ten seconds. Host and several handlers use the instance set in Awake, so a GameSync must
    /// exist before they run.
    /// </summary>
    public sealed class GameSync : MonoBehaviour
    {
        const string State = "Game.State", Pose = "Game.Pose", Death = "Game.Death", Honked = "Game.Honk", Joined = "Game.Join", Left = "Game.Left", Ship = "Game.Ship";

        /// <summary>The player flags that travel with the pose, in a fixed order.</summary>
        static readonly FieldInfo[] Flags = typeof(PlayerControllerB).GetFields()
            .Where(f => f.FieldType == typeof(bool) && f.Name != nameof(PlayerControllerB.isPlayerDead) && f.Name != nameof(PlayerControllerB.isPlayerControlled))
            .OrderBy(f => f.Name).ToArray();

        static GameSync _instance;
        readonly HashSet<int> _owned = new HashSet<int>();
        readonly Dictionary<int, byte[]> _sentPose = new Dictionary<int, byte[]>();
        readonly Dictionary<(int, string), NoisemakerProp> _held = new Dictionary<(int, string), NoisemakerProp>();
        static NetworkManager Nm => NetworkManager.Singleton;
        static PlayerControllerB[] Players => StartOfRound.Instance.allPlayerScripts;

        void Awake() => _instance = this;

        void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        public static bool Owns(int slot) => _instance != null && _instance._owned.Contains(slot);

        /// <summary>Runs the game as the host, player 0 being this machine's; with a port others can join.</summary>
        public static void Host(int port)
        {
            Nm.StartHost(port);
            Register();
            Nm.ClientIdForNewConnection = () => (ulong)Array.FindIndex(Players, p => !p.isPlayerControlled && !p.isPlayerDead);
            Nm.OnClientConnectedCallback += OnClientConnected;
            Nm.OnClientDisconnectCallback += OnClientDisconnected;
            GameNetworkManager.Instance.isHostingGame = true;
            TakeSlot(0, true);
        }

        /// <summary>Joins a host on this machine; this machine's player takes the slot the host gives it.</summary>
        public static void Join(int port)
        {
            Nm.StartClient(port);
            Register();
            DateTime giveUp = DateTime.UtcNow.AddSeconds(10);
            while (GameNetworkManager.Instance.localPlayerController == null)
            {
                if (DateTime.UtcNow > giveUp) throw new TimeoutException("The host sent no game state.");
                System.Threading.Thread.Sleep(5);
                Nm.Poll();
            }
        }

        static void Register()
        {
            Nm.CustomMessagingManager.RegisterNamedMessageHandler(State, (sender, r) =>
            {
                r.ReadValueSafe(out bool landed);
                if (landed) Land();
                foreach (PlayerControllerB p in Players)
                {
                    r.ReadValueSafe(out p.isPlayerControlled);
                    r.ReadValueSafe(out p.isPlayerDead);
                }
                TakeSlot((int)Nm.LocalClientId, true);
            });
            On(Joined, r =>
            {
                r.ReadValueSafe(out int slot);
                TakeSlot(slot, false);
            });
            On(Left, r =>
            {
                r.ReadValueSafe(out int slot);
                FreeSlot(slot);
            });
            On(Ship, r =>
            {
                r.ReadValueSafe(out bool landed);
                if (landed) Land(); else Leave();
            });
            On(Honked, r =>
            {
                r.ReadValueSafe(out int slot);
                r.ReadValueSafe(out string item);
                Activate(slot, item);
            });
            On(Death, r =>
            {
                r.ReadValueSafe(out int slot);
                r.ReadValueSafe(out Vector3 velocity);
                r.ReadValueSafe(out bool spawnBody);
                r.ReadValueSafe(out int cause);
                r.ReadValueSafe(out int deathAnimation);
                if (!Players[slot].isPlayerDead) Players[slot].Die(velocity, spawnBody, (CauseOfDeath)cause, deathAnimation);
            });
            On(Pose, r =>
            {
                r.ReadValueSafe(out int slot);
                PlayerControllerB p = Players[slot];
                r.ReadValueSafe(out Vector3 position);
                r.ReadValueSafe(out float yaw);
                r.ReadValueSafe(out float pitch);
                p.transform.position = position;
                p.Look(yaw, pitch);
                foreach (FieldInfo f in Flags)
                {
                    r.ReadValueSafe(out bool on);
                    f.SetValue(p, on);
                }
            });
        }

        static void TakeSlot(int slot, bool local)
        {
            PlayerControllerB p = Players[slot];
            p.isPlayerControlled = true;
            p.actualClientId = p.playerClientId = (ulong)slot;
            if (local)
            {
                GameNetworkManager.Instance.localPlayerController = p;
                _instance._owned.Add(slot);
            }
            Engine.Log($"[Game] {p.playerUsername} is in slot {slot}{(local ? " (this machine)" : "")}.");
        }

        /// <summary>The player of a machine that left: the slot is free for the next one that joins.</summary>
        static void FreeSlot(int slot)
        {
            Players[slot].isPlayerControlled = false;
            Engine.Log($"[Game] {Players[slot].playerUsername} has left.");
        }

        // ------------------------------------------------------------------ what the commands do

        /// <summary>A player without the plugin joins; the host plays for them.</summary>
        public static void JoinWithoutPlugin(int slot)
        {
            TakeSlot(slot, false);
            _instance._owned.Add(slot);
            Broadcast(Joined, w => w.WriteValueSafe(slot));
        }

        public static void Land()
        {
            StartOfRound sor = StartOfRound.Instance;
            sor.inShipPhase = false;
            sor.shipHasLanded = true;
            sor.hangarDoorsClosed = false;
            Engine.Log("[Game] The ship has landed.");
            if (Nm.IsServer) Broadcast(Ship, w => w.WriteValueSafe(true));
        }

        public static void Leave()
        {
            StartOfRound sor = StartOfRound.Instance;
            sor.shipIsLeaving = true;
            sor.ShipHasLeft();
            sor.shipIsLeaving = false;
            sor.shipHasLanded = false;
            sor.inShipPhase = true;
            sor.hangarDoorsClosed = true;
            if (Nm.IsServer) Broadcast(Ship, w => w.WriteValueSafe(false));
        }

        public static void Honk(int slot, string itemName)
        {
            Activate(slot, itemName);
            Broadcast(Honked, w => { w.WriteValueSafe(slot); w.WriteValueSafe(itemName); });
        }

        static void Activate(int slot, string itemName)
        {
            if (!_instance._held.TryGetValue((slot, itemName), out NoisemakerProp held) || held == null)
            {
                Item item = StartOfRound.Instance.allItemsList.itemsList.Find(i => i.itemName == itemName);
                if (item == null) { Engine.Log($"[Game] There is no item called {itemName}."); return; }
                held = Instantiate(item.spawnPrefab, Players[slot].transform.position, Quaternion.identity, StartOfRound.Instance.propsContainer)
                    .GetComponent<NoisemakerProp>();
                if (held == null) { Engine.Log($"[Game] {itemName} makes no noise."); return; }
                held.playerHeldBy = Players[slot];
                held.isHeld = true;
                _instance._held[(slot, itemName)] = held;
            }
            held.ItemActivate(true, true);
        }

        internal static void SendDeath(PlayerControllerB p, Vector3 velocity, bool spawnBody, CauseOfDeath cause, int deathAnimation) =>
            Broadcast(Death, w =>
            {
                w.WriteValueSafe((int)p.playerClientId);
                w.WriteValueSafe(velocity);
                w.WriteValueSafe(spawnBody);
                w.WriteValueSafe((int)cause);
                w.WriteValueSafe(deathAnimation);
            });

        internal static void SendPose(PlayerControllerB p)
        {
            int slot = (int)p.playerClientId;
            if (_instance == null || !_instance._owned.Contains(slot)) return;
            byte[] pose = PoseOf(p);
            _instance._sentPose[slot] = pose;
            Broadcast(Pose, w => w.WriteBytesSafe(pose));
        }

        void LateUpdate()
        {
            // Alone there is nobody to tell; a machine that joins is sent every pose afresh.
            if (Nm.IsServer && Nm.ConnectedClientsIds.Count == 1) return;
            foreach (int slot in _owned)
            {
                PlayerControllerB p = Players[slot];
                if (!_sentPose.TryGetValue(slot, out byte[] last) || !last.SequenceEqual(PoseOf(p))) SendPose(p);
            }
        }

        static byte[] PoseOf(PlayerControllerB p)
        {
            var w = new FastBufferWriter(64, Allocator.Temp, 1024);
            w.WriteValueSafe((int)p.playerClientId);
            w.WriteValueSafe(p.transform.position);
            w.WriteValueSafe(p.transform.eulerAngles.y);
            w.WriteValueSafe(p.gameplayCamera.transform.localEulerAngles.x);
            foreach (FieldInfo f in Flags) w.WriteValueSafe((bool)f.GetValue(p));
            return w.ToArray();
        }

        // ------------------------------------------------------------------ the wire

        /// <summary>To every other machine: from a client through the host, from the host to all clients.</summary>
        static void Broadcast(string name, Action<FastBufferWriter> write, ulong except = ulong.MaxValue)
        {
            var w = new FastBufferWriter(64, Allocator.Temp, 4096);
            write(w);
            foreach (ulong id in Nm.IsServer ? Nm.ConnectedClientsIds.Where(i => i != NetworkManager.ServerClientId && i != except).ToList() : new List<ulong> { NetworkManager.ServerClientId })
                Nm.CustomMessagingManager.SendNamedMessage(name, id, w);
        }

        static void OnClientConnected(ulong id)
        {
            TakeSlot((int)id, false);
            _instance._sentPose.Clear();
            Broadcast(Joined, w => w.WriteValueSafe((int)id), id);
            var state = new FastBufferWriter(256, Allocator.Temp, 4096);
            StartOfRound sor = StartOfRound.Instance;
            state.WriteValueSafe(sor.shipHasLanded);
            foreach (PlayerControllerB p in Players)
            {
                state.WriteValueSafe(p.isPlayerControlled);
                state.WriteValueSafe(p.isPlayerDead);
            }
            Nm.CustomMessagingManager.SendNamedMessage(State, id, state);
        }

        static void OnClientDisconnected(ulong id)
        {
            FreeSlot((int)id);
            Broadcast(Left, w => w.WriteValueSafe((int)id));
        }

        /// <summary>Applies a message from another machine and, on the host, passes it on to the other clients.</summary>
        static void On(string name, Action<FastBufferReader> apply)
        {
            Nm.CustomMessagingManager.RegisterNamedMessageHandler(name, (sender, r) =>
            {
                var data = new byte[r.Length];
                r.ReadBytesSafe(ref data, data.Length);
                apply(new FastBufferReader(data, Allocator.Temp));
                if (Nm.IsServer) Broadcast(name, w => w.WriteBytesSafe(data), sender);
            });
        }
    }
}

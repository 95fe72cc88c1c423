/*
 * The host's part: builds the stand-in world in a game folder, starts the network (alone, as host
 * or joining a host on this machine), loads the plugins beside this program as BepInEx would, and
 * runs the frames and the commands of the README. Alone, a frame is 1/60 s of game time and runs
 * at once; with other machines, frames keep to the clock.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using GameNetcodeStuff;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    public sealed class Game
    {
        /// <summary>
        /// One frame is 1/60 s of game time; Wait turns seconds into a frame count with it, so
        /// Wait(0.5) runs 30 frames.
        /// </summary>
        const float FrameTime = 1f / 60f;
        /// <summary>
        /// True when hosting or joining; only then does Frame sleep to keep to the wall clock, and
        /// Program calls Frame while no command is waiting.
        /// </summary>
        readonly bool _paced;
        readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// The time on _clock by which the current frame should end; it starts at zero and grows by
        /// FrameTime with each paced frame.
        /// </summary>
        TimeSpan _nextFrame;

        /// <summary>hostPort: listen for other machines; connectPort: join the host there; neither: alone.</summary>
        public Game(string gameDir, int hostPort = 0, int connectPort = 0)
        {
            Engine.Reset();
            // Paths and the keyboard are set before World.Build and LoadPlugins because each
            // plugin's BaseUnityPlugin constructor reads Paths.ConfigPath to place its config
            // file, and ES3 saves land in Application.persistentDataPath.
            gameDir = Path.GetFullPath(gameDir);
            Directory.CreateDirectory(gameDir);
            Application.persistentDataPath = gameDir;
            Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");
            Keyboard.current = new Keyboard();
            _paced = hostPort > 0 || connectPort > 0;

            // The world comes first so StartOfRound, the items and the players exist when the
            // plugin components are added; with no connect port, GameSync.Host is called even when
            // the host port is 0.
            World.Build();
            LoadPlugins(Path.Combine(AppContext.BaseDirectory, "TootForTat.dll"));
            if (connectPort > 0) GameSync.Join(connectPort);
            else GameSync.Host(hostPort);
            Frame();
        }

        public bool Paced => _paced;

        /// <summary>Every BepInEx plugin class in the assembly gets a component on the manager object.</summary>
        static void LoadPlugins(string dll)
        {
            var manager = new GameObject("BepInEx_Manager");
            // Only classes that derive from BaseUnityPlugin and carry BepInPlugin are added; the
            // BaseUnityPlugin constructor reads that attribute's Name and GUID, so a class without
            // it could not be built.
            foreach (Type t in Assembly.LoadFrom(dll).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                manager.AddComponent(t);
        }

        public void Frame()
        {
            Engine.Frame(FrameTime);
            if (!_paced) return;
            // Traced: after three frames _nextFrame is 50 ms, and if the clock reads 40 ms it
            // sleeps 10 ms. Up to 0.25 s behind, it skips the sleep to catch up; further behind,
            // the schedule restarts at now instead of rushing a backlog of frames.
            _nextFrame += TimeSpan.FromSeconds(FrameTime);
            TimeSpan ahead = _nextFrame - _clock.Elapsed;
            if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
            else if (ahead < TimeSpan.FromSeconds(-0.25)) _nextFrame = _clock.Elapsed;
        }

        public void Wait(float seconds)
        {
            // Rounds to the nearest frame count: 0.02 s is 1.2 frames, so 1 frame; 0.005 s gives
            // 0, and negative seconds give none.
            for (int i = (int)Math.Round(seconds / FrameTime); i > 0; i--) Frame();
        }

        static PlayerControllerB[] Players => StartOfRound.Instance.allPlayerScripts;

        /// <summary>Runs one command line; false once it says quit.</summary>
        public bool Do(string line)
        {
            // A '#' starts a comment that runs to the end of the line; a blank or comment-only
            // line does nothing and keeps the game running.
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return true;
            Engine.Log("> " + string.Join(" ", w));
            try
            {
                // Commands match on a lower-cased copy, while the raw words keep their case for
                // field names, item names and messages.
                return Run(w.Select(s => s.ToLowerInvariant()).ToArray(), w);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is InvalidCastException)
            {
                // Only format, index, argument and cast errors reach here, such as a missing word,
                // a bad number or a bad slot; they become a message, and the game goes on.
                Say($"Could not do '{line.Trim()}': {e.Message}");
                return true;
            }
        }

        bool Run(string[] w, string[] raw)
        {
            switch (w[0])
            {
                case "quit": return false;
                case "wait": Wait(F(w[1])); break;
                // These three run only on the server; on a client, Host() prints a refusal and the
                // command still returns true.
                case "land": if (Host()) GameSync.Land(); break;
                case "leave": if (Host()) GameSync.Leave(); break;
                case "join": if (Host()) GameSync.JoinWithoutPlugin(Slot(w[1])); break;
                case "save": GameNetworkManager.Instance.SaveGameValues(); break;
                case "scene": Scene(); break;
                case "wall": Wall(new Vector3(F(w[1]), F(w[2]), F(w[3])), new Vector3(F(w[4]), F(w[5]), F(w[6]))); break;
                case "key":
                    // Shift and ctrl are found anywhere among the words, so 'key t shift' presses
                    // t with shift; one frame then runs with the key pressed.
                    if (!Keyboard.current.Press(w[1], w.Contains("shift"), w.Contains("ctrl"))) Say($"There is no key {raw[1]}.");
                    Frame();
                    break;
                case "carry":
                case "drop":
                    // carry attaches the body to this machine's local player, and
                    // DeadBodyInfo.Update then keeps it 1 m above that player each frame; drop
                    // sets attachedTo back to null.
                    DeadBodyInfo body = Players[Slot(w[1])].deadBody;
                    if (body == null) Say($"Player {w[1]} has no body.");
                    else body.attachedTo = w[0] == "carry" ? GameNetworkManager.Instance.localPlayerController.transform : null;
                    break;
                default:
                    return Act(w, raw);
            }
            return true;
        }

        /// <summary>The commands that act on a player this machine plays.</summary>
        bool Act(string[] w, string[] raw)
        {
            // Requiring a second word ensures that w[1] exists for Slot before any player is
            // looked up.
            if (w.Length < 2 || !new[] { "move", "turn", "look", "set", "honk", "die" }.Contains(w[0]))
            {
                Say($"Unknown command: {string.Join(" ", raw)}");
                return true;
            }
            int slot = Slot(w[1]);
            PlayerControllerB p = Players[slot];
            if (!GameSync.Owns(slot))
            {
                Say($"Player {slot} is not played on this machine.");
                return true;
            }
            switch (w[0])
            {
                case "move":
                    p.transform.position = new Vector3(F(w[2]), F(w[3]), F(w[4]));
                    break;
                case "turn":
                    // turn takes a yaw and an optional pitch, which is 0 when left out, in the
                    // same order that LookAtTrumpet passes them.
                    p.Look(F(w[2]), w.Length > 3 ? F(w[3]) : 0f);
                    break;
                case "look":
                    LookAtTrumpet(p);
                    break;
                case "set":
                    // set matches a public field by its exact, case-sensitive name and converts
                    // the text with the invariant culture, so 'set 0 isPlayerDead true' stores
                    // true; an unknown field or text that cannot be converted ends in Do's
                    // message.
                    FieldInfo f = typeof(PlayerControllerB).GetField(raw[2]) ?? throw new ArgumentException($"no field {raw[2]}");
                    f.SetValue(p, Convert.ChangeType(raw[3], f.FieldType, CultureInfo.InvariantCulture));
                    break;
                case "honk":
                    // The item name is every word after the slot, with its case kept, so 'honk 1
                    // Clown horn' names the clown horn; with no name it is Airhorn.
                    GameSync.Honk(slot, raw.Length > 2 ? string.Join(" ", raw.Skip(2)) : "Airhorn");
                    break;
                case "die":
                    p.KillPlayer(Vector3.zero, true, CauseOfDeath.Bludgeoning, 0);
                    // KillPlayer may decline to kill, so death is judged afterwards by
                    // isPlayerDead.
                    if (!p.isPlayerDead) Say($"Player {slot} can't die now.");
                    break;
            }
            return true;
        }

        static void LookAtTrumpet(PlayerControllerB p)
        {
            Vector3 eyes = p.gameplayCamera.transform.position;
            GameObject nearest = Engine.LiveObjects.Where(o => o.name == "TootForTat_Trumpet")
                .OrderBy(o => (o.transform.position - eyes).sqrMagnitude).FirstOrDefault();
            if (nearest == null) { Say("There is no trumpet to look at."); return; }
            Vector3 to = nearest.transform.position - eyes;
            // Yaw is atan2(x, z) and pitch is atan2(-y, horizontal distance), in degrees: a
            // trumpet at (1, 0, 1) from the eyes gives yaw 45 and pitch 0, and one at (0, 1, 1)
            // gives pitch -45, so looking up is negative.
            p.Look(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, Mathf.Atan2(-to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg);
        }

        static void Wall(Vector3 centre, Vector3 size)
        {
            var wall = new GameObject("Wall") { layer = World.Room };
            wall.transform.position = centre;
            wall.AddComponent<BoxCollider>().size = size;
            Say($"Wall at {centre}, size {size}.");
        }

        /// <summary>Each live object the plugin made: name, position, scale, parent and whether it blasts.</summary>
        static void Scene()
        {
            var made = Engine.LiveObjects.Where(o => o.name.StartsWith("TootForTat_") && o.activeInHierarchy).ToList();
            Say($"{made.Count} object(s) of the plugin:");
            foreach (GameObject o in made)
            {
                MonoBehaviour b = o.GetComponent<MonoBehaviour>();
                // IsBlasting is read by reflection from the first MonoBehaviour; 'is true' fails
                // when there is no component, no such property or a value that is not a bool.
                object blasting = b?.GetType().GetProperty("IsBlasting")?.GetValue(b);
                Transform parent = o.transform.parent;
                Engine.Log($"  {o.name} at {o.transform.position} scale {o.transform.lossyScale} parent {(parent != null ? parent.name : "-")}"
                           + (blasting is true ? " BLASTING" : ""));
            }
        }

        bool Host()
        {
            if (Unity.Netcode.NetworkManager.Singleton.IsServer) return true;
            Say("Only the host does that.");
            return false;
        }

        static int Slot(string s)
        {
            // Valid slots run from 0 to World.Slots - 1; 'join 4' throws an ArgumentException,
            // which Do prints as a message.
            int slot = int.Parse(s, CultureInfo.InvariantCulture);
            if (slot < 0 || slot >= World.Slots) throw new ArgumentException($"there is no player {slot}");
            return slot;
        }

        /// <summary>
        /// Invariant culture: '1.5' parses on every machine, while '1,5' throws FormatException.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static void Say(string s) => Engine.Log("[Example] " + s);
    }
}

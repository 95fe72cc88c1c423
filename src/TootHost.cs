/*
 * Holds the annoyance scores, loaded from the save store in Awake, and the haunt director built
 * over them. Each frame it looks for new deaths, passes elapsed time to score decay about once a
 * second and ticks the director every half second. A new death goes to the director for marked
 * players and to the score service otherwise.
 */
using GameNetcodeStuff;
using TootForTat.Annoyance;
using TootForTat.DebugTools;
using TootForTat.Haunting;
using UnityEngine;

namespace TootForTat
{
    /// <summary>The machine with final say over punishments: keeps the annoyance scores, watches
    /// for deaths and drives the haunting.</summary>
    internal sealed class TootHost : MonoBehaviour
    {
        public static TootHost Instance { get; private set; }

        public AnnoyanceService Annoyance { get; private set; }
        public HauntDirector Director { get; private set; }

        /// <summary>
        /// It starts empty so the first Update takes the resize branch in PollDeaths.
        /// </summary>
        private bool[] _wasDead = new bool[0];
        private float _decayTimer;
        private float _directorTimer;

        private void Awake()
        {
            Instance = this;
            Annoyance = new AnnoyanceService(SaveStore.Load());
            Director = new HauntDirector(Annoyance);
            Plugin.Log.LogInfo("TootHost ready (this machine is the host).");
        }

        private void OnDestroy()
        {
            // The static reference is cleared only if it still points here, so destroying an older
            // host leaves a newer one reachable.
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null) return;

            PollDeaths(sor.allPlayerScripts);

            _decayTimer += Time.deltaTime;
            // Elapsed time is summed and handed over whole, so frames of 0.4, 0.4 and 0.3 s pass
            // 1.1 s of decay at once.
            if (_decayTimer >= 1f)
            {
                Annoyance.TickDecay(_decayTimer);
                _decayTimer = 0f;
            }

            _directorTimer += Time.deltaTime;
            if (_directorTimer >= 0.5f)
            {
                // Here the overshoot past 0.5 s is discarded, so ticks come slightly less often
                // than twice a second.
                _directorTimer = 0f;
                Director.Tick();
            }

            if (Plugin.Cfg.DebugEnabled.Value) DebugKeys.Poll(this);
        }

        private void PollDeaths(PlayerControllerB[] players)
        {
            if (_wasDead.Length != players.Length)
            {
                // When the array changes size, the flags are rebuilt without firing, so players
                // already dead at that moment are never reported.
                _wasDead = new bool[players.Length];
                for (int i = 0; i < players.Length; i++) _wasDead[i] = players[i] != null && players[i].isPlayerDead;
                return;
            }
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB p = players[i];
                bool dead = p != null && p.isPlayerDead;
                // Only a change from alive to dead fires, so each death is reported once; a null
                // slot counts as alive.
                if (dead && !_wasDead[i]) OnPlayerDied(p);
                _wasDead[i] = dead;
            }
        }

        private void OnPlayerDied(PlayerControllerB p)
        {
            PlayerRecord rec = Annoyance.Get(p);
            if (rec.marked)
            {
                Director.OnMarkedPlayerDied(p, rec);
            }
            else
            {
                Annoyance.OnUnmarkedPlayerDied(p, rec);
            }
        }

        public void OnRoundEnd() => Annoyance.OnRoundEnd();

        public void Save() => SaveStore.Save(Annoyance.Data);
    }
}

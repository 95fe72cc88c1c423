/*
 * Sets up the mod when the plugin loads and holds every user setting. Awake stores the logger, the
 * plugin's folder and a PluginConfig in static fields, then applies all Harmony patches in the
 * assembly, so other code reaches settings through Plugin.Cfg. PluginConfig binds each setting to
 * a section and key of the BepInEx config file, with a default and a description. Item weights are
 * kept as one comma-separated text value and turned into a lookup table only on first use. That
 * table is thrown away whenever the text changes, so the next lookup parses it again.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TootForTat
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same text serves as the plugin id in the attribute above and as the Harmony instance
        /// id in Awake, so the patches applied there are grouped under this id.
        /// </summary>
        public const string Guid = "TootForTat";
        public const string Name = "TootForTat";
        public const string Version = "1.0.0";

        /// <summary>
        /// These are static so patched game code and the other components can reach the logger,
        /// settings and folder without a plugin reference; all three stay null until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        internal static PluginConfig Cfg;
        internal static string PluginDir;

        private void Awake()
        {
            Log = Logger;
            // Info.Location is the path of the plugin assembly; only its folder is kept.
            PluginDir = Path.GetDirectoryName(Info.Location);
            Cfg = new PluginConfig(Config);

            // Log and Cfg are assigned above before patching, so any patched method that runs as
            // soon as it is applied already finds them set. PatchAll covers every patch class in
            // the assembly, so a new one is picked up without being listed here.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            Log.LogInfo($"{Name} {Version} loaded. Toot responsibly.");
        }
    }

    /// <summary>All settings. Weights live in one string because BepInEx can't
    /// bind arbitrary dictionaries nicely.</summary>
    internal sealed class PluginConfig
    {
        /// <summary>
        /// Every entry is bound once in the constructor and never reassigned, so none is null
        /// afterwards; callers read .Value to get the current setting.
        /// </summary>
        public readonly ConfigEntry<string> ItemWeights;
        public readonly ConfigEntry<float> ListenerRadius;
        public readonly ConfigEntry<bool> RequireSameArea;
        public readonly ConfigEntry<float> ExtraListenerFactor;
        public readonly ConfigEntry<float> MaxListenerMultiplier;
        public readonly ConfigEntry<float> MinSecondsBetweenCountedHonks;
        public readonly ConfigEntry<float> MarkThreshold;
        public readonly ConfigEntry<float> KillThreshold;
        public readonly ConfigEntry<float> ThresholdReductionPerPunishment;

        public readonly ConfigEntry<float> PassiveDecayPerMinute;
        public readonly ConfigEntry<float> PassiveDecayDelaySeconds;
        public readonly ConfigEntry<float> RoundEndKeepFactor;
        public readonly ConfigEntry<float> DeathKeepFactor;

        public readonly ConfigEntry<float> AloneRadius;
        public readonly ConfigEntry<float> FirstHauntDelaySeconds;
        public readonly ConfigEntry<int> Stage2AfterHaunts;
        public readonly ConfigEntry<int> Stage3AfterHaunts;
        public readonly ConfigEntry<float> Stage1CooldownMin;
        public readonly ConfigEntry<float> Stage1CooldownMax;
        public readonly ConfigEntry<float> Stage2CooldownMin;
        public readonly ConfigEntry<float> Stage2CooldownMax;
        public readonly ConfigEntry<float> Stage3CooldownMin;
        public readonly ConfigEntry<float> Stage3CooldownMax;
        public readonly ConfigEntry<int> AttractEnemiesFromStage;
        public readonly ConfigEntry<float> AttributionWindowSeconds;

        public readonly ConfigEntry<int> HauntsBeforeKill;
        public readonly ConfigEntry<float> KillChance;
        public readonly ConfigEntry<bool> AllowKillInShip;

        public readonly ConfigEntry<float> TrumpetScale;
        public readonly ConfigEntry<float> KillTrumpetScale;
        public readonly ConfigEntry<float> CorpseTrumpetSize;
        public readonly ConfigEntry<float> CorpseTrumpetLength;
        public readonly ConfigEntry<float> CorpseTrumpetHeight;
        public readonly ConfigEntry<float> Volume;
        public readonly ConfigEntry<float> MetalBoost;
        public readonly ConfigEntry<float> BlowShaftStretch;
        public readonly ConfigEntry<float> BlowBellGrow;
        public readonly ConfigEntry<bool> CorpseToots;

        public readonly ConfigEntry<bool> DebugEnabled;
        public readonly ConfigEntry<bool> CountSelfAsListener;
        public readonly ConfigEntry<bool> IgnoreAloneCheck;
        public readonly ConfigEntry<bool> LogGameInfo;

        /// <summary>
        /// Bind takes section, key, default and description. The section and key together name the
        /// entry in the config file, so renaming either makes BepInEx treat it as a new setting
        /// that starts at its default value.
        /// </summary>
        public PluginConfig(ConfigFile cfg)
        {
            ItemWeights = cfg.Bind("Scoring", "ItemWeights", "Airhorn:1.0, Clown horn:0.7",
                "Items that count as annoying, as 'Item name:points per honk', comma separated. Only noisemaker items (horns etc.) are detected.");
            ListenerRadius = cfg.Bind("Scoring", "ListenerRadius", 18f, "Other players within this distance (m) count as annoyed listeners.");
            RequireSameArea = cfg.Bind("Scoring", "RequireSameArea", true,
                "Listeners must be in the same area as the honker (both inside the facility or both outside).");
            ExtraListenerFactor = cfg.Bind("Scoring", "ExtraListenerFactor", 0.2f,
                "Each listener beyond the first adds this much to the multiplier (2 listeners = 1.2x).");
            MaxListenerMultiplier = cfg.Bind("Scoring", "MaxListenerMultiplier", 2f, "Upper limit for the listener multiplier.");
            MinSecondsBetweenCountedHonks = cfg.Bind("Scoring", "MinSecondsBetweenCountedHonks", 0.3f,
                "Honks faster than this are not counted (anti macro spam).");
            MarkThreshold = cfg.Bind("Scoring", "MarkThreshold", 12f,
                "Score at which a player gets marked: trumpets haunt them whenever they are alone. Marked scores no longer decay, but still grow.");
            KillThreshold = cfg.Bind("Scoring", "KillThreshold", 30f,
                "Score at which the final trumpet comes immediately, even with others watching. 0 = never (only the haunting can end in the kill).");
            ThresholdReductionPerPunishment = cfg.Bind("Scoring", "ThresholdReductionPerPunishment", 0f,
                "Repeat offenders: both thresholds shrink by this fraction per past punishment (0.1 = 10% lower each time).");

            PassiveDecayPerMinute = cfg.Bind("Decay", "PassiveDecayPerMinute", 0.5f,
                "Score lost per minute while not honking (unmarked players only).");
            PassiveDecayDelaySeconds = cfg.Bind("Decay", "PassiveDecayDelaySeconds", 120f,
                "Passive decay only starts this many seconds after the last counted honk.");
            RoundEndKeepFactor = cfg.Bind("Decay", "RoundEndKeepFactor", 0.8f,
                "At the end of each round the score is multiplied by this (unmarked players only).");
            DeathKeepFactor = cfg.Bind("Decay", "DeathKeepFactor", 0.85f,
                "When a player dies the score is multiplied by this (unmarked players only).");

            AloneRadius = cfg.Bind("Haunting", "AloneRadius", 25f,
                "A marked player is only haunted when no other living player is within this distance (m).");
            FirstHauntDelaySeconds = cfg.Bind("Haunting", "FirstHauntDelaySeconds", 30f,
                "Minimum delay after landing or getting marked before the first haunt.");
            Stage2AfterHaunts = cfg.Bind("Haunting", "Stage2AfterHaunts", 4, "Haunts before trumpets come closer (stage 2).");
            Stage3AfterHaunts = cfg.Bind("Haunting", "Stage3AfterHaunts", 8, "Haunts before trumpets get in your face (stage 3).");
            Stage1CooldownMin = cfg.Bind("Haunting", "Stage1CooldownMin", 120f, "Seconds between haunts in stage 1 (min).");
            Stage1CooldownMax = cfg.Bind("Haunting", "Stage1CooldownMax", 240f, "Seconds between haunts in stage 1 (max).");
            Stage2CooldownMin = cfg.Bind("Haunting", "Stage2CooldownMin", 75f, "Seconds between haunts in stage 2 (min).");
            Stage2CooldownMax = cfg.Bind("Haunting", "Stage2CooldownMax", 150f, "Seconds between haunts in stage 2 (max).");
            Stage3CooldownMin = cfg.Bind("Haunting", "Stage3CooldownMin", 45f, "Seconds between haunts in stage 3 (min).");
            Stage3CooldownMax = cfg.Bind("Haunting", "Stage3CooldownMax", 90f, "Seconds between haunts in stage 3 (max).");
            AttractEnemiesFromStage = cfg.Bind("Haunting", "AttractEnemiesFromStage", 2,
                "From this stage on, trumpet blasts are audible to enemies. 0 = never.");
            AttributionWindowSeconds = cfg.Bind("Haunting", "AttributionWindowSeconds", 25f,
                "If a marked player dies (from anything) within this many seconds after a haunt, the punishment counts as done.");

            HauntsBeforeKill = cfg.Bind("Kill", "HauntsBeforeKill", 10, "Haunts a marked player must survive before the final trumpet can come.");
            KillChance = cfg.Bind("Kill", "KillChance", 0.35f, "Once eligible, chance that a haunt opportunity becomes the kill instead.");
            AllowKillInShip = cfg.Bind("Kill", "AllowKillInShip", false, "Allow the kill while the player is inside the ship.");

            TrumpetScale = cfg.Bind("Trumpet", "TrumpetScale", 4f, "Size of haunting trumpets (model is 0.58 m long at scale 1).");
            KillTrumpetScale = cfg.Bind("Trumpet", "KillTrumpetScale", 5.5f, "Size of the trumpet that eats your head.");
            CorpseTrumpetSize = cfg.Bind("Trumpet", "CorpseTrumpetSize", 1.8f, "Size of the trumpet that replaces the corpse's head, sitting on the neck with its bell (1 = 16 cm wide bell).");
            CorpseTrumpetLength = cfg.Bind("Trumpet", "CorpseTrumpetLength", 0.5f, "Length of the corpse trumpet behind its bell, relative (1 = normal proportions, 0.5 = half as long). The bell keeps its shape.");
            CorpseTrumpetHeight = cfg.Bind("Trumpet", "CorpseTrumpetHeight", 0f, "Moves the corpse trumpet along the neck, in metres: positive = further out, negative = deeper in. 0 = where the head was.");
            Volume = cfg.Bind("Trumpet", "Volume", 1f, "Local volume multiplier for trumpet sounds (client side).");
            MetalBoost = cfg.Bind("Trumpet", "MetalBoost", 0.5f, "Extra shininess for the metal parts (0 = model values).");
            BlowShaftStretch = cfg.Bind("Trumpet", "BlowShaftStretch", 0.35f,
                "While blasting, the pipe into the bell grows by this fraction of the trumpet's length.");
            BlowBellGrow = cfg.Bind("Trumpet", "BlowBellGrow", 0.6f, "While blasting, the bell gets this much wider (0.6 = +60%).");
            CorpseToots = cfg.Bind("Trumpet", "CorpseToots", true, "Trumpet corpses toot quietly when picked up or dropped.");

            DebugEnabled = cfg.Bind("Debug", "Enabled", false,
                "Host only: verbose logging and debug hotkeys (F5-F10, see the README). Leave off when playing for real.");
            CountSelfAsListener = cfg.Bind("Debug", "CountSelfAsListener", false,
                "Count yourself as a listener, so scoring can be tested alone.");
            IgnoreAloneCheck = cfg.Bind("Debug", "IgnoreAloneCheck", false, "Haunt even when other players are nearby.");
            LogGameInfo = cfg.Bind("Debug", "LogGameInfo", false,
                "Log ragdoll and item details on startup (for development).");

            // The cached table is dropped rather than reparsed here, which keeps the work lazy:
            // the next WeightFor call rebuilds it from the new text.
            ItemWeights.SettingChanged += (_, __) => _weights = null;
        }

        /// <summary>
        /// Parsed form of ItemWeights; null means it has not been parsed yet or was invalidated by
        /// a setting change.
        /// </summary>
        private Dictionary<string, float> _weights;

        /// <summary>
        /// Returns the points per honk for an item name, or 0 when the name is null or not listed.
        /// The lookup trims the name and ignores case, so with the default text both 'Airhorn' and
        /// ' airhorn ' give 1.0, while an unlisted name gives 0.
        /// </summary>
        public float WeightFor(string itemName)
        {
            // The first call after load or after a change parses the text; later calls reuse the
            // table.
            if (_weights == null)
            {
                _weights = ParseWeights(ItemWeights.Value);
            }
            return itemName != null && _weights.TryGetValue(itemName.Trim(), out float w) ? w : 0f;
        }

        /// <summary>
        /// Builds a case-insensitive name-to-weight table from text such as 'Airhorn:1.0, Clown
        /// horn:0.7', which yields Airhorn 1.0 and Clown horn 0.7. A null text gives an empty
        /// table, so every weight is then 0.
        /// </summary>
        internal static Dictionary<string, float> ParseWeights(string raw)
        {
            var dict = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
            // Entries are split on commas only. A weight written with a decimal comma, such as
            // 'Clown horn:0,7', becomes 'Clown horn:0', which gives weight 0, and '7', which has
            // no colon and is skipped.
            foreach (string entry in (raw ?? "").Split(','))
            {
                // The last colon separates name from weight, so a name that itself contains a
                // colon stays whole: 'A:B:2' gives name 'A:B' and weight 2.
                int colon = entry.LastIndexOf(':');
                // No colon (-1) or a colon at the very start (0) leaves no name, so the entry is
                // skipped; empty pieces from doubled commas also end up here.
                if (colon <= 0) continue;
                string name = entry.Substring(0, colon).Trim();
                // The weight parses with the invariant culture, so a dot is the decimal separator
                // on every system locale. An entry whose weight does not parse, or whose name is
                // only spaces, is dropped without an error.
                if (float.TryParse(entry.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float weight) && name.Length > 0)
                {
                    // Indexer assignment means a repeated name keeps the last weight given,
                    // compared without case: 'Airhorn:1, airhorn:3' gives 3.
                    dict[name] = weight;
                }
            }
            return dict;
        }
    }
}

/*
 * Builds the pools of horn sounds once, on first request. Custom files in the plugin's sounds
 * folder are loaded first; only a pool left empty is filled from the game's airhorn prefab,
 * pitched one way for parade blasts and lower for kills. Each entry records a pitch range and an
 * audible length measured from its samples, so callers can time a blast by when the note stops
 * rather than by the clip's full length. Blast and Kill both call EnsureInit before picking at
 * random, and Kill falls back to the parade pool. The inhale clip is a custom file or else the
 * first kill clip reversed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace TootForTat.Trumpet
{
    /// <summary>
    /// Where the trumpet finds its blast sounds: the game's own airhorn and clown horn first
    /// (loaded straight out of their prefab assets, so nothing is hardcoded), then
    /// <c>sounds/blast*.*</c> / <c>sounds/kill*.*</c> in the plugin folder if any are dropped
    /// there.
    /// </summary>
    internal static class SoundBank
    {
        /// <summary>
        /// Set before any loading starts, so initialisation runs at most once even if a step fails;
        /// nothing resets it.
        /// </summary>
        private static bool _initialized;
        private static readonly List<Sound> Blasts = new List<Sound>();
        private static readonly List<Sound> Kills = new List<Sound>();

        /// <summary>
        /// A sound, what to pitch it by, and how long it audibly lasts (the clip may trail off
        /// in near-silence at the end).
        /// </summary>
        public sealed class Sound
        {
            public AudioClip clip;
            public AudioClip farClip;
            public float pitchMin;
            public float pitchMax;
            public float audibleLength;
            /// <summary>
            /// Uniform in [pitchMin, pitchMax); with 0.55..0.7 and NextDouble 0.5 it gives 0.625.
            /// </summary>
            public float RandomPitch(System.Random rng) => pitchMin + (float)rng.NextDouble() * (pitchMax - pitchMin);
        }

        /// <summary>
        /// A null clip yields null, which AddIfNotNull then drops, so a missing stock sound never
        /// enters a pool.
        /// </summary>
        private static Sound Make(AudioClip clip, AudioClip far, float pitchMin, float pitchMax)
        {
            if (clip == null) return null;
            return new Sound { clip = clip, farClip = far, pitchMin = pitchMin, pitchMax = pitchMax,
                audibleLength = AudibleLength(clip) };
        }

        /// <summary>
        /// Where a clip's audible part ends: the samples above a small fraction of its peak,
        /// through to the last one (horn notes wobble, so the audible part ends where the note
        /// stops sounding, not at any lull).
        /// </summary>
        private static float AudibleLength(AudioClip clip)
        {
            try
            {
                // GetData reads sample data, so the data is loaded first if it isn't already.
                if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();
                // Samples are interleaved, so the buffer holds every channel of every frame.
                var data = new float[clip.samples * clip.channels];
                if (data.Length > 0 && clip.GetData(data, 0))
                {
                    float peak = 0f;
                    foreach (var s in data) peak = Mathf.Max(peak, Mathf.Abs(s));
                    if (peak > 0f)
                    {
                        // Anything under 15% of the peak counts as tail silence; a peak of 0.8
                        // gives a threshold of 0.12.
                        float threshold = peak * 0.15f;
                        // Scans back from the last sample to the last one at or above the
                        // threshold, skipping quiet dips earlier in the note.
                        int end = data.Length - 1;
                        while (end > 0 && Mathf.Abs(data[end]) < threshold) end--;
                        // The interleaved index divided by the channel count gives a frame, and
                        // that divided by the sample rate gives seconds; index 88200 in a stereo
                        // 44100 Hz clip is 1.0 s. The result is kept between 0.1 s and the full
                        // clip length.
                        return Mathf.Clamp(end / clip.channels / (float)clip.frequency, 0.1f, clip.length);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Could not analyse {clip.name}: {e.Message}");
            }
            // Reached when the data can't be read, is empty or is all zero: 80% of the clip length
            // is used instead.
            return clip.length * 0.8f;
        }

        /// <summary>The clown horn's toot.</summary>
        public static Sound ClownToot { get; private set; }

        /// <summary>The mixer group the game's airhorn plays through; the horn audio uses it too.</summary>
        public static AudioMixerGroup Mixer { get; private set; }

        /// <summary>
        /// The inhale before a kill blast: a custom <c>sounds/inhale*.*</c> file, or else the
        /// first kill sound played reversed.
        /// </summary>
        public static AudioClip Inhale { get; private set; }

        /// <summary>A blast of the trumpet at parade (airhorn, clown horn, or a custom file pool).</summary>
        public static Sound Blast(System.Random rng)
        {
            EnsureInit();
            return Pick(Blasts, rng);
        }

        /// <summary>A blast at a kill (a kill sound, or the parade pool).</summary>
        public static Sound Kill(System.Random rng)
        {
            EnsureInit();
            // Still null when both pools are empty; StartBlast then plays nothing and animates for
            // a default length.
            return Pick(Kills, rng) ?? Pick(Blasts, rng);
        }

        /// <summary>
        /// Returns null on an empty list instead of indexing into it.
        /// </summary>
        private static Sound Pick(List<Sound> list, System.Random rng) => list.Count == 0 ? null : list[rng.Next(list.Count)];

        public static void EnsureInit()
        {
            if (_initialized) return;
            _initialized = true;

            // With no StartOfRound instance or item list, items is null and only custom files
            // load; because _initialized is already set, the stock sounds are not looked up again
            // later.
            var items = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
                ? StartOfRound.Instance.allItemsList.itemsList : null;
            var airhorn = Noisemaker(items, "Airhorn");

            // Custom sound folders take precedence; the stock sounds fill whatever they don't.
            LoadCustom("blast", Blasts);
            LoadCustom("kill", Kills);
            // The airhorn fills the parade pool only when no custom blast file was found; its far
            // clip is optional.
            if (Blasts.Count == 0 && airhorn != null)
                AddIfNotNull(Blasts, Make(airhorn.noiseSFX.FirstOrDefault(), airhorn.noiseSFXFar?.FirstOrDefault(), 0.55f, 0.7f));
            // The kill sound is the same airhorn clip, pitched lower than the parade blast.
            if (Kills.Count == 0 && airhorn != null)
                AddIfNotNull(Kills, Make(airhorn.noiseSFX.FirstOrDefault(), airhorn.noiseSFXFar?.FirstOrDefault(), 0.42f, 0.46f));
            // The clown toot does not depend on the custom folders and stays null if no item has
            // that name.
            var clown = Noisemaker(items, "Clown horn");
            if (clown != null) ClownToot = Make(clown.noiseSFX.FirstOrDefault(), null, 0.6f, 0.75f);

            // Mixer group the horn SFX play through.
            if (airhorn != null && airhorn.noiseAudio != null) Mixer = airhorn.noiseAudio.outputAudioMixerGroup;

            var inhaleSrc = new List<Sound>();
            LoadCustom("inhale", inhaleSrc);
            // The first inhale file in path order wins; otherwise the reversed first kill clip is
            // used, which is null if reversing fails.
            Inhale = inhaleSrc.Count > 0 ? inhaleSrc[0].clip
                : Kills.Count > 0 ? Reverse(Kills[0].clip)
                : null;

            // Logs each sound's audible length next to its full length, so the tail trimming can
            // be checked.
            Plugin.Log.LogInfo($"Trumpet sounds: {Blasts.Count} blast(s), {Kills.Count} kill sound(s), mixer {(Mixer != null ? Mixer.name : "-")}. "
                               + "Audible lengths: " + string.Join(", ", Blasts.Concat(Kills).Select(s => $"{s.clip.name} {s.audibleLength:0.00}/{s.clip.length:0.00}s")));
        }

        private static AudioClip Reverse(AudioClip clip)
        {
            try
            {
                if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();
                int channels = clip.channels;
                int frames = clip.samples;
                var data = new float[frames * channels];
                if (data.Length == 0 || !clip.GetData(data, 0)) return null;
                var reversed = new float[data.Length];
                // Reverses frame order but keeps the channel order inside each frame, so left and
                // right don't swap; in a 3-frame stereo clip, frame 0's two samples land at
                // indices 4 and 5.
                for (int f = 0; f < frames; f++)
                    for (int c = 0; c < channels; c++)
                        reversed[(frames - 1 - f) * channels + c] = data[f * channels + c];
                // Created as a non-streamed clip so SetData can fill it from the reversed buffer.
                var outClip = AudioClip.Create(clip.name + "_reversed", frames, channels, clip.frequency, false);
                outClip.SetData(reversed, 0);
                return outClip;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Could not reverse {clip.name}: {e.Message}");
                return null;
            }
        }

        private static void AddIfNotNull(List<Sound> list, Sound s) { if (s != null) list.Add(s); }

        /// <summary>
        /// Exact match on the item's display name; returns null when the item, its prefab or the
        /// NoisemakerProp component is missing.
        /// </summary>
        private static NoisemakerProp Noisemaker(List<Item> items, string name)
        {
            var item = items?.FirstOrDefault(i => i != null && i.itemName == name);
            return item != null && item.spawnPrefab != null ? item.spawnPrefab.GetComponent<NoisemakerProp>() : null;
        }

        private static void LoadCustom(string prefix, List<Sound> into)
        {
            // A null plugin directory turns this into the relative path "sounds".
            string folder = Path.Combine(Plugin.PluginDir ?? "", "sounds");
            if (!Directory.Exists(folder)) return;
            // The prefix check ignores case, so "Blast1.ogg" and "blast_2.wav" both match. Sorting
            // by full path fixes the order, which decides which inhale file is used.
            foreach (var file in Directory.GetFiles(folder)
                         .Where(f => Path.GetFileName(f).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(f => f))
            {
                var clip = LoadClip(file);
                if (clip == null) continue;
                // Custom clips play within 5% of their natural pitch and have no far layer.
                into.Add(Make(clip, null, 0.95f, 1.05f));
                Plugin.Log.LogInfo($"Loaded custom sound {Path.GetFileName(file)} ({clip.length:0.00}s)");
            }
        }

        private static AudioClip LoadClip(string file)
        {
            AudioType type;
            // Only ogg, wav and mp3 are read; any other extension is skipped without a log line.
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".ogg": type = AudioType.OGGVORBIS; break;
                case ".wav": type = AudioType.WAV; break;
                case ".mp3": type = AudioType.MPEG; break;
                default: return null;
            }
            // The local path becomes a file URI so UnityWebRequest can read it.
            using (var www = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type))
            {
                var op = www.SendWebRequest();
                // Busy-waits on the calling thread until the request completes.
                while (!op.isDone) { /* synchronous load, runs once at first use */ }
                if (www.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning($"Could not load {file}: {www.error}");
                    return null;
                }
                // The clip takes the file name so log lines can identify it.
                var clip = DownloadHandlerAudioClip.GetContent(www);
                clip.name = Path.GetFileNameWithoutExtension(file);
                return clip;
            }
        }
    }
}

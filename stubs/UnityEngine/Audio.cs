/*
 * Stand-in for Unity's audio (UnityEngine.AudioClip, AudioSource, UnityEngine.Audio.AudioMixerGroup)
 * and for UnityEngine.Networking's audio download: clips hold real samples, each played sound
 * prints one line, and GetAudioClip reads file URIs (WAV by itself, OGG through NVorbis, MP3
 * through NLayer).
 */
using System;
using System.IO;
using StandIn;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Only four of Unity's audio types are present, each with Unity's number; casting any other
    /// Unity value gives a nameless member that AudioDecoder.Decode rejects.
    /// </summary>
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool LoadAudioData() => true;

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true;
        public float volume = 1f;
        public float pitch = 1f;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            // Only prints a line and plays no audio. Distance, rolloff, spatial blend, Doppler and
            // mixer settings have no effect on anything.
            Engine.Log($"[Sound] {clip.name} ({clip.length:0.00}s) pitch {pitch:0.00} volume {volume * volumeScale:0.00} at {transform.position} from {name}");
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation
    {
        public bool isDone => true;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal string uri;
        internal AudioType audioType;
        internal AudioClip clip;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        /// <summary>Reads and decodes the file at once.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Unity's request runs in the background, and isDone becomes true on a later frame.
            // Here the operation handed back is already done, so a loop that waits on isDone ends
            // without waiting a frame.
            string path = new Uri(uri).LocalPath;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
                return new UnityWebRequestAsyncOperation();
            }
            try
            {
                clip = AudioDecoder.Decode(path, audioType);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = "Failed to decode audio: " + e.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { uri = uri, audioType = audioType };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}

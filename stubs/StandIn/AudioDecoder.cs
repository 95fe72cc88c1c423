/*
 * Stand-in for Unity's audio import behind UnityWebRequestMultimedia.GetAudioClip: WAV is read
 * here, OGG Vorbis is handed on to NVorbis and MP3 to NLayer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace StandIn
{
    internal static class AudioDecoder
    {
        public static AudioClip Decode(string path, AudioType type)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            using var stream = File.OpenRead(path);
            switch (type)
            {
                case AudioType.WAV:
                    return Wav(name, stream);
                case AudioType.OGGVORBIS:
                    using (var ogg = new NVorbis.VorbisReader(stream, false))
                        return Read(name, ogg.Channels, ogg.SampleRate, (b, o, c) => ogg.ReadSamples(b, o, c));
                case AudioType.MPEG:
                    using (var mp3 = new NLayer.MpegFile(stream))
                        return Read(name, mp3.Channels, mp3.SampleRate, (b, o, c) => mp3.ReadSamples(b, o, c));
                default:
                    // Only WAV, OGG Vorbis and MP3 are decoded here, and every other type throws;
                    // Unity's own audio loading also reads further formats such as AIFF and
                    // tracker modules.
                    throw new NotSupportedException("audio type " + type);
            }
        }

        static AudioClip Read(string name, int channels, int rate, Func<float[], int, int, int> read)
        {
            var all = new List<float>();
            var buffer = new float[4096 * channels];
            int n;
            while ((n = read(buffer, 0, buffer.Length)) > 0)
                for (int i = 0; i < n; i++) all.Add(buffer[i]);
            return Clip(name, channels, rate, all.ToArray());
        }

        static AudioClip Clip(string name, int channels, int rate, float[] data)
        {
            if (channels <= 0 || rate <= 0 || data.Length == 0) throw new InvalidDataException("no audio data");
            var clip = AudioClip.Create(name, data.Length / channels, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>RIFF WAVE, plain or extensible, with PCM samples of 8, 16, 24 or 32 bits, or 32-bit floats.</summary>
        static AudioClip Wav(string name, Stream stream)
        {
            var r = new BinaryReader(stream);
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") throw new InvalidDataException("not a RIFF file");
            r.ReadInt32();
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") throw new InvalidDataException("not a WAVE file");
            int format = 0, channels = 0, rate = 0, bits = 0;
            while (stream.Position + 8 <= stream.Length)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                int size = r.ReadInt32();
                long next = stream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    format = r.ReadInt16();
                    channels = r.ReadInt16();
                    rate = r.ReadInt32();
                    r.ReadInt32();
                    r.ReadInt16();
                    bits = r.ReadInt16();
                    // Extensible (0xFFFE): after cbSize, valid bits and channel mask, the sub-format GUID starts with the real code.
                    if (format == -2)
                    {
                        r.ReadBytes(8);
                        format = r.ReadInt16();
                    }
                }
                else if (id == "data")
                {
                    int bytes = bits / 8;
                    if (bytes == 0) throw new InvalidDataException("data before format");
                    byte[] raw = r.ReadBytes(size);
                    var data = new float[raw.Length / bytes];
                    for (int i = 0; i < data.Length; i++) data[i] = Sample(raw, i * bytes, bits, format);
                    return Clip(name, channels, rate, data);
                }
                stream.Position = next;
            }
            throw new InvalidDataException("no data chunk");
        }

        static float Sample(byte[] raw, int o, int bits, int format)
        {
            if (format == 3 && bits == 32) return BitConverter.ToSingle(raw, o);
            if (format != 1) throw new InvalidDataException("unsupported WAV format " + format);
            switch (bits)
            {
                case 8: return (raw[o] - 128) / 128f;
                case 16: return BitConverter.ToInt16(raw, o) / 32768f;
                case 24: return ((raw[o] | raw[o + 1] << 8 | (sbyte)raw[o + 2] << 16)) / 8388608f;
                case 32: return BitConverter.ToInt32(raw, o) / 2147483648f;
                default: throw new InvalidDataException("unsupported WAV sample size " + bits);
            }
        }
    }
}

/*
 * Payloads for the haunt and trumpet messages, each written and read field by field with Netcode's
 * FastBufferWriter and FastBufferReader. Read must take fields in the same order and types as
 * Write, so any field change has to be made in both. Enums travel as one byte each, so their
 * values must stay within 0 to 255. The byte read back is cast to the enum without a range check.
 */
using Unity.Netcode;
using UnityEngine;

namespace TootForTat.Net
{
    internal struct HauntRequest
    {
        public uint hauntId;
        public HauntType type;
        public byte stage;
        public float scale;
        public bool attractEnemies;
        public int seed;
        public float param;
        public float param2;

        public void Write(ref FastBufferWriter w)
        {
            w.WriteValueSafe(hauntId);
            w.WriteValueSafe((byte)type);
            w.WriteValueSafe(stage);
            w.WriteValueSafe(scale);
            w.WriteValueSafe(attractEnemies);
            w.WriteValueSafe(seed);
            w.WriteValueSafe(param);
            w.WriteValueSafe(param2);
        }

        /// <summary>
        /// Each ReadValueSafe checks the remaining buffer and throws if a field is missing, so a
        /// short or mismatched message fails here instead of yielding partial data.
        /// </summary>
        public static HauntRequest Read(FastBufferReader r)
        {
            var v = new HauntRequest();
            r.ReadValueSafe(out v.hauntId);
            r.ReadValueSafe(out byte t);
            v.type = (HauntType)t;
            r.ReadValueSafe(out v.stage);
            r.ReadValueSafe(out v.scale);
            r.ReadValueSafe(out v.attractEnemies);
            r.ReadValueSafe(out v.seed);
            r.ReadValueSafe(out v.param);
            r.ReadValueSafe(out v.param2);
            return v;
        }
    }

    internal struct HauntDecline
    {
        public uint hauntId;
        /// <summary>
        /// player is one byte, so only values 0 to 255 can be sent.
        /// </summary>
        public byte player;
        public string reason;

        public void Write(ref FastBufferWriter w)
        {
            w.WriteValueSafe(hauntId);
            w.WriteValueSafe(player);
            // A null reason is sent as empty, so a read reason is never null. The true flag stores
            // each char as a single byte, and Read passes the same flag to match.
            w.WriteValueSafe(reason ?? "", true);
        }

        public static HauntDecline Read(FastBufferReader r)
        {
            var v = new HauntDecline();
            r.ReadValueSafe(out v.hauntId);
            r.ReadValueSafe(out v.player);
            r.ReadValueSafe(out v.reason, true);
            return v;
        }
    }

    /// <summary>
    /// Links a trumpet to its haunt through hauntId. anchor and script are narrowed to bytes like
    /// the other enums, and pos and rot are written as their raw float components.
    /// </summary>
    internal struct TrumpetSpawn
    {
        public uint trumpetId;
        public uint hauntId;
        public byte player;
        public Anchor anchor;
        public Vector3 pos;
        public Quaternion rot;
        public float scale;
        public TrumpetScript script;
        public float delay;
        public int seed;
        public bool attractEnemies;
        public float param;
        public float param2;
        public float length;

        public void Write(ref FastBufferWriter w)
        {
            w.WriteValueSafe(trumpetId);
            w.WriteValueSafe(hauntId);
            w.WriteValueSafe(player);
            w.WriteValueSafe((byte)anchor);
            w.WriteValueSafe(pos);
            w.WriteValueSafe(rot);
            w.WriteValueSafe(scale);
            w.WriteValueSafe((byte)script);
            w.WriteValueSafe(delay);
            w.WriteValueSafe(seed);
            w.WriteValueSafe(attractEnemies);
            w.WriteValueSafe(param);
            w.WriteValueSafe(param2);
            w.WriteValueSafe(length);
        }

        public static TrumpetSpawn Read(FastBufferReader r)
        {
            var v = new TrumpetSpawn();
            r.ReadValueSafe(out v.trumpetId);
            r.ReadValueSafe(out v.hauntId);
            r.ReadValueSafe(out v.player);
            r.ReadValueSafe(out byte a);
            v.anchor = (Anchor)a;
            r.ReadValueSafe(out v.pos);
            r.ReadValueSafe(out v.rot);
            r.ReadValueSafe(out v.scale);
            r.ReadValueSafe(out byte s);
            v.script = (TrumpetScript)s;
            r.ReadValueSafe(out v.delay);
            r.ReadValueSafe(out v.seed);
            r.ReadValueSafe(out v.attractEnemies);
            r.ReadValueSafe(out v.param);
            r.ReadValueSafe(out v.param2);
            r.ReadValueSafe(out v.length);
            return v;
        }
    }

    /// <summary>
    /// Smallest message: a uint id, a player byte and an event type byte, six bytes in all.
    /// </summary>
    internal struct TrumpetEvent
    {
        public uint trumpetId;
        public byte player;
        public TrumpetEventType type;

        public void Write(ref FastBufferWriter w)
        {
            w.WriteValueSafe(trumpetId);
            w.WriteValueSafe(player);
            w.WriteValueSafe((byte)type);
        }

        public static TrumpetEvent Read(FastBufferReader r)
        {
            var v = new TrumpetEvent();
            r.ReadValueSafe(out v.trumpetId);
            r.ReadValueSafe(out v.player);
            r.ReadValueSafe(out byte t);
            v.type = (TrumpetEventType)t;
            return v;
        }
    }
}

/*
 * Wraps Netcode's custom named messages so that each message name maps to one handler, and every
 * name on the wire carries the add-on's prefix. Register stores the handler and binds a network
 * callback that routes through Dispatch. Dispatch looks the name up again and logs any exception a
 * handler throws instead of letting it escape. Send serialises through a writer the caller
 * supplies. A message addressed to the local client is dispatched straight from a copy of the
 * buffer rather than sent. Registration needs a running NetworkManager, and UnregisterAll removes
 * every name registered so far.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;

namespace TootForTat.Net
{
    // A deliberately tiny messaging helper: named messages, one handler each.
    internal static class NetChannel
    {
        private const string Prefix = "TootForTat.";

        public delegate void Handler(ulong sender, FastBufferReader reader);
        /// <summary>
        /// The writer is passed by ref because FastBufferWriter is a struct, and its position has
        /// to advance in the caller's copy.
        /// </summary>
        public delegate void Writer(ref FastBufferWriter writer);

        private static readonly Dictionary<string, Handler> Handlers = new Dictionary<string, Handler>();

        private static NetworkManager Nm => NetworkManager.Singleton;
        public static bool IsServer => Nm != null && Nm.IsServer;
        /// <summary>
        /// Reports 0 when no NetworkManager exists.
        /// </summary>
        public static ulong LocalClientId => Nm != null ? Nm.LocalClientId : 0UL;

        public static void Register(string name, Handler handler)
        {
            // Registering a name again replaces the stored handler, and Dispatch always uses the
            // one in the dictionary.
            Handlers[name] = handler;
            var cmm = Nm != null ? Nm.CustomMessagingManager : null;
            if (cmm == null) { Plugin.Log.LogError("Cannot register message " + name + ": network not running."); return; }
            cmm.RegisterNamedMessageHandler(Prefix + name, (sender, reader) => Dispatch(name, sender, reader));
        }

        public static void UnregisterAll()
        {
            var cmm = Nm != null ? Nm.CustomMessagingManager : null;
            if (cmm != null)
                foreach (var n in Handlers.Keys)
                    cmm.UnregisterNamedMessageHandler(Prefix + n);
            Handlers.Clear();
        }

        private static void Dispatch(string name, ulong sender, FastBufferReader reader)
        {
            if (!Handlers.TryGetValue(name, out var h)) return;   // not ours, or mod removed mid-flight
            try { h(sender, reader); }
            catch (Exception e) { Plugin.Log.LogError($"Error handling {name} from {sender}: {e}"); }
        }

        public static void SendToServer(string name, Writer write) => Send(name, NetworkManager.ServerClientId, write);

        public static void Send(string name, ulong clientId, Writer write)
        {
            if (Nm == null) return;
            // The buffer starts at 128 bytes and can grow to 8192, so a payload larger than that
            // cannot be written.
            var writer = new FastBufferWriter(128, Allocator.Temp, 8192);
            try
            {
                write(ref writer);
                // On this path the handler sees the local client ID as the sender.
                if (clientId == Nm.LocalClientId)
                {
                    // Host loopback never touches the wire; the host's own messages are applied here.
                    using (var local = new FastBufferReader(writer.ToArray(), Allocator.Temp))
                        Dispatch(name, clientId, local);
                    return;
                }
                Nm.CustomMessagingManager.SendNamedMessage(Prefix + name, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
            finally
            {
                // Disposal sits in finally so the Temp allocation is released on the loopback
                // return and also when the write callback throws.
                writer.Dispose();
            }
        }

        public static void SendToAllExcept(string name, ulong except, Writer write)
        {
            if (Nm == null || !Nm.IsServer) return;
            // Iterates over a snapshot of the connected IDs. Unless the host is excluded, its own
            // ID goes through the loopback path in Send.
            foreach (var id in new List<ulong>(Nm.ConnectedClientsIds))
                if (id != except) Send(name, id, write);
        }
    }
}

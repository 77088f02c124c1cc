/*
 * Stand-in for Unity Netcode in one process: the network manager (the host unless IsServer is
 * set false), a server clock that follows the engine's time, and named messages. A message is
 * written through FastBufferWriter and, on the manager's next frame, handed as a FastBufferReader
 * to the handler registered under its name, as if it had crossed the network. Also Unity.Collections'
 * Allocator, which the buffers take.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent,
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    public readonly struct NetworkTime
    {
        public NetworkTime(double time) => Time = time;

        public double Time { get; }
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; set; } = true;

        public ulong LocalClientId { get; set; }

        public NetworkTime ServerTime => new NetworkTime(UnityEngine.Time.time);

        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();

        private void Awake() => Singleton = this;

        /// <summary>
        /// Each delivered message is reported as sent by this manager's LocalClientId, whereas
        /// Unity Netcode passes the id of the client that sent it.
        /// </summary>
        private void Update() => CustomMessagingManager.Deliver(LocalClientId);
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public sealed class CustomMessagingManager
    {
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly List<(string Name, byte[] Payload)> inFlight = new List<(string Name, byte[] Payload)>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // clientId and networkDelivery are ignored, so the message is queued for this
            // process's own handlers whatever client it names. Unity Netcode sends it to that
            // client.
            inFlight.Add((messageName, messageStream.ToArray()));
        }

        internal void Deliver(ulong sender)
        {
            var arrived = inFlight.ToArray();
            inFlight.Clear();
            foreach (var (name, payload) in arrived)
            {
                if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
                {
                    handler(sender, new FastBufferReader(payload));
                }
            }
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream;
        private readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            stream = new MemoryStream(size);
            this.maxSize = maxSize < size ? size : maxSize;
        }

        /// <summary>The length, then the characters: one byte each, or two.</summary>
        public void WriteValueSafe(string value, bool oneByteChars = false)
        {
            byte[] bytes = oneByteChars ? Encoding.ASCII.GetBytes(value) : Encoding.Unicode.GetBytes(value);
            if (stream.Length + 4 + bytes.Length > maxSize)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            stream.Write(BitConverter.GetBytes((uint)value.Length), 0, 4);
            stream.Write(bytes, 0, bytes.Length);
        }

        internal byte[] ToArray() => stream.ToArray();

        public void Dispose()
        {
        }
    }

    public struct FastBufferReader
    {
        private readonly byte[] payload;
        private int position;

        internal FastBufferReader(byte[] payload)
        {
            this.payload = payload;
            position = 0;
        }

        public void ReadValueSafe(out string value, bool oneByteChars = false)
        {
            // Reading past the end fails here with the argument exceptions of BitConverter and
            // Encoding, not with the OverflowException that Unity Netcode's reader throws.
            int length = (int)BitConverter.ToUInt32(payload, position);
            int bytes = oneByteChars ? length : length * 2;
            value = oneByteChars ? Encoding.ASCII.GetString(payload, position + 4, bytes) : Encoding.Unicode.GetString(payload, position + 4, bytes);
            position += 4 + bytes;
        }
    }
}

// Stand-in for Unity Netcode for GameObjects: the players of one session as NetworkManagers in
// this process, named messages really serialized and handed to the other players' handlers,
// and the network object types that the game's RPCs take.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager
    {
        public const ulong ServerClientId = 0;
        // the session's players, the host first
        static readonly List<NetworkManager> session = new();
        public static NetworkManager Singleton;

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => session.Select(m => m.LocalClientId).ToList();
        internal IEnumerable<NetworkManager> Others => session.Where(m => m != this);

        // a new session: the last one's players are shut down
        public bool StartHost()
        {
            session.ToList().ForEach(m => m.Shutdown());
            IsServer = true;
            return Join(ServerClientId);
        }
        public bool StartClient() => session.Count > 0 && Join(session.Last().LocalClientId + 1);
        bool Join(ulong id)
        {
            LocalClientId = id;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            session.Add(this);
            return true;
        }
        public void Shutdown()
        {
            session.Remove(this);
            IsListening = IsServer = false;
            CustomMessagingManager = null;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager owner;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        internal CustomMessagingManager(NetworkManager owner) => this.owner = owner;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var bytes = messageStream.ToArray();
            foreach (var m in owner.Others.ToList())
                if (m.CustomMessagingManager.handlers.TryGetValue(messageName, out var handler))
                    handler(owner.LocalClientId, new FastBufferReader(bytes, Allocator.Temp));
        }
    }

    // A string is its length, then its UTF-16 characters.
    public struct FastBufferWriter : IDisposable
    {
        // A class, so that writes through a read-only copy (a using variable) still land. Its
        // size is fixed: a write past the end throws.
        readonly MemoryStream buffer;
        public FastBufferWriter(int size, Allocator allocator) => buffer = new MemoryStream(new byte[size]);
        public static int GetWriteSize(string s) => sizeof(int) + s.Length * 2;
        public void WriteValueSafe(string s)
        {
            var w = new BinaryWriter(buffer, Encoding.Unicode);
            w.Write(s.Length);
            w.Write(s.ToCharArray());
        }
        public byte[] ToArray() => buffer.ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        readonly MemoryStream buffer;
        public FastBufferReader(byte[] buffer, Allocator copyAllocator) => this.buffer = new MemoryStream(buffer, false);
        public void ReadValueSafe(out string s)
        {
            var r = new BinaryReader(buffer, Encoding.Unicode);
            s = new string(r.ReadChars(r.ReadInt32()));
        }
    }

    public class NetworkBehaviour : MonoBehaviour { }
    public class NetworkObject : MonoBehaviour { }

    public struct NetworkObjectReference
    {
        readonly NetworkObject obj;
        public NetworkObjectReference(NetworkObject networkObject) => obj = networkObject;
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = obj;
            return obj != null;
        }
    }
}

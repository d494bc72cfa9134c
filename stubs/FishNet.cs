// Stand-in for FishNet networking: a small working replacement in which the server and every
// client share this process. No socket is opened and no traffic leaves the machine; a client
// reaches the server when its address is this machine's and its port is the one the server
// listens on. [ServerRpc] and [TargetRpc] calls are held and run at the next tick, as messages
// would arrive; a [TargetRpc] for a client on another machine does not run here. A scene takes
// a frame to load: a load asked for in one tick ends at the end of the next.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Client;
using FishNet.Object;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using SceneManager = FishNet.Managing.Scened.SceneManager;

namespace FishNet
{
    public static class InstanceFinder
    {
        /// <summary>
        /// This is null until the manager's Awake runs; FishNet's InstanceFinder looks up a
        /// NetworkManager itself when none is cached.
        /// </summary>
        public static NetworkManager NetworkManager { get; private set; }
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
        public static ServerManager ServerManager => NetworkManager?.ServerManager;

        internal static void Set(NetworkManager networkManager) => NetworkManager = networkManager;
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public readonly TransportManager TransportManager = new TransportManager();
        public readonly ClientManager ClientManager;
        public readonly ServerManager ServerManager;
        public readonly SceneManager SceneManager = new SceneManager();
        public GameObject PlayerPrefab;
        internal readonly List<ClientManager> clients = new List<ClientManager>();

        public NetworkManager()
        {
            ClientManager = new ClientManager(this);
            ServerManager = new ServerManager(this);
        }

        private void Awake() => InstanceFinder.Set(this);

        // The network tick: clients that asked to connect get their answer, then held RPCs run.
        private void Update()
        {
            clients.ToList().ForEach(c => c.Tick());
            Rpc.RunHeld();
            SceneManager.Tick();
        }
    }

    public class TransportManager
    {
        public readonly Transport Transport = new Transport();
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        private readonly NetworkManager networkManager;
        private int nextClientId;
        internal ushort listeningPort;
        internal bool started;

        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        internal ServerManager(NetworkManager networkManager) => this.networkManager = networkManager;

        public void StartConnection()
        {
            listeningPort = networkManager.TransportManager.Transport.GetPort();
            started = true;
            foreach (NetworkBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<NetworkBehaviour>())
                behaviour.OnStartServer();
        }

        /// <summary>
        /// sendDisconnectMessage is ignored and connected clients are neither told nor dropped,
        /// unlike FishNet, where stopping the server disconnects its clients.
        /// </summary>
        public void StopConnection(bool sendDisconnectMessage)
        {
            started = false;
            foreach (NetworkBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<NetworkBehaviour>())
                behaviour.OnStopServer();
        }

        internal void Accept(NetworkConnection conn)
        {
            conn.ClientId = nextClientId++;
            conn.IsActive = true;
            Raise(conn, RemoteConnectionState.Started);
            Spawn(UnityEngine.Object.Instantiate(networkManager.PlayerPrefab, Vector3.zero, Quaternion.identity), conn, default);
        }

        internal void Raise(NetworkConnection conn, RemoteConnectionState state) =>
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs { ConnectionState = state });

        public void Spawn(GameObject go, NetworkConnection ownerConnection, Scene scene)
        {
            NetworkObject networkObject = go.GetComponent<NetworkObject>();
            networkObject.Owner = ownerConnection;
            go.scene = scene;
            if (ownerConnection != null && ownerConnection.FirstObject == null)
                ownerConnection.FirstObject = networkObject;
        }
    }
}

namespace FishNet.Managing.Client
{
    public class ClientManager
    {
        internal readonly NetworkManager networkManager;
        private string address;
        private ushort port;
        private bool connecting;

        public NetworkConnection Connection { get; private set; } = new NetworkConnection();
        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        public ClientManager(NetworkManager networkManager)
        {
            this.networkManager = networkManager;
            networkManager.clients.Add(this);
        }

        public void StartConnection()
        {
            Transport transport = networkManager.TransportManager.Transport;
            StartConnection(transport.clientAddress, transport.GetPort());
        }

        public void StartConnection(string address, ushort port)
        {
            this.address = address;
            this.port = port;
            connecting = true;
        }

        public void StopConnection() => Connection.Disconnect();

        internal void Tick()
        {
            if (!connecting) return;
            connecting = false;
            ServerManager server = networkManager.ServerManager;
            bool thisMachine = address == "localhost" || IPAddress.TryParse(address, out IPAddress ip) && IPAddress.IsLoopback(ip);
            if (!thisMachine || !server.started || port != server.listeningPort)
            {
                Raise(LocalConnectionState.Stopped);
                return;
            }
            Connection = new NetworkConnection { client = this };
            server.Accept(Connection);
            Raise(LocalConnectionState.Started);
        }

        internal void Raise(LocalConnectionState state) =>
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs { ConnectionState = state });
    }
}

namespace FishNet.Managing.Scened
{
    public class SceneManager
    {
        private int nextHandle = 1;
        private readonly Dictionary<int, List<NetworkConnection>> sceneConnections = new Dictionary<int, List<NetworkConnection>>();
        private List<Action> loading = new List<Action>(), loaded = new List<Action>();

        public event Action<SceneLoadEndEventArgs> OnLoadEnd;

        public void LoadConnectionScenes(NetworkConnection conn, SceneLoadData sceneLoadData) =>
            LoadConnectionScenes(new[] { conn }, sceneLoadData);

        public void LoadConnectionScenes(NetworkConnection[] conns, SceneLoadData sceneLoadData)
        {
            // Only the first SceneLookupData is read, and ReplaceScenes and Options are ignored;
            // FishNet loads every listed scene and applies both.
            SceneLookupData lookup = sceneLoadData.SceneLookupDatas[0];
            if (sceneConnections.TryGetValue(lookup.Handle, out List<NetworkConnection> present))
            {
                present.AddRange(conns);
                return;
            }
            var scene = new Scene { name = lookup.Name, handle = nextHandle++ };
            sceneConnections[scene.handle] = conns.ToList();
            loading.Add(() => OnLoadEnd?.Invoke(new SceneLoadEndEventArgs
            {
                QueueData = new LoadQueueData { SceneLoadData = sceneLoadData },
                LoadedScenes = new[] { scene },
            }));
        }

        internal void Tick()
        {
            List<Action> ending = loaded;
            (loaded, loading) = (loading, new List<Action>());
            ending.ForEach(end => end());
        }
    }

    public class SceneLoadData
    {
        public SceneLookupData[] SceneLookupDatas;
        public ReplaceOption ReplaceScenes;
        public LoadOptions Options;

        public SceneLoadData(string sceneName) : this(new SceneLookupData { Name = sceneName }) { }
        public SceneLoadData(SceneLookupData sceneLookupData) => SceneLookupDatas = new[] { sceneLookupData };
    }

    public class SceneLookupData
    {
        public string Name;
        public int Handle;

        public SceneLookupData() { }
        public SceneLookupData(int handle) => Handle = handle;
    }

    public enum ReplaceOption { All, OnlineScene, None }

    public class LoadOptions
    {
        public LocalPhysicsMode LocalPhysics;
        public bool AllowStacking;
        public bool AutomaticallyUnload;
    }

    public class LoadQueueData
    {
        public SceneLoadData SceneLoadData;
    }

    public struct SceneLoadEndEventArgs
    {
        public LoadQueueData QueueData;
        public Scene[] LoadedScenes;
    }
}

namespace FishNet.Transporting
{
    public class Transport
    {
        private ushort port = 7777;
        internal string clientAddress = "localhost";

        public void SetPort(ushort value) => port = value;
        public ushort GetPort() => port;
        public void SetClientAddress(string address) => clientAddress = address;
    }

    public enum LocalConnectionState { Stopped, Started }
    public enum RemoteConnectionState { Stopped, Started }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
    }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        internal ClientManager client;
        public int ClientId = -1;
        public NetworkObject FirstObject;
        public bool IsActive;

        public void Disconnect()
        {
            if (!IsActive) return;
            IsActive = false;
            client.networkManager.ServerManager.Raise(this, RemoteConnectionState.Stopped);
            client.Raise(LocalConnectionState.Stopped);
        }

        public override string ToString() => $"Id [{ClientId}]";
    }
}

namespace FishNet.Object
{
    public class ServerAttribute : Attribute { }
    public class ServerRpcAttribute : Attribute { }
    public class TargetRpcAttribute : Attribute { }

    public class NetworkObject : MonoBehaviour
    {
        public NetworkConnection Owner;
        /// <summary>
        /// This only destroys the GameObject; FishNet's Despawn also tells clients to despawn the
        /// object.
        /// </summary>
        public void Despawn() => Destroy(gameObject);
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        protected NetworkBehaviour() => Rpc.Patch(GetType());

        public NetworkManager NetworkManager => InstanceFinder.NetworkManager;
        public ServerManager ServerManager => NetworkManager.ServerManager;
        public SceneManager SceneManager => NetworkManager.SceneManager;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public NetworkConnection Owner => NetworkObject.Owner;
        public bool IsOwner => Owner != null && Owner == InstanceFinder.ClientManager.Connection && Owner.IsActive;

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }

        public void Spawn(GameObject go, NetworkConnection ownerConnection, Scene scene) =>
            ServerManager.Spawn(go, ownerConnection, scene);
    }

    // What FishNet's code generation does to RPC methods, done with a Harmony prefix.
    internal static class Rpc
    {
        private static readonly Harmony harmony = new Harmony("FishNet.Rpc");
        private static readonly HashSet<Type> patched = new HashSet<Type>();
        private static readonly Queue<(object, MethodBase, object[])> held = new Queue<(object, MethodBase, object[])>();
        private static bool running;

        internal static void Patch(Type type)
        {
            if (!patched.Add(type)) return;
            var prefix = new HarmonyMethod(typeof(Rpc).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic));
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (method.IsDefined(typeof(ServerRpcAttribute)) || method.IsDefined(typeof(TargetRpcAttribute)))
                    harmony.Patch(method, prefix);
        }

        private static bool Prefix(object __instance, MethodBase __originalMethod, object[] __args)
        {
            // ServerRpcs run whoever calls them, unlike FishNet, where a ServerRpc by default
            // requires the calling client to own the object.
            if (__originalMethod.IsDefined(typeof(TargetRpcAttribute)) && __args[0] != InstanceFinder.ClientManager.Connection)
                return false;
            if (running) return true;
            held.Enqueue((__instance, __originalMethod, __args));
            return false;
        }

        internal static void RunHeld()
        {
            running = true;
            while (held.Count > 0)
            {
                (object instance, MethodBase method, object[] args) = held.Dequeue();
                method.Invoke(instance, args);
            }
            running = false;
        }
    }
}

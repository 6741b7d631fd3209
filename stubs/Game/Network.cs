// Stand-in for the game's networking (ZNet, ZNetPeer, ZDO, ZDOID, ZDOVars, ZDOMan, ZNetView,
// ZNetScene, ZRoutedRpc). No sockets: the peers of a session live in one process and share one set
// of objects and ZDOs. Code runs as one peer at a time: frames run as the local peer, and a routed
// RPC runs its handler as the target peer, with the caller as sender.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(UserID, ID);

    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static string s_fuel = "fuel";
    public static string s_queued = "queued";
}

public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent = true;
    internal bool m_valid = true;
    private long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public long GetOwner() => m_owner;

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool IsValid() => m_valid;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 position)
    {
        m_position = position;
    }

    public int GetInt(string name, int defaultValue = 0)
    {
        return m_values.TryGetValue(name, out object value) && value is int i ? i : defaultValue;
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return m_values.TryGetValue(name, out object value) && value is float f ? f : defaultValue;
    }

    public void Set(string name, int value)
    {
        m_values[name] = value;
    }

    public void Set(string name, float value)
    {
        m_values[name] = value;
    }
}

public class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> m_zdos = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId = 1;

    public static ZDOMan instance { get; internal set; }

    public static long GetSessionID() => ZNet.GetUID();

    public ZDO GetZDO(ZDOID id)
    {
        return m_zdos.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    /// <summary>
    /// The peers share one set of ZDOs here, so the data is already with every peer.
    /// </summary>
    public void ForceSendZDO(long peerID, ZDOID id)
    {
    }

    /// <summary>
    /// Stand-in: a new ZDO owned by the peer whose code creates it.
    /// </summary>
    public ZDO CreateNewZDO(Vector3 position)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), m_nextId++) };
        zdo.SetOwner(ZNet.GetUID());
        zdo.SetPosition(position);
        m_zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_zdos.Remove(zdo.m_uid);
    }
}

public class ZNetPeer
{
    public long m_uid;
}

/// <summary>
/// The session. Awake starts it as the server; JoinAsClient adds the local player's client.
/// </summary>
public class ZNet : MonoBehaviour
{
    private static long s_current;
    private static long s_local;
    private long m_serverUid;
    internal bool m_connected;

    public static ZNet instance { get; private set; }

    /// <summary>
    /// This peer's id: the one whose code runs now.
    /// </summary>
    public static long GetUID() => s_current;

    public bool IsServer() => s_current == m_serverUid;

    /// <summary>
    /// The server peer as a client sees it; null on the server and while not connected.
    /// </summary>
    public ZNetPeer GetServerPeer()
    {
        if (IsServer() || !m_connected)
        {
            return null;
        }

        return new ZNetPeer { m_uid = m_serverUid };
    }

    private void Awake()
    {
        instance = this;
        m_serverUid = 1;
        s_current = s_local = m_serverUid;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.s_peers[m_serverUid] = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZDOMan.instance = null;
            ZRoutedRpc.s_peers.Clear();
            s_current = s_local = 0;
        }
    }

    /// <summary>
    /// Stand-in: the local player joins the server as a client with this id; frames run as it.
    /// </summary>
    public void JoinAsClient(long clientUid)
    {
        ZRoutedRpc.s_peers[clientUid] = new ZRoutedRpc();
        s_current = s_local = clientUid;
        m_connected = true;
    }

    /// <summary>
    /// Stand-in: the client loses its server, or reaches one (a new id is a new server).
    /// </summary>
    public void SetServerConnection(bool connected, long serverUid)
    {
        if (serverUid != m_serverUid)
        {
            ZRoutedRpc.s_peers[serverUid] = ZRoutedRpc.s_peers[m_serverUid];
            ZRoutedRpc.s_peers.Remove(m_serverUid);
            m_serverUid = serverUid;
        }

        m_connected = connected;
    }

    public long ServerUid => m_serverUid;

    public long LocalUid => s_local;

    /// <summary>
    /// Stand-in: runs code as the given peer, as its own process would.
    /// </summary>
    public static void RunAs(long uid, Action action)
    {
        long previous = s_current;
        s_current = uid;
        try
        {
            action();
        }
        finally
        {
            s_current = previous;
        }
    }
}

public class ZRoutedRpc
{
    internal static readonly Dictionary<long, ZRoutedRpc> s_peers = new Dictionary<long, ZRoutedRpc>();
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    /// <summary>
    /// The running peer's own router; null outside a session.
    /// </summary>
    public static ZRoutedRpc instance => s_peers.TryGetValue(ZNet.GetUID(), out ZRoutedRpc rpc) ? rpc : null;

    public void Register(string name, Action<long> f) => m_functions[name] = f;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name] = f;

    /// <summary>
    /// Runs the target peer's handler for the method as that peer, with this peer as sender. A
    /// target that is not connected, or has no such handler, drops the call.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long sender = ZNet.GetUID();
        bool reachable = sender == targetPeerID || (ZNet.instance != null && ZNet.instance.m_connected);
        if (!reachable || !s_peers.TryGetValue(targetPeerID, out ZRoutedRpc target)
            || !target.m_functions.TryGetValue(methodName, out Delegate function))
        {
            return;
        }

        object[] arguments = new object[parameters.Length + 1];
        arguments[0] = sender;
        Array.Copy(parameters, 0, arguments, 1, parameters.Length);
        ZNet.RunAs(targetPeerID, () => function.DynamicInvoke(arguments));
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // Every view in a running session gets a ZDO owned by the peer that creates it.
    private void Awake()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }

        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        ZNetScene.s_instances[m_zdo.m_uid] = gameObject;
    }

    // The owner keeps the ZDO's position with the object, so other peers see where it is.
    private void Update()
    {
        if (IsOwner())
        {
            m_zdo.SetPosition(transform.position);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null)
        {
            ZNetScene.s_instances.Remove(m_zdo.m_uid);
        }
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZNet.GetUID();

    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZNet.GetUID());
        }
    }

    /// <summary>
    /// Removes the object and its ZDO for every peer.
    /// </summary>
    public void Destroy()
    {
        if (IsValid())
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
        }

        UnityEngine.Object.Destroy(gameObject);
    }
}

public class ZNetScene : MonoBehaviour
{
    internal static readonly Dictionary<ZDOID, GameObject> s_instances = new Dictionary<ZDOID, GameObject>();

    /// <summary>
    /// Stand-in: the network prefabs the game registers.
    /// </summary>
    public List<GameObject> m_prefabs = new List<GameObject>();

    public static ZNetScene instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.Find(prefab => prefab.name == name);
    }

    public GameObject FindInstance(ZDOID id)
    {
        return s_instances.TryGetValue(id, out GameObject instance) ? instance : null;
    }
}

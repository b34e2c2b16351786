/*
 * Stand-in for the game's networking (assembly_valheim): ZNet, ZNetPeer, ZDOMan, ZDO, ZDOID,
 * ZPackage, ZNetScene and ZNetView, for one player who is also the server.
 * - ZNet.StartLocal() (stand-in only) makes the "_NetScene" object with ZNet and ZNetScene; ZNet's
 *   Awake makes the ZDOMan with the local session id.
 * - A ZNetView instance (not a prefab asset) gets a new ZDO owned by the local session in Awake.
 * - An RPC is dispatched at once to the handler registered on the view, with the local session id
 *   as sender; a ZPackage argument reaches the handler as a package over the same bytes, read from
 *   its start. An RPC to a peer that is not the local session goes nowhere (there is no other peer).
 * - Stand-in only: ZNetView.ReceiveRPC(sender, ...) delivers an RPC as if it came from another peer
 *   (a peer is added through ZNet.GetPeers()).
 * - ZDO keeps typed values by key hash and counts DataRevision up on every Set.
 * - ZPackage is a real byte buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>The game's stable string hash (same on every machine), used for prefab and key hashes.</summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}

/// <summary>Network id of a ZDO: the creating session and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;
    public uint ID => m_id;

    public static bool operator ==(ZDOID a, ZDOID b) => a.m_userID == b.m_userID && a.m_id == b.m_id;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID z && this == z;
    public override int GetHashCode() => m_userID.GetHashCode() ^ m_id.GetHashCode();
    public override string ToString() => m_userID + ":" + m_id;
}

/// <summary>A byte buffer written and read in order, as the game sends it over the network.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}

/// <summary>A networked object's saved data: typed values by key, an owner and a data revision.</summary>
public class ZDO
{
    public ZDOID m_uid;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public bool Persistent { get; set; }
    public uint DataRevision { get; set; }
    public uint OwnerRevision { get; set; }

    public ZDO(ZDOID id, Vector3 position, int prefab)
    {
        m_uid = id;
        m_position = position;
        m_prefab = prefab;
    }

    private void Changed() => DataRevision++;

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) { m_ints[hash] = value; Changed(); }
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) { m_strings[hash] = value; Changed(); }
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; Changed(); }
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) { m_byteArrays[hash] = value; Changed(); }

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetInt(name, defaultValue ? 1 : 0) != 0;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;

    public override string ToString() => "ZDO " + m_uid + " owner " + m_owner + " rev " + DataRevision;
}

/// <summary>Keeps the ZDOs of the one local session.</summary>
public class ZDOMan
{
    private static ZDOMan s_instance;
    private static long s_sessionID;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public static ZDOMan instance => s_instance;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        s_instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, position, prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null) m_objectsByID.Remove(zdo.m_uid);
    }

    /// <summary>Stand-in only: forgets the manager (the world is closed).</summary>
    public void ShutDown()
    {
        m_objectsByID.Clear();
        if (s_instance == this) s_instance = null;
    }
}

/// <summary>A connected peer. There are none in the one-player world; kept for GetPeer.</summary>
public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
}

/// <summary>The network session: the local player is the server and the only peer.</summary>
public class ZNet : MonoBehaviour
{
    private static ZNet m_instance;

    /// <summary>Stand-in only: the session id the next ZNet hands to its ZDOMan.</summary>
    public static long LocalSessionID = 1000001L;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOMan m_zdoMan;

    public static ZNet instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        m_zdoMan = new ZDOMan(LocalSessionID);
    }

    private void OnDestroy()
    {
        if (m_zdoMan != null) m_zdoMan.ShutDown();
        if (m_instance == this) m_instance = null;
    }
    public double GetTimeSeconds() => Time.time;

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }

    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>
    /// Stand-in only: makes the network scene of a local world, a "_NetScene" object holding ZNet
    /// (with its ZDOMan) and ZNetScene, and returns its ZNetScene.
    /// </summary>
    public static ZNetScene StartLocal()
    {
        GameObject go = new GameObject("_NetScene");
        go.AddComponent<ZNet>();
        ZNetScene scene = go.AddComponent<ZNetScene>();
        return scene;
    }

    /// <summary>
    /// Stand-in only: makes every service of a local world the game would have before the player
    /// spawns: the network scene (StartLocal) with the vanilla effect prefabs
    /// (ZNetScene.AddVanillaEffects), the ObjectDB (ObjectDB.CreateVanilla), the MessageHud, the
    /// Console, the GameCamera and the ZoneSystem (flat ground at 0, sea level 30).
    /// </summary>
    public static ZNetScene StartLocalWorld()
    {
        ZNetScene scene = StartLocal();
        scene.AddVanillaEffects();
        ObjectDB.CreateVanilla();
        MessageHud.Create();
        Console.Create();
        GameCamera.Create(new Vector3(0f, 3f, -5f), Quaternion.identity);
        if (ZoneSystem.instance == null) new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        return scene;
    }
}

/// <summary>The world's prefabs by name hash and the live networked instances by ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        foreach (GameObject p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (GameObject p in m_nonNetViewPrefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    /// <summary>Stand-in only: adds a prefab to m_prefabs and to the name table.</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    /// <summary>
    /// Stand-in only: adds the game's effect prefabs the mod looks up: vfx_SawDust, and the sounds
    /// sfx_wood_hit, sfx_wood_break, sfx_build_hammer_wood, sfx_build_hammer_default and
    /// sfx_build_hammer_metal, each an AudioSource playing into the "SFX" group of the game's mixer
    /// (which also has an "Effects" group and the exposed float "SfxVol").
    /// </summary>
    public void AddVanillaEffects()
    {
        AddPrefab(ObjectDB.NewPrefab("vfx_SawDust"));
        UnityEngine.Audio.AudioMixerGroup sfx = GameAudio.SfxGroup();
        foreach (string name in new[] { "sfx_wood_hit", "sfx_wood_break", "sfx_build_hammer_wood", "sfx_build_hammer_default", "sfx_build_hammer_metal" })
        {
            GameObject go = ObjectDB.NewPrefab(name);
            GameObject sound = new GameObject("sound");
            sound.transform.SetParent(go.transform, false);
            AudioSource source = sound.AddComponent<AudioSource>();
            source.outputAudioMixerGroup = sfx;
            source.playOnAwake = true;
            AddPrefab(go);
        }
    }

    public GameObject GetPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject go)) return go;
        // Prefabs put into m_prefabs after Awake are found too.
        foreach (GameObject p in m_prefabs)
            if (p != null && p.name.GetStableHashCode() == hash) { m_namedPrefabs[hash] = p; return p; }
        return null;
    }

    internal void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    internal void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && ReferenceEquals(v, nview)) m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) return null;
        return m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView v = FindInstance(zdo);
        return v != null ? v.gameObject : null;
    }

    /// <summary>Destroys a networked object and its ZDO, as the game does for the owner.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView nview = go != null ? go.GetComponent<ZNetView>() : null;
        if (nview != null && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        if (go != null) Object.Destroy(go);
    }
}

/// <summary>Small helpers of the game used here.</summary>
public static class Utils
{
    /// <summary>The prefab name of an object: its name without the "(Clone)" ending.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }
}

/// <summary>Ties a scene object to its ZDO and carries its RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    /// <summary>Set while the game makes an object that must not get a ZDO (a placement ghost).</summary>
    public static bool m_forceDisableInit;

    public bool m_persistent;

    private ZDO m_zdo;
    private readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    private void Awake()
    {
        if (m_forceDisableInit)
        {
            Object.Destroy(this);
            return;
        }
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);

    /// <summary>Calls the RPC on the ZDO's owner: in this world always the local session.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        long owner = m_zdo.GetOwner();
        InvokeRPC(owner == 0L ? ZDOMan.GetSessionID() : owner, method, parameters);
    }

    /// <summary>Calls the RPC on one peer (or everybody); only the local session receives here.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        long self = ZDOMan.GetSessionID();
        if (targetID != self && targetID != Everybody) return;
        ReceiveRPC(self, method, parameters);
    }

    /// <summary>Stand-in only: an RPC arriving from the peer sender runs the handler registered here.</summary>
    public void ReceiveRPC(long sender, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out RoutedMethod f)) return;
        f.Invoke(sender, parameters ?? new object[0]);
    }

    private sealed class RoutedMethod
    {
        private readonly Delegate m_action;

        public RoutedMethod(Delegate action) => m_action = action;

        public void Invoke(long sender, object[] parameters)
        {
            Type[] types = m_action.GetType().GetGenericArguments();
            object[] args = new object[types.Length];
            args[0] = sender;
            for (int i = 1; i < types.Length; i++)
            {
                object a = i - 1 < parameters.Length ? parameters[i - 1] : null;
                if (a is ZPackage pkg) a = new ZPackage(pkg.GetArray());
                args[i] = a;
            }
            try
            {
                m_action.DynamicInvoke(args);
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}

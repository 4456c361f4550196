// Stand-in for the game's network layer (ZDO, ZDOID, ZDOMan, ZDOVars, ZPackage, ZNet, ZNetPeer, ZNetScene, ZNetView, ZSyncTransform): one machine that is server, only peer and owner of every object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Every networked object is a ZDO kept by the single ZDOMan, and each ZNetView either takes the
/// ZDO handed over through m_useInitZDO and m_initZDO or creates its own the first time it wakes or
/// is used, then registers it with ZNetScene so the object can be found from the ZDO or its ID.
/// Values are stored under the stable hash of their name, and a change that really alters a value
/// raises the ZDO's revision. An RPC never leaves the process: a call for everybody or for this
/// session runs its handler at once, after its arguments go through a ZPackage and back as the
/// handler's parameter types.
/// </summary>
public static class StringExtensionMethods
{
    // The same number for the same text on every run and machine, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i + 1 < str.Length) b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_item0 = "item0".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
    public static readonly int s_pickedUp = "pickedUp".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_dataCount = "dataCount".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

// One object's shared state: typed values under hashed keys, an owner, and a revision that moves with every change.
public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    internal bool m_valid = true;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();

    public uint DataRevision { get; set; }

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool IsValid() => m_valid;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    public bool HasOwner() => m_owner != 0L;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; DataRevision++; } }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (m_position != pos) { m_position = pos; DataRevision++; } }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { if (m_rotation != rot) { m_rotation = rot; DataRevision++; } }

    private void Put<T>(Dictionary<int, T> d, int hash, T value)
    {
        if (d.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        d[hash] = value;
        DataRevision++;
    }

    private static T Get<T>(Dictionary<int, T> d, int hash, T defaultValue) => d.TryGetValue(hash, out T v) ? v : defaultValue;

    public void Set(int hash, int value, bool okForNotOwner = false) => Put(m_ints, hash, value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(m_strings, hash, value ?? "");
    public void Set(int hash, Vector3 value) => Put(m_vecs, hash, value);
    public void Set(int hash, Quaternion value) => Put(m_quats, hash, value);
    public void Set(int hash, byte[] value) { m_bytes[hash] = value; DataRevision++; }
    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value, okForNotOwner);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public bool GetInt(int hash, out int value) => m_ints.TryGetValue(hash, out value);
    public bool GetFloat(int hash, out float value) => m_floats.TryGetValue(hash, out value);
    public bool GetString(int hash, out string value) => m_strings.TryGetValue(hash, out value);
    public bool GetLong(int hash, out long value) => m_longs.TryGetValue(hash, out value);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public bool GetInt(string name, out int value) => GetInt(name.GetStableHashCode(), out value);
    public bool GetFloat(string name, out float value) => GetFloat(name.GetStableHashCode(), out value);
    public bool GetString(string name, out string value) => GetString(name.GetStableHashCode(), out value);
    public bool GetLong(string name, out long value) => GetLong(name.GetStableHashCode(), out value);

    public override string ToString() => m_uid.ToString();
}

public class ZDOMan
{
    private static ZDOMan s_instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public static ZDOMan instance => s_instance;

    /// <summary>
    /// The width is ignored here, so no sector grid exists, unlike the game's ZDOMan, which sizes
    /// its grid of sectors from it.
    /// </summary>
    public ZDOMan(int width = 10)
    {
        s_instance = this;
        if (s_sessionID == 0L) s_sessionID = Utils.GenerateUID();
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_valid = false;
    }

    // Every ZDO lives on this machine, so there is no other copy to bring up to date.
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }
}

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true); m_reader = new BinaryReader(m_stream, Encoding.UTF8, true); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this(string.IsNullOrEmpty(base64) ? new byte[0] : Convert.FromBase64String(base64)) { }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion q) { Write(q.x); Write(q.y); Write(q.z); Write(q.w); }
    public void Write(ZDOID id) { Write(id.UserID); Write(id.ID); }
    public void Write(Vector2i v) { Write(v.x); Write(v.y); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;

    // What an RPC argument looks like on the wire, and back as the type the handler takes.
    internal void WriteAs(Type t, object v)
    {
        if (t == typeof(int)) Write(Convert.ToInt32(v));
        else if (t == typeof(uint)) Write(Convert.ToUInt32(v));
        else if (t == typeof(long)) Write(Convert.ToInt64(v));
        else if (t == typeof(float)) Write(Convert.ToSingle(v));
        else if (t == typeof(bool)) Write(Convert.ToBoolean(v));
        else if (t == typeof(string)) Write((string)v);
        else if (t == typeof(byte[])) Write((byte[])v);
        else if (t == typeof(ZPackage)) Write((ZPackage)v);
        else if (t == typeof(Vector3)) Write((Vector3)v);
        else if (t == typeof(Quaternion)) Write((Quaternion)v);
        else if (t == typeof(ZDOID)) Write((ZDOID)v);
        else if (t == typeof(Vector2i)) Write((Vector2i)v);
        else throw new ArgumentException("an RPC cannot carry a " + t.Name);
    }

    internal object ReadAs(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(Vector2i)) return ReadVector2i();
        throw new ArgumentException("an RPC cannot carry a " + t.Name);
    }
}

public class ZNetPeer
{
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    private static ZNet s_instance;
    public static ZNet instance => s_instance;
    // Remote connections; this machine plays alone, so there are none.
    [NonSerialized] private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        s_instance = this;
        if (ZDOMan.instance == null) new ZDOMan(10);
    }

    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => true;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        foreach (Player p in Player.GetAllPlayers())
        {
            ZNetView view = p.GetComponent<ZNetView>();
            list.Add(new PlayerInfo
            {
                m_name = p.GetPlayerName(), m_host = "local", m_publicPosition = true, m_position = p.transform.position,
                m_characterID = view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None
            });
        }
        return list;
    }
}

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    [NonSerialized] public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [NonSerialized] private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        s_instance = this;
        foreach (GameObject go in m_prefabs) if (go != null) m_namedPrefabs[go.name.GetStableHashCode()] = go;
        foreach (GameObject go in m_nonNetViewPrefabs) if (go != null) m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject go) && go != null) return go;
        // Prefabs added to the lists after waking are found there and remembered.
        foreach (List<GameObject> list in new[] { m_prefabs, m_nonNetViewPrefabs })
            foreach (GameObject p in list)
                if (p != null && p.name.GetStableHashCode() == hash) return m_namedPrefabs[hash] = p;
        return null;
    }

    public GameObject GetPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetPrefab(name.GetStableHashCode());

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out ZNetView v) && v == view) m_instances.Remove(zdo); }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZNetView v = FindInstance(ZDOMan.instance?.GetZDO(id));
        return v != null ? v.gameObject : null;
    }

    // The object goes for everyone: its ZDO is removed (this machine owns it) and the GameObject destroyed.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    [NonSerialized] private ZDO m_zdo;
    [NonSerialized] private bool m_initDone;
    [NonSerialized] private Dictionary<int, (Delegate f, Type[] args)> m_functions = new Dictionary<int, (Delegate, Type[])>();

    private void Awake() => Init();

    // Also run on first use, so components waking before this one on the same object find their ZDO.
    private void Init()
    {
        if (m_initDone || !gameObject.activeInHierarchy) return;
        m_initDone = true;
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_useInitZDO = false;
            m_initZDO = null;
        }
        else
        {
            ZDOMan man = ZDOMan.instance ?? new ZDOMan(10);
            m_zdo = man.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() { Init(); return m_zdo; }
    public bool IsValid() { Init(); return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() { Init(); m_zdo = null; }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    private void Add(string name, Delegate f, params Type[] args) => m_functions.Add(name.GetStableHashCode(), (f, args));
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, typeof(T), typeof(U));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f, typeof(T), typeof(U), typeof(V));

    // Sent to the owner of the object.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    // Only this machine is connected: a call for everybody or for this machine is handled here and now,
    // one for any other peer goes nowhere. The arguments travel through a package as they would on the wire.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        long me = ZDOMan.GetSessionID();
        if (!IsValid() || (targetID != Everybody && targetID != me)) return;
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out var handler)) return;
        parameters = parameters ?? new object[0];
        if (parameters.Length != handler.args.Length)
        {
            Debug.LogWarning("RPC " + method + " on " + name + ": " + parameters.Length + " arguments for a handler taking " + handler.args.Length);
            return;
        }
        var pkg = new ZPackage();
        for (int i = 0; i < parameters.Length; i++) pkg.WriteAs(handler.args[i], parameters[i]);
        pkg.SetPos(0);
        var args = new object[parameters.Length + 1];
        args[0] = me;
        for (int i = 0; i < parameters.Length; i++) args[i + 1] = pkg.ReadAs(handler.args[i]);
        try { handler.f.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

// Keeps an object's place in its ZDO (owner) or follows it (anyone else).
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    [NonSerialized] private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// Anyone but the owner jumps straight to the stored position and rotation every frame in this
    /// stub, where the game's component smooths and extrapolates toward them.
    /// </summary>
    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition) zdo.SetPosition(transform.position);
            if (m_syncRotation) zdo.SetRotation(transform.rotation);
        }
        else
        {
            if (m_syncPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation) transform.rotation = zdo.GetRotation();
        }
    }
}

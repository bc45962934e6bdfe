// Stand-in for Valheim's networking layer (ZDO, ZDOID, ZDOVars, ZDOMan, ZNet, ZNetView, ZNetScene): one local peer,
// a key/value store per object, ownership by peer id, RPCs delivered locally to the owner, objects loaded/unloaded from ZDOs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    internal bool m_destroyed;

    public bool IsValid() => !m_destroyed;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner != 0 && m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    private T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out object v) && v is T t ? t : def;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);

    public void Set(int hash, int value, bool okForNotOwner = false) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public override string ToString() => "ZDO " + m_uid;
}

public static class ZDOVars
{
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_scale = "scale".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    public void DestroyZDO(ZDO zdo) { if (zdo == null) return; zdo.m_destroyed = true; m_objectsByID.Remove(zdo.m_uid); }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public const long LocalPeerID = 1000001L;
    public bool m_isServer = true;
    public double m_netTime = 3600.0;
    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan(LocalPeerID);
    }
    private void Update() => m_netTime += Time.deltaTime;
    public bool IsServer() => m_isServer;
    public long GetUID() => ZDOMan.GetSessionID();
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    /// <summary>
    /// Always 1 in this stub, while the game counts the players currently connected.
    /// </summary>
    public int GetNrOfPlayers() => 1;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            transform.localScale = m_zdo.GetVec3(ZDOVars.s_scale, transform.localScale);
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }
    private void OnDestroy()
    {
        if (m_zdo == null) return;
        if (!m_zdo.m_destroyed) { m_zdo.SetPosition(transform.position); m_zdo.SetRotation(transform.rotation); }
        if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
        m_zdo = null;
    }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void SetLocalScale(Vector3 scale) { transform.localScale = scale; if (IsValid()) m_zdo.Set(ZDOVars.s_scale, scale); }
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    // Routed to the ZDO owner; with one local peer it runs at once when this peer owns the object and is dropped otherwise.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid() && m_zdo.IsOwner()) HandleRPC(ZDOMan.GetSessionID(), method, parameters);
    }
    /// <summary>
    /// Only Everybody or this peer's own ID reaches a handler, whatever the ownership; any other
    /// target is dropped, whereas the game sends the call to that peer.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid() && (targetID == Everybody || targetID == ZDOMan.GetSessionID())) HandleRPC(ZDOMan.GetSessionID(), method, parameters);
    }
    private void HandleRPC(long sender, string method, object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        var args = new object[(parameters?.Length ?? 0) + 1];
        args[0] = sender;
        parameters?.CopyTo(args, 1);
        f.DynamicInvoke(args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out ZNetView v) && v == view) m_instances.Remove(zdo); }
    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v ? v.gameObject : null;

    // Destroys the object and its ZDO (the game's networked destroy).
    public void Destroy(GameObject go)
    {
        var view = go ? go.GetComponent<ZNetView>() : null;
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        if (go) UnityEngine.Object.Destroy(go);
    }

    // Stand-in: load an object again from an existing ZDO, as when a peer enters the area.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab || zdo.m_destroyed) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
    }

    // Stand-in: unload an object while keeping its ZDO, as when every peer leaves the area.
    public ZDO Unload(GameObject go)
    {
        var view = go ? go.GetComponent<ZNetView>() : null;
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            zdo.SetPosition(go.transform.position);
            zdo.SetRotation(go.transform.rotation);
            m_instances.Remove(zdo);
            view.ResetZDO();
        }
        if (go) UnityEngine.Object.Destroy(go);
        return zdo;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOfAny(new[] { '(', ' ' });
        return i >= 0 ? name.Substring(0, i) : name;
    }
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_resourceRate = 1f;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public int ScaleDrops(GameObject drop, int amount) => Mathf.RoundToInt(amount * m_resourceRate);
    public int ScaleDrops(GameObject drop, int amountMin, int amountMax) => ScaleDrops(drop, UnityEngine.Random.Range(amountMin, amountMax + 1));
}

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}

public static class CheatUtils
{
    public static bool IsCheated(ZDO zdo) => zdo != null && zdo.GetBool(ZDOVars.s_cheated);
    public static void SetCheated(ZDO zdo) => zdo?.Set(ZDOVars.s_cheated, true);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

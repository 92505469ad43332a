// Stand-in for the game's network objects (ZNet, ZNetScene, ZNetView, ZDO, ZDOID, ZDOVars):
// one local peer that owns everything, object values kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object o) => o is ZDOID z && z == this;
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public override string ToString() => $"{UserID}:{ID}";
}

public class ZDO
{
    static uint next;
    public ZDOID m_uid = new(1, ++next);
    readonly Dictionary<int, object> values = new();

    // A stable string hash (FNV-1a), so a value set by name reads back by its hash.
    static readonly Dictionary<int, string> names = new();
    public static int Hash(string name)
    {
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            names[h] = name;
            return h;
        }
    }

    T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => Get(Hash(name), defaultValue);
    public long GetLong(string name, long defaultValue) => Get(Hash(name), defaultValue);
    public long GetLong(int hash, long defaultValue) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue) => Get(Hash(name), defaultValue);
    public float GetFloat(int hash, float defaultValue) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(Hash(name), defaultValue);
    public string GetString(string name, string defaultValue) => Get(Hash(name), defaultValue);
    public void Set(string name, int value) => values[Hash(name)] = value;
    public void Set(string name, bool value) => values[Hash(name)] = value;
    public void Set(string name, long value) => values[Hash(name)] = value;
    public void Set(string name, float value) => values[Hash(name)] = value;
    public void Set(string name, string value) => values[Hash(name)] = value;
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, long value) => values[hash] = value;
    // Every value, for the host's inspection lines.
    public string Dump() => string.Join(", ", values.Select(kv => $"{(names.TryGetValue(kv.Key, out string n) ? n : kv.Key.ToString())}={(kv.Value is float f ? f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : kv.Value)}"));
}

public static class ZDOVars
{
    public static readonly int s_spawnTime = ZDO.Hash("spawntime");
    public static readonly int s_fuel = ZDO.Hash("fuel");
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Time here is the scene clock added to a fixed start. The game returns the world time kept in
    /// step with the server.
    /// </summary>
    public DateTime GetTime() => new DateTime(2026, 1, 1).AddSeconds(Time.time);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public readonly List<GameObject> m_prefabs = new();
    readonly Dictionary<ZDOID, ZNetView> instances = new();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    public GameObject FindInstance(ZDOID id) => instances.TryGetValue(id, out ZNetView v) && v ? v.gameObject : null;
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
    internal void Add(ZNetView view) => instances[view.GetZDO().m_uid] = view;
    internal void Remove(ZNetView view) { if (view.GetZDO() is { } zdo) instances.Remove(zdo.m_uid); }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    ZDO m_zdo;
    void Awake()
    {
        m_zdo = m_forceDisableInit ? null : new ZDO();
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.Add(this);
    }
    void OnDestroy() { if (ZNetScene.instance) ZNetScene.instance.Remove(this); }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// Ownership is always granted, and claiming does nothing. In the game only the peer that owns
    /// the object's ZDO gets true.
    /// </summary>
    public bool IsOwner() => true;
    public void ClaimOwnership() { }
}

// Stand-in for Valheim's network objects on one machine: ZDOs with an owner and typed values,
// ZNetView with RPCs delivered to every handler registered for the view, the prefab registry
// (ZNetScene) and the animation sync. No packets: peers are ids, a message from another peer
// arrives through ZNetView.HandleRoutedRPC and an object it made through ZNetScene.CreateObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZDOMan
{
    /// <summary>This machine's peer id.</summary>
    public static long GetSessionID() => s_sessionID;
    public static long s_sessionID = 1;
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    private static uint s_nextID;
    private long m_owner;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public ObjectType Type { get; set; }
    public bool Persistent { get; set; }
    public ZDO(long owner) { m_owner = owner; }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, Vector3 value) => m_values[name] = value;
    public void Set(string name, Quaternion value) => m_values[name] = value;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out var v) && v is float f ? f : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    /// <summary>The ZDO of an object another peer made, while ZNetScene builds it here.</summary>
    internal static ZDO s_arriving;

    /// <summary>A networked instance wakes with a new ZDO owned by this peer (or the ZDO it arrived with), unless init is disabled (prefab work).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = s_arriving ?? new ZDO(ZDOMan.GetSessionID()) { Type = m_type, Persistent = m_persistent };
        s_arriving = null;
    }
    private void OnDestroy() { m_zdo = null; m_functions.Clear(); }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name] = f;
    public void Unregister(string name) => m_functions.Remove(name);

    /// <summary>Sends an RPC from this peer; with one machine and no packets it reaches the handlers at once.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        if (Player.m_localPlayer != null && Player.m_localPlayer.gameObject == gameObject)
            System.Console.WriteLine("[rpc] " + method + " " + string.Join(" ", parameters.Select(Format)));
        HandleRoutedRPC(ZDOMan.GetSessionID(), method, parameters);
    }
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    /// <summary>An RPC arriving from a peer: the handler registered under its name runs with the sender's id; false when the view has none.</summary>
    public bool HandleRoutedRPC(long sender, string method, params object[] parameters)
    {
        if (m_zdo == null || !m_functions.TryGetValue(method, out var f)) return false;
        f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
        return true;
    }

    private static string Format(object value) => value switch
    {
        string s => s,
        float f => f.ToString("0.##", CultureInfo.InvariantCulture),
        Vector3 v => $"({v.x.ToString("0.##", CultureInfo.InvariantCulture)},{v.y.ToString("0.##", CultureInfo.InvariantCulture)},{v.z.ToString("0.##", CultureInfo.InvariantCulture)})",
        Quaternion q => "facing " + Mathf.RoundToInt(q.eulerAngles.y),
        null => "null",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };
}

/// <summary>The registry of the game's networked prefabs, filled by the game's start.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs.Concat(m_nonNetViewPrefabs)) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) && prefab != null ? prefab : null;
    public List<string> GetPrefabNames() => m_namedPrefabs.Values.Where(p => p != null).Select(p => p.name).ToList();
    /// <summary>An object another peer made reaches this machine: it is built from its prefab around the ZDO it already has.</summary>
    public GameObject CreateObject(GameObject prefab, ZDO zdo, Vector3 position, Quaternion rotation)
    {
        ZNetView.s_arriving = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, position, rotation); }
        finally { ZNetView.s_arriving = null; }
    }
    /// <summary>Destroys a networked object (the owner removes it for every peer).</summary>
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

/// <summary>Keeps a character's animator parameters in step across peers; here it sets them on the visual's Animator.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;
    private Animator Animator => m_animator != null ? m_animator : m_animator = GetComponentInChildren<Animator>();
    public void SetTrigger(string name) => Animator?.SetTrigger(name);
    public void SetFloat(string name, float value) => Animator?.SetFloat(name, value);
    public void SetBool(string name, bool value) => Animator?.SetBool(name, value);
    public void SetInt(string name, int value) => Animator?.SetInteger(name, value);
}

public class ZSyncTransform : MonoBehaviour
{
}

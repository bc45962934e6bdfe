// Stand-in for Valheim's world: Heightmap terrain (heights, biomes, cultivated ground, a terrain-layer collider),
// ZoneSystem (water level, ground height, vegetation, locations, SpawnLocation), LocationProxy and Location.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = 895
    }
    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    internal static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    // Stand-in terrain: a square of side m_size centred on the transform; heights and biomes from world x, z.
    public float m_size = 64f;
    public Func<float, float, float> m_heightFunction;
    public Func<float, float, Biome> m_biomeFunction;
    public bool m_allCultivated;
    private readonly List<Vector3> m_cultivated = new List<Vector3>();
    private object m_rangeFor = "";
    private Vector3 m_rangeCentre;
    private float m_low, m_high;

    private void Awake() { if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this); }
    private void OnDestroy() => s_heightmaps.Remove(this);

    public bool IsPointInside(Vector3 p)
    {
        Vector3 c = transform.position;
        float h = m_size * 0.5f;
        return p.x >= c.x - h && p.x <= c.x + h && p.z >= c.z - h && p.z <= c.z + h;
    }
    public float GetHeight(Vector3 worldPos) => m_heightFunction != null ? m_heightFunction(worldPos.x, worldPos.z) : transform.position.y;
    public Vector3 GetNormal(Vector3 worldPos)
    {
        const float e = 0.05f;
        float dx = (GetHeight(worldPos + new Vector3(e, 0, 0)) - GetHeight(worldPos - new Vector3(e, 0, 0))) / (2 * e);
        float dz = (GetHeight(worldPos + new Vector3(0, 0, e)) - GetHeight(worldPos - new Vector3(0, 0, e))) / (2 * e);
        return new Vector3(-dx, 1f, -dz).normalized;
    }
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (waterAlwaysOcean && ZoneSystem.instance && GetHeight(point) < ZoneSystem.instance.m_waterLevel) return Biome.Ocean;
        return m_biomeFunction != null ? m_biomeFunction(point.x, point.z) : Biome.Meadows;
    }
    public bool IsCultivated(Vector3 worldPos) =>
        m_allCultivated || m_cultivated.Any(c => new Vector2(worldPos.x - c.x, worldPos.z - c.z).sqrMagnitude <= c.y * c.y);
    // Stand-in for the Cultivator's ground paint: a cultivated disc (x, z, radius), or the whole map.
    public void Cultivate(Vector3 pos, float radius) => m_cultivated.Add(new Vector3(pos.x, radius, pos.z));
    public void CultivateAll() => m_allCultivated = true;

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h && h.IsPointInside(point));
    public static Biome FindBiome(Vector3 point) { Heightmap h = FindHeightmap(point); return h ? h.GetBiome(point) : Biome.None; }
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap h = FindHeightmap(worldPos);
        height = h ? h.GetHeight(worldPos) : 0f;
        return h;
    }

    // Lowest and highest terrain point, sampled every 0.5 m (cached per height function and position).
    public Vector2 GetHeightRange()
    {
        Vector3 c = transform.position;
        if (m_rangeFor == (object)m_heightFunction && m_rangeCentre == c) return new Vector2(m_low, m_high);
        m_rangeFor = m_heightFunction; m_rangeCentre = c; m_low = float.MaxValue; m_high = float.MinValue;
        float half = m_size * 0.5f;
        for (float x = -half; x <= half; x += 0.5f)
            for (float z = -half; z <= half; z += 0.5f) { float y = GetHeight(c + new Vector3(x, 0, z)); m_low = Mathf.Min(m_low, y); m_high = Mathf.Max(m_high, y); }
        return new Vector2(m_low, m_high);
    }

    // Ray against the height field: marches inside the square and height range, then bisects the crossing.
    internal bool RaycastHeightfield(Ray ray, float maxDistance, out Vector3 point, out float distance)
    {
        point = default; distance = 0f;
        Vector3 o = ray.origin, d = ray.direction.normalized, c = transform.position;
        float half = m_size * 0.5f, t0 = 0f, t1 = float.IsInfinity(maxDistance) ? 1e5f : maxDistance;
        if (!Clip(o.x, d.x, c.x - half, c.x + half, ref t0, ref t1) || !Clip(o.z, d.z, c.z - half, c.z + half, ref t0, ref t1)) return false;
        Vector2 range = GetHeightRange();
        if (!Clip(o.y, d.y, range.x - 2f, range.y + 2f, ref t0, ref t1)) return false;
        float Above(float t) { Vector3 p = o + d * t; return p.y - GetHeight(p); }
        if (Above(t0) < 0f) return false;
        const float step = 0.05f;
        for (float a = t0; a < t1; a += step)
        {
            float b = Mathf.Min(a + step, t1);
            if (Above(b) >= 0f) continue;
            for (int i = 0; i < 24; i++) { float m = (a + b) * 0.5f; if (Above(m) >= 0f) a = m; else b = m; }
            distance = b;
            point = o + d * b;
            point.y = GetHeight(point);
            return true;
        }
        return false;
    }
    private static bool Clip(float o, float d, float min, float max, ref float t0, ref float t1)
    {
        if (Mathf.Abs(d) < 1e-8f) return o >= min && o <= max;
        float a = (min - o) / d, b = (max - o) / d;
        if (a > b) (a, b) = (b, a);
        t0 = Mathf.Max(t0, a); t1 = Mathf.Min(t1, b);
        return t0 <= t1;
    }
}

// Stand-in for the terrain collider: the height field of the Heightmap on the same object.
public class HeightmapCollider : Collider
{
    /// <summary>
    /// The ray is tested against the Heightmap on this object, using an axis-aligned square of side
    /// m_size and heights taken as world heights. Rotating or scaling the object therefore does not
    /// change what is hit, unlike a Unity collider, whose shape follows its transform.
    /// </summary>
    public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        var map = GetComponent<Heightmap>();
        if (!map || !map.RaycastHeightfield(ray, maxDistance, out Vector3 p, out float dist)) return false;
        hitInfo.point = p;
        hitInfo.normal = map.GetNormal(p);
        hitInfo.distance = dist;
        hitInfo.collider = this;
        return true;
    }
    /// <summary>
    /// The box has side m_size and spans the sampled height range, ignoring rotation and scale,
    /// whereas Unity's Collider.bounds encloses the collider as its transform places it.
    /// </summary>
    public override Bounds bounds
    {
        get
        {
            var map = GetComponent<Heightmap>();
            if (!map) return new Bounds(transform.position, Vector3.zero);
            Vector2 r = map.GetHeightRange();
            Vector3 c = map.transform.position;
            return new Bounds(new Vector3(c.x, (r.x + r.y) * 0.5f, c.z), new Vector3(map.m_size, r.y - r.x, map.m_size));
        }
    }
    /// <summary>
    /// A point above the ground is moved straight down to the terrain height, and a point at or
    /// below it comes back unchanged. Unity's Collider.ClosestPoint gives the nearest point on the
    /// collider instead, which on a slope lies off that vertical line.
    /// </summary>
    public override Vector3 ClosestPoint(Vector3 position)
    {
        var map = GetComponent<Heightmap>();
        if (!map) return position;
        float h = map.GetHeight(position);
        return position.y <= h ? position : new Vector3(position.x, h, position.z);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public bool m_forcePlacement;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public bool m_blockCheck = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_maxTilt = 90f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public Heightmap.Biome m_biome;
        public GameObject m_prefab;
        [NonSerialized] public int m_hash;
        [NonSerialized] public List<ZNetView> m_netViews = new List<ZNetView>();
    }

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public GameObject m_locationProxyPrefab;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // Fills the location list from the game's location prefabs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLocations()
    {
        m_locations.Clear();
        foreach (ZoneLocation loc in Valheim.CreateLocationList())
        {
            loc.m_hash = loc.m_prefabName.GetStableHashCode();
            loc.m_netViews = loc.m_prefab ? loc.m_prefab.GetComponentsInChildren<ZNetView>(true).ToList() : new List<ZNetView>();
            m_locations.Add(loc);
        }
    }

    public ZoneLocation GetLocation(int hash) => m_locations.FirstOrDefault(l => l.m_hash == hash);
    public ZoneLocation GetLocation(string name) => m_locations.FirstOrDefault(l => l.m_prefabName == name);

    public float GetGroundHeight(Vector3 p) => Heightmap.GetHeight(p, out float h) ? h : p.y;

    // World generation places a location: its networked objects become objects of their own (Full/Ghost), then a
    // LocationProxy records the location and seed on its ZDO and spawns the rest of the location as its instance
    // (not for Ghost: a ghost proxy is only recorded; the caller removes the ghost objects, a later load spawns it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, bool cheated)
    {
        UnityEngine.Random.State saved = UnityEngine.Random.state;
        UnityEngine.Random.InitState(seed);
        if ((mode == SpawnMode.Full || mode == SpawnMode.Ghost) && location.m_prefab)
        {
            Transform root = location.m_prefab.transform;
            foreach (ZNetView view in location.m_netViews)
            {
                Transform t = view.transform;
                GameObject go = Instantiate(view.gameObject, pos + rot * root.InverseTransformPoint(t.position), rot * (Quaternion.Inverse(root.rotation) * t.rotation));
                var nview = go.GetComponent<ZNetView>();
                if (cheated && nview && nview.IsValid()) CheatUtils.SetCheated(nview.GetZDO());
            }
        }
        UnityEngine.Random.state = saved;
        GameObject proxyObject = Instantiate(m_locationProxyPrefab, pos, rot);
        var proxy = proxyObject.GetComponent<LocationProxy>();
        proxy.SetLocation(location.m_prefabName, seed, false);
        if (mode != SpawnMode.Ghost) proxy.SpawnLocation();
        return proxyObject;
    }

    // The non-networked part of a location, as the proxy's instance.
    public GameObject SpawnProxyLocation(int hash, int seed, Vector3 pos, Quaternion rot)
    {
        ZoneLocation location = GetLocation(hash);
        if (location == null || !location.m_prefab) return null;
        var active = location.m_netViews.Where(v => v).ToDictionary(v => v, v => v.gameObject.activeSelf);
        foreach (var v in active.Keys) v.gameObject.SetActive(false);
        GameObject go;
        try { go = Instantiate(location.m_prefab, pos, rot); }
        finally { foreach (var kv in active) kv.Key.gameObject.SetActive(kv.Value); }
        foreach (ZNetView v in go.GetComponentsInChildren<ZNetView>(true)) DestroyImmediate(v.gameObject);
        return go;
    }
}

public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 10f;
}

public class LocationProxy : MonoBehaviour
{
    private GameObject m_instance;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) SpawnLocation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocation(string location, int seed, bool spawnNow)
    {
        m_nview.GetZDO().Set(ZDOVars.s_location, location.GetStableHashCode());
        m_nview.GetZDO().Set(ZDOVars.s_seed, seed);
        if (spawnNow) SpawnLocation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnLocation()
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        if (m_instance) return true;
        if (!ZoneSystem.instance) return false;
        m_instance = ZoneSystem.instance.SpawnProxyLocation(m_nview.GetZDO().GetInt(ZDOVars.s_location), m_nview.GetZDO().GetInt(ZDOVars.s_seed), transform.position, transform.rotation);
        if (!m_instance) return false;
        m_instance.transform.SetParent(transform, true);
        return true;
    }
}

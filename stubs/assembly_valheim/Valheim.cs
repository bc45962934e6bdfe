// Stand-in only: boots the game stand-in (game data, scene, terrain) and resets it between runs.
// The vanilla prefabs and locations it builds are in Vanilla.cs.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class Valheim
{
    private static GameObject s_container;
    private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<StatusEffect> s_effects = new List<StatusEffect>();

    // Valid after LoadGameData: every vanilla prefab by name (kept under an inactive container, so no Awake runs).
    public static IReadOnlyDictionary<string, GameObject> VanillaPrefabs => s_prefabs;

    // Builds the vanilla prefabs, then creates the ObjectDB object (ObjectDB.Awake, which Jotunn hooks).
    public static void LoadGameData()
    {
        s_container = new GameObject("_VanillaPrefabs");
        s_container.SetActive(false);
        BuildVanilla();
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        var db = main.AddComponent<ObjectDB>();
        db.m_items = new List<GameObject>(s_items);
        db.m_StatusEffects = new List<StatusEffect>(s_effects);
        main.SetActive(true);
    }

    // Creates the scene: ZNet (local server peer), ZNetScene (registers the vanilla prefabs), ZoneSystem, Game, InventoryGui,
    // then sets up the locations.
    public static void LoadScene()
    {
        var root = new GameObject("_NetSceneRoot");
        root.AddComponent<ZNet>();
        var sceneObject = new GameObject("_ZNetScene");
        sceneObject.SetActive(false);
        var scene = sceneObject.AddComponent<ZNetScene>();
        foreach (GameObject p in s_prefabs.Values)
            (p.GetComponent<ZNetView>() ? scene.m_prefabs : scene.m_nonNetViewPrefabs).Add(p);
        sceneObject.SetActive(true);
        var zoneObject = new GameObject("_ZoneSystem");
        zoneObject.SetActive(false);
        var zones = zoneObject.AddComponent<ZoneSystem>();
        zones.m_locationProxyPrefab = s_prefabs["LocationProxy"];
        zones.m_vegetation = CreateVegetation();
        zoneObject.SetActive(true);
        new GameObject("_Game").AddComponent<Game>();
        new GameObject("_InventoryGui").AddComponent<InventoryGui>();
        zones.SetupLocations();
    }

    // Ends the world: destroys every scene object and clears every static so the next run starts fresh.
    public static void Shutdown()
    {
        Loop.Reset();
        s_container = null;
        s_prefabs.Clear();
        s_items.Clear();
        s_effects.Clear();
        s_materials.Clear();
        s_mesh = null;
        ZNet.instance = null;
        ZDOMan.instance = null;
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        ZoneSystem.instance = null;
        Game.instance = null;
        InventoryGui.instance = null;
        ZNetView.m_useInitZDO = false;
        ZNetView.m_initZDO = null;
        ZNetView.m_forceDisableInit = false;
        Game.m_worldLevel = 0;
        Game.m_resourceRate = 1f;
        PlayerProfile.s_bypassCheatChecks = false;
        Heightmap.s_heightmaps.Clear();
        CraftingStation.ClearStations();
        ShutdownCharacters();
    }

    static partial void ShutdownCharacters();

    // Stand-in terrain: a square heightmap of side `size` centred on `centre`, on the terrain layer with its collider.
    // height(x, z) gives the world height (default: flat at centre.y), biome(x, z) the biome (default: Meadows).
    public static Heightmap CreateTerrain(Vector3 centre, float size = 64f, Func<float, float, float> height = null, Func<float, float, Heightmap.Biome> biome = null)
    {
        var go = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = centre;
        var map = go.AddComponent<Heightmap>();
        map.m_size = size;
        map.m_heightFunction = height ?? ((x, z) => centre.y);
        map.m_biomeFunction = biome ?? ((x, z) => Heightmap.Biome.Meadows);
        go.AddComponent<HeightmapCollider>();
        return map;
    }
}

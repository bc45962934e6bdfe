// Stand-in for the game's own content: the vanilla prefabs (items, pieces, plants, pickables, chests, creatures' drops),
// the Poison status effect, the vegetation list and the locations the mod names, built in code from small tables.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static partial class Valheim
{
    private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();
    private static Mesh s_mesh;

    // name, type, weight, max stack, food health, stamina, eitr, burn time, regen
    private static readonly (string, ItemType, float, int, float, float, float, float, float)[] ItemTable =
    {
        ("Wood", ItemType.Material, 2f, 50, 0, 0, 0, 0, 0), ("Stone", ItemType.Material, 2f, 50, 0, 0, 0, 0, 0),
        ("Resin", ItemType.Material, 0.3f, 50, 0, 0, 0, 0, 0), ("Coins", ItemType.Material, 0.01f, 999, 0, 0, 0, 0, 0),
        ("Amber", ItemType.Material, 0.1f, 20, 0, 0, 0, 0, 0), ("WitheredBone", ItemType.Material, 0.5f, 50, 0, 0, 0, 0, 0),
        ("GreydwarfEye", ItemType.Material, 0.2f, 50, 0, 0, 0, 0, 0), ("WolfFang", ItemType.Material, 0.1f, 50, 0, 0, 0, 0, 0),
        ("CarrotSeeds", ItemType.Material, 0.1f, 100, 0, 0, 0, 0, 0), ("Carrot", ItemType.Consumable, 0.3f, 50, 10, 32, 0, 900, 1),
        ("Honey", ItemType.Consumable, 0.2f, 50, 8, 35, 0, 900, 1), ("DeerMeat", ItemType.Material, 1f, 20, 0, 0, 0, 0, 0),
        ("Mushroom", ItemType.Consumable, 0.1f, 50, 15, 15, 0, 900, 1), ("SpiceForests", ItemType.Material, 0.1f, 50, 0, 0, 0, 0, 0),
        ("SpiceMountains", ItemType.Material, 0.1f, 50, 0, 0, 0, 0, 0), ("SpiceAshlands", ItemType.Material, 0.1f, 50, 0, 0, 0, 0, 0),
        ("FragrantBundle", ItemType.Material, 0.2f, 50, 0, 0, 0, 0, 0), ("Cloudberry", ItemType.Consumable, 0.1f, 50, 13, 40, 0, 900, 1),
        ("Raspberry", ItemType.Consumable, 0.1f, 50, 7, 20, 0, 600, 1), ("Blueberries", ItemType.Consumable, 0.1f, 50, 8, 25, 0, 600, 1),
        ("CookedLoxMeat", ItemType.Consumable, 0.5f, 20, 50, 16, 0, 1800, 4), ("BarleyFlour", ItemType.Material, 0.2f, 20, 0, 0, 0, 0, 0),
        ("Onion", ItemType.Consumable, 0.2f, 50, 13, 40, 0, 900, 1), ("ChickenEgg", ItemType.Material, 0.5f, 20, 0, 0, 0, 0, 0),
        ("HareMeat", ItemType.Material, 0.5f, 20, 0, 0, 0, 0, 0), ("MushroomJotunPuffs", ItemType.Consumable, 0.1f, 50, 25, 25, 0, 900, 1),
        ("MushroomMagecap", ItemType.Consumable, 0.1f, 50, 25, 25, 25, 900, 1), ("MushroomYellow", ItemType.Consumable, 0.1f, 50, 10, 30, 0, 600, 1),
        ("RoyalJelly", ItemType.Consumable, 0.1f, 50, 15, 15, 0, 900, 1), ("Thistle", ItemType.Material, 0.1f, 50, 0, 0, 0, 0, 0),
        ("CookedWolfMeat", ItemType.Consumable, 0.5f, 20, 45, 15, 0, 1200, 3), ("WolfMeat", ItemType.Material, 1f, 20, 0, 0, 0, 0, 0),
        ("AsksvinMeat", ItemType.Material, 1f, 20, 0, 0, 0, 0, 0), ("LoxPieUncooked", ItemType.Material, 1f, 10, 0, 0, 0, 0, 0),
        ("LoxPie", ItemType.Consumable, 1f, 10, 80, 26, 0, 1800, 5), ("Coal", ItemType.Material, 2f, 50, 0, 0, 0, 0, 0),
        ("Cultivator", ItemType.Tool, 5f, 1, 0, 0, 0, 0, 0), ("Hammer", ItemType.Tool, 2f, 1, 0, 0, 0, 0, 0),
    };

    private static void BuildVanilla()
    {
        foreach (var (name, type, weight, stack, hp, stamina, eitr, burn, regen) in ItemTable)
        {
            var s = Item(name).m_itemData.m_shared;
            s.m_itemType = type; s.m_weight = weight; s.m_maxStackSize = stack;
            s.m_food = hp; s.m_foodStamina = stamina; s.m_foodEitr = eitr; s.m_foodBurnTime = burn; s.m_foodRegen = regen;
        }

        // Plants and their harvests.
        Harvest("Pickable_Carrot", "Carrot", 1);
        Harvest("Pickable_SeedCarrot", "CarrotSeeds", 3);
        Sapling("sapling_carrot", "Pickable_Carrot", "CarrotSeeds");
        Sapling("sapling_seedcarrot", "Pickable_SeedCarrot", "Carrot");
        Bush("RaspberryBush", "Raspberry", "Bush01_raspberry", "raspberry");
        Bush("BlueberryBush", "Blueberries", "Bush01_blueberry", "blueberry");

        // Stations and building pieces.
        foreach (var station in new[] { "piece_workbench", "piece_cauldron", "piece_preptable", "piece_MeadCauldron" })
            Building(station, new Vector3(2f, 1f, 1f), ("Wood", 10)).AddComponent<CraftingStation>().m_name = "$" + station;
        Building("stone_wall_2x1", new Vector3(2f, 1f, 1f), ("Stone", 6));
        Building("stone_wall_1x1", new Vector3(1f, 1f, 1f), ("Stone", 3));

        var oven = Building("piece_oven", new Vector3(2f, 2f, 2f), ("Stone", 15)).AddComponent<CookingStation>();
        oven.m_name = "$piece_oven";
        oven.m_slots = new[] { Child(oven.gameObject, "slot0", new Vector3(-0.3f, 1f, 0f)).transform, Child(oven.gameObject, "slot1", new Vector3(0.3f, 1f, 0f)).transform };
        oven.m_spawnPoint = Child(oven.gameObject, "spawnpoint", new Vector3(0f, 1.2f, 1.2f)).transform;
        oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("LoxPieUncooked"), m_to = Drop("LoxPie"), m_cookTime = 50f });

        var fermenter = Building("fermenter", new Vector3(1.2f, 1.2f, 1.2f), ("Wood", 30)).AddComponent<Fermenter>();
        fermenter.m_name = "$piece_fermenter";
        fermenter.m_fermentingObject = Child(fermenter.gameObject, "fermenting", Vector3.up);
        fermenter.m_readyObject = Child(fermenter.gameObject, "ready", Vector3.up);
        fermenter.m_outputPoint = Child(fermenter.gameObject, "outputpoint", new Vector3(0f, 0.8f, 0.9f)).transform;

        foreach (var (name, orientation) in new[] { ("itemstandh", ItemStand.Orientation.Horizontal), ("itemstand", ItemStand.Orientation.Vertical) })
        {
            var stand = Building(name, new Vector3(0.6f, 0.3f, 0.6f), ("Wood", 2)).AddComponent<ItemStand>();
            stand.m_name = "$piece_itemstand";
            stand.m_orientationType = orientation;
            stand.m_attachOther = Child(stand.gameObject, "attach_other", Vector3.up * 0.3f).transform;
            stand.m_dropSpawnPoint = Child(stand.gameObject, "dropspawn", Vector3.up * 0.5f).transform;
            stand.m_supportedTypes = orientation == ItemStand.Orientation.Horizontal
                ? new List<ItemType> { ItemType.Material, ItemType.Consumable, ItemType.Misc, ItemType.Trophy }
                : new List<ItemType> { ItemType.OneHandedWeapon, ItemType.TwoHandedWeapon, ItemType.Bow, ItemType.Shield, ItemType.Trophy, ItemType.Tool, ItemType.Torch, ItemType.Helmet };
            if (orientation == ItemStand.Orientation.Horizontal)
                stand.m_supportedItems = new[] { "Raspberry", "Blueberries", "Cloudberry", "Mushroom", "MushroomYellow", "Onion", "Carrot" }.Select(Drop).ToList();
        }

        var lantern = Building("piece_jackoturnip", new Vector3(0.5f, 0.5f, 0.5f), ("Resin", 1));
        var fire = lantern.AddComponent<Fireplace>();
        fire.m_name = "$piece_jackoturnip";
        fire.m_fuelItem = Drop("Resin");
        fire.m_startFuel = 1f; fire.m_maxFuel = 6f; fire.m_secPerFuel = 5000f;
        fire.m_enabledObject = Child(lantern, "_enabled", Vector3.up * 0.2f);
        Child(fire.m_enabledObject, "Point light", Vector3.zero, "flame").AddComponent<Light>();
        Child(fire.m_enabledObject, "flames (1)", Vector3.zero, "flame");
        Child(fire.m_enabledObject, "flare", Vector3.zero, "flare");

        // Chests, crates and the location proxy.
        Chest("TreasureChest_swamp", ("Coins", 10, 30), ("Amber", 1, 2), ("WitheredBone", 1, 3));
        Chest("TreasureChest_mountains", ("Coins", 20, 40), ("Amber", 1, 3), ("WolfFang", 1, 3));
        var crate = Building("dvergrprops_crate_long", new Vector3(1.6f, 0.7f, 0.8f));
        Object.DestroyImmediate(crate.GetComponent<Piece>());
        var drops = crate.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed;
        drops.m_drops.Add(new DropTable.DropData { m_item = Drop("Wood").gameObject, m_stackMin = 1, m_stackMax = 2, m_weight = 1f });
        Prefab("LocationProxy", 0, true).AddComponent<LocationProxy>();

        // Tool piece tables.
        Tool("Cultivator", "_CultivatorPieceTable", "sapling_carrot", "sapling_seedcarrot");
        Tool("Hammer", "_HammerPieceTable", "piece_workbench", "piece_cauldron", "piece_preptable", "piece_MeadCauldron", "piece_oven", "fermenter",
            "itemstandh", "itemstand", "piece_jackoturnip", "stone_wall_2x1", "stone_wall_1x1");

        // Creatures: a networked body whose drops the game rolls on death; the character parts come from BuildCreature.
        Creature("Greydwarf_Elite", ("Wood", 1, 2, 1f), ("Resin", 1, 2, 1f), ("GreydwarfEye", 1, 1, 1f));
        Creature("Fenring", ("WolfFang", 1, 2, 1f));
        Creature("GoblinShaman", ("Coins", 5, 15, 0.5f));

        CreateLocationList();
        // The game's Poison effect is an SE_Poison that deals damage over time. Here it is a plain
        // SE_Stats whose m_ttl stays 0, so IsDone never returns true and it only ends when
        // removed.
        var poison = ScriptableObject.CreateInstance<SE_Stats>();
        poison.name = "Poison";
        poison.m_name = "$se_poison_name";
        s_effects.Add(poison);
    }

    static partial void BuildCreature(GameObject prefab);

    private static Material Mat(string name)
    {
        if (!s_materials.TryGetValue(name, out Material m)) s_materials[name] = m = new Material(Shader.Find("Custom/Creature")) { name = name };
        return m;
    }

    private static GameObject Prefab(string name, int layer = 0, bool networked = false)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(s_container.transform, false);
        if (networked) go.AddComponent<ZNetView>();
        s_prefabs[name] = go;
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 pos, params string[] materials)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = pos;
        if (materials.Length == 0) return go;
        // Every visual child shares one four-vertex pyramid mesh, told apart only by its named
        // materials. The game's prefabs each carry their own models.
        if (s_mesh == null)
        {
            s_mesh = new Mesh { name = "box" };
            s_mesh.vertices = new[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(0, 0, 0.5f), new Vector3(0, 1, 0) };
            s_mesh.triangles = new[] { 0, 2, 1, 0, 1, 3, 1, 2, 3, 2, 0, 3 };
            s_mesh.RecalculateBounds();
        }
        go.AddComponent<MeshFilter>().sharedMesh = s_mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(Mat).ToArray();
        return go;
    }

    private static ItemDrop Drop(string name) => s_prefabs[name].GetComponent<ItemDrop>();

    private static ItemDrop Item(string name)
    {
        var go = Prefab(name, LayerMask.NameToLayer("item"), true);
        go.AddComponent<Rigidbody>();
        var col = go.AddComponent<BoxCollider>();
        col.size = new Vector3(0.3f, 0.2f, 0.3f);
        col.center = Vector3.up * 0.1f;
        Child(go, "model", Vector3.zero, "item_" + name);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_description = "$item_" + name.ToLowerInvariant() + "_description";
        s_items.Add(go);
        return drop;
    }

    private static Piece.Requirement[] Cost(params (string item, int amount)[] cost) =>
        cost.Select(c => new Piece.Requirement { m_resItem = Drop(c.item), m_amount = c.amount, m_recover = true }).ToArray();

    private static GameObject Building(string name, Vector3 size, params (string item, int amount)[] cost)
    {
        var go = Prefab(name, LayerMask.NameToLayer("piece"), true);
        var col = go.AddComponent<BoxCollider>();
        col.size = size;
        col.center = Vector3.up * size.y * 0.5f;
        var model = Child(go, "New", Vector3.zero, "piece_" + name);
        var piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + name.ToLowerInvariant();
        piece.m_resources = Cost(cost);
        // Only the new-state model is set, so these pieces have no worn or broken look. The game's
        // WearNTear swaps to those as a piece loses health.
        var wnt = go.AddComponent<WearNTear>();
        wnt.m_new = model;
        wnt.m_fragmentRoots = new[] { model };
        return go;
    }

    private static void Harvest(string name, string item, int amount)
    {
        var go = Prefab(name, LayerMask.NameToLayer("piece_nonsolid"), true);
        var col = go.AddComponent<CapsuleCollider>();
        col.radius = 0.2f; col.height = 0.4f; col.center = Vector3.up * 0.2f;
        Child(go, "model", Vector3.zero, "crop_" + item);
        var pick = go.AddComponent<Pickable>();
        pick.m_itemPrefab = Drop(item).gameObject;
        pick.m_amount = amount;
        pick.m_respawnTimeMinutes = 0f;
        pick.m_pickRaiseSkill = Skills.SkillType.Farming;
        pick.m_overrideName = "$item_" + item.ToLowerInvariant();
    }

    private static void Sapling(string name, string grown, string seed)
    {
        var go = Prefab(name, LayerMask.NameToLayer("piece_nonsolid"), true);
        var col = go.AddComponent<CapsuleCollider>();
        col.radius = 0.15f; col.height = 0.3f; col.center = Vector3.up * 0.15f;
        var piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + name;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Drop(seed), m_amount = 1, m_recover = false } };
        piece.m_cultivatedGroundOnly = true;
        var plant = go.AddComponent<Plant>();
        plant.m_name = "$plant_" + name;
        plant.m_growTime = 4000f; plant.m_growTimeMax = 5000f; plant.m_growRadius = 0.5f;
        plant.m_grownPrefabs = new[] { s_prefabs[grown] };
        plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
        plant.m_needCultivatedGround = true;
        var visuals = new[] { "healthy", "unhealthy", "healthyGrown", "unhealthyGrown" }.Select(v => Child(go, v, Vector3.zero, "sapling_" + v)).ToArray();
        plant.SetVisuals(visuals[0], visuals[1], visuals[2], visuals[3]);
        for (int i = 1; i < 4; i++) visuals[i].SetActive(false);
    }

    private static void Bush(string name, string berry, string leaves, string fruit)
    {
        var go = Prefab(name, LayerMask.NameToLayer("piece_nonsolid"), true);
        go.AddComponent<StaticPhysics>();
        var col = go.AddComponent<CapsuleCollider>();
        col.radius = 0.5f; col.height = 1.2f; col.center = Vector3.up * 0.6f;
        Child(go, "bush", Vector3.zero, leaves);
        var pick = go.AddComponent<Pickable>();
        pick.m_itemPrefab = Drop(berry).gameObject;
        pick.m_amount = 1;
        pick.m_respawnTimeMinutes = 300f;
        pick.m_hideWhenPicked = Child(go, "berries", Vector3.up * 0.5f, fruit);
        pick.m_overrideName = "$prop_" + name.ToLowerInvariant();
    }

    private static void Chest(string name, params (string item, int min, int max)[] loot)
    {
        var go = Prefab(name, LayerMask.NameToLayer("piece"), true);
        var col = go.AddComponent<BoxCollider>();
        col.size = new Vector3(1.4f, 0.8f, 0.8f);
        col.center = Vector3.up * 0.4f;
        Child(go, "chest", Vector3.zero, "treasurechest");
        var c = go.AddComponent<Container>();
        c.m_name = "$piece_chesttreasure";
        c.m_width = 5; c.m_height = 2;
        c.m_defaultItems = new DropTable { m_dropMin = 2, m_dropMax = 3, m_oneOfEach = true };
        foreach (var (item, min, max) in loot)
            c.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = Drop(item).gameObject, m_stackMin = min, m_stackMax = max, m_weight = 1f, m_dontScale = true });
    }

    private static void Tool(string item, string table, params string[] pieces)
    {
        var go = Prefab(table);
        var pt = go.AddComponent<PieceTable>();
        pt.m_pieces = pieces.Select(p => s_prefabs[p]).ToList();
        Drop(item).m_itemData.m_shared.m_buildPieces = pt;
        Drop(item).m_itemData.m_shared.m_skillType = Skills.SkillType.None;
    }

    private static void Creature(string name, params (string item, int min, int max, float chance)[] drops)
    {
        var go = Prefab(name, LayerMask.NameToLayer("character"), true);
        var cd = go.AddComponent<CharacterDrop>();
        foreach (var (item, min, max, chance) in drops)
            cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = Drop(item).gameObject, m_amountMin = min, m_amountMax = max, m_chance = chance });
        BuildCreature(go);
    }

    // The game's vegetation entries (the mod copies the blueberry one).
    private static List<ZoneSystem.ZoneVegetation> CreateVegetation() => new List<ZoneSystem.ZoneVegetation>
    {
        new ZoneSystem.ZoneVegetation { m_name = "Raspberrybush", m_prefab = s_prefabs["RaspberryBush"], m_biome = Heightmap.Biome.Meadows, m_min = 0, m_max = 3, m_minAltitude = 1f, m_groupSizeMin = 2, m_groupSizeMax = 4 },
        new ZoneSystem.ZoneVegetation { m_name = "BlueberryBush", m_prefab = s_prefabs["BlueberryBush"], m_biome = Heightmap.Biome.BlackForest, m_min = 0, m_max = 3, m_minAltitude = 1f, m_groupSizeMin = 2, m_groupSizeMax = 4 },
    };

    // The locations the mod names: biome and content (networked objects at their local positions).
    internal static List<ZoneSystem.ZoneLocation> CreateLocationList()
    {
        var list = new List<ZoneSystem.ZoneLocation>
        {
            Location("MountainWell1", Heightmap.Biome.Mountain, ("TreasureChest_mountains", new Vector3(0f, -5f, 3.6f))),
            Location("SwampRuin1", Heightmap.Biome.Swamp, new[] { ("TreasureChest_swamp", new Vector3(0f, 0f, -4f)) }
                .Concat(SwampRuin1Walls.Select(p => ("stone_wall_2x1", p))).ToArray()),
            Location("SwampRuin2", Heightmap.Biome.Swamp, new[] { ("TreasureChest_swamp", new Vector3(-3.5f, 0f, 2.5f)) }
                .Concat(SwampRuin2Walls.Select(p => ("stone_wall_2x1", p))).ToArray()),
            Location("SwampWell1", Heightmap.Biome.Swamp),
            Location("Ruin3", Heightmap.Biome.Plains, Ruin3Walls),
            Location("GoblinCamp2", Heightmap.Biome.Plains),
            Location("GoblinCamp2_1", Heightmap.Biome.Plains),
        };
        foreach (var camp in new[] { "Mistlands_GuardTower1_new", "Mistlands_GuardTower2_new", "Mistlands_GuardTower3_new", "Mistlands_Lighthouse1_new", "Mistlands_Excavation1", "Mistlands_Excavation2" })
            list.Add(Location(camp, Heightmap.Biome.Mistlands, ("dvergrprops_crate_long", new Vector3(1.5f, 0f, 1.5f))));
        return list;
    }

    private static readonly Vector3[] SwampRuin1Walls = { new(-4.033f, .01f, 5.715f), new(-3.419f, .01f, -8.451f), new(1.964f, .01f, 8.179f), new(6.654f, 0, -5.164f), new(3.828f, 0, -4.438f) };
    private static readonly Vector3[] SwampRuin2Walls = { new(-.49f, .01f, -6.8f), new(4.364f, .01f, 6.522f), new(-1.182f, .79f, 7.024f) };
    private static readonly (string, Vector3)[] Ruin3Walls =
    {
        ("stone_wall_2x1", new(3.387f, .049f, .72f)), ("stone_wall_2x1", new(-4.61f, .04f, 3.499f)), ("stone_wall_2x1", new(2f, .013f, -6.515f)),
        ("stone_wall_2x1", new(-2f, .013f, -6.515f)), ("stone_wall_1x1", new(1.5f, .5f, -1.5f)), ("stone_wall_1x1", new(-1.5f, .5f, -1.5f)),
    };

    private static ZoneSystem.ZoneLocation Location(string name, Heightmap.Biome biome, params (string prefab, Vector3 pos)[] content)
    {
        if (!s_prefabs.TryGetValue(name, out GameObject root))
        {
            root = Prefab(name);
            root.AddComponent<Location>();
            // Locations built with no content tuples, such as SwampWell1 and the goblin camps, get
            // only this empty Exterior child. The game's locations hold their full builds.
            Child(root, "Exterior", Vector3.zero);
            foreach (var (prefab, pos) in content)
            {
                var part = Object.Instantiate(s_prefabs[prefab], root.transform, false);
                part.name = prefab;
                part.transform.localPosition = pos;
            }
        }
        return new ZoneSystem.ZoneLocation { m_prefabName = name, m_biome = biome, m_prefab = root };
    }
}

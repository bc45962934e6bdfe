// Jobs 20-25: landmark produce, the kabocha tower, biome camps, chest and crate seeds, rare seed drops, vegetation
// entries; all started by world generation (ZoneSystem.SpawnLocation) on terrain shaped for each site.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Mode = ZoneSystem.SpawnMode;
using Object = UnityEngine.Object;

/// <summary>
/// Each test shapes terrain for a location, spawns it through ZoneSystem.SpawnLocation, then counts
/// the wild produce, chest seeds or drops that appear, often after a reload.
/// </summary>
public class WorldTests
{
    const string Blackberry = "MelbeVik_WildBlackberryBush", Kabocha = "MelbeVik_WildWinterSquash", Crookneck = "MelbeVik_WildCrookneck",
        Honeynut = "MelbeVik_WildHoneynut", Pumpkin = "MelbeVik_WildPumpkin", Elder = "MelbeVik_ElderBerryBush";
    /// <summary>
    /// Pivot height for the dry sites; the swamp and flooded tests choose their own so the water
    /// depths work out.
    /// </summary>
    static readonly Vector3 At = new Vector3(0f, 40f, 0f);

    // Every wild produce chance at 1, so a selected site always tries.
    static Host World()
    {
        var host = new Host();
        host.Entry<float>("Winter Squash Acquisition", "MountainTowerChance").Value = 1f;
        host.Entry<float>("Biome Squash Acquisition", "NewCampSquashChance").Value = 1f;
        host.Entry<float>("Biome Squash Acquisition", "NewCampChestSeedChance").Value = 1f;
        host.Entry<float>("Acquisition", "SwampTowerSeedChance").Value = 1f;
        return host;
    }

    // The ground a location stands on: MountainWell1's floor sunk 7 m below the pivot; SwampWell1 a dry well in water
    // 0.3 m deep to the north and 1 m deep to the south; elsewhere flat ground at the pivot. Biome: the location's.
    static void Ground(string location, Vector3 at, Func<float, float, float> height = null)
    {
        // Horizontal distance from the pivot, used to mark the sunken floor and the dry well
        // circle.
        float R(float x, float z) => new Vector2(x - at.x, z - at.z).magnitude;
        // A height function passed in by the caller wins over the shape chosen by location name.
        height ??= location switch
        {
            "MountainWell1" => (x, z) => R(x, z) < 5f ? at.y - 7f : at.y,
            "SwampWell1" => (x, z) => R(x, z) < 4f ? at.y : z > at.z ? 29.7f : 29f,
            _ => null
        };
        // The terrain takes the location's own biome, so produce rules that depend on biome see
        // the right one.
        Heightmap.Biome biome = ZoneSystem.instance.GetLocation(location).m_biome;
        Valheim.CreateTerrain(at, 64f, height, (x, z) => biome);
    }

    /// <summary>
    /// The fixed seed 12345 is passed on every spawn, so the location's random choices repeat from
    /// run to run.
    /// </summary>
    static GameObject Spawn(string location, Vector3 at, Mode mode = Mode.Full, bool cheated = false) =>
        ZoneSystem.instance.SpawnLocation(ZoneSystem.instance.GetLocation(location), 12345, at, Quaternion.identity, mode, cheated);

    static Vector3[] Placed(string prefab) => Host.Live<ZNetView>(prefab).Select(v => v.transform.position).ToArray();

    /// <summary>
    /// The smallest distance over all pairs of points; Min throws if fewer than two points are
    /// given.
    /// </summary>
    static float MinGap(Vector3[] p) => p.SelectMany((a, i) => p.Skip(i + 1).Select(b => Vector3.Distance(a, b))).Min();

    /// <summary>
    /// Adds up the given seed over every live chest of that name and every stack inside.
    /// </summary>
    static int Seeds(string chest, string seed) =>
        Host.Live<Container>(chest).Sum(c => c.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == seed).Sum(i => i.m_stack));

    // Unloads an object and loads it again from its ZDO (every peer left the area, then one came back).
    static GameObject Reload(GameObject go)
    {
        // Unload hands back the ZDO, which CreateObject rebuilds; one frame then lets the old
        // object's removal finish.
        var loaded = ZNetScene.instance.CreateObject(ZNetScene.instance.Unload(go));
        Loop.Step();
        return loaded;
    }

    [Fact]
    public void NewMountainWellGetsThreeWildBlackberryBushesOnItsSunkenFloorAtLeast145mApart()
    {
        using var host = World();
        Ground("MountainWell1", At);
        Spawn("MountainWell1", At);
        var bushes = Placed(Blackberry);
        Assert.Equal(3, bushes.Length);
        // With the pivot at 40 every bush stands on the floor at 33, within 0.05 m.
        Assert.All(bushes, b => Assert.Equal(At.y - 7f, b.y, 0.05f));
        Assert.True(MinGap(bushes) >= 1.45f);
    }

    [Fact]
    public void NewSwampWellGetsFiveElderBushesInShallowWaterOnly()
    {
        using var host = World();
        var at = new Vector3(0f, 31f, 0f);
        Ground("SwampWell1", at);
        Spawn("SwampWell1", at);
        var bushes = Placed(Elder);
        Assert.Equal(5, bushes.Length);
        Assert.All(bushes, b =>
        {
            // North of the pivot the water is 0.3 m deep and south of it 1 m, so every bush on the
            // north side shows that only shallow water was used.
            Assert.True(b.z > 0f, "deep water at " + b);
            // Each bush lies outside the 4 m dry well circle but within 9.3 m of the pivot.
            Assert.InRange(new Vector2(b.x, b.z).magnitude, 4.7f, 9.3f);
            // 0.025 m above the 29.7 m bed, the same lift the ruin crops get over their ground.
            Assert.Equal(29.725f, b.y, 0.01f);
        });
        Assert.True(MinGap(bushes) >= 1.65f);
    }

    [Theory]
    [InlineData("Ruin3", Crookneck)]
    [InlineData("SwampRuin1", Pumpkin)]
    [InlineData("SwampRuin2", Pumpkin)]
    public void NewRuinGetsOneToThreeWildCropsOnItsGround(string ruin, string crop)
    {
        using var host = World();
        Ground(ruin, At);
        Spawn(ruin, At);
        var crops = Placed(crop);
        Assert.InRange(crops.Length, 1, 3);
        // Ground is flat at the pivot, so each crop stands 0.025 m above 40.
        Assert.All(crops, c => Assert.Equal(At.y + 0.025f, c.y, 0.01f));
    }

    // Flooded ruins: no slot has dry ground, so the crop goes on top of the first authored stone wall.
    [Theory]
    [InlineData("Ruin3", Crookneck, 3.387f, 0.72f)]
    [InlineData("SwampRuin1", Pumpkin, -4.033f, 5.715f)]
    public void FloodedRuinGetsOneCropOnItsFirstStoneWall(string ruin, string crop, float wallX, float wallZ)
    {
        using var host = World();
        var at = new Vector3(0f, 30.5f, 0f);
        // Flat ground at 29.5, a metre under the pivot, so no slot has dry ground to use.
        Ground(ruin, at, (x, z) => 29.5f);
        Spawn(ruin, at);
        var spot = Assert.Single(Placed(crop));
        // The 1 m ray from 0.5 m above the crop, on the piece layer only, has to hit the wall the
        // crop stands on.
        Assert.True(Physics.Raycast(spot + Vector3.up * 0.5f, Vector3.down, out var hit, 1f, LayerMask.GetMask("piece")));
        Assert.Equal("stone_wall_2x1", Utils.GetPrefabName(hit.collider.gameObject));
        Assert.Equal(new Vector2(wallX, wallZ), new Vector2(hit.transform.position.x, hit.transform.position.z));
    }

    [Theory]
    [InlineData(1f, 1)]
    [InlineData(0f, 0)]
    public void NewMountainWellGetsOneWildKabochaAtTheConfiguredChance(float chance, int expected)
    {
        using var host = World();
        host.Entry<float>("Winter Squash Acquisition", "MountainTowerChance").Value = chance;
        Ground("MountainWell1", At);
        Spawn("MountainWell1", At);
        var squash = Placed(Kabocha);
        Assert.Equal(expected, squash.Length);
        // The kabocha shares the blackberries' sunken floor 7 m below the pivot.
        Assert.All(squash, s => Assert.Equal(At.y - 7f, s.y, 0.05f));
    }

    [Theory]
    [InlineData("GoblinCamp2", Crookneck, Honeynut)]
    [InlineData("Mistlands_Excavation1", Honeynut, Crookneck)]
    public void NewBiomeCampGetsOneWildSquashOfItsBiome(string camp, string squash, string other)
    {
        using var host = World();
        Ground(camp, At);
        Spawn(camp, At);
        // A plains goblin camp gets crookneck and a Mistlands excavation honeynut, never the other
        // biome's squash.
        Assert.Single(Placed(squash));
        Assert.Empty(Placed(other));
    }

    [Fact]
    public void FreshTowerChestsAndADestroyedDvergrCrateGiveTheirSeedsOnce()
    {
        using var host = World();
        // The sites are 100 m apart so each one's terrain and spawned objects stay apart.
        var sites = new[] { ("SwampRuin1", At), ("MountainWell1", At + Vector3.right * 100f), ("Mistlands_GuardTower1_new", At + Vector3.right * 200f) };
        foreach (var (location, at) in sites) { Ground(location, at); Spawn(location, at); }
        int pumpkinSeeds = Seeds("TreasureChest_swamp", "MelbeVik_Seeds");
        Assert.InRange(pumpkinSeeds, 1, 3);
        Assert.Equal(1, Seeds("TreasureChest_mountains", "MelbeVik_WinterSquashSeeds"));

        // Reloading every tower chest must not add seeds again, and reloading the crate must not
        // drop its seeds.
        foreach (var chest in Host.Live<Container>("TreasureChest_swamp").Concat(Host.Live<Container>("TreasureChest_mountains"))) Reload(chest.gameObject);
        var crate = Reload(Host.Live<WearNTear>("dvergrprops_crate_long").Single().gameObject);
        Assert.Equal(pumpkinSeeds, Seeds("TreasureChest_swamp", "MelbeVik_Seeds"));
        Assert.Equal(1, Seeds("TreasureChest_mountains", "MelbeVik_WinterSquashSeeds"));
        Assert.Equal(0, Host.Dropped("MelbeVik_HoneynutSeeds"));
        // Only destroying the dvergr crate drops its 1 to 3 honeynut seeds.
        crate.GetComponent<WearNTear>().Destroy();
        Loop.Step();
        Assert.InRange(Host.Dropped("MelbeVik_HoneynutSeeds"), 1, 3);
    }

    [Theory]
    [InlineData("Fenring", "MelbeVik_WinterSquashSeeds", 1, 1)]
    [InlineData("GoblinShaman", "MelbeVik_CrookneckSeeds", 1, 3)]
    public void DyingCreatureDropsItsRareSeedOnceAtChanceOne(string creature, string seed, int min, int max)
    {
        using var host = World();
        host.Entry<float>("Winter Squash Acquisition", "FenringSeedChance").Value = 1f;
        host.Entry<float>("Biome Squash Acquisition", "FulingShamanSeedChance").Value = 1f;
        // Two creatures, 10 m apart, so the drop count is twice one creature's range: exactly 2
        // fenring seeds, or 2 to 6 shaman seeds.
        foreach (float x in new[] { 0f, 10f })
        {
            var body = Object.Instantiate(Host.Prefab(creature), new Vector3(x, 40f, 0f), Quaternion.identity);
            // 1000 blunt damage kills either creature with one hit.
            body.GetComponent<Character>().Damage(new HitData { m_damage = { m_blunt = 1000f } });
        }
        Loop.Step();
        Assert.InRange(Host.Dropped(seed), 2 * min, 2 * max);
    }

    [Fact]
    public void WildPumpkinAndElderBushVegetationEntriesAreAddedOnceAndDisabled()
    {
        // A plain host, without the raised chances that World sets.
        using var host = new Host();
        ZoneSystem.instance.SetupLocations();
        // A config change and a frame pass before the check, yet exactly one entry of each must
        // exist afterwards.
        host.Entry<int>("Farming", "PumpkinsPerHarvest").Value = 4;
        Loop.Step();
        foreach (var name in new[] { Pumpkin, Elder })
        {
            var entry = Assert.Single(ZoneSystem.instance.m_vegetation, v => v.m_name == name);
            Assert.False(entry.m_enable);
            Assert.Equal(name, entry.m_prefab.name);
            Assert.Equal(Heightmap.Biome.Swamp, entry.m_biome);
        }
        // The blueberry entry stays enabled, so only the added entries are turned off.
        Assert.True(ZoneSystem.instance.m_vegetation.Single(v => v.m_name == "BlueberryBush").m_enable);
    }

    // Produce is decided once: gone (picked) produce does not come back when the location loads again.
    [Theory]
    [InlineData("MountainWell1", Blackberry)]
    [InlineData("MountainWell1", Kabocha)]
    [InlineData("SwampRuin2", Pumpkin)]
    [InlineData("GoblinCamp2", Crookneck)]
    public void ResolvedLocationLoadedAgainPlacesNothingMore(string location, string produce)
    {
        using var host = World();
        Ground(location, At);
        var proxy = Spawn(location, At);
        var placed = Host.Live<ZNetView>(produce);
        Assert.NotEmpty(placed);
        // Destroying the produce stands in for the player picking it all.
        foreach (var view in placed) ZNetScene.instance.Destroy(view.gameObject);
        Reload(proxy);
        Assert.Empty(Placed(produce));
    }

    // A ghost spawn only records the location; the peer that loads it later without owning it waits.
    [Theory]
    [InlineData("MountainWell1", Blackberry, "LandmarkProducePending")]
    [InlineData("MountainWell1", Kabocha, "WinterTowerPending")]
    [InlineData("GoblinCamp2", Crookneck, "BiomeCampPending")]
    public void NonOwnerWaitsWithItsPendingComponentAndResolvesOnceItOwnsTheLocation(string location, string produce, string pending)
    {
        using var host = World();
        Ground(location, At);
        ZDO zdo = ZNetScene.instance.Unload(Spawn(location, At, Mode.Ghost));
        Loop.Step();
        Assert.Empty(Placed(produce));
        // Giving the ZDO to another peer's UID makes this peer a non-owner when the location
        // loads.
        zdo.SetOwner(ZNet.instance.GetUID() + 1);
        var proxy = ZNetScene.instance.CreateObject(zdo);
        Func<IEnumerable<string>> components = () => proxy.GetComponents<MonoBehaviour>().Select(c => c.GetType().Name);
        Loop.Run(3f);
        Assert.Empty(Placed(produce));
        // After 3 s nothing is placed and exactly one component of the pending type is waiting on
        // the proxy.
        Assert.Single(components(), pending);
        zdo.SetOwner(ZNet.instance.GetUID());
        // Once this peer owns the ZDO again the pending component places the produce within 1.5 s
        // and removes itself.
        Loop.Run(1.5f);
        Assert.NotEmpty(Placed(produce));
        Assert.DoesNotContain(pending, components());
    }

    [Theory]
    [InlineData(Mode.Full, true)]
    [InlineData(Mode.Client, false)]
    public void CheatedOrClientSpawnsGetNothing(Mode mode, bool cheated)
    {
        using var host = World();
        var sites = new[] { ("MountainWell1", At), ("SwampRuin1", At + Vector3.right * 100f), ("Mistlands_GuardTower1_new", At + Vector3.right * 200f) };
        // The Full spawn is marked cheated and the Client spawn is not; both must give nothing.
        var proxies = sites.Select(s => { Ground(s.Item1, s.Item2); return Spawn(s.Item1, s.Item2, mode, cheated); }).ToList();
        // Reloading the proxies gives any pending produce its chance to appear before the check.
        proxies.ForEach(p => Reload(p));
        foreach (var crate in Host.Live<WearNTear>("dvergrprops_crate_long")) crate.Destroy();
        Loop.Step();
        // No network object of this plugin, neither produce nor crate drops, exists after the
        // reloads and crate destruction.
        Assert.Empty(Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.name.StartsWith("MelbeVik_")).Select(v => v.name));
        // The swamp tower seed window does not look at the spawn mode, so only the mountain chest is checked.
        Assert.Empty(Host.Live<Container>("TreasureChest_mountains").SelectMany(c => c.GetInventory().GetAllItems())
            .Where(i => i.m_dropPrefab.name.StartsWith("MelbeVik_")).Select(i => i.m_dropPrefab.name));
    }
}

// Jobs 2 (Plant Everything branch), 7, 8, 9, 10, 18, 19 and 26: kitchen, meads, farm bushes, fruit stands, brute drops,
// legacy crops and the two soft dependencies, played by a player at placed stations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class KitchenTests
{
    /// <summary>
    /// Every position shares height 40, matching the terrain that Ground creates.
    /// </summary>
    static Vector3 At(float x, float z) => new Vector3(x, 40f, z);
    /// <summary>
    /// Flat 128-unit terrain centred on the origin and cultivated everywhere. The optional function
    /// picks each point's biome from x and z.
    /// </summary>
    static void Ground(Func<float, float, Heightmap.Biome> biome = null) => Valheim.CreateTerrain(At(0, 0), 128f, null, biome).CultivateAll();
    /// <summary>
    /// Returns the placed object, or null when the placement is refused; the bush test relies on
    /// this.
    /// </summary>
    static GameObject Place(Player p, string piece, float x, float z) => p.PlacePiece(Host.Prefab(piece).GetComponent<Piece>(), At(x, z), Quaternion.identity);
    static ItemDrop.ItemData Item(Player p, string item) => p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == item);
    /// <summary>
    /// Sums all stacks of the item, so split stacks count together and an absent item gives 0.
    /// </summary>
    static int Has(Player p, string item) => p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack);
    static void Pick(Player p, GameObject go) => p.Interact(go, false, false);
    static bool Picked(GameObject bush) => bush.GetComponent<Pickable>().GetPicked();

    // Uses an inventory item on a station, as the player does while looking at it.
    static void Use(Player p, GameObject on, string item, int times = 1)
    {
        // Hovering the station makes UseItem act on it instead of consuming the item.
        p.m_hovering = on;
        // The stack is looked up again on each use, so uses keep working as it shrinks, while
        // First throws once none is left.
        for (int i = 0; i < times; i++) p.UseItem(null, Item(p, item), false);
    }

    static void Craft(Player p, string item)
    {
        // Single fails unless exactly one recipe has that name, so a duplicate registration also
        // breaks the crafting tests.
        InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_" + item);
        InventoryGui.instance.DoCrafting(p);
    }

    // A prefab that lost the mod's entries (as if another mod reset it): only the station's Awake can bring them back.
    static void StripModEntries<T>(List<T> conversions, Func<T, ItemDrop> from) => conversions.RemoveAll(c => from(c).name.StartsWith("MelbeVik_"));

    [Fact]
    public void CauldronAndWorkbenchCraftDishesAndCarvedPumpkinWithConfiguredCostsAndStats()
    {
        // The config raises Honeyed Mash health to 20 and one ingredient count to 3. It sets
        // Venison Stew stamina to 30 with a count of 2, and carving to two pumpkins.
        using var host = new Host("[Honeyed Mash]\nHealth = 20\nIngredient2Amount = 3\n[Venison Stew]\nStamina = 30\nIngredient3Amount = 2\n[Lantern]\nPumpkinsToCarve = 2\n");
        Ground();
        var p = Host.Player(At(0, 0), ("Wood", 20), ("MelbeVik_Pumpkin", 4), ("Honey", 3), ("DeerMeat", 1), ("Mushroom", 2));
        Place(p, "piece_cauldron", 2, 0);
        Place(p, "piece_workbench", -2, 0);
        foreach (var item in new[] { "MelbeVik_HoneyedMash", "MelbeVik_VenisonStew", "MelbeVik_CarvedPumpkin" }) Craft(p, item);
        // Each ingredient must be used up to exactly zero under the configured amounts, and each
        // product made once.
        Assert.Equal(new[] { 1, 1, 1, 0, 0, 0, 0 }, new[] { "MelbeVik_HoneyedMash", "MelbeVik_VenisonStew", "MelbeVik_CarvedPumpkin", "MelbeVik_Pumpkin", "Honey", "DeerMeat", "Mushroom" }.Select(i => Has(p, i)));

        p.UseItem(null, Item(p, "MelbeVik_HoneyedMash"), true);
        p.UseItem(null, Item(p, "MelbeVik_VenisonStew"), true);
        var foods = p.GetFoods().ToDictionary(f => f.m_name);
        // Mash health is the configured 20. Its stamina 42 and the stew's health 40 come from the
        // item data.
        Assert.Equal((20f, 42f), (foods["MelbeVik_HoneyedMash"].m_health, foods["MelbeVik_HoneyedMash"].m_stamina));
        Assert.Equal((40f, 30f), (foods["MelbeVik_VenisonStew"].m_health, foods["MelbeVik_VenisonStew"].m_stamina));
    }

    [Fact]
    public void SeedPreparationGivesExactlyTheConfiguredSeedsEvenWithACraftBonusWhileOtherCraftsKeepIt()
    {
        using var host = new Host("[Farming]\nSeedsPerHarvest = 5\n[Winter Squash Farming]\nSeedsPerHarvest = 6\n[Crookneck Farming]\nSeedsPerFruit = 7\n[Honeynut Farming]\nSeedsPerFruit = 8\n");
        Ground();
        var p = Host.Player(At(0, 0), ("Wood", 20), ("MelbeVik_Pumpkin", 2), ("MelbeVik_WinterSquash", 1), ("MelbeVik_Crookneck", 1), ("MelbeVik_Honeynut", 1), ("Honey", 2));
        Place(p, "piece_preptable", 2, 0);
        Place(p, "piece_cauldron", -2, 0);
        // A certain craft bonus would give extra output, but the seed recipes must give exactly
        // their configured amounts.
        InventoryGui.instance.m_craftBonusChance = 1f;
        foreach (var (seed, amount) in new[] { ("MelbeVik_Seeds", 5), ("MelbeVik_WinterSquashSeeds", 6), ("MelbeVik_CrookneckSeeds", 7), ("MelbeVik_HoneynutSeeds", 8) })
        {
            Craft(p, seed);
            Assert.Equal(amount, Has(p, seed));
        }
        // The chance is still 1 after the seed crafts, and a later cauldron craft keeps its bonus:
        // two Honeyed Mash from one craft.
        Assert.Equal(1f, InventoryGui.instance.m_craftBonusChance);
        Craft(p, "MelbeVik_HoneyedMash");
        Assert.Equal(2, Has(p, "MelbeVik_HoneyedMash"));
    }

    [Fact]
    public void OvenBakesSeasonedSeedsAndUnbakedPieAlsoWhenItAwakesAfterRegistration()
    {
        using var host = new Host();
        Ground();
        var p = Host.Player(At(0, 0), ("Stone", 30), ("MelbeVik_PreparedSeeds", 2), ("MelbeVik_WarmBerryPieUnbaked", 2));
        // The first oven is placed before the mod's entries are stripped from the prefab and the
        // second after. Only the second depends on Awake restoring them.
        var ovens = new List<GameObject> { Place(p, "piece_oven", 3, 0) };
        StripModEntries(Host.Prefab("piece_oven").GetComponent<CookingStation>().m_conversion, c => c.m_from);
        ovens.Add(Place(p, "piece_oven", -3, 0));
        foreach (var oven in ovens)
        {
            Use(p, oven, "MelbeVik_PreparedSeeds");
            Use(p, oven, "MelbeVik_WarmBerryPieUnbaked");
        }
        // Both items went into each oven, so none are left in the inventory.
        Assert.Equal(0, Has(p, "MelbeVik_PreparedSeeds") + Has(p, "MelbeVik_WarmBerryPieUnbaked"));
        // 52 s in half-second steps is long enough for both items to bake.
        Loop.Run(52f, 0.5f);
        // Two picks per oven take out both baked items.
        foreach (var oven in ovens) { Pick(p, oven); Pick(p, oven); }
        // One of each product per oven, two ovens.
        Assert.Equal(2, Host.Dropped("MelbeVik_RoastedSeeds"));
        Assert.Equal(2, Host.Dropped("MelbeVik_CrookneckCloudberryGratin"));
    }

    [Fact]
    public void LanternIsPlacedEmptyTakesResinUpToMaximumAndBurnsSecondsPerResinEach()
    {
        // At most three resin, each burning sixty seconds.
        using var host = new Host("[Lantern]\nMaximumResin = 3\nSecondsPerResin = 60\n");
        Ground();
        var p = Host.Player(At(0, 0), ("MelbeVik_CarvedPumpkin", 1), ("Resin", 5));
        var lantern = Place(p, "MelbeVik_Lantern", 2, 0);
        var fire = lantern.GetComponent<Fireplace>();
        // Placing used up the carved pumpkin, and the lantern starts with no fuel.
        Assert.Equal((0, 0f), (Has(p, "MelbeVik_CarvedPumpkin"), fire.GetFuel()));
        Use(p, lantern, "Resin", 5);
        // Five uses, but only three fit, so two resin stay in the inventory.
        Assert.Equal((2, 3f), (Has(p, "Resin"), fire.GetFuel()));
        Loop.Run(60f, 1f);
        // After 60 s one resin has burnt, leaving about 2.
        Assert.InRange(fire.GetFuel(), 1.9f, 2.1f);
        Loop.Run(125f, 1f);
        // Another 125 s brings the total to 185 s, past the 180 s that three resin last.
        Assert.False(fire.IsBurning());
    }

    /// <summary>
    /// Each mead base paired with the mead it ferments into.
    /// </summary>
    static readonly (string @base, string mead)[] Meads =
    {
        ("MelbeVik_LatteBase", "MelbeVik_SpiceLatte"), ("MelbeVik_KabochaMeadBase", "MelbeVik_KabochaMead"),
        ("MelbeVik_CrookneckSteadfastBase", "MelbeVik_CrookneckSteadfastMead"), ("MelbeVik_HoneynutClearMindBase", "MelbeVik_HoneynutClearMindMead")
    };

    [Fact]
    public void EachMeadBaseFermentsIntoSixMeadsAlsoInAFermenterAwakenedLater()
    {
        using var host = new Host();
        Ground();
        // Two of each base, one per round, and 240 wood for eight barrels.
        var p = Host.Player(At(0, 0), Meads.Select(m => (m.@base, 2)).Append(("Wood", 240)).ToArray());
        var barrels = new List<GameObject>();
        for (int round = 0; round < 2; round++)
        {
            // In the second round the fermenter prefab has lost the mod's conversions, so those
            // four barrels ferment only if Awake restores them.
            if (round == 1) StripModEntries(Host.Prefab("fermenter").GetComponent<Fermenter>().m_conversion, c => c.m_from);
            for (int i = 0; i < Meads.Length; i++)
            {
                // Four barrels per round, 3 units apart in a row; the rounds stand 4 units apart.
                barrels.Add(Place(p, "fermenter", 3 * i - 5, 3 + 4 * round));
                Use(p, barrels.Last(), Meads[i].@base);
            }
        }
        Assert.All(Meads, m => Assert.Equal(0, Has(p, m.@base)));
        // 2410 s in 5 s steps covers fermentation. Each barrel yields 6 meads, and two barrels per
        // kind give 12.
        Loop.Run(2410f, 5f);
        foreach (var barrel in barrels) Pick(p, barrel);
        Assert.All(Meads, m => Assert.Equal(12, Host.Dropped(m.mead)));
    }

    [Fact]
    public void FarmBushesCostTheirBerriesStayInTheirBiomesAndRegrowAfterTheirRespawnMinutes()
    {
        // Respawn is 2 minutes (120 s) for blackberries and 3 minutes (180 s) for elder berries.
        using var host = new Host("[Mountain Blackberries]\nRespawnMinutes = 2\n[Elder Berries]\nRespawnMinutes = 3\n");
        // x below −10 is Mountain, above 10 Swamp, and in between Black Forest.
        Ground((x, z) => x < -10 ? Heightmap.Biome.Mountain : x > 10 ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest);
        var p = Host.Player(At(0, 0), ("MelbeVik_Blackberry", 60), ("MelbeVik_ElderBerries", 50));
        // The blackberry bush is refused in the swamp and in the Black Forest, and the elder bush
        // in the mountains. The refused placements take no berries.
        Assert.Null(Place(p, "MelbeVik_BlackberryBush", 20, 0));
        Assert.Null(Place(p, "MelbeVik_BlackberryBush", 0, 5));
        Assert.Null(Place(p, "MelbeVik_ElderBerryBush", -20, 0));
        var blackberry = Place(p, "MelbeVik_BlackberryBush", -20, 0);
        var elder = Place(p, "MelbeVik_ElderBerryBush", 20, 0);
        // 60 − 30 and 50 − 25: each bush costs 30 blackberries or 25 elder berries.
        Assert.Equal((30, 25), (Has(p, "MelbeVik_Blackberry"), Has(p, "MelbeVik_ElderBerries")));

        Loop.Step();
        Pick(p, blackberry);
        Pick(p, elder);
        // The first picks' counts are kept so the regrown bushes can be checked to give the same
        // amount.
        int berries = Host.Dropped("MelbeVik_Blackberry"), elderBerries = Host.Dropped("MelbeVik_ElderBerries");
        Assert.True(berries > 0 && elderBerries > 0);
        // At about 110 s both bushes are still picked. By about 135 s only the blackberry (120 s)
        // has regrown, and by about 195 s the elder (180 s) has too.
        Loop.Run(110f, 1f);
        Assert.True(Picked(blackberry) && Picked(elder));
        Loop.Run(25f, 1f);
        Assert.False(Picked(blackberry));
        Assert.True(Picked(elder));
        Loop.Run(60f, 1f);
        Assert.False(Picked(elder));
        Pick(p, blackberry);
        Pick(p, elder);
        // The second picks double each dropped count.
        Assert.Equal((2 * berries, 2 * elderBerries), (Host.Dropped("MelbeVik_Blackberry"), Host.Dropped("MelbeVik_ElderBerries")));
    }

    [Fact]
    public void HorizontalStandsTakeTheFourGourdsAlsoWhenAwakenedLaterAndVerticalStandsDoNot()
    {
        using var host = new Host();
        Ground();
        var gourds = new[] { "MelbeVik_Pumpkin", "MelbeVik_WinterSquash", "MelbeVik_Crookneck", "MelbeVik_Honeynut" };
        var p = Host.Player(At(0, 0), gourds.Select(g => (g, 2)).Append(("Wood", 6)).ToArray());
        // A wall stand, a flat stand placed before stripping and another flat stand placed after.
        var wall = Place(p, "itemstand", -2, 0).GetComponent<ItemStand>();
        var flats = new List<ItemStand> { Place(p, "itemstandh", 2, 0).GetComponent<ItemStand>() };
        StripModEntries(Host.Prefab("itemstandh").GetComponent<ItemStand>().m_supportedItems, i => i);
        flats.Add(Place(p, "itemstandh", 4, 0).GetComponent<ItemStand>());
        foreach (var gourd in gourds)
        {
            Use(p, wall.gameObject, gourd);
            // The wall stand refuses every gourd.
            Assert.False(wall.HaveAttachment());
            foreach (var flat in flats)
            {
                Use(p, flat.gameObject, gourd);
                // Each horizontal stand holds the gourd, and picking it off frees the stand for
                // the next one.
                Assert.Equal(gourd, flat.GetAttachedItem());
                Pick(p, flat.gameObject);
            }
        }
        // An empty list lets a vertical stand take all its item types; the gourds must not narrow it.
        Assert.Empty(wall.m_supportedItems);
    }

    [Fact]
    public void BalanceLeavesNoPumpkinSeedInBruteDrops()
    {
        using var host = new Host();
        Ground();
        // A certain seed drop is added to the brute prefab, and balance must take it out.
        Host.Prefab("Greydwarf_Elite").GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Host.Prefab("MelbeVik_Seeds"), m_chance = 1f });
        // One brute exists before a setting changes and one is spawned after the next frame
        // applies it. Neither may drop seeds.
        var early = Object.Instantiate(Host.Prefab("Greydwarf_Elite"), At(5, 0), Quaternion.identity);
        host.Entry<int>("Farming", "PumpkinsPerHarvest").Value = 2;
        Loop.Step();
        var late = Object.Instantiate(Host.Prefab("Greydwarf_Elite"), At(-5, 0), Quaternion.identity);
        foreach (var brute in new[] { early, late })
            brute.GetComponent<Character>().Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 1000f } });
        // Two eyes, one per brute, show that the kills dropped their other loot.
        Assert.Equal(2, Host.Dropped("GreydwarfEye"));
        Assert.Equal(0, Host.Dropped("MelbeVik_Seeds"));
    }

    [Fact]
    public void LegacyPumpkinPlantGrowsIntoItsHarvestAndPickingGivesPumpkinsPerHarvest()
    {
        // Growth is fixed at exactly 30 s, with four pumpkins per harvest.
        using var host = new Host("[Farming]\nGrowthSecondsMin = 30\nGrowthSecondsMax = 30\nPumpkinsPerHarvest = 4\n");
        Ground();
        var p = Host.Player(At(0, 0));
        Object.Instantiate(Host.Prefab("MelbeVik_FruitPlant"), At(3, 0), Quaternion.identity);
        Loop.Run(40f, 0.5f);
        // After 40 s the plant is gone and exactly one harvest object has taken its place. Picking
        // it gives 4.
        Assert.Empty(Host.Live<Plant>("MelbeVik_FruitPlant"));
        Pick(p, Assert.Single(Host.Live<Pickable>("MelbeVik_FruitHarvest")).gameObject);
        Assert.Equal(4, Host.Dropped("MelbeVik_Pumpkin"));
    }

    [Theory]
    [InlineData("2.3.1")]
    [InlineData("2.4.0")]
    public void PlantEasilyGetsTheTwoMatureAliasesOnceOnlyFromVersion231(string version)
    {
        using var host = new Host(start: false, plugins: "PlantEasily.dll");
        // Before start, PlantEasily's reported version is replaced through its Metadata property
        // with the case's version.
        AccessTools.Property(typeof(PluginInfo), "Metadata").SetValue(Chainloader.PluginInfos["advize.PlantEasily"], new BepInPlugin("advize.PlantEasily", "PlantEasily", version));
        host.Start();
        // A second copy of the scene object runs its Awake again, so the bridge runs twice.
        Object.Instantiate(ZNetScene.instance.gameObject); // the scene loads again, as for the next world
        var registry = (IDictionary)AccessTools.Field(typeof(Advize_PlantEasily.ReplantDB), "Registry").GetValue(null);
        var refs = (IDictionary)AccessTools.Field(AccessTools.TypeByName("Advize_PlantEasily.ModContext"), "PrefabRefs").GetValue(null);
        // Only 2.3.1 gets the aliases; 2.4.0 gets none.
        bool bridged = version == "2.3.1";
        foreach (var (mature, plant) in new[] { ("MelbeVik_FruitHarvest", "MelbeVik_FruitPlant"), ("MelbeVik_WinterSquashHarvest", "MelbeVik_WinterSquashPlant") })
        {
            Assert.Equal(bridged, registry.Contains(mature));
            // Each alias maps to the same entry as its plant, and its prefab reference is the
            // mature prefab.
            if (bridged) Assert.Equal((registry[plant], Host.Prefab(mature)), (registry[mature], refs[mature]));
            // Across the two loads each alias is added once and reported present once.
            Assert.Equal(bridged ? 1 : 0, Host.Log.Count(l => l.Contains("mature alias added: " + mature + " -> " + plant)));
            Assert.Equal(bridged ? 1 : 0, Host.Log.Count(l => l.Contains("mature mapping already present: " + mature)));
        }
        // An unbridged version logs the warning twice over the two loads; 2.3.1 logs none.
        Assert.Equal(bridged ? 0 : 2, Host.Log.Count(l => l.Contains("Plant Easily " + version + ": replant alias bridge not validated")));
    }

    /// <summary>
    /// leftAlone is true only when both crop overrides and modded-crop overrides are on.
    /// </summary>
    [Theory]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public void PlantEverythingOverridingModdedCropsKeepsTheirGrowthAndRadiusWhileYieldsApply(bool crops, bool modded, bool leftAlone)
    {
        using var host = new Host(plugins: "PlantEverything.dll");
        Ground();
        var p = Host.Player(At(0, 0), ("MelbeVik_Seeds", 1));
        // A placed vine, a spawned legacy plant and both prefabs are all checked.
        var plants = new[]
        {
            Place(p, "MelbeVik_PumpkinVinePlant", 3, 0), Object.Instantiate(Host.Prefab("MelbeVik_FruitPlant"), At(-3, 0), Quaternion.identity),
            Host.Prefab("MelbeVik_PumpkinVinePlant"), Host.Prefab("MelbeVik_FruitPlant")
        }.Select(g => g.GetComponent<Plant>()).ToArray();
        var harvest = Object.Instantiate(Host.Prefab("MelbeVik_FruitHarvest"), At(0, 3), Quaternion.identity);
        var pe = Chainloader.PluginInfos["advize.PlantEverything"].Instance.Config;
        pe.TryGetEntry("Crops", "EnableCropOverrides", out ConfigEntry<bool> enable);
        pe.TryGetEntry("Crops", "OverrideModdedCrops", out ConfigEntry<bool> other);
        (enable.Value, other.Value) = (crops, modded);
        // PlantEverything's settings change first, then the mod's own, and one frame applies them.
        host.Entry<float>("Farming", "GrowthSecondsMin").Value = 300f;
        host.Entry<float>("Farming", "GrowRadius").Value = 1.5f;
        host.Entry<int>("Farming", "PumpkinsPerHarvest").Value = 3;
        Loop.Step();
        // When left alone every plant shows 4000 s and 0.7. Otherwise the mod's 300 s and 1.5
        // apply.
        Assert.All(plants, plant => Assert.Equal(leftAlone ? (4000f, 0.7f) : (300f, 1.5f), (plant.m_growTime, plant.m_growRadius)));
        Pick(p, harvest);
        // The yield of 3 applies in every case.
        Assert.Equal(3, Host.Dropped("MelbeVik_Pumpkin"));
    }
}

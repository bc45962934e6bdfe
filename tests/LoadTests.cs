// Jobs 1, 2, 3 and 28: load and register, live settings, the thorn damage migration, unload.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using MelbeVik;
using UnityEngine;
using Xunit;

public class LoadTests
{
    /// <summary>
    /// Every item prefab name the mod must register exactly once.
    /// </summary>
    static readonly string[] Items =
    {
        "MelbeVik_Seeds", "MelbeVik_Pumpkin", "MelbeVik_HoneyedMash", "MelbeVik_VenisonStew", "MelbeVik_RoastedSeeds", "MelbeVik_PreparedSeeds",
        "MelbeVik_CarvedPumpkin", "MelbeVik_LatteBase", "MelbeVik_SpiceLatte", "MelbeVik_WinterSquashSeeds", "MelbeVik_WinterSquash",
        "MelbeVik_GoldenSquashSoup", "MelbeVik_HuntersSquashHotpot", "MelbeVik_HoneyBrambleSquash", "MelbeVik_KabochaMeadBase", "MelbeVik_KabochaMead",
        "MelbeVik_Blackberry", "MelbeVik_CrookneckSeeds", "MelbeVik_HoneynutSeeds", "MelbeVik_Crookneck", "MelbeVik_Honeynut",
        "MelbeVik_CrookneckLoxStew", "MelbeVik_CrookneckBarleyBake", "MelbeVik_CrookneckCloudberryGratin", "MelbeVik_HoneynutHareRoast",
        "MelbeVik_HoneynutMushroomRisotto", "MelbeVik_HoneynutMageSoup", "MelbeVik_WarmBerryPieUnbaked", "MelbeVik_CrookneckSteadfastBase",
        "MelbeVik_CrookneckSteadfastMead", "MelbeVik_HoneynutClearMindBase", "MelbeVik_HoneynutClearMindMead", "MelbeVik_HarvestCrown",
        "MelbeVik_BrambleSquashCurry", "MelbeVik_ElderBerries", "MelbeVik_HoneyedElderPreserve", "MelbeVik_SwampBerryConserve"
    };
    /// <summary>
    /// Status effect names, each registered once.
    /// </summary>
    static readonly string[] Effects =
    {
        "MelbeVik_CozyLatte", "MelbeVik_KabochaFocus", "MelbeVik_CrookneckSteadfast", "MelbeVik_HoneynutClearMind",
        "MelbeVik_HarvestCrownNourishment", "MelbeVik_RawBerryPoison"
    };

    [Fact]
    public void LoadRegistersEverythingOnceAndBindsEverySetting()
    {
        using var host = new Host();
        // Ready is true once registration has finished.
        Assert.True(host.Plugin.Ready);
        Assert.Contains(Host.Log, l => l.Contains("Registered Pumpkin farming"));

        // Section names are read from the written config file and compared in ordinal order, so a
        // missing, extra or renamed section fails.
        var sections = Regex.Matches(File.ReadAllText(host.ConfigPath), @"^\[(.+)\]", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
        Assert.Equal(new[] { "Acquisition", "Autumn Squash Gratin", "Biome Squash Acquisition", "Bramble Squash Curry", "Crookneck Farming", "Elder Berries",
            "Farming", "Four-Realm Harvest Crown", "Golden Squash Soup", "Honey Bramble Squash", "Honeyed Elder Preserve", "Honeyed Hare Jumble", "Honeyed Mash",
            "Honeynut Farming", "Hunters Squash Hotpot", "Lantern", "Magic Goop", "Mountain Blackberries", "Mushroom Squash Risotto", "Oven Roasted Seeds",
            "Revised Lox Stew", "Staged Vines", "Swamp Berry Conserve", "Venison Stew", "Warm Berry Pie", "Winter Squash Acquisition", "Winter Squash Farming" },
            sections.OrderBy(s => s, System.StringComparer.Ordinal));

        var patched = new Harmony(Plugin.Id).GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        // Superset: all these patched methods must be present, and others may be too.
        Assert.Superset(new[] { "ZoneSystem.SpawnLocation", "LocationProxy.SetLocation", "LocationProxy.SpawnLocation", "Container.AddDefaultItems",
            "Player.UpdateFood", "SEMan.ModifyStagger", "Plant.Grow", "GourdVine.HasRoom", "InventoryGui.DoCrafting", "ZNetScene.Awake" }.ToHashSet(), patched.ToHashSet());

        var db = ObjectDB.instance;
        foreach (var item in Items) Assert.Single(db.m_items, i => i.name == item);
        foreach (var effect in Effects) Assert.Single(db.m_StatusEffects, e => e.name == effect);
        // 25 recipes carry the mod's prefix.
        Assert.Equal(25, db.m_recipes.Count(r => r.name.StartsWith("Recipe_MelbeVik_")));

        var cultivator = db.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Select(p => p.name).ToList();
        Assert.Superset(new[] { "MelbeVik_PumpkinVinePlant", "MelbeVik_KabochaVinePlant", "MelbeVik_CrookneckVinePlant", "MelbeVik_HoneynutVinePlant",
            "MelbeVik_BlackberryBush", "MelbeVik_ElderBerryBush" }.ToHashSet(), cultivator.ToHashSet());
        // The legacy fruit plant exists as a prefab but is not offered on the cultivator.
        Assert.DoesNotContain("MelbeVik_FruitPlant", cultivator);
        Assert.Contains("MelbeVik_Lantern", db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Select(p => p.name));
        foreach (var prefab in new[] { "MelbeVik_FruitPlant", "MelbeVik_PumpkinVine", "MelbeVik_WildPumpkin", "MelbeVik_WildBlackberryBush", "MelbeVik_SwampTowerVinePlant" })
            Assert.NotNull(Host.Prefab(prefab));

        // Conversions are written as from>to pairs.
        var oven = Host.Prefab("piece_oven").GetComponent<CookingStation>().m_conversion.Select(c => c.m_from.name + ">" + c.m_to.name);
        Assert.Superset(new[] { "MelbeVik_PreparedSeeds>MelbeVik_RoastedSeeds", "MelbeVik_WarmBerryPieUnbaked>MelbeVik_CrookneckCloudberryGratin" }.ToHashSet(), oven.ToHashSet());
        var fermenter = Host.Prefab("fermenter").GetComponent<Fermenter>().m_conversion.Where(c => c.m_from.name.StartsWith("MelbeVik_")).Select(c => c.m_to.name);
        // Only the mod's fermenter entries, in this order.
        Assert.Equal(new[] { "MelbeVik_SpiceLatte", "MelbeVik_KabochaMead", "MelbeVik_CrookneckSteadfastMead", "MelbeVik_HoneynutClearMindMead" }, fermenter);
    }

    /// <summary>
    /// A prefix on ObjectDB.Awake takes piece_oven out of the vanilla prefab map, so registration
    /// finds no oven to copy from.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class DropOven { static void Prefix() => ((System.Collections.Generic.Dictionary<string, GameObject>)Valheim.VanillaPrefabs).Remove("piece_oven"); }

    [Fact]
    public void MissingDonorAbortsRegistrationWithItsName()
    {
        using var host = new Host(start: false);
        var drop = new Harmony("tests.drop-oven");
        // The patch is applied only here and undone in finally, so other tests still see the oven.
        drop.CreateClassProcessor(typeof(DropOven)).Patch();
        try
        {
            host.Start();
            // Registration stops with Ready false and logs the missing piece by name.
            Assert.False(host.Plugin.Ready);
            Assert.Contains(Host.Log, l => l.Contains("Pumpkin registration failed") && l.Contains("Missing native donor piece_oven"));
        }
        finally { drop.UnpatchAll(drop.Id); }
    }

    /// <summary>
    /// Counts calls to ApplyBalance through a postfix.
    /// </summary>
    static int applied;
    static void CountApply() => applied++;

    [Fact]
    public void ChangedSettingsApplyOnceOnTheNextFrameToPrefabsAndLoadedObjects()
    {
        using var host = new Host();
        var count = new Harmony("tests.count-apply");
        count.Patch(AccessTools.Method(typeof(Plugin), "ApplyBalance"), postfix: new HarmonyMethod(typeof(LoadTests), nameof(CountApply)));
        try
        {
            var harvest = Object.Instantiate(Host.Prefab("MelbeVik_FruitHarvest")).GetComponent<Pickable>();
            var plant = Object.Instantiate(Host.Prefab("MelbeVik_FruitPlant")).GetComponent<Plant>();
            var lantern = Object.Instantiate(Host.Prefab("MelbeVik_Lantern")).GetComponent<Fireplace>();
            Loop.Step();
            // Reset after the first frame so that only calls caused by the changes below are
            // counted.
            applied = 0;
            host.Entry<int>("Farming", "PumpkinsPerHarvest").Value = 5;
            host.Entry<float>("Farming", "GrowthSecondsMin").Value = 300f;
            host.Entry<int>("Lantern", "MaximumResin").Value = 9;
            host.Entry<int>("Farming", "SeedsPerHarvest").Value = 7;
            // Editing the file and reloading changes a setting by another route than setting the
            // entry.
            File.WriteAllText(host.ConfigPath, File.ReadAllText(host.ConfigPath).Replace("Health = 14", "Health = 20"));
            host.Plugin.Config.Reload();
            // Nothing applies before the next frame: the harvest prefab still gives 1.
            Assert.Equal(1, Host.Prefab("MelbeVik_FruitHarvest").GetComponent<Pickable>().m_amount);
            Loop.Step();
            // Five changes in one frame lead to a single apply, which reaches prefabs, existing
            // objects, the recipe and the food item.
            Assert.Equal(1, applied);
            Assert.Equal(5, Host.Prefab("MelbeVik_FruitHarvest").GetComponent<Pickable>().m_amount);
            Assert.Equal(5, harvest.m_amount);
            Assert.Equal(300f, plant.m_growTime);
            Assert.Equal(300f, Host.Prefab("MelbeVik_FruitPlant").GetComponent<Plant>().m_growTime);
            Assert.Equal(9f, lantern.m_maxFuel);
            Assert.Equal(7, ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_MelbeVik_Seeds").m_amount);
            Assert.Equal(20f, Host.Prefab("MelbeVik_HoneyedMash").GetComponent<ItemDrop>().m_itemData.m_shared.m_food);
            // A frame without changes does not apply again.
            Loop.Step();
            Assert.Equal(1, applied);
        }
        finally { count.UnpatchAll(count.Id); }
    }

    [Fact]
    public void SettingsChangedBeforeRegistrationWaitForIt()
    {
        using var host = new Host(start: false);
        // A change before the plugin starts stays pending, and a second of frames registers
        // nothing.
        host.Entry<int>("Farming", "PumpkinsPerHarvest").Value = 4;
        Loop.Run(1f);
        Assert.False(host.Plugin.Ready);
        host.Start();
        // Start applies the pending value of 4.
        Assert.Equal(4, Host.Prefab("MelbeVik_FruitHarvest").GetComponent<Pickable>().m_amount);
    }

    [Theory]
    [InlineData(10f, 20f)]
    [InlineData(26f, 20f)]
    [InlineData(12f, 12f)]
    public void OldThornDamageMigratesOnce(float stored, float expected)
    {
        // A stored thorn damage of 10 or 26 becomes 20, while 12 stays 12.
        using var host = new Host("[Mountain Blackberries]\nThornPierceDamage = " + stored + "\n");
        Assert.Equal(expected, host.Entry<float>("Mountain Blackberries", "ThornPierceDamage").Value);
        // Both migration flags end up set, and the resulting value is written to the file.
        Assert.True(host.Entry<bool>("Mountain Blackberries", "ThornBalance0321Applied").Value);
        Assert.True(host.Entry<bool>("Mountain Blackberries", "ThornBalance0322Applied").Value);
        Assert.Contains("ThornPierceDamage = " + expected, File.ReadAllText(host.ConfigPath));
    }

    [Fact]
    public void DestroyingThePluginRemovesItsPatches()
    {
        using var host = new Host();
        Assert.NotEmpty(new Harmony(Plugin.Id).GetPatchedMethods());
        // Destroying the plugin component removes every patch under its Harmony id.
        Object.DestroyImmediate(host.Plugin);
        Assert.Empty(new Harmony(Plugin.Id).GetPatchedMethods());
    }
}

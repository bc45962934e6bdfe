// Jobs 4, 5, 6 and 27: vine farming, the giant pumpkin, replanting with Plant Easily, saved swamp tower vines.
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MelbeVik;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Each test starts a Host with the Growth settings, builds flat terrain and a player, plants or
/// loads a vine, then advances game time with Loop and checks the vine's slots, drops, hover text
/// and Farming skill.
/// </summary>
public class VineTests
{
    // Every vine plant grows in 30 s, so each further fruit takes 15 s (the default half of that).
    const string Growth = "[Farming]\nGrowthSecondsMin = 30\nGrowthSecondsMax = 30\n[Winter Squash Farming]\nGrowthSecondsMin = 30\nGrowthSecondsMax = 30\n" +
        "[Crookneck Farming]\nGrowthSecondsMin = 30\nGrowthSecondsMax = 30\n[Honeynut Farming]\nGrowthSecondsMin = 30\nGrowthSecondsMax = 30\n";
    /// <summary>
    /// The planting spot, 40 m up; World stands the player 2.5 m to the south of it so every fruit
    /// slot is within reach.
    /// </summary>
    static readonly Vector3 At = new Vector3(0f, 40f, 0f);
    const string Pumpkin = "MelbeVik_PumpkinVinePlant", PumpkinRoot = "MelbeVik_PumpkinVine", Seeds = "MelbeVik_Seeds";

    /// <summary>
    /// Gives the whole terrain one biome and cultivates ground at At only when the amount is
    /// positive, so a zero leaves natural ground as the swamp tower test needs; 0.4 covers just the
    /// centre, 10 the whole vine.
    /// </summary>
    static Player World(Heightmap.Biome biome, float cultivated, params (string, int)[] items)
    {
        var map = Valheim.CreateTerrain(At, biome: (x, z) => biome);
        if (cultivated > 0f) map.Cultivate(At, cultivated);
        return Host.Player(At + new Vector3(0f, 0f, -2.5f), items);
    }

    // The player places the vine plant from the Cultivator; frames pass until it has grown into its root.
    static GourdVine Plant(Player player, string plant, string root)
    {
        // Single fails the test if the Cultivator offers no piece with this name or more than one.
        var piece = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Single(p => p.name == plant);
        // PlacePiece returns null when placement is refused, for example off cultivated ground.
        Assert.NotNull(player.PlacePiece(piece.GetComponent<Piece>(), At, Quaternion.identity));
        return WaitForVine(root);
    }

    static GourdVine WaitForVine(string root)
    {
        // Polls in 0.1 s frames, at most 400 of them (40 s of game time), which leaves room for
        // the 30 s growth set in Growth.
        for (int i = 0; i < 400 && Host.Live<GourdVine>(root).Length == 0; i++) Loop.Step(0.1f);
        // Single fails if the plant never turned into its root or turned into more than one.
        return Host.Live<GourdVine>(root).Single();
    }

    /// <summary>
    /// Counts by the item's shared display name, the same name the inventory groups stacks by.
    /// </summary>
    static int Count(Player player, string item) => player.GetInventory().CountItems(Host.Prefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    /// <summary>
    /// A slot counts as ripe only when its ripe model shows and its pick target's collider is on;
    /// fruit that is hidden or picked fails one of the two.
    /// </summary>
    static int[] RipeSlots(GourdVine vine) => Enumerable.Range(0, 3).Where(i => vine.Ripe[i].activeSelf && vine.Targets[i].GetComponent<Collider>().enabled).ToArray();
    static bool Pick(Player player, GourdVine vine, int slot) => player.Interact(vine.Targets[slot].gameObject, false, false);
    static float Farming(Player player)
    {
        var skill = player.GetSkills().GetSkill(Skills.SkillType.Farming);
        // Level plus the fraction of the way to the next one, so any experience from a pick raises
        // the value even without a level-up.
        return skill.m_level + skill.m_accumulator / skill.GetNextLevelRequirement();
    }
    // A stone wall 3 m over a fruit slot (a roof over that spot only).
    static GameObject Roof(GourdVine vine, int slot) =>
        Object.Instantiate(Host.Prefab("stone_wall_1x1"), vine.transform.TransformPoint(VinePolicy.Slots[slot]) + Vector3.up * 3f, Quaternion.identity);

    // Picks each fruit as it ripens, one after another 15 s apart; every pick drops the fruit and raises Farming.
    static void HarvestAll(Player player, GourdVine vine, string fruit, int capacity)
    {
        for (int slot = 0; slot < capacity; slot++)
        {
            // The next fruit starts growing only after the previous one, so 13 s after a pick
            // nothing is ripe and 2 s later, 15 s in all, the next slot is.
            if (slot > 0) { Loop.Run(13f); Assert.Empty(RipeSlots(vine)); Loop.Run(2f); }
            // Exactly this slot is ripe: the previous pick cleared its slot and fruit ripens in
            // slot order 0, 1, 2.
            Assert.Equal(new[] { slot }, RipeSlots(vine));
            float skill = Farming(player);
            Assert.True(Pick(player, vine, slot));
            // Dropped counts every fruit dropped so far, so after picking slot 1 it is 2.
            Assert.Equal(slot + 1, Host.Dropped(fruit));
            Assert.True(Farming(player) > skill);
        }
    }

    [Theory]
    [InlineData(Pumpkin, Seeds, PumpkinRoot, "MelbeVik_Pumpkin")]
    [InlineData("MelbeVik_KabochaVinePlant", "MelbeVik_WinterSquashSeeds", "MelbeVik_KabochaVine", "MelbeVik_WinterSquash")]
    [InlineData("MelbeVik_CrookneckVinePlant", "MelbeVik_CrookneckSeeds", "MelbeVik_CrookneckVine", "MelbeVik_Crookneck")]
    [InlineData("MelbeVik_HoneynutVinePlant", "MelbeVik_HoneynutSeeds", "MelbeVik_HoneynutVine", "MelbeVik_Honeynut")]
    public void VinePlantedOnCultivatedGroundRipensThreeFruitInTurnAndIsRemovedFiveSecondsAfterTheLastPick(string plant, string seed, string root, string fruit)
    {
        // Disposing the host at the end of the test tears down the world it built.
        using var host = new Host(Growth);
        var player = World(Heightmap.Biome.Meadows, 10f, (seed, 1));
        var vine = Plant(player, plant, root);
        // Placing the plant spends the single seed.
        Assert.Equal(0, Count(player, seed));
        // By 1.5 s after the root appears the first fruit has ripened, as the hover text checks.
        Loop.Run(1.5f);
        // The target's hover name is the fruit's display name plus " vine".
        Assert.Equal(Host.Prefab(fruit).GetComponent<ItemDrop>().m_itemData.m_shared.m_name + " vine", vine.Targets[0].GetHoverName());
        Assert.Contains("1 / 3 fruit ripened", vine.Targets[0].GetHoverText());

        HarvestAll(player, vine, fruit, 3);
        Assert.Equal("Harvest finished", vine.GetHoverText().Split('\n')[1]);
        // The vine still stands 4.5 s after the last pick and is gone by 5.5 s; Unity's bool
        // conversion of a destroyed object is false.
        Loop.Run(4.5f);
        Assert.True(vine);
        Loop.Run(1f);
        Assert.False(vine);
    }

    [Fact]
    public void PickedFruitIsScaledByTheWorldResourceRateAndSplitIntoFullStacks()
    {
        using var host = new Host(Growth);
        // At a world resource rate of 60 one pick yields 60 pumpkins in all, which must land as a
        // stack of 50 and a stack of 10.
        Game.m_resourceRate = 60f;
        var player = World(Heightmap.Biome.Meadows, 0.4f, (Seeds, 1));
        var vine = Plant(player, Pumpkin, PumpkinRoot);
        Loop.Run(1.5f);
        Assert.True(Pick(player, vine, 0));
        Assert.Equal(new[] { 10, 50 }, Host.Live<ItemDrop>("MelbeVik_Pumpkin").Select(d => d.m_itemData.m_stack).OrderBy(n => n));
    }

    [Theory]
    [InlineData(1, 1)]
    [InlineData(2, 2)]
    public void ABlockedSlotLimitsTheCapacityAsItGrows(int blocked, int capacity)
    {
        using var host = new Host(Growth);
        var player = World(Heightmap.Biome.Meadows, 10f, (Seeds, 1));
        var vine = Plant(player, Pumpkin, PumpkinRoot);
        // A roof over slot 1 caps the vine at one fruit, over slot 2 at two, because slots fill in
        // order and the blocked one stops the rest.
        Roof(vine, blocked);
        Loop.Run(1.5f);
        Assert.Contains($"1 / {capacity} fruit ripened", vine.GetHoverText());
        // 60 s is long enough for every allowed slot to ripen, so the ripe slots are exactly 0 up
        // to the capacity.
        Loop.Run(60f);
        Assert.Equal(Enumerable.Range(0, capacity), RipeSlots(vine));
    }

    [Fact]
    public void GrowthWaitsWhileTheNextSpotIsBlockedAndStartsAfreshOnceItClears()
    {
        using var host = new Host(Growth);
        var player = World(Heightmap.Biome.Meadows, 10f, (Seeds, 1));
        var vine = Plant(player, Pumpkin, PumpkinRoot);
        Loop.Run(1.5f);
        // The roof goes on after slot 0 ripened, so slot 1 still ripens 15 s later while slot 2
        // stays blocked.
        var roof = Roof(vine, 2);
        Loop.Run(15f);
        Assert.Equal(new[] { 0, 1 }, RipeSlots(vine));
        Loop.Run(30f);
        Assert.Equal(new[] { 0, 1 }, RipeSlots(vine));
        ZNetScene.instance.Destroy(roof);
        // Time spent blocked does not count: 13 s after the roof is gone slot 2 is still unripe,
        // and by 17 s it has ripened after a fresh 15 s.
        Loop.Run(13f);
        Assert.Equal(new[] { 0, 1 }, RipeSlots(vine));
        Loop.Run(4f);
        Assert.Equal(new[] { 0, 1, 2 }, RipeSlots(vine));
    }

    [Fact]
    public void UnripeRepeatedStaleAndFarPicksAreRefused()
    {
        using var host = new Host(Growth);
        var player = World(Heightmap.Biome.Meadows, 10f, (Seeds, 1));
        var vine = Plant(player, Pumpkin, PumpkinRoot);
        Loop.Run(1.5f);
        // Slot 1 has not ripened yet, so the pick is refused on the spot.
        Assert.False(Pick(player, vine, 1));
        // Too far from the fruit when the owner handles the request.
        player.transform.position = At + Vector3.forward * 8f;
        // The result is ignored here; what counts is that the owner drops nothing for a pick made
        // from 8 m away.
        Pick(player, vine, 0);
        Assert.Equal(0, Host.Dropped("MelbeVik_Pumpkin"));
        player.transform.position = At + Vector3.back * 2.5f;
        Assert.True(Pick(player, vine, 0));
        float skill = Farming(player);
        // The slot is already empty, so a second pick of it is refused.
        Assert.False(Pick(player, vine, 0));
        // A stale pick request and a repeated confirmation, as the network may deliver them.
        vine.View.InvokeRPC("SGG_VinePick", 0, 0);
        vine.View.InvokeRPC(ZNet.instance.GetUID(), "SGG_VinePicked", 0, false);
        // Neither network message drops a second pumpkin, grants Farming or brings back a ripe
        // slot.
        Assert.Equal(1, Host.Dropped("MelbeVik_Pumpkin"));
        Assert.Equal(skill, Farming(player));
        Assert.Empty(RipeSlots(vine));
    }

    [Theory]
    [InlineData(1000, true)]
    [InlineData(0, false)]
    public void GiantCentrePumpkinIsRolledOnceWhenTheVineGrows(int perThousand, bool giant)
    {
        using var host = new Host(Growth);
        // The giant chance is given per thousand, so 1000 always rolls a giant centre fruit and 0
        // never does.
        var chance = host.Entry<int>("Farming", "GiantPumpkinsPerThousand");
        chance.Value = perThousand;
        var vine = Plant(World(Heightmap.Biome.Meadows, 10f, (Seeds, 1)), Pumpkin, PumpkinRoot);
        Loop.Run(1.5f);
        AssertGiant(vine, giant);

        // Inverting the chance before the reload shows that the reloaded vine keeps its first roll
        // instead of rolling again.
        chance.Value = 1000 - perThousand;
        ZDO zdo = ZNetScene.instance.Unload(vine.gameObject);
        // One frame lets the unload finish before the object is rebuilt from its ZDO.
        Loop.Step();
        vine = ZNetScene.instance.CreateObject(zdo).GetComponent<GourdVine>();
        // A vine root loaded from a save, not grown from its plant, never rolls.
        var saved = Object.Instantiate(Host.Prefab(PumpkinRoot), At + Vector3.right * 6f, Quaternion.identity).GetComponent<GourdVine>();
        Loop.Run(1.5f);
        AssertGiant(vine, giant);
        AssertGiant(saved, false);
    }

    static void AssertGiant(GourdVine vine, bool giant)
    {
        // A giant centre fruit is drawn five times larger and its target uses an enabled
        // BoxCollider, which a normal fruit's target lacks.
        Assert.Equal(giant ? 5f : 1f, vine.Ripe[0].transform.localScale.x);
        var target = vine.Targets[0].GetComponent<BoxCollider>();
        Assert.Equal(giant, target && target.enabled);
    }

    [Theory]
    [InlineData(true, 2, true)]
    [InlineData(true, 1, false)]
    [InlineData(false, 2, false)]
    public void PlantEasilyReplantsTheFinishedVineWithASeedFromThePicker(bool replantOnHarvest, int seeds, bool replanted)
    {
        // The extra arguments load the Plant Easily plugin beside this one so its ReplantOnHarvest
        // setting can be read and set.
        using var host = new Host(Growth, true, "PlantEasily.dll");
        Chainloader.PluginInfos["advize.PlantEasily"].Instance.Config.TryGetEntry(new ConfigDefinition("Harvesting", "ReplantOnHarvest"), out ConfigEntry<bool> replant);
        replant.Value = replantOnHarvest;
        // Only the centre is cultivated, so the vine has room for one fruit and the first pick is the last.
        var player = World(Heightmap.Biome.Meadows, 0.4f, (Seeds, seeds));
        var vine = Plant(player, Pumpkin, PumpkinRoot);
        Loop.Run(1.5f);
        Assert.Contains("1 / 1 fruit ripened", vine.GetHoverText());
        // Before the pick no pumpkin plant exists, because the placed plant has already turned
        // into the vine root.
        Assert.Empty(Host.Live<Plant>(Pumpkin));

        Assert.True(Pick(player, vine, 0));
        var again = Host.Live<Plant>(Pumpkin);
        Assert.Equal(replanted ? 1 : 0, again.Length);
        // A replant takes the picker's second seed and leaves none; with one seed the first was
        // spent on planting and nothing can be replanted.
        Assert.Equal(replanted ? 0 : seeds - 1, Count(player, Seeds));
        if (!replanted) return;
        Assert.Equal(vine.transform.position, again[0].transform.position);
        // 40 s covers the finished vine's removal about 5 s after the pick and the new plant's 30
        // s growth, leaving exactly one root.
        Loop.Run(40f);
        Assert.False(vine);
        Assert.Single(Host.Live<GourdVine>(PumpkinRoot));
    }

    [Fact]
    public void SavedSwampTowerVineGrowsByItsNaturalGroundRuleAndIsNeverReplanted()
    {
        using var host = new Host(Growth, true, "PlantEasily.dll");
        // The giant chance is at 1000, yet the swamp tower vine's centre fruit must stay normal.
        host.Entry<int>("Farming", "GiantPumpkinsPerThousand").Value = 1000;
        var player = World(Heightmap.Biome.Swamp, 0f, (Seeds, 1));
        // Loaded as the world loads a saved object, on uncultivated swamp ground.
        Object.Instantiate(Host.Prefab("MelbeVik_SwampTowerVinePlant"), At, Quaternion.identity);
        var vine = WaitForVine("MelbeVik_SwampTowerVine");
        Loop.Run(1.5f);
        // Uncultivated swamp ground still allows all three fruit for this vine.
        Assert.Contains("1 / 3 fruit ripened", vine.GetHoverText());
        AssertGiant(vine, false);

        HarvestAll(player, vine, "MelbeVik_Pumpkin", 3);
        // Plant Easily is loaded but the swamp tower vine is not replanted, so the player's seed
        // is left.
        Assert.Empty(Host.Live<Plant>(Pumpkin));
        Assert.Equal(1, Count(player, Seeds));
    }
}

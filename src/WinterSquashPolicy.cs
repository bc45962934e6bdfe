/*
 * Holds the winter squash prefab names. OwnPlant matches the two plant names, and PlantForHarvest
 * maps each pickable to the plant that grows it, returning null for any other name.
 */
namespace MelbeVik
{
public static class WinterSquashPolicy
{
    public const string Fruit = "MelbeVik_WinterSquash";
    public const string Seed = "MelbeVik_WinterSquashSeeds";
    public const string FruitPlant = "MelbeVik_WinterSquashPlant";
    public const string SeedPlant = "MelbeVik_WinterSquashSeedPlant";
    public const string FruitPickable = "MelbeVik_WinterSquashHarvest";
    public const string SeedPickable = "MelbeVik_WinterSquashSeedHarvest";
    public const string Wild = "MelbeVik_WildWinterSquash";
    public static bool OwnPlant(string name) { return name == FruitPlant || name == SeedPlant; }
    public static string PlantForHarvest(string name)
    {
        return name == FruitPickable ? FruitPlant : name == SeedPickable ? SeedPlant : null;
    }
}
}

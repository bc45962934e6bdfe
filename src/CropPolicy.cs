/*
 * Holds the prefab names for this mod's crops and maps each harvest object name to the plant that
 * grows it.
 */
namespace MelbeVik
{
    public static class CropPolicy
    {
        public const string Seed = "MelbeVik_Seeds";
        public const string Fruit = "MelbeVik_Pumpkin";
        public const string FruitPlant = "MelbeVik_FruitPlant";
        public const string SeedPlant = "MelbeVik_SeedPlant";
        public const string FruitPickable = "MelbeVik_FruitHarvest";
        public const string SeedPickable = "MelbeVik_SeedHarvest";
        public static bool OwnPlant(string n) { return n == FruitPlant || n == SeedPlant; }
        /// <summary>
        /// Returns null for any other name; MelbeVik_SeedHarvest gives MelbeVik_SeedPlant.
        /// </summary>
        public static string PlantForHarvest(string n) { return n == FruitPickable ? FruitPlant : n == SeedPickable ? SeedPlant : null; }
    }
}

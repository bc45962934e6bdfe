/*
 * Binds configuration entries, registers cloned prefabs for pumpkin and Green Kabocha crops, and
 * copies later config changes onto prefabs and loaded objects, all as one part of the plugin
 * class. Bind methods create the entries, Register methods build prefabs from native donors and
 * add them through PrefabManager, and Apply methods push the current values onto prefabs and scene
 * instances. Register methods read config values and each other's fields, so binding must come
 * first. RegisterWinterSquash must also run before RegisterVines and RegisterSeedPreparation,
 * which use winterPlant and winterSeed. Mountain tower squash is chosen by a seeded roll and
 * placed later by the zone owner, once per tower.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Random = UnityEngine.Random;

namespace MelbeVik
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Creates the Swamp tower seed and wild pumpkin entries; the two wild pumpkin entries are
        /// only read by ApplyAcquisition.
        /// </summary>
        private void BindAcquisition()
        {
            towerSeedsEnabled = Entry("Acquisition", "SwampTowerSeeds", true,
                "Seeds can appear once in newly generated verified Swamp ruined-tower chests. Existing chests are never refilled.");
            towerSeedChance = Entry("Acquisition", "SwampTowerSeedChance", .6f,
                "Independent chance per eligible fresh tower chest, without replacing native loot.",
                new AcceptableValueRange<float>(0f, 1f));
            towerSeedMinimum = Entry("Acquisition", "SwampTowerSeedsMinimum", 1, "Minimum starter seeds when selected.",
                new AcceptableValueRange<int>(1, 10));
            towerSeedMaximum = Entry("Acquisition", "SwampTowerSeedsMaximum", 3, "Maximum starter seeds; clamped to at least minimum.",
                new AcceptableValueRange<int>(1, 10));
            wildPumpkinsEnabled = Entry("Acquisition", "WildSwampPumpkins", true,
                "Legacy setting, retained for compatibility; random open-Swamp spawning no longer runs.");
            wildPumpkinChance = Entry("Acquisition", "WildSwampPumpkinZoneChance", .02f,
                "Legacy setting, retained for compatibility; pumpkins now spawn at eligible ruined towers only.",
                new AcceptableValueRange<float>(0f, .5f));
        }

        /// <summary>
        /// Builds the wild pumpkin from the cultivated pumpkin harvest prefab, so fruitHarvest must
        /// already exist.
        /// </summary>
        private void RegisterAcquisition()
        {
            wildPumpkin = Clone(WildPumpkinId, fruitHarvest);
            var pickable = wildPumpkin.GetComponent<Pickable>();
            // One fruit per pick, whatever the cultivated yield is.
            pickable.m_amount = 1;
            // A zero respawn time makes this a one-shot pickup rather than one that regrows.
            pickable.m_respawnTimeMinutes = 0f;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(wildPumpkin, false));
            ApplyAcquisition();
        }

        private void ApplyAcquisition()
        {
            // Returns silently until the zone system exists, the wild prefab is built and the
            // config is bound, so calling it early does nothing.
            if (!ZoneSystem.instance || !wildPumpkin || wildPumpkinsEnabled == null) return;
            var zones = ZoneSystem.instance.m_vegetation;
            // Looks up an existing entry by name so repeated calls update one entry instead of
            // adding duplicates.
            var veg = zones.FirstOrDefault(v => v.m_name == WildPumpkinId);
            if (veg == null)
            {
                veg = new ZoneSystem.ZoneVegetation
                {
                    m_name = WildPumpkinId,
                    m_prefab = wildPumpkin,
                    m_biome = Heightmap.Biome.Swamp,
                    m_biomeArea = Heightmap.BiomeArea.Everything,
                    m_min = 0f,
                    m_groupSizeMin = 1,
                    m_groupSizeMax = 1,
                    m_minAltitude = .15f,
                    m_maxAltitude = 15f,
                    m_maxTilt = 25f,
                    m_blockCheck = true,
                    m_forcePlacement = false,
                    m_scaleMin = 1f,
                    m_scaleMax = 1f
                };
                zones.Add(veg);
            }
            // The entry stays registered but always disabled, whatever wildPumpkinsEnabled holds;
            // only the stored chance follows the config.
            veg.m_enable = false;
            veg.m_max = wildPumpkinChance.Value;
        }

        private void BindWinterSquash()
        {
            winterGrowMin = Entry("Winter Squash Farming", "GrowthSecondsMin", 4000f,
                "Initial Green Kabocha growth minimum. Plant Everything may override.",
                new AcceptableValueRange<float>(30f, 86400f));
            // The clamp is done in ApplyWinterPlant and ApplyVinePlant with Math.Max, not by this
            // range.
            winterGrowMax = Entry("Winter Squash Farming", "GrowthSecondsMax", 5000f,
                "Maximum growth time, clamped no lower than minimum.", new AcceptableValueRange<float>(30f, 86400f));
            winterRadius = Entry("Winter Squash Farming", "GrowRadius", .7f,
                "Native spacing radius in metres.", new AcceptableValueRange<float>(.3f, 3f));
            winterFruitYield = Entry("Winter Squash Farming", "SquashPerHarvest", 1,
                "Base cultivated fruit yield; native world modifiers and farming bonuses still apply.",
                new AcceptableValueRange<int>(1, 20));
            winterSeedYield = Entry("Winter Squash Farming", "SeedsPerHarvest", 3,
                "Seeds extracted per Green Kabocha at the Preparation Table. Existing saved seed crops keep this base yield.",
                new AcceptableValueRange<int>(1, 50));
            // Winter acquisition entries are bound here, so they exist whenever the squash
            // settings do.
            BindWinterAcquisition();
        }

        /// <summary>
        /// Builds the seed and fruit items, two harvests, two plants and a one-shot wild harvest
        /// for mountain towers.
        /// </summary>
        private void RegisterWinterSquash()
        {
            winterSeed = CreateItem("MelbeVik_WinterSquashSeeds", "CarrotSeeds", "Green Kabocha seeds", "Plant with a Cultivator in cultivated soil. Tolerates the cold of the Mountains.", "WinterSeedItem", "WinterSeedIcon", .1f);
            winterFruit = CreateItem("MelbeVik_WinterSquash", "CarrotSeeds", "Green Kabocha", "A rounded Green Kabocha found in sunken Mountain towers. Cook at an upgraded cauldron, or prepare it at a Preparation Table to recover seeds.", "WinterSquashItem", "WinterSquashIcon", 2f);
            var carrot = Native("sapling_carrot");
            var seedSource = Native("sapling_seedcarrot");
            // The first grown prefab of each native sapling is the art and Pickable donor; this
            // throws if the donor has none.
            var carrotHarvest = carrot.GetComponent<Plant>().m_grownPrefabs[0];
            var seedHarvest = seedSource.GetComponent<Plant>().m_grownPrefabs[0];
            // Yields are read once at registration; ApplyWinterSquashBalance refreshes them later.
            winterHarvest = CreateHarvest("MelbeVik_WinterSquashHarvest", carrotHarvest, winterFruit, "WinterMature_Healthy", winterFruitYield.Value);
            winterSeedHarvest = CreateHarvest("MelbeVik_WinterSquashSeedHarvest", seedHarvest, winterSeed, "WinterSeedMature_Healthy", winterSeedYield.Value);
            // The main plant is sown from seeds and yields fruit; the seed plant below is sown
            // from a fruit and yields seeds, which closes the crop loop.
            winterPlant = CreatePlant("MelbeVik_WinterSquashPlant", carrot, winterSeed, winterHarvest, "Green Kabocha", "Grow Green Kabocha on cultivated soil in Meadows, Black Forest, Plains or Mountains.", "WinterFlowering", "WinterGrowing", "WinterSeedIcon", false);
            winterSeedPlant = CreatePlant("MelbeVik_WinterSquashSeedPlant", seedSource, winterFruit, winterSeedHarvest, "Green Kabocha seed crop", "Grow an older Green Kabocha to replenish seeds. Cold-hardy; needs cultivated soil and open sky.", "WinterSeedGrowing", "WinterSeedMature", "WinterSquashIcon", false);
            foreach (var plantObject in new[] { winterPlant, winterSeedPlant })
            {
                var plant = plantObject.GetComponent<Plant>();
                // Replaces the donor's biome mask on both plants, adding the Mountains, and lets
                // them tolerate cold.
                plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mountain;
                plant.m_tolerateCold = true;
            }
            // The wild copy is the object ResolveWinterTower spawns in towers; like the wild
            // pumpkin it gives one fruit and does not regrow.
            wildWinterSquash = Clone("MelbeVik_WildWinterSquash", winterHarvest);
            var wild = wildWinterSquash.GetComponent<Pickable>();
            wild.m_amount = 1;
            wild.m_respawnTimeMinutes = 0f;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(wildWinterSquash, false));
        }

        /// <summary>
        /// Copies current yields and growth settings onto the prefabs and onto matching objects
        /// already loaded in the scene.
        /// </summary>
        private void ApplyWinterSquashBalance()
        {
            if (!winterHarvest || !winterSeedHarvest) return;
            winterHarvest.GetComponent<Pickable>().m_amount = winterFruitYield.Value;
            winterSeedHarvest.GetComponent<Pickable>().m_amount = winterSeedYield.Value;
            // When Plant Everything reports that it overrides growth, grow time and radius are
            // left to it, but yields below are still applied.
            if (!Compatibility.PlantEverythingOverrides())
            {
                foreach (var active in new[] { winterPlant, winterSeedPlant }) ApplyWinterPlant(active.GetComponent<Plant>());
                // Only plants loaded right now are found; each is matched by prefab name through
                // WinterSquashPolicy.OwnPlant.
                foreach (var instance in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
                    if (WinterSquashPolicy.OwnPlant(Utils.GetPrefabName(instance.gameObject))) ApplyWinterPlant(instance);
            }
            // Live harvests are matched by exact prefab name, so the two harvest names must stay
            // in step with RegisterWinterSquash.
            foreach (var pickable in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
            {
                var name = Utils.GetPrefabName(pickable.gameObject);
                if (name == "MelbeVik_WinterSquashHarvest") pickable.m_amount = winterFruitYield.Value;
                else if (name == "MelbeVik_WinterSquashSeedHarvest") pickable.m_amount = winterSeedYield.Value;
            }
        }

        /// <summary>
        /// Writes min and max grow time and spacing. With min 5000 and max 4000, both times become
        /// 5000.
        /// </summary>
        private void ApplyWinterPlant(Plant plant)
        {
            plant.m_growTime = winterGrowMin.Value;
            plant.m_growTimeMax = Math.Max(winterGrowMin.Value, winterGrowMax.Value);
            plant.m_growRadius = winterRadius.Value;
        }

        private void BindWinterFoods()
        {
            // Each cost is paired by index with its description; ApplyWinterFoodBalance writes
            // cost i onto recipe resource i, so the order must follow the ingredient list in
            // RegisterWinterFoods.
            winterSoup = BindFood("Golden Squash Soup", 25f, 78f, new[] { 1, 2 }, new[] { "Green Kabocha per portion.", "Onions per portion." }, 1800f, 2f);
            winterHotpot = BindFood("Hunters Squash Hotpot", 78f, 25f, new[] { 1, 1, 3 }, new[] { "Green Kabocha per portion.", "Raw wolf meat per portion.", "Red mushrooms per portion." }, 1800f, 4f);
            winterHoneyBramble = BindFood("Honey Bramble Squash", 45f, 45f, new[] { 1, 1, 3 }, new[] { "Green Kabocha per portion.", "Honey per portion.", "Raspberries per portion." }, 1800f, 3f);
        }

        private void RegisterWinterFoods()
        {
            RegisterFood(winterSoup, WinterSoupId, "Golden squash soup", "Golden Green Kabocha simmered with onion. A warming bowl for the mountain road.", "WinterSoup", new[] { "MelbeVik_WinterSquash", "Onion" });
            RegisterFood(winterHotpot, WinterHotpotId, "Hunter's squash hotpot", "Green Kabocha, wolf meat and mushrooms in a hearty mountain hotpot.", "WinterHotpot", new[] { "MelbeVik_WinterSquash", "WolfMeat", "Mushroom" });
            RegisterFood(winterHoneyBramble, WinterHoneyBrambleId, "Honey-bramble squash", "Tender Green Kabocha glazed with honey and bright raspberries.", "WinterHoneyBramble", new[] { "MelbeVik_WinterSquash", "Honey", "Raspberry" });
            // All three recipes need station level 3, the upgraded cauldron named in the fruit
            // description.
            foreach (var food in new[] { winterSoup, winterHotpot, winterHoneyBramble }) food.recipe.m_minStationLevel = 3;
            winterFruit.GetComponent<ItemDrop>().m_itemData.m_shared.m_description = "A rounded Green Kabocha found in sunken Mountain towers. Cook at an upgraded cauldron, or prepare it at a Preparation Table to recover seeds.";
        }

        /// <summary>
        /// Copies health, stamina, duration, regen and ingredient amounts from config onto each
        /// food's shared item data and recipe.
        /// </summary>
        private void ApplyWinterFoodBalance()
        {
            foreach (var food in new[] { winterSoup, winterHotpot, winterHoneyBramble })
            {
                // Foods not yet bound or registered are skipped, so this can run before
                // RegisterWinterFoods.
                if (food == null || !food.item || !food.recipe) continue;
                var shared = food.item.GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_food = food.health.Value;
                shared.m_foodStamina = food.stamina.Value;
                shared.m_foodBurnTime = food.duration.Value;
                shared.m_foodRegen = food.regen.Value;
                // Assumes the recipe has at least as many resources as there are cost entries.
                for (var i = 0; i < food.costs.Length; i++) food.recipe.m_resources[i].m_amount = food.costs[i].Value;
            }
        }

        /// <summary>
        /// Adds Preparation Table recipes that turn one pumpkin or one Green Kabocha into seeds.
        /// </summary>
        private void RegisterSeedPreparation()
        {
            pumpkinSeedPreparation = AddKitchenRecipe(seed, "piece_preptable", new[] { "MelbeVik_Pumpkin" });
            kabochaSeedPreparation = AddKitchenRecipe(winterSeed, "piece_preptable", new[] { "MelbeVik_WinterSquash" });
            ApplySeedPreparationBalance();
        }

        private void ApplySeedPreparationBalance()
        {
            // The recipe output is the seed yield; with SeedsPerHarvest at 3, one Green Kabocha
            // makes 3 seeds.
            if (pumpkinSeedPreparation) pumpkinSeedPreparation.m_amount = SeedYield.Value;
            if (kabochaSeedPreparation) kabochaSeedPreparation.m_amount = winterSeedYield.Value;
        }

        /// <summary>
        /// Identifies seed recipes by exact name, and only when the recipe and its item are
        /// present; the list also covers Crookneck and Honeynut recipes.
        /// </summary>
        internal static bool IsSeedPreparation(Recipe recipe)
        {
            return recipe && recipe.m_item && (recipe.name == "Recipe_MelbeVik_Seeds" ||
                recipe.name == "Recipe_MelbeVik_WinterSquashSeeds" || recipe.name == "Recipe_MelbeVik_CrookneckSeeds" ||
                recipe.name == "Recipe_MelbeVik_HoneynutSeeds");
        }

        private void BindVines()
        {
            vineExtraGrowth = Entry("Staged Vines", "ExtraFruitGrowthFraction", .5f,
                "Each extra fruit needs this fraction of the effective initial growth time. One to three fruit slots, fixed capacity at first maturity; native yield modifiers still apply.",
                new AcceptableValueRange<float>(.1f, 3f));
        }

        /// <summary>
        /// Variety 0 is the pumpkin vine and 1 the Green Kabocha vine; the same numbers select art
        /// and settings throughout.
        /// </summary>
        private void RegisterVines()
        {
            pumpkinVine = CreateVineRoot(0, fruitHarvest, fruit);
            kabochaVine = CreateVineRoot(1, winterHarvest, winterFruit);
            pumpkinVinePlant = CreatePlant("MelbeVik_PumpkinVinePlant", Native("sapling_carrot"), seed, pumpkinVine,
                "Pumpkin vine", "One seed grows a finite vine. With extra room and time, up to three fruit ripen separately.",
                "VinePumpkinInitialFlowering", "VinePumpkinInitialGrowing", "SeedIcon", true);
            kabochaVinePlant = CreatePlant("MelbeVik_KabochaVinePlant", Native("sapling_carrot"), winterSeed, kabochaVine,
                "Green Kabocha vine", "A cold-hardy finite vine. Up to three separate fruit with extra room and time. Yellow streaks mark ripe fruit.",
                "VineKabochaInitialFlowering", "VineKabochaInitialGrowing", "WinterSeedIcon", true);
            var kabochaPlant = kabochaVinePlant.GetComponent<Plant>();
            // Copies the biome mask from winterPlant, which therefore must already be registered.
            kabochaPlant.m_biome = winterPlant.GetComponent<Plant>().m_biome;
            kabochaPlant.m_tolerateCold = true;
            RegisterBiomeVines();
        }

        /// <summary>
        /// Turns a harvest donor into a vine root holding three fruit slots, each with branch,
        /// young, ripe and flower art, all hidden at first.
        /// </summary>
        private GameObject CreateVineRoot(int variety, GameObject donor, GameObject output)
        {
            var root = Clone(VinePolicy.Root(variety), donor);
            OriginalArt.HideDonor(root);
            // The root loses its own Pickable; picking is handled per slot through the VineFruit
            // targets added below.
            UnityEngine.Object.DestroyImmediate(root.GetComponent<Pickable>());
            // All donor colliders, including those on inactive children, are removed and replaced
            // by one small capsule at the base.
            foreach (var donorCollider in root.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(donorCollider);
            var colliderRoot = root.AddComponent<CapsuleCollider>();
            colliderRoot.radius = .16f;
            colliderRoot.height = .24f;
            colliderRoot.center = Vector3.up * .12f;
            var data = root.AddComponent<GourdVine>();
            data.Variety = variety;
            data.Output = output;
            // Keeps the donor's Pickable, not the clone's one destroyed above, as the source of
            // harvest settings.
            data.HarvestSettings = donor.GetComponent<Pickable>();
            var prefix = variety == 0 ? "VinePumpkin" : "VineKabocha";
            data.Branches = new GameObject[3]; data.Ripe = new GameObject[3]; data.Young = new GameObject[3]; data.Flowers = new GameObject[3]; data.Targets = new VineFruit[3];
            for (var slot = 0; slot < 3; slot++)
            {
                // Varieties 2 and 3 use their own branch art names; 0 and 1 use the prefix chosen
                // above.
                data.Branches[slot] = OriginalArt.Add(root, (variety == 3 ? "VineHoneynut" : variety == 2 ? "VineCrookneck" : prefix) + (slot + 1));
                data.Branches[slot].SetActive(false);
                var fruitRoot = new GameObject("FruitSlot" + slot);
                fruitRoot.layer = root.layer;
                fruitRoot.transform.SetParent(root.transform, false);
                // Slot positions come from VinePolicy.Slots, raised by 2 cm.
                fruitRoot.transform.localPosition = VinePolicy.Slots[slot] + Vector3.up * .02f;
                var collider = fruitRoot.AddComponent<CapsuleCollider>();
                collider.radius = .22f;
                collider.height = .42f;
                collider.center = Vector3.up * .2f;
                var target = fruitRoot.AddComponent<VineFruit>();
                target.Root = data;
                target.Slot = slot;
                data.Targets[slot] = target;
                data.Ripe[slot] = new GameObject("Ripe fruit stage");
                data.Ripe[slot].transform.SetParent(fruitRoot.transform, false);
                var mature = OriginalArt.Add(data.Ripe[slot], variety == 2 ? "CrookneckOnVineRipe" : variety == 1 ? "WinterSquashItem" : variety == 0 ? "PumpkinItem" : "HoneynutItem");
                // Only the pumpkin's ripe fruit gets this small sideways offset inside its slot.
                if (variety == 0) mature.transform.localPosition = new Vector3(-.055f, 0f, .075f);
                OriginalArt.Add(data.Ripe[slot], variety < 2 ? (prefix + "RipeStem") : variety == 2 ? "CrookneckRipeStem" : "HoneynutRipeStem");
                data.Young[slot] = new GameObject("Young fruit stage");
                data.Young[slot].transform.SetParent(fruitRoot.transform, false);
                OriginalArt.Add(data.Young[slot], variety < 2 ? (prefix + "Unripe") : variety == 2 ? "CrookneckOnVineYoung" : "HoneynutUnripe").transform.localScale = Vector3.one * .7f;
                OriginalArt.Add(data.Young[slot], variety < 2 ? (prefix + "YoungStem") : variety == 2 ? "CrookneckYoungStem" : "HoneynutYoungStem");
                // Slot 0 gets the central flower art; slots 1 and 2 use the variety's plain
                // flower.
                data.Flowers[slot] = OriginalArt.Add(fruitRoot, slot == 0 ? (variety == 1 ? "VineKabochaCenterFlower" : variety == 0 ? "VinePumpkinCenterFlower" : "VineSquashCenterFlower") : prefix + "Flower");
                // Every stage starts inactive and the slot collider disabled; nothing in this
                // method turns them on.
                data.Ripe[slot].SetActive(false); data.Young[slot].SetActive(false); data.Flowers[slot].SetActive(false);
                collider.enabled = false;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(root, false));
            return root;
        }

        /// <summary>
        /// Applies growth settings to the two vine prefabs and to loaded vine plants, unless Plant
        /// Everything overrides growth.
        /// </summary>
        private void ApplyVineBalance()
        {
            if (!pumpkinVinePlant || !kabochaVinePlant) return;
            if (!Compatibility.PlantEverythingOverrides())
            {
                foreach (var active in new[] { pumpkinVinePlant, kabochaVinePlant })
                    ApplyVinePlant(active.GetComponent<Plant>(), active == kabochaVinePlant);
                foreach (var instance in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
                    if (Utils.GetPrefabName(instance.gameObject) == "MelbeVik_PumpkinVinePlant" || Utils.GetPrefabName(instance.gameObject) == "MelbeVik_KabochaVinePlant")
                        ApplyVinePlant(instance, Utils.GetPrefabName(instance.gameObject) == "MelbeVik_KabochaVinePlant");
            }
        }

        private void ApplyVinePlant(Plant p, bool winter)
        {
            p.m_growTime = winter ? winterGrowMin.Value : GrowMin.Value;
            // The max is clamped to the min just written, so a max below the min collapses to the
            // min.
            p.m_growTimeMax = Math.Max(p.m_growTime, winter ? winterGrowMax.Value : GrowMax.Value);
            p.m_growRadius = winter ? winterRadius.Value : Radius.Value;
        }

        /// <summary>
        /// Each extra fruit takes the mean of min and max grow time times the configured fraction,
        /// never under one second. Kabocha at 4000 and 5000 with .5 gives 9000 × .5 × .5 = 2250
        /// seconds.
        /// </summary>
        internal float ExtraVineTime(int variety)
        {
            // Reads the prefab's current plant, so times set by Plant Everything are used when it
            // overrides.
            var plant = VinePlantPrefab(variety).GetComponent<Plant>();
            return Math.Max(1f, (plant.m_growTime + plant.m_growTimeMax) * .5f * vineExtraGrowth.Value);
        }

        internal float ExtraVineFraction => vineExtraGrowth.Value;
        /// <summary>
        /// 0 is the pumpkin vine, 1 the kabocha vine, 2 the crookneck plant, and any other value
        /// the honeynut plant.
        /// </summary>
        internal GameObject VinePlantPrefab(int variety) => variety == 2 ? crookneckPlant : variety == 1 ? kabochaVinePlant : variety == 0 ? pumpkinVinePlant : honeynutPlant;
        internal float VineRadius(int variety) => VinePlantPrefab(variety).GetComponent<Plant>().m_growRadius;

        private void BindGiantPumpkins()
        {
            // Counted per thousand new regular pumpkin vines; 0 turns off new giants and 1000
            // makes every one giant.
            GiantPumpkinsPerThousand = Entry("Farming", "GiantPumpkinsPerThousand", 1,
                "Chance per 1000 newly planted regular pumpkin vines for a giant central fruit. Existing plants do not reroll; zero disables new giants.",
                new AcceptableValueRange<int>(0, 1000));
        }

        private void BindWinterAcquisition()
        {
            fenringSeedChance = Entry("Winter Squash Acquisition", "FenringSeedChance", .01f,
                "Chance for a normal Fenring to drop exactly one Green Kabocha seed; 0 disables this source. Stars and world drop multipliers do not scale it.",
                new AcceptableValueRange<float>(0f, 1f));
            // The shaman entry lives in the Biome Squash section even though it is bound here.
            shamanSeedChance = Entry("Biome Squash Acquisition", "FulingShamanSeedChance", .01f,
                "Chance for a Fuling Shaman to drop 1-3 Crookneck seeds; no other Fuling drops them. Stars and world drop multipliers do not scale this range.",
                new AcceptableValueRange<float>(0f, 1f));
            winterTowersEnabled = Entry("Winter Squash Acquisition", "MountainTowerSquash", true,
                "One-shot Green Kabocha may grow inside newly generated sunken Mountain towers. Existing explored towers are not changed.");
            winterTowerChance = Entry("Winter Squash Acquisition", "MountainTowerChance", .25f,
                "Chance for one harvestable Green Kabocha per eligible new tower. Blocked or missing ground can reject placement.",
                new AcceptableValueRange<float>(0f, 1f));
        }

        /// <summary>
        /// A location qualifies only when its biome mask includes Mountain, its prefab name is
        /// listed and it spawns in Full or Ghost mode.
        /// </summary>
        internal static bool EligibleWinterTower(ZoneSystem.ZoneLocation location, ZoneSystem.SpawnMode mode)
        {
            return location != null && (location.m_biome & Heightmap.Biome.Mountain) != 0 &&
                WinterTowerLocations.Contains(location.m_prefabName) &&
                (mode == ZoneSystem.SpawnMode.Full || mode == ZoneSystem.SpawnMode.Ghost);
        }

        /// <summary>
        /// The roll is seeded by the world seed XOR the name's stable hash and a fixed constant, so
        /// a given tower always gets the same answer. At chance .25 it passes when NextDouble is
        /// below .25; chance 0 never rolls.
        /// </summary>
        internal bool SelectWinterTower(string location, int seed)
        {
            return Ready && winterTowersEnabled.Value && winterTowerChance.Value > 0f &&
                WinterTowerLocations.Contains(location) && new System.Random(seed ^ location.GetStableHashCode() ^ 1462850385).NextDouble() < winterTowerChance.Value;
        }

        internal void ResolveWinterTower(LocationProxy proxy, ZNetView view)
        {
            // Only the owner of a tower whose marker is 1, meaning pending, goes on.
            if (!Ready || !view || !view.IsOwner() || view.GetZDO() == null || view.GetZDO().GetInt(WinterTowerMarker) != 1) return;
            var zdo = view.GetZDO();
            // Locations other than MountainWell1 return here and keep marker 1.
            if (zdo.GetInt(ZDOVars.s_location) != "MountainWell1".GetStableHashCode()) return;
            // The marker moves to 2 before anything is spawned, so a disabled setting, missing
            // prefab, failed placement or exception still never leads to a retry.
            zdo.Set(WinterTowerMarker, 2);
            if (!winterTowersEnabled.Value || !wildWinterSquash) return;
            // Instantiate runs component code that may draw from UnityEngine.Random; the shared
            // state is restored in finally so surrounding generation sees no change.
            var previous = Random.state;
            try
            {
                // Seeded from the tower's stored seed: the first draw picks a starting anchor from
                // 0 to 3, the second a yaw from 0 to 359 degrees.
                var generation = new System.Random(zdo.GetInt(ZDOVars.s_seed) ^ 1462850385);
                if (TryWinterTowerPosition(proxy.transform.position, proxy.transform.rotation, generation.Next(4), out var at))
                    Instantiate(wildWinterSquash, at, proxy.transform.rotation * Quaternion.Euler(0f, generation.Next(360), 0f));
            }
            catch (System.Exception ex) { Logger.LogError("Winter squash tower addition skipped: " + ex); }
            finally { Random.state = previous; }
        }

        /// <summary>
        /// Searches four ground points about 5 m below the tower, at ±1.2 m on each axis in the
        /// tower's rotation, starting with anchor start and wrapping; start 2 tries anchors 2, 3,
        /// 0, 1.
        /// </summary>
        internal static bool TryWinterTowerPosition(Vector3 pos, Quaternion rot, int start, out Vector3 at)
        {
            var anchors = new[] { new Vector3(-1.2f, -5f, -1.2f), new Vector3(1.2f, -5f, -1.2f), new Vector3(-1.2f, -5f, 1.2f), new Vector3(1.2f, -5f, 1.2f) };
            var ground = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            var blocked = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small");
            // Syncs transforms so colliders of a freshly placed tower are seen by the physics
            // queries below.
            Physics.SyncTransforms();
            for (var i = 0; i < anchors.Length; i++)
            {
                // Casts down 10 m from 2 m above each anchor and rejects no hit, slopes whose
                // normal y is under .75, ground above pos.y minus 5, and ground within .1 m of
                // water level.
                if (!Physics.Raycast(pos + rot * anchors[(start + i) % anchors.Length] + Vector3.up * 2f, Vector3.down, out var hit, 10f, ground, QueryTriggerInteraction.Ignore) ||
                    hit.normal.y < .75f || hit.point.y > pos.y - 5f || hit.point.y <= ZoneSystem.instance.m_waterLevel + .1f) continue;
                // Lifts the point 1.5 cm, then takes it only if a short capsule above it touches
                // no piece or solid.
                at = hit.point + Vector3.up * .015f;
                if (!Physics.CheckCapsule(at + Vector3.up * .2f, at + Vector3.up * .32f, .18f, blocked, QueryTriggerInteraction.Ignore)) return true;
            }
            // On failure the output is the zero vector and must not be used.
            at = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Returns nine candidate points: the centre, four shifted along an axis and four diagonal.
        /// With x 0, z 0 and shift .5, the first three are (0,0), (.5,0) and (−.5,0).
        /// </summary>
        private static Vector2[] Slot(float x, float z, float shift)
        {
            return new[]
            {
                new Vector2(x, z), new Vector2(x + shift, z), new Vector2(x - shift, z), new Vector2(x, z + shift), new Vector2(x, z - shift),
                new Vector2(x + shift, z + shift), new Vector2(x - shift, z - shift), new Vector2(x - shift, z + shift), new Vector2(x + shift, z - shift)
            };
        }

        /// <summary>
        /// Rolls below 11 give 3 landmarks, 11 to 32 give 2, anything higher gives 1; a roll of 20
        /// gives 2.
        /// </summary>
        internal static int LandmarkCount(int roll) => roll < 11 ? 3 : roll < 33 ? 2 : 1;

        /// <summary>
        /// Maps a landmark location name to its biome, and unknown names to None.
        /// </summary>
        internal static Heightmap.Biome LandmarkBiome(string name)
        {
            return name == "MountainWell1" ? Heightmap.Biome.Mountain
                : name == "Ruin3" ? Heightmap.Biome.Plains
                : name == "SwampWell1" || VerifiedSwampTowerLocations.Contains(name) ? Heightmap.Biome.Swamp
                : Heightmap.Biome.None;
        }
    }
}

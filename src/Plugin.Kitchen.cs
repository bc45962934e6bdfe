/*
 * Binds the configuration for the kitchen foods, the carved pumpkin lantern, the meads and the
 * biome squash, then registers their items, recipes, pieces and status effects through Jotunn's
 * managers. The Bind methods must run before the Register methods, because registration writes
 * prefabs and recipes into the FoodBalance objects and fields that binding creates.
 * ApplyKitchenBalance can then copy the live config values onto item shared data, recipe amounts
 * and lantern fireplaces. Recipes start every ingredient at amount one, and the cost entries
 * overwrite them by matching index. State is shared through fields of the partial Plugin class.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MelbeVik
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each default cost becomes an "IngredientNAmount" entry, numbered from one. Without
        /// ingredientLabels the description is chosen by position and section. For Venison Stew
        /// {1,1,1} the labels are pumpkins, raw deer meat and mushrooms, and for Honeyed Mash {1,2}
        /// they are pumpkins and honey. When ingredientLabels is given, it must have at least as
        /// many entries as costs.
        /// </summary>
        private FoodBalance BindFood(string section, float health, float stamina, int[] costs, string[] ingredientLabels = null, float duration = 1200f, float regen = 2f) => new FoodBalance
        {
            health = Entry(section, "Health", health, "Initial food health bonus.", new AcceptableValueRange<float>(1f, 100f)),
            stamina = Entry(section, "Stamina", stamina, "Initial food stamina bonus.", new AcceptableValueRange<float>(1f, 100f)),
            duration = Entry(section, "DurationSeconds", duration, "Food duration in seconds.", new AcceptableValueRange<float>(60f, 3600f)),
            regen = Entry(section, "HealthRegen", regen, "Native food health regeneration.", new AcceptableValueRange<float>(1f, 10f)),
            costs = costs.Select((n, i) => Entry(section, "Ingredient" + (i + 1) + "Amount", n, ingredientLabels != null ? ingredientLabels[i] : i == 0 ? "Pumpkins per serving." : section == "Honeyed Mash" ? "Honey per serving." : i == 1 ? "Raw deer meat per serving." : "Mushrooms per serving.", new AcceptableValueRange<int>(1, 20))).ToArray()
        };

        /// <summary>
        /// Only Oven Roasted Seeds overrides the 1200-second duration, and all three foods keep the
        /// default regen of 2. The cost arrays must line up with the ingredient order later passed
        /// to RegisterFood, or to RegisterOvenSeeds for the seeds.
        /// </summary>
        private void BindKitchen()
        {
            mash = BindFood("Honeyed Mash", 14f, 42f, new[] { 1, 2 });
            stew = BindFood("Venison Stew", 40f, 14f, new[] { 1, 1, 1 });
            roasted = BindFood("Oven Roasted Seeds", 28f, 28f, new[] { 3, 1 }, new[] { "Raw planting seeds per prepared serving.", "Woodland herb blend (SpiceForests) from the Bog Witch per prepared serving." }, 1800f);
            carveCost = Entry("Lantern", "PumpkinsToCarve", 1, "Pumpkins consumed at a level-one workbench for one reusable carved pumpkin.", new AcceptableValueRange<int>(1, 20));
            maxFuel = Entry("Lantern", "MaximumResin", 6, "Maximum resin capacity. Placement always starts empty; dismantling discards fuel.", new AcceptableValueRange<int>(1, 20));
            fuelSeconds = Entry("Lantern", "SecondsPerResin", 20000f, "Native burn time per resin. No resin is returned on dismantling.", new AcceptableValueRange<float>(60f, 86400f));
        }

        /// <summary>
        /// Builds a one-output recipe with one requirement per ingredient name, in the given order,
        /// each at amount 1 and not recoverable. Callers later overwrite these amounts by index, so
        /// the ingredient order is the contract. A failed registration throws instead of returning
        /// a half-registered recipe.
        /// </summary>
        private Recipe AddKitchenRecipe(GameObject item, string station, params string[] ingredients)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = 1;
            recipe.m_craftingStation = Native(station).GetComponent<CraftingStation>();
            recipe.m_resources = ingredients.Select(n => new Piece.Requirement { m_resItem = Native(n).GetComponent<ItemDrop>(), m_amount = 1, m_recover = false }).ToArray();
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false))) throw new Exception("Recipe registration " + recipe.name);
            return recipe;
        }

        /// <summary>
        /// Clones a consumable from the CarrotSeeds prefab, using the model name plus "Icon" as the
        /// icon. It stores both the item and its cauldron recipe on the FoodBalance so
        /// ApplyKitchenBalance can write config values into them later.
        /// </summary>
        private void RegisterFood(FoodBalance b, string id, string label, string description, string model, params string[] ingredients)
        {
            b.item = CreateItem(id, "CarrotSeeds", label, description, model, model + "Icon", 1f);
            ItemDrop.ItemData.SharedData shared = b.item.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_maxStackSize = 10;
            shared.m_foodEatAnimTime = 1f;
            b.recipe = AddKitchenRecipe(b.item, "piece_cauldron", ingredients);
        }

        /// <summary>
        /// Roasted seeds must be registered before RegisterOvenSeeds, because that call renames the
        /// item's model child and rewrites the recipe that RegisterFood just stored.
        /// </summary>
        private void RegisterKitchen()
        {
            RegisterFood(mash, MashId, "Honeyed pumpkin mash", "Earthy pumpkin sweetened with honey. A warming meal for a long day.", "HoneyedMash", "MelbeVik_Pumpkin", "Honey");
            RegisterFood(stew, StewId, "Pumpkin & venison stew", "Pumpkin, venison and mushrooms simmered into a hearty stew.", "VenisonStew", "MelbeVik_Pumpkin", "DeerMeat", "Mushroom");
            RegisterFood(roasted, RoastedSeedsId, "Roasted pumpkin seeds", "A handful of toasted pumpkin seeds. A simple snack for the road; these seeds can no longer be planted.", "RoastedSeeds", "MelbeVik_Seeds");
            RegisterOvenSeeds();
            ItemDrop.ItemData.SharedData snack = roasted.item.GetComponent<ItemDrop>().m_itemData.m_shared;
            snack.m_maxStackSize = 20;
            snack.m_weight = 0.2f;

            // The carved pumpkin is a plain item crafted at a workbench from one pumpkin.
            // ApplyKitchenBalance later sets that single requirement from carveCost.
            carved = CreateItem(CarvedId, "CarrotSeeds", "Carved pumpkin", "A hollow pumpkin with a candle. Place with a Hammer, then add resin. Dismantling returns this pumpkin, but discards fuel.", "CarvedLantern", "CarvedLanternIcon", 2f);
            carved.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 10;
            carvingRecipe = AddKitchenRecipe(carved, "piece_workbench", "MelbeVik_Pumpkin");

            // The lantern piece starts from the native jack-o-turnip piece, so it inherits its
            // Piece, WearNTear and Fireplace components, which are then retuned below.
            lantern = Clone(LanternId, Native("piece_jackoturnip"));
            OriginalArt.HideDonor(lantern);
            GameObject model = OriginalArt.Add(lantern, "CarvedLantern");
            // Trigger colliders stay in place and every solid collider is removed. A capsule 0.38
            // tall, centred 0.19 up, then spans from the piece's origin to 0.38 above it.
            foreach (Collider col in lantern.GetComponentsInChildren<Collider>(true))
                if (!col.isTrigger) UnityEngine.Object.DestroyImmediate(col);
            CapsuleCollider capsule = lantern.AddComponent<CapsuleCollider>();
            capsule.radius = 0.24f; capsule.height = 0.38f; capsule.center = Vector3.up * 0.19f;
            Piece piece = lantern.GetComponent<Piece>();
            piece.m_enabled = true; piece.m_name = "Pumpkin lantern"; piece.m_description = "A carved pumpkin candle lantern. Add resin after placement; dismantling returns the carved pumpkin and discards fuel.";
            piece.m_icon = OriginalArt.Icon("CarvedLanternIcon");
            // m_recover is true so dismantling gives back the carved pumpkin, while fuel is not
            // returned.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = carved.GetComponent<ItemDrop>(), m_amount = 1, m_recover = true } };
            WearNTear wnt = lantern.GetComponent<WearNTear>();
            // All wear states point at the one added model, so damage never swaps in the donor's
            // visuals.
            wnt.m_new = wnt.m_worn = wnt.m_broken = model;
            wnt.m_wet = null;
            wnt.m_fragmentRoots = new[] { model };
            wnt.m_burnable = false;
            Fireplace f = lantern.GetComponent<Fireplace>();
            f.m_name = "Pumpkin lantern";
            // With zero start fuel a placed lantern starts empty. Nulling the fire prefab and the
            // ignite interval removes the donor's ignition behaviour.
            f.m_startFuel = 0f; f.m_infiniteFuel = false; f.m_igniteInterval = 0f; f.m_firePrefab = null;
            f.m_checkTerrainOffset = 0.16f; f.m_coverCheckOffset = 0.18f;
            f.m_enabledObject.transform.localPosition = Vector3.up * 0.13f;
            // The enabled fire object sits 0.13 above the origin. The light, flames and flare are
            // pulled onto that point, and the flames and flare are scaled to 0.22 and 0.35. The
            // root transform itself is skipped.
            foreach (Transform part in f.m_enabledObject.GetComponentsInChildren<Transform>(true))
            {
                if (part == f.m_enabledObject.transform) continue;
                if (part.name == "Point light") part.localPosition = Vector3.zero;
                else if (part.name == "flames (1)") { part.localPosition = Vector3.zero; part.localScale = Vector3.one * 0.22f; }
                else if (part.name == "flare") { part.localPosition = Vector3.zero; part.localScale = Vector3.one * 0.35f; }
            }
            foreach (Renderer r in f.m_enabledObject.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            // The lantern is added to the Hammer's piece table, and a failed registration throws.
            if (!PieceManager.Instance.AddPiece(new CustomPiece(lantern, "Hammer", false))) throw new Exception("Lantern registration");
        }

        /// <summary>
        /// Requires the Register methods to have filled item and recipe. Cost i is written to
        /// recipe requirement i. For roasted seeds, after RegisterOvenSeeds these are seeds ×3 and
        /// SpiceForests ×1, so changing Ingredient1Amount to 5 makes the recipe need five seeds.
        /// </summary>
        private void ApplyKitchenBalance()
        {
            foreach (FoodBalance b in new[] { mash, stew, roasted })
            {
                ItemDrop.ItemData.SharedData s = b.item.GetComponent<ItemDrop>().m_itemData.m_shared;
                s.m_food = b.health.Value; s.m_foodStamina = b.stamina.Value; s.m_foodBurnTime = b.duration.Value; s.m_foodRegen = b.regen.Value;
                for (int i = 0; i < b.costs.Length; i++) b.recipe.m_resources[i].m_amount = b.costs[i].Value;
            }
            // The carving recipe has exactly one requirement, the pumpkin, so index 0 is always
            // the carve cost.
            carvingRecipe.m_resources[0].m_amount = carveCost.Value;
            // Updates every loaded lantern Fireplace whose prefab name matches LanternId, plus the
            // registered prefab's own Fireplace, so both existing and future lanterns use the
            // current fuel limits.
            foreach (Fireplace f in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None).Where(f => Utils.GetPrefabName(f.gameObject) == LanternId).Concat(new[] { lantern.GetComponent<Fireplace>() }))
            {
                f.m_maxFuel = maxFuel.Value; f.m_secPerFuel = fuelSeconds.Value;
            }
        }

        /// <summary>
        /// The range only bounds the minutes from below at 1, so any positive int is accepted.
        /// </summary>
        private ConfigEntry<int> BindBerryRespawn(string section) => Entry(section, "RespawnMinutes", DefaultBerryRespawnMinutes, "Minutes after picking before fruit regrows on both wild and planted bushes of this kind. Restart Valheim after editing.", new AcceptableValueRange<int>(1, int.MaxValue));

        private void RegisterFarmBush(GameObject bush, GameObject berry, string label, string description, string icon, Heightmap.Biome nativeBiome, int berryCost)
        {
            // Reuses an existing Piece component when the bush already has one.
            Piece piece = bush.GetComponent<Piece>() ?? bush.AddComponent<Piece>();
            piece.m_name = label;
            piece.m_description = description;
            piece.m_icon = OriginalArt.Icon(icon);
            piece.m_enabled = true; piece.m_groundOnly = true; piece.m_cultivatedGroundOnly = false; piece.m_canBeRemoved = true;
            // Placement is limited to the native biome or Meadows. For example, Plains gives
            // Plains | Meadows.
            piece.m_onlyInBiome = nativeBiome | Heightmap.Biome.Meadows;
            // Placing costs the given number of berries, and those berries are not returned on
            // removal.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = berry.GetComponent<ItemDrop>(), m_amount = berryCost, m_recover = false } };
            PieceManager.Instance.AddPiece(new CustomPiece(bush, "Cultivator", false));
        }

        /// <summary>
        /// Turns roasted seeds into a two-step dish. The cauldron recipe now makes uncooked
        /// seasoned seeds, and the stone oven cooks those into the roasted food item.
        /// </summary>
        private void RegisterOvenSeeds()
        {
            preparedSeeds = CreateItem(PreparedSeedsId, "CarrotSeeds", "Seasoned pumpkin seeds", "Pumpkin seeds with Woodland herb blend from the Bog Witch. Bake in a stone oven; cannot be planted or eaten raw.", "RoastedSeeds", "RoastedSeedsIcon", 0.2f);
            preparedSeeds.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 20;
            // Cooked source uses the stone-oven attach point.
            preparedSeeds.transform.Find("RoastedSeeds").name = "attach_cook";
            roasted.item.transform.Find("RoastedSeeds").name = "attach_cook";
            // The recipe keeps its cauldron station but now outputs the prepared seeds instead of
            // the edible roasted item.
            roasted.recipe.m_item = preparedSeeds.GetComponent<ItemDrop>();
            // The ingredients are replaced outright, in the order that matches the roasted config
            // costs {3,1}. The amounts here are only defaults until ApplyKitchenBalance runs.
            roasted.recipe.m_resources = new[] { new Piece.Requirement { m_resItem = seed.GetComponent<ItemDrop>(), m_amount = 3 }, new Piece.Requirement { m_resItem = Native("SpiceForests").GetComponent<ItemDrop>(), m_amount = 1 } };
            roasted.item.GetComponent<ItemDrop>().m_itemData.m_shared.m_description = "Oven-roasted pumpkin seeds with Woodland herb blend. Balanced nourishment for the road.";
            AddOvenConversion(Native("piece_oven").GetComponent<CookingStation>());
        }

        /// <summary>
        /// Does nothing unless both objects exist and the station's prefab name is exactly
        /// "piece_oven".
        /// </summary>
        private void AddOvenConversion(CookingStation oven)
        {
            if (!preparedSeeds || !oven || Utils.GetPrefabName(oven.gameObject) != "piece_oven") return;
            // Any earlier conversion from the prepared seeds is removed by name first, so repeated
            // calls leave one entry with a 50-second cook time.
            oven.m_conversion.RemoveAll(c => c.m_from && c.m_from.name == PreparedSeedsId);
            oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = preparedSeeds.GetComponent<ItemDrop>(), m_to = roasted.item.GetComponent<ItemDrop>(), m_cookTime = 50f });
        }

        /// <summary>
        /// The latte is brewed as a mead base at the mead cauldron and then fermented. One base
        /// yields six lattes, according to the conversion added below.
        /// </summary>
        private void RegisterLatte()
        {
            latteBase = CreateItem(LatteBaseId, "CarrotSeeds", "Mead base: Pumpkin spice latte", MeadBaseDescription, "PumpkinSpiceMeadBase", "PumpkinSpiceMeadBaseIcon", 1f);
            latte = CreateItem(LatteId, "CarrotSeeds", "Pumpkin spice latte", "A warm orange glow and 25% slower existing Rested drain for 10 minutes.", "PumpkinSpiceLatte", "PumpkinSpiceLatteIcon", 0.5f);
            // LatteMotes is attached to the "attach" child, so the prefab must have that child or
            // this line throws.
            latte.transform.Find("attach").gameObject.AddComponent<LatteMotes>();
            // Display glow kept as a child of the attach bone.
            GameObject glow = new GameObject("MelbeVik_LatteDisplayGlow");
            // Passing false keeps local coordinates, so the light sits 0.16 above the attach point
            // rather than at a world position.
            glow.transform.SetParent(latte.transform.Find("attach"), false);
            glow.transform.localPosition = Vector3.up * 0.16f;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.5f, 0.06f);
            light.intensity = 1.82f; light.range = 3.2f; light.shadows = LightShadows.None;
            latte.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 10;
            latteRecipe = AddKitchenRecipe(latteBase, "piece_MeadCauldron", "MelbeVik_Pumpkin", "Honey", "SpiceMountains", "FragrantBundle");
            // The amounts map by index onto pumpkin, honey, SpiceMountains and FragrantBundle, in
            // the order given to AddKitchenRecipe.
            int[] amounts = { 2, 10, 1, 1 };
            for (int i = 0; i < amounts.Length; i++) latteRecipe.m_resources[i].m_amount = amounts[i];
            AddLatteConversion(Native("fermenter").GetComponent<Fermenter>());
            RegisterLatteBuff();
            LinkMeadTooltip(latteBase, latte);
        }

        private void AddLatteConversion(Fermenter f)
        {
            // Skips silently when the base, the latte or the fermenter is missing. Otherwise it
            // removes any conversion already keyed on the base's name before adding one that
            // yields six.
            if (!latteBase || !latte || !f) return;
            f.m_conversion.RemoveAll(c => c.m_from && c.m_from.name == LatteBaseId);
            f.m_conversion.Add(new Fermenter.ItemConversion { m_from = latteBase.GetComponent<ItemDrop>(), m_to = latte.GetComponent<ItemDrop>(), m_producedItems = 6 });
        }

        /// <summary>
        /// The mead base's tooltip appends the finished mead's tooltip.
        /// </summary>
        private static void LinkMeadTooltip(GameObject meadBase, GameObject mead) =>
            meadBase.GetComponent<ItemDrop>().m_itemData.m_shared.m_appendToolTip = mead.GetComponent<ItemDrop>();

        /// <summary>
        /// Builds the summary, a blank line, then one "name: value" line per stat with the value in
        /// orange, and finally a "$se_ttl" line. The TTL is rounded to a whole number with the
        /// invariant culture, so 299.6 prints as 300. m_ttl must be set before this is called.
        /// </summary>
        internal static string MeadEffectText(StatusEffect effect, string summary, params (string Name, string Value)[] stats)
        {
            StringBuilder text = new StringBuilder(summary).Append("\n\n");
            foreach ((string name, string value) in stats)
                text.Append(name).Append(": <color=orange>").Append(value).Append("</color>\n");
            return text.Append("$se_ttl: <color=orange>").Append(effect.m_ttl.ToString("0", CultureInfo.InvariantCulture)).Append("</color>").ToString();
        }

        /// <summary>
        /// Five parts of the mead: the base item, the mead item, a mead cauldron recipe, a
        /// registered status effect, and a fermenter conversion of one base into six meads.
        /// </summary>
        private void RegisterArcherMead()
        {
            archerBase = CreateItem(ArcherBaseId, "CarrotSeeds", "Mead base: Battle rhythm", MeadBaseDescription, "BattleRhythmBase", "BattleRhythmBaseIcon", 1f);
            archerMead = CreateItem(ArcherMeadId, "CarrotSeeds", "Battle rhythm", "Green Kabocha mead. Bow draw +45%, crossbow reload +25%, melee/unarmed attacks +20%, magic casts +15% for 5 minutes.", "BattleRhythmBottle", "BattleRhythmBottleIcon", 0.5f);
            archerRecipe = AddKitchenRecipe(archerBase, "piece_MeadCauldron", "MelbeVik_WinterSquash", "Honey", "Cloudberry");
            // The amounts map by index onto winter squash ×2, honey ×10 and cloudberry ×5.
            int[] amounts = { 2, 10, 5 };
            for (int i = 0; i < amounts.Length; i++) archerRecipe.m_resources[i].m_amount = amounts[i];
            SE_KabochaFocus status = ScriptableObject.CreateInstance<SE_KabochaFocus>();
            status.name = SE_KabochaFocus.EffectId; status.m_name = "Battle rhythm"; status.m_category = "MelbeVikArcherMead";
            // m_ttl is assigned before MeadEffectText reads it on the next statement, so the
            // tooltip shows the real duration.
            status.m_icon = OriginalArt.Icon("BattleRhythmBottleIcon"); status.m_ttl = BiomeMeadSeconds;
            status.m_tooltip = MeadEffectText(status,
                "Speeds up attacks and spellcasting. Applies to crossbow reloads queued while active.",
                ("Bow draw speed", "+45%"), ("Crossbow reload speed", "+25%"),
                ("Melee and unarmed attack speed", "+20%"), ("Magic casting speed", "+15%"));
            // Registration must succeed before the effect is linked to the item below, otherwise
            // an exception stops the rest of this method.
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, false))) throw new InvalidOperationException("Kabocha mead effect registration failed");
            ItemDrop.ItemData.SharedData s = archerMead.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_itemType = ItemDrop.ItemData.ItemType.Consumable; s.m_consumeStatusEffect = status; s.m_maxStackSize = 10;
            // Zeroing all food values means drinking only applies the status effect.
            s.m_food = s.m_foodStamina = s.m_foodEitr = 0f; s.m_foodEatAnimTime = 1f;
            s.m_description = "A Green Kabocha and cloudberry brew for a swift strike.";
            LinkMeadTooltip(archerBase, archerMead);
            AddArcherConversion(Native("fermenter").GetComponent<Fermenter>());
        }

        /// <summary>
        /// Recolours only the renderers under "attach" whose material names contain one of the two
        /// latte material names. Each match gets a copied material, so the shared source material
        /// keeps its look. The copy loses its texture, turns translucent green, and has its
        /// emission turned off.
        /// </summary>
        private static void TintArcherBottle(GameObject item)
        {
            foreach (MeshRenderer r in item.transform.Find("attach").GetComponentsInChildren<MeshRenderer>(true))
            {
                Material mat = r.sharedMaterial;
                if (!mat || (!mat.name.Contains("Latte_OrangeFill") && !mat.name.Contains("Latte_AmberGlass"))) continue;
                Material m = new Material(mat) { name = "Kabocha_" + mat.name };
                m.mainTexture = null;
                m.color = new Color(0.16f, 0.42f, 0.13f, 0.8f);
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                m.DisableKeyword("_EMISSION");
                r.sharedMaterial = m;
            }
        }

        private void AddArcherConversion(Fermenter fermenter)
        {
            // Follows the same remove-then-add pattern as the latte, keyed on the base's name, so
            // calling it twice leaves one conversion.
            if (!fermenter || !archerBase || !archerMead) return;
            fermenter.m_conversion.RemoveAll(c => c.m_from && c.m_from.name == ArcherBaseId);
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = archerBase.GetComponent<ItemDrop>(), m_to = archerMead.GetComponent<ItemDrop>(), m_producedItems = 6 });
        }

        /// <summary>
        /// The per-squash arrays use index 0 for Crookneck and index 1 for Honeynut. The six foods
        /// are in the same order as BiomeFoodIds and the RegisterFood calls in RegisterBiomeSquash.
        /// </summary>
        private void BindBiomeSquash()
        {
            BindBiomeCamp();
            biomeGrowMin = new ConfigEntry<float>[2]; biomeGrowMax = new ConfigEntry<float>[2]; biomeRadius = new ConfigEntry<float>[2]; biomeSeeds = new ConfigEntry<int>[2];
            for (int i = 0; i < 2; i++)
            {
                string section = i == 0 ? "Crookneck Farming" : "Honeynut Farming";
                biomeGrowMin[i] = Entry(section, "GrowthSecondsMin", 4000f, "Initial finite-vine growth minimum.", new AcceptableValueRange<float>(30f, 86400f));
                biomeGrowMax[i] = Entry(section, "GrowthSecondsMax", 5000f, "Initial growth maximum; extra fruit uses Staged Vines growth fraction.", new AcceptableValueRange<float>(30f, 86400f));
                biomeRadius[i] = Entry(section, "GrowRadius", 0.7f, "Base spacing; extra fruit requires additional cultivated clear room.", new AcceptableValueRange<float>(.3f, 3f));
                biomeSeeds[i] = Entry(section, "SeedsPerFruit", 3, "Exact Preparation Table seed extraction ratio; no cooking bonus.", new AcceptableValueRange<int>(1, 50));
            }
            // Each cost array must line up by index with the ingredient list of its matching
            // RegisterFood call. For Lox Stew, {2,2,4,4} covers crookneck, cooked lox, barley
            // flour and onion.
            biomeFoods = new[] {
                BindFood("Revised Lox Stew", 78, 30, new[] { 2, 2, 4, 4 }, new[] { "Crookneck per portion.", "Cooked lox meat per portion.", "Barley flour per portion.", "Onions per portion." }, 1800, 4),
                BindFood("Autumn Squash Gratin", 48, 48, new[] { 2, 2, 8, 2 }, new[] { "Crookneck per portion.", "Pumpkin per portion.", "Barley flour per portion.", "Eggs per portion." }, 1800, 3),
                BindFood("Warm Berry Pie", 30, 80, new[] { 10, 10, 10, 10, 10 }, new[] { "Cloudberries per portion.", "Blackberries per portion.", "Blueberries per portion.", "Raspberries per portion.", "Barley flour per portion." }, 1800, 2),
                BindFood("Honeyed Hare Jumble", 88, 29, new[] { 4, 2, 2, 4, 2 }, new[] { "Onions per portion.", "Honeynut per portion.", "Raw hare meat per portion.", "Red mushrooms per portion.", "Jotun puffs per portion." }, 1800, 5),
                BindFood("Mushroom Squash Risotto", 31, 93, new[] { 2, 4, 8, 8 }, new[] { "Honeynut per portion.", "Magecaps per portion.", "Barley flour per portion.", "Yellow mushrooms per portion." }, 1800, 3),
                BindFood("Magic Goop", 29, 15, new[] { 2, 2, 2, 10 }, new[] { "Honeynut per portion.", "Magecaps per portion.", "Jotun puffs per portion.", "Royal jelly per portion." }, 1800, 3)
            };
            // Magic Goop gets an extra eitr entry in its own section, with a range from 0 to 150.
            honeynutEitr = Entry("Magic Goop", "Eitr", 88f, "Initial eitr food bonus.", new AcceptableValueRange<float>(0f, 150f));
        }

        /// <summary>
        /// Needs BindBiomeSquash to have filled biomeFoods first.
        /// </summary>
        private void RegisterBiomeSquash()
        {
            crookneckSeed = CreateItem("MelbeVik_CrookneckSeeds", "CarrotSeeds", "Crookneck seeds", "Plant a finite three-fruit vine in cultivated Plains or Meadows soil.", "CrookneckSeedItem", "CrookneckSeedIcon", 0.1f);
            honeynutSeed = CreateItem("MelbeVik_HoneynutSeeds", "CarrotSeeds", "Honeynut seeds", "Plant a finite three-fruit vine in cultivated Mistlands or Meadows soil.", "HoneynutSeedItem", "HoneynutSeedIcon", 0.1f);
            crookneckFruit = CreateItem("MelbeVik_Crookneck", "CarrotSeeds", "Crookneck squash", "A golden curved summer squash found at Plains ruins and Fuling camps. Prepare seeds or cook Plains dishes.", "CrookneckItem", "CrookneckIcon", 1.5f);
            honeynutFruit = CreateItem("MelbeVik_Honeynut", "CarrotSeeds", "Honeynut squash", "A small copper-tan winter squash found around Dvergr camps. Prepare seeds or cook Mistlands dishes.", "HoneynutItem", "HoneynutIcon", 1.5f);
            // The first grown prefab of the native carrot sapling is the base model for both
            // squash harvest prefabs.
            GameObject healthyModel = Native("sapling_carrot").GetComponent<Plant>().m_grownPrefabs[0];
            crookneckHarvest = CreateHarvest("MelbeVik_CrookneckHarvest", healthyModel, crookneckFruit, "CrookneckMature_Healthy", 1);
            honeynutHarvest = CreateHarvest("MelbeVik_HoneynutHarvest", healthyModel, honeynutFruit, "HoneynutMature_Healthy", 1);
            crookneckWild = Clone("MelbeVik_WildCrookneck", crookneckHarvest);
            honeynutWild = Clone("MelbeVik_WildHoneynut", honeynutHarvest);
            // The wild variants give one fruit each and have their respawn time set to zero. They
            // are added as prefabs only, not as placeable pieces.
            foreach (GameObject wild in new[] { crookneckWild, honeynutWild })
            {
                Pickable wildPick = wild.GetComponent<Pickable>();
                wildPick.m_amount = 1;
                wildPick.m_respawnTimeMinutes = 0f;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(wild, false));
            }
            // Each fruit converts to seeds at the preparation table. Like all kitchen recipes, it
            // starts with one fruit per craft.
            crookneckSeedRecipe = AddKitchenRecipe(crookneckSeed, "piece_preptable", "MelbeVik_Crookneck");
            honeynutSeedRecipe = AddKitchenRecipe(honeynutSeed, "piece_preptable", "MelbeVik_Honeynut");
            RegisterFood(biomeFoods[0], BiomeFoodIds[0], "Lox stew", "Crookneck squash, roasted lox and onions in a hearty Plains stew.", "CrookneckLoxStew", "MelbeVik_Crookneck", "CookedLoxMeat", "BarleyFlour", "Onion");
            RegisterFood(biomeFoods[1], BiomeFoodIds[1], "Autumn squash gratin", "Crookneck and pumpkin baked with barley and eggs.", "AutumnSquashGratin", "MelbeVik_Crookneck", "MelbeVik_Pumpkin", "BarleyFlour", "ChickenEgg");
            RegisterFood(biomeFoods[2], BiomeFoodIds[2], "Warm berry pie", "A generous barley-crust pie filled with four kinds of wild berries.", "WarmBerryPie", "Cloudberry", BlackberryId, "Blueberries", "Raspberry", "BarleyFlour");
            RegisterFood(biomeFoods[3], BiomeFoodIds[3], "Honeyed hare jumble", "Sweet honeynut squash, hare, onions and mixed mushrooms.", "HoneynutHareRoast", "Onion", "MelbeVik_Honeynut", "HareMeat", "Mushroom", "MushroomJotunPuffs");
            RegisterFood(biomeFoods[4], BiomeFoodIds[4], "Mushroom squash risotto", "Creamy barley with honeynut, magecaps and yellow mushrooms.", "HoneynutMushroomRisotto", "MelbeVik_Honeynut", "MushroomMagecap", "BarleyFlour", "MushroomYellow");
            RegisterFood(biomeFoods[5], BiomeFoodIds[5], "Magic goop", "A thick honeynut mixture with magecaps, Jotun puffs and royal jelly.", "HoneynutMageSoup", "MelbeVik_Honeynut", "MushroomMagecap", "MushroomJotunPuffs", "RoyalJelly");
            // Raises the cauldron level required for the biome dishes: level 4 for the first three
            // (Plains) and level 5 for the last three (Mistlands). Each dish model is then refit.
            for (int i = 0; i < 6; i++) { biomeFoods[i].recipe.m_minStationLevel = i < 3 ? 4 : 5; FitBiomeDish(biomeFoods[i].item); }
            RegisterBerryPieOven();
        }
    }
}

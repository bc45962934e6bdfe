/*
 * Harmony patches that extend Valheim's world generation, loot, crafting and player stats. Several
 * ZoneSystem.SpawnLocation prefixes each save a static scope into __state, set a new one only for
 * qualifying spawns, and restore the saved value in a finalizer. Patches that run inside the same
 * spawn (LocationProxy.SetLocation, ZNetView.Awake, Container.AddDefaultItems) read those scopes
 * to decide what to add. Location proxies and containers get ZDO markers so each decision is made
 * once and survives reloads. For the vine and camp markers, 1 means selected and 2 means rejected,
 * and a selected proxy is resolved at once by its owner or given a pending component otherwise.
 * Seed rolls use per-object seeded System.Random or selection methods, and Unity's Random.state is
 * saved and restored around item creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Random = UnityEngine.Random;

namespace MelbeVik;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Runs only on the server owner of a verified swamp tower proxy, and only while
    /// newSwampTowerVine is set. It records the selection result in the proxy's ZDO as 1 (chosen)
    /// or 2 (not chosen).
    /// </summary>
    private static class MarkSwampTowerVine
    {
        private static void Postfix(LocationProxy __instance, string location,
            ZNetView ___m_nview, GameObject ___m_instance)
        {
            if (!newSwampTowerVine || !Instance || !Instance.Ready ||
                !ZNet.instance || !ZNet.instance.IsServer() ||
                !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner() ||
                !VerifiedSwampTowerLocations.Contains(location)) return;
            ZDO zdo = ___m_nview.GetZDO();
            // Any non-zero marker means the roll already happened, so a respawned or reloaded
            // proxy never rerolls.
            if (zdo.GetInt(SwampTowerVineMarker, 0) != 0) return;
            // The roll is keyed by the location name and the ZDO's stored seed, so it defaults to
            // 0 when no seed was saved.
            zdo.Set(SwampTowerVineMarker, Instance.SelectSwampTowerVine(
                location, zdo.GetInt(ZDOVars.s_seed, 0)) ? 1 : 2);
            // When the location instance does not exist yet, resolution is left to
            // LoadSwampTowerVine once the proxy spawns.
            if (___m_instance) Instance.ResolveSwampTowerVine(__instance, ___m_nview);
        }
    }

    /// <summary>
    /// Acts after a successful proxy spawn, and only on proxies whose marker is 1; rejected (2) or
    /// unmarked proxies are ignored.
    /// </summary>
    private static class LoadSwampTowerVine
    {
        private static void Postfix(LocationProxy __instance, bool __result,
            ZNetView ___m_nview)
        {
            if (!__result || !Instance || !___m_nview || !___m_nview.IsValid() ||
                ___m_nview.GetZDO().GetInt(SwampTowerVineMarker, 0) != 1) return;
            if (___m_nview.IsOwner())
            {
                Instance.ResolveSwampTowerVine(__instance, ___m_nview);
                return;
            }
            // Non-owners cannot resolve, so they get a SwampTowerVinePending component instead,
            // and the GetComponent check keeps it to one per proxy.
            if (!__instance.GetComponent<SwampTowerVinePending>())
                __instance.gameObject.AddComponent<SwampTowerVinePending>();
        }
    }

    /// <summary>
    /// Replaces HasRoom only for the swamp tower vine root prefab; every other vine returns true
    /// and runs the game's own check.
    /// </summary>
    [HarmonyPatch(typeof(GourdVine), nameof(GourdVine.HasRoom))]
    private static class NaturalSwampVineRoom
    {
        private static bool Prefix(GourdVine __instance, int count, ref bool __result)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != SwampTowerVineRootId) return true;
            // Required clearance is the stored or default radius, times 1.65 for
            // two slots or 2.15 otherwise, times the larger horizontal scale. For example, radius
            // 1 with three slots at scale 1.2 gives 1 × 2.15 × 1.2 = 2.58.
            float radius = (__instance.Valid
                ? __instance.View.GetZDO().GetFloat("sgg_vine_radius", Instance.VineRadius(0))
                : Instance.VineRadius(0)) * (count == 2 ? 1.65f : 2.15f) *
                Math.Max(__instance.transform.lossyScale.x, __instance.transform.lossyScale.z);
            // The root must be on natural ground and clear within the scaled radius, and its own
            // transform is passed so the check can account for the vine itself.
            __result = NaturalSwampVineGround(__instance.transform.position) &&
                NaturalSwampVineClear(__instance.transform.position, radius, __instance.transform);
            // Slot 0 is the root checked above, so extra slots start at index 1. With count 1 the
            // loop never runs and only the root decides. The loop stops at the first failing slot.
            for (int i = 1; __result && i < count; i++)
            {
                Vector3 p = __instance.transform.TransformPoint(VinePolicy.Slots[i]);
                // Each extra slot, moved into world space, needs natural ground within 0.35 of the
                // root's height and a tight 0.05 clearance.
                __result = NaturalSwampVineGround(p) && Math.Abs(
                    ZoneSystem.instance.GetGroundHeight(p) - __instance.transform.position.y) <= 0.35f &&
                    NaturalSwampVineClear(p, 0.05f, __instance.transform);
            }
            // Returning false skips the original HasRoom, so the __result computed here is final.
            return false;
        }
    }

    [HarmonyPatch(typeof(VinePlantEasily), nameof(VinePlantEasily.TryReplant))]
    private static class NaturalSwampVineNoReplant
    {
        /// <summary>
        /// A null vine, or any vine that is not the swamp tower root, falls through to the normal
        /// replant. Swamp tower roots are never replanted by this path.
        /// </summary>
        private static bool Prefix(GourdVine vine) => !vine ||
            Utils.GetPrefabName(vine.gameObject) != SwampTowerVineRootId;
    }

    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Awake))]
    private static class BiomeMeadFermenterRegistration
    {
        [HarmonyPostfix]
        private static void Postfix(Fermenter __instance)
        {
            // Fermenters that wake before the plugin is Ready are not given the biome mead
            // conversions here.
            if (Instance && Instance.Ready) Instance.AddBiomeMeadConversions(__instance);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStagger))]
    private static class SteadfastStaggerBuildup
    {
        /// <summary>
        /// Last priority makes the Steadfast multiplier scale the stagger value after other
        /// postfixes have adjusted it. Zero, negative and infinite values pass through unchanged.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Character ___m_character, ref float use)
        {
            if (use <= 0f || float.IsInfinity(use) || !SE_CrookneckSteadfast.Active(___m_character)) return;
            use *= SE_CrookneckSteadfast.StaggerMultiplier;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveEitr))]
    private static class ClearMindEitrReadiness
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance, ref float amount)
        {
            // Keep the unmodified item cost intact for tooltips and unrelated calculations;
            // lower only the required balance immediately before Valheim compares it.
            if (amount > 0f && !float.IsInfinity(amount) && SE_HoneynutClearMind.Active(__instance))
                amount = Mathf.Max(0f, amount * SE_HoneynutClearMind.EitrMultiplier);
        }
    }

    /// <summary>
    /// Spending uses the same multiplier and clamp as the HaveEitr check, so the balance that is
    /// checked matches the amount deducted. For example, a multiplier of 0.8 turns a cost of 20
    /// into 16 in both places.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UseEitr))]
    private static class ClearMindEitrSpending
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance, ref float v)
        {
            if (v > 0f && !float.IsInfinity(v) && SE_HoneynutClearMind.Active(__instance))
                v = Mathf.Max(0f, v * SE_HoneynutClearMind.EitrMultiplier);
        }
    }

    [HarmonyPatch]
    private static class HarvestCrownFoodLifecycle
    {
        /// <summary>
        /// Targets five Player methods that change or reload the food list. After each one,
        /// SyncHarvestCrown brings the crown state back in line with the current foods.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string method in new[] {
                nameof(Player.EatFood), nameof(Player.UpdateFood), nameof(Player.ClearFood),
                nameof(Player.RemoveOneFood), nameof(Player.Load) })
                yield return AccessTools.Method(typeof(Player), method);
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            SyncHarvestCrown(__instance);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyMaxCarryWeight))]
    private static class HarvestCrownCarry
    {
        [HarmonyPostfix]
        private static void Postfix(Character ___m_character, ref float limit)
        {
            // Adds crownCarry as a flat amount to the carry limit. NaN or infinite limits are left
            // alone so the addition cannot spread a broken value.
            if (HarvestCrownActive(___m_character as Player) && !float.IsNaN(limit) && !float.IsInfinity(limit))
                limit += Instance.crownCarry.Value;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
    private static class HarvestCrownStamina
    {
        [HarmonyPostfix]
        private static void Postfix(Character ___m_character, ref float staminaMultiplier)
        {
            // Scales regeneration by 1 + crownRegen, so a setting of 0.25 turns a multiplier of
            // 1.0 into 1.25. Non-positive or non-finite multipliers are skipped.
            if (staminaMultiplier > 0f && !float.IsNaN(staminaMultiplier) && !float.IsInfinity(staminaMultiplier) &&
                HarvestCrownActive(___m_character as Player))
                staminaMultiplier *= 1f + Instance.crownRegen.Value;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
    private static class NewBiomeCamp
    {
        [HarmonyPrefix]
        private static void Prefix(ZoneSystem.ZoneLocation location, ZoneSystem.SpawnMode mode,
            bool cheated, out int __state)
        {
            // The outer value is saved and cleared first, so a spawn that does not qualify never
            // inherits a variety from an enclosing spawn.
            __state = newCampVariety;
            newCampVariety = 0;
            if (cheated || location == null || mode is not (ZoneSystem.SpawnMode.Full or
                ZoneSystem.SpawnMode.Ghost)) return;
            int variety = CampVariety(location.m_prefabName);
            // && binds tighter than ||, so this reads as variety 2 in Plains or variety 3 in
            // Mistlands; any other pairing leaves newCampVariety at 0.
            if (variety == 2 && location.m_biome.HasFlag(Heightmap.Biome.Plains) ||
                variety == 3 && location.m_biome.HasFlag(Heightmap.Biome.Mistlands))
                newCampVariety = variety;
        }
        /// <summary>
        /// The finalizer runs even if SpawnLocation throws, so the outer value is always restored.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer(int __state) => newCampVariety = __state;
    }

    [HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.SetLocation))]
    private static class MarkBiomeCamp
    {
        [HarmonyPostfix]
        private static void Postfix(LocationProxy __instance, string location,
            ZNetView ___m_nview, GameObject ___m_instance)
        {
            // Marks only proxies whose own prefab maps to the variety chosen for the current
            // spawn, on the server owner, and only while biome camps are enabled.
            if (newCampVariety == 0 || !Instance || !Instance.Ready ||
                !Instance.biomeCampEnabled.Value || CampVariety(location) != newCampVariety ||
                !ZNet.instance || !ZNet.instance.IsServer() || !___m_nview || !___m_nview.IsOwner()) return;
            ZDO zdo = ___m_nview.GetZDO();
            // The variety and selection are written once; a non-zero marker means this proxy was
            // already decided.
            if (zdo == null || zdo.GetInt(BiomeCampMarker, 0) != 0) return;
            zdo.Set(BiomeCampVariety, newCampVariety);
            // Like the vine marker, 1 means selected and 2 means rejected, keyed by location name
            // and stored seed.
            zdo.Set(BiomeCampMarker, Instance.SelectBiomeCamp(location, zdo.GetInt(ZDOVars.s_seed, 0)) ? 1 : 2);
            if (___m_instance) Instance.ResolveBiomeCamp(__instance, ___m_nview);
        }
    }

    [HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.SpawnLocation))]
    private static class LoadBiomeCamp
    {
        [HarmonyPostfix]
        private static void Postfix(LocationProxy __instance, bool __result, ZNetView ___m_nview)
        {
            if (!__result || !Instance || !___m_nview || ___m_nview.GetZDO() == null ||
                ___m_nview.GetZDO().GetInt(BiomeCampMarker, 0) != 1) return;
            // Mirrors LoadSwampTowerVine: the owner resolves a selected camp now, and a non-owner
            // gets one BiomeCampPending component.
            if (___m_nview.IsOwner()) { Instance.ResolveBiomeCamp(__instance, ___m_nview); return; }
            if (!__instance.GetComponent<BiomeCampPending>())
                __instance.gameObject.AddComponent<BiomeCampPending>();
        }
    }

    /// <summary>
    /// Per-spawn context shared by the camp crate and camp chest patches: the location prefab name,
    /// the seed passed to SpawnLocation, and the camp variety (2 or 3).
    /// </summary>
    internal sealed class BiomeChestScope
    {
        internal string location;
        internal int seed;
        internal int variety;
    }

    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
    private static class FreshBiomeCampCrate
    {
        [HarmonyPrefix]
        private static void Prefix(out bool __state) =>
            __state = biomeChestGeneration != null && !ZNetView.m_useInitZDO && ZNetView.m_initZDO == null;
        [HarmonyPostfix]
        private static void Postfix(ZNetView __instance, bool __state)
        {
            Plugin plugin = Instance;
            BiomeChestScope scope = biomeChestGeneration;
            if (!__state || scope == null || !plugin || !plugin.Ready || !ZNet.instance ||
                !ZNet.instance.IsServer() || !__instance || !__instance.IsValid() ||
                !__instance.IsOwner() || !EligibleBiomeCrate(Utils.GetPrefabName(__instance.gameObject), scope.variety) ||
                !__instance.GetComponent<DropOnDestroyed>()) return;
            ZDO zdo = __instance.GetZDO();
            // The crate marker is set once, and the seed count is fixed at creation so the later
            // drop does not reroll it.
            if (zdo.GetBool(BiomeCrateMarker, false)) return;
            zdo.Set(BiomeCrateMarker, true);
            // The count comes from the scope and the crate position, so crates in the same camp
            // can roll different amounts.
            zdo.Set(BiomeCrateSeedCount, plugin.SelectBiomeChestSeedCount(scope,
                __instance.transform.position));
        }
    }

    [HarmonyPatch(typeof(DropOnDestroyed), nameof(DropOnDestroyed.OnDestroyed))]
    private static class BiomeCampCrateDrop
    {
        [HarmonyPostfix]
        private static void Postfix(DropOnDestroyed __instance)
        {
            Plugin plugin = Instance;
            // Only crates eligible for variety 3 are handled here; the drop always uses
            // honeynutSeed.
            if (!plugin || !plugin.Ready || !__instance || !EligibleBiomeCrate(
                Utils.GetPrefabName(__instance.gameObject), 3)) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (!zdo.GetBool(BiomeCrateMarker, false)) return;
            int amount = zdo.GetInt(BiomeCrateSeedCount, 0);
            if (amount <= 0) return;
            // The count is zeroed before anything is spawned, even when the seed prefab is
            // missing, so a repeated OnDestroyed call finds 0 and drops nothing.
            zdo.Set(BiomeCrateSeedCount, 0);
            if (!plugin.honeynutSeed) return;
            // Stored counts are clamped to 1–10, so a stored 14 drops 10.
            amount = Mathf.Clamp(amount, 1, 10);
            Random.State localRandomState = Random.state;
            try
            {
                Vector3 position = __instance.transform.position;
                // The drop point is raised to at least 0.1 above the ground and then lifted
                // another 0.4, so the stack does not spawn inside terrain.
                if (ZoneSystem.instance) position.y = Mathf.Max(position.y,
                    ZoneSystem.instance.GetGroundHeight(position) + 0.1f);
                ItemDrop stack = UnityEngine.Object.Instantiate(plugin.honeynutSeed,
                    position + Vector3.up * 0.4f, Quaternion.identity)
                    .GetComponent<ItemDrop>();
                stack.SetStack(amount);
                // The stack is flagged as cheated when the reflected BiomeIsCheated check reports
                // it for this crate's ZDO, unless cheat checks are bypassed.
                ItemDrop.OnCreateNew(stack, (bool)BiomeIsCheated.Invoke(null, [zdo]) &&
                    !PlayerProfile.s_bypassCheatChecks);
            }
            finally { Random.state = localRandomState; }
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
    private static class BiomeChestGeneration
    {
        [HarmonyPrefix]
        private static void Prefix(ZoneSystem.ZoneLocation location, int seed, ZoneSystem.SpawnMode mode,
            bool cheated, out BiomeChestScope __state)
        {
            // Same save, clear and restore pattern as NewBiomeCamp, but limited to the server once
            // the plugin is Ready, and it keeps the prefab name and seed for later rolls.
            __state = biomeChestGeneration;
            biomeChestGeneration = null;
            if (!Instance || !Instance.Ready || !ZNet.instance || !ZNet.instance.IsServer() ||
                cheated || location == null || mode is not (ZoneSystem.SpawnMode.Full or
                ZoneSystem.SpawnMode.Ghost)) return;
            int variety = CampVariety(location.m_prefabName);
            if (variety == 2 && location.m_biome.HasFlag(Heightmap.Biome.Plains) ||
                variety == 3 && location.m_biome.HasFlag(Heightmap.Biome.Mistlands))
                biomeChestGeneration = new BiomeChestScope { location = location.m_prefabName,
                    seed = seed, variety = variety };
        }
        [HarmonyFinalizer]
        private static void Finalizer(BiomeChestScope __state) => biomeChestGeneration = __state;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
    private static class FreshBiomeCampSeeds
    {
        [HarmonyPrefix]
        private static void Prefix(ZNetView ___m_nview, out bool __state) =>
            __state = biomeChestGeneration != null && ___m_nview && ___m_nview.IsValid() &&
                ___m_nview.IsOwner() && !___m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false) &&
                !___m_nview.GetZDO().GetBool(BiomeChestMarker, false);

        [HarmonyPostfix]
        private static void Postfix(Container __instance, ZNetView ___m_nview,
            Inventory ___m_inventory, bool __state)
        {
            Plugin plugin = Instance;
            BiomeChestScope scope = biomeChestGeneration;
            if (!__state || scope == null || !plugin || !plugin.Ready || !ZNet.instance ||
                !ZNet.instance.IsServer() || !___m_nview ||
                !___m_nview.IsValid() || !___m_nview.IsOwner() || ___m_inventory == null ||
                !EligibleBiomeChest(Utils.GetPrefabName(__instance.gameObject), scope.variety)) return;
            ZDO zdo = ___m_nview.GetZDO();
            if (zdo.GetBool(BiomeChestMarker, false)) return;
            // The marker is set before the seed prefab and roll are checked, so a missing prefab
            // or a zero roll still counts as this chest's one attempt.
            zdo.Set(BiomeChestMarker, true);
            // Variety 2 camps add crookneck seeds and variety 3 camps add honeynut seeds.
            GameObject seed = scope.variety == 2 ? plugin.crookneckSeed : plugin.honeynutSeed;
            if (!seed) return;
            int amount = plugin.SelectBiomeChestSeedCount(scope, __instance.transform.position);
            if (amount <= 0) return;
            // Room is checked up front, so a full chest gets no partial stack and its native loot
            // is kept.
            if (!___m_inventory.CanAddItem(seed.GetComponent<ItemDrop>().m_itemData, amount)) return;
            Random.State localRandomState = Random.state;
            try
            {
                if (!___m_inventory.AddItem(seed, amount))
                    plugin.Note("Fresh camp seed roll skipped: insufficient inventory room; native loot preserved.");
            }
            finally { Random.state = localRandomState; }
        }
    }

    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.Awake))]
    private static class FruitStandRegistration
    {
        [HarmonyPostfix]
        private static void Postfix(ItemStand __instance)
        {
            // Only item stands that wake after the plugin is Ready get the fruit items added.
            if (Instance && Instance.Ready) Instance.AddFruitStandItems(__instance);
        }
    }

    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateStatusEffect))]
    private static class LatteRestedClock
    {
        [HarmonyPrefix]
        private static void Prefix(SE_Rested __instance, Character ___m_character, float dt)
        {
            // While the latte effect is active, each update shifts the stored Rested duration by
            // dt × TimerSaving before the game advances the effect. With dt 0.02 and a saving of
            // 0.5, the change is 0.01.
            if (dt <= 0f || __instance.IsDone() || !SE_PumpkinLatte.Active(___m_character)) return;
            __instance.SetDuration(__instance.GetDuration() -
                dt * SE_PumpkinLatte.TimerSaving);
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SetupLocations))]
    private static class PumpkinVegetationSetup
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Runs after location setup even before the plugin is Ready, because only Instance is
            // checked.
            if (Instance) Instance.ApplyAcquisition();
        }
    }

    private sealed class TowerSpawnScope
    {
        internal int seed;
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
    private static class PumpkinTowerGeneration
    {
        [HarmonyPrefix]
        private static void Prefix(ZoneSystem.ZoneLocation location, int seed,
            out TowerSpawnScope __state)
        {
            __state = towerSpawn;
            towerSpawn = null;
            // Unlike the camp scopes, this one checks neither the spawn mode, the cheat flag nor
            // server status. It needs only the setting, a Swamp biome and a verified tower
            // location.
            if (Instance && Instance.Ready && Instance.towerSeedsEnabled.Value &&
                location != null && location.m_biome.HasFlag(Heightmap.Biome.Swamp) &&
                VerifiedSwampTowerLocations.Contains(location.m_prefabName))
                towerSpawn = new TowerSpawnScope { seed = seed };
        }
        [HarmonyFinalizer]
        private static void Finalizer(TowerSpawnScope __state) => towerSpawn = __state;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
    private static class PumpkinFreshTowerLoot
    {
        /// <summary>
        /// Per-chest ZDO flag that limits the tower seed roll to one per chest.
        /// </summary>
        private const string Marker = "melbeVikTowerSeedRoll";

        [HarmonyPrefix]
        private static void Prefix(ZNetView ___m_nview, out bool __state) =>
            __state = towerSpawn != null && ___m_nview && ___m_nview.IsOwner() &&
                ___m_nview.GetZDO() != null &&
                !___m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false);

        [HarmonyPostfix]
        private static void Postfix(Container __instance, ZNetView ___m_nview,
            Inventory ___m_inventory, bool __state)
        {
            Plugin plugin = Instance;
            // Only TreasureChest_swamp containers filled during a qualifying tower spawn are
            // rolled.
            if (!__state || towerSpawn == null || !plugin || !plugin.Ready ||
                !plugin.towerSeedsEnabled.Value || !___m_nview || !___m_nview.IsOwner() ||
                ___m_inventory == null ||
                Utils.GetPrefabName(__instance.gameObject) != "TreasureChest_swamp") return;
            ZDO zdo = ___m_nview.GetZDO();
            if (zdo == null ||
                zdo.GetBool(Marker, false)) return;
            zdo.Set(Marker, true);

            Vector3 p = __instance.transform.position;
            // The seed combines the spawn seed with the chest position in centimetres, using
            // multiply-by-397 and XOR steps that wrap on overflow. For seed 1 at the origin this
            // gives 397 × 397 × 397 = 62,570,773, so the same chest always rolls the same result.
            System.Random random = new(((towerSpawn.seed * 397 ^
                Mathf.RoundToInt(p.x * 100f)) * 397 ^ Mathf.RoundToInt(p.y * 100f)) * 397 ^
                Mathf.RoundToInt(p.z * 100f));
            // The chest gets seeds only when the roll is below the chance, so a chance of 0.25
            // passes about a quarter of rolls.
            if (random.NextDouble() >= plugin.towerSeedChance.Value) return;
            int minimum = plugin.towerSeedMinimum.Value;
            // The maximum is raised to at least the minimum, and Next's exclusive upper bound is
            // offset by 1. So minimum 2 with maximum 1 always yields 2.
            int maximum = Math.Max(minimum, plugin.towerSeedMaximum.Value);
            int amount = random.Next(minimum, maximum + 1);
            // No room pre-check is made here; a failed add is only logged and the native loot
            // stays.
            if (!___m_inventory.AddItem(plugin.seed, amount))
                plugin.Note("Fresh Swamp tower seed loot could not be fully added: insufficient room; native loot preserved.");
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    private static class ExactPreparedSeedOutput
    {
        [HarmonyPrefix]
        private static void Prefix(Recipe ___m_craftRecipe, ref float ___m_craftBonusChance,
            out float __state)
        {
            // The current bonus chance is saved and cleared only for seed preparation recipes, so
            // these recipes yield exactly their listed amount. The finalizer restores the saved
            // value even if DoCrafting throws.
            __state = ___m_craftBonusChance;
            if (IsSeedPreparation(___m_craftRecipe)) ___m_craftBonusChance = 0f;
        }

        [HarmonyFinalizer]
        private static void Finalizer(ref float ___m_craftBonusChance, float __state) =>
            ___m_craftBonusChance = __state;
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
    private static class WinterTowerGeneration
    {
        [HarmonyPrefix]
        private static void Prefix(ZoneSystem.ZoneLocation location, ZoneSystem.SpawnMode mode,
            bool cheated, out bool __state)
        {
            __state = winterTowerGeneration;
            // Cheated spawns never enable the flag, and the previous value is kept for the
            // finalizer.
            winterTowerGeneration = !cheated && EligibleWinterTower(location, mode);
        }

        [HarmonyFinalizer]
        private static void Finalizer(bool __state) => winterTowerGeneration = __state;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
    private static class MountainTowerChestSeeds
    {
        [HarmonyPrefix]
        private static void Prefix(ZNetView ___m_nview, out bool __state) => __state =
            winterTowerGeneration && ZNet.instance && ZNet.instance.IsServer() &&
            ___m_nview && ___m_nview.IsValid() && ___m_nview.IsOwner() &&
            !___m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false);

        [HarmonyPostfix]
        private static void Postfix(Container __instance, ZNetView ___m_nview,
            Inventory ___m_inventory, bool __state)
        {
            Plugin plugin = Instance;
            if (!__state || !plugin || !plugin.Ready || !plugin.winterSeed || ___m_inventory == null ||
                Utils.GetPrefabName(__instance.gameObject) != "TreasureChest_mountains") return;
            ZDO zdo = ___m_nview.GetZDO();
            if (zdo == null || !___m_nview.IsOwner() || zdo.GetBool(MountainChestSeedMarker, false))
                return;
            // A chest that already holds the winter seed, from any source, is marked done without
            // adding another.
            if (___m_inventory.GetAllItems().Any(i => i.m_dropPrefab == plugin.winterSeed))
            {
                zdo.Set(MountainChestSeedMarker, true);
                return;
            }

            Random.State localRandomState = Random.state;
            try
            {
                // Exactly one seed is added, and the marker is set only when the add succeeds;
                // otherwise only a warning is logged.
                if (___m_inventory.CanAddItem(plugin.winterSeed.GetComponent<ItemDrop>().m_itemData, 1) &&
                    ___m_inventory.AddItem(plugin.winterSeed, 1))
                    zdo.Set(MountainChestSeedMarker, true);
                else plugin.Logger.LogWarning("MountainWell1 chest had no room for its Kabocha seed; native and third-party loot was preserved.");
            }
            finally { Random.state = localRandomState; }
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    private static class LandmarkRareSeedDrops
    {
        [HarmonyPostfix]
        private static void Postfix(CharacterDrop __instance,
            List<KeyValuePair<GameObject, int>> __result)
        {
            Plugin plugin = Instance;
            if (__result == null || !plugin || !plugin.Ready) return;
            string prefabName = Utils.GetPrefabName(__instance.gameObject);
            bool fenring = prefabName == "Fenring";
            if (!fenring && prefabName != "GoblinShaman") return;
            // Fenring drops the winter seed and GoblinShaman drops the crookneck seed; a drop list
            // that already has the seed is left as is.
            GameObject rareSeed = fenring ? plugin.winterSeed : plugin.crookneckSeed;
            if (!rareSeed || __result.Any(drop => drop.Key == rareSeed)) return;

            // Character drops and their authoritative RNG stream exist only on the creature's owner.
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            float chance = fenring ? plugin.fenringSeedChance.Value : plugin.shamanSeedChance.Value;
            if (chance <= 0f) return;

            // A per-entity deterministic stream prevents repeated rescans or Valheim's own
            // optional random-drop path from rolling this hostile reward several times.
            System.Random random = new(view.GetZDO().m_uid.GetHashCode() ^
                (fenring ? 0x464B4142 : 0x43524B53));
            // A chance of 1 or more always adds the seed. Fenring always drops 1 seed, while
            // shamans draw 1–3 from the same stream after the chance roll.
            if (chance >= 1f || random.NextDouble() < chance)
                __result.Add(new KeyValuePair<GameObject, int>(rareSeed,
                    fenring ? 1 : random.Next(1, 4)));
        }
    }

    [HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.SetLocation))]
    private static class WinterTowerNewProxy
    {
        [HarmonyPostfix]
        private static void Postfix(LocationProxy __instance, string location, int seed,
            ZNetView ___m_nview, GameObject ___m_instance)
        {
            // Selection is rechecked from the location name and seed on every SetLocation. Only 1
            // is ever stored, and a non-zero marker blocks a second write.
            if (!winterTowerGeneration || !Instance || !ZNet.instance || !ZNet.instance.IsServer() ||
                !___m_nview || !___m_nview.IsOwner() || !Instance.SelectWinterTower(location, seed)) return;
            ZDO zdo = ___m_nview.GetZDO();
            if (zdo == null || zdo.GetInt(WinterTowerMarker, 0) != 0) return;
            zdo.Set(WinterTowerMarker, 1);
            if (___m_instance) Instance.ResolveWinterTower(__instance, ___m_nview);
        }
    }

    [HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.SpawnLocation))]
    private static class WinterTowerLoadedProxy
    {
        [HarmonyPostfix]
        private static void Postfix(LocationProxy __instance, bool __result, ZNetView ___m_nview)
        {
            if (!__result || !Instance || !___m_nview || ___m_nview.GetZDO() == null ||
                ___m_nview.GetZDO().GetInt(WinterTowerMarker, 0) != 1) return;
            // Same owner and pending split as the other loaded proxies, using one
            // WinterTowerPending component for non-owners.
            if (___m_nview.IsOwner()) { Instance.ResolveWinterTower(__instance, ___m_nview); return; }
            if (!__instance.GetComponent<WinterTowerPending>())
                __instance.gameObject.AddComponent<WinterTowerPending>();
        }
    }
}

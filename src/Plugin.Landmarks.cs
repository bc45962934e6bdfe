/*
 * Spawns wild produce around specific world landmarks, once per landmark, and holds the Harmony
 * patches that feed and gate that work. Postfixes on cooking stations and fermenters add
 * conversions once the plugin is ready, and two patches speed bow draw and crossbow reload while
 * SE_KabochaFocus is active. Prefix/finalizer pairs raise static flags (blackberryGeneration,
 * newSwampTowerVine) only for the span of a location-generation call. Landmark ZDOs carry a marker
 * that moves from pending (1) to done (2), and ResolveLandmarkProduce seeds a System.Random from
 * the location so each landmark gets a repeatable layout. Physics probes (raycasts plus capsule
 * clearance checks) pick ground, shallow-water or stone-wall spots for the plants.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Object = UnityEngine.Object;
using Math = System.Math;

namespace MelbeVik
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        public static readonly string[] BiomeFoodIds =
        {
            "MelbeVik_CrookneckLoxStew",
            "MelbeVik_CrookneckBarleyBake",
            "MelbeVik_CrookneckCloudberryGratin",
            "MelbeVik_HoneynutHareRoast",
            "MelbeVik_HoneynutMushroomRisotto",
            "MelbeVik_HoneynutMageSoup",
        };
        internal static readonly string[] CrookneckCamps = { "GoblinCamp2", "GoblinCamp2_1" };
        internal static readonly string[] HoneynutCamps =
        {
            "Mistlands_GuardTower1_new", "Mistlands_GuardTower2_new", "Mistlands_GuardTower3_new",
            "Mistlands_Lighthouse1_new", "Mistlands_Excavation1", "Mistlands_Excavation2"
        };
        /// <summary>
        /// Resolved once, by reflection, when the class is first initialised, from a type known
        /// only by its name string.
        /// </summary>
        private static readonly MethodInfo BiomeIsCheated = AccessTools.Method(AccessTools.TypeByName("CheatUtils"), "IsCheated", new[] { typeof(ZDO) });

        private static readonly string[] VerifiedSwampTowerLocations = { "SwampRuin1", "SwampRuin2" };
        internal static readonly string[] WinterTowerLocations = { "MountainWell1" };
        /// <summary>
        /// ResolveLandmarkProduce matches a ZDO's location hash against the stable hash of each
        /// name here, so only these five landmarks ever get produce.
        /// </summary>
        private static readonly string[] LandmarkNames =
        { "MountainWell1", "SwampRuin1", "SwampRuin2", "SwampWell1", "Ruin3" };
        // Native structure/loot coordinates are local to each landmark pivot.
        private static readonly UnityEngine.Vector2[][] Ruin3Slots =
        {
            Slot(0, -7.55f, 0.8f), Slot(-3.65f, 2.45f, 0.72f), Slot(3.65f, 2.45f, 0.72f)
        };
        /// <summary>
        /// Each of the three outer entries is one slot set, with points local to the landmark
        /// pivot. Concat chains several Slot results into one set, and its points are tried in
        /// order until one succeeds. Sets are picked modulo 3, so each slot table needs exactly
        /// three entries. For SwampRuin1, sets 0 and 1 also get a raised probe.
        /// </summary>
        private static readonly UnityEngine.Vector2[][] SwampRuin1Slots =
        {
            Slot(-1.55f, 0.65f, .55f).Concat(Slot(-.9f, -1.25f, .56f)).Concat(Slot(-2.15f, 1.35f, .42f)).ToArray(),
            Slot(3.15f, 2.25f, .64f).Concat(Slot(2.75f, -.7f, .5f)).ToArray(),
            Slot(6.4f, -2.8f, .72f)
        };
        private static readonly UnityEngine.Vector2[][] SwampRuin2Slots =
        {
            Slot(-1.55f, -1.2f, .54f), Slot(1.15f, 1.95f, .54f), Slot(4.9f, -2.65f, .72f)
        };
        /// <summary>
        /// Each anchor is the local pivot of a stone wall piece inside the landmark, plus its
        /// prefab name. TryLandmarkStone accepts only a real piece of that prefab within 0.11 m of
        /// the pivot.
        /// </summary>
        private static readonly NativeStoneAnchor[] Ruin3StoneAnchors =
        {
            new NativeStoneAnchor(3.387f, .049f, .72f, "stone_wall_2x1"),
            new NativeStoneAnchor(-4.61f, .04f, 3.499f, "stone_wall_2x1"),
            new NativeStoneAnchor(2, .013f, -6.515f, "stone_wall_2x1"),
            new NativeStoneAnchor(-2, .013f, -6.515f, "stone_wall_2x1"),
            new NativeStoneAnchor(1.5f, .5f, -1.5f, "stone_wall_1x1"),
            new NativeStoneAnchor(-1.5f, .5f, -1.5f, "stone_wall_1x1")
        };
        private static readonly NativeStoneAnchor[] SwampRuin1StoneAnchors =
        {
            new NativeStoneAnchor(-4.033f, .01f, 5.715f, "stone_wall_2x1"),
            new NativeStoneAnchor(-3.419f, .01f, -8.451f, "stone_wall_2x1"),
            new NativeStoneAnchor(1.964f, .01f, 8.179f, "stone_wall_2x1"),
            new NativeStoneAnchor(6.654f, 0, -5.164f, "stone_wall_2x1"),
            new NativeStoneAnchor(3.828f, 0, -4.438f, "stone_wall_2x1")
        };
        private static readonly NativeStoneAnchor[] SwampRuin2StoneAnchors =
        {
            new NativeStoneAnchor(-.49f, .01f, -6.8f, "stone_wall_2x1"),
            new NativeStoneAnchor(4.364f, .01f, 6.522f, "stone_wall_2x1"),
            new NativeStoneAnchor(-1.182f, .79f, 7.024f, "stone_wall_2x1")
        };
        /// <summary>
        /// Tried in order around each anchor pivot: the pivot itself, then ±0.14 m on each local
        /// axis, then ±0.25 m along local x.
        /// </summary>
        private static readonly UnityEngine.Vector2[] StoneOffsets =
        {
            UnityEngine.Vector2.zero, new UnityEngine.Vector2(.14f, 0), new UnityEngine.Vector2(-.14f, 0),
            new UnityEngine.Vector2(0, .14f), new UnityEngine.Vector2(0, -.14f),
            new UnityEngine.Vector2(.25f, 0), new UnityEngine.Vector2(-.25f, 0)
        };
        // Horizontal placement rings, alternating half-step offsets.
        private static readonly float[] ElderShallowRings = { 4.75f, 6.25f, 7.75f, 9.25f };

        /// <summary>
        /// Groups one food's config entries with the item and recipe they tune.
        /// </summary>
        private sealed class FoodBalance { internal ConfigEntry<float> health, stamina, duration, regen; internal ConfigEntry<int>[] costs; internal GameObject item; internal Recipe recipe; }
        /// <summary>
        /// Does nothing until the plugin reports Ready, so stations that wake earlier get no
        /// conversion from here.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "Awake")] private static class OvenRegistration { [HarmonyPostfix] private static void Postfix(CookingStation __instance) { if (Instance && Instance.Ready) Instance.AddOvenConversion(__instance); } }
        /// <summary>
        /// Two separate patch classes hook the same Fermenter.Awake, each adding one conversion, so
        /// either can change alone.
        /// </summary>
        [HarmonyPatch(typeof(Fermenter), "Awake")] private static class LatteFermenterRegistration { [HarmonyPostfix] private static void Postfix(Fermenter __instance) { if (Instance && Instance.Ready) Instance.AddLatteConversion(__instance); } }
        [HarmonyPatch(typeof(Fermenter), "Awake")] private static class ArcherFermenterRegistration { [HarmonyPostfix] private static void Postfix(Fermenter __instance) { if (Instance && Instance.Ready) Instance.AddArcherConversion(__instance); } }
        /// <summary>
        /// Rescales draw only when it is already positive, focus is active and the held weapon is a
        /// draw-type bow. With a rate of 1.5, a draw of 0.4 becomes 0.6, and 0.8 becomes 1.2, which
        /// is clamped to 1.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage))] private static class ArcherBowDraw { [HarmonyPostfix] private static void Postfix(Humanoid __instance, ref float __result) { if (__result <= 0f || !SE_KabochaFocus.Active(__instance) || !(__instance.GetCurrentWeapon() is { } w && w.m_shared?.m_skillType == Skills.SkillType.Bows && w.m_shared.m_attack.m_bowDraw)) return; __result = Mathf.Clamp01(__result * SE_KabochaFocus.BowRate); } }
        /// <summary>
        /// The prefix records the action queue length. The postfix acts only if exactly one action
        /// was appended, reading its m_item and m_duration by reflection on the action's runtime
        /// type. For a crossbow needing reload, a finite positive duration is divided by
        /// ReloadRate, so 2 s at rate 2 becomes 1 s.
        /// </summary>
        [HarmonyPatch(typeof(Player), "QueueReloadAction")] private static class ArcherCrossbowReload { private static readonly FieldInfo Queue = AccessTools.Field(typeof(Player), "m_actionQueue"); [HarmonyPrefix] private static void Prefix(Player __instance, out int __state) => __state = ((System.Collections.IList)Queue.GetValue(__instance)).Count; [HarmonyPostfix] private static void Postfix(Player __instance, int __state) { if (!SE_KabochaFocus.Active(__instance)) return; var queue = (System.Collections.IList)Queue.GetValue(__instance); if (queue.Count != __state + 1) return; var action = queue[__state]; var type = action.GetType(); if (!(AccessTools.Field(type, "m_item").GetValue(action) is ItemDrop.ItemData item) || item.m_shared?.m_skillType != Skills.SkillType.Crossbows || !item.m_shared.m_attack.m_requiresReload) return; var duration = AccessTools.Field(type, "m_duration"); var value = (float)duration.GetValue(action); if (value > 0 && !float.IsInfinity(value) && !float.IsNaN(value)) duration.SetValue(action, value / SE_KabochaFocus.ReloadRate); } }
        /// <summary>
        /// Runs after the zone system has set up its location list.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "SetupLocations")] private static class ElderVegetationSetup { private static void Postfix() { if (Instance) Instance.ApplyElderVegetation(); } }
        /// <summary>
        /// The prefix saves the previous flag in __state and sets it for the patched call; the
        /// finalizer restores it even when that call throws, so nested calls unwind correctly.
        /// </summary>
        private static class BlackberryGeneration
        {
            [HarmonyPrefix]
            private static void Prefix(ZoneSystem.ZoneLocation location, ZoneSystem.SpawnMode mode, bool cheated, out bool __state)
            {
                __state = blackberryGeneration;
                // Cheated generation never enables the flag.
                blackberryGeneration = !cheated && EligibleWinterTower(location, mode);
            }
            [HarmonyFinalizer]
            private static void Finalizer(bool __state) => blackberryGeneration = __state;
        }

        /// <summary>
        /// Decides once per new MountainWell1 proxy whether it gets blackberries, and only on the
        /// server owner while the generation flag is up.
        /// </summary>
        private static class BlackberryNewTower
        {
            [HarmonyPostfix]
            private static void Postfix(LocationProxy __instance, string location, int seed, ZNetView ___m_nview, GameObject ___m_instance)
            {
                if (!blackberryGeneration || !Instance || !Instance.Ready || !ZNet.instance ||
                    !ZNet.instance.IsServer() || !___m_nview || !___m_nview.IsOwner() || location != "MountainWell1") return;
                var zdo = ___m_nview.GetZDO();
                // A nonzero marker means the choice was already made, so a respawn never rerolls
                // it. 1 means selected, 2 means not.
                if (zdo == null || zdo.GetInt(BlackberryTowerMarker, 0) != 0) return;
                zdo.Set(BlackberryTowerMarker, Instance.SelectBlackberryTower(location, seed) ? 1 : 2);
                // Resolves at once only if the location instance already exists; otherwise the
                // load patch picks it up.
                if (___m_instance) Instance.ResolveBlackberryTower(__instance, ___m_nview);
            }
        }

        /// <summary>
        /// After a successful load of a proxy marked 1, the owner resolves it now. A non-owner
        /// instead tags it once with BlackberryTowerPending, and the GetComponent check stops
        /// duplicate tags.
        /// </summary>
        private static class BlackberryLoadedTower
        {
            [HarmonyPostfix]
            private static void Postfix(LocationProxy __instance, bool __result, ZNetView ___m_nview)
            {
                if (!__result || !Instance || !___m_nview || ___m_nview.GetZDO() == null ||
                    ___m_nview.GetZDO().GetInt(BlackberryTowerMarker, 0) != 1) return;
                if (___m_nview.IsOwner()) Instance.ResolveBlackberryTower(__instance, ___m_nview);
                else if (!__instance.GetComponent<BlackberryTowerPending>())
                    __instance.gameObject.AddComponent<BlackberryTowerPending>();
            }
        }
        [HarmonyPatch(typeof(CookingStation), "Awake")] private static class BerryPieOvenRegistration { [HarmonyPostfix] private static void Postfix(CookingStation __instance) { if (Instance && Instance.Ready) Instance.AddBerryPieOvenConversion(__instance); } }
        /// <summary>
        /// Same save, set and restore pattern as BlackberryGeneration, for the swamp tower vine
        /// flag.
        /// </summary>
        private static class NewSwampTowerVine
        {
            private static void Prefix(ZoneSystem.ZoneLocation location, ZoneSystem.SpawnMode mode, bool cheated, out bool __state)
            {
                __state = newSwampTowerVine;
                newSwampTowerVine = !cheated && EligibleSwampTowerVine(location, mode);
            }
            private static void Finalizer(bool __state) => newSwampTowerVine = __state;
        }
        /// <summary>
        /// Owner-only; runs only when the marker is 1 and the location hash names one of the known
        /// landmarks.
        /// </summary>
        internal void ResolveLandmarkProduce(LocationProxy proxy, ZNetView view)
        {
            if (!Ready || !proxy || !view || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (zdo.GetInt(LandmarkProduceMarker, 0) != 1) return;
            int hash = zdo.GetInt(ZDOVars.s_location, 0);
            string name = LandmarkNames.FirstOrDefault(n => StringExtensionMethods.GetStableHashCode(n) == hash);
            if (name == null) return;
            // Marked done before anything is spawned, so an early return or exception below never
            // repeats the spawn.
            zdo.Set(LandmarkProduceMarker, 2);

            // The global Unity random state is saved and restored in finally; all choices here use
            // the seeded System.Random, so the same seed gives the same layout.
            var global = UnityEngine.Random.state;
            try
            {
                int seed = zdo.GetInt(ZDOVars.s_seed, 0);
                var random = new System.Random(seed ^ hash ^ 1196446264);
                var center = proxy.transform.position;
                var rot = proxy.transform.rotation;
                // Pushes pending transform changes to physics so the raycasts below see objects
                // moved this frame.
                UnityEngine.Physics.SyncTransforms();
        // Up to three bushes from 32 probes: 16 angles 22.5° apart at radius 1.3 m, then the same
        // 16 at 2 m, starting from a random angle. With initial 5, s=0 and s=16 both use angle
        // 5π/8, on the inner and outer ring. Bushes must be at least 1.45 m apart.
        if (name == "MountainWell1")
                {
                    if (!SelectBlackberryTower(name, seed) || !wildBlackberryBush) return;
                    var placed = new List<Vector3>(3); int initial = random.Next(16);
                    for (int s = 0; s < 32 && placed.Count < 3; s++)
                    {
                        int ring = s / 16;
                        float a = ((initial + s) % 16) * Mathf.PI / 8f, r = ring == 0 ? 1.3f : 2f;
                        // The ray runs from 3 m to 11 m below the pivot, and the hit must be at
                        // least 5 m below it, in Mountain biome.
                        if (TryLandmarkGround(center + rot * new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r),
                            center.y - 3f, center.y - 11f, center.y - 5f, false, .56f, Heightmap.Biome.Mountain, out var at) &&
                            !placed.Any(q => (q - at).sqrMagnitude < 1.45f * 1.45f))
                        {
                            Instantiate(wildBlackberryBush, at, UnityEngine.Quaternion.Euler(0, random.Next(360), 0));
                            placed.Add(at);
                        }
                    }
                }
                else if (name == "SwampWell1")
                {
                    if (!elderBushesEnabled.Value || !elderBush) return;
                    foreach (var at in ShallowElderSites(center, rot, random))
                        Instantiate(elderBush, at, UnityEngine.Quaternion.Euler(0, random.Next(360), 0));
                }
                else
                {
                    // Ruin3 grows crookneck on Plains ground; the two swamp ruins grow pumpkin on
                    // Swamp ground.
                    bool intact = name == "Ruin3";
                    var prefab = intact ? crookneckWild : wildPumpkin;
                    if (!prefab) return;
                    var slotSets = intact ? Ruin3Slots : name == "SwampRuin1" ? SwampRuin1Slots : SwampRuin2Slots;
                    // Because 3 is prime, either step visits every set once; start 1 with step 2
                    // gives sets 1, 0, 2.
                    int start = random.Next(3);
                    // LandmarkCount maps a 0–99 roll to how many plants to try; at most one lands
                    // per set, so at most three.
                    int needed = LandmarkCount(random.Next(100)), original = needed;
                    int step = random.Next(2) == 0 ? 1 : 2;
                    for (int s = 0; s < 3 && needed > 0; s++)
                    {
                        int set = (start + s * step) % 3;
            foreach (var local in slotSets[set])
                        {
                            Vector3 probe = center + rot * new Vector3(local.x, 0, local.y);
                            Heightmap.Biome biome = intact ? Heightmap.Biome.Plains : Heightmap.Biome.Swamp;
                            // Three tries per point, first success wins. SwampRuin1's sets 0 and 1
                            // first try any surface between 2 m and 3.85 m above the pivot. Every
                            // landmark then tries bare terrain up to 1.8 m above. Swamp ruins
                            // finally try any surface up to 1.4 m above. A hit spawns one plant
                            // and moves on to the next set.
                            if ((name == "SwampRuin1" && set < 2 && TryLandmarkGround(probe, center.y + 4.35f, center.y + 2, center.y + 3.85f, false, .38f, biome, out var spot)) ||
                                TryLandmarkGround(probe, center.y + 2.3f, center.y - 2, center.y + 1.8f, true, .38f, biome, out spot) ||
                                (!intact && TryLandmarkGround(probe, center.y + 1.6f, center.y - 2, center.y + 1.4f, false, .38f, biome, out spot)))
                            { Instantiate(prefab, spot, UnityEngine.Quaternion.Euler(0, random.Next(360), 0)); needed--; break; }
                        }
                    }
                    // Only when no slot set produced anything, one plant is placed on top of a
                    // native stone wall instead.
                    if (needed == original && TryLandmarkStone(name, center, rot, ZoneSystem.instance.m_waterLevel, out var stoneCrop, out var stand, out var supporter))
                        Instantiate(prefab, stoneCrop, UnityEngine.Quaternion.Euler(0, random.Next(360), 0)); 
                }
            }
            catch (Exception exception) { Logger.LogWarning("Landmark produce could not complete at " + name + ": " + exception); }
            finally { UnityEngine.Random.state = global; }
        }
        /// <summary>
        /// Lazy iterator, so probes run only as the caller enumerates. Candidates come from 24
        /// spokes times four rings, visited from a random spoke in a random direction. Selection is
        /// greedy farthest-point: the first pick is the earliest candidate found, each later pick
        /// maximises its smallest flat distance to those already chosen, and it stops at
        /// ElderShallowLimit or when the best gap falls below ElderBushSeparation.
        /// </summary>
        private static IEnumerable<Vector3> ShallowElderSites(Vector3 center, Quaternion rotation, System.Random random)
        {
            var available = new List<Vector3>(24 * ElderShallowRings.Length);
            int startSpoke = random.Next(24);
            int direction = random.Next(2) == 0 ? 1 : -1;
            float sea = ZoneSystem.instance.m_waterLevel;
            for (int order = 0; order < 24; order++)
            {
                // Adding 24 keeps the index non-negative when walking backwards: start 0, order 1,
                // direction -1 gives 23.
                int spoke = (startSpoke + direction * order + 24) % 24;
                for (int band = 0; band < ElderShallowRings.Length; band++)
                {
                    // Odd rings shift half a spoke, 7.5°; spoke 3 on band 1 sits at 3.5 × 15° =
                    // 52.5°.
                    float a = (spoke + (band % 2) * .5f) * Mathf.PI * 2f / 24f;
                    float radius = ElderShallowRings[band];
                    if (TryShallowElderGround(center + rotation * new Vector3(Mathf.Cos(a) * radius, 0, Mathf.Sin(a) * radius), sea, out var site))
                        available.Add(site);
                }
            }
            if (available.Count == 0) yield break;
            var chosen = new List<Vector3>(ElderShallowLimit);
            while (chosen.Count < ElderShallowLimit && available.Count > 0)
            {
                // With nothing chosen yet, index 0 is taken, the earliest site in spoke order.
                int bestIndex = 0; float best = -1;
                if (chosen.Count > 0)
                {
                    for (int i = 0; i < available.Count; i++)
                    {
                        var candidate = available[i];
                        float nearest = chosen.Min(q => FlatSqrDistance(q, candidate));
                        if (nearest > best) { best = nearest; bestIndex = i; }
                    }
                    // Stops outright instead of accepting a site closer than the required
                    // separation.
                    if (best < ElderBushSeparation * ElderBushSeparation) yield break;
                }
                var site = available[bestIndex]; available.RemoveAt(bestIndex); chosen.Add(site); yield return site;
            }
        }
        /// <summary>
        /// Both depth bounds are inclusive.
        /// </summary>
        internal static bool ElderShallowDepth(float depth) => depth >= ElderShallowMin && depth <= ElderShallowMax;
        /// <summary>
        /// The ray starts 0.75 m above the water and reaches 1.35 m down, hitting terrain only, so
        /// the bed can be at most 0.6 m deep. Depth is water height minus bed height. The bed must
        /// be Swamp with normal.y at least 0.7. The clearance capsule spans 0.52–1.42 m up with
        /// radius 0.48, so its base sits 0.04 m above the lifted point. Any blocker other than a
        /// character or item drop rejects the site.
        /// </summary>
        internal static bool TryShallowElderGround(Vector3 probe, float water, out Vector3 result)
        {
            result = Vector3.zero; probe.y = water + .75f;
            if (!UnityEngine.Physics.Raycast(probe, Vector3.down, out var terrain, 1.35f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore) ||
                !ElderShallowDepth(water - terrain.point.y) || terrain.normal.y < .7f) return false;
            var soil = Heightmap.FindHeightmap(terrain.point);
            if (!soil || (soil.GetBiome(terrain.point) & Heightmap.Biome.Swamp) == 0) return false;
            var center = terrain.point + Vector3.up * .025f;
            int blockers = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small");
            foreach (var hit in UnityEngine.Physics.OverlapCapsule(center + Vector3.up * .52f, center + Vector3.up * 1.42f, .48f, blockers, QueryTriggerInteraction.Ignore))
                if (!hit.GetComponentInParent<Character>() && !hit.GetComponentInParent<ItemDrop>()) return false;
            result = center; return true;
        }
        /// <summary>
        /// Casts down from top for top minus bottom, through terrain only when soilOnly is set. The
        /// hit must not be above ceiling, must clear the water by more than 0.1 m, have normal.y of
        /// at least 0.7 and match the biome mask. The capsule's lowest point sits 0.09 m above the
        /// lifted hit.
        /// </summary>
        internal static bool TryLandmarkGround(Vector3 probe, float top, float bottom, float ceiling, bool soilOnly, float radius, Heightmap.Biome biome, out Vector3 result)
        {
            result = Vector3.zero; probe.y = top;
            int surfaces = soilOnly ? LayerMask.GetMask("terrain") : LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            if (!UnityEngine.Physics.Raycast(probe, Vector3.down, out var hit, top - bottom, surfaces, QueryTriggerInteraction.Ignore) ||
                hit.point.y > ceiling || hit.point.y <= ZoneSystem.instance.m_waterLevel + .1f || hit.normal.y < .7f) return false;
            var soil = Heightmap.FindHeightmap(hit.point);
            if (!soil || (soil.GetBiome(hit.point) & biome) == 0) return false;
            var center = hit.point + Vector3.up * .025f;
            int blockers = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small");
            foreach (var found in UnityEngine.Physics.OverlapCapsule(center + Vector3.up * (radius + .09f), center + Vector3.up * (radius + .28f), radius, blockers, QueryTriggerInteraction.Ignore))
                if (!found.GetComponentInParent<Character>() && !found.GetComponentInParent<ItemDrop>()) return false;
            result = center; return true;
        }
        /// <summary>
        /// For each anchor and each offset, casts from 2 m above down 2.45 m. The hit must be the
        /// matching authored wall, nearly flat (normal.y ≥ 0.9), more than 0.14 m above water and
        /// in the landmark biome. It then needs headroom for the plant and a reachable standing
        /// spot; the first site passing all checks is returned.
        /// </summary>
        internal static bool TryLandmarkStone(string name, Vector3 center, Quaternion rot, float waterLevel, out Vector3 result, out Vector3 stand, out Piece supporting)
        {
            result = stand = Vector3.zero; supporting = null;
            var anchors = name == "Ruin3" ? Ruin3StoneAnchors : name == "SwampRuin1" ? SwampRuin1StoneAnchors : name == "SwampRuin2" ? SwampRuin2StoneAnchors : null;
            if (anchors == null) return false;
            var biome = LandmarkBiome(name);
            int world = LayerMask.GetMask("terrain", "piece", "static_solid", "Default", "Default_small");
            int obstacles = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small");
            foreach (var anchor in anchors)
            {
                var nativePivot = center + rot * anchor.Local;
                foreach (var local in StoneOffsets)
                {
                    var crop = nativePivot + rot * new Vector3(local.x, 0, local.y);
                    if (!UnityEngine.Physics.Raycast(crop + Vector3.up * 2, Vector3.down, out var hit, 2.45f, world, QueryTriggerInteraction.Ignore)) continue;
                    var piece = hit.collider.GetComponentInParent<Piece>();
                    if (!IsAuthoredStone(piece, anchor.Prefab, nativePivot) || hit.normal.y < .9f || hit.point.y <= waterLevel + .14f) continue;
                    var soil = Heightmap.FindHeightmap(hit.point);
                    if (!soil || (soil.GetBiome(hit.point) & biome) == 0) continue;
                    var site = hit.point + Vector3.up * .022f;
                    if (UnityEngine.Physics.CheckCapsule(site + Vector3.up * .47f, site + Vector3.up * .7f, .38f, obstacles, QueryTriggerInteraction.Ignore)) continue;
                    if (!TryStoneApproach(site, waterLevel, world, obstacles, out stand)) continue;
                    result = site; supporting = piece; return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Accepts only a non-player piece of the named prefab whose pivot lies within 0.11 m of
        /// the expected one (0.11² = 0.0121) and whose network view is valid.
        /// </summary>
        internal static bool IsAuthoredStone(Piece piece, string prefab, Vector3 nativePivot)
            => piece && !piece.IsPlacedByPlayer() &&
               Utils.GetPrefabName(piece.gameObject) == prefab &&
               (piece.transform.position - nativePivot).sqrMagnitude <= .0121f &&
               piece.GetComponent<ZNetView>() && piece.GetComponent<ZNetView>().IsValid();
        /// <summary>
        /// Tries 24 spots: 12 directions 30° apart at 1.05 m, then at 1.45 m. Ground must be no
        /// more than 0.18 m above the crop, more than 0.1 m above water, with normal.y at least
        /// 0.75. The spot also needs a body-sized clear capsule and a clear line from 1.52 m above
        /// the foot to just above the crop.
        /// </summary>
        private static bool TryStoneApproach(Vector3 crop, float water, int world, int obstacles, out Vector3 stand)
        {
            stand = Vector3.zero;
            for (int ring = 0; ring < 2; ring++) for (int dir = 0; dir < 12; dir++)
            {
                float a = dir * Mathf.PI / 6f, r = ring == 0 ? 1.05f : 1.45f;
                if (!UnityEngine.Physics.Raycast(crop + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r) + Vector3.up * .3f,
                    Vector3.down, out var hit, 1.55f, world, QueryTriggerInteraction.Ignore) ||
                    hit.normal.y < .75f || hit.point.y <= water + .1f || hit.point.y > crop.y + .18f) continue;
                var foot = hit.point + Vector3.up * .04f;
                if (UnityEngine.Physics.CheckCapsule(foot + Vector3.up * .43f, foot + Vector3.up * 1.43f, .34f, obstacles, QueryTriggerInteraction.Ignore) ||
                    UnityEngine.Physics.Linecast(foot + Vector3.up * 1.52f, crop + Vector3.up * .3f, obstacles, QueryTriggerInteraction.Ignore)) continue;
                stand = foot; return true;
            }
            return false;
        }
        /// <summary>
        /// Squared distance on the horizontal plane only, ignoring height.
        /// </summary>
        internal static float FlatSqrDistance(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).sqrMagnitude;
    }
}

/*
 * Builds and tunes the berry and squash content: crookneck and honeynut vine plants, a thorny
 * Mountain blackberry bush, an oven-baked berry pie, a curry, and poisonous elder berries with two
 * jams. Bind methods create config entries. Register methods clone native prefabs and build items,
 * recipes and bushes from them. Apply methods copy the current config values onto those prefabs
 * and onto live instances. A blackberry bush beside a new MountainWell1 tower is chosen from the
 * seed in SelectBlackberryTower and placed later by the owner in ResolveBlackberryTower, which
 * writes a ZDO marker so placement runs only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MelbeVik;

public sealed partial class Plugin : BaseUnityPlugin
{
	/// <summary>
	/// Replaces the root colliders with one BoxCollider that encloses every mesh whose renderer is
	/// enabled, measured in the root's local space. Each mesh corner is taken to world space and
	/// back into root space, so rotation and scale on child transforms are included.
	/// </summary>
	private static void FitBiomeDish(GameObject go)
	{
		Bounds bounds = default;
		var first = true;
		foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
			if (mf.sharedMesh && mf.GetComponent<Renderer>() && mf.GetComponent<Renderer>().enabled)
			{
				var local = mf.sharedMesh.bounds;
				// Visits all eight corners of the mesh's local bounds. For example, i=1, j=0, k=1
				// gives (max.x, min.y, max.z).
				for (var i = 0; i < 2; ++i) for (var j = 0; j < 2; ++j) for (var k = 0; k < 2; ++k)
				{
					var point = new Vector3(i == 0 ? local.min.x : local.max.x, j == 0 ? local.min.y : local.max.y, k == 0 ? local.min.z : local.max.z);
					var localPoint = go.transform.InverseTransformPoint(mf.transform.TransformPoint(point));
					// The first corner seeds a zero-size box. Encapsulating into the default
					// Bounds would also pull in the local origin.
					if (first) { bounds = new Bounds(localPoint, Vector3.zero); first = false; }
					else bounds.Encapsulate(localPoint);
				}
			}
		// With no qualifying mesh, the method returns before any collider is destroyed, so the
		// object keeps its original colliders.
		if (first) return;
		// Only colliders on the root object are removed; colliders on children stay.
		// DestroyImmediate takes effect at once, so the new collider is the only root collider
		// from here on.
		foreach (var c in go.GetComponents<Collider>()) Object.DestroyImmediate(c);
		var bc = go.AddComponent<BoxCollider>();
		bc.center = bounds.center;
		// Pads the box by 0.002 in total, which is 0.001 on each face.
		bc.size = bounds.size + Vector3.one * 0.002f;
	}

	private void RegisterBiomeVines()
	{
		// Each root is built before its plant because CreatePlant takes the root as an argument.
		crookneckRoot = CreateVineRoot(2, crookneckHarvest, crookneckFruit);
		honeynutRoot = CreateVineRoot(3, honeynutHarvest, honeynutFruit);
		crookneckPlant = CreatePlant("MelbeVik_CrookneckVinePlant", Native("sapling_carrot"), crookneckSeed, crookneckRoot,
			"Crookneck vine", "Plains or Meadows crop. One seed grows up to three separately harvested squash with enough clear cultivated space.",
			"VineCrookneckInitialFlowering", "VineCrookneckInitialGrowing", "CrookneckSeedIcon", true);
		honeynutPlant = CreatePlant("MelbeVik_HoneynutVinePlant", Native("sapling_carrot"), honeynutSeed, honeynutRoot,
			"Honeynut vine", "Mistlands or Meadows crop. One seed grows up to three separately harvested squash with enough clear cultivated space.",
			"VineHoneynutInitialFlowering", "VineHoneynutInitialGrowing", "HoneynutSeedIcon", true);
		// Setting the biome after CreatePlant overrides whatever it assigned. The OR of the flags
		// lets the plant grow in either biome.
		crookneckPlant.GetComponent<Plant>().m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Plains;
		honeynutPlant.GetComponent<Plant>().m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Mistlands;
	}

	/// <summary>
	/// Index 0 of biomeSeeds, biomeGrowMin, biomeGrowMax and biomeRadius is crookneck and index 1
	/// is honeynut.
	/// </summary>
	private void ApplyBiomeSquashBalance()
	{
		// Returns early if the vine plants have not been registered yet.
		if (!crookneckPlant || !honeynutPlant) return;
		crookneckSeedRecipe.m_amount = biomeSeeds[0].Value;
		honeynutSeedRecipe.m_amount = biomeSeeds[1].Value;
		// When PlantEverythingOverrides returns true, grow times and radius are left alone, but
		// seed amounts and food values below are still applied.
		if (!Compatibility.PlantEverythingOverrides())
		{
			ApplyBiomePlant(crookneckPlant.GetComponent<Plant>(), 0);
			ApplyBiomePlant(honeynutPlant.GetComponent<Plant>(), 1);
			// Changing the prefab only affects new spawns, so existing scene plants are found by
			// prefab name and updated too.
			foreach (var plant in FindObjectsByType<Plant>(FindObjectsSortMode.None))
			{
				var prefab = Utils.GetPrefabName(plant.gameObject);
				if (prefab == "MelbeVik_CrookneckVinePlant") ApplyBiomePlant(plant, 0);
				else if (prefab == "MelbeVik_HoneynutVinePlant") ApplyBiomePlant(plant, 1);
			}
		}
		for (var i = 0; i < biomeFoods.Length; ++i)
		{
			var f = biomeFoods[i]; var s = f.item.GetComponent<ItemDrop>().m_itemData.m_shared;
			// Only biome food index 5 gets eitr, taken from honeynutEitr. Every other food has its
			// eitr forced to 0.
			s.m_food = f.health.Value; s.m_foodStamina = f.stamina.Value; s.m_foodEitr = i == 5 ? honeynutEitr.Value : 0f;
			s.m_foodBurnTime = f.duration.Value; s.m_foodRegen = f.regen.Value;
			// Cost j maps to recipe resource j, so each recipe must have at least costs.Length
			// resources.
			for (var j = 0; j < f.costs.Length; ++j) f.recipe.m_resources[j].m_amount = f.costs[j].Value;
		}
	}
	/// <summary>
	/// The max grow time is clamped so it is never below the min. For example, a min of 4000 and a
	/// max of 3000 both end up at 4000.
	/// </summary>
	private void ApplyBiomePlant(Plant p, int i) { p.m_growTime = biomeGrowMin[i].Value; p.m_growTimeMax = Math.Max(p.m_growTime, biomeGrowMax[i].Value); p.m_growRadius = biomeRadius[i].Value; }
	private void BindBlackberries()
	{
		blackberryRespawn = BindBerryRespawn("Mountain Blackberries");
		blackberryTowers = Entry("Mountain Blackberries", "NewTowerBushes", true, "Allow up to three persistent wild blackberry bushes at the base of a newly generated MountainWell1. Does not refill already generated towers or change Kabocha placement.");
		blackberryChance = Entry("Mountain Blackberries", "TowerChance", 1f, "Chance to attempt the cluster of up to three bushes at a new sunken Mountain tower. Default 1 (100%); existing saved values are retained. Obstructed ground may prevent placement.", new AcceptableValueRange<float>(0f, 1f));
		blackberryPierce = Entry("Mountain Blackberries", "ThornPierceDamage", BlackberryThornPierceDefault, "Piercing contact damage before native armor/resistance. Active thorns add 6 frost; set piercing to 0 to disable the hit.", new AcceptableValueRange<float>(0f, 26f));
		var thornBalance = Entry("Mountain Blackberries", "ThornBalance0321Applied", false, "Internal one-time upgrade marker for the previous default thorn damage. Leave enabled once migrated.");
		// One-time migration: if the marker is still false and piercing equals the old default of
		// 10, it is reset to the current default. The marker is then set to true, so a value of 10
		// the user chooses later is kept.
		if (!thornBalance.Value) { if (blackberryPierce.Value == 10f) blackberryPierce.Value = BlackberryThornPierceDefault; thornBalance.Value = true; }
		var thornBalance2 = Entry("Mountain Blackberries", "ThornBalance0322Applied", false, "Internal one-time upgrade marker for the previous 26-point piercing default. Leave enabled once migrated.");
		// The second migration runs after the first one and does the same for the old 26 default,
		// with its own marker.
		if (!thornBalance2.Value) { if (blackberryPierce.Value == 26f) blackberryPierce.Value = BlackberryThornPierceDefault; thornBalance2.Value = true; }
		blackberryInterval = Entry("Mountain Blackberries", "ThornIntervalSeconds", 4f, "Minimum interval per player across all blackberry bushes. Prevents overlapping bushes multiplying contact damage.", new AcceptableValueRange<float>(1f, 10f));
	}
	private void RegisterBlackberries()
	{
		blackberry = CreateItem(BlackberryId, "CarrotSeeds", "Blackberries", "Dark, plump Mountain berries. Gather carefully: their bushes are thorny.", "BlackberryItem", "BlackberryIcon", .1f);
		// Health and stamina are fixed values, while burn time, regen and eat animation time are
		// copied from the native Raspberry.
		var fd = blackberry.GetComponent<ItemDrop>().m_itemData.m_shared; var raspberry = Native("Raspberry").GetComponent<ItemDrop>().m_itemData.m_shared;
		fd.m_itemType = ItemDrop.ItemData.ItemType.Consumable; fd.m_food = 11f; fd.m_foodStamina = 35f; fd.m_foodEitr = 0f;
		fd.m_foodBurnTime = raspberry.m_foodBurnTime; fd.m_foodRegen = raspberry.m_foodRegen; fd.m_foodEatAnimTime = raspberry.m_foodEatAnimTime;
		blackberryBush = Clone(BlackberryBushId, Native("RaspberryBush"));
		// A fresh DropTable keeps the clone from inheriting the raspberry bush's extra drops.
		var pickable = blackberryBush.GetComponent<Pickable>(); pickable.m_respawnTimeMinutes = blackberryRespawn.Value; pickable.m_itemPrefab = blackberry; pickable.m_overrideName = "Blackberry bush"; pickable.m_extraDrops = new DropTable();
		var staticPhysics = blackberryBush.GetComponent<StaticPhysics>(); if (staticPhysics) Object.DestroyImmediate(staticPhysics);
		TintBlackberryBush(blackberryBush);
		var thorns = new GameObject("Blackberry thorns"); thorns.transform.SetParent(blackberryBush.transform, false);
		// The thorn child goes on the character_trigger layer when that layer exists. Otherwise it
		// falls back to the bush's own layer.
		var triggerLayer = LayerMask.NameToLayer("character_trigger"); thorns.layer = triggerLayer < 0 ? blackberryBush.layer : triggerLayer;
		// A trigger sphere of radius 0.65 centred 0.75 up covers the bush body. BlackberryThorns
		// on the same object handles contact.
		var sphere = thorns.AddComponent<SphereCollider>(); sphere.isTrigger = true; sphere.center = new Vector3(0f, .75f, 0f); sphere.radius = .65f;
		thorns.AddComponent<BlackberryThorns>();
		// The wild variant is cloned after tinting and after the thorns child is added, so it
		// inherits both.
		wildBlackberryBush = Clone(WildBlackberryBushId, blackberryBush);
		// Wild bushes always yield exactly 2 berries, because m_dontScale turns off amount
		// scaling.
		var wildPickable = wildBlackberryBush.GetComponent<Pickable>(); wildPickable.m_amount = 2; wildPickable.m_minAmountScaled = 2; wildPickable.m_dontScale = true;
		// The wild bush is only added as a prefab. The garden version below is registered as a
		// farm bush in the Mountain biome.
		PrefabManager.Instance.AddPrefab(new CustomPrefab(wildBlackberryBush, false));
		RegisterFarmBush(blackberryBush, blackberry, "Blackberry bush", "A thorny berry bush for your garden. Regrows fruit after harvest.", "BlackberryBushPlantingIcon", Heightmap.Biome.Mountain, 30);
	}
	/// <summary>
	/// The decoded texture is kept in a static field and reused on later calls. The 2x2 size is a
	/// placeholder that LoadImage replaces with the image's real size.
	/// </summary>
	private static Texture2D BlackberryBushAlbedo()
	{
		if (blackberryBushAlbedo) return blackberryBushAlbedo;
		using var s = typeof(Plugin).Assembly.GetManifestResourceStream("MelbeVik.Art.BlackberryBushAlbedo.png") ?? throw new InvalidDataException("Missing original blackberry bush albedo");
		using var m = new MemoryStream(); s.CopyTo(m);
		var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
		var load = typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
		// LoadImage is found and invoked by reflection. If it is missing or returns false, the
		// texture is destroyed and an exception is thrown.
		if (load == null || !(bool)load.Invoke(null, new object[] { texture, m.ToArray(), false })) { Object.Destroy(texture); throw new InvalidDataException("Invalid blackberry bush albedo"); }
		texture.name = "BlackberryBushAlbedo_original"; texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp;
		return blackberryBushAlbedo = texture;
	}

	/// <summary>
	/// Each matching material is swapped for a new Material copy, so the native raspberry prefab's
	/// materials are left untouched.
	/// </summary>
	private static void TintBlackberryBush(GameObject go)
	{
		foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
		{
			var materials = renderer.sharedMaterials;
			for (var i = 0; i < materials.Length; ++i) if (materials[i]) switch (materials[i].name)
			{
			// The fruit material gets the embedded albedo with a white colour, and its renderer's
			// transform is scaled up by 1.2.
			case "raspberry": { var m = new Material(materials[i]); m.name = "Blackberry_fruit"; m.color = Color.white; m.mainTexture = BlackberryBushAlbedo(); materials[i] = m; renderer.transform.localScale *= 1.2f; } break;
			case "Bush01_raspberry": { var m = new Material(materials[i]); m.name = "Blackberry_leaves"; m.color *= new Color(.72f, .78f, .73f, 1f); materials[i] = m; } break;
			}
			// The edited array must be assigned back, because sharedMaterials returns a copy.
			renderer.sharedMaterials = materials;
		}
	}

	internal float BlackberryDamage => blackberryPierce.Value;
	internal float BlackberryInterval => blackberryInterval.Value;
	/// <summary>
	/// This is deterministic: the same tower seed always gives the same decision.
	/// ResolveBlackberryTower XORs the same constant into its seed.
	/// </summary>
	internal bool SelectBlackberryTower(string location, int seed) => Ready && blackberryTowers.Value && location == "MountainWell1" && new System.Random(seed ^ 1111839281).NextDouble() < blackberryChance.Value;
	internal void ResolveBlackberryTower(LocationProxy proxy, ZNetView view)
	{
		// Only a valid, owned view proceeds, so a single client resolves each tower.
		if (!Ready || !view || !view.IsValid() || !view.IsOwner()) return;
		var zdo = view.GetZDO();
		// Marker value 1 means a bush is pending. It is set to 2 below, so later loads stop at
		// this check.
		if (zdo.GetInt(BlackberryTowerMarker, 0) != 1 || zdo.GetInt(ZDOVars.s_location, 0) != "MountainWell1".GetStableHashCode()) return;
		// The tower is marked resolved before the config and prefab checks, so a tower resolved
		// while placement is disabled never gets a bush later.
		zdo.Set(BlackberryTowerMarker, 2);
		if (!blackberryTowers.Value || !wildBlackberryBush) return;
		// The global UnityEngine.Random state is restored in finally, so anything that draws from
		// it during Instantiate leaves the global sequence unchanged.
		var saved = UnityEngine.Random.state;
		try
		{
			var random = new System.Random(zdo.GetInt(ZDOVars.s_seed, 0) ^ 1111839281);
			// The seeded random picks the first of the eight probe directions and a yaw from 0 to
			// 359 degrees. At most one bush is instantiated here.
			if (TryBlackberryPosition(proxy.transform.position, proxy.transform.rotation, random.Next(8), out var position))
				Instantiate(wildBlackberryBush, position, Quaternion.Euler(0, random.Next(360), 0));
		}
		catch (Exception ex) { Logger.LogWarning("Blackberry tower placement skipped: " + ex.Message); }
		finally { UnityEngine.Random.state = saved; }
	}
	/// <summary>
	/// Probes eight directions in 45-degree steps, 1.1 m out from pos and rotated by rot. Each ray
	/// starts 3 m below pos and is cast 12 m down. For example, start=3 and i=6 give (9 % 8) = 1,
	/// which is 45 degrees.
	/// </summary>
	internal static bool TryBlackberryPosition(Vector3 pos, Quaternion rot, int start, out Vector3 at)
	{
		var ground = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
		var obstructions = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small");
		// Syncs transforms so the raycasts and capsule test see recently moved colliders.
		Physics.SyncTransforms();
		for (var i = 0; i < 8; ++i)
		{
			var angle = ((start + i) % 8) * Mathf.PI * .25f;
			// A hit is accepted only on ground with normal.y of at least 0.8, at least 5 m below
			// pos, and more than 0.1 above the water level.
			if (Physics.Raycast(pos + rot * new Vector3(Mathf.Cos(angle) * 1.1f, -3f, Mathf.Sin(angle) * 1.1f), Vector3.down, out var hit, 12f, ground, QueryTriggerInteraction.Ignore) && !(hit.normal.y < .8f) && !(hit.point.y > pos.y - 5f) && !(hit.point.y <= ZoneSystem.instance.m_waterLevel + .1f))
			{
				at = hit.point + Vector3.up * .02f;
				// The capsule's sphere centres run from 0.68 to 1.1 above the point with a radius
				// of 0.65. Its bottom therefore sits 0.03 above the ground, so the ground itself
				// does not count as an obstruction.
				if (!Physics.CheckCapsule(at + Vector3.up * .68f, at + Vector3.up * 1.1f, .65f, obstructions, QueryTriggerInteraction.Ignore)) return true;
			}
		}
		// On failure, at is set to zero and false is returned.
		at = Vector3.zero; return false;
	}

	private void RegisterBerryPieOven()
	{
		// The unbaked pie is a stackable material with no food values, so it cannot be eaten
		// before baking.
		warmBerryPieUnbaked = CreateItem(WarmBerryPieUnbakedId, "CarrotSeeds", "Unbaked berry pie", "A prepared four-berry pie in pale barley dough. Bake in a stone oven before eating.", "WarmBerryPieUnbaked", "WarmBerryPieUnbakedIcon", 1f);
		var raw = warmBerryPieUnbaked.GetComponent<ItemDrop>().m_itemData.m_shared; raw.m_maxStackSize = 10; raw.m_itemType = ItemDrop.ItemData.ItemType.Material; raw.m_food = raw.m_foodStamina = raw.m_foodEitr = 0f;
		// Transform.Find returns null if the child is missing, which makes this rename throw. The
		// raw pie and the baked pie both get a child named attach_cook.
		warmBerryPieUnbaked.transform.Find("WarmBerryPieUnbaked").name = "attach_cook";
		biomeFoods[2].item.transform.Find("WarmBerryPie").name = "attach_cook";
		FitBiomeDish(warmBerryPieUnbaked);
		// The pie recipe now crafts the unbaked item at the prep table, level 1. The baked biome
		// food then comes only from the oven conversion.
		biomeFoods[2].recipe.m_item = warmBerryPieUnbaked.GetComponent<ItemDrop>(); biomeFoods[2].recipe.m_craftingStation = Native("piece_preptable").GetComponent<CraftingStation>(); biomeFoods[2].recipe.m_minStationLevel = 1;
		AddBerryPieOvenConversion(Native("piece_oven").GetComponent<CookingStation>());
	}
	/// <summary>
	/// This can be handed any cooking station, but it only changes instances of the piece_oven
	/// prefab.
	/// </summary>
	private void AddBerryPieOvenConversion(CookingStation? oven)
	{
		// Bake the raw berry pie using the game's own oven Lox Pie conversion as the
		// copied contract: same input station, same cook time, same baked product.
		if (!warmBerryPieUnbaked || !oven || Utils.GetPrefabName(oven.gameObject) != "piece_oven") return;
		// Throws if the native oven has no LoxPieUncooked to LoxPie conversion, because the cook
		// time is copied from it.
		var native = Native("piece_oven").GetComponent<CookingStation>().m_conversion
			.FirstOrDefault(c => c.m_from && c.m_from.name == "LoxPieUncooked" && c.m_to && c.m_to.name == "LoxPie")
			?? throw new InvalidOperationException("Native Lox pie oven conversion unavailable");
		// Removes any earlier berry pie entry so repeated calls leave exactly one.
		oven.m_conversion.RemoveAll(c => c.m_from && c.m_from.name == WarmBerryPieUnbakedId);
		oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = warmBerryPieUnbaked.GetComponent<ItemDrop>(), m_to = biomeFoods[2].item.GetComponent<ItemDrop>(), m_cookTime = native.m_cookTime });
	}
	/// <summary>
	/// The four cost defaults follow the same order as the ingredient list passed to RegisterFood
	/// below.
	/// </summary>
	private void BindBrambleCurry() { brambleCurry = BindFood("Bramble Squash Curry", 45f, 45f, new[] { 4, 4, 2, 2 }, new[] { "Blackberries per portion.", "Thistle per portion.", "Crookneck squash per portion.", "Cooked wolf meat per portion." }, 1800, 4f); }
	private void RegisterBrambleCurry()
	{
		RegisterFood(brambleCurry, BrambleCurryId, "Bramble Squash Curry", "Golden crookneck, cooked wolf meat and fragrant thistle in a rich blackberry curry.", "BrambleSquashCurry", new[] { BlackberryId, "Thistle", "MelbeVik_Crookneck", "CookedWolfMeat" });
		// The child is moved to the origin and renamed attach before FitBiomeDish runs, so the
		// collider is measured from the final layout.
		brambleCurry.recipe.m_minStationLevel = 4; var source = brambleCurry.item.transform.Find("BrambleSquashCurry"); source.localPosition = Vector3.zero; source.name = "attach"; FitBiomeDish(brambleCurry.item);
	}
	private void ApplyBrambleCurry()
	{
		// Returns if the curry was never bound or registered. Eitr is always forced to 0.
		if (brambleCurry == null || !brambleCurry.item) return; var shared = brambleCurry.item.GetComponent<ItemDrop>().m_itemData.m_shared;
		shared.m_food = brambleCurry.health.Value; shared.m_foodStamina = brambleCurry.stamina.Value; shared.m_foodEitr = 0f; shared.m_foodBurnTime = brambleCurry.duration.Value; shared.m_foodRegen = brambleCurry.regen.Value;
		for (var i = 0; i < brambleCurry.costs.Length; ++i) brambleCurry.recipe.m_resources[i].m_amount = brambleCurry.costs[i].Value;
	}

	private void BindElderBerries()
	{
		elderRespawn = BindBerryRespawn("Elder Berries");
		elderBushesEnabled = Entry("Elder Berries", "NaturalSwampBushes", true, "Try up to five wild Elder Berry Bushes in shallow water around each new SwampWell1. Existing bushes and explored wells are not changed.");
		elderDensity = Entry("Elder Berries", "DensityMultiplier", 1f, "Legacy open-Swamp density setting retained for compatibility; only sunken well generation is used.", new AcceptableValueRange<float>(0f, 3f));
		elderHealth = Entry("Elder Berries", "Health", 8f, "Raw berry food health; raw berries also poison the eater.", new AcceptableValueRange<float>(1f, 100f));
		elderStamina = Entry("Elder Berries", "Stamina", 25f, "Raw berry food stamina; cooking into either jam removes the raw-berry poison.", new AcceptableValueRange<float>(1f, 100f));
		elderHoneyJam = BindFood("Honeyed Elder Preserve", 18f, 60f, new[] { 4, 2 }, new[] { "Elder berries per portion.", "Honey per portion." }, 1800, 2f);
		elderMixedJam = BindFood("Swamp Berry Conserve", 32f, 48f, new[] { 3, 2, 2, 2 }, new[] { "Elder berries per portion.", "Raspberries per portion.", "Blueberries per portion.", "Honey per portion." }, 1800, 3f);
	}
	private void RegisterElderBerries()
	{
		// The description is formatted from the poison constants, so the text follows the effect's
		// damage and duration.
		elderBerry = CreateItem(ElderBerryId, "CarrotSeeds", "Elder Berries", string.Format("Glossy red berries from shallow water around sunken Swamp wells. POISONOUS RAW: {0:0} poison damage over {1:0} seconds before normal damage modifiers. No healing from this berry until the poison wears off. Cook into jam for safe eating.", SE_ElderBerryPoison.BaseDamage, SE_ElderBerryPoison.Duration), "ElderBerryItem", "ElderBerryIcon", .1f);
		var fd = elderBerry.GetComponent<ItemDrop>().m_itemData.m_shared; var blue = Native("Blueberries").GetComponent<ItemDrop>().m_itemData.m_shared;
		fd.m_itemType = ItemDrop.ItemData.ItemType.Consumable; fd.m_maxStackSize = 50; fd.m_food = elderHealth.Value; fd.m_foodStamina = elderStamina.Value; fd.m_foodEitr = 0f;
		fd.m_foodBurnTime = 600f; fd.m_foodRegen = 1f; fd.m_foodEatAnimTime = blue.m_foodEatAnimTime;
		// RegisterElderPoison must run first, because it creates the effect that is assigned here.
		RegisterElderPoison(); fd.m_consumeStatusEffect = elderPoison;
		// The donor blueberry art is hidden and replaced. The returned fruit object is the part
		// hidden while the bush is picked.
		elderBush = Clone(ElderBushId, Native("BlueberryBush")); OriginalArt.HideDonor(elderBush); OriginalArt.Add(elderBush, "ElderBush");
		var fruit = OriginalArt.Add(elderBush, "ElderBushFruit");
		var pickable = elderBush.GetComponent<Pickable>(); pickable.m_respawnTimeMinutes = elderRespawn.Value; pickable.m_itemPrefab = elderBerry; pickable.m_overrideName = "Elder Berry Bush"; pickable.m_hideWhenPicked = fruit; pickable.m_extraDrops = new DropTable();
		RegisterFarmBush(elderBush, elderBerry, "Elder Berry Bush", "A garden berry bush. Raw berries are poisonous; cook them into jam.", "ElderBerryIcon", Heightmap.Biome.Swamp, 25);
		RegisterFood(elderHoneyJam, ElderHoneyJamId, "Honeyed Elder Preserve", "Elder Berries simmered thoroughly with honey. Sweet, mellow and safe to eat.", "ElderHoneyJam", new[] { ElderBerryId, "Honey" });
		RegisterFood(elderMixedJam, ElderMixedJamId, "Swamp Berry Conserve", "Cooked elder berries, raspberries and blueberries folded into a rich honey conserve. Safe to eat.", "ElderMixedJam", new[] { ElderBerryId, "Raspberry", "Blueberries", "Honey" });
		foreach (var food in new[] { elderHoneyJam, elderMixedJam })
		{
			food.recipe.m_minStationLevel = 3;
			// Clears any consume effect on the jams so they never poison the eater.
			// ApplyElderBerries clears it again.
			food.item.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = null;
			var attach = food.item.transform.Find(food == elderHoneyJam ? "ElderHoneyJam" : "ElderMixedJam"); attach.name = "attach"; attach.localPosition = Vector3.zero;
		}
		// Pushes the current config values onto the new items and then into vegetation.
		ApplyElderBerries();
	}
	private void ApplyElderBerries()
	{
		// Raw berry stats are refreshed only if the berry exists. Jams that are missing are
		// skipped.
		if (elderBerry) { var fd = elderBerry.GetComponent<ItemDrop>().m_itemData.m_shared; fd.m_food = elderHealth.Value; fd.m_foodStamina = elderStamina.Value; }
		foreach (var food in new[] { elderHoneyJam, elderMixedJam })
		{
			if (food == null || !food.item) continue;
			var shared = food.item.GetComponent<ItemDrop>().m_itemData.m_shared;
			shared.m_food = food.health.Value; shared.m_foodStamina = food.stamina.Value; shared.m_foodEitr = 0f; shared.m_foodBurnTime = food.duration.Value;
			shared.m_foodRegen = food.regen.Value; shared.m_consumeStatusEffect = null;
			for (var i = 0; i < food.costs.Length; ++i) food.recipe.m_resources[i].m_amount = food.costs[i].Value;
		}
		ApplyElderVegetation();
	}
	/// <summary>
	/// Keeps one Swamp vegetation entry for the elder bush, but it is always disabled, so it never
	/// spawns as open vegetation. Returns if the zone system, the bush or the config entry is not
	/// ready.
	/// </summary>
	internal void ApplyElderVegetation()
	{
		if (!ZoneSystem.instance || !elderBush || elderBushesEnabled == null) return;
		var vegetation = ZoneSystem.instance.m_vegetation;
		var native = vegetation.FirstOrDefault(v => v.m_prefab && v.m_prefab.name == "BlueberryBush");
		if (native == null) return;
		// Looks up an existing entry by name first, so repeated calls never add a second clone.
		var clone = vegetation.FirstOrDefault(v => v.m_name == ElderBushId);
		if (clone == null)
		{
			// MemberwiseClone is invoked by reflection to make a shallow copy. Reference-typed
			// fields stay shared with the native blueberry entry.
			clone = (ZoneSystem.ZoneVegetation)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(native, null);
			clone.m_name = ElderBushId; clone.m_prefab = elderBush; clone.m_biome = Heightmap.Biome.Swamp; clone.m_minAltitude = .1f;
			vegetation.Add(clone);
		}
		clone.m_enable = false;
	}
	private void RegisterElderPoison()
	{
		// Builds the status effect in code, with its duration from SE_ElderBerryPoison.Duration
		// and an icon from OriginalArt.
		elderPoison = ScriptableObject.CreateInstance<SE_ElderBerryPoison>();
		elderPoison.name = SE_ElderBerryPoison.EffectId; elderPoison.m_name = "Raw berry poisoning"; elderPoison.m_category = "MelbeVikRawBerryPoison";
		elderPoison.m_icon = OriginalArt.Icon("ElderBerryIcon"); elderPoison.m_ttl = SE_ElderBerryPoison.Duration; elderPoison.m_flashIcon = true;
		elderPoison.m_tooltip = string.Format("Raw elder berries deal {0:0} poison damage over {1:0} seconds before resistance, armor and world modifiers. This berry provides no healing until the poison wears off. Does not stack.", SE_ElderBerryPoison.BaseDamage, SE_ElderBerryPoison.Duration);
		// The stock poison's start and stop effects are reused only when ObjectDB and that effect
		// exist. Otherwise the new effect has none.
		var stock = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectPoison) : null;
		if (stock) { elderPoison.m_startEffects = stock.m_startEffects; elderPoison.m_stopEffects = stock.m_stopEffects; }
		// Throws if registration fails, so RegisterElderBerries stops before it assigns an
		// unregistered effect.
		if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(elderPoison, false))) throw new InvalidOperationException("Raw berry poison effect registration failed");
	}
	private void BindSwampTowerVines()
	{
		// Only binds the two acquisition entries, so existing config keys keep their saved values.
		swampTowerVinesEnabled = Entry("Acquisition", "SwampTowerVines", true, "Legacy setting, retained for compatibility; new towers use mature pumpkins, and saved vines still load.");
		swampTowerVineChance = Entry("Acquisition", "SwampTowerVineChance", .6f, "Legacy chance for the retired naturally growing swamp tower vine route.", new AcceptableValueRange<float>(0f, 1f));
	}
}

/*
 * Registers a pumpkin farming mod: it binds admin-only config entries, applies Harmony patches,
 * and once vanilla prefabs exist, clones native carrot prefabs into pumpkin and seed items,
 * harvest pickables and plants before handing off to many other Register steps. Bind calls must
 * run in Awake before Register, because CreatePlant and CreateHarvest read config values at
 * registration. Register sets Ready, which gates every balance pass. Any config change only raises
 * a dirty flag, and Update later turns that flag into one ApplyBalance call. That call pushes
 * config values onto both the prefabs and the plants, pickables and drop tables already in the
 * scene.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Linq;
using UnityEngine;
namespace MelbeVik {
[BepInPlugin(Id, "MelbeVik", "0.3.28")]
[BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
[BepInDependency("advize.PlantEasily", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("advize.PlantEverything", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed partial class Plugin : BaseUnityPlugin {
 /// <summary>
 /// Instance is assigned at the start of Awake. Ready turns true only after every Register step has
 /// succeeded, so Update and ApplyBalance stay idle until all prefabs below exist.
 /// </summary>
 public const string Id = "teldalio.pumpkin"; public static Plugin Instance; public bool Ready {get;private set;}
 /// <summary>
 /// GrowMin, GrowMax and Radius feed Plant timing and spacing. FruitYield and SeedYield feed
 /// Pickable amounts, both on prefabs and on live scene objects in ApplyBalance.
 /// </summary>
 public ConfigEntry<float> GrowMin,GrowMax,Radius,StarterChance; public ConfigEntry<int> FruitYield,SeedYield; public ConfigEntry<bool> StarterDrops;
    /// <summary>
    /// Assigned in Register. Each plant costs one unit of the other crop: fruitPlant consumes seed
    /// and grows fruitHarvest, while seedPlant consumes fruit and grows seedHarvest.
    /// </summary>
    internal GameObject fruit,seed,fruitPlant,seedPlant,fruitHarvest,seedHarvest;
    /// <summary>
    /// harmony is created in Awake and unpatched in OnDestroy. Any SettingChanged event sets dirty,
    /// and the next Update clears it.
    /// </summary>
    private Harmony harmony; private bool dirty;

    public const string MashId = "MelbeVik_HoneyedMash", StewId = "MelbeVik_VenisonStew",
        CarvedId = "MelbeVik_CarvedPumpkin", LanternId = "MelbeVik_Lantern",
        RoastedSeedsId = "MelbeVik_RoastedSeeds";
    private FoodBalance mash, stew, roasted; private ConfigEntry<float> fuelSeconds; private ConfigEntry<int> maxFuel, carveCost;
    private GameObject carved, lantern; private Recipe carvingRecipe;
    private const int DefaultBerryRespawnMinutes = 90;
    public const string PreparedSeedsId = "MelbeVik_PreparedSeeds"; internal GameObject preparedSeeds;
    public const string LatteBaseId = "MelbeVik_LatteBase", LatteId = "MelbeVik_SpiceLatte";
    internal GameObject latteBase, latte; internal Recipe latteRecipe;
    private const string MeadBaseDescription = "$item_meadbase_description";
    public const string ArcherBaseId = "MelbeVik_KabochaMeadBase", ArcherMeadId = "MelbeVik_KabochaMead";
    internal GameObject archerBase, archerMead; internal Recipe archerRecipe;
    internal GameObject crookneckFruit, crookneckSeed, crookneckPlant, crookneckRoot, crookneckWild, crookneckHarvest;
    internal GameObject honeynutFruit, honeynutSeed, honeynutPlant, honeynutRoot, honeynutWild, honeynutHarvest;
    private Recipe crookneckSeedRecipe, honeynutSeedRecipe;
    private ConfigEntry<float>[] biomeGrowMin, biomeGrowMax, biomeRadius; private ConfigEntry<int>[] biomeSeeds;
    private FoodBalance[] biomeFoods; private ConfigEntry<float> honeynutEitr;
    public const string BlackberryId = "MelbeVik_Blackberry", BlackberryBushId = "MelbeVik_BlackberryBush";
    internal const string BlackberryTowerMarker = "sgg_blackberry_tower_v1", WildBlackberryBushId = "MelbeVik_WildBlackberryBush";
    internal GameObject blackberry, blackberryBush, wildBlackberryBush;
    private ConfigEntry<bool> blackberryTowers; private ConfigEntry<int> blackberryRespawn;
    private ConfigEntry<float> blackberryChance, blackberryPierce, blackberryInterval;
    /// <summary>
    /// ThreadStatic gives each thread its own copy of these flags and scopes. Each copy starts at
    /// the type default (false, 0 or null) on each thread.
    /// </summary>
    [ThreadStatic] private static bool blackberryGeneration;
    internal const float BlackberryThornPierceDefault = 20f, BlackberryThornFrost = 6f;
    private static Texture2D blackberryBushAlbedo;
    public const string WarmBerryPieUnbakedId = "MelbeVik_WarmBerryPieUnbaked"; internal GameObject warmBerryPieUnbaked;
    public const string BrambleCurryId = "MelbeVik_BrambleSquashCurry"; private FoodBalance brambleCurry;
    public const string ElderBerryId = "MelbeVik_ElderBerries", ElderBushId = "MelbeVik_ElderBerryBush",
        ElderHoneyJamId = "MelbeVik_HoneyedElderPreserve", ElderMixedJamId = "MelbeVik_SwampBerryConserve";
    internal GameObject elderBerry, elderBush; private FoodBalance elderHoneyJam, elderMixedJam;
    private ConfigEntry<bool> elderBushesEnabled; private ConfigEntry<int> elderRespawn;
    private ConfigEntry<float> elderDensity, elderHealth, elderStamina; internal SE_ElderBerryPoison elderPoison;
    public const string SwampTowerVinePlantId = "MelbeVik_SwampTowerVinePlant", SwampTowerVineRootId = "MelbeVik_SwampTowerVine";
    internal const string SwampTowerVineMarker = "sgg_swamp_tower_vine_v1";
    internal GameObject swampTowerVinePlant, swampTowerVineRoot;
    private ConfigEntry<bool> swampTowerVinesEnabled; private ConfigEntry<float> swampTowerVineChance;
    [ThreadStatic] private static bool newSwampTowerVine;
    public const string SteadfastBaseId = "MelbeVik_CrookneckSteadfastBase", SteadfastMeadId = "MelbeVik_CrookneckSteadfastMead",
        ClearMindBaseId = "MelbeVik_HoneynutClearMindBase", ClearMindMeadId = "MelbeVik_HoneynutClearMindMead";
    /// <summary>
    /// Biome mead duration in seconds; 300 is five minutes.
    /// </summary>
    public const float BiomeMeadSeconds = 300f;
    internal GameObject steadfastBase, steadfastMead, clearMindBase, clearMindMead; internal Recipe steadfastRecipe, clearMindRecipe;
    public const string HarvestCrownId = "MelbeVik_HarvestCrown"; private FoodBalance harvestCrownBalance;
    private ConfigEntry<float> crownCarry, crownRegen; internal GameObject harvestCrown; internal Recipe harvestCrownRecipe;
    internal const string BiomeCampMarker = "sgg_biome_squash_camp_v1", BiomeCampVariety = "sgg_biome_squash_variety";
    private ConfigEntry<bool> biomeCampEnabled; private ConfigEntry<float> biomeCampChance;
    [ThreadStatic] private static int newCampVariety;
    internal const string BiomeChestMarker = "sgg_biome_squash_chest_v1", BiomeCrateMarker = "sgg_biome_squash_crate_v1", BiomeCrateSeedCount = "sgg_biome_squash_crate_seeds_v1";
    private ConfigEntry<bool> biomeChestEnabled; private ConfigEntry<float> biomeChestChance; private ConfigEntry<int> biomeChestMinimum, biomeChestMaximum;
    [ThreadStatic] private static BiomeChestScope biomeChestGeneration;
    public const string WildPumpkinId = "MelbeVik_WildPumpkin";
    private ConfigEntry<bool> towerSeedsEnabled, wildPumpkinsEnabled; private ConfigEntry<float> towerSeedChance, wildPumpkinChance;
    private ConfigEntry<int> towerSeedMinimum, towerSeedMaximum; private GameObject wildPumpkin;
    [ThreadStatic] private static TowerSpawnScope towerSpawn;
    private ConfigEntry<float> winterGrowMin, winterGrowMax, winterRadius; private ConfigEntry<int> winterFruitYield, winterSeedYield;
    internal GameObject winterFruit, winterSeed, winterPlant, winterSeedPlant, winterHarvest, winterSeedHarvest, wildWinterSquash;
    public const string WinterSoupId = "MelbeVik_GoldenSquashSoup", WinterHotpotId = "MelbeVik_HuntersSquashHotpot", WinterHoneyBrambleId = "MelbeVik_HoneyBrambleSquash";
    private FoodBalance winterSoup, winterHotpot, winterHoneyBramble;
    private Recipe pumpkinSeedPreparation, kabochaSeedPreparation;
    internal GameObject pumpkinVinePlant, kabochaVinePlant, pumpkinVine, kabochaVine;
    private ConfigEntry<float> vineExtraGrowth; internal ConfigEntry<int> GiantPumpkinsPerThousand;
    private ConfigEntry<bool> winterTowersEnabled; private ConfigEntry<float> winterTowerChance, fenringSeedChance, shamanSeedChance;
    internal const string MountainChestSeedMarker = "sgg_mountain_tower_seed_v1", WinterTowerMarker = "brarozaWinterSquashGeneration";
    [ThreadStatic] private static bool winterTowerGeneration;
    internal const string LandmarkProduceMarker = "sgg_landmark_produce_v1";
    [ThreadStatic] private static string landmarkGeneration;
    internal const int ElderShallowLimit = 5; internal const float ElderShallowMin = 0.08f, ElderShallowMax = 0.6f, ElderBushSeparation = 1.65f;
    /// <summary>
    /// Every setting bound through this helper carries IsAdminOnly=true. A null range leaves the
    /// value unconstrained.
    /// </summary>
    BepInEx.Configuration.ConfigEntry<T> Entry<T>(string section,string key,T value,string description,BepInEx.Configuration.AcceptableValueBase range=null)=>Config.Bind(section,key,value,new BepInEx.Configuration.ConfigDescription(description,range,new ConfigurationManagerAttributes{IsAdminOnly=true}));

    /// <summary>
    /// Instance is set before any Bind call runs.
    /// </summary>
    void Awake(){Instance=this;
        BindKitchen();
        BindAcquisition();
        BindWinterSquash();
        BindWinterFoods();
        BindVines();
        BindGiantPumpkins();
        BindSwampTowerVines();
        BindBlackberries();
        BindBiomeSquash();
        BindHarvestCrown();
        BindBrambleCurry();
        BindElderBerries();
    // Valid range is 30 to 86400 seconds. GrowMax is never validated against this value at bind
    // time. Every use site applies Math.Max(GrowMin, GrowMax) instead, so GrowMin=4000 and
    // GrowMax=3000 produce a growTimeMax of 4000.
    GrowMin=Entry("Farming","GrowthSecondsMin",4000f,"Initial crop growth minimum; native midpoint switches flowers to green fruit. Plant Everything may override.",new BepInEx.Configuration.AcceptableValueRange<float>(30,86400));
    GrowMax=Entry("Farming","GrowthSecondsMax",5000f,"Native maximum, clamped no lower than minimum. Plant Everything may override.",new BepInEx.Configuration.AcceptableValueRange<float>(30,86400));
    Radius=Entry("Farming","GrowRadius",0.7f,"Native spacing radius in metres. Plant Everything may override.",new BepInEx.Configuration.AcceptableValueRange<float>(0.3f,3));
    FruitYield=Entry("Farming","PumpkinsPerHarvest",1,"Base yield; native world drop modifiers and farming bonuses still apply.",new BepInEx.Configuration.AcceptableValueRange<int>(1,20));
    // Applied as the Pickable amount of the seed harvest. A value of 3 makes each picked seed
    // plant give three seeds before world drop modifiers.
    SeedYield=Entry("Farming","SeedsPerHarvest",3,"Seeds extracted per pumpkin at the Preparation Table. Existing saved seed crops keep this base yield.",new BepInEx.Configuration.AcceptableValueRange<int>(1,50));
        StarterDrops=Entry("Acquisition","BruteSeedDrops",false,"Legacy setting retained for config compatibility; ignored since Swamp acquisition replaced Brute drops.");
        StarterChance=Entry("Acquisition","BruteSeedChance",0.10f,"Chance for one seed per brute before native level/drop scaling. Initial configurable balance.",new BepInEx.Configuration.AcceptableValueRange<float>(0,1));
    // Changes to any entry in this config file mark the plugin dirty, not just the farming ones.
    // Several edits within a single frame therefore lead to only one ApplyBalance call.
    Config.SettingChanged+=(s,e)=>dirty=true;
    // The Harmony instance is keyed by Id, so UnpatchSelf removes only these patches. Register
    // waits for OnVanillaPrefabsAvailable because Native can only find vanilla prefabs after that
    // point.
    harmony=new Harmony(Id);harmony.PatchAll();PrefabManager.OnVanillaPrefabsAvailable+=Register;
    Logger.LogInfo("Gourds Galore 0.3.26: rare giant pumpkins; all peers require the same mod version.");}
    /// <summary>
    /// Balance work is deferred until Ready. A change made before registration finishes stays
    /// pending and is applied on the first Update after Ready turns true.
    /// </summary>
    void Update(){if(dirty&&Ready){dirty=false;ApplyBalance();}}
    internal void Note(string s)=>Logger.LogInfo(s);
    /// <summary>
    /// A missing donor prefab throws with its name rather than returning null. The exception
    /// propagates into Register's catch block.
    /// </summary>
    GameObject Native(string name)=>PrefabManager.Instance.GetPrefab(name)??throw new InvalidOperationException("Missing native donor "+name);
    GameObject Clone(string name,GameObject donor)=>PrefabManager.Instance.CreateClonedPrefab(name,donor);
     /// <summary>
     /// The Ready check stops Register from running a second time after it has succeeded. If any
     /// step throws, the error is logged and rethrown, Ready stays false, and the handler stays
     /// subscribed, so a later raise of the event calls Register again.
     /// </summary>
     void Register(){if(Ready)return;try{
        // Searches the CarrotSeeds renderers, inactive ones included, for the first material with
        // a shader. First() throws if none is found, which aborts registration.
        OriginalArt.NativeMaterial=Native("CarrotSeeds").GetComponentsInChildren<MeshRenderer>(true).SelectMany(r=>r.sharedMaterials).First(m=>m&&m.shader);
        Logger.LogInfo("Original art native material: "+OriginalArt.NativeMaterial.name+" / "+OriginalArt.NativeMaterial.shader.name);
        // The seed item is created before the fruit, and both are cloned from CarrotSeeds. Weights
        // are 0.1 for seeds and 2 for pumpkins. The model and icon keys select the OriginalArt
        // assets.
        seed=CreateItem("MelbeVik_Seeds","CarrotSeeds","Pumpkin seeds","Plant with a Cultivator in cultivated soil.","SeedItem","SeedIcon",.1f);
        fruit=CreateItem("MelbeVik_Pumpkin","CarrotSeeds","Pumpkin","A ripe pumpkin. Cook it, or prepare it at a Preparation Table to recover seeds.","PumpkinItem","PumpkinIcon",2);
        var sapCarrot=Native("sapling_carrot");var sapSeedCarrot=Native("sapling_seedcarrot");
        // Each harvest clones the first grown prefab of the matching carrot sapling. Amounts are
        // read from config here once, and ApplyBalance later overwrites them with current values.
        fruitHarvest=CreateHarvest("MelbeVik_FruitHarvest",sapCarrot.GetComponent<Plant>().m_grownPrefabs[0],fruit,"FruitMature_Healthy",FruitYield.Value);
        seedHarvest=CreateHarvest("MelbeVik_SeedHarvest",sapSeedCarrot.GetComponent<Plant>().m_grownPrefabs[0],seed,"SeedMature_Healthy",SeedYield.Value);
        // The final false argument makes both plants plain prefabs rather than Cultivator pieces,
        // so players cannot place them directly from the build menu.
        fruitPlant=CreatePlant("MelbeVik_FruitPlant",sapCarrot,seed,fruitHarvest,"Pumpkin","Flowering vine, then green fruit, then ripe pumpkin.","FruitFlowering","FruitGrowing","SeedIcon",false);
        seedPlant=CreatePlant("MelbeVik_SeedPlant",sapSeedCarrot,fruit,seedHarvest,"Seed pumpkin","Grow an older, mottled pumpkin to replenish seeds.","SeedGrowing","SeedMature","PumpkinIcon",false);
        // All further content registers inside the same try block, after the base pumpkin prefabs
        // are assigned. A failure in any of these steps leaves Ready false.
        RegisterKitchen();RegisterLatte();RegisterAcquisition();RegisterWinterSquash();RegisterWinterFoods();RegisterArcherMead();RegisterBlackberries();RegisterBiomeSquash();RegisterBiomeMeads();RegisterHarvestCrown();RegisterBrambleCurry();RegisterElderBerries();RegisterSeedPreparation();RegisterVines();RegisterSwampTowerVines();RegisterFruitStands();
        // Ready must be set before ApplyBalance, because ApplyBalance returns at once while Ready
        // is false. The handler is removed only after success.
        Ready=true;ApplyBalance();PrefabManager.OnVanillaPrefabsAvailable-=Register;
        Logger.LogInfo("Registered Pumpkin farming, kitchen, latte, Swamp acquisition, winter squash and Mountain menu.");
    }catch(Exception e){Logger.LogError("Pumpkin registration failed: "+e);throw;}}
    /// <summary>
    /// Clones the donor and hides its art. SeedItem art is scaled up three times, and most other
    /// models are shifted. The listed drink and crop items rename their art "attach", and the
    /// drinks also reset its position to zero. Items become zero-food Materials stacking to 50. All
    /// donor colliders are destroyed. Seed models get a thin box collider with a high-friction
    /// material and a rotation-locked, heavily damped rigidbody. Every other item gets a 0.2-radius
    /// capsule. A rejected AddItem throws.
    /// </summary>
    GameObject CreateItem(string name,string donor,string label,string description,string model,string icon,float weight){var p=Clone(name,Native(donor));OriginalArt.HideDonor(p);var v=OriginalArt.Add(p,model);if(model=="SeedItem")v.transform.localScale=Vector3.one*3; else if(model!="WinterSeedItem"&&model!="WinterSquashItem"&&!model.StartsWith("Crookneck")&&!model.StartsWith("Honeynut"))v.transform.localPosition=new Vector3(-.055f,0,.075f);if(name==LatteId||name==ArcherBaseId||name==ArcherMeadId||IsBiomeMeadItem(name)||name=="MelbeVik_Pumpkin"||name=="MelbeVik_WinterSquash"||name=="MelbeVik_Crookneck"||name=="MelbeVik_Honeynut"){v.name="attach";if(name==LatteId||name==ArcherBaseId||name==ArcherMeadId||IsBiomeMeadItem(name))v.transform.localPosition=Vector3.zero;} var drop=p.GetComponent<ItemDrop>();drop.m_itemData.m_dropPrefab=p;var sh=drop.m_itemData.m_shared;sh.m_name=label;sh.m_description=description;sh.m_itemType=ItemDrop.ItemData.ItemType.Material;sh.m_food=sh.m_foodStamina=sh.m_foodEitr=0;sh.m_weight=weight;sh.m_maxStackSize=50;sh.m_icons=new[]{OriginalArt.Icon(icon)};foreach(var c in p.GetComponentsInChildren<Collider>(true))UnityEngine.Object.DestroyImmediate(c);if(model=="SeedItem"||model=="WinterSeedItem"||model=="CrookneckSeedItem"||model=="HoneynutSeedItem"){var box=p.AddComponent<BoxCollider>();box.size=new Vector3(.136f,.012f,.145f);box.center=new Vector3(0,.006f,model=="WinterSeedItem"?0:.012f);box.sharedMaterial=new PhysicsMaterial("PumpkinSeedGrip"){dynamicFriction=.9f,staticFriction=1,bounciness=0,frictionCombine=PhysicsMaterialCombine.Maximum};var rb=p.GetComponent<Rigidbody>();if(rb){rb.constraints|=RigidbodyConstraints.FreezeRotation;rb.angularDamping=8;}}else{var c=p.AddComponent<CapsuleCollider>();c.radius=.20f;c.height=.40f;c.center=Vector3.up*.20f;}if(!ItemManager.Instance.AddItem(new CustomItem(p,false)))throw new Exception("Item registration "+name);return p;}
    /// <summary>
    /// With m_dontScale false and m_minAmountScaled 1, world drop modifiers scale the amount but
    /// can never reduce it below one. With zero respawn minutes, the pickable does not regrow on a
    /// timer. The display name is copied from the output item, and donor colliders are replaced by
    /// a single capsule.
    /// </summary>
    GameObject CreateHarvest(string name,GameObject donor,GameObject output,string model,int amount){var p=Clone(name,donor);OriginalArt.HideDonor(p);OriginalArt.Add(p,model);var pick=p.GetComponent<Pickable>();pick.m_itemPrefab=output;pick.m_amount=amount;pick.m_minAmountScaled=1;pick.m_dontScale=false;pick.m_respawnTimeMinutes=0;pick.m_hideWhenPicked=null;pick.m_overrideName=output.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;pick.m_spawnOffset=.35f;pick.m_extraDrops=new DropTable();foreach(var c in p.GetComponentsInChildren<Collider>(true))UnityEngine.Object.DestroyImmediate(c);var col=p.AddComponent<CapsuleCollider>();col.radius=.24f;col.height=.45f;col.center=Vector3.up*.22f;PrefabManager.Instance.AddPrefab(new CustomPrefab(p,false));return p;}
    /// <summary>
    /// Hides the donor's four growth-stage visuals, then installs four new ones through AccessTools
    /// reflection. Only the early healthy visual starts active. Meadows is OR-ed into the donor's
    /// biome mask rather than replacing it. Each plant costs one resource that is never refunded,
    /// needs cultivated ground, cannot be removed, and grows into a single mature prefab. Timing is
    /// clamped as in GrowMin.
    /// </summary>
    GameObject CreatePlant(string name,GameObject donor,GameObject resource,GameObject mature,string label,string description,string early,string late,string icon,bool cultivator=true){var p=Clone(name,donor);OriginalArt.HideDonor(p);var plant=p.GetComponent<Plant>();foreach(var field in new[]{"m_healthy","m_unhealthy","m_healthyGrown","m_unhealthyGrown"}){var old=(GameObject)AccessTools.Field(typeof(Plant),field).GetValue(plant);if(old)old.SetActive(false);}var a=OriginalArt.Add(p,early+"_Healthy");var b=OriginalArt.Add(p,early+"_Unhealthy");var c=OriginalArt.Add(p,late+"_Healthy");var d=OriginalArt.Add(p,late+"_Unhealthy");b.SetActive(false);c.SetActive(false);d.SetActive(false);AccessTools.Field(typeof(Plant),"m_healthy").SetValue(plant,a);AccessTools.Field(typeof(Plant),"m_unhealthy").SetValue(plant,b);AccessTools.Field(typeof(Plant),"m_healthyGrown").SetValue(plant,c);AccessTools.Field(typeof(Plant),"m_unhealthyGrown").SetValue(plant,d);plant.m_name=label;plant.m_biome|=Heightmap.Biome.Meadows;plant.m_grownPrefabs=new[]{mature};plant.m_minScale=plant.m_maxScale=1f;plant.m_needCultivatedGround=true;plant.m_destroyIfCantGrow=false;plant.m_growRadius=Radius.Value;plant.m_growTime=GrowMin.Value;plant.m_growTimeMax=Math.Max(GrowMin.Value,GrowMax.Value);var pc=p.GetComponent<Piece>();pc.m_name=label;pc.m_enabled=cultivator;pc.m_description=description;pc.m_icon=OriginalArt.Icon(icon);pc.m_resources=new[]{new Piece.Requirement{m_resItem=resource.GetComponent<ItemDrop>(),m_amount=1,m_recover=false}};pc.m_cultivatedGroundOnly=true;pc.m_canBeRemoved=false;foreach(var col in p.GetComponentsInChildren<Collider>(true))UnityEngine.Object.DestroyImmediate(col);var c2=p.AddComponent<CapsuleCollider>();c2.radius=.16f;c2.height=.24f;c2.center=Vector3.up*.12f;if(cultivator)PieceManager.Instance.AddPiece(new CustomPiece(p,"Cultivator",false));else PrefabManager.Instance.AddPrefab(new CustomPrefab(p,false));return p;}
    /// <summary>
    /// Returns early until registration finishes, because every call below dereferences prefabs
    /// that Register creates. Yields on the two harvest prefabs are refreshed after the other
    /// balance passes.
    /// </summary>
    void ApplyBalance(){if(!Ready)return;ApplyKitchenBalance();ApplyAcquisition();ApplyWinterSquashBalance();ApplyWinterFoodBalance();ApplySeedPreparationBalance();ApplyVineBalance();ApplySwampTowerVines();ApplyBiomeSquashBalance();ApplyHarvestCrown();ApplyBrambleCurry();ApplyElderBerries();fruitHarvest.GetComponent<Pickable>().m_amount=FruitYield.Value;seedHarvest.GetComponent<Pickable>().m_amount=SeedYield.Value;
        // While Plant Everything reports that it overrides growth, both the prefabs and the live
        // plants keep their current timing and radius.
        var overrides=Compatibility.PlantEverythingOverrides();
        foreach(var p in new[]{fruitPlant,seedPlant}){if(!overrides){var pl=p.GetComponent<Plant>();pl.m_growTime=GrowMin.Value;pl.m_growTimeMax=Math.Max(GrowMin.Value,GrowMax.Value);pl.m_growRadius=Radius.Value;}}
        // Live plants are selected by CropPolicy.OwnPlant on the prefab name. Live pickables need
        // an exact name match, so only the two base harvests change here. For example, with
        // FruitYield 2, every MelbeVik_FruitHarvest in the scene is set to 2.
        foreach(var pl in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))if(CropPolicy.OwnPlant(Utils.GetPrefabName(pl.gameObject))&&!overrides){pl.m_growTime=GrowMin.Value;pl.m_growTimeMax=Math.Max(GrowMin.Value,GrowMax.Value);pl.m_growRadius=Radius.Value;}foreach(var pi in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)){var n=Utils.GetPrefabName(pi.gameObject);if(n=="MelbeVik_FruitHarvest")pi.m_amount=FruitYield.Value;else if(n=="MelbeVik_SeedHarvest")pi.m_amount=SeedYield.Value;}
        // Strips seed entries from the Greydwarf_Elite prefab and from every live instance.
        // Distinct drops the prefab's CharacterDrop if the scene search also returned it, so each
        // component is processed once.
        var brute=Native("Greydwarf_Elite").GetComponent<CharacterDrop>();foreach(var cd in UnityEngine.Object.FindObjectsByType<CharacterDrop>(FindObjectsSortMode.None).Where(d=>Utils.GetPrefabName(d.gameObject)=="Greydwarf_Elite").Concat(new[]{brute}).Distinct())cd.m_drops.RemoveAll(x=>x.m_prefab==seed);}
    /// <summary>
    /// Restores BattleRhythm state whenever the component is disabled, and also during shutdown.
    /// </summary>
    void OnDisable(){BattleRhythm.RestoreAll();}
    /// <summary>
    /// Unsubscribes Register in case it never succeeded, restores BattleRhythm, and removes the
    /// patches. The null-conditional covers an Awake that threw before harmony was created.
    /// </summary>
    void OnDestroy(){PrefabManager.OnVanillaPrefabsAvailable-=Register;BattleRhythm.RestoreAll();harmony?.UnpatchSelf();}
}
}

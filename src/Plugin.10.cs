/*
 * Adds a pumpkin crop, three foods and a carved-pumpkin lantern by cloning built-in donor prefabs,
 * hiding their visuals, attaching OriginalArt models and registering the results through Jotunn
 * managers. Awake binds admin-only config entries, applies Harmony patches and subscribes Register
 * to the vanilla-prefabs event. Register builds the items, harvest pickables, plant pieces and
 * kitchen, sets Ready, then runs ApplyBalance. After that, any config change sets a dirty flag
 * that Update turns into one ApplyBalance pass, which pushes current values into the registered
 * prefabs and into matching live scene instances.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using System;
using System.Linq;
using System.Reflection;

namespace MelbeVik
{
    /// <summary>
    /// Patch-level version strictness combined with EveryoneMustHaveMod means peers must run this
    /// mod with matching versions down to the patch number.
    /// </summary>
    [BepInPlugin(Id,"MelbeVik", "0.2.1")]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [BepInDependency("advize.PlantEasily", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("advize.PlantEverything", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "smeagsmods.pumpkin";
        public static Plugin Instance;
        /// <summary>
        /// These entries are read once while prefabs are built, then again by ApplyBalance on every
        /// config change.
        /// </summary>
        public ConfigEntry<float> GrowMin,GrowMax,Radius,StarterChance;
        public ConfigEntry<int> FruitYield,SeedYield; public ConfigEntry<bool> StarterDrops;
        /// <summary>
        /// These references stay null until Register succeeds, so ApplyBalance and
        /// ApplyKitchenBalance depend on the Ready guard before touching them.
        /// </summary>
        internal GameObject fruit,seed,fruitPlant,seedPlant,fruitHarvest,seedHarvest;
        /// <summary>
        /// dirty is set by any SettingChanged event and cleared only in Update, and only once Ready
        /// is true.
        /// </summary>
        Harmony harmony; bool dirty;

        /// <summary>
        /// Every entry carries IsAdminOnly through ConfigurationManagerAttributes; a null range
        /// leaves the value unbounded.
        /// </summary>
        ConfigEntry<T> Entry<T>(string section,string key,T value,string description,AcceptableValueBase range=null)=>Config.Bind(section,key,value,new ConfigDescription(description,range,new object[]{new ConfigurationManagerAttributes{IsAdminOnly=true}}));
        void Awake(){
            Instance=this; BindKitchen();
            GrowMin=Entry("Farming","GrowthSecondsMin",4000f,"Initial crop growth minimum; native midpoint switches flowers to green fruit. Plant Everything may override.",new AcceptableValueRange<float>(30,86400));
            GrowMax=Entry("Farming","GrowthSecondsMax",5000f,"Native maximum, clamped no lower than minimum. Plant Everything may override.",new AcceptableValueRange<float>(30,86400));
            Radius=Entry("Farming","GrowRadius",0.7f,"Native spacing radius in metres. Plant Everything may override.",new AcceptableValueRange<float>(0.3f,3));
            FruitYield=Entry("Farming","PumpkinsPerHarvest",1,"Base yield; native world drop modifiers and farming bonuses still apply.",new AcceptableValueRange<int>(1,20));
            SeedYield=Entry("Farming","SeedsPerHarvest",3,"Base seed yield; one pumpkin plants a seed crop.",new AcceptableValueRange<int>(1,50));
            StarterDrops=Entry("Acquisition","BruteSeedDrops",true,"Add a renewable starter seed drop to Greydwarf Brutes. Disabling never unregisters existing items/crops.");
            StarterChance=Entry("Acquisition","BruteSeedChance",.1f,"Chance for one seed per brute before native level/drop scaling. Initial configurable balance.",new AcceptableValueRange<float>(0,1));
            // Several changes within one frame collapse into a single ApplyBalance call on the
            // next Update.
            Config.SettingChanged+=(_,__)=>dirty=true;
            harmony=new Harmony(Id); harmony.PatchAll();
            // The Ready check and the unsubscribe in Register keep a repeated event from building
            // prefabs a second time.
            PrefabManager.OnVanillaPrefabsAvailable+=Register;
            Logger.LogInfo("Slice 0.2.1: original art, native crops, food recipes and resin lantern; all peers require same mod version.");
        }
        void Update(){if(dirty && Ready){dirty=false;ApplyBalance();}}
        internal void Note(string s)=>Logger.LogInfo(s);
        /// <summary>
        /// A missing donor throws here, and Register's catch logs the exception and rethrows it.
        /// </summary>
        GameObject Native(string name)=>PrefabManager.Instance.GetPrefab(name)??throw new InvalidOperationException("Missing native donor "+name);
        GameObject Clone(string name,GameObject donor)=>PrefabManager.Instance.CreateClonedPrefab(name,donor);
        public bool Ready{get;private set;}
        void Register(){
            if(Ready)return;
            try{
                // Takes the first material with a shader from the carrot seed renderers, inactive
                // children included; if none qualifies, First throws and registration stops.
                OriginalArt.NativeMaterial=Native("CarrotSeeds").GetComponentsInChildren<MeshRenderer>(true).SelectMany(r=>r.sharedMaterials).First(m=>m && m.shader);
                Logger.LogInfo("Original art native material: "+OriginalArt.NativeMaterial.name+" / "+OriginalArt.NativeMaterial.shader.name);
                // Order matters: items must exist before harvests reference them as output, and
                // harvests must exist before plants use them as grown prefabs.
                seed=CreateItem("MelbeVik_Seeds","CarrotSeeds","Pumpkin seeds","Plant with a Cultivator in cultivated soil.","SeedItem","SeedIcon",.1f);
                fruit=CreateItem("MelbeVik_Pumpkin","CarrotSeeds","Pumpkin","A ripe pumpkin. Replant one to grow pumpkin seeds.","PumpkinItem","PumpkinIcon",2);
                var carrot=Native("sapling_carrot");var cseed=Native("sapling_seedcarrot");
                // Each harvest clones the first grown prefab of the matching carrot sapling;
                // yields set here are refreshed later by ApplyBalance.
                fruitHarvest=CreateHarvest("MelbeVik_FruitHarvest",carrot.GetComponent<Plant>().m_grownPrefabs[0],fruit,"FruitMature_Healthy",FruitYield.Value);
                seedHarvest=CreateHarvest("MelbeVik_SeedHarvest",cseed.GetComponent<Plant>().m_grownPrefabs[0],seed,"SeedMature_Healthy",SeedYield.Value);
                // The fruit plant consumes one seed and matures into pumpkins; the seed plant
                // consumes one pumpkin and matures into seeds, so each crop supplies the other.
                fruitPlant=CreatePlant("MelbeVik_FruitPlant",carrot,seed,fruitHarvest,"Pumpkin","Flowering vine, then green fruit, then ripe pumpkin.","FruitFlowering","FruitGrowing","SeedIcon");
                seedPlant=CreatePlant("MelbeVik_SeedPlant",cseed,fruit,seedHarvest,"Seed pumpkin","Grow an older, mottled pumpkin to replenish seeds.","SeedGrowing","SeedMature","PumpkinIcon");
                RegisterKitchen();
                // Ready must be true before ApplyBalance, which otherwise returns at once.
                Ready=true;ApplyBalance();
                PrefabManager.OnVanillaPrefabsAvailable-=Register;
                Logger.LogInfo("Registered six inventory items, four crop prefabs, four recipes and one Hammer lantern.");
            }catch(Exception e){Logger.LogError("Pumpkin registration failed: "+e);throw;}
        }
        /// <summary>
        /// Clones the donor item, hides its visuals and attaches the named model. Seed art is
        /// scaled up threefold, while other models are offset instead. Shared data is reset to a
        /// non-food material with a stack of 50. Every collider is replaced by one capsule whose
        /// centre sits at half its height, so its base rests on the origin; for seeds, height 0.08
        /// gives centre 0.04. The method throws if ItemManager rejects the item.
        /// </summary>
        GameObject CreateItem(string name,string donor,string label,string description,string model,string icon,float weight){
            var go=Clone(name,Native(donor));OriginalArt.HideDonor(go);var art=OriginalArt.Add(go,model);
            if(model=="SeedItem")art.transform.localScale=Vector3.one*3f;else art.transform.localPosition=new Vector3(-0.055f,0,.075f);
            var item=go.GetComponent<ItemDrop>();item.m_itemData.m_dropPrefab=go;var s=item.m_itemData.m_shared;s.m_name=label;s.m_description=description;s.m_itemType=ItemDrop.ItemData.ItemType.Material;s.m_food=s.m_foodStamina=s.m_foodEitr=0;s.m_weight=weight;s.m_maxStackSize=50;s.m_icons=new[]{OriginalArt.Icon(icon)};
            foreach(var col in go.GetComponentsInChildren<Collider>(true))UnityEngine.Object.DestroyImmediate(col);var c=go.AddComponent<CapsuleCollider>();c.radius=model=="SeedItem"?.06f:.2f;c.height=model=="SeedItem"?.08f:.4f;c.center=Vector3.up*(c.height*.5f);
            if(!ItemManager.Instance.AddItem(new CustomItem(go,false)))throw new Exception("Item registration "+name);return go;
        }
        /// <summary>
        /// Configures the cloned pickable to give the output item with no respawn and an empty
        /// extra-drop table. m_dontScale false lets world drop scaling apply, while
        /// m_minAmountScaled 1 keeps at least one item. The displayed name comes from the output
        /// item's shared name.
        /// </summary>
        GameObject CreateHarvest(string name,GameObject donor,GameObject output,string model,int amount){
            var go=Clone(name,donor);OriginalArt.HideDonor(go);OriginalArt.Add(go,model);var p=go.GetComponent<Pickable>();p.m_itemPrefab=output;p.m_amount=amount;p.m_minAmountScaled=1;p.m_dontScale=false;p.m_respawnTimeMinutes=0;p.m_hideWhenPicked=null;p.m_overrideName=output.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;p.m_spawnOffset=.35f;p.m_extraDrops=new DropTable();
            foreach(var col in go.GetComponentsInChildren<Collider>(true))UnityEngine.Object.DestroyImmediate(col);var c=go.AddComponent<CapsuleCollider>();c.radius=.24f;c.height=.45f;c.center=Vector3.up*.22f;PrefabManager.Instance.AddPrefab(new CustomPrefab(go,false));return go;
        }
        /// <summary>
        /// The donor's four visual fields are read and written by name through AccessTools. The
        /// originals are deactivated and replaced by four art objects, with only the early healthy
        /// one left active. The piece costs one unrecoverable resource, needs cultivated ground and
        /// cannot be removed.
        /// </summary>
        GameObject CreatePlant(string name,GameObject donor,GameObject resource,GameObject mature,string label,string description,string early,string late,string icon){
            var go=Clone(name,donor);OriginalArt.HideDonor(go);var plant=go.GetComponent<Plant>();
            foreach(var f in new[]{"m_healthy","m_unhealthy","m_healthyGrown","m_unhealthyGrown"}){var o=(GameObject)AccessTools.Field(typeof(Plant),f).GetValue(plant);if(o)o.SetActive(false);}
            var eh=OriginalArt.Add(go,early+"_Healthy");var eu=OriginalArt.Add(go,early+"_Unhealthy");var lh=OriginalArt.Add(go,late+"_Healthy");var lu=OriginalArt.Add(go,late+"_Unhealthy");eu.SetActive(false);lh.SetActive(false);lu.SetActive(false);
            AccessTools.Field(typeof(Plant),"m_healthy").SetValue(plant,eh);AccessTools.Field(typeof(Plant),"m_unhealthy").SetValue(plant,eu);AccessTools.Field(typeof(Plant),"m_healthyGrown").SetValue(plant,lh);AccessTools.Field(typeof(Plant),"m_unhealthyGrown").SetValue(plant,lu);
            // The maximum growth time is never below the minimum: with minimum 4000 and maximum
            // 3000, both become 4000.
            plant.m_name=label;plant.m_grownPrefabs=new[]{mature};plant.m_minScale=plant.m_maxScale=1;plant.m_needCultivatedGround=true;plant.m_destroyIfCantGrow=false;plant.m_growRadius=Radius.Value;plant.m_growTime=GrowMin.Value;plant.m_growTimeMax=Math.Max(GrowMin.Value,GrowMax.Value);
            var piece=go.GetComponent<Piece>();piece.m_name=label;piece.m_description=description;piece.m_icon=OriginalArt.Icon(icon);piece.m_resources=new[]{new Piece.Requirement{m_resItem=resource.GetComponent<ItemDrop>(),m_amount=1,m_recover=false}};piece.m_cultivatedGroundOnly=true;piece.m_canBeRemoved=false;
            foreach(var col in go.GetComponentsInChildren<Collider>(true))UnityEngine.Object.DestroyImmediate(col);var c=go.AddComponent<CapsuleCollider>();c.radius=.16f;c.height=.24f;c.center=Vector3.up*.12f;
            // Adding the piece under "Cultivator" places it in that tool's build table.
            PieceManager.Instance.AddPiece(new CustomPiece(go,"Cultivator",false));return go;
        }
        /// <summary>
        /// Pushes config values into the prefabs and into live objects found by prefab name, so
        /// objects already in the world pick up changes without reloading.
        /// </summary>
        void ApplyBalance(){
            if(!Ready)return;
            ApplyKitchenBalance();
            fruitHarvest.GetComponent<Pickable>().m_amount=FruitYield.Value;seedHarvest.GetComponent<Pickable>().m_amount=SeedYield.Value;
            // When the compatibility check reports an override, growth time and radius are left
            // alone, but yields and drops are still applied.
            bool pe=Compatibility.PlantEverythingOverrides();
            foreach(var plant in new[]{fruitPlant,seedPlant}.Select(p=>p.GetComponent<Plant>())){if(!pe){plant.m_growTime=GrowMin.Value;plant.m_growTimeMax=Math.Max(GrowMin.Value,GrowMax.Value);plant.m_growRadius=Radius.Value;}}
            // Live plants are matched by prefab name through CropPolicy.OwnPlant, then get the
            // same growth values as the prefabs.
            foreach(var plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)){if(CropPolicy.OwnPlant(Utils.GetPrefabName(plant.gameObject))&&!pe){plant.m_growTime=GrowMin.Value;plant.m_growTimeMax=Math.Max(GrowMin.Value,GrowMax.Value);plant.m_growRadius=Radius.Value;}}
            foreach(var pick in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)){var n=Utils.GetPrefabName(pick.gameObject);if(n=="MelbeVik_FruitHarvest")pick.m_amount=FruitYield.Value;else if(n=="MelbeVik_SeedHarvest")pick.m_amount=SeedYield.Value;}
            var brute=Native("Greydwarf_Elite").GetComponent<CharacterDrop>();
            // The prefab's CharacterDrop is added to the live brutes; Distinct avoids processing
            // the same component twice.
            foreach(var d in UnityEngine.Object.FindObjectsByType<CharacterDrop>(FindObjectsSortMode.None).Where(d=>Utils.GetPrefabName(d.gameObject)=="Greydwarf_Elite").Concat(new[]{brute}).Distinct()){
                // Removing the seed entry before adding one keeps repeated passes from stacking
                // drops, and leaves none when drops are off or the chance is zero.
                d.m_drops.RemoveAll(x=>x.m_prefab==seed);
                if(StarterDrops.Value&&StarterChance.Value>0)d.m_drops.Add(new CharacterDrop.Drop{m_prefab=seed,m_amountMin=1,m_amountMax=1,m_chance=StarterChance.Value,m_levelMultiplier=true,m_onePerPlayer=false});
            }
        }

        /// <summary>
        /// Unsubscribing and unpatching stop a destroyed plugin from receiving the prefab event or
        /// leaving its patches active.
        /// </summary>
        void OnDestroy(){
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Groups one food's config entries with its item and recipe; costs[i] corresponds to
        /// recipe.m_resources[i].
        /// </summary>
        sealed class FoodBalance{
            internal ConfigEntry<float> health,stamina,duration,regen;
            internal ConfigEntry<int>[] costs;
            internal GameObject item;
            internal Recipe recipe;
        }
        public const string MashId = "MelbeVik_HoneyedMash", StewId = "MelbeVik_VenisonStew", CarvedId = "MelbeVik_CarvedPumpkin", LanternId = "MelbeVik_Lantern", RoastedSeedsId = "MelbeVik_RoastedSeeds";
        FoodBalance mash, stew, roasted;
        ConfigEntry<float> fuelSeconds;
        ConfigEntry<int> maxFuel, carveCost;
        GameObject carved, lantern;
        Recipe carvingRecipe;
        /// <summary>
        /// When no labels are passed, descriptions depend on index and section: index 0 is
        /// pumpkins, "Honeyed Mash" then gives honey, index 1 gives deer meat and later indexes
        /// give mushrooms. For stew, with costs {1,1,1}, that yields pumpkins, deer meat,
        /// mushrooms. Any labels passed must cover every cost index.
        /// </summary>
        FoodBalance BindFood(string section, float health, float stamina, int[] costs, string[] ingredientLabels = null, float duration = 1200, float regen = 2) => new FoodBalance{health=Entry(section,"Health",health,"Initial food health bonus.",new AcceptableValueRange<float>(1,100)),stamina=Entry(section,"Stamina",stamina,"Initial food stamina bonus.",new AcceptableValueRange<float>(1,100)),duration=Entry(section,"DurationSeconds",duration,"Food duration in seconds.",new AcceptableValueRange<float>(60,3600)),regen=Entry(section,"HealthRegen",regen,"Native food health regeneration.",new AcceptableValueRange<float>(1,10)),costs=costs.Select((n,i)=>Entry(section,"Ingredient"+(i+1)+"Amount",n,ingredientLabels!=null?ingredientLabels[i]:i==0?"Pumpkins per serving.":section=="Honeyed Mash"?"Honey per serving.":i==1?"Raw deer meat per serving.":"Mushrooms per serving.",new AcceptableValueRange<int>(1,20))).ToArray()};
        void BindKitchen(){
            mash=BindFood("Honeyed Mash",14,42,new[]{1,2});stew=BindFood("Venison Stew",40,14,new[]{1,1,1});
            // Roasted seeds use a shorter duration of 900 seconds and regeneration 1, in place of
            // the defaults 1200 and 2.
            roasted=BindFood("Roasted Seeds",10,30,new[]{3},new[]{"Raw planting seeds per serving. Roasting consumes these seeds; the roasted food cannot be planted."},900,1);
            carveCost=Entry("Lantern","PumpkinsToCarve",1,"Pumpkins consumed at a level-one workbench for one reusable carved pumpkin.",new AcceptableValueRange<int>(1,20));
            maxFuel=Entry("Lantern","MaximumResin",6,"Maximum resin capacity. Placement always starts empty; dismantling discards fuel.",new AcceptableValueRange<int>(1,20));
            fuelSeconds=Entry("Lantern","SecondsPerResin",20000f,"Native burn time per resin. No resin is returned on dismantling.",new AcceptableValueRange<float>(60,86400));
        }
        /// <summary>
        /// Every ingredient starts at amount 1, and ApplyKitchenBalance later overwrites amounts by
        /// index, so the ingredient order here must match the order of the costs entries. The
        /// recipe requires station level 1, and the method throws if registration fails.
        /// </summary>
        Recipe AddKitchenRecipe(GameObject item,string station,params string[] ingredients){
            Recipe r=ScriptableObject.CreateInstance<Recipe>();r.name="Recipe_"+item.name;r.m_item=item.GetComponent<ItemDrop>();r.m_amount=1;r.m_enabled=true;r.m_minStationLevel=1;r.m_craftingStation=Native(station).GetComponent<CraftingStation>();
            r.m_resources=ingredients.Select(n=>new Piece.Requirement{m_resItem=Native(n).GetComponent<ItemDrop>(),m_amount=1,m_recover=false}).ToArray();
            if(!ItemManager.Instance.AddRecipe(new CustomRecipe(r,false,false)))throw new Exception("Recipe registration "+r.name);return r;
        }
        /// <summary>
        /// CreateItem zeroes the food values; ApplyKitchenBalance fills them in after Ready is set.
        /// </summary>
        void RegisterFood(FoodBalance b,string id,string label,string description,string model,params string[] ingredients){
            b.item=CreateItem(id,"CarrotSeeds",label,description,model,model+"Icon",1);
            var s=b.item.GetComponent<ItemDrop>().m_itemData.m_shared;s.m_itemType=ItemDrop.ItemData.ItemType.Consumable;s.m_maxStackSize=10;s.m_foodEatAnimTime=1;
            b.recipe=AddKitchenRecipe(b.item,"piece_cauldron",ingredients);
        }
        void RegisterKitchen(){
            RegisterFood(mash,MashId,"Honeyed pumpkin mash","Earthy pumpkin sweetened with honey. A warming meal for a long day.","HoneyedMash","MelbeVik_Pumpkin","Honey");
            RegisterFood(stew,StewId,"Pumpkin & venison stew","Pumpkin, venison and mushrooms simmered into a hearty stew.","VenisonStew","MelbeVik_Pumpkin","DeerMeat","Mushroom");
            RegisterFood(roasted,RoastedSeedsId,"Roasted pumpkin seeds","A handful of toasted pumpkin seeds. A simple snack for the road; these seeds can no longer be planted.","RoastedSeeds","MelbeVik_Seeds");
            // Roasted seeds override the stack size and weight given by RegisterFood.
            var roastedShared=roasted.item.GetComponent<ItemDrop>().m_itemData.m_shared;roastedShared.m_maxStackSize=20;roastedShared.m_weight=.2f;
            carved=CreateItem(CarvedId,"CarrotSeeds","Carved pumpkin","A hollow pumpkin with a candle. Place with a Hammer, then add resin. Dismantling returns this pumpkin, but discards fuel.","CarvedLantern","CarvedLanternIcon",2);carved.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize=10;
            // The carving recipe lists one pumpkin; its amount is later set from carveCost.
            carvingRecipe=AddKitchenRecipe(carved,"piece_workbench","MelbeVik_Pumpkin");
            // The lantern is built from the jack-o-turnip piece, keeping its Fireplace and
            // WearNTear components.
            lantern=Clone(LanternId,Native("piece_jackoturnip"));OriginalArt.HideDonor(lantern);var art=OriginalArt.Add(lantern,"CarvedLantern");
            // Trigger colliders are kept and only solid ones are replaced by the capsule.
            foreach(var c in lantern.GetComponentsInChildren<Collider>(true))if(!c.isTrigger)UnityEngine.Object.DestroyImmediate(c);var col=lantern.AddComponent<CapsuleCollider>();col.radius=.24f;col.height=.38f;col.center=Vector3.up*.19f;
            var piece=lantern.GetComponent<Piece>();piece.m_enabled=true;piece.m_name="Pumpkin lantern";piece.m_description="A carved pumpkin candle lantern. Add resin after placement; dismantling returns the carved pumpkin and discards fuel.";piece.m_icon=OriginalArt.Icon("CarvedLanternIcon");
            // m_recover true returns the carved pumpkin on dismantling; no resin is listed, so no
            // resin comes back.
            piece.m_resources=new[]{new Piece.Requirement{m_resItem=carved.GetComponent<ItemDrop>(),m_amount=1,m_recover=true}};
            // All wear states point at the same art, so damage never swaps the model, and the
            // lantern cannot burn.
            var wear=lantern.GetComponent<WearNTear>();wear.m_new=wear.m_worn=wear.m_broken=art;wear.m_wet=null;wear.m_fragmentRoots=new[]{art};wear.m_burnable=false;
            // Placement starts with no fuel and without infinite fuel; the enabled flame object is
            // raised to sit inside the model.
            var fire=lantern.GetComponent<Fireplace>();fire.m_name="Pumpkin lantern";fire.m_startFuel=0;fire.m_infiniteFuel=false;fire.m_igniteInterval=0;fire.m_firePrefab=null;fire.m_checkTerrainOffset=.16f;fire.m_coverCheckOffset=.18f;fire.m_enabledObject.transform.localPosition=Vector3.up*.13f;
            // Children are adjusted by exact name; a child with another name keeps its donor
            // transform.
            foreach(var t in fire.m_enabledObject.GetComponentsInChildren<Transform>(true)){if(t==fire.m_enabledObject.transform)continue;if(t.name=="Point light")t.localPosition=Vector3.zero;else if(t.name=="flames (1)"){t.localPosition=Vector3.zero;t.localScale=Vector3.one*.22f;}else if(t.name=="flare"){t.localPosition=Vector3.zero;t.localScale=Vector3.one*.35f;}}
            foreach(var r in fire.m_enabledObject.GetComponentsInChildren<Renderer>(true))r.enabled=true;
            if(!PieceManager.Instance.AddPiece(new CustomPiece(lantern,"Hammer",false)))throw new Exception("Lantern registration");
        }
        void ApplyKitchenBalance(){
            // Costs can be copied by index because each recipe's resources were built in the same
            // order as its cost entries; mash, for example, is pumpkin then honey.
            foreach(var b in new[]{mash,stew,roasted}){var s=b.item.GetComponent<ItemDrop>().m_itemData.m_shared;s.m_food=b.health.Value;s.m_foodStamina=b.stamina.Value;s.m_foodBurnTime=b.duration.Value;s.m_foodRegen=b.regen.Value;for(int i=0;i<b.costs.Length;i++)b.recipe.m_resources[i].m_amount=b.costs[i].Value;}
            carvingRecipe.m_resources[0].m_amount=carveCost.Value;
            // Live lanterns are matched by prefab name and updated together with the prefab's
            // Fireplace, so placed lanterns take new capacity and burn time at once.
            foreach(var fire in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None).Where(f=>Utils.GetPrefabName(f.gameObject)==LanternId).Concat(new[]{lantern.GetComponent<Fireplace>()})){fire.m_maxFuel=maxFuel.Value;fire.m_secPerFuel=fuelSeconds.Value;}
        }
    }
}

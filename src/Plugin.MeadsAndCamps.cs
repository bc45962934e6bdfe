/*
 * Adds swamp tower vines, two biome meads, the Four-Realm Harvest Crown food, squash and seeds at
 * biome camps, fruit-stand items and the latte buff to the plugin. Register methods clone or
 * create prefabs, items, recipes and status effects and register them with Jotunn. Apply methods
 * copy current config values onto those prefabs and onto loaded instances. Select methods make a
 * seeded roll from a world seed and a location name. Resolve methods later act on the location's
 * ZDO once, moving a marker from 1 to 2 before placing anything. Placement walks rings of slots
 * around the location using terrain raycasts and overlap tests.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MelbeVik
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Clones the pumpkin vine root and plant into swamp tower variants, and makes the plant
        /// grow into the root clone. pumpkinVine and pumpkinVinePlant must already be set, because
        /// both are cloned here and ApplySwampTowerVines reads the plant.
        /// </summary>
        void RegisterSwampTowerVines()
        {
            swampTowerVineRoot=Clone(SwampTowerVineRootId,pumpkinVine);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(swampTowerVineRoot,false));
            swampTowerVinePlant=Clone(SwampTowerVinePlantId,pumpkinVinePlant);
            var natural=swampTowerVinePlant.GetComponent<Plant>();
            natural.m_grownPrefabs=new[]{swampTowerVineRoot};
            natural.m_needCultivatedGround=false;natural.m_biome=Heightmap.Biome.Meadows|Heightmap.Biome.Swamp;
            // With the piece disabled and no resources, players cannot build this plant. It only
            // appears where ResolveSwampTowerVine spawns it.
            var npiece=swampTowerVinePlant.GetComponent<Piece>();npiece.m_enabled=false;npiece.m_cultivatedGroundOnly=false;
            npiece.m_resources=new Piece.Requirement[0];
            PrefabManager.Instance.AddPrefab(new CustomPrefab(swampTowerVinePlant,false));
            // Copies the pumpkin vine's growth timing onto the new prefab straight away.
            ApplySwampTowerVines();
        }
        /// <summary>
        /// Copies grow time, max grow time and grow radius from the pumpkin vine plant onto the
        /// prefab and onto every loaded plant whose prefab name matches. It can be called again
        /// after the pumpkin values change. It does nothing until RegisterSwampTowerVines has
        /// created the prefab.
        /// </summary>
        void ApplySwampTowerVines()
        {
            if(!swampTowerVinePlant)return;
            var source=pumpkinVinePlant.GetComponent<Plant>();
            // The prefab's own Plant is added to the scene matches, and Distinct drops it if it
            // appears twice.
            foreach(Plant p in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Where(x=>Utils.GetPrefabName(x.gameObject)==SwampTowerVinePlantId).Concat(new[]{swampTowerVinePlant.GetComponent<Plant>()}).Distinct())
            {
                p.m_growTime=source.m_growTime;p.m_growTimeMax=source.m_growTimeMax;p.m_growRadius=source.m_growRadius;
                p.m_needCultivatedGround=false;p.m_biome=Heightmap.Biome.Meadows|Heightmap.Biome.Swamp;
            }
        }
        /// <summary>
        /// Uses a bitwise test, so a location whose biome mask includes Swamp among other bits
        /// still qualifies. Only Full and Ghost spawn modes are accepted.
        /// </summary>
        internal static bool EligibleSwampTowerVine(ZoneSystem.ZoneLocation location,ZoneSystem.SpawnMode mode)
            =>location!=null&&(location.m_biome&Heightmap.Biome.Swamp)!=0
            &&VerifiedSwampTowerLocations.Contains(location.m_prefabName)
            &&(mode==ZoneSystem.SpawnMode.Full||mode==ZoneSystem.SpawnMode.Ghost);
        /// <summary>
        /// The same seed and location name always give the same answer. The XOR constant keeps this
        /// roll apart from the camp roll and the placement roll. Because NextDouble returns a value
        /// in [0,1), a chance of 0 never selects and a chance of 1 always does.
        /// </summary>
        internal bool SelectSwampTowerVine(string location,int seed)
            =>swampTowerVinesEnabled.Value&&VerifiedSwampTowerLocations.Contains(location)
            &&new System.Random(seed^location.GetStableHashCode()^1398036017).NextDouble()<swampTowerVineChance.Value;
        /// <summary>
        /// Only the ZDO owner acts. Marker 1 means a vine is pending. The location hash must match
        /// a verified name, so a marker left on any other location is ignored.
        /// </summary>
        internal void ResolveSwampTowerVine(LocationProxy proxy,ZNetView view)
        {
            if(!Ready||!proxy||!view||!view.IsValid()||!view.IsOwner())return;
            var z=view.GetZDO();int loc=z.GetInt(ZDOVars.s_location);
            if(z.GetInt(SwampTowerVineMarker)!=1||!VerifiedSwampTowerLocations.Any(n=>n.GetStableHashCode()==loc))return;
            // The marker is set to 2 before the enabled and prefab checks. A disabled option or a
            // missing prefab still uses up the attempt, and the location is never retried.
            z.Set(SwampTowerVineMarker,2);
            if(!swampTowerVinesEnabled.Value||!swampTowerVinePlant)return;
            // UnityEngine.Random state is saved and restored in finally. Anything that draws from
            // it during placement, even if it throws, leaves the global sequence where it was.
            var saved=UnityEngine.Random.state;
            try{
                // The constant differs by one from the selection roll. This RNG picks the start
                // slot (0 to 47) and then the yaw (0 to 359 degrees).
                var rng=new System.Random(z.GetInt(ZDOVars.s_seed)^loc^1398036018);
                // If no slot passes, nothing spawns. The marker is already 2, so the location ends
                // up without a vine.
                if(TrySwampTowerVinePosition(proxy.transform.position,proxy.transform.rotation,rng.Next(48),out var at))
                    UnityEngine.Object.Instantiate(swampTowerVinePlant,at,Quaternion.Euler(0,rng.Next(360),0));
            }finally{UnityEngine.Random.state=saved;}
        }
        /// <summary>
        /// Searches 48 slots, starting at start and wrapping around: 12 angles 30 degrees apart on
        /// each of four rings with radii 6, 9, 12 and 15. For example, slot 25 gives ring 25/12=2,
        /// so radius 12, and angle 25×30=750 degrees, which is the same as 30 degrees. The offset
        /// is rotated by the location's rotation, so the pattern turns with the location.
        /// </summary>
        internal static bool TrySwampTowerVinePosition(Vector3 center,Quaternion rotation,int start,out Vector3 at)
        {
            // SyncTransforms makes the raycasts and overlaps see colliders whose transforms
            // changed this frame.
            int terrain=LayerMask.GetMask("terrain");Physics.SyncTransforms();
            for(int step=0;step<48;step++)
            {
                int slot=(start+step)%48;float angle=slot*Mathf.PI/6f;
                float radius=6f+3f*(slot/12);
                // Casts from 12 m above the slot, 30 m down, against terrain only. A normal.y of
                // at least 0.85 rejects slopes steeper than about 32 degrees.
                if(Physics.Raycast(center+rotation*new Vector3(Mathf.Cos(angle)*radius,0,Mathf.Sin(angle)*radius)+Vector3.up*12,Vector3.down,out var hit,30,terrain,QueryTriggerInteraction.Ignore)&&hit.normal.y>=0.85f)
                {
                    // at is set before the checks. If every slot fails, it is reset to zero below.
                    at=hit.point+Vector3.up*0.02f;
                    if(NaturalSwampVineGround(at)&&NaturalSwampVineClear(at,0.8f,null))return true;
                }
            }
            at=Vector3.zero;return false;
        }
        /// <summary>
        /// The biome at the point must be exactly Swamp, not a mix of biomes. The ground must be
        /// more than 0.15 m above water level. With no ZoneSystem or heightmap, the result is
        /// false.
        /// </summary>
        internal static bool NaturalSwampVineGround(Vector3 p)
        {
            var map=Heightmap.FindHeightmap(p);
            return ZoneSystem.instance&&map&&map.GetBiome(p,0.02f,false)==Heightmap.Biome.Swamp&&ZoneSystem.instance.GetGroundHeight(p)>ZoneSystem.instance.m_waterLevel+0.15f;
        }
        /// <summary>
        /// Any collider on the listed layers inside the sphere blocks the spot, unless it sits
        /// under a Character or ItemDrop, or is a child of own. A null own skips nothing. After
        /// that, anything within 8 m straight up also blocks.
        /// </summary>
        internal static bool NaturalSwampVineClear(Vector3 p,float radius,Transform own)
        {
            int mask=LayerMask.GetMask("Default","static_solid","Default_small","piece","piece_nonsolid");
            foreach(var c in Physics.OverlapSphere(p+Vector3.up*0.1f,radius,mask,QueryTriggerInteraction.Ignore))
            {if(own&&c.transform.IsChildOf(own))continue;if(!c.GetComponentInParent<Character>()&&!c.GetComponentInParent<ItemDrop>())return false;}
            return !Physics.Raycast(p+Vector3.up*0.2f,Vector3.up,8,mask,QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Matches only the two base items and the two meads, by prefab ID.
        /// </summary>
        public static bool IsBiomeMeadItem(string name)=>name==SteadfastBaseId||name==SteadfastMeadId||name==ClearMindBaseId||name==ClearMindMeadId;
        /// <summary>
        /// True only for a living Player whose ZNetView this client owns, while the plugin is ready
        /// and enabled. The status effect under hash must be of type T and must not be done.
        /// </summary>
        internal static bool OwnBiomeMeadActive<T>(Character character,int hash)where T:StatusEffect
        {
            if(!(character is Player)||!Instance||!Instance.Ready||!Instance.isActiveAndEnabled||character.IsDead())return false;
            var view=character.GetComponent<ZNetView>();if(!view||!view.IsValid()||!view.IsOwner())return false;
            var state=character.GetSEMan()?.GetStatusEffect(hash);
            return state is T&&!state.IsDone();
        }
        /// <summary>
        /// Items are created first, because the recipes, the effect binding and the fermenter
        /// conversions all refer to them.
        /// </summary>
        void RegisterBiomeMeads()
        {
            steadfastBase=CreateItem(SteadfastBaseId,"CarrotSeeds","Mead base: Steadfast",MeadBaseDescription,"SteadfastBase","SteadfastBaseIcon",1f);
            steadfastMead=CreateItem(SteadfastMeadId,"CarrotSeeds","Steadfast","A golden Crookneck and cloudberry brew.","SteadfastBottle","SteadfastBottleIcon",0.5f);
            clearMindBase=CreateItem(ClearMindBaseId,"CarrotSeeds","Mead base: Clear Mind",MeadBaseDescription,"ClearMindBase","ClearMindBaseIcon",1f);
            clearMindMead=CreateItem(ClearMindMeadId,"CarrotSeeds","Clear Mind","A Honeynut brew sweetened with honey and royal jelly.","ClearMindBottle","ClearMindBottleIcon",0.5f);
            steadfastRecipe=AddKitchenRecipe(steadfastBase,"piece_MeadCauldron",new[]{"MelbeVik_Crookneck","Honey","Cloudberry"});
            clearMindRecipe=AddKitchenRecipe(clearMindBase,"piece_MeadCauldron",new[]{"MelbeVik_Honeynut","Honey","RoyalJelly"});
            // Amounts follow the ingredient order passed above: 2 squash, 10 honey, and 5
            // cloudberry or royal jelly.
            foreach(var recipe in new[]{steadfastRecipe,clearMindRecipe}){
                recipe.m_resources[0].m_amount=2;
                recipe.m_resources[1].m_amount=10;
                recipe.m_resources[2].m_amount=5;
            }
            var steadfast=CreateBiomeMeadEffect<SE_CrookneckSteadfast>(SE_CrookneckSteadfast.EffectId,"Steadfast","MelbeVikSteadfastMead","SteadfastBottleIcon","Reduces stagger buildup, even while blocking. Does not reduce health damage.","Incoming stagger buildup","-20%");
            var clear=CreateBiomeMeadEffect<SE_HoneynutClearMind>(SE_HoneynutClearMind.EffectId,"Clear Mind","MelbeVikClearMindMead","ClearMindBottleIcon","Spends less Eitr on casting, channeling, reloading and tools. Does not increase Eitr regeneration.","Eitr cost","-15%");
            ConfigureBiomeMead(steadfastMead,steadfast);ConfigureBiomeMead(clearMindMead,clear);
            LinkMeadTooltip(steadfastBase,steadfastMead);LinkMeadTooltip(clearMindBase,clearMindMead);
            // Adds the conversions to the native fermenter prefab.
            AddBiomeMeadConversions(Native("fermenter").GetComponent<Fermenter>());
        }
        /// <summary>
        /// Builds the effect with the BiomeMeadSeconds duration and a tooltip that carries one stat
        /// line. It throws if registration fails, so a missing effect stops registration instead of
        /// leaving the mead without a buff.
        /// </summary>
        static T CreateBiomeMeadEffect<T>(string id,string label,string category,string icon,string tooltip,string stat,string value)where T:StatusEffect
        {
            var effect=ScriptableObject.CreateInstance<T>();effect.name=id;effect.m_name=label;effect.m_category=category;effect.m_icon=OriginalArt.Icon(icon);effect.m_ttl=BiomeMeadSeconds;
            effect.m_tooltip=MeadEffectText(effect,tooltip,new[]{(stat,value)});
            if(!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect,false)))throw new InvalidOperationException("Biome mead effect registration failed: "+id);
            return effect;
        }
        /// <summary>
        /// Turns the item into a consumable that applies effect, stacks to 10 and has zero health,
        /// stamina and Eitr values.
        /// </summary>
        static void ConfigureBiomeMead(GameObject item,StatusEffect effect)
        {
            var shared=item.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType=ItemDrop.ItemData.ItemType.Consumable;shared.m_consumeStatusEffect=effect;
            shared.m_maxStackSize=10;shared.m_food=shared.m_foodStamina=shared.m_foodEitr=0;shared.m_foodEatAnimTime=1;
        }
        /// <summary>
        /// Only materials whose names contain one of the two latte material names are replaced.
        /// Each gets a copy with no texture, the given colour and emission switched off, so the
        /// source material stays untouched. The prefix gives the copy its own name. Inactive
        /// children are included, and a missing attach child throws.
        /// </summary>
        static void TintBiomeMead(GameObject item,string prefix,Color color)
        {
            var attach=item.transform.Find("attach");
            if(!attach)throw new InvalidOperationException("Biome mead item lacks its visual-only attach root: "+item.name);
            foreach(var renderer in attach.GetComponentsInChildren<MeshRenderer>(true)){
                var source=renderer.sharedMaterial;if(!source||!(source.name.Contains("Latte_OrangeFill")||source.name.Contains("Latte_AmberGlass")))continue;
                var tinted=new Material(source){name=prefix+"_"+source.name,mainTexture=null,color=color};
                if(tinted.HasProperty("_EmissionColor"))tinted.SetColor("_EmissionColor",Color.black);
                tinted.DisableKeyword("_EMISSION");renderer.sharedMaterial=tinted;
            }
        }
        /// <summary>
        /// Conversions from either base are removed before being added, so a repeated call leaves
        /// exactly one entry per base. Each entry turns one base into 6 meads.
        /// </summary>
        void AddBiomeMeadConversions(Fermenter fermenter)
        {
            if(!fermenter||!steadfastBase||!steadfastMead||!clearMindBase||!clearMindMead)return;
            fermenter.m_conversion.RemoveAll(c=>c.m_from&&(c.m_from.name==SteadfastBaseId||c.m_from.name==ClearMindBaseId));
            fermenter.m_conversion.Add(new Fermenter.ItemConversion{m_from=steadfastBase.GetComponent<ItemDrop>(),m_to=steadfastMead.GetComponent<ItemDrop>(),m_producedItems=6});
            fermenter.m_conversion.Add(new Fermenter.ItemConversion{m_from=clearMindBase.GetComponent<ItemDrop>(),m_to=clearMindMead.GetComponent<ItemDrop>(),m_producedItems=6});
        }

        /// <summary>
        /// The cost array lines up with the ingredient list in RegisterHarvestCrown: one of each
        /// gourd, 4 Asksvin meat and 2 spice powder.
        /// </summary>
        void BindHarvestCrown()
        {
            harvestCrownBalance=BindFood("Four-Realm Harvest Crown",80,80,new[]{1,1,1,1,4,2},new[]{
                "Pumpkins per portion.","Green Kabocha per portion.","Crookneck squash per portion.","Honeynut squash per portion.",
                "Raw Asksvin meat per portion.","Bog Witch Fiery Spice Powder (SpiceAshlands), unlocked after Fader per portion."},2400f,5);
            // Ranges from 0 to 100 carrying capacity, 25 by default.
            crownCarry=Entry("Four-Realm Harvest Crown","CarryWeightBonus",25f,"Extra carrying capacity while this food remains active, before native world carry-rate scaling. Does not stack with another serving of this food.",new AcceptableValueRange<float>(0,100));
            // A fraction: 0.1 means +10%, and the range caps it at +50%.
            crownRegen=Entry("Four-Realm Harvest Crown","StaminaRegenerationBonus",0.1f,"Fractional increase to positive native stamina regeneration while this food remains active. Preserves native delays/restrictions and other modifiers; no instant refill.",new AcceptableValueRange<float>(0,0.5f));
        }
        /// <summary>
        /// Registers the food, requires station level 6, and registers an effect with a TTL of 0.
        /// SyncHarvestCrown adds and removes that effect to follow the food.
        /// </summary>
        void RegisterHarvestCrown()
        {
            RegisterFood(harvestCrownBalance,HarvestCrownId,"Four-Realm Harvest Crown","A lavish crown of all four gourds, roasted Asksvin and the Bog Witch's Fiery Spice Powder. Nourishment lasts only while this food remains active.","HarvestCrown",
                new[]{"MelbeVik_Pumpkin","MelbeVik_WinterSquash","MelbeVik_Crookneck","MelbeVik_Honeynut","AsksvinMeat","SpiceAshlands"});
            harvestCrown=harvestCrownBalance.item;harvestCrownRecipe=harvestCrownBalance.recipe;harvestCrownRecipe.m_minStationLevel=6;
            var meshAttach=harvestCrown.transform.Find("HarvestCrown");
            // If a child named HarvestCrown exists, it is moved to the local origin and renamed
            // attach before FitBiomeDish runs. If it does not exist, the hierarchy is left as it
            // is.
            if(meshAttach){meshAttach.localPosition=Vector3.zero;meshAttach.name="attach";}
            FitBiomeDish(harvestCrown);
            var effect=ScriptableObject.CreateInstance<SE_HarvestCrown>();effect.name=SE_HarvestCrown.EffectId;
            effect.m_name="Harvest nourishment";effect.m_category="MelbeVikHarvestCrown";effect.m_icon=OriginalArt.Icon("HarvestCrownIcon");
            effect.m_ttl=0;effect.m_tooltip="While Four-Realm Harvest Crown is an active food: extra carrying capacity and improved native stamina regeneration. Ends on food expiry, replacement, vomiting or death. This icon mirrors your food, not an independent timed drink.";
            if(!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect,false)))throw new InvalidOperationException("Harvest crown effect registration failed");
        }
        /// <summary>
        /// Pushes the current config onto the shared item data and the recipe, then rebuilds the
        /// description so the numbers shown match the config.
        /// </summary>
        void ApplyHarvestCrown()
        {
            if(!harvestCrown)return;
            var b=harvestCrownBalance;
            var shared=harvestCrown.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_food=b.health.Value;shared.m_foodStamina=b.stamina.Value;shared.m_foodEitr=0;
            shared.m_foodBurnTime=b.duration.Value;shared.m_foodRegen=b.regen.Value;
            // Index i of costs must match the recipe resource at the same index.
            for(int i=0;i<b.costs.Length;i++)harvestCrownRecipe.m_resources[i].m_amount=b.costs[i].Value;
            // "0.#" drops a trailing zero. A carry bonus of 25 and a regen of 0.1 read "+25
            // carrying capacity and +10% effective stamina regeneration".
            shared.m_description="All four gourds, roasted Asksvin and Bog Witch Fiery Spice Powder. While active as food: +"
                +crownCarry.Value.ToString("0.#")+" carrying capacity and +"+(crownRegen.Value*100).ToString("0.#")
                +"% effective stamina regeneration. Native regeneration restrictions remain. No bonus after expiry, replacement or vomiting.";
        }
        /// <summary>
        /// True only for a living, locally owned player who has a food named HarvestCrownId with
        /// time left above zero.
        /// </summary>
        public static bool HarvestCrownActive(Player player)
        {
            if(!player||!Instance||!Instance.Ready||!Instance.isActiveAndEnabled)return false;
            var view=player.GetComponent<ZNetView>();
            if(!view||!view.IsValid()||!view.IsOwner()||player.IsDead())return false;
            return player.GetFoods().Any(f=>f.m_name==HarvestCrownId&&f.m_time>0);
        }
        /// <summary>
        /// Adds the effect when the food is active and the effect is absent. It removes the effect
        /// only if the one present is an SE_HarvestCrown, so other effects under that hash are left
        /// alone.
        /// </summary>
        static void SyncHarvestCrown(Player player)
        {
            if(!player)return;
            var manager=player.GetSEMan();if(manager==null)return;
            bool shouldBeActive=HarvestCrownActive(player);
            var active=manager.GetStatusEffect(SE_HarvestCrown.EffectHash);
            if(shouldBeActive&&!active)manager.AddStatusEffect(SE_HarvestCrown.EffectHash,false);
            else if(!shouldBeActive&&active is SE_HarvestCrown)manager.RemoveStatusEffect(SE_HarvestCrown.EffectHash,false);
        }

        /// <summary>
        /// Also binds the crate seed settings.
        /// </summary>
        void BindBiomeCamp()
        {
            biomeCampEnabled=Entry("Biome Squash Acquisition","NewCampSquash",true,"Chance for one non-respawning leafy squash on clear ground at newly generated occupied Fuling/Dvergr camps. Existing explored locations are never refilled. Blocked sites may yield no squash.");
            biomeCampChance=Entry("Biome Squash Acquisition","NewCampSquashChance",0.6f,"Independent chance per eligible new camp to attempt one existing harvestable wild squash. No duplicate plant or respawn; blocked ground can still reject placement.",new AcceptableValueRange<float>(0,1));
            BindBiomeChestSeeds();
        }
        /// <summary>
        /// Only names that CampVariety maps to a variety can be selected. This roll uses its own
        /// XOR constant, so it is independent of the vine roll.
        /// </summary>
        internal bool SelectBiomeCamp(string location,int seed)
            =>biomeCampEnabled.Value&&CampVariety(location)!=0
            &&new System.Random(seed^location.GetStableHashCode()^1129532471).NextDouble()<biomeCampChance.Value;
        /// <summary>
        /// Crookneck camps are checked first, so a name in both lists maps to 2. Names in neither
        /// list map to 0.
        /// </summary>
        internal static int CampVariety(string name)
            =>CrookneckCamps.Contains(name)?2:HoneynutCamps.Contains(name)?3:0;
        /// <summary>
        /// Reads the variety stored on the ZDO to choose the camp list. An unknown variety gives an
        /// empty list and returns without touching the marker.
        /// </summary>
        internal void ResolveBiomeCamp(LocationProxy proxy,ZNetView view)
        {
            if(!Ready||!view||!view.IsValid()||!view.IsOwner()||view.GetZDO().GetInt(BiomeCampMarker)!=1)return;
            var z=view.GetZDO();int variety=z.GetInt(BiomeCampVariety);int loc=z.GetInt(ZDOVars.s_location);
            var names=variety==2?CrookneckCamps:variety==3?HoneynutCamps:new string[0];
            if(!names.Any(n=>n.GetStableHashCode()==loc))return;
            // As with the vines, the marker is set to 2 before the enabled and prefab checks, so
            // each camp gets at most one attempt.
            z.Set(BiomeCampMarker,2);
            if(!biomeCampEnabled.Value)return;
            // Variety 2 picks the Crookneck wild plant. By this point only variety 3 remains
            // otherwise, which picks Honeynut.
            var prefab=variety==2?crookneckWild:honeynutWild;if(!prefab)return;
            var saved=UnityEngine.Random.state;
            try{
                // The start slot is 0 to 35, then the yaw is 0 to 359 degrees.
                var rng=new System.Random(z.GetInt(ZDOVars.s_seed)^loc^1129533750);
                if(TryBiomeCampPosition(proxy.transform.position,proxy.transform.rotation,variety,rng.Next(36),out var at))
                    UnityEngine.Object.Instantiate(prefab,at,Quaternion.Euler(0,rng.Next(360),0));
            }finally{UnityEngine.Random.state=saved;}
        }
        /// <summary>
        /// Searches 36 slots: 12 angles 30 degrees apart on three rings with radii 4.5, 8.5 and
        /// 12.5. For example, slot 14 gives ring 1, so radius 8.5, at 420 degrees, the same as 60
        /// degrees.
        /// </summary>
        internal static bool TryBiomeCampPosition(Vector3 center,Quaternion rotation,int variety,int start,out Vector3 at)
        {
            int terrain=LayerMask.GetMask("terrain"),blocked=LayerMask.GetMask("piece","static_solid","Default","Default_small");Physics.SyncTransforms();
            for(int step=0;step<36;step++)
            {
                int slot=(start+step)%36;float angle=slot*Mathf.PI/6f;
                float radius=4.5f+4f*(slot/12);
                // Skips misses, slopes with normal.y below 0.8 (steeper than about 37 degrees),
                // and ground no more than 0.15 m above water.
                if(!Physics.Raycast(center+rotation*new Vector3(Mathf.Cos(angle)*radius,0,Mathf.Sin(angle)*radius)+Vector3.up*12,Vector3.down,out var hit,30,terrain,QueryTriggerInteraction.Ignore)||hit.normal.y<0.8f||hit.point.y<=ZoneSystem.instance.m_waterLevel+0.15f)continue;
                // Crookneck (2) needs Plains ground and Honeynut (3) needs Mistlands ground.
                var map=Heightmap.FindHeightmap(hit.point);if(!map||map.GetBiome(hit.point,0.02f,false)!=(variety==2?Heightmap.Biome.Plains:Heightmap.Biome.Mistlands))continue;
                // A capsule of radius 0.3 between 0.22 m and 0.4 m above the spot must touch
                // nothing on the blocking layers.
                at=hit.point+Vector3.up*0.02f;if(Physics.CheckCapsule(at+Vector3.up*0.22f,at+Vector3.up*0.4f,0.3f,blocked,QueryTriggerInteraction.Ignore))continue;
                return true;
            }
            at=Vector3.zero;return false;
        }
        void BindBiomeChestSeeds()
        {
            biomeChestEnabled=Entry("Biome Squash Acquisition","NewCampChestSeeds",true,"Honeynut seeds can appear once in new occupied Dvergr long supply crates. Native loot/theft stays unchanged; no retrofill. Crookneck chest drops are retired.");
            biomeChestChance=Entry("Biome Squash Acquisition","NewCampChestSeedChance",0.5f,"Independent chance per eligible fresh Dvergr long supply crate, separate from the plant roll.",new AcceptableValueRange<float>(0,1));
            biomeChestMinimum=Entry("Biome Squash Acquisition","NewCampChestSeedsMinimum",1,"Minimum seeds on a successful chest roll.",new AcceptableValueRange<int>(1,10));
            // The maximum is clamped at use in SelectBiomeChestSeedCount, not here.
            biomeChestMaximum=Entry("Biome Squash Acquisition","NewCampChestSeedsMaximum",3,"Maximum seeds; clamped to at least the configured minimum.",new AcceptableValueRange<int>(1,10));
        }
        /// <summary>
        /// Returns false for every input, so no chest qualifies.
        /// </summary>
        internal static bool EligibleBiomeChest(string name,int variety)=>false;
        /// <summary>
        /// Only long supply crates in Honeynut camps qualify.
        /// </summary>
        internal static bool EligibleBiomeCrate(string name,int variety)=>variety==3&&name=="dvergrprops_crate_long";
        /// <summary>
        /// Seeds the RNG from the scope seed, the location hash, the variety and the crate position
        /// rounded to centimetres (x=12.34 becomes 1234), mixed with 397. The same crate at the
        /// same place always rolls the same result.
        /// </summary>
        internal int SelectBiomeChestSeedCount(BiomeChestScope scope,Vector3 p)
        {
            if(!biomeChestEnabled.Value)return 0;
            var rng=new System.Random(((((scope.seed*397^scope.location.GetStableHashCode())*397^scope.variety)*397^Mathf.RoundToInt(p.x*100))*397^Mathf.RoundToInt(p.y*100))*397^Mathf.RoundToInt(p.z*100)^1129530679);
            // A roll at or above the chance gives 0. Otherwise Next returns a count from the
            // minimum up to the larger of the minimum and maximum, inclusive. For example, min 1
            // and max 3 give 1 to 3, and min 5 with max 2 always gives 5.
            return rng.NextDouble()>=biomeChestChance.Value?0:rng.Next(biomeChestMinimum.Value,Math.Max(biomeChestMinimum.Value,biomeChestMaximum.Value)+1);
        }

        /// <summary>
        /// Updates the native horizontal item stand prefab and every ItemStand already loaded in
        /// the scene.
        /// </summary>
        void RegisterFruitStands()
        {
            AddFruitStandItems(Native("itemstandh").GetComponent<ItemStand>());
            foreach(var stand in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None))AddFruitStandItems(stand);
        }
        /// <summary>
        /// Only horizontal stands are changed. Fruits whose name is already listed are skipped, so
        /// repeated calls add no duplicates.
        /// </summary>
        void AddFruitStandItems(ItemStand stand)
        {
            if(!stand||!fruit||!winterFruit||stand.m_orientationType!=ItemStand.Orientation.Horizontal)return;
            // The list is copied, extended and assigned back.
            var items=stand.m_supportedItems.ToList();
            foreach(var item in new[]{fruit.GetComponent<ItemDrop>(),winterFruit.GetComponent<ItemDrop>(),crookneckFruit.GetComponent<ItemDrop>(),honeynutFruit.GetComponent<ItemDrop>()})
                if(!items.Any(existing=>existing&&existing.name==item.name))items.Add(item);
            stand.m_supportedItems=items;
        }
        /// <summary>
        /// Registers a 600-second (10×60) effect and turns the latte into a consumable that applies
        /// it with zero food values. Registration failure throws.
        /// </summary>
        void RegisterLatteBuff()
        {
            var effect=ScriptableObject.CreateInstance<SE_PumpkinLatte>();effect.name=SE_PumpkinLatte.EffectId;effect.m_name="Pumpkin spice latte";
            effect.m_category="MelbeVikLatte";effect.m_icon=OriginalArt.Icon("PumpkinSpiceLatteIcon");
            effect.m_ttl=10*60;effect.m_tooltip=MeadEffectText(effect,"Gives a warm orange glow and slows your existing Rested timer. Does not grant or refill Rested.",new[]{("Rested drain","-25%")});
            if(!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect,false)))throw new InvalidOperationException("Latte status-effect registration failed");
            var shared=latte.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType=ItemDrop.ItemData.ItemType.Consumable;shared.m_consumeStatusEffect=effect;
            shared.m_food=shared.m_foodStamina=shared.m_foodEitr=0;
            shared.m_foodEatAnimTime=1;shared.m_description="A cozy brew of pumpkin, honey and mountain spices.";
        }
    }
}

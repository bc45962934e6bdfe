/*
 * Runs gourd vines that bear up to three fruit. VinePolicy maps variety numbers to plant and root
 * prefab names and holds the fruit slot offsets. GourdVine keeps its state in its ZDO. Once a
 * second the owner sets up capacity and timing, advances growth by network time while HasRoom
 * finds space, and removes the vine five seconds after every slot is picked, while each client
 * redraws from the ZDO. A pick goes from VineFruit.Interact through RequestPick as an RPC to the
 * owner, which checks it, spawns drops and answers the picker, who then gains skill and may
 * replant through VinePlantEasily. VineSpawnContext passes the growing plant's time and radius to
 * the root created inside Plant.Grow.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace MelbeVik
{
// The planted vine plus two secondary slots. Fruit ripens sequentially and
// has independent picks.
public static class VinePolicy
{
    public const string PumpkinPlant = "MelbeVik_PumpkinVinePlant";
    public const string KabochaPlant = "MelbeVik_KabochaVinePlant";
    public const string PumpkinRoot = "MelbeVik_PumpkinVine";
    public const string KabochaRoot = "MelbeVik_KabochaVine";

    /// <summary>
    /// Local offsets of the three fruit slots: slot 0 is the vine's own origin, and slots 1 and 2
    /// sit 0.65 to either side and 0.2 forward. HasRoom and SlotPosition transform them by the
    /// vine's transform.
    /// </summary>
    public static readonly Vector3[] Slots = new[]
    {
        Vector3.zero, new Vector3(0.65f, 0f, 0.2f), new Vector3(-0.65f, 0f, 0.2f)
    };
    public static bool OwnPlant(string n)
    {
        return n == PumpkinPlant || n == KabochaPlant || n == "MelbeVik_CrookneckVinePlant" || n == "MelbeVik_HoneynutVinePlant" || n == "MelbeVik_SwampTowerVinePlant";
    }
    /// <summary>
    /// Variety 0 is pumpkin, 1 kabocha and 2 crookneck; any other value, negative included, falls
    /// through to honeynut. Root uses the same mapping.
    /// </summary>
    public static string Plant(int variety)
    {
        switch (variety) { case 2: return "MelbeVik_CrookneckVinePlant"; case 1: return KabochaPlant; case 0: return PumpkinPlant; }
        return "MelbeVik_HoneynutVinePlant";
    }
    public static string Root(int variety)
    {
        switch (variety) { case 2: return "MelbeVik_CrookneckVine"; case 1: return KabochaRoot; case 0: return PumpkinRoot; }
        return "MelbeVik_HoneynutVine";
    }
}
public sealed class GourdVine : MonoBehaviour, Hoverable
{
    /// <summary>
    /// Only variety 0 can carry the giant pumpkin. Branches, Ripe, Young, Flowers and Targets are
    /// indexed by slot, and RefreshVisual reads three entries of each.
    /// </summary>
    public int Variety;
    public GameObject Output;
    public Pickable HarvestSettings;
    public GameObject[] Branches;
    public GameObject[] Ripe;
    public GameObject[] Young;
    public GameObject[] Flowers;
    public VineFruit[] Targets;

    /// <summary>
    /// Everything that must survive reloads or be seen by other clients is stored in the ZDO under
    /// these keys; the fields below are per instance.
    /// </summary>
    private const string Init = "sgg_vine_init";
    private const string CapacityKey = "sgg_vine_capacity";
    private const string StageKey = "sgg_vine_stage";
    private const string PickedKey = "sgg_vine_picked";
    private const string ProgressKey = "sgg_vine_progress";
    private const string LastKey = "sgg_vine_last";
    private const string DurationKey = "sgg_vine_duration";
    private const string RadiusKey = "sgg_vine_radius";
    private const string DoneKey = "sgg_vine_done";
    private const string StartedKey = "sgg_vine_started";
    private BoxCollider giantHarvestTarget;

    private ZNetView view;
    /// <summary>
    /// Falls back to GetComponent so the properties work before Awake has run.
    /// </summary>
    public ZNetView View { get { return view ? view : GetComponent<ZNetView>(); } }
    /// <summary>
    /// spawnDuration and spawnRadius are captured from VineSpawnContext in Awake; acknowledged is a
    /// bitmask of the slots whose pick reply this client has already handled.
    /// </summary>
    private float nextTick;
    private float spawnDuration;
    private float spawnRadius;
    private int acknowledged;
    private bool registered;

    public int Capacity { get { return Valid ? View.GetZDO().GetInt(CapacityKey, 0) : 0; } }
    public int Stage { get { return Valid ? View.GetZDO().GetInt(StageKey, 0) : 0; } }
    public int Started
    {
        // Started counts the slots whose growth has begun, including the one growing now. When the
        // key is missing it is derived the same way Tick backfills it: stage + 1 if more fruit is
        // due and progress is above zero, otherwise stage.
        get { return Valid ? View.GetZDO().GetInt(StartedKey, Stage < Capacity && Progress > 0f ? Stage + 1 : Stage) : 0; }
    }
    public int Picked { get { return Valid ? View.GetZDO().GetInt(PickedKey, 0) : 0; } }
    public float Progress { get { return Valid ? View.GetZDO().GetFloat(ProgressKey, 0f) : 0f; } }
    public float StageDuration { get { return Valid ? View.GetZDO().GetFloat(DurationKey, 1f) : 1f; } }
    public bool Valid { get { return View && View.IsValid(); } }
    /// <summary>
    /// Complete compares the low Capacity bits of Picked with all ones. Capacity 3 needs mask 7, so
    /// Picked 5 (slots 0 and 2) is not complete and 7 is; capacity 0 is never complete.
    /// </summary>
    public bool Complete { get { return Capacity > 0 && (Picked & ((1 << Capacity) - 1)) == (1 << Capacity) - 1; } }

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        nextTick = Time.time + 1f;
        // These are nonzero only when this root is created inside a Plant.Grow of one of the vine
        // plants, so a vine loaded from a save keeps 0 here and takes the variety defaults.
        spawnDuration = VineSpawnContext.Duration;
        spawnRadius = VineSpawnContext.Radius;
    }
    private void Update()
    {
        // Ticks at most once a second, the first time one second after Awake.
        if (Time.time < nextTick) return;
        nextTick = Time.time + 1f;
        Tick();
    }

    public void Tick()
    {
        if (!Valid) return;
        if (!registered)
        {
            // RPC handlers are registered on the first tick with a valid view; the flag keeps them
            // from being registered twice.
            View.Register<int, int>("SGG_VinePick", RPCPick);
            View.Register<int, bool>("SGG_VinePicked", RPCAccepted);
            registered = true;
        }
        ZDO zdo = View.GetZDO();
        // Network time in 100 ns ticks. Growth is measured on it, so the gap since the last owner
        // tick, even one spent unloaded, is counted at the next tick.
        long now = ZNet.instance.GetTime().Ticks;
        if (View.IsOwner())
        {
            // Runs once per ZDO, on the owner. Stage starts at 1, so the centre fruit is ripe from
            // the start, and when a second slot fits it begins growing at once (Started 2).
            if (!zdo.GetBool(Init, false))
            {
                zdo.Set(RadiusKey, spawnRadius > 0f ? spawnRadius
                    : Plugin.Instance.VineRadius(Variety));
                // Capacity grows up to three fruit where the space allows.
                int cap = HasRoom(2) ? (HasRoom(3) ? 3 : 2) : 1;
                // HasRoom(2) checks slot 1 and HasRoom(3) checks slots 1 and 2, so capacity is 1,
                // 2 or 3.
                zdo.Set(CapacityKey, cap);
                zdo.Set(StageKey, 1);
                zdo.Set(StartedKey, cap > 1 ? 2 : 1);
                zdo.Set(PickedKey, 0);
                zdo.Set(ProgressKey, 0f);
                // Each extra fruit takes the plant's growth time scaled by ExtraVineFraction, with
                // a floor of 1 s; a 3000 s grow with a fraction of 0.5 gives 1500 s per fruit.
                // Saved vines use ExtraVineTime(Variety) instead.
                zdo.Set(DurationKey, spawnDuration > 0f
                    ? Math.Max(1f, spawnDuration * Plugin.Instance.ExtraVineFraction)
                    : Plugin.Instance.ExtraVineTime(Variety));
                // LastKey starts at now so no growth is counted before creation. The giant roll
                // that follows uses integer Random.Range(0, 1000), which yields 0 to 999, so a
                // setting of 5 gives a 5 in 1000 chance.
                zdo.Set(LastKey, now);
                // Only a regular pumpkin vine that has just grown from its plant rolls, once: 2 is a
                // giant centre fruit, 1 a normal one.
                if (spawnDuration > 0f && Utils.GetPrefabName(gameObject) == VinePolicy.PumpkinRoot)
                    zdo.Set("sgg_giant_pumpkin_v1", UnityEngine.Random.Range(0, 1000) < Plugin.Instance.GiantPumpkinsPerThousand.Value ? 2 : 1);
                zdo.Set(Init, true);
            }
            // Backfill existing visual state; do not advance pick readiness.
            if (zdo.GetInt(StartedKey, 0) == 0)
                zdo.Set(StartedKey, Stage < Capacity && Progress > 0f ? Stage + 1 : Stage);
            // Once every slot is picked, the owner destroys the vine when 50,000,000 ticks (5 s)
            // have passed since DoneKey, which RPCPick writes on the final pick.
            if (Complete)
            {
                long removeAt = zdo.GetLong(DoneKey, now);
                if (now - removeAt >= 50000000L) { ZNetScene.instance.Destroy(gameObject); return; }
            }
            else if (Stage < Capacity)
            {
                // Seconds since the last owner tick (1e7 ticks per second), clamped at zero if
                // network time moves backwards.
                float elapsed = (float)Math.Max(0d, (now - zdo.GetLong(LastKey, now)) / 1e7d);
                float part = Progress;
                // Growth only advances while the next spot has room; a newly
                // opened spot starts from zero.
                if (HasRoom(Stage + 1))
                {
                    // If the next slot had not started yet, marking it started discards both the
                    // stored progress and the time just elapsed, so time spent blocked is not
                    // credited.
                    if (Started < Stage + 1)
                    { zdo.Set(StartedKey, Stage + 1); part = 0f; elapsed = 0f; }
                    part += elapsed;
                }
                // Each pass consumes one StageDuration and ripens one slot, so a long gap can
                // ripen several. With duration 100, progress 30 and 250 s elapsed, two slots ripen
                // and 80 remains, capacity allowing.
                while (Stage < Capacity && part >= StageDuration && HasRoom(Stage + 1))
                {
                    part -= StageDuration;
                    zdo.Set(StageKey, Stage + 1);
                    if (Stage < Capacity)
                    {
                        // If the slot after the one just ripened is blocked, progress resets and
                        // Started drops back to Stage, so growth restarts from zero through the
                        // branch above once room returns.
                        if (!HasRoom(Stage + 1)) { part = 0f; zdo.Set(StartedKey, Stage); break; }
                        else zdo.Set(StartedKey, Stage + 1);
                    }
                }
                zdo.Set(ProgressKey, part);
            }
            // LastKey advances on every owner tick, blocked or not, so blocked time is never
            // banked.
            zdo.Set(LastKey, now);
        }
        // Runs on every client, owner or not, so the visuals follow the synced ZDO.
        RefreshVisual();
    }
    public bool HasRoom(int count)
    {
        // The search radius is the stored radius times 1.65 when checking two slots and 2.15
        // otherwise, times the larger horizontal scale; radius 0.5 with count 3 and scale 1 gives
        // 1.075.
        float radius = (Valid
            ? View.GetZDO().GetFloat(RadiusKey, Plugin.Instance.VineRadius(Variety))
            : Plugin.Instance.VineRadius(Variety))
            * (count == 2 ? 1.65f : 2.15f)
            * Math.Max(transform.lossyScale.x, transform.lossyScale.z);
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small",
            "piece", "piece_nonsolid");
        // Any non-trigger collider on these layers inside the sphere blocks growth, unless the
        // check below skips it.
        foreach (Collider c in Physics.OverlapSphere(
            transform.position + Vector3.up * 0.1f, radius, mask,
            QueryTriggerInteraction.Ignore))
        {
            // The vine's own parts, characters and loose items don't block growth.
            if (c.transform.IsChildOf(transform)
                || c.GetComponentInParent<Character>()
                || c.GetComponentInParent<ItemDrop>()) continue;
            return false;
        }
        // Each secondary slot up to count - 1 must be cultivated ground within 0.35 of the vine's
        // height, with nothing overhead for 8 m; count 1 checks only the sphere.
        for (int i = 1; i < count; i++)
        {
            Vector3 p = transform.TransformPoint(VinePolicy.Slots[i]);
            Heightmap h = Heightmap.FindHeightmap(p);
            if (!h || !h.IsCultivated(p) || Math.Abs(ZoneSystem.instance.GetGroundHeight(p) - transform.position.y) > 0.35f)
                return false;
            if (Physics.Raycast(p + Vector3.up * 0.2f, Vector3.up, 8f, mask, QueryTriggerInteraction.Ignore))
                return false;
        }
        return true;
    }
    public void RefreshVisual()
    {
        if (Branches == null || !Valid) return;
        bool complete = Complete;
        int stage = Stage;
        // growing means more fruit is due and the next slot has started. visibleFruit counts the
        // ripened slots plus the growing one, and only the branch at index visibleFruit - 1 is
        // shown; stage 1 while growing shows Branches[1].
        bool growing = stage < Capacity && Started > stage;
        // Last 50% of the time is the pollinated, young-fruit stage.
        bool youngFruit = growing && Progress >= StageDuration * 0.5f;
        int visibleFruit = stage + (growing ? 1 : 0);
        for (int i = 0; i < 3; i++)
        {
            Branches[i].SetActive(!complete && i == visibleFruit - 1);
            // A slot shows ripe, with its pick collider enabled, only when it has ripened and its
            // Picked bit is clear. The growing slot at index stage shows flowers in the first half
            // of its duration and young fruit in the second.
            bool ripe = !complete && i < stage && (Picked & (1 << i)) == 0;
            Ripe[i].SetActive(ripe);
            Flowers[i].SetActive(!complete && growing && !youngFruit && i == stage);
            bool young = !complete && youngFruit && i == stage;
            Young[i].SetActive(young);
            Targets[i].GetComponent<Collider>().enabled = ripe;
        }
        // The giant fruit counts as ripe while slot 0 is unpicked.
        RefreshGiantFruit(!complete && stage > 0 && (Picked & 1) == 0);
        Collider c = GetComponent<Collider>();
        // The vine's own collider turns off once the harvest is complete, until the owner removes
        // the vine.
        if (c) c.enabled = !complete;
    }

    // The giant fruit's harvest collider stays inactive until ripe.
    private void RefreshGiantFruit(bool ripe)
    {
        // The giant flag is written once at setup. giantHarvestTarget ensures the five-fold scale
        // and the trigger box are added only once per instance.
        if (Variety != 0) return;
        bool giant = View.GetZDO().GetInt("sgg_giant_pumpkin_v1", 0) == 2;
        if (giant && !giantHarvestTarget)
        {
            Ripe[0].transform.localScale = Vector3.one * 5f;
            giantHarvestTarget = Targets[0].gameObject.AddComponent<BoxCollider>();
            giantHarvestTarget.center = new Vector3(0.04f, 0.92f, 0.035f);
            giantHarvestTarget.size = new Vector3(2.58f, 1.74f, 2.4f);
            giantHarvestTarget.isTrigger = true;
        }
        if (giantHarvestTarget) giantHarvestTarget.enabled = giant && ripe;
    }

    public Vector3 SlotPosition(int slot)
    {
        // World position 0.2 above a slot, used for the pick distance check and as the base of the
        // drop point.
        return transform.TransformPoint(VinePolicy.Slots[slot]
            + Vector3.up * 0.2f);
    }
    public bool CanPick(int slot)
    {
        // A slot can be picked when it is 0 to 2, has ripened (below Stage), lies within Capacity
        // and its Picked bit is clear.
        return slot >= 0 && slot < 3 && slot < Stage && slot < Capacity
            && (Picked & (1 << slot)) == 0;
    }
    public bool RequestPick(Player p, int slot)
    {
        if (!p || p != Player.m_localPlayer || !CanPick(slot)) return false;
        // The bonus roll happens on the picker. The chance is the skill factor times
        // m_maxLevelBonusChance, so a factor of 0.5 and a chance of 0.4 give 20%.
        int bonus = HarvestSettings.m_pickRaiseSkill != Skills.SkillType.None
            && UnityEngine.Random.value < p.GetSkillFactor(HarvestSettings.m_pickRaiseSkill)
            * HarvestSettings.m_maxLevelBonusChance ? HarvestSettings.m_bonusYieldAmount : 0;
        // Only the ZDO owner acts on this RPC, and RPCPick repeats every check there.
        View.InvokeRPC("SGG_VinePick", new object[] { slot, bonus });
        return true;
    }
    private void RPCPick(long sender, int slot, int bonus)
    {
        if (!Valid || !View.IsOwner() || !CanPick(slot)) return;
        // The sender is matched to a player by owner ID and must be alive and within 5 m of the
        // slot.
        Player player = Player.GetAllPlayers().FirstOrDefault(x => x && x.GetOwner() == sender);
        if (!player || player.IsDead()
            || Vector3.Distance(player.transform.position, SlotPosition(slot)) > 5f) return;
        ZDO zdo = View.GetZDO();
        // The bit is set before any drops spawn, so a second request for the same slot fails
        // CanPick.
        int picked = Picked | (1 << slot);
        zdo.Set(PickedKey, picked);
        bool final = (picked & ((1 << Capacity) - 1)) == (1 << Capacity) - 1;
        if (final) zdo.Set(DoneKey, ZNet.instance.GetTime().Ticks);
        // The yield is one item, scaled by the game's drop scaling unless m_dontScale is set,
        // never below 1. The picker's bonus is added after being clamped to 0..m_bonusYieldAmount.
        int remaining = HarvestSettings.m_dontScale
            ? 1 : Math.Max(1, Game.instance.ScaleDrops(Output, 1));
        remaining += Mathf.Clamp(bonus, 0, Math.Max(0, HarvestSettings.m_bonusYieldAmount));
        Vector3 p = SlotPosition(slot) + Vector3.up * 0.2f;
        int maxStack = Output.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
        // The total is split into stacks no larger than the item's max stack; 25 with a max of 10
        // spawns 10, 10 and 5. Each stack is jittered ±0.2, gets a random yaw and is launched
        // upward.
        while (remaining > 0)
        {
            int count = Math.Min(remaining, maxStack);
            remaining -= count;
            GameObject drop = UnityEngine.Object.Instantiate(Output,
                p + new Vector3(UnityEngine.Random.Range(-.2f, .2f), 0, UnityEngine.Random.Range(-.2f, .2f)),
                Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0));
            ItemDrop comp = drop.GetComponent<ItemDrop>();
            comp.SetStack(count);
            ItemDrop.OnCreateNew(comp);
            Rigidbody b = drop.GetComponent<Rigidbody>();
            if (b) b.linearVelocity = Vector3.up * 4f;
        }
        HarvestSettings.m_pickEffector.Create(p, Quaternion.identity);
        RefreshVisual();
        // Replies only to the sender.
        View.InvokeRPC(sender, "SGG_VinePicked", new object[] { slot, final });
    }
    private void RPCAccepted(long sender, int slot, bool final)
    {
        // A reply is accepted only from the ZDO's current owner, for slots 0 to 2, and once per
        // slot per instance, so a repeated reply does not raise skill twice.
        if (!Valid || sender != View.GetZDO().GetOwner() || slot < 0 || slot > 2
            || (acknowledged & (1 << slot)) != 0) return;
        acknowledged |= 1 << slot;
        Player p = Player.m_localPlayer;
        if (!p) return;
        if (HarvestSettings.m_pickRaiseSkill != Skills.SkillType.None)
            p.RaiseSkill(HarvestSettings.m_pickRaiseSkill, 1f);
        // Replanting happens after the final pick; the owner still removes the old vine five
        // seconds later.
        if (final) VinePlantEasily.TryReplant(p, this);
    }
    public float GetHoverOffset() { return 0.2f; }
    public string GetHoverName()
    {
        return Output ? Output.GetComponent<ItemDrop>().m_itemData.m_shared.m_name + " vine" : "Gourd vine";
    }
    public string GetHoverText()
    {
        // Shows, for example, 2 / 3 fruit ripened, with a note about time and space while more
        // fruit is due.
        return GetHoverName() + "\n" + (Complete ? "Harvest finished" : Stage + " / " + Capacity + " fruit ripened"
            + (Stage < Capacity ? "\nMore fruit needs time and clear growing space" : ""));
    }
}
/// <summary>
/// The pick target of one fruit slot. GourdVine enables its collider only while the fruit is ripe and
/// unpicked.
/// </summary>
public sealed class VineFruit : MonoBehaviour, Interactable, Hoverable
{
    public GourdVine Root;
    public int Slot;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // A held interact does nothing; the pick request goes through the root vine.
        return !hold && Root && Root.RequestPick(user as Player, Slot);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public string GetHoverText() { return Root ? Root.GetHoverText() : ""; }
    public string GetHoverName() { return Root ? Root.GetHoverName() : ""; }
}
/// <summary>
/// Growth time and radius of the vine plant that is growing into its root right now; zero outside
/// that step, so vines loaded from a save fall back to the variety's values.
/// </summary>
[HarmonyPatch(typeof(Plant), "Grow")]
public static class VineSpawnContext
{
    /// <summary>
    /// ThreadStatic keeps the values per thread, and they default to zero.
    /// </summary>
    [ThreadStatic] public static float Duration, Radius;

    /// <summary>
    /// Saves the previous values in __state so nested or repeated Grow calls restore them, and
    /// overwrites them only for the vine plants; other plants see whatever the context already
    /// held.
    /// </summary>
    private static void Prefix(Plant __instance, out float[] __state)
    {
        __state = new[] { Duration, Radius };
        if (!VinePolicy.OwnPlant(Utils.GetPrefabName(__instance.gameObject))) return;
        Duration = __instance.GetGrowTime();
        Radius = __instance.m_growRadius;
    }
    private static void Finalizer(float[] __state)
    {
        // A Harmony finalizer runs even if Grow throws, so the context never keeps a vine plant's
        // values past the call.
        Duration = __state[0];
        Radius = __state[1];
    }
}
/// <summary>
/// Replants a finished vine in place when Plant Easily is loaded with ReplantOnHarvest on. The new vine
/// plant costs its usual seed from the picker.
/// </summary>
public static class VinePlantEasily
{
    public static void TryReplant(Player p, GourdVine vine)
    {
        // Does nothing unless both objects exist, the plugin with that GUID is loaded, and its
        // Harvesting/ReplantOnHarvest entry exists and is true.
        if (!p || !vine || !Chainloader.PluginInfos.TryGetValue("advize.PlantEasily", out PluginInfo info)
            || !info.Instance.Config.TryGetEntry(new ConfigDefinition("Harvesting", "ReplantOnHarvest"), out ConfigEntry<bool> replant)
            || !replant.Value) return;
        GameObject plant = ZNetScene.instance.GetPrefab(VinePolicy.Plant(vine.Variety));
        Piece piece = plant ? plant.GetComponent<Piece>() : null;
        // The vine plant needs a Piece and the picker must meet its build requirements. Resources
        // are consumed at quality 0, and the new plant is placed at the vine's position and
        // rotation and credited to the picker.
        if (!piece || !p.HaveRequirements(piece, Player.RequirementMode.CanBuild)) return;
        p.ConsumeResources(piece.m_resources, 0);
        UnityEngine.Object.Instantiate(plant, vine.transform.position, vine.transform.rotation).GetComponent<Piece>().SetCreator(p.GetPlayerID());
    }
}
}

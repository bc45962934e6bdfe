// Stand-in for Valheim's stations: CraftingStation, InventoryGui (crafting), CookingStation, Fermenter, ItemStand, Fireplace.
// Timed work runs on ZNet game time; finished products spawn as world drops like the game's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    // Stand-in: the level the game gets from nearby station extensions; GetLevel() = 1 + m_extraLevel.
    public int m_extraLevel;
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    private void Awake() { if (!m_allStations.Contains(this)) m_allStations.Add(this); }
    private void OnDestroy() => m_allStations.Remove(this);
    internal static void ClearStations() => m_allStations.Clear();

    public int GetLevel(bool checkExtensions = true) => 1 + m_extraLevel;
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.FirstOrDefault(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range) =>
        m_allStations.Where(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) < range)
            .OrderBy(s => Vector3.Distance(s.transform.position, point)).FirstOrDefault();
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Recipe m_craftRecipe;
    public float m_craftBonusChance;
    public int m_craftBonusAmount = 1;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // Crafts m_craftRecipe once for the player: needs the station (name, range, level) and the resources.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        // Only a new item is ever made here, with no quality level or variant. The game's crafting
        // can also upgrade an existing item to a higher quality.
        Recipe recipe = m_craftRecipe;
        if (!recipe || !recipe.m_item || !player) return;
        if (recipe.m_craftingStation)
        {
            // The stub accepts any station with the recipe's station name within build range of
            // the player. The game crafts at the station the player is currently using.
            CraftingStation station = CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, player.transform.position);
            if (!station || station.GetLevel() < recipe.m_minStationLevel) return;
        }
        Inventory inv = player.GetInventory();
        var needs = recipe.m_resources.Where(r => r != null && r.m_resItem && r.m_amount > 0).ToList();
        if (needs.Any(r => inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)) return;
        int amount = recipe.m_amount + (UnityEngine.Random.value < m_craftBonusChance ? m_craftBonusAmount : 0);
        foreach (var r in needs) inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        if (!inv.AddItem(recipe.m_item.gameObject, amount)) ItemDrop.Spawn(recipe.m_item.gameObject, amount, player.transform.position + Vector3.up);
    }
}

public class CookingStation : MonoBehaviour, Interactable, Hoverable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }
    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public Transform[] m_slots = new Transform[0];
    public Transform m_spawnPoint;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        InvokeRepeating(nameof(UpdateCooking), 0f, 1f);
    }

    /// <summary>
    /// With no slot transforms, a station still gets one slot here. The game loops over its slot
    /// array, so such a station would have no slots at all.
    /// </summary>
    private int SlotCount => Math.Max(1, m_slots.Length);
    public string GetSlot(int i) => m_nview.GetZDO().GetString("slot" + i);
    public float GetSlotTime(int i) => m_nview.GetZDO().GetFloat("slot" + i + "_time");
    public bool IsSlotDone(int i) => m_nview.GetZDO().GetInt("slot" + i + "_status") > 0;
    private void SetSlot(int i, string item, float time, int status)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + i, item);
        zdo.Set("slot" + i + "_time", time);
        zdo.Set("slot" + i + "_status", status);
    }
    public int GetFreeSlot() { for (int i = 0; i < SlotCount; i++) if (GetSlot(i) == "") return i; return -1; }
    public ItemConversion GetItemConversion(string itemName) => m_conversion.FirstOrDefault(c => c != null && c.m_from && c.m_from.name == itemName);
    public bool IsItemAllowed(ItemDrop.ItemData item) => item?.m_dropPrefab && GetItemConversion(Utils.GetPrefabName(item.m_dropPrefab)) != null;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview.IsValid() || !IsItemAllowed(item) || GetFreeSlot() < 0) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", Utils.GetPrefabName(item.m_dropPrefab));
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid()) return false;
        for (int i = 0; i < SlotCount; i++)
            if (GetSlot(i) != "" && IsSlotDone(i)) { m_nview.InvokeRPC("RPC_RemoveDoneItem"); return true; }
        ItemDrop.ItemData raw = user.GetInventory().GetAllItems().FirstOrDefault(IsItemAllowed);
        return raw != null && UseItem(user, raw);
    }

    private void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner() || GetItemConversion(itemName) == null) return;
        int slot = GetFreeSlot();
        if (slot >= 0) SetSlot(slot, itemName, 0f, 0);
    }

    private void RPC_RemoveDoneItem(long sender)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < SlotCount; i++)
        {
            if (GetSlot(i) == "" || !IsSlotDone(i)) continue;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(GetSlot(i));
            SetSlot(i, "", 0f, 0);
            Vector3 pos = m_spawnPoint ? m_spawnPoint.position : transform.position + Vector3.up;
            if (prefab) ItemDrop.Spawn(prefab, 1, pos, 0.1f);
            return;
        }
    }

    // Cooks every filled slot by the game time since the last update: done after m_cookTime, burnt after twice that.
    private void UpdateCooking()
    {
        // Cooking here never checks for a fire or fuel. In the game, a station such as the oven
        // only cooks while its fire or fuel condition is met.
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        float dt = Mathf.Max(0f, (float)((now - zdo.GetLong(ZDOVars.s_lastTime, now)) / 1e7));
        zdo.Set(ZDOVars.s_lastTime, now);
        for (int i = 0; i < SlotCount; i++)
        {
            string item = GetSlot(i);
            if (item == "") continue;
            float t = GetSlotTime(i) + dt;
            int status = zdo.GetInt("slot" + i + "_status");
            if (status == 0)
            {
                ItemConversion c = GetItemConversion(item);
                if (c != null && t >= c.m_cookTime) { item = c.m_to.name; status = 1; t -= c.m_cookTime; }
            }
            else if (status == 1 && m_overCookedItem)
            {
                ItemConversion cooked = m_conversion.FirstOrDefault(c => c.m_to && c.m_to.name == item);
                if (cooked != null && t >= cooked.m_cookTime) { item = m_overCookedItem.name; status = 2; }
            }
            SetSlot(i, item, t, status);
        }
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name;
}

public class Fermenter : MonoBehaviour, Interactable, Hoverable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
    public enum Status { Empty, Fermenting, Exposed, Ready }
    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public GameObject m_fermentingObject;
    public GameObject m_readyObject;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
        InvokeRepeating(nameof(SlowUpdate), 0f, 2f);
    }

    public string GetContent() => m_nview.GetZDO().GetString(ZDOVars.s_content);
    public ItemConversion GetConversion(string itemName) => m_conversion.FirstOrDefault(c => c != null && c.m_from && c.m_from.name == itemName);
    public bool IsItemAllowed(ItemDrop.ItemData item) => item?.m_dropPrefab && GetConversion(Utils.GetPrefabName(item.m_dropPrefab)) != null;
    public double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime);
        return start == 0 ? -1.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }
    /// <summary>
    /// GetStatus never returns Exposed here, so a barrel ferments whether or not it is covered. The
    /// game's Fermenter reports Exposed and stops fermenting when it is not under a roof.
    /// </summary>
    public Status GetStatus()
    {
        if (!m_nview.IsValid() || GetContent() == "") return Status.Empty;
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty || !IsItemAllowed(item)) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", Utils.GetPrefabName(item.m_dropPrefab));
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => AddItem(user, item);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid()) return false;
        Status status = GetStatus();
        if (status == Status.Ready) { m_nview.InvokeRPC("RPC_Tap"); return true; }
        if (status != Status.Empty) return false;
        ItemDrop.ItemData item = user.GetInventory().GetAllItems().FirstOrDefault(IsItemAllowed);
        return item != null && AddItem(user, item);
    }

    private void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || GetConversion(itemName) == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_content, itemName);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        SlowUpdate();
    }

    private void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        ItemConversion c = GetConversion(GetContent());
        m_nview.GetZDO().Set(ZDOVars.s_content, "");
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
        if (c != null && c.m_to) ItemDrop.Spawn(c.m_to.gameObject, c.m_producedItems, m_outputPoint ? m_outputPoint.position : transform.position + Vector3.up, 0.2f);
        SlowUpdate();
    }

    private void SlowUpdate()
    {
        if (!m_nview.IsValid()) return;
        Status s = GetStatus();
        if (m_fermentingObject) m_fermentingObject.SetActive(s == Status.Fermenting);
        if (m_readyObject) m_readyObject.SetActive(s == Status.Ready);
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + " ( " + GetStatus() + " )";
}

public class ItemStand : MonoBehaviour, Interactable, Hoverable
{
    public enum Orientation { Horizontal, Vertical }
    public string m_name = "Item stand";
    public Transform m_attachOther;
    public Transform m_dropSpawnPoint;
    public bool m_canBeRemoved = true;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    public Orientation m_orientationType;
    private ZNetView m_nview;
    private GameObject m_visualItem;
    private string m_visualName = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_SetItem", RPC_SetItem);
        UpdateVisual();
    }

    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform t = item ? item.transform.Find("attach") : null;
        return t ? t.gameObject : null;
    }
    public bool IsSupported(ItemDrop.ItemData item) => m_supportedItems.Count == 0 || m_supportedItems.Any(s => s && s.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public bool IsUnsupported(ItemDrop.ItemData item) => m_unsupportedItems.Any(s => s && s.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public bool CanAttach(ItemDrop.ItemData item) =>
        item != null && GetAttachPrefab(item.m_dropPrefab) && !IsUnsupported(item) && IsSupported(item) && m_supportedTypes.Contains(item.m_shared.m_itemType);
    public string GetAttachedItem() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_item) : "";
    public bool HaveAttachment() => GetAttachedItem() != "";

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview.IsValid() || HaveAttachment() || !CanAttach(item)) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_SetItem", Utils.GetPrefabName(item.m_dropPrefab));
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid() || !HaveAttachment() || !m_canBeRemoved) return false;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(GetAttachedItem());
        m_nview.InvokeRPC("RPC_SetItem", "");
        if (prefab) ItemDrop.Spawn(prefab, 1, m_dropSpawnPoint ? m_dropSpawnPoint.position : transform.position + Vector3.up * 0.5f, 0f);
        return true;
    }

    private void RPC_SetItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner()) return;
        // Only the prefab name is stored. An item taken back off the stand comes back as a plain
        // item, while the game's item stand also keeps the item's variant and quality.
        m_nview.GetZDO().Set(ZDOVars.s_item, itemName);
        UpdateVisual();
    }

    private void UpdateVisual()
    {
        string item = GetAttachedItem();
        if (item == m_visualName) return;
        m_visualName = item;
        if (m_visualItem) UnityEngine.Object.Destroy(m_visualItem);
        GameObject attach = item == "" ? null : GetAttachPrefab(ObjectDB.instance.GetItemPrefab(item));
        if (attach) m_visualItem = Instantiate(attach, m_attachOther ? m_attachOther : transform, false);
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + (HaveAttachment() ? " ( " + GetAttachedItem() + " )" : "");
}

public class Fireplace : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public float m_checkTerrainOffset = 0.2f;
    public float m_coverCheckOffset = 0.5f;
    public float m_igniteInterval;
    public GameObject m_firePrefab;
    public GameObject m_enabledObject;
    public ItemDrop m_fuelItem;
    public EffectList m_fuelAddedEffects = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) == -1f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating(nameof(UpdateFireplace), 0f, 2f);
    }

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
    /// <summary>
    /// Burning depends only on fuel here, and m_checkTerrainOffset is never read. The game's
    /// Fireplace also stops burning when terrain covers it.
    /// </summary>
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid() || m_infiniteFuel || !m_fuelItem) return false;
        Inventory inv = user.GetInventory();
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (inv == null || !inv.HaveItem(fuel) || Mathf.CeilToInt(GetFuel()) >= m_maxFuel) return false;
        inv.RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) =>
        item != null && m_fuelItem && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name && Interact(user, false, false);

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (Mathf.CeilToInt(fuel) >= m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel + 1f, 0f, m_maxFuel));
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
        UpdateState();
    }

    // Burns one fuel per m_secPerFuel of game time since the last update.
    private void UpdateFireplace()
    {
        if (!m_nview.IsValid()) return;
        if (m_nview.IsOwner())
        {
            ZDO zdo = m_nview.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            double dt = Math.Max(0.0, (now - zdo.GetLong(ZDOVars.s_lastTime, now)) / 1e7);
            zdo.Set(ZDOVars.s_lastTime, now);
            if (IsBurning() && !m_infiniteFuel) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - (float)(dt / m_secPerFuel)));
        }
        UpdateState();
    }

    private void UpdateState() { if (m_enabledObject) m_enabledObject.SetActive(IsBurning()); }
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + " ( " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + " )";
}

// Stand-in for Valheim's items and loot: ItemDrop (ItemData, SharedData), ObjectDB, Recipe, Inventory, Container,
// DropTable, EffectList, DropOnDestroyed and CharacterDrop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable
{
    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetWeight() => m_shared.m_weight * m_stack;
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft
            or ItemType.Bow or ItemType.Torch or ItemType.Tool;
        public override string ToString() => m_shared.m_name + " x" + m_stack;

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17,
            Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public PieceTable m_buildPieces;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_foodEatAnimTime = 1f;
            public StatusEffect m_consumeStatusEffect;
            public ItemDrop m_appendToolTip;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab)
        {
            m_itemData.m_dropPrefab = prefab;
            var shared = prefab.GetComponent<ItemDrop>();
            if (prefab != gameObject && shared) m_itemData.m_shared = shared.m_itemData.m_shared;
        }
        if (m_nview && m_nview.IsValid()) Load();
    }

    public void Load()
    {
        // Only stack and world level are read back from the ZDO here (and written in Save); the
        // game also keeps durability, quality, variant and crafter there.
        ZDO zdo = m_nview ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
    }

    public void Save()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack);
        m_nview.GetZDO().Set(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;
    public string GetHoverText() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");

    public static void OnCreateNew(GameObject go) { var d = go ? go.GetComponent<ItemDrop>() : null; if (d) OnCreateNew(d); }
    public static void OnCreateNew(ItemDrop item, bool cheated = false)
    {
        item.m_itemData.m_worldLevel = Game.m_worldLevel;
        item.Save();
        var view = item.GetComponent<ZNetView>();
        if (cheated && view && view.IsValid()) CheatUtils.SetCheated(view.GetZDO());
    }

    // Spawns amount items of prefab at pos as world drops, split into full stacks.
    public static List<ItemDrop> Spawn(GameObject prefab, int amount, Vector3 pos, float spread = 0.3f)
    {
        var list = new List<ItemDrop>();
        int max = Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            int n = Math.Min(amount, max);
            amount -= n;
            Vector3 p = pos + new Vector3(UnityEngine.Random.Range(-spread, spread), 0f, UnityEngine.Random.Range(-spread, spread));
            var drop = Instantiate(prefab, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)).GetComponent<ItemDrop>();
            drop.SetStack(n);
            OnCreateNew(drop);
            list.Add(drop);
        }
        return list;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject go) && go) return go;
        go = m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);
        if (go) m_itemByHash[hash] = go;
        return go;
    }
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s && s.name.GetStableHashCode() == nameHash);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Inventory
{
    /// <summary>
    /// Items are a flat list with no grid positions, unlike the game, where each item sits at a
    /// cell of the width-by-height grid.
    /// </summary>
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width, m_height;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;

    private int FreeSpace(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        return GetEmptySlots() * max + m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality).Sum(i => Math.Max(0, max - i.m_stack));
    }
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => FreeSpace(item) >= (stack <= 0 ? item.m_stack : stack);
    public bool CanAddItem(GameObject prefab, int stack = -1) { var d = prefab.GetComponent<ItemDrop>(); return d && CanAddItem(d.m_itemData, stack); }

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(prefab)) ?? prefab : prefab;
        item.m_stack = amount;
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item);
    }

    // Stacks onto matching items first, then fills empty slots; nothing is added when it does not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize), left = item.m_stack;
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
        {
            int n = Math.Min(left, max - i.m_stack);
            if (n <= 0) continue;
            i.m_stack += n;
            left -= n;
        }
        bool first = true;
        while (left > 0)
        {
            var slot = first ? item : item.Clone();
            first = false;
            slot.m_stack = Math.Min(left, max);
            left -= slot.m_stack;
            m_inventory.Add(slot);
        }
        Changed();
        return true;
    }

    /// <summary>
    /// worldLevelBased is ignored here; the game uses it to match items by world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int n = Math.Min(amount, i.m_stack);
            i.m_stack -= n;
            amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }
    public bool RemoveItem(ItemDrop.ItemData item) { bool r = m_inventory.Remove(item); Changed(); return r; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);
    /// <summary>
    /// matchWorldLevel is ignored here and in HaveItem; the game uses it to filter items by world
    /// level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab && i.m_dropPrefab.name == name : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality));
    private void Changed() => m_onChanged?.Invoke();

    // Stand-in persistence: "prefab:stack:quality" per item, for container ZDOs.
    public string Save() => string.Join(";", m_inventory.Where(i => i.m_dropPrefab).Select(i => Utils.GetPrefabName(i.m_dropPrefab) + ":" + i.m_stack + ":" + i.m_quality));
    /// <summary>
    /// The game's Inventory writes and reads a ZPackage instead of this text form.
    /// </summary>
    public void Load(string data)
    {
        m_inventory.Clear();
        foreach (string entry in data.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = entry.Split(':');
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(f[0]) : null;
            if (!prefab) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = int.Parse(f[1]);
            item.m_quality = int.Parse(f[2]);
            m_inventory.Add(item);
        }
    }
}

public class Container : MonoBehaviour, Hoverable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public DropTable m_defaultItems = new DropTable();
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += Save;
        if (!m_nview || !m_nview.IsValid()) return;
        m_loading = true;
        m_inventory.Load(m_nview.GetZDO().GetString(ZDOVars.s_items));
        m_loading = false;
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems)) AddDefaultItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDefaultItems()
    {
        foreach (GameObject item in m_defaultItems.GetDropList()) m_inventory.AddItem(item, 1);
        m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
    }

    private void Save()
    {
        if (!m_loading && m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_items, m_inventory.Save());
    }
    public Inventory GetInventory() => m_inventory;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops.Count == 0;
    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    // One entry per item: a drop rolled with a stack of 3 appears three times.
    public List<GameObject> GetDropList(int amount)
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        var pool = new List<DropData>(m_drops);
        for (int n = 0; n < amount && pool.Count > 0; n++)
        {
            float total = pool.Sum(d => d.m_weight), roll = UnityEngine.Random.Range(0f, total);
            int pick = pool.Count - 1;
            for (int i = 0; i < pool.Count; i++) { roll -= pool[i].m_weight; if (roll <= 0f) { pick = i; break; } }
            DropData d = pool[pick];
            int stack = UnityEngine.Random.Range(Math.Max(1, d.m_stackMin), Math.Max(1, d.m_stackMax) + 1);
            if (!d.m_dontScale && Game.instance) stack = Math.Max(1, Game.instance.ScaleDrops(d.m_item, stack));
            for (int i = 0; i < stack; i++) result.Add(d.m_item);
            if (m_oneOfEach) pool.RemoveAt(pick);
        }
        return result;
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var list = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs ?? new EffectData[0])
        {
            if (e == null || !e.m_enabled || !e.m_prefab) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            if (e.m_scale) go.transform.localScale = Vector3.one * scale;
            list.Add(go);
        }
        return list.ToArray();
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    public float m_spawnYStep = 0.3f;

    private void Awake()
    {
        var wnt = GetComponent<WearNTear>();
        if (wnt) wnt.m_onDestroyed += OnDestroyed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        Vector3 pos = transform.position;
        float y = m_spawnYOffset;
        foreach (GameObject item in m_dropWhenDestroyed.GetDropList())
        {
            Vector3 p = pos + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), y, UnityEngine.Random.Range(-0.5f, 0.5f));
            y += m_spawnYStep;
            ItemDrop.OnCreateNew(Instantiate(item, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)));
        }
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }
    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop d in m_drops)
        {
            if (!d.m_prefab || UnityEngine.Random.value > d.m_chance) continue;
            // m_levelMultiplier is not applied here; the game multiplies the amount by a factor
            // from the dying character's level when it is set.
            int amount = d.m_dontScale ? UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1) : Game.instance.ScaleDrops(d.m_prefab, d.m_amountMin, d.m_amountMax);
            if (d.m_onePerPlayer) amount = ZNet.instance.GetNrOfPlayers();
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }

    // Called by Character when it dies.
    public void OnDeath()
    {
        DropItems(GenerateDropList(), transform.position + Vector3.up * 0.75f + transform.rotation * m_spawnOffset, 0.5f);
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var kv in drops) ItemDrop.Spawn(kv.Key, kv.Value, centerPos, dropArea);
    }
}

// Stand-in for Valheim's pieces and farming: Piece (+Requirement), PieceTable, WearNTear, StaticPhysics, Plant and Pickable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour, Hoverable
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public Heightmap.Biome m_onlyInBiome = Heightmap.Biome.None;
    public bool m_canBeRemoved = true;
    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
    }
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => GetCreator() != 0;

    // Drops the recoverable requirements as world items around the piece.
    public void DropResources()
    {
        foreach (Requirement r in m_resources)
            if (r.m_resItem && r.m_recover && r.m_amount > 0)
                ItemDrop.Spawn(r.m_resItem.gameObject, r.m_amount, transform.position + Vector3.up * 0.5f);
    }
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject[] m_fragmentRoots;
    public bool m_burnable = true;
    [NonSerialized] public Action m_onDestroyed;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // Dismantling by a player: recoverable requirements come back, then the piece goes.
    public bool Remove(bool repair = false)
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        GetComponent<Piece>()?.DropResources();
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    // Broken by damage: the destroyed callbacks run (drops), then the piece goes.
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (!blockDrop) m_onDestroyed?.Invoke();
        // The piece is only removed here and plays no destruction effects and spawns no fragments,
        // unlike the game's class.
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class StaticPhysics : MonoBehaviour { }

public class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NotCultivated, TooCold }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public bool m_tolerateCold;
    public Heightmap.Biome m_biome;
    public EffectList m_growEffect = new EffectList();
    [SerializeField] private GameObject m_healthy;
    [SerializeField] private GameObject m_unhealthy;
    [SerializeField] private GameObject m_healthyGrown;
    [SerializeField] private GameObject m_unhealthyGrown;
    private ZNetView m_nview;
    private Status m_status;
    private static int s_spaceMask, s_roofMask;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        InvokeRepeating(nameof(SUpdate), 1f, 5f);
    }

    // The growth time this plant needs: between m_growTime and m_growTimeMax, fixed per plant by its ZDO id.
    public float GetGrowTime()
    {
        float t = 0.5f;
        if (m_nview && m_nview.IsValid())
        {
            ZDOID id = m_nview.GetZDO().m_uid;
            UnityEngine.Random.State saved = UnityEngine.Random.state;
            UnityEngine.Random.InitState((int)((ulong)id.ID + (ulong)id.UserID));
            t = UnityEngine.Random.value;
            UnityEngine.Random.state = saved;
        }
        return Mathf.Lerp(m_growTime, Math.Max(m_growTime, m_growTimeMax), t);
    }

    public double TimeSincePlanted()
    {
        if (!m_nview || !m_nview.IsValid()) return 0.0;
        var planted = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks));
        return (ZNet.instance.GetTime() - planted).TotalSeconds;
    }

    private void SUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        UpdateHealth();
        double since = TimeSincePlanted();
        bool grown = since > GetGrowTime() * 0.5f, healthy = m_status == Status.Healthy;
        if (m_healthy) m_healthy.SetActive(!grown && healthy);
        if (m_unhealthy) m_unhealthy.SetActive(!grown && !healthy);
        if (m_healthyGrown) m_healthyGrown.SetActive(grown && healthy);
        if (m_unhealthyGrown) m_unhealthyGrown.SetActive(grown && !healthy);
        if (m_nview.IsOwner() && since > GetGrowTime()) Grow();
    }

    internal void SetVisuals(GameObject healthy, GameObject unhealthy, GameObject healthyGrown, GameObject unhealthyGrown)
    { m_healthy = healthy; m_unhealthy = unhealthy; m_healthyGrown = healthyGrown; m_unhealthyGrown = unhealthyGrown; }
    public Status GetStatus() => m_status;
    public void UpdateHealth() => m_status = ComputeStatus();

    private Status ComputeStatus()
    {
        Vector3 p = transform.position;
        Heightmap.Biome biome = Heightmap.FindBiome(p);
        if ((biome & m_biome) == 0) return Status.WrongBiome;
        if (biome == Heightmap.Biome.Mountain && !m_tolerateCold) return Status.TooCold;
        if (s_roofMask == 0) { s_roofMask = LayerMask.GetMask("Default", "static_solid", "piece"); s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"); }
        if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.up, 100f, s_roofMask, QueryTriggerInteraction.Ignore)) return Status.NoSun;
        foreach (Collider c in Physics.OverlapSphere(p, m_growRadius, s_spaceMask, QueryTriggerInteraction.Ignore))
            if (!c.transform.IsChildOf(transform) && !c.GetComponentInParent<Character>() && !c.GetComponentInParent<ItemDrop>()) return Status.NotEnoughSpace;
        if (m_needCultivatedGround)
        {
            Heightmap h = Heightmap.FindHeightmap(p);
            if (!h || !h.IsCultivated(p)) return Status.NotCultivated;
        }
        return Status.Healthy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Grow()
    {
        if (m_status != Status.Healthy)
        {
            if (m_destroyIfCantGrow) m_nview.Destroy();
            return;
        }
        if (m_grownPrefabs == null || m_grownPrefabs.Length == 0) return;
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        GameObject grown = Instantiate(prefab, transform.position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        float scale = UnityEngine.Random.Range(m_minScale, m_maxScale);
        var view = grown.GetComponent<ZNetView>();
        if (view) view.SetLocalScale(Vector3.one * scale); else grown.transform.localScale = Vector3.one * scale;
        m_growEffect.Create(transform.position, transform.rotation);
        m_nview.Destroy();
    }

    public string GetHoverName() => m_name;
    /// <summary>
    /// Shows the raw status enum name with no localization, unlike the game's class, which
    /// localizes its hover text.
    /// </summary>
    public string GetHoverText() => m_name + " ( " + m_status + " )";
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    public bool m_useInteractAnimation;
    public Skills.SkillType m_pickRaiseSkill = Skills.SkillType.None;
    public float m_maxLevelBonusChance = 0.25f;
    public int m_bonusYieldAmount = 1;
    private ZNetView m_nview;
    private bool m_picked;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        SetPicked(m_nview.GetZDO().GetBool(ZDOVars.s_picked));
        InvokeRepeating(nameof(UpdateRespawn), 1f, 5f);
    }

    public bool GetPicked() => m_picked;
    public bool CanBePicked() => !m_picked && m_nview && m_nview.IsValid();

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !m_nview || !m_nview.IsValid() || m_picked) return false;
        bool skill = character && m_pickRaiseSkill != Skills.SkillType.None;
        int bonus = skill && UnityEngine.Random.value < character.GetSkillFactor(m_pickRaiseSkill) * m_maxLevelBonusChance ? m_bonusYieldAmount : 0;
        m_nview.InvokeRPC("RPC_Pick", bonus);
        if (skill) character.RaiseSkill(m_pickRaiseSkill, 1f);
        return m_useInteractAnimation;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        Vector3 pos = transform.position + Vector3.up * m_spawnOffset;
        m_pickEffector.Create(pos, Quaternion.identity);
        int amount = (m_dontScale ? m_amount : Math.Max(m_minAmountScaled, Game.instance.ScaleDrops(m_itemPrefab, m_amount))) + bonus;
        if (m_itemPrefab && amount > 0) ItemDrop.Spawn(m_itemPrefab, amount, pos, 0.2f);
        if (m_extraDrops != null && !m_extraDrops.IsEmpty())
            foreach (var g in m_extraDrops.GetDropList().GroupBy(x => x)) ItemDrop.Spawn(g.Key, g.Count(), pos, 0.2f);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    private void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);

    private void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked) m_hideWhenPicked.SetActive(!picked);
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (picked && zdo.GetBool(ZDOVars.s_picked) == false) zdo.Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        zdo.Set(ZDOVars.s_picked, picked);
        if (picked && m_respawnTimeMinutes <= 0f && !m_hideWhenPicked) m_nview.Destroy();
    }

    private void UpdateRespawn()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_picked || m_respawnTimeMinutes <= 0f) return;
        var pickedAt = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime));
        if ((ZNet.instance.GetTime() - pickedAt).TotalMinutes > m_respawnTimeMinutes) m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
    }

    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName : m_itemPrefab ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name;
    /// <summary>
    /// Returns the $inventory_pickup token unlocalized, unlike the game's class, which passes its
    /// hover text through localization.
    /// </summary>
    public string GetHoverText() => m_picked ? "" : GetHoverName() + "\n[E] $inventory_pickup";
}

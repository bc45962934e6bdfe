// Stand-in for Valheim's Player: foods (max health/stamina/eitr, healing every 10 s), stamina and eitr, carry weight,
// skills, consuming items, bow draw input, crossbow reload actions, interacting, and a stand-in build step
// (PlacePiece/RemovePiece). A dead player stays in the scene (no respawn is modelled).
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_time, m_duration;
        public string m_progressText = "";
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextPlayerID = 1;

    public float m_baseHP = 25f, m_baseStamina = 50f, m_maxCarryWeight = 300f;
    public float m_staminaRegen = 6f, m_staminaRegenDelay = 1f, m_eitrRegen = 2f, m_eitrRegenDelay = 1f;
    // The game keeps these states privately; here a test sets them.
    public bool m_godMode, m_ghostMode, m_debugFly, m_intro, m_teleporting, m_inCutscene;
    public GameObject m_hovering;

    private readonly List<Food> m_foods = new List<Food>();
    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private Skills m_skills;
    private long m_playerID;
    private float m_stamina, m_maxStamina, m_eitr, m_maxEitr, m_staminaRegenTimer, m_eitrRegenTimer, m_foodRegenTimer;
    private bool m_attackInput, m_attackHold;

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
        if (!m_skills) m_skills = gameObject.AddComponent<Skills>();
        // IDs just count up from 1 for each player created in the process, whereas the game takes
        // each player's ID from its profile.
        m_playerID = s_nextPlayerID++;
        SetMaxHealth(m_baseHP);
        SetHealth(m_baseHP);
        m_stamina = m_maxStamina = m_baseStamina;
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    internal static void ResetStatics()
    {
        m_localPlayer = null;
        s_players.Clear();
    }

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(p => !p);
        return s_players;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public long GetPlayerID() => m_playerID;
    public Skills GetSkills() => m_skills;
    public List<Food> GetFoods() => m_foods;
    public override GameObject GetHoverObject() => m_hovering;

    public override bool IsPlayer() => true;
    public override bool InGodMode() => m_godMode;
    public override bool InGhostMode() => m_ghostMode;
    public override bool IsDebugFlying() => m_debugFly;
    public override bool InIntro() => m_intro;
    public override bool IsTeleporting() => m_teleporting;
    public override bool InCutscene() => m_inCutscene || m_intro;

    protected override void Update()
    {
        base.Update();
        if (!IsOwner() || IsDead()) return;
        float dt = Time.deltaTime;
        UpdateFood(dt, false);
        UpdateStats(dt);
        UpdateActionQueue(dt);
        UpdateAttackInput(dt);
    }

    // ---- foods ----
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food food in m_foods)
            if (food.m_item.m_shared.m_name == item.m_shared.m_name) return food.CanEatAgain();
        if (m_foods.Count < 3) return true;
        foreach (Food food in m_foods) if (food.CanEatAgain()) return true;
        return false;
    }

    // A food already eaten is refreshed once half used; a fourth food replaces the most depleted one that may be eaten again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        Food food = m_foods.Find(f => f.m_item.m_shared.m_name == shared.m_name);
        if (food != null && !food.CanEatAgain()) return false;
        if (food == null)
        {
            if (m_foods.Count >= 3)
            {
                Food worst = null;
                foreach (Food f in m_foods) if (f.CanEatAgain() && (worst == null || f.m_time < worst.m_time)) worst = f;
                if (worst == null) return false;
                m_foods.Remove(worst);
            }
            food = new Food { m_name = item.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : shared.m_name };
            m_foods.Add(food);
        }
        food.m_item = item;
        food.m_time = shared.m_foodBurnTime;
        food.m_health = shared.m_food;
        food.m_stamina = shared.m_foodStamina;
        food.m_eitr = shared.m_foodEitr;
        UpdateFood(0f, true);
        return true;
    }

    // Counts each food's time down, drops the expired, sets the max stats, and every 10 s heals by the foods' regen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        float health = m_baseHP, stamina = m_baseStamina, eitr = 0f, regen = 0f;
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            Food food = m_foods[i];
            food.m_time -= dt;
            if (food.m_time <= 0f) { m_foods.RemoveAt(i); continue; }
            health += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
            regen += food.m_item.m_shared.m_foodRegen;
        }
        SetMaxHealth(health);
        m_maxStamina = stamina;
        m_stamina = Mathf.Min(m_stamina, stamina);
        m_maxEitr = eitr;
        m_eitr = Mathf.Min(m_eitr, eitr);
        if (forceUpdate) return;
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        if (regen > 0f) Heal(regen);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearFood() => m_foods.Clear();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveOneFood()
    {
        if (m_foods.Count == 0) return false;
        m_foods.RemoveAt(Random.Range(0, m_foods.Count));
        return true;
    }

    public bool CanConsumeItem(ItemDrop.ItemData item)
    {
        if (item == null || IsDead() || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        if (item.m_shared.m_food > 0f && !CanEat(item, true)) return false;
        StatusEffect se = item.m_shared.m_consumeStatusEffect;
        return !se || !m_seman.HaveStatusEffect(se.NameHash()) && !m_seman.HaveStatusEffectCategory(se.m_category);
    }

    // Eating or drinking: the consume effect through SEMan, the food into the foods, one item out of the inventory.
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        inventory ??= m_inventory;
        if (!CanConsumeItem(item)) return false;
        if (item.m_shared.m_consumeStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        if (item.m_shared.m_food > 0f) EatFood(item);
        inventory.RemoveOneItem(item);
        return true;
    }

    // Stand-in save data: health, stamina, eitr and the foods ("prefab:time:health:stamina:eitr").
    public string Save()
    {
        var parts = new List<string> { F(GetHealth()), F(m_stamina), F(m_eitr) };
        foreach (Food f in m_foods) parts.Add(f.m_name + ":" + F(f.m_time) + ":" + F(f.m_health) + ":" + F(f.m_stamina) + ":" + F(f.m_eitr));
        return string.Join(";", parts);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(string data)
    {
        string[] parts = data.Split(';');
        m_foods.Clear();
        for (int i = 3; i < parts.Length; i++)
        {
            string[] f = parts[i].Split(':');
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(f[0]) : null;
            if (!prefab) continue;
            m_foods.Add(new Food { m_name = f[0], m_item = prefab.GetComponent<ItemDrop>().m_itemData, m_time = P(f[1]), m_health = P(f[2]), m_stamina = P(f[3]), m_eitr = P(f[4]) });
        }
        UpdateFood(0f, true);
        SetHealth(P(parts[0]));
        m_stamina = Mathf.Min(P(parts[1]), m_maxStamina);
        m_eitr = Mathf.Min(P(parts[2]), m_maxEitr);
    }

    private static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
    private static float P(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike the game, no tombstone is made and the inventory stays on the player; only status
    /// effects, foods, queued actions and the current attack are cleared.
    /// </summary>
    protected override void OnDeath()
    {
        m_dead = true;
        m_seman.RemoveAllStatusEffects();
        ClearFood();
        m_actionQueue.Clear();
        m_currentAttack = null;
    }

    // ---- stamina, eitr, carry weight, skills ----
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    public override void UseStamina(float v)
    {
        if (v <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool HaveEitr(float amount = 0f) => m_eitr >= amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseEitr(float v)
    {
        if (v <= 0f) return;
        m_eitr = Mathf.Max(0f, m_eitr - v);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    // Regeneration per second after a delay since the last use; stamina's rate is scaled by the status effects.
    private void UpdateStats(float dt)
    {
        float staminaMultiplier = 1f;
        m_seman.ModifyStaminaRegen(ref staminaMultiplier);
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * staminaMultiplier * dt);
        if (m_eitrRegenTimer > 0f) m_eitrRegenTimer -= dt;
        else m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * dt);
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    // ---- attacks: bow draw input, crossbow reload ----
    // Stand-in for the game's input: attack starts one attack; holding draws a bow, releasing it shoots.
    public void SetControls(bool attack, bool attackHold)
    {
        m_attackInput = attack;
        m_attackHold = attackHold;
    }

    private void UpdateAttackInput(float dt)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_bowDraw)
        {
            if (m_attackHold && !InAttack()) m_attackDrawTime += dt;
            else if (!m_attackHold && m_attackDrawTime > 0f)
            {
                StartAttack(null, false);
                m_attackDrawTime = 0f;
            }
        }
        else if (m_attackInput || m_attackHold) StartAttack(null, false);
        m_attackInput = false;
        if (weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_requiresReload && !IsWeaponLoaded() && !InAttack())
            QueueReloadAction();
    }

    // Queues the reload of the current crossbow: its reload time, halved at skill 100.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueReloadAction()
    {
        if (IsReloadActionQueued()) return;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null || !weapon.m_shared.m_attack.m_requiresReload) return;
        float time = weapon.m_shared.m_attack.m_reloadTime;
        m_actionQueue.Add(new MinorActionData
        {
            m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_progressText = "$hud_reloading " + weapon.m_shared.m_name,
            m_duration = Mathf.Lerp(time, time * 0.5f, GetSkillFactor(weapon.m_shared.m_skillType))
        });
    }

    public bool IsReloadActionQueued() => m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload);

    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        if (action.m_type == MinorActionData.ActionType.Reload && action.m_item != GetCurrentWeapon()) { m_actionQueue.RemoveAt(0); return; }
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Reload) SetWeaponLoaded(action.m_item);
    }

    // ---- interacting and building ----
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || IsDead() || InAttack()) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    // Stand-in for the build step: ground and biome limits, requirements paid from the inventory, the piece placed
    // with this player as creator. Returns the placed object, or null when refused.
    public GameObject PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (!piece || IsDead()) return null;
        Heightmap ground = Heightmap.FindHeightmap(pos);
        if (piece.m_cultivatedGroundOnly && (!ground || !ground.IsCultivated(pos))) return null;
        if (piece.m_onlyInBiome != Heightmap.Biome.None && (!ground || (ground.GetBiome(pos) & piece.m_onlyInBiome) == 0)) return null;
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) return null;
        ConsumeResources(piece.m_resources, 0);
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed) placed.SetCreator(GetPlayerID());
        return go;
    }

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    // IsKnown is always true (no known-recipe list here); CanAlmostBuild needs each item, CanBuild each amount.
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown) return true;
        foreach (Piece.Requirement req in piece.m_resources ?? new Piece.Requirement[0])
        {
            if (!req.m_resItem) continue;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanBuild ? have < req.m_amount : have <= 0) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements ?? new Piece.Requirement[0])
            if (req.m_resItem) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    // Dismantling: refused for pieces that cannot be removed; recoverable requirements come back as drops.
    public bool RemovePiece(Piece piece)
    {
        if (!piece || !piece.m_canBeRemoved) return false;
        WearNTear wnt = piece.GetComponent<WearNTear>();
        if (wnt) return wnt.Remove();
        piece.DropResources();
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }
}

// Stand-in for Valheim's Character: health, damage after resistances and armor, stagger buildup, death
// (CharacterDrop, then ZNetScene destroy) and the per-frame status effect update on the owner.
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 10f;
    public float m_staggerDamageFactor = 0.4f;
    public HitData.DamageModifiers m_damageModifiers;
    [System.NonSerialized] public float m_staggerDamage;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected SEMan m_seman;
    protected bool m_dead;
    private float m_hp, m_maxHp, m_staggerTimer;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_seman = new SEMan(this);
        m_hp = m_maxHp = m_health;
    }

    protected virtual void Update()
    {
        if (!IsOwner()) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        float max = GetMaxHealth() * m_staggerDamageFactor;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - max / 5f * dt);
        m_staggerTimer = Mathf.Max(0f, m_staggerTimer - dt);
    }

    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();
    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public SEMan GetSEMan() => m_seman;
    public CapsuleCollider GetCollider() => m_collider;
    public Vector3 GetCenterPoint() => m_collider ? transform.TransformPoint(m_collider.center) : transform.position + Vector3.up;

    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_maxHp;
    public void SetHealth(float hp) => m_hp = Mathf.Clamp(hp, 0f, m_maxHp);
    public void SetMaxHealth(float hp)
    {
        m_maxHp = hp;
        if (m_hp > hp) m_hp = hp;
    }

    public void Heal(float hp, bool showText = true)
    {
        // showText is ignored here; the game shows the healed amount as floating text when it is
        // set.
        if (hp > 0f && !IsDead()) m_hp = Mathf.Min(m_hp + hp, m_maxHp);
    }

    public virtual bool IsPlayer() => false;
    public virtual bool IsDead() => m_dead;
    public virtual bool InGodMode() => false;
    public virtual bool InGhostMode() => false;
    public virtual bool InIntro() => false;
    public virtual bool IsDebugFlying() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool InCutscene() => false;
    public virtual bool InAttack() => false;
    public bool IsStaggering() => m_staggerTimer > 0f;

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float v) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float v) { }
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;
    public virtual float GetBodyArmor() => 0f;

    // The owner takes the hit: resistances, armor, stagger, then the health loss.
    public void Damage(HitData hit)
    {
        // A hit on a character this client does not own is simply dropped here, while the game
        // sends every hit by RPC to the owner, which then applies it.
        if (!IsOwner() || IsDead() || InGodMode() || IsTeleporting() || InCutscene()) return;
        hit.ApplyResistance(GetDamageModifiers(), out var mod);
        hit.ApplyArmor(GetBodyArmor());
        AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir);
        ApplyDamage(hit, true, true, mod);
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        // showDamageText, triggerEffects and mod are ignored here; the game uses them for the
        // floating damage text and the hit effects.
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
        if (GetHealth() <= 0f) OnDeath();
    }

    // Buildup after the status effects' say; at the threshold (max health x factor) the character staggers.
    public bool AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (m_staggerDamageFactor <= 0f || damage <= 0f) return false;
        float use = damage;
        m_seman.ModifyStagger(damage, ref use);
        if (use <= 0f) return false;
        m_staggerDamage += use;
        float max = GetMaxHealth() * m_staggerDamageFactor;
        if (m_staggerDamage < max) return false;
        m_staggerDamage = max;
        m_staggerTimer = 1f;
        return true;
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        m_seman.RemoveAllStatusEffects();
        var drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

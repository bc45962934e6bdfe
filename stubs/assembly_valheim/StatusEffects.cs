// Stand-in for Valheim's StatusEffect, SE_Stats and SE_Rested: timed effects a character's SEMan keeps.
// m_time is the time the effect has run; GetDuration/SetDuration read and set it, the remaining time is m_ttl - m_time.
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_category = "", m_tooltip = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public float m_ttl;
    public float m_time;
    public EffectList m_startEffects = new EffectList(), m_stopEffects = new EffectList();
    protected Character m_character;
    private GameObject[] m_startEffectInstances;

    public int NameHash() => name.GetStableHashCode();

    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (character && m_startEffects != null)
            m_startEffectInstances = m_startEffects.Create(character.transform.position, character.transform.rotation);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime() => m_time = 0f;

    public float GetDuration() => m_time;
    public void SetDuration(float duration) => m_time = duration;
    public float GetRemaningTime() => m_ttl - m_time;

    public virtual void Stop()
    {
        if (m_startEffectInstances != null)
            foreach (var go in m_startEffectInstances) if (go) Destroy(go);
        m_startEffectInstances = null;
        if (m_character && m_stopEffects != null) m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
    }

    public virtual void OnDestroy() { }

    public virtual void ModifyStagger(float baseValue, ref float use) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyStaminaRegen(ref float staminaMultiplier) { }
}

/// <summary>
/// This class is empty here, so these effects never change carry weight or stamina regen. The
/// game's SE_Stats holds stat fields and overrides those modifiers.
/// </summary>
public class SE_Stats : StatusEffect
{
}

public class SE_Rested : SE_Stats
{
    /// <summary>
    /// Here this only advances m_time. The game's SE_Rested also works out the rested level from
    /// the comfort of nearby pieces.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
    }
}

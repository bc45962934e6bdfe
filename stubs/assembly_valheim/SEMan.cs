// Stand-in for Valheim's SEMan: a character's status effects (clones of ObjectDB's), updated each frame,
// stopped and removed once done, and asked for stagger, carry weight and stamina regen changes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Adds and removes here change the local list directly, with no owner check; the game's SEMan
/// sends them through the character's ZNetView as RPCs when the character isn't owned locally.
/// </summary>
public class SEMan
{
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();

    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (nameHash == 0 || !ObjectDB.instance) return null;
        StatusEffect se = ObjectDB.instance.GetStatusEffect(nameHash);
        return se ? AddStatusEffect(se, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (!statusEffect) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect clone = Object.Instantiate(statusEffect);
        clone.name = statusEffect.name;
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            StatusEffect se = m_statusEffects[i];
            if (se.NameHash() != nameHash) continue;
            se.Stop();
            m_statusEffects.Remove(se);
            return true;
        }
        return false;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (var se in m_statusEffects.ToArray()) se.Stop();
        m_statusEffects.Clear();
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_statusEffects) if (se && se.NameHash() == nameHash) return se;
        return null;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);

    public bool HaveStatusEffectCategory(string category)
    {
        if (string.IsNullOrEmpty(category)) return false;
        foreach (var se in m_statusEffects) if (se && se.m_category == category) return true;
        return false;
    }

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray()) if (se) se.UpdateStatusEffect(dt);
        foreach (var se in m_statusEffects.ToArray())
        {
            if (se && !se.IsDone()) continue;
            if (se) se.Stop();
            m_statusEffects.Remove(se);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStagger(float baseValue, ref float use)
    {
        foreach (var se in m_statusEffects) se.ModifyStagger(baseValue, ref use);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (var se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier);
    }
}

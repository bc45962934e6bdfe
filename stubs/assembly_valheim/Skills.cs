// Stand-in for Valheim's Skills: a player's skill levels, raised through an accumulator as in the game.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999
    }

    public class Skill
    {
        public SkillType m_type;
        public float m_level, m_accumulator;

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level) + 1f, 1.5f) * 0.5f + 0.5f;

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Min(Mathf.Floor(m_level) + 1f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out var skill)) m_skillData[type] = skill = new Skill { m_type = type };
        return skill;
    }

    public float GetSkillLevel(SkillType type) => type == SkillType.None ? 0f : GetSkill(type).m_level;
    public float GetSkillFactor(SkillType type) => Mathf.Clamp01(GetSkillLevel(type) / 100f);

    /// <summary>
    /// The factor goes into the accumulator as given. The game's Skills first scales it by the
    /// skill definition's increase step and the gain rate.
    /// </summary>
    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type != SkillType.None && factor > 0f) GetSkill(type).Raise(factor);
    }

}

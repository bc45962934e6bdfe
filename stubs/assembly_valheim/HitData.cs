// Stand-in for Valheim's HitData: damage by type, resistances (DamageModifiers) and armor.
// Armor lowers generic, physical and elemental damage with the game's curve; poison and spirit pass armor untouched.
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;

        public static float Factor(DamageModifier mod) => mod switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.Weak => 1.5f,
            DamageModifier.VeryWeak => 2f, DamageModifier.Immune or DamageModifier.Ignore => 0f, _ => 1f
        };

        // The significant modifier is the one of the type that carried the most damage.
        public void ApplyResistance(DamageModifiers mods, out DamageModifier significantModifier)
        {
            significantModifier = DamageModifier.Normal;
            float top = 0f;
            Apply(ref m_blunt, mods.m_blunt, ref significantModifier, ref top);
            Apply(ref m_slash, mods.m_slash, ref significantModifier, ref top);
            Apply(ref m_pierce, mods.m_pierce, ref significantModifier, ref top);
            Apply(ref m_chop, mods.m_chop, ref significantModifier, ref top);
            Apply(ref m_pickaxe, mods.m_pickaxe, ref significantModifier, ref top);
            Apply(ref m_fire, mods.m_fire, ref significantModifier, ref top);
            Apply(ref m_frost, mods.m_frost, ref significantModifier, ref top);
            Apply(ref m_lightning, mods.m_lightning, ref significantModifier, ref top);
            Apply(ref m_poison, mods.m_poison, ref significantModifier, ref top);
            Apply(ref m_spirit, mods.m_spirit, ref significantModifier, ref top);
        }

        private static void Apply(ref float damage, DamageModifier mod, ref DamageModifier significant, ref float top)
        {
            if (damage <= 0f) return;
            if (damage > top) { top = damage; significant = mod; }
            damage *= Factor(mod);
        }

        public void ApplyArmor(float ac)
        {
            float total = m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning;
            if (ac <= 0f || total <= 0f) return;
            float f = ArmorReduced(total, ac) / total;
            m_damage *= f; m_blunt *= f; m_slash *= f; m_pierce *= f; m_chop *= f; m_pickaxe *= f;
            m_fire *= f; m_frost *= f; m_lightning *= f;
        }

        public static float ArmorReduced(float damage, float ac) => ac < damage / 2f ? damage - ac : Mathf.Clamp01(damage / (ac * 4f)) * damage;
    }

    /// <summary>
    /// The game's HitData also carries fields this stub lacks, such as push force, backstab bonus,
    /// the attacker and the skill that made the hit.
    /// </summary>
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public bool m_blockable, m_dodgeable;
    public float m_staggerMultiplier = 1f;
    public HitType m_hitType;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier) => m_damage.ApplyResistance(modifiers, out significantModifier);
    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);
}

// Stand-in for Valheim's Attack: a weapon's attack settings and, on a copy, the running attack: costs paid at
// start, an animation whose progress follows the animator speed, the trigger at its middle and projectile bursts.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackStamina, m_attackEitr;
    public float m_animationLength = 1f; // stand-in: the attack clip's length in seconds at animator speed 1
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public bool m_requiresReload;
    public string m_reloadAnimation = "";
    public float m_reloadTime = 2f;

    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public float m_time, m_attackDrawPercentage;
    [NonSerialized] public int m_projectileBurstsFired;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private CharacterAnimEvent m_animEvent;
    [NonSerialized] private bool m_triggered, m_projectileAttackStarted;
    [NonSerialized] private float m_projectileFireTimer;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;

    public bool Start(Humanoid character, CharacterAnimEvent animEvent, ItemDrop.ItemData weapon)
    {
        if (m_attackStamina > 0f && !character.HaveStamina(m_attackStamina)) return false;
        if (m_attackEitr > 0f && !character.HaveEitr(m_attackEitr)) return false;
        character.UseStamina(m_attackStamina);
        character.UseEitr(m_attackEitr);
        m_character = character;
        m_weapon = weapon;
        m_animEvent = animEvent;
        m_attackDrawPercentage = m_bowDraw ? character.GetAttackDrawPercentage() : 0f;
        if (animEvent) animEvent.Speed(1f);
        return true;
    }

    public void Update(float dt)
    {
        Animator animator = m_animEvent ? m_animEvent.Animator : null;
        m_time += dt * (animator ? animator.speed : 1f);
        // The trigger fires once the scaled time passes half of m_animationLength, unlike the
        // game's own class, which is triggered by an animation event.
        if (!m_triggered && m_time >= m_animationLength * 0.5f)
        {
            m_triggered = true;
            if (m_requiresReload) m_character.ResetLoadedWeapon();
            if (m_attackType == AttackType.Projectile) m_projectileAttackStarted = true;
        }
        UpdateProjectile(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateProjectile(float dt)
    {
        if (!m_projectileAttackStarted || m_projectileBurstsFired >= m_projectileBursts) return;
        m_projectileFireTimer -= dt;
        if (m_projectileFireTimer > 0f) return;
        // A burst only counts up here and spawns nothing, unlike the game's class, which fires
        // projectiles.
        m_projectileFireTimer = m_burstInterval;
        m_projectileBurstsFired++;
    }

    public bool IsDone() => !m_character || m_character.IsDead() ||
        m_time >= m_animationLength && (!m_projectileAttackStarted || m_projectileBurstsFired >= m_projectileBursts);
}

// Stand-in for Valheim's CharacterAnimEvent: the animation event receiver beside a character's Animator. Each frame
// it resumes a hit pause or, outside attacks, sets speed 1; the attack clip's Speed event sets the speed.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;
    private ZNetView m_nview;
    private float m_pauseTimer, m_pauseSpeed = 1f;

    internal Animator Animator => m_animator;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
        m_nview = m_character ? m_character.GetComponent<ZNetView>() : null;
    }

    private void FixedUpdate() => CustomFixedUpdate(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_character || !m_animator || !m_nview || !m_nview.IsValid()) return;
        if (m_pauseTimer > 0f)
        {
            m_pauseTimer -= fixedDeltaTime;
            if (m_pauseTimer <= 0f) m_animator.speed = m_pauseSpeed;
            return;
        }
        if (!m_character.InAttack()) m_animator.speed = 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale)
    {
        if (m_animator) m_animator.speed = speedScale;
    }

    // Hit pause: the animator nearly stops for pauseTime, then resumes at its speed from before.
    public void Pause(float pauseTime)
    {
        if (!m_animator || m_pauseTimer > 0f) return;
        m_pauseSpeed = m_animator.speed;
        m_animator.speed = 0.0001f;
        m_pauseTimer = pauseTime;
    }
}

// Jobs 11-17 and 28's animation part: the latte, battle rhythm, steadfast, clear mind, harvest crown, elder berries
// and blackberry thorns acting on a player who drinks or eats the mod's items.
using System.Linq;
using MelbeVik;
using UnityEngine;
using Xunit;

public class EffectTests
{
    /// <summary>
    /// Every player stands at this point, 40 units up. The blackberry test moves its local player
    /// here so that it shares the bushes' spot.
    /// </summary>
    static readonly Vector3 At = new Vector3(0f, 40f, 0f);
    /// <summary>
    /// Absolute tolerance for the floating point comparisons below.
    /// </summary>
    const double T = 1e-3;
    const string Mead = "MelbeVik_KabochaMead", Berries = "MelbeVik_ElderBerries";

    /// <summary>
    /// Consumes the first inventory stack whose drop prefab has the given name. First throws when
    /// the player has no such stack, so each caller must give the item when it creates the player.
    /// </summary>
    static void Use(Player p, string item) => p.UseItem(null, p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == item), true);

    static StatusEffect Effect(Character c, int hash) => c.GetSEMan().GetStatusEffect(hash);

    // Lets an effect's time run out on the next frame.
    static void End(Character c, int hash)
    {
        // Setting the duration to the effect's own ttl makes it expire on the next update. The
        // assertion then proves the effect was removed and not just restarted.
        var e = Effect(c, hash);
        e.SetDuration(e.m_ttl);
        Loop.Step(0.1f);
        Assert.False(c.GetSEMan().HaveStatusEffect(hash));
    }

    /// <summary>
    /// A bare one-handed item named after its skill, so the cases differ only in skill and attack
    /// data.
    /// </summary>
    static ItemDrop.ItemData Weapon(Skills.SkillType skill, Attack attack) => new ItemDrop.ItemData
    {
        m_shared = new ItemDrop.ItemData.SharedData { m_name = skill.ToString(), m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_skillType = skill, m_attack = attack }
    };

    static HitData Blunt(float damage) => new HitData { m_damage = new HitData.DamageTypes { m_blunt = damage } };

    // Stamina regained in one second once the regen delay has passed.
    static float StaminaRegen(Player p)
    {
        // Draining far more than any stamina pool holds empties it, so regen is measured from zero
        // without reaching the cap.
        p.UseStamina(1000f);
        // The first 1.5 s covers the regen delay; only the second after it is measured.
        Loop.Run(1.5f);
        float before = p.GetStamina();
        Loop.Run(1f);
        return p.GetStamina() - before;
    }

    [Fact]
    public void LatteGlowsAndSlowsRestedByAQuarterUntilItEnds()
    {
        using var host = new Host();
        var p = Host.Player(At, ("MelbeVik_SpiceLatte", 1));
        // Rested is built from a bare template with a 600 s ttl, so the latte has an effect to
        // slow.
        var template = ScriptableObject.CreateInstance<SE_Rested>();
        template.name = "Rested";
        template.m_ttl = 600f;
        var rested = p.GetSEMan().AddStatusEffect(template);
        Use(p, "MelbeVik_SpiceLatte");
        var glow = p.transform.Find(SE_PumpkinLatte.GlowObjectName);
        Assert.NotNull(glow.GetComponent<Light>());

        // Ten seconds with the latte advance Rested's elapsed time by only 7.5 s, that is 10 ×
        // 0.75, the quarter reduction.
        Loop.Run(10f);
        Assert.Equal(7.5, rested.GetDuration(), T);

        End(p, SE_PumpkinLatte.EffectHash);
        // The glow object goes with the effect; Unity's bool conversion is false for a destroyed
        // object.
        Assert.False(glow);
        float before = rested.GetDuration();
        Loop.Run(10f);
        // With the latte gone, Rested ages at full speed again: ten seconds add exactly ten.
        Assert.Equal(before + 10f, rested.GetDuration(), T);
    }

    [Fact]
    public void BattleRhythmDrawsBowsFasterUpToFullAndReloadsCrossbowsInFourFifthsOfTheTime()
    {
        using var host = new Host();
        var p = Host.Player(At, (Mead, 1));
        Use(p, Mead);
        p.EquipItem(Weapon(Skills.SkillType.Bows, new Attack { m_bowDraw = true, m_drawDurationMin = 2f }));
        p.SetControls(false, true);
        Loop.Run(1f);
        // After one second of a two-second minimum draw the expected draw is 0.725. Half a second
        // later it is clamped at 1.
        Assert.Equal(0.725, p.GetAttackDrawPercentage(), T);
        Loop.Run(0.5f);
        Assert.Equal(1f, p.GetAttackDrawPercentage());

        p.SetControls(false, false);
        p.EquipItem(Weapon(Skills.SkillType.Crossbows, new Attack { m_requiresReload = true, m_reloadTime = 2f }));
        // A reload time of 2 s cut to four fifths is 1.6 s, so the crossbow is still unloaded at
        // 1.5 s and loaded by 1.8 s.
        Loop.Run(1.5f);
        Assert.False(p.IsWeaponLoaded());
        Loop.Run(0.3f);
        Assert.True(p.IsWeaponLoaded());
    }

    [Theory]
    [InlineData(Skills.SkillType.Swords, 1.2f)]
    [InlineData(Skills.SkillType.ElementalMagic, 1.15f)]
    public void BattleRhythmSpeedsAttackAnimationsAndRestoresThemWhenItEndsOrThePluginIsDisabled(Skills.SkillType skill, float speed)
    {
        using var host = new Host();
        // Two meads: one for the first run and one to reapply the effect after it ends.
        var p = Host.Player(At, (Mead, 2));
        var animator = p.GetComponentInChildren<Animator>();
        Use(p, Mead);
        // A ten-second animation keeps the attack running long after the effect is ended, so the
        // restored speed is seen mid-attack.
        p.EquipItem(Weapon(skill, new Attack { m_animationLength = 10f }));
        p.SetControls(true, false);
        Loop.Step(0.1f);
        // Swords expect 1.2 times normal animator speed and elemental magic 1.15 times.
        Assert.Equal(speed, animator.speed, T);

        End(p, SE_KabochaFocus.EffectHash);
        Assert.True(p.InAttack());
        Assert.Equal(1f, animator.speed);

        Use(p, Mead);
        Loop.Step(0.1f);
        Assert.Equal(speed, animator.speed, T);
        // Disabling the plugin must reset the speed at once, before any frame, and the following
        // frame must not raise it again while the mead is still active.
        host.Plugin.enabled = false;
        Assert.Equal(1f, animator.speed);
        Loop.Step(0.1f);
        Assert.Equal(1f, animator.speed);
    }

    [Fact]
    public void BattleRhythmFiresStaffBurstsFaster()
    {
        using var host = new Host();
        var p = Host.Player(At, (Mead, 1));
        Use(p, Mead);
        // A burst every 1.1 s, counted down 1.15x faster with the mead: the third burst ends the attack on frame 24, not 26 or later.
        p.EquipItem(Weapon(Skills.SkillType.ElementalMagic, new Attack
        { m_attackType = Attack.AttackType.Projectile, m_animationLength = 0.5f, m_projectileBursts = 3, m_burstInterval = 1.1f }));
        p.SetControls(true, false);
        Loop.Run(2.3f);
        Assert.True(p.InAttack());
        Loop.Step(0.1f);
        Assert.False(p.InAttack());
    }

    [Fact]
    public void SteadfastCutsThePlayersStaggerBuildupByAFifthButNotACreaturesOrOnceEnded()
    {
        using var host = new Host();
        var p = Host.Player(At, ("MelbeVik_CrookneckSteadfastMead", 1));
        Use(p, "MelbeVik_CrookneckSteadfastMead");
        // Ten blunt damage builds only 8 stagger, a fifth less, while health falls by the full 10,
        // from 25 to 15.
        p.Damage(Blunt(10f));
        Assert.Equal(8f, p.m_staggerDamage, T);
        Assert.Equal(15f, p.GetHealth(), T);

        var creature = Object.Instantiate(Host.Prefab("Greydwarf_Elite"), At, Quaternion.identity).GetComponent<Character>();
        // The same effect on a creature leaves its stagger at the full 10.
        creature.GetSEMan().AddStatusEffect(SE_CrookneckSteadfast.EffectHash);
        creature.Damage(Blunt(10f));
        Assert.Equal(10f, creature.m_staggerDamage, T);

        End(p, SE_CrookneckSteadfast.EffectHash);
        // Stagger is zeroed so that the next hit's buildup is read alone: 5 damage gives 5
        // stagger.
        p.m_staggerDamage = 0f;
        p.Damage(Blunt(5f));
        Assert.Equal(5f, p.m_staggerDamage, T);
    }

    [Fact]
    public void ClearMindChecksAndSpendsFifteenPercentLessEitrUntilItEnds()
    {
        using var host = new Host();
        // The Magecap is eaten so the player has an eitr pool to fill.
        var p = Host.Player(At, ("MelbeVik_HoneynutClearMindMead", 1), ("MushroomMagecap", 1));
        Use(p, "MelbeVik_HoneynutClearMindMead");
        Use(p, "MushroomMagecap");
        p.EquipItem(Weapon(Skills.SkillType.ElementalMagic, new Attack { m_attackEitr = 20f }));
        // 18 eitr is below the attack's 20 but covers 20 less fifteen percent, which is 17. The
        // attack starts and leaves 18 − 17 = 1.
        p.AddEitr(18f);
        Assert.True(p.StartAttack(null, false));
        Assert.Equal(1f, p.GetEitr(), T);

        Loop.Run(1.5f);
        End(p, SE_HoneynutClearMind.EffectHash);
        // Eitr is emptied and set back to the same 18 as before, so only the ended effect differs.
        // Now 18 < 20, the attack is refused and nothing is spent.
        p.AddEitr(-100f);
        p.AddEitr(18f);
        Assert.False(p.StartAttack(null, false));
        Assert.Equal(18f, p.GetEitr(), T);
    }

    [Fact]
    public void HarvestCrownIconCarryWeightAndStaminaRegenFollowTheFood()
    {
        using var host = new Host();
        var p = Host.Player(At, ("MelbeVik_HarvestCrown", 1));
        Use(p, "MelbeVik_HarvestCrown");
        Assert.NotNull(Effect(p, SE_HarvestCrown.EffectHash).m_icon);
        // Carry weight is 300 plus 25, and stamina regen is 6 raised by ten percent to 6.6.
        Assert.Equal(325f, p.GetMaxCarryWeight());
        Assert.Equal(6.6f, StaminaRegen(p), T);

        // With one second left on the food it expires within the next 1.5 s. The crown effect must
        // end with it, and both stats fall back.
        p.GetFoods().Single().m_time = 1f;
        Loop.Run(1.5f);
        Assert.Empty(p.GetFoods());
        Assert.False(p.GetSEMan().HaveStatusEffect(SE_HarvestCrown.EffectHash));
        Assert.Equal(300f, p.GetMaxCarryWeight());
        Assert.Equal(6f, StaminaRegen(p), T);
    }

    [Theory]
    [InlineData(HitData.DamageModifier.Normal, 66f)]
    [InlineData(HitData.DamageModifier.Resistant, 33f)]
    public void RawElderBerriesPoisonOverThirtyTicksAfterResistanceAndDoNotHealUntilItEnds(HitData.DamageModifier resistance, float poison)
    {
        using var host = new Host();
        var p = Host.Player(At, (Berries, 1));
        // A base HP of 100 plus the berries' 8 food health gives the 108 maximum.
        p.m_baseHP = 100f;
        p.m_damageModifiers.m_poison = resistance;
        // Eaten at 5 s: food heals at 10, 20, 30 and 40 s; the poison ticks from 6 to 35 s.
        Loop.Run(5f);
        Use(p, Berries);
        p.SetHealth(p.GetMaxHealth());
        Assert.Equal(108f, p.GetHealth());
        Assert.True(p.GetSEMan().HaveStatusEffect(SE_ElderBerryPoison.EffectHash));

        Loop.Run(25.5f);
        // At 30.5 s the ticks from 6 to 30 s have landed, 25 of 30, so health is 108 less 25/30 of
        // the total poison (66 normal, 33 resistant). The food heals at 10, 20 and 30 s are
        // withheld.
        Assert.Equal(108f - poison * 25f / 30f, p.GetHealth(), T);
        Loop.Run(10f);
        Assert.False(p.GetSEMan().HaveStatusEffect(SE_ElderBerryPoison.EffectHash));
        // By 40.5 s all 30 ticks are done. The heal at 40 s comes after the poison has ended and
        // adds back 1.
        Assert.Equal(108f - poison + 1f, p.GetHealth(), T);
    }

    [Theory]
    [InlineData("MelbeVik_HoneyedElderPreserve", 2f)]
    [InlineData("MelbeVik_SwampBerryConserve", 3f)]
    public void ElderJamsHealAndDoNotPoison(string jam, float regen)
    {
        using var host = new Host();
        var p = Host.Player(At, (jam, 1));
        Use(p, jam);
        // After 10.5 s exactly one food heal has passed, so health is the starting 25 plus the
        // jam's regen, and no status effect was ever added.
        Loop.Run(10.5f);
        Assert.Empty(p.GetSEMan().GetStatusEffects());
        Assert.Equal(25f + regen, p.GetHealth(), T);
    }

    [Fact]
    public void RawElderBerriesDoNotPoisonAnotherPlayer()
    {
        using var host = new Host();
        var local = Host.Player(At);
        var other = Host.Player(At + Vector3.right * 5f, (Berries, 1));
        // Only the local player is poisoned by eating. Here the other player eats the berries,
        // gets no effect, and the heal at 10 s lifts 25 to 26.
        local.SetLocalPlayer();
        Use(other, Berries);
        Assert.Empty(other.GetSEMan().GetStatusEffects());
        Loop.Run(10.5f);
        Assert.Equal(26f, other.GetHealth(), T);
    }

    [Fact]
    public void BlackberryBushesPrickTheLocalPlayerOncePerIntervalAndNoOneElse()
    {
        using var host = new Host();
        // The local player starts ten units away, so nothing pricks before the bushes exist.
        var p = Host.Player(At + Vector3.right * 10f);
        var other = Host.Player(At);
        p.SetLocalPlayer();
        p.m_baseHP = 100f;
        // After one frame the raised base HP applies, so health can be set to 100.
        Loop.Step();
        p.SetHealth(100f);
        // Two bushes stand on the same spot, yet only one prick lands per interval.
        for (int i = 0; i < 2; i++) Object.Instantiate(Host.Prefab(Plugin.BlackberryBushId), At, Quaternion.identity);
        var creature = Object.Instantiate(Host.Prefab("Greydwarf_Elite"), At, Quaternion.identity).GetComponent<Character>();
        p.transform.position = At;

        Loop.Step(0.1f);
        // One prick of 26 takes 100 to 74. None follows in the next 3.5 s, and a second lands in
        // the second after that, leaving 48.
        Assert.Equal(74f, p.GetHealth(), T);
        Loop.Run(3.5f);
        Assert.Equal(74f, p.GetHealth(), T);
        Loop.Run(1f);
        Assert.Equal(48f, p.GetHealth(), T);
        // The creature and the other player standing in the same bushes lose nothing.
        Assert.Equal(100f, creature.GetHealth());
        Assert.Equal(25f, other.GetHealth());
    }
}

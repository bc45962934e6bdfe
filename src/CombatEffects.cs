/*
 * Runs the plugin's gameplay hooks. Harmony patches tag locations placed during world generation,
 * so ResolveLandmarkProduce runs on whichever peer owns them, either at once or later through a
 * pending component. A reflection bridge gives Plant Easily 2.3.1 replant entries for two
 * harvested crop prefabs. While the focus effect lasts, the local player's attack animations and
 * magic projectile timing speed up: animator speed is scaled after each CharacterAnimEvent update
 * and put back before the next one. Blackberry bushes deal throttled thorn damage to the local
 * player, and the elder berry poison spreads a resistance-adjusted damage budget over one-second
 * ticks.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Extensions;

namespace MelbeVik
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Publishes, through the shared static landmarkGeneration, the prefab name of the location
        /// ZoneSystem is spawning right now. The LocationProxy.SetLocation postfix below uses it to
        /// tell generation-time placements from other calls.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "SpawnLocation")]
        private static class BeginLandmarkProduce
        {
            /// <summary>
            /// Saves the outer value in __state and clears the field before deciding, so a nested
            /// or skipped spawn never sees a stale name. Cheated spawns, a null location and modes
            /// other than Full or Ghost leave it null.
            /// </summary>
            private static void Prefix(ZoneSystem.ZoneLocation location, ZoneSystem.SpawnMode mode, bool cheated, out string __state)
            {
                __state = landmarkGeneration;
                landmarkGeneration = null;
                if (cheated || location == null || mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost)
                    return;

                // Set only when the location's biome mask shares a bit with the mask LandmarkBiome
                // returns for this prefab; a zero intersection means no landmark here.
                if ((location.m_biome & LandmarkBiome(location.m_prefabName)) != 0)
                    landmarkGeneration = location.m_prefabName;
            }

            /// <summary>
            /// A Harmony finalizer runs even if SpawnLocation throws, so the saved outer value is
            /// put back in every case.
            /// </summary>
            private static void Finalizer(string __state)
            {
                landmarkGeneration = __state;
            }
        }

        /// <summary>
        /// A position in a parent's local space paired with the prefab to place there, defaulting
        /// to stone_wall_2x1.
        /// </summary>
        private struct NativeStoneAnchor
        {
            internal readonly Vector3 Local;
            internal readonly string Prefab;

            internal NativeStoneAnchor(float x, float y, float z, string prefab = "stone_wall_2x1")
            {
                Local = new Vector3(x, y, z);
                Prefab = prefab;
            }
        }

        /// <summary>
        /// Marks, once, a location proxy that is set during a tracked spawn; it runs last among
        /// postfixes on SetLocation.
        /// </summary>
        [HarmonyPatch(typeof(LocationProxy), "SetLocation")]
        private static class MarkLandmarkProduce
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(LocationProxy __instance, string location, ZNetView ___m_nview, GameObject ___m_instance)
            {
                Plugin plugin = Instance;
                // Acts only on the server, only for the owner of a valid view, and only when
                // landmarkGeneration equals this location name.
                if (landmarkGeneration == null || landmarkGeneration != location || !plugin || !plugin.Ready || !ZNet.instance || !ZNet.instance.IsServer() || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
                ZDO zdo = ___m_nview.GetZDO();
                // The ZDO marker makes this idempotent: a second SetLocation on the same proxy
                // returns here and does not resolve again.
                if (zdo.GetInt(LandmarkProduceMarker) != 0) return;
                zdo.Set(LandmarkProduceMarker, 1);
                // The marker is written even when no instance exists yet; LoadLandmarkProduce then
                // resolves it when the location is spawned.
                if (___m_instance) plugin.ResolveLandmarkProduce(__instance, ___m_nview);
            }
        }

        /// <summary>
        /// Picks up marked proxies when their location is instantiated, on any peer.
        /// </summary>
        [HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.SpawnLocation))]
        private static class LoadLandmarkProduce
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(LocationProxy __instance, bool __result, ZNetView ___m_nview)
            {
                // Needs a successful spawn and a marker of exactly 1; any other marker value is
                // ignored.
                if (!__result || !Instance || !___m_nview || !___m_nview.IsValid() || ___m_nview.GetZDO().GetInt(LandmarkProduceMarker) != 1) return;
                // Owners resolve immediately; other peers attach a single LandmarkProducePending
                // component and leave resolution to it.
                if (___m_nview.IsOwner()) Instance.ResolveLandmarkProduce(__instance, ___m_nview);
                else if (!__instance.GetComponent<LandmarkProducePending>()) __instance.gameObject.AddComponent<LandmarkProducePending>();
            }
        }
    }

    internal static class Compatibility
    {
        /// <summary>
        /// True only when Plant Everything is loaded and both Crops entries, EnableCropOverrides
        /// and OverrideModdedCrops, exist and are enabled; a missing entry counts as false.
        /// </summary>
        internal static bool PlantEverythingOverrides()
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("advize.PlantEverything", out PluginInfo info)) return false;
            ConfigFile c = info.Instance.Config;
            return c.TryGetEntry(new ConfigDefinition("Crops", "EnableCropOverrides"), out ConfigEntry<bool> enabled) && enabled.Value && c.TryGetEntry(new ConfigDefinition("Crops", "OverrideModdedCrops"), out ConfigEntry<bool> modded) && modded.Value;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class ReplantAliases
        {
            /// <summary>
            /// Runs after Plant Easily's own ZNetScene.Awake postfix, at a priority below
            /// Priority.Last, so its registry is already filled.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(-100), HarmonyAfter("advize.PlantEasily")]
            private static void Postfix()
            {
                if (!Plugin.Instance || !Plugin.Instance.Ready || !BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("advize.PlantEasily", out PluginInfo pe)) return;
                // Only the exact version 2.3.1 is bridged, because the private members read below
                // are reached by name.
                if (pe.Metadata.Version.ToString() != "2.3.1") { Plugin.Instance.Note("Plant Easily " + pe.Metadata.Version + ": replant alias bridge not validated for this version; skipped."); return; }
                try
                {
                    Assembly a = pe.Instance.GetType().Assembly;
                    // ModContext is looked up both with and without the namespace; if either
                    // dictionary is absent, the exception below aborts the bridge.
                    Type db = a.GetType("Advize_PlantEasily.ReplantDB"), context = a.GetType("Advize_PlantEasily.ModContext") ?? a.GetType("ModContext");
                    System.Collections.IDictionary registry = AccessTools.Field(db, "Registry")?.GetValue(null) as System.Collections.IDictionary;
                    System.Collections.IDictionary refs = AccessTools.Field(context, "PrefabRefs")?.GetValue(null) as System.Collections.IDictionary;
                    if (registry == null || refs == null) throw new Exception("Expected 2.3.1 registry unavailable");
                    // Each of the two harvested prefabs is mapped to its planting prefab, asking
                    // CropPolicy first and WinterSquashPolicy when that returns null.
                    foreach (string mature in new[] { CropPolicy.FruitPickable, "MelbeVik_WinterSquashHarvest" })
                    {
                        string plant = CropPolicy.PlantForHarvest(mature) ?? WinterSquashPolicy.PlantForHarvest(mature);
                        // When the planting prefab has no registry entry, its first grown prefab
                        // must carry a Pickable. A ReplantDB is then constructed from the source
                        // prefab, and the prefab reference is stored.
                        if (!registry.Contains(plant)) { GameObject source = ZNetScene.instance.GetPrefab(plant); if (!source || !source.GetComponent<Plant>().m_grownPrefabs[0].GetComponent<Pickable>()) throw new Exception("Legacy fruit crop metadata unavailable: " + plant); Activator.CreateInstance(db, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { source }, null); refs[plant] = source; }
                        // An existing mature key is left untouched; otherwise the mature name gets
                        // the plant's registry value and its own prefab reference.
                        if (registry.Contains(mature)) Plugin.Instance.Note("Plant Easily mature mapping already present: " + mature); else { registry[mature] = registry[plant]; refs[mature] = ZNetScene.instance.GetPrefab(mature); Plugin.Instance.Note("Plant Easily 2.3.1 scoped mature alias added: " + mature + " -> " + plant); }
                    }
                }
                catch (Exception ex) { Plugin.Instance.Note("Plant Easily replant bridge failed; normal planting remains native: " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Marker status effect whose presence and type are what Active checks; BowRate and ReloadRate
    /// are multipliers exposed as constants.
    /// </summary>
    public sealed class SE_KabochaFocus : StatusEffect
    {
        public const string EffectId = "MelbeVik_KabochaFocus";
        public static readonly int EffectHash = StringExtensionMethods.GetStableHashCode(EffectId);
        public const float BowRate = 1.45f, ReloadRate = 1.25f;
        public static bool Active(Character character)
        {
            // Only players count, and only while the plugin component is active and the character
            // is alive.
            if (!(character is Player) || !Plugin.Instance || !Plugin.Instance.isActiveAndEnabled || character.IsDead()) return false;
            StatusEffect e = character.GetSEMan()?.GetStatusEffect(EffectHash);
            // An effect with the same hash but a different type does not count, nor does one that
            // reports IsDone.
            return e is SE_KabochaFocus && !e.IsDone();
        }
    }

    /// <summary>
    /// While focus is active, multiplies the local player's animation speed by a per-weapon rate
    /// and undoes it around each game update, so the factor never compounds.
    /// </summary>
    internal static class BattleRhythm
    {
        internal const float MeleeRate = 1.20f, MagicRate = 1.15f;
        /// <summary>
        /// Melee skills return 1.20 and elemental or blood magic 1.15; any other skill, or a null
        /// item or shared data, gives 1.
        /// </summary>
        internal static float WeaponRate(ItemDrop.ItemData item)
        {
            switch (item?.m_shared?.m_skillType)
            {
                case Skills.SkillType.Swords: case Skills.SkillType.Axes: case Skills.SkillType.Clubs: case Skills.SkillType.Knives: case Skills.SkillType.Polearms: case Skills.SkillType.Unarmed: case Skills.SkillType.Spears: return MeleeRate;
                case Skills.SkillType.ElementalMagic: case Skills.SkillType.BloodMagic: return MagicRate;
                default: return 1f;
            }
        }

        private static readonly FieldInfo CharacterField = AccessTools.Field(typeof(CharacterAnimEvent), "m_character");
        private static readonly FieldInfo AnimatorField = AccessTools.Field(typeof(CharacterAnimEvent), "m_animator");
        private static readonly FieldInfo ViewField = AccessTools.Field(typeof(CharacterAnimEvent), "m_nview");
        private static readonly FieldInfo PauseTimer = AccessTools.Field(typeof(CharacterAnimEvent), "m_pauseTimer");
        private static readonly FieldInfo PauseSpeed = AccessTools.Field(typeof(CharacterAnimEvent), "m_pauseSpeed");
        private static readonly FieldInfo CurrentAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
        /// <summary>
        /// Keyed weakly on each CharacterAnimEvent, so a destroyed component's state goes away with
        /// it.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CharacterAnimEvent, State> States = new System.Runtime.CompilerServices.ConditionalWeakTable<CharacterAnimEvent, State>();
        /// <summary>
        /// raw is the speed before scaling, written is the scaled value that was stored, and
        /// applied says whether written is still outstanding.
        /// </summary>
        private sealed class State { internal float raw, written; internal bool applied; }

        private static float Rate(CharacterAnimEvent evt)
        {
            Player p = CharacterField.GetValue(evt) as Player;
            ZNetView view = ViewField.GetValue(evt) as ZNetView;
            // Any failed condition yields 1, which callers treat as nothing to do; only the owning
            // peer scales its own player.
            if (!p || !view || !view.IsValid() || !view.IsOwner() || !Plugin.Instance || !Plugin.Instance.isActiveAndEnabled || p.IsDead() || !SE_KabochaFocus.Active(p) || !p.InAttack()) return 1f;
            // The rate comes from the weapon of the attack in progress; a finished or missing
            // attack gives 1.
            if (CurrentAttack.GetValue(p) is Attack a && !a.IsDone()) return WeaponRate(a.GetWeapon());
            return 1f;
        }

        /// <summary>
        /// Returns every CharacterAnimEvent in the scene to its unscaled speed.
        /// </summary>
        internal static void RestoreAll()
        {
            foreach (CharacterAnimEvent evt in Object.FindObjectsByType<CharacterAnimEvent>(FindObjectsSortMode.None)) Withdraw(evt);
        }

        /// <summary>
        /// Speeds count as equal within 0.00001.
        /// </summary>
        private static bool Same(float a, float b) { return Mathf.Abs(a - b) < 0.00001f; }

        private static void Withdraw(CharacterAnimEvent evt)
        {
            State state = States.GetOrCreateValue(evt);
            if (!state.applied) return;
            Animator animator = AnimatorField.GetValue(evt) as Animator;
            // Restores the same target Apply wrote: the pause speed while a pause timer runs, the
            // animator speed otherwise.
            if ((float)PauseTimer.GetValue(evt) > 0f)
            {
                // Writes raw back only if the value still equals what was written, so a speed the
                // game set since then is kept.
                if (Same((float)PauseSpeed.GetValue(evt), state.written)) PauseSpeed.SetValue(evt, state.raw);
            }
            else if (animator && Same(animator.speed, state.written)) animator.speed = state.raw;
            // Cleared in every case, so one record is never restored twice.
            state.applied = false;
        }

        private static void Apply(CharacterAnimEvent evt)
        {
            float rate = Rate(evt);
            // Example: speed 1.0 with a sword gives written 1.2; the prefix restores 1.0 before
            // the next update and this reapplies 1.2, instead of reaching 1.44.
            if (rate == 1f) return;
            Animator animator = AnimatorField.GetValue(evt) as Animator;
            if (!animator) return;
            bool paused = (float)PauseTimer.GetValue(evt) > 0f;
            float raw = paused ? (float)PauseSpeed.GetValue(evt) : animator.speed;
            // Zero, negative, non-finite or tiny speeds are left unscaled, and no state is
            // recorded for them.
            if (raw <= 0f || float.IsInfinity(raw) || float.IsNaN(raw) || raw < 0.001f) return;
            State state = States.GetOrCreateValue(evt);
            state.raw = raw; state.written = raw * rate; state.applied = true;
            if (paused) PauseSpeed.SetValue(evt, state.written); else animator.speed = state.written;
        }

        /// <summary>
        /// Withdraw runs before the game's fixed update and Apply after it, so the game reads and
        /// writes its own unscaled values.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class Frame
        {
            [HarmonyPrefix] private static void Prefix(CharacterAnimEvent __instance) { Withdraw(__instance); }
            [HarmonyPostfix] private static void Postfix(CharacterAnimEvent __instance) { Apply(__instance); }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        private static class ClipSpeed
        {
            /// <summary>
            /// Scales the requested speed before the game stores it, and raw keeps the request so
            /// the next Withdraw can put it back. Example: a 0.5 request during a magic attack
            /// becomes 0.575.
            /// </summary>
            [HarmonyPrefix] private static void Prefix(CharacterAnimEvent __instance, ref float speedScale)
            {
                Withdraw(__instance);
                float rate = Rate(__instance);
                if (rate == 1f) return;
                State state = States.GetOrCreateValue(__instance);
                state.raw = speedScale; state.written = speedScale * rate; state.applied = true;
                speedScale = state.written;
            }
        }

        /// <summary>
        /// Speeds projectile timing for magic attacks by passing a larger dt; for example, 0.02
        /// seconds becomes 0.023.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "UpdateProjectile")]
        private static class MagicBursts
        {
            private static readonly FieldInfo Owner = AccessTools.Field(typeof(Attack), "m_character");
            [HarmonyPrefix] private static void Prefix(Attack __instance, ref float dt)
            {
                // Only affects an attack that is still running and is the one held in the player's
                // m_currentAttack.
                if (!(Owner.GetValue(__instance) is Player p) || !p || !Plugin.Instance || !Plugin.Instance.isActiveAndEnabled || p.IsDead() || !SE_KabochaFocus.Active(p) || __instance.IsDone() || CurrentAttack.GetValue(p) != __instance) return;
                ZNetView view = p.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || !view.IsOwner()) return;
                // Exact equality works because WeaponRate returns the MagicRate constant itself.
                if (WeaponRate(__instance.GetWeapon()) == MagicRate) dt *= MagicRate;
            }
        }
    }

    /// <summary>
    /// Damages the local player standing in a bush trigger, at most once per configured interval.
    /// </summary>
    internal sealed class BlackberryThorns : MonoBehaviour
    {
        /// <summary>
        /// Static, so the cooldown is shared by all bushes: touching a second bush neither resets
        /// nor bypasses it.
        /// </summary>
        private static float lastDamage = -100f;
        private static Player lastPlayer;

        /// <summary>
        /// A hit is allowed for a different player, when time has gone back below the last hit, or
        /// once interval seconds have passed; a null player is never ready.
        /// </summary>
        internal static bool ReadyToHit(Player p, float now, float interval) { return p && (p != lastPlayer || now < lastDamage || now - lastDamage >= interval); }

        private void OnTriggerStay(Collider other)
        {
            if (!Plugin.Instance || !Plugin.Instance.Ready) return;
            Player p = other.GetComponentInParent<Player>();
            // Only the local player's main collider counts, so other colliders on the player cause
            // no extra checks.
            if (!p || p != Player.m_localPlayer || other != p.GetCollider()) return;
            ZNetView pv = p.GetComponent<ZNetView>();
            Pickable pickable = GetComponentInParent<Pickable>();
            // The bush's network view is found through the Pickable in its parents; without one,
            // nothing happens.
            ZNetView bv = pickable ? pickable.GetComponent<ZNetView>() : null;
            if (!pv || !pv.IsValid() || !pv.IsOwner() || !bv || !bv.IsValid() || p.IsDead() || p.InIntro() || p.IsTeleporting() || p.InCutscene()) return;
            float now = Time.time;
            // A damage setting of zero or less disables the thorns without touching the cooldown.
            if (!ReadyToHit(p, now, Plugin.Instance.BlackberryInterval) || Plugin.Instance.BlackberryDamage <= 0f) return;
            // Recorded before the hit, so later trigger frames inside the interval are rejected.
            lastPlayer = p;
            lastDamage = now;
            // The hit point is the spot on the player's collider nearest a point 0.75 above the
            // bush, and the direction points away from the bush. It cannot be blocked but can be
            // dodged.
            HitData hit = new HitData { m_point = other.ClosestPoint(transform.position + Vector3.up * 0.75f), m_dir = (p.transform.position - transform.position).normalized, m_blockable = false, m_dodgeable = true };
            hit.m_damage.m_pierce = Plugin.Instance.BlackberryDamage;
            hit.m_damage.m_frost = Plugin.BlackberryThornFrost;
            p.Damage(hit);
        }
    }

    /// <summary>
    /// Retries every second, starting after one, until the owning peer resolves the marked tower,
    /// then removes itself.
    /// </summary>
    internal sealed class BlackberryTowerPending : MonoBehaviour
    {
        private void Start() { InvokeRepeating(nameof(TryResolve), 1f, 1f); }
        private void TryResolve()
        {
            ZNetView view = GetComponent<ZNetView>();
            // An invalid view or a marker other than 1 means nothing is pending, so the component
            // removes itself without resolving.
            if (!view || !view.IsValid() || view.GetZDO().GetInt(Plugin.BlackberryTowerMarker) != 1) { Destroy(this); return; }
            // Non-owners and an unready plugin keep polling.
            if (!view.IsOwner() || !Plugin.Instance || !Plugin.Instance.Ready) return;
            Plugin.Instance.ResolveBlackberryTower(GetComponent<LocationProxy>(), view);
            Destroy(this);
        }
    }

    /// <summary>
    /// Poison over time: 66 poison, reduced by the player's resistance and armor, split over 30
    /// one-second ticks on the owning client.
    /// </summary>
    public sealed class SE_ElderBerryPoison : SE_Stats
    {
        public const string EffectId = "MelbeVik_RawBerryPoison";
        public static readonly int EffectHash = StringExtensionMethods.GetStableHashCode(EffectId);
        public const float BaseDamage = 66f, Duration = 30f;
        public const int TotalTicks = 30;
        private float spent;
        private bool cancelled;
        private HitData.DamageModifier modifier;
        public float DamageBudget { get; private set; }
        public int AppliedTicks { get; private set; }

        /// <summary>
        /// True only for the local player whose network view this peer owns.
        /// </summary>
        private static bool OwnPlayer(Character character)
        {
            if (!(character is Player p) || !p || p != Player.m_localPlayer) return false;
            ZNetView view = p.GetComponent<ZNetView>();
            return view && view.IsValid() && view.IsOwner();
        }

        public override bool CanAdd(Character character) { return OwnPlayer(character) && !character.IsDead(); }
        public override void Setup(Character character)
        {
            base.Setup(character);
            // Every counter restarts; a character that is not this client's own player cancels the
            // effect immediately.
            AppliedTicks = 0; spent = 0f; m_time = 0f; cancelled = !OwnPlayer(character);
            if (cancelled) return;
            HitData hit = new HitData();
            hit.m_damage.m_poison = BaseDamage;
            // Resistance and armor are applied once up front, and the resulting modifier is kept
            // for each tick's ApplyDamage.
            hit.ApplyResistance(character.GetDamageModifiers(), out modifier);
            hit.ApplyArmor(character.GetBodyArmor());
            DamageBudget = hit.m_damage.m_poison;
            // A NaN, infinite or negative result becomes a zero budget, so every tick deals
            // nothing.
            if (float.IsNaN(DamageBudget) || float.IsInfinity(DamageBudget) || DamageBudget < 0f) DamageBudget = 0f;
        }
        /// <summary>
        /// Overrides the base reset with nothing, so this call never rewinds m_time or the tick
        /// count.
        /// </summary>
        public override void ResetTime() { }

        public override void UpdateStatusEffect(float dt)
        {
            // Bad dt values skip the frame without cancelling.
            if (cancelled || float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0f) return;
            // Losing ownership, dying, or the plugin becoming unready ends the effect for good.
            if (!OwnPlayer(m_character) || m_character.IsDead() || !Plugin.Instance || !Plugin.Instance.Ready) { cancelled = true; return; }
            base.UpdateStatusEffect(dt);
            // Tick n fires once m_time reaches n, and a long frame fires several ticks in one
            // call; for example, m_time 3.4 after one tick fires ticks 2 and 3.
            while (AppliedTicks < TotalTicks && m_time >= AppliedTicks + 1)
            {
                // Each tick deals budget/30, and the last deals whatever remains, so the total
                // matches the budget despite float rounding. Example: a budget of 66 gives 2.2 per
                // tick.
                float amount = AppliedTicks == TotalTicks - 1 ? DamageBudget - spent : DamageBudget / Duration;
                AppliedTicks++;
                spent += amount;
                // Skipped ticks still count and their share is spent, so no damage carries over to
                // later ticks.
                if (amount <= 0f || m_character.IsDead() || m_character.InGodMode() || m_character.InGhostMode() || m_character.InIntro() || m_character.IsDebugFlying() || m_character.IsTeleporting() || m_character.InCutscene() || CinematicsManager.IsPlaying()) continue;
                HitData hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Poisoned };
                hit.m_damage.m_poison = amount;
                // The amount has already passed resistance and armor and goes straight to
                // ApplyDamage with the stored modifier.
                m_character.ApplyDamage(hit, true, false, modifier);
            }
        }

        /// <summary>
        /// Ends once cancelled, after all 30 ticks, or when the character is destroyed or dead.
        /// </summary>
        public override bool IsDone() { return cancelled || AppliedTicks >= TotalTicks || !m_character || m_character.IsDead(); }
    }
}

/*
 * Adjusts food healing and drives several location and mead effects. A Harmony transpiler replaces
 * the native read of a food's regen value in Player.UpdateFood with EffectiveRegen, which returns
 * zero while the local player has the elderberry poison effect tied to that food. The pending
 * components poll a location's ZDO marker once a second. Only on the owner, and once the plugin is
 * ready, they hand the location to a Plugin resolve method and then remove themselves. The status
 * effect classes expose stable hashes for SEMan lookups, LatteMotes animates small glowing motes,
 * and SE_PumpkinLatte keeps a point light on its character while active.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
namespace MelbeVik
{
[HarmonyPatch(typeof(Player), "UpdateFood")]
internal static class ElderBerryFoodHealing
{
    /// <summary>
    /// Finds every instruction that loads SharedData.m_foodRegen and edits only when exactly one
    /// exists; a method body with zero or several such loads is returned untouched with a warning.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        FieldInfo regen = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_foodRegen");
        int[] matches = code.Select((op, i) => new { op, i }).Where(x => x.op.LoadsField(regen))
            .Select(x => x.i).ToArray();
        if (matches.Length != 1)
        {
            Debug.LogWarning("Gourds Galore: could not locate native food healing; raw berry heal suppression unavailable.");
            return code;
        }
        int index = matches[0];
        // The field load pops the SharedData reference and pushes a float. Inserting ldarg.0 (the
        // Player, as UpdateFood is an instance method) and turning the load into a call to
        // EffectiveRegen(SharedData, Player) consumes that reference plus the player and still
        // leaves one float, so the stack shape is unchanged.
        var substitute = new CodeInstruction(OpCodes.Ldarg_0);
        // Labels and exception-block markers move to the inserted instruction, so any jump that
        // targeted the old field load now lands on ldarg.0 and both arguments are pushed before
        // the call.
        substitute.labels.AddRange(code[index].labels);
        substitute.blocks.AddRange(code[index].blocks);
        code[index].labels.Clear();
        code[index].blocks.Clear();
        code[index].opcode = OpCodes.Call;
        code[index].operand = AccessTools.Method(typeof(ElderBerryFoodHealing),
            nameof(EffectiveRegen));
        code.Insert(index, substitute);
        return code;
    }
    /// <summary>
    /// Only the local player is affected: remote players, foods whose consume effect is another
    /// type, and the case where the poison effect has ended all get the native m_foodRegen value.
    /// </summary>
    private static float EffectiveRegen(ItemDrop.ItemData.SharedData food, Player player)
    {
        if (player == Player.m_localPlayer
            && food.m_consumeStatusEffect is SE_ElderBerryPoison
            && player.GetSEMan().HaveStatusEffect(SE_ElderBerryPoison.EffectHash))
            return 0f;
        return food.m_foodRegen;
    }
}
/// <summary>
/// Waits for a location instance marked in its ZDO and lets the owning peer resolve it once per
/// component.
/// </summary>
internal sealed class SwampTowerVinePending : MonoBehaviour
{
    private void Start()
    {
        // First check one second after Start, then every second until the component destroys
        // itself.
        InvokeRepeating(nameof(TryResolve), 1f, 1f);
    }
    private void TryResolve()
    {
        ZNetView view = GetComponent<ZNetView>();
        // A missing or invalid view, or a marker other than 1 (for example one cleared after
        // resolving), ends the polling by removing this component, not the game object.
        if (!view || !view.IsValid()
            || view.GetZDO().GetInt(Plugin.SwampTowerVineMarker, 0) != 1)
        {
            UnityEngine.Object.Destroy(this);
            return;
        }
        // Non-owners, and any peer before the plugin is ready, keep polling; ownership can move
        // here later, and only the peer that owns the ZDO resolves.
        if (!view.IsOwner() || !Plugin.Instance || !Plugin.Instance.Ready) return;
        Plugin.Instance.ResolveSwampTowerVine(GetComponent<LocationProxy>(), view);
        UnityEngine.Object.Destroy(this);
    }
}
public sealed class SE_CrookneckSteadfast : StatusEffect
{
    public const string EffectId = "MelbeVik_CrookneckSteadfast";
    public const float StaggerMultiplier = 0.8f;
    /// <summary>
    /// GetStableHashCode gives the same hash on every client, so all of them look the effect up
    /// under the same key.
    /// </summary>
    public static readonly int EffectHash =
        StringExtensionMethods.GetStableHashCode(EffectId);
    public static bool Active(Character character)
    {
        return Plugin.OwnBiomeMeadActive<SE_CrookneckSteadfast>(character, EffectHash);
    }
}
public sealed class SE_HoneynutClearMind : StatusEffect
{
    public const string EffectId = "MelbeVik_HoneynutClearMind";
    public const float EitrMultiplier = 0.85f;
    public static readonly int EffectHash =
        StringExtensionMethods.GetStableHashCode(EffectId);
    public static bool Active(Character character)
    {
        return Plugin.OwnBiomeMeadActive<SE_HoneynutClearMind>(character, EffectHash);
    }
}
public sealed class SE_HarvestCrown : StatusEffect
{
    public const string EffectId = "MelbeVik_HarvestCrownNourishment";
    public static readonly int EffectHash =
        StringExtensionMethods.GetStableHashCode(EffectId);
    /// <summary>
    /// Ends the effect whenever Plugin.HarvestCrownActive returns false for the owner; a non-player
    /// owner is passed as null.
    /// </summary>
    public override bool IsDone()
    {
        return !Plugin.HarvestCrownActive(m_character as Player);
    }
}
/// <summary>
/// Same polling as SwampTowerVinePending, keyed on BiomeCampMarker and resolved through
/// ResolveBiomeCamp.
/// </summary>
internal sealed class BiomeCampPending : MonoBehaviour
{
    private void Start()
    {
        InvokeRepeating(nameof(TryResolve), 1f, 1f);
    }
    private void TryResolve()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!view || !view.IsValid()
            || view.GetZDO().GetInt(Plugin.BiomeCampMarker, 0) != 1)
        {
            Destroy(this);
            return;
        }
        if (!view.IsOwner() || !Plugin.Instance || !Plugin.Instance.Ready) return;
        Plugin.Instance.ResolveBiomeCamp(GetComponent<LocationProxy>(), view);
        Destroy(this);
    }
}
/// <summary>
/// Same polling as SwampTowerVinePending for a location marker; each subclass names its marker and how
/// the owner resolves it.
/// </summary>
internal abstract class LocationPending : MonoBehaviour
{
    /// <summary>
    /// ZDO int key that must read 1 while the location still needs resolving; any other value stops
    /// the polling.
    /// </summary>
    protected abstract string Marker { get; }
    /// <summary>
    /// Called at most once, on the owner after Plugin.Instance is ready, right before the component
    /// destroys itself.
    /// </summary>
    protected abstract void Resolve(LocationProxy proxy, ZNetView view);
    protected void Start()
    {
        InvokeRepeating(nameof(TryResolve), 1f, 1f);
    }
    protected void TryResolve()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!view || !view.IsValid() || view.GetZDO().GetInt(Marker, 0) != 1)
        {
            Destroy(this);
            return;
        }
        if (!view.IsOwner() || !Plugin.Instance || !Plugin.Instance.Ready) return;
        Resolve(GetComponent<LocationProxy>(), view);
        Destroy(this);
    }
}
internal sealed class LandmarkProducePending : LocationPending
{
    protected override string Marker => Plugin.LandmarkProduceMarker;
    protected override void Resolve(LocationProxy proxy, ZNetView view) => Plugin.Instance.ResolveLandmarkProduce(proxy, view);
}
internal sealed class WinterTowerPending : LocationPending
{
    protected override string Marker => Plugin.WinterTowerMarker;
    protected override void Resolve(LocationProxy proxy, ZNetView view) => Plugin.Instance.ResolveWinterTower(proxy, view);
}
/// <summary>
/// Animates Count orbiting motes and EmissionCount sparks that rise from EmissionHeight, sink under
/// a small gravity term and respawn. Mesh and material are static, so every instance shares the one
/// octahedron mesh and glowing material built by the first Awake.
/// </summary>
public sealed class LatteMotes : MonoBehaviour
{
    public const int Count = 9;
    public const int EmissionCount = 12;
    public const float EmissionHeight = 0.316f;
    private static Mesh mesh;
    private static Material material;
    private readonly Transform[] motes = new Transform[Count];
    private readonly Transform[] emitted = new Transform[EmissionCount];
    private readonly Vector3[] origins = new Vector3[EmissionCount];
    /// <summary>
    /// Per-spark state indexed like emitted: start point, initial velocity, birth time, lifetime
    /// and peak size, rewritten by ResetEmission each time a spark expires.
    /// </summary>
    private readonly Vector3[] velocities = new Vector3[EmissionCount];
    private readonly float[] born = new float[EmissionCount];
    private readonly float[] lifetimes = new float[EmissionCount];
    private readonly float[] sizes = new float[EmissionCount];
    /// <summary>
    /// Seeded with the instance ID so different instances get different spark patterns.
    /// </summary>
    private System.Random random;
    private void Awake()
    {
        // Without a graphics device, as on a headless server, the component disables itself before
        // building meshes, materials or children, so Update never runs.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            enabled = false;
            return;
        }
        random = new System.Random(GetInstanceID());
        if (!mesh)
        {
            mesh = new Mesh { name = "MelbeVik_LatteMoteMesh" };
            // Six unit-axis vertices and eight triangles form an octahedron; the children scale it
            // down to a few thousandths of a unit.
            mesh.vertices = new[]
            {
                Vector3.up, Vector3.right, Vector3.forward,
                Vector3.left, Vector3.back, Vector3.down
            };
            mesh.triangles = new[]
            {
                0, 2, 1, 0, 3, 2, 0, 4, 3, 0, 1, 4,
                5, 1, 2, 5, 2, 3, 5, 3, 4, 5, 4, 1
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }
        if (!material)
        {
            material = new Material(OriginalArt.NativeMaterial)
            {
                name = "MelbeVik_LatteMoteGlow",
                mainTexture = Texture2D.whiteTexture,
                color = new Color(1f, 0.55f, 0.08f)
            };
            material.SetTexture("_EmissionMap", Texture2D.whiteTexture);
            // Emission channels above 1 give a bright HDR orange.
            material.SetColor("_EmissionColor", new Color(6f, 2f, 0.06f));
            material.EnableKeyword("_EMISSION");
            material.SetFloat("_Glossiness", 0f);
        }
        for (int i = 0; i < Count; i++)
        {
            motes[i] = Mote("LatteMote_" + i);
            // Sizes cycle with i % 3 through 0.0035, 0.0041 and 0.0047.
            motes[i].localScale = Vector3.one * (0.0035f + i % 3 * 0.0006f);
        }
        for (int i = 0; i < EmissionCount; i++)
        {
            emitted[i] = Mote("LatteTopMote_" + i);
            // stagger places each spark's birth up to one lifetime in the past, so the first
            // sparks start at random ages instead of all together.
            ResetEmission(i, Time.time, true);
        }
        // Runs once here so the children have positions before the first Update.
        Animate();
    }
    private Transform Mote(string name)
    {
        // Reuses a child with the same name if one exists, so an object that already carries the
        // motes does not get duplicates.
        Transform child = transform.Find(name);
        if (!child)
        {
            var go = new GameObject(name) { layer = gameObject.layer }; child = go.transform; child.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        }
        return child;
    }
    private float Between(float low, float high)
    {
        return low + (high - low) * (float)random.NextDouble();
    }
    private void ResetEmission(int i, float time, bool stagger = false)
    {
        // One angle sets both the start point on a disc of radius up to 0.016 and the outward
        // horizontal direction, so each spark drifts away from the centre while rising at 0.11 to
        // 0.22 per second.
        float angle = Between(0f, Mathf.PI * 2f);
        float radius = Between(0f, 0.016f);
        float speed = Between(0.035f, 0.12f);
        origins[i] = new Vector3(Mathf.Cos(angle) * radius, EmissionHeight,
            Mathf.Sin(angle) * radius);
        velocities[i] = new Vector3(Mathf.Cos(angle) * speed, Between(0.11f, 0.22f),
            Mathf.Sin(angle) * speed);
        lifetimes[i] = Between(1.5f, 2.4f);
        sizes[i] = Between(0.005f, 0.008f);
        born[i] = time - (stagger ? Between(0f, lifetimes[i]) : 0f);
    }
    private void Update()
    {
        Animate();
    }
    private void Animate()
    {
        float time = Time.time;
        for (int i = 0; i < Count; i++)
        {
            Transform t = motes[i]; if (!t) continue;
            // Each mote's phase shifts by 2.399963 rad per index. Angular speed is 0.28, 0.305 or
            // 0.33 rad/s by i % 3, radius swings between 0.026 and 0.048, and height between 0.06
            // and 0.15.
            float offset = i * 2.399963f;
            float angle = offset + time * (0.28f + 0.025f * (i % 3));
            float radius = 0.026f + 0.022f * (0.5f + 0.5f * Mathf.Sin(time * 0.19f + offset));
            t.localPosition = new Vector3(Mathf.Cos(angle) * radius,
                0.105f + 0.045f * Mathf.Sin(time * 0.36f + offset * 1.7f),
                Mathf.Sin(angle) * radius);
            t.localRotation = Quaternion.Euler(time * 11f + i * 30f, time * 17f + i * 40f, 0f);
        }
        for (int i = 0; i < EmissionCount; i++)
        {
            Transform t = emitted[i]; if (!t) continue;
            float age = time - born[i];
            // An expired spark is respawned at the current time with age 0, so it restarts at its
            // new origin on the same frame.
            if (age >= lifetimes[i]) { ResetEmission(i, time); age = 0f; }
            float normalized = age / lifetimes[i];
            // Ballistic path: origin plus velocity times age, minus 0.02·age² downward.
            t.localPosition = origins[i] + velocities[i] * age
                + Vector3.down * (0.02f * age * age);
            t.localRotation = Quaternion.Euler(time * 41f + i * 30f,
                time * 67f + i * 40f, time * 23f);
            // Scale fades in over the first 0.12 s and out over the last 45% of life. SmoothStep
            // clamps its third argument, so at age 0.06 the first factor is 0.5 and at normalized
            // 0.775 the second is 0.5, while between those points both factors are 1.
            float scale = Mathf.SmoothStep(0f, 1f, age / 0.12f)
                * Mathf.SmoothStep(1f, 0f, (normalized - 0.55f) / 0.45f);
            t.localScale = Vector3.one * (sizes[i] * scale);
        }
    }
}
/// <summary>
/// Mead effect that carries an orange point light; glow holds the light object owned by this effect
/// instance.
/// </summary>
public sealed class SE_PumpkinLatte : StatusEffect
{
    public const string EffectId = "MelbeVik_CozyLatte";
    public const string GlowObjectName = "MelbeVik_LatteOrangeGlow";
    public const float TimerSaving = 0.25f;
    public static readonly int EffectHash = StringExtensionMethods.GetStableHashCode(EffectId);
    private GameObject glow;

    /// <summary>
    /// True only when the character's SEMan holds an effect under EffectHash that is an
    /// SE_PumpkinLatte and not done; a null character or SEMan gives false.
    /// </summary>
    public static bool Active(Character character)
    {
        if (!character) return false;
        SEMan seman = character.GetSEMan();
        StatusEffect effect = seman?.GetStatusEffect(EffectHash);
        return effect is SE_PumpkinLatte && !effect.IsDone();
    }
    public override void Setup(Character character)
    {
        base.Setup(character);
        // Clears any light from an earlier Setup, so reusing the effect never leaves two lights on
        // the character.
        RemoveGlow();
        if (!character || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        glow = new GameObject(GlowObjectName);
        glow.transform.SetParent(character.transform, false);
        // The light is a child of the character, 1.2 up and 0.85 forward in its local space, and
        // it casts no shadows.
        glow.transform.localPosition = new Vector3(0f, 1.2f, 0.85f);
        var light = glow.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.5f, 0.06f); light.intensity = 3.6f;
        light.range = 5f; light.shadows = LightShadows.None;
    }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        // Drops the light as soon as the effect reports done or its character is gone, without
        // waiting for Stop.
        if (IsDone() || !m_character) RemoveGlow();
    }
    private void RemoveGlow()
    {
        if (!glow) return;
        // Deactivating first turns the light off this frame, since Object.Destroy only takes
        // effect at the end of the frame.
        glow.SetActive(false);
        UnityEngine.Object.Destroy(glow);
        glow = null;
    }
    // Status ticks stop on death; remove residual point lights.
    public override void Stop() { RemoveGlow(); base.Stop(); }
    /// <summary>
    /// Destroying the effect object also removes the light.
    /// </summary>
    public override void OnDestroy() { RemoveGlow(); base.OnDestroy(); }
}
}

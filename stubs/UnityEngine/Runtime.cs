// Stand-in for Unity's player loop (as the stand-in-only Loop), Time, Debug, Random, LayerMask and SystemInfo.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Stand-in only: drives frames. Step runs Start, Update, FixedUpdate, LateUpdate, due invokes,
    // OnTriggerStay, then end-of-frame destruction.
    public static class Loop
    {
        internal sealed class Pending
        {
            public readonly MonoBehaviour target; public readonly string method; public double due; public readonly double rate;
            public Pending(MonoBehaviour t, string m, double d, double r) { target = t; method = m; due = d; rate = r; }
        }
        internal static double s_now;
        internal static readonly List<MonoBehaviour> s_behaviours = new();
        internal static readonly List<Collider> s_colliders = new();
        internal static readonly List<Pending> s_invokes = new();
        internal static readonly List<(Object obj, double due)> s_destroys = new();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();
        static readonly Type[] s_collider = { typeof(Collider) };

        internal static MethodInfo Find(Type type, string name, Type[] args)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
            return s_methods[(type, name)] = m;
        }

        internal static void Send(object target, string message, Collider arg = null)
        {
            var m = Find(target.GetType(), message, arg is null ? Type.EmptyTypes : s_collider);
            if (m == null) return;
            try { m.Invoke(target, arg is null ? null : new object[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        public static void Step(float dt = 0.02f)
        {
            // Each step writes dt into both deltaTime and fixedDeltaTime, so any fixedDeltaTime a
            // caller sets lasts only until the next step, unlike Unity, where fixedDeltaTime keeps
            // its set value independently of the frame's deltaTime.
            Time.deltaTime = Time.fixedDeltaTime = dt;
            s_now += dt; Time.frameCount++;
            var list = s_behaviours.ToArray();
            foreach (var mb in list) if (mb.m_live && !mb.m_started && !mb.m_destroyed) { mb.m_started = true; Send(mb, "Start"); }
            // Every live, started behaviour gets exactly one Update, then one FixedUpdate, then
            // one LateUpdate per step, unlike Unity, which runs FixedUpdate before Update and may
            // call it zero or several times in a frame depending on elapsed time.
            foreach (var msg in new[] { "Update", "FixedUpdate", "LateUpdate" })
                foreach (var mb in list) if (mb.m_live && mb.m_started && !mb.m_destroyed) Send(mb, msg);
            foreach (var p in s_invokes.ToArray())
            {
                if (p.due > s_now + 1e-6 || !s_invokes.Contains(p)) continue;
                if (!p.target) { s_invokes.Remove(p); continue; }
                if (p.rate < 0) s_invokes.Remove(p); else p.due += Math.Max(p.rate, 1e-6);
                if (!p.target.gameObject.activeInHierarchy) continue;
                var m = Find(p.target.GetType(), p.method, Type.EmptyTypes);
                if (m == null) Debug.LogError($"Trying to Invoke method: {p.target.GetType().Name}.{p.method} couldn't be called.");
                else Send(p.target, p.method);
            }
            Physics.StepTriggers();
            for (int pass = 0; pass < 10; pass++)
            {
                var due = s_destroys.FindAll(d => d.due <= s_now + 1e-6);
                if (due.Count == 0) break;
                s_destroys.RemoveAll(d => d.due <= s_now + 1e-6);
                foreach (var d in due) Object.DestroyImmediate(d.obj);
            }
            GameObject.s_all.RemoveAll(g => g.m_destroyed);
            s_behaviours.RemoveAll(b => b.m_destroyed);
            s_colliders.RemoveAll(c => c.m_destroyed);
        }

        public static void Run(float seconds, float dt = 0.1f)
        {
            double end = s_now + seconds - 1e-6;
            while (s_now < end) Step(dt);
        }

        public static void Reset()
        {
            foreach (var g in GameObject.s_all) { g.m_destroyed = true; foreach (var c in g.m_components) c.m_destroyed = true; }
            GameObject.s_all.Clear(); s_behaviours.Clear(); s_colliders.Clear(); s_invokes.Clear(); s_destroys.Clear();
            s_now = 0; Time.frameCount = 0; Time.deltaTime = Time.fixedDeltaTime = 0.02f;
            Random.InitState(0);
        }
    }

    public static class Time
    {
        public static float time => (float)Loop.s_now;
        public static double timeAsDouble => Loop.s_now;
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public static class Random
    {
        [Serializable]
        public struct State { [SerializeField] internal uint s0, s1, s2, s3; }
        static State s;
        static Random() => InitState(0);

        public static State state { get => s; set => s = value; }
        public static void InitState(int seed)
        {
            s.s0 = (uint)seed; s.s1 = s.s0 * 1812433253u + 1; s.s2 = s.s1 * 1812433253u + 1; s.s3 = s.s2 * 1812433253u + 1;
        }
        static uint Next()
        {
            uint t = s.s0 ^ (s.s0 << 11);
            s.s0 = s.s1; s.s1 = s.s2; s.s2 = s.s3;
            s.s3 = s.s3 ^ (s.s3 >> 19) ^ t ^ (t >> 8);
            return s.s3;
        }
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => minInclusive >= maxExclusive ? minInclusive : (int)(minInclusive + Next() % (uint)((long)maxExclusive - minInclusive));
        public static Vector2 insideUnitCircle { get { float a = value * Mathf.PI * 2f, r = Mathf.Sqrt(value); return new(Mathf.Cos(a) * r, Mathf.Sin(a) * r); } }
        public static Vector3 onUnitSphere { get { float z = value * 2f - 1f, a = value * Mathf.PI * 2f, r = Mathf.Sqrt(1f - z * z); return new(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z); } }
        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
        public static Quaternion rotation => Quaternion.Euler(value * 360f, value * 360f, value * 360f);
    }

    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            // Layer names come from this fixed built-in table, so NameToLayer and GetMask know
            // only these names, unlike Unity, which reads the layer names from the project's
            // settings.
            string[] n = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece", "terrain", "item", "ghost",
                "character_trigger", "static_solid", "piece_nonsolid", "character_net", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon",
                "blocker", "pathblocker", "viewblock", "character_noenv", "vehicle" };
            n.CopyTo(s_names, 0);
        }
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int v) => new() { m_Mask = v };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always reports Direct3D11 in this stub, unlike Unity, which reports the graphics API the
        /// player actually runs on.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Direct3D11;
    }
}

// Stand-in for BepInEx's Chainloader: loads plugin dlls, orders plugins by their dependencies and adds each
// as a component of one manager GameObject (so Awake runs). Initialize(root)/Start(dlls) are the host's entry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        // Starts from scratch as a new game process would: the previous manager object (if still alive) is
        // destroyed with its plugins, every Harmony patch is removed and PluginInfos is cleared.
        public static void Initialize(string bepInExRoot)
        {
            if (ManagerObject) Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
            new Harmony("BepInEx.Chainloader").UnpatchAll();
            PluginInfos.Clear();
            Paths.BepInExRootPath = Path.GetFullPath(bepInExRoot);
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
        }

        /// <summary>
        /// Only the dll paths passed in are scanned. BepInEx's Start takes no arguments and scans
        /// the plugins folder. It also checks BepInProcess and BepInIncompatibility, which this
        /// stub ignores.
        /// </summary>
        public static void Start(params string[] pluginDllPaths)
        {
            var found = new List<(PluginInfo info, Type type)>();
            foreach (var path in pluginDllPaths)
            {
                var asm = Load(path);
                foreach (var t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = BepInPlugin.Of(t);
                    if (meta == null) continue;
                    // Here the first plugin found with a given GUID wins, and later ones are
                    // skipped. BepInEx instead keeps the highest version among plugins that share
                    // a GUID and skips the others.
                    if (found.Any(f => f.info.Metadata.GUID == meta.GUID) || PluginInfos.ContainsKey(meta.GUID))
                    {
                        Log.LogWarning($"Skipping [{meta.Name} {meta.Version}] because a plugin with GUID {meta.GUID} is already present");
                        continue;
                    }
                    found.Add((new PluginInfo { Metadata = meta, Dependencies = BepInDependency.Of(t), Location = Path.GetFullPath(path) }, t));
                }
            }
            Log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            foreach (var (info, type) in Sort(found))
            {
                var missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 &&
                    (!PluginInfos.TryGetValue(d.DependencyGUID, out var dep) || dep.Metadata.Version < d.MinimumVersion)).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: " +
                        string.Join(", ", missing.Select(d => d.DependencyGUID + (d.MinimumVersion > new Version(0, 0) ? " (v" + d.MinimumVersion + " or newer)" : ""))));
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info}]: {(e is TargetInvocationException { InnerException: { } inner } ? inner : e)}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static Assembly Load(string path)
        {
            var name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
        }

        // Dependencies (hard or soft) that are among the found plugins load first; otherwise the given order holds.
        private static List<(PluginInfo info, Type type)> Sort(List<(PluginInfo info, Type type)> found)
        {
            var byGuid = found.ToDictionary(f => f.info.Metadata.GUID);
            var order = new List<(PluginInfo, Type)>();
            var state = new Dictionary<string, bool>();
            void Visit((PluginInfo info, Type type) p)
            {
                var guid = p.info.Metadata.GUID;
                if (state.TryGetValue(guid, out var done))
                {
                    if (!done) Log.LogError("Dependency cycle at " + guid);
                    return;
                }
                state[guid] = false;
                foreach (var d in p.info.Dependencies)
                    if (byGuid.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                state[guid] = true;
                order.Add(p);
            }
            found.ForEach(Visit);
            return order;
        }
    }
}

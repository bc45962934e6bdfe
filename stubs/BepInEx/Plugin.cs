// Stand-in for BepInEx's plugin side: BaseUnityPlugin, its attributes, PluginInfo and Paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = BepInPlugin.Of(GetType()) ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            // Unlike BepInEx, which reuses any Chainloader entry for this GUID, this stub builds a
            // fresh PluginInfo when that entry already has an instance.
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) || info.Instance)
                info = new PluginInfo { Metadata = meta, Dependencies = BepInDependency.Of(GetType()), Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        internal static BepInPlugin Of(Type t) => (BepInPlugin)GetCustomAttribute(t, typeof(BepInPlugin));
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version(0, 0);
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = Version.TryParse(MinimumDependencyVersion, out var v) ? v : new Version(0, 0);
        }

        internal static BepInDependency[] Of(Type t) => GetCustomAttributes(t, typeof(BepInDependency)).Cast<BepInDependency>().ToArray();
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        /// <summary>
        /// Resolved against the process's working directory in this stub, whereas BepInEx derives
        /// its root folder from the game's root path.
        /// </summary>
        public static string BepInExRootPath { get; internal set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath { get; internal set; } = Path.Combine(BepInExRootPath, "config");
    }
}

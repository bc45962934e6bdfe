// Stand-in for Jotunn's configuration-manager attributes, network compatibility attribute and extensions.
using System;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>
    /// Only IsAdminOnly is imitated, and nothing here reads it. Jotunn syncs such entries from the
    /// server and locks them for players who are not admins.
    /// </summary>
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly { get; set; }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component =>
            gameObject.GetComponent<T>() is { } c && c ? c : gameObject.AddComponent<T>();
    }
}

// Stand-in for the Plant Easily plugin (advize.PlantEasily 2.3.1): its ReplantOnHarvest setting and the two
// private registries (plants by prefab name) it fills from the Cultivator's plants when the scene loads.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Advize_PlantEasily
{
    /// <summary>
    /// Only the setting and the two registries are imitated. The plugin's own planting and
    /// harvesting code is absent, so ReplantOnHarvest changes nothing in this stub.
    /// </summary>
    [BepInPlugin(PluginID, PluginName, Version)]
    public sealed class PlantEasily : BaseUnityPlugin
    {
        public const string PluginID = "advize.PlantEasily", PluginName = "PlantEasily", Version = "2.3.1";
        internal static ConfigEntry<bool> ReplantOnHarvest;

        private void Awake()
        {
            ReplantOnHarvest = Config.Bind("Harvesting", "ReplantOnHarvest", true, "Replant a crop with its seed when it is harvested.");
            ReplantDB.Clear();
            ModContext.Clear();
            var harmony = new Harmony(PluginID);
            harmony.UnpatchSelf();
            harmony.PatchAll(typeof(PlantEasily).Assembly);
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ScanCultivatorPlants
        {
            private static void Postfix(ZNetScene __instance)
            {
                var cultivator = __instance.GetPrefab("Cultivator");
                var table = cultivator ? cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
                if (!table) return;
                foreach (var piece in table.m_pieces.Where(p => p && p.GetComponent<Plant>()))
                {
                    new ReplantDB(piece);
                    ModContext.Add(piece);
                }
            }
        }
    }

    public sealed class ReplantDB
    {
        private static Dictionary<string, ReplantDB> Registry = new();

        internal readonly GameObject Plant;
        internal readonly string[] GrowsInto;

        public ReplantDB(GameObject plant)
        {
            Plant = plant;
            GrowsInto = plant.GetComponent<Plant>().m_grownPrefabs.Where(g => g).Select(g => g.name).ToArray();
            Registry[plant.name] = this;
        }

        internal static void Clear() => Registry.Clear();
    }

    internal static class ModContext
    {
        private static Dictionary<string, GameObject> PrefabRefs = new();

        internal static void Add(GameObject prefab) => PrefabRefs[prefab.name] = prefab;
        internal static void Clear() => PrefabRefs.Clear();
    }
}

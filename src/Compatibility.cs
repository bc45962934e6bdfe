/*
 * Connects this mod's crops to two other loaded plugins, which it finds by GUID through the
 * BepInEx chainloader. One check reads another plugin's config and returns true only when both of
 * its crop override flags are on. A late Harmony postfix on ZNetScene.Awake uses reflection to
 * reach a second plugin's static replant dictionaries. It copies each of the two plant entries
 * under its harvest object name. The postfix runs only when this plugin is ready and the other
 * plugin's version matches exactly, and every failure is reported through Note.
 */
using BepInEx.Bootstrap;
using HarmonyLib;

namespace MelbeVik
{
    internal static class Compatibility
    {
        internal static bool PlantEverythingOverrides()
        {
            // Returns false when the plugin is absent; TryGetEntry also yields false for a missing
            // section or key, so the result is true only if both entries exist and are set.
            if (!Chainloader.PluginInfos.TryGetValue("advize.PlantEverything", out var plugin)) return false;
            var config = plugin.Instance.Config;
            return config.TryGetEntry("Crops", "EnableCropOverrides", out BepInEx.Configuration.ConfigEntry<bool> enabled) && enabled.Value
                && config.TryGetEntry("Crops", "OverrideModdedCrops", out BepInEx.Configuration.ConfigEntry<bool> modded) && modded.Value;
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        internal static class ReplantAliases
        {
            /// <summary>
            /// The low priority and the HarmonyAfter ordering place this postfix after other Awake
            /// postfixes, including the named plugin's, so its registry is read after those have
            /// run.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPriority(-100)]
            [HarmonyAfter("advize.PlantEasily")]
            private static void Postfix()
            {
                if (!Plugin.Instance || !Plugin.Instance.Ready) return;
                if (!Chainloader.PluginInfos.TryGetValue("advize.PlantEasily", out var plugin)) return;
                // Requires an exact version string match; any other version, older or newer, is
                // skipped with a note instead of attempting the reflected field names.
                if (plugin.Metadata.Version.ToString() != "2.3.1")
                {
                    Plugin.Instance.Note("Plant Easily " + plugin.Metadata.Version + ": replant alias bridge not validated for this version; skipped.");
                    return;
                }
                try
                {
                    var assembly = plugin.Instance.GetType().Assembly;
                    var dbType = assembly.GetType("Advize_PlantEasily.ReplantDB");
                    var caseType = assembly.GetType("Advize_PlantEasily.ModContext") ?? assembly.GetType("ModContext");
                    // If a type or field is missing, the field lookup gives null and the pattern
                    // test fails, so this throws into the catch below.
                    if (AccessTools.Field(dbType, "Registry")?.GetValue(null) is not System.Collections.IDictionary registry
                        || AccessTools.Field(caseType, "PrefabRefs")?.GetValue(null) is not System.Collections.IDictionary refs)
                        throw new System.Exception("Expected 2.3.1 registry unavailable");
                    foreach (string mature in new[] { CropPolicy.FruitPickable, CropPolicy.SeedPickable })
                    {
                        string plant = CropPolicy.PlantForHarvest(mature);
                        // A throw here ends the loop, so an alias already added for the first
                        // harvest name stays in place.
                        if (!registry.Contains(plant)) throw new System.Exception("Plant Easily did not detect " + plant);
                        if (registry.Contains(mature)) Plugin.Instance.Note("Plant Easily mature mapping already present: " + mature);
                        else { registry[mature] = registry[plant]; refs[mature] = ZNetScene.instance.GetPrefab(mature);
                            Plugin.Instance.Note("Plant Easily 2.3.1 scoped mature alias added: " + mature + " -> " + plant); }
                    }
                }
                catch (System.Exception e) { Plugin.Instance.Note("Plant Easily replant bridge failed; normal planting remains native: " + e.Message); }
            }
        }
    }
}

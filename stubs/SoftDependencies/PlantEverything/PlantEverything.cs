// Stand-in for the Plant Everything plugin (advize.PlantEverything): only its two crop override settings.
using BepInEx;
using BepInEx.Configuration;

namespace Advize_PlantEverything
{
    [BepInPlugin(PluginID, PluginName, Version)]
    public sealed class PlantEverything : BaseUnityPlugin
    {
        public const string PluginID = "advize.PlantEverything", PluginName = "PlantEverything", Version = "1.19.0";
        internal static ConfigEntry<bool> EnableCropOverrides, OverrideModdedCrops;

        private void Awake()
        {
            EnableCropOverrides = Config.Bind("Crops", "EnableCropOverrides", false, "Apply this plugin's growth time and grow radius to crops.");
            OverrideModdedCrops = Config.Bind("Crops", "OverrideModdedCrops", false, "Also apply the crop overrides to crops added by other mods.");
        }
    }
}

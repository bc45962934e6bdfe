// Stand-in for Jotunn's plugin class: hooks the game's ObjectDB.Awake and ZNetScene.Awake with Harmony so
// custom items, recipes, status effects, pieces and prefabs reach the game. A new load starts with empty managers.
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn", ModName = "Jotunn", Version = "2.30.2";
        public static Main Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource Log { get; } = BepInEx.Logging.Logger.CreateLogSource(ModName);

        private void Awake()
        {
            Instance = this;
            PrefabManager.Reset();
            ItemManager.Reset();
            PieceManager.Reset();
            var harmony = new Harmony(ModGuid);
            harmony.UnpatchSelf();
            harmony.PatchAll(typeof(Main).Assembly);
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwake
        {
            [HarmonyPostfix, HarmonyPriority(Priority.First)]
            private static void Postfix(ObjectDB __instance)
            {
                ItemManager.Instance.RegisterAll(__instance);
                PieceManager.Instance.AddAllToTables();
                PrefabManager.RaiseVanillaPrefabsAvailable();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwake
        {
            [HarmonyPostfix, HarmonyPriority(Priority.First)]
            private static void Postfix(ZNetScene __instance) => PrefabManager.Instance.RegisterAll(__instance);
        }
    }
}

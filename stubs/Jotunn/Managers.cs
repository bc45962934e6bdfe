// Stand-in for Jotunn's PrefabManager, ItemManager and PieceManager: custom prefabs kept as inactive clones,
// registered into the game's ObjectDB, ZNetScene and tool piece tables; a duplicate name is refused.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; private set; } = new();
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> prefabs = new();
        private GameObject container;

        /// <summary>
        /// Reset exists only in this stub and gives each load fresh managers and no event
        /// subscribers; Jotunn itself keeps one instance of each manager for the whole game.
        /// </summary>
        internal static void Reset()
        {
            if (Instance.container) Object.DestroyImmediate(Instance.container);
            Instance = new PrefabManager();
            OnVanillaPrefabsAvailable = null;
        }

        internal static void RaiseVanillaPrefabsAvailable()
        {
            foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? [])
            {
                try { handler(); }
                catch (Exception e) { Main.Log.LogError("Exception in OnVanillaPrefabsAvailable handler " + handler.Method.DeclaringType + "." + handler.Method.Name + ": " + e); }
            }
        }

        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out var p) && p ? p : GetVanilla(name);

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!container)
            {
                container = new GameObject("Jotunn_Prefabs");
                container.SetActive(false);
            }
            var clone = Object.Instantiate(baseObject, container.transform);
            clone.name = name;
            return clone;
        }

        public bool AddPrefab(CustomPrefab customPrefab) => customPrefab != null && Track(customPrefab.Prefab);

        internal static GameObject GetVanilla(string name)
        {
            GameObject p = null;
            if (ZNetScene.instance) p = ZNetScene.instance.GetPrefab(name);
            if (!p && Valheim.VanillaPrefabs != null) Valheim.VanillaPrefabs.TryGetValue(name, out p);
            if (!p && ObjectDB.instance) p = ObjectDB.instance.GetItemPrefab(name);
            return p ? p : null;
        }

        internal bool Track(GameObject prefab)
        {
            if (!prefab || prefabs.TryGetValue(prefab.name, out var old) && old || GetVanilla(prefab.name))
            {
                Main.Log.LogWarning("Prefab " + (prefab ? prefab.name : "null") + " refused: missing or already present");
                return false;
            }
            prefabs[prefab.name] = prefab;
            if (ZNetScene.instance) Register(ZNetScene.instance, prefab);
            return true;
        }

        internal void RegisterAll(ZNetScene scene)
        {
            foreach (var p in prefabs.Values) if (p) Register(scene, p);
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            var list = prefab.GetComponent<ZNetView>() ? scene.m_prefabs : scene.m_nonNetViewPrefabs;
            if (!list.Contains(prefab)) list.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; private set; } = new();

        private readonly List<CustomItem> items = new();
        private readonly List<CustomRecipe> recipes = new();
        private readonly List<CustomStatusEffect> effects = new();

        internal static void Reset() => Instance = new ItemManager();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.ItemDrop || !PrefabManager.Instance.Track(customItem.ItemPrefab)) return false;
            items.Add(customItem);
            if (ObjectDB.instance) RegisterAll(ObjectDB.instance);
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            var r = customRecipe?.Recipe;
            if (!r || recipes.Any(c => c.Recipe.name == r.name) || ObjectDB.instance && ObjectDB.instance.m_recipes.Any(v => v && v.name == r.name))
            {
                Main.Log.LogWarning("Recipe " + (r ? r.name : "null") + " refused: missing or already present");
                return false;
            }
            recipes.Add(customRecipe);
            if (ObjectDB.instance) RegisterAll(ObjectDB.instance);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            var se = customStatusEffect?.StatusEffect;
            if (!se || effects.Any(c => c.StatusEffect.name == se.name) || ObjectDB.instance && ObjectDB.instance.GetStatusEffect(se.name.GetStableHashCode()))
            {
                Main.Log.LogWarning("Status effect " + (se ? se.name : "null") + " refused: missing or already present");
                return false;
            }
            effects.Add(customStatusEffect);
            if (ObjectDB.instance) RegisterAll(ObjectDB.instance);
            return true;
        }

        internal void RegisterAll(ObjectDB db)
        {
            foreach (var i in items) if (!db.m_items.Contains(i.ItemPrefab)) db.m_items.Add(i.ItemPrefab);
            foreach (var r in recipes) if (!db.m_recipes.Contains(r.Recipe)) db.m_recipes.Add(r.Recipe);
            foreach (var e in effects) if (!db.m_StatusEffects.Contains(e.StatusEffect)) db.m_StatusEffects.Add(e.StatusEffect);
            db.UpdateRegisters();
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; private set; } = new();

        private readonly List<CustomPiece> pieces = new();

        internal static void Reset() => Instance = new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.Piece || !PrefabManager.Instance.Track(customPiece.PiecePrefab)) return false;
            pieces.Add(customPiece);
            AddToTable(customPiece, false);
            return true;
        }

        internal void AddAllToTables()
        {
            foreach (var p in pieces) AddToTable(p, true);
        }

        // A tool's table: the tool item's m_buildPieces ("Hammer", "Cultivator") or a PieceTable prefab by name.
        private static void AddToTable(CustomPiece piece, bool warn)
        {
            var tool = PrefabManager.Instance.GetPrefab(piece.PieceTable);
            var table = !tool ? null : tool.GetComponent<PieceTable>() is { } t && t ? t : tool.GetComponent<ItemDrop>() is { } d && d ? d.m_itemData.m_shared.m_buildPieces : null;
            if (table) { if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab); }
            else if (warn) Main.Log.LogWarning("Piece table " + piece.PieceTable + " not found for " + piece.PiecePrefab.name);
        }
    }
}

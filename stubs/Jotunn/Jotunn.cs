// Stand-in for Jotunn, the modding library: the GUI front canvas, the prefab registry with its
// vanilla-prefabs event and clones, and the piece tables that custom pieces join.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public sealed class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        /// <summary>A dedicated server runs without graphics (Unity's batch mode).</summary>
        public static bool IsHeadless() => Application.isBatchMode;
        /// <summary>The canvas in front of the game's HUD; made when the game's scene comes up.</summary>
        public static GameObject CustomGUIFront { get; private set; }
        public static GameObject CustomGUIBack { get; private set; }

        /// <summary>The game's scene is up: Jotunn lays its two canvases over the HUD (none on a headless server).</summary>
        public static void OnSceneLoaded()
        {
            if (IsHeadless()) return;
            CustomGUIFront = MakeCanvas("CustomGUIFront", 2);
            CustomGUIBack = MakeCanvas("CustomGUIBack", 1);
        }

        private static GameObject MakeCanvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
            return go;
        }
    }

    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject _container;

        /// <summary>Raised by the game's start once ZNetScene and ObjectDB are up.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>Clones and custom prefabs live under one inactive object, so none of their Awake methods run.</summary>
        private Transform Container
        {
            get
            {
                if (_container == null) { _container = new GameObject("_JotunnPrefabContainer"); _container.SetActive(false); }
                return _container.transform;
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out var custom)) return custom.Prefab;
            if (ZNetScene.instance != null) { var p = ZNetScene.instance.GetPrefab(name); if (p != null) return p; }
            return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            return source == null ? null : CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            var clone = UnityEngine.Object.Instantiate(baseObject, Container, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab?.Prefab == null || _prefabs.ContainsKey(customPrefab.Prefab.name)) return;
            _prefabs[customPrefab.Prefab.name] = customPrefab;
            if (customPrefab.Prefab.transform.parent == null) customPrefab.Prefab.transform.SetParent(Container, false);
            var scene = ZNetScene.instance;
            if (scene != null && customPrefab.Prefab.GetComponent<ZNetView>() != null)
            {
                scene.m_prefabs.Add(customPrefab.Prefab);
                scene.m_namedPrefabs[customPrefab.Prefab.name.GetStableHashCode()] = customPrefab.Prefab;
            }
        }
    }

    public sealed class PieceManager
    {
        /// <summary>A piece table by its tool's name ("Hammer") or its own ("_HammerPieceTable"), found on the tools in ObjectDB.</summary>
        private static PieceTable FindTable(string name) =>
            ObjectDB.instance?.m_items.Select(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces)
                .FirstOrDefault(t => t != null && (t.name == name || t.name == "_" + name + "PieceTable"));

        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        /// <summary>Adds the piece's prefab to the game and its Piece to the named piece table.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || customPiece.Piece == null || _pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            var table = FindTable(customPiece.PieceTable);
            if (table == null) return false;
            customPiece.Apply();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, customPiece.FixReference));
            table.m_pieces.Add(customPiece.PiecePrefab);
            _pieces.Add(customPiece);
            return true;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        public bool FixReference { get; }
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; FixReference = fixReference; }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public bool FixReference { get; }
        private readonly PieceConfig _config;

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab; FixReference = fixReference; _config = pieceConfig;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
        }

        /// <summary>Writes the config onto the Piece: its name, description, icon, category and cost.</summary>
        internal void Apply()
        {
            Piece.m_name = _config.Name;
            Piece.m_description = _config.Description;
            if (_config.Icon != null) Piece.m_icon = _config.Icon;
            Piece.m_category = Enum.TryParse(_config.Category, true, out Piece.PieceCategory category) ? category : Piece.PieceCategory.Misc;
            Piece.m_resources = _config.Requirements.Select(r => r.GetRequirement()).Where(r => r.m_resItem != null).ToArray();
        }
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string PieceTable { get; set; } = "";
        public string Category { get; set; } = "";
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }

    public class RequirementConfig
    {
        public string Item { get; set; } = "";
        public int Amount { get; set; } = 1;
        public bool Recover { get; set; }
        public Piece.Requirement GetRequirement() =>
            new Piece.Requirement { m_resItem = ObjectDB.instance?.GetItemPrefab(Item)?.GetComponent<ItemDrop>(), m_amount = Amount, m_recover = Recover };
    }
}

namespace Jotunn.Utils
{
    /// <summary>Jotunn's asset helpers; the plug-in names the namespace and calls none of them.</summary>
    public static class AssetUtils { }
}

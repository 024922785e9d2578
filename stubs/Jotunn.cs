// Stand-in for Jotunn, the Valheim modding library: it raises OnVanillaPrefabsAvailable when the
// game's ZNetScene has loaded, clones prefabs and adds pieces to the game's piece tables.
// RenderManager is a renderer, which is not rebuilt: it hands back a blank sprite.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Imitates Jotunn's managers. PrefabManager resolves names first among its own clones, which
    /// are cleared each time the vanilla-prefabs event is raised, and then through ZNetScene.
    /// PieceManager applies a PieceConfig and appends the prefab to the table named "_" + name +
    /// "PieceTable" at once, refusing a name already there.
    /// </summary>
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> _clones = new Dictionary<string, GameObject>();

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        internal void VanillaPrefabsLoaded()
        {
            _clones.Clear();
            OnVanillaPrefabsAvailable?.Invoke();
        }

        // A copy of a game prefab under a new name, kept as a prefab: it is not placed in the world.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null) return null;

            GameObject clone = source.Copy(null, false);
            clone.name = name;
            _clones[name] = clone;
            return clone;
        }

        public GameObject GetPrefab(string name) => _clones.TryGetValue(name, out GameObject clone) ? clone : ZNetScene.instance?.GetPrefab(name);
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public PieceTable GetPieceTable(string name) => PrefabManager.Instance.GetPrefab("_" + name + "PieceTable")?.GetComponent<PieceTable>();

        public bool AddPiece(CustomPiece customPiece)
        {
            PieceTable table = GetPieceTable(customPiece.PieceConfig.PieceTable);
            if (customPiece.Piece == null || table == null || table.m_pieces.Any(piece => piece.name == customPiece.PiecePrefab.name)) return false;

            customPiece.PieceConfig.Apply(customPiece.Piece);
            table.m_pieces.Add(customPiece.PiecePrefab);
            return true;
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        // Nothing is drawn here, so the camera angle is only carried along.
        public static Quaternion IsometricRotation => Quaternion.identity;

        public Sprite Render(RenderRequest renderRequest) =>
            new Sprite(new Texture2D(renderRequest.Width, renderRequest.Height)) { name = renderRequest.Target.name };

        public class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }
            public Quaternion Rotation { get; set; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public bool UseCache { get; set; } = true;
        }
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        private readonly List<RequirementConfig> _requirements = new List<RequirementConfig>();

        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }

        public void AddRequirement(RequirementConfig requirement) => _requirements.Add(requirement);

        internal void Apply(Piece piece)
        {
            piece.m_name = Name;
            piece.m_description = Description;
            piece.m_category = Category;
            piece.m_craftingStation = CraftingStation;
            if (Icon != null) piece.m_icon = Icon;
            piece.m_resources = _requirements.Select(requirement => new Piece.Requirement
            {
                m_resItem = requirement.Item,
                m_amount = requirement.Amount,
                m_amountPerLevel = requirement.AmountPerLevel,
                m_recover = requirement.Recover
            }).ToArray();
        }
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// fixReference is ignored here; in Jotunn it has mock references in the prefab swapped for
        /// the game's real objects.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceConfig = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal PieceConfig PieceConfig { get; }
    }
}

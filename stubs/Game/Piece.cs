// Stand-in for the game's Piece and PieceTable: a buildable object (cost, placement flags, creator,
// list of all placed pieces) and a build tool's list of piece prefabs with the selected one.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max = 8, All = 100 }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public bool m_upgraderResource;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel; }
    }

    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_enabled = true;
    public string m_dlc = "";
    public bool m_canBeRemoved = true;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_vegetationGroundOnly;
    public Heightmap.Biome m_onlyInBiome = Heightmap.Biome.None;
    public bool m_allowedInDeepSnow;
    public bool m_requireDeepSnow;
    public bool m_noInWater;
    public bool m_notOnTiltingSurface;
    public bool m_notOnFloor;
    public bool m_inCeilingOnly;
    public bool m_allowedInDungeons;
    public bool m_onlyInTeleportArea;
    public bool m_waterPiece;
    public bool m_noClipping;
    public bool m_clipGround;
    public Piece m_mustConnectTo;
    public float m_extraPlacementDistance;
    public float m_blockRadius;
    public List<Piece> m_blockingPieces = new List<Piece>();
    public bool m_randomInitBuildRotation;
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public bool m_targetNonPlayerBuilt = true;
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;
    public long m_creator;
    public int m_myListIndex = -1;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_myListIndex = s_allPieces.Count;
        s_allPieces.Add(this);
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    public void OnDestroy()
    {
        // Swap-removes itself, keeping every index right.
        if (m_myListIndex < 0 || m_myListIndex >= s_allPieces.Count || s_allPieces[m_myListIndex] != this) return;
        int last = s_allPieces.Count - 1;
        s_allPieces[m_myListIndex] = s_allPieces[last];
        s_allPieces[m_myListIndex].m_myListIndex = m_myListIndex;
        s_allPieces.RemoveAt(last);
        m_myListIndex = -1;
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        // Ghost-layer objects are not skipped here, so a placement ghost made from a piece prefab
        // is returned too. The game leaves pieces on the ghost layer out.
        foreach (Piece piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() { return m_creator; }

    /// <summary>Marks a ghost red when its placement is invalid; the stand-in keeps the flag.</summary>
    public bool m_invalidPlacementHighlight;
    public void SetInvalidPlacementHeightlight(bool enabled) { m_invalidPlacementHighlight = enabled; }

    public bool IsPlacedByPlayer() { return GetCreator() != 0L; }

    // Under this global key placing costs nothing.
    public GlobalKeys FreeBuildKey() { return GlobalKeys.NoBuildCost; }

    // Drops every recoverable requirement as items where the piece stands: a piece no player placed
    // gives back a third (at least one), and under its free-build key nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources(HitData hitData = null)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(FreeBuildKey())) return;
        foreach (Requirement req in m_resources)
        {
            if (req == null || req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            int amount = IsPlacedByPlayer() ? req.m_amount : Mathf.Max(1, req.m_amount / 3);
            ItemDrop.DropItem(req.m_resItem.m_itemData, amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
    public Skills.SkillType m_skill = Skills.SkillType.None;
    /// <summary>
    /// Selection here is one flat index into m_pieces. The game keeps a selected slot for each
    /// category and reads it through the current category.
    /// </summary>
    public int m_selectedPiece = -1;

    public Piece GetSelectedPiece()
    {
        GameObject go = m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece] : null;
        return go == null ? null : go.GetComponent<Piece>();
    }

    public bool SetSelectedPiece(Piece piece)
    {
        m_selectedPiece = piece == null ? -1 : m_pieces.IndexOf(piece.gameObject);
        return m_selectedPiece >= 0;
    }
}

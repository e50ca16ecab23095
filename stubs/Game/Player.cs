// Stand-in for the game's Player: the local player's build mode (piece table of the held tool,
// placement ghost, placing and removing pieces), stamina and per-player data. Where the player aims
// and what it hovers are set by the host (m_aimPoint/m_aimValid, m_hovering).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    static long s_nextID = 1;

    /// <summary>
    /// IDs come from a counter shared by every instance, starting at 1, so pieces this player
    /// places always count as player-built. The game reads the player ID from the ZDO instead.
    /// </summary>
    public long m_playerID = s_nextID++;
    public Transform m_eye;
    public float m_maxPlaceDistance = 5f;
    // Everything but the ghost layer, so the placement rays pass through ghosts.
    public int m_placeRayMask = ~(1 << LayerMask.NameToLayer("ghost"));
    public int m_removeRayMask = ~0;
    public int m_interactMask = ~0;
    public bool m_noPlacementCost;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_maxCarryWeight = 300f;
    public float m_placeDurability = 1f;
    public float m_deepSnowBuildHeight = 0.75f;
    public float m_lastToolUseTime;
    public int m_buildRemoveDebt;
    public bool m_takeInput = true;
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public Piece m_placementGhostSource;
    public bool m_placementGhostValid;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public int m_placeRotation;
    public EffectList m_removeEffects = new EffectList();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public Skills m_skills = new Skills();
    // Set by the host: the point the crosshair hits, whether it hits anything, and the object under it.
    public Vector3 m_aimPoint;
    public bool m_aimValid;
    public GameObject m_hovering;

    public long GetPlayerID() { return m_playerID; }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }

    /// <summary>
    /// Only the flag and death block input here. The game also blocks it while chat, the console,
    /// menus or the inventory are open.
    /// </summary>
    public bool TakeInput() { return m_takeInput && !IsDead(); }

    public bool InPlaceMode() { return m_buildPieces != null; }

    public GameObject GetHoverObject() { return m_hovering; }

    public Piece GetHoveringPiece() { return m_hovering == null ? null : m_hovering.GetComponentInParent<Piece>(); }

    public Piece GetSelectedPiece() { return m_buildPieces == null ? null : m_buildPieces.GetSelectedPiece(); }

    public ItemDrop.ItemData GetBuildTool()
    {
        ItemDrop.ItemData right = GetRightItem();
        return right != null && right.m_shared.m_buildPieces != null ? right : null;
    }

    public float GetStamina() { return m_stamina; }

    public bool HaveStamina(float amount = 0f) { return m_stamina >= amount; }

    public void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); }

    public void AddStamina(float v) { m_stamina = Mathf.Min(m_maxStamina, m_stamina + v); }

    public float GetBuildStamina()
    {
        ItemDrop.ItemData tool = GetBuildTool();
        return tool == null ? 0f : tool.m_shared.m_attack.m_attackStamina;
    }

    public float GetPlaceDurability(ItemDrop.ItemData item) { return m_placeDurability; }

    public float GetMaxCarryWeight() { return m_maxCarryWeight; }

    public bool HaveUniqueKey(string name) { return m_uniques.Contains(name); }

    public bool NoCostCheat() { return m_noPlacementCost; }

    public bool PlacementCostDisabled => m_noPlacementCost;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_skills.RaiseSkill(skill, value); }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (this == m_localPlayer) base.Message(type, msg, amount);
    }

    /// <summary>
    /// spawnValkyrie is ignored here. The game uses it to bring the player in by valkyrie.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie = false)
    {
        m_localPlayer = this;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_playerID, m_playerID);
        UpdateKnownRecipesList();
        UpdateAvailablePiecesList();
    }

    // A piece becomes known once every material it needs is known.
    public void UpdateKnownRecipesList()
    {
        // Only the held tool's piece table is scanned, and no crafting recipes are learned. The
        // game also learns recipes from ObjectDB and announces each newly known one.
        foreach (Piece piece in TablePieces())
        {
            bool known = true;
            foreach (Piece.Requirement req in piece.m_resources)
                if (req != null && req.m_resItem != null && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name)) known = false;
            if (known) m_knownRecipes.Add(piece.m_name);
        }
    }

    public void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        foreach (Piece piece in TablePieces())
            if (piece.m_enabled && (m_noPlacementCost || m_knownRecipes.Contains(piece.m_name))) m_availablePieces.Add(piece);
    }

    List<Piece> TablePieces()
    {
        List<Piece> pieces = new List<Piece>();
        if (m_buildPieces == null) return pieces;
        foreach (GameObject go in m_buildPieces.m_pieces)
        {
            Piece piece = go == null ? null : go.GetComponent<Piece>();
            if (piece != null) pieces.Add(piece);
        }
        return pieces;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown) { if (!m_knownMaterial.Contains(name)) return false; }
            else if (m_inventory.CountItems(name) < (mode == RequirementMode.CanAlmostBuild ? 1 : req.GetAmount(1))) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req == null || req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // The owner keeps its ZDO at the body's position, as the game's transform sync does.
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position);
        if (this != m_localPlayer) return;
        UpdatePlacement(TakeInput(), Time.deltaTime);
    }

    // Build mode follows the held tool; each frame the ghost follows the aim, attack places and
    // remove removes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        ItemDrop.ItemData tool = GetRightItem();
        m_buildPieces = tool == null ? null : tool.m_shared.m_buildPieces;
        if (!InPlaceMode())
        {
            if (m_placementGhost != null) { Object.Destroy(m_placementGhost); m_placementGhost = null; m_placementGhostSource = null; }
            // The ghost update runs out of place mode too, so what follows the ghost sees it gone.
            UpdatePlacementGhost(false);
            return;
        }
        if (GetSelectedPiece() != m_placementGhostSource || (m_placementGhost == null && m_placementGhostSource != null)) SetupPlacementGhost();
        UpdatePlacementGhost(false);
        if (!takeInput) return;
        if (ZInput.GetButtonDown("Attack"))
        {
            Piece piece = GetSelectedPiece();
            if (piece != null && TryPlacePiece(piece)) ChargePlacement(piece);
        }
        else if (ZInput.GetButtonDown("Remove") && m_buildPieces.m_canRemovePieces)
        {
            if (RemovePiece()) m_lastToolUseTime = Time.time;
        }
    }

    // Makes the ghost: an inert copy (no network object, no terrain operation) of the selected piece, on the ghost layer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) { Object.Destroy(m_placementGhost); m_placementGhost = null; }
        Piece selected = GetSelectedPiece();
        m_placementGhostSource = selected;
        if (selected == null) return;
        if (selected.m_randomInitBuildRotation) m_placeRotation = Random.Range(0, 16);
        bool was = ZNetView.m_forceDisableInit, opsWere = TerrainOp.m_forceDisableTerrainOps;
        ZNetView.m_forceDisableInit = TerrainOp.m_forceDisableTerrainOps = true;
        try { m_placementGhost = Object.Instantiate(selected.gameObject); }
        finally { ZNetView.m_forceDisableInit = was; TerrainOp.m_forceDisableTerrainOps = opsWere; }
        m_placementGhost.name = selected.gameObject.name;
        foreach (Transform part in m_placementGhost.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = LayerMask.NameToLayer("ghost");
    }

    // Puts the ghost at the aim point and works out whether the piece may be placed there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) { m_placementStatus = PlacementStatus.Invalid; return; }
        Piece piece = m_placementGhost.GetComponent<Piece>();
        if (!m_aimValid || piece == null)
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
            SetPlacementGhostValid(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = m_aimPoint;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        Vector3 eye = m_eye != null ? m_eye.position : transform.position;
        Heightmap map = Heightmap.FindHeightmap(m_aimPoint);
        // Only reach, no-build locations, ward access, cultivated ground and biome are checked
        // here. The game also tests space, blocking objects, crafting stations, water, dungeons
        // and more, which give the other statuses.
        m_placementStatus = PlacementStatus.Valid;
        if (Vector3.Distance(eye, m_aimPoint) > m_maxPlaceDistance + piece.m_extraPlacementDistance)
            m_placementStatus = PlacementStatus.Invalid;
        else if (Location.IsInsideNoBuildLocation(m_aimPoint))
            m_placementStatus = PlacementStatus.NoBuildZone;
        else if (!PrivateArea.CheckAccess(m_aimPoint, 0f, flashGuardStone, false))
            m_placementStatus = PlacementStatus.PrivateZone;
        else if (piece.m_cultivatedGroundOnly && (map == null || !map.IsCultivated(m_aimPoint)))
            m_placementStatus = PlacementStatus.NeedCultivated;
        else if (piece.m_onlyInBiome != Heightmap.Biome.None
            && (map == null || (map.GetBiome(m_aimPoint, 0.02f, false) & piece.m_onlyInBiome) == 0))
            m_placementStatus = PlacementStatus.WrongBiome;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    public void SetPlacementGhostValid(bool valid) { m_placementGhostValid = valid; }

    // A placed piece is paid once TryPlacePiece returns: its cost (unless building is free), the
    // build stamina and the tool's wear.
    void ChargePlacement(Piece piece)
    {
        m_lastToolUseTime = Time.time;
        if (!FreeToBuild(piece)) ConsumeResources(piece.m_resources, 0, -1, 1);
        UseStamina(GetBuildStamina());
        ItemDrop.ItemData tool = GetBuildTool();
        if (tool != null && tool.m_shared.m_useDurability)
            tool.m_durability = Mathf.Max(0f, tool.m_durability - GetPlaceDurability(tool) * Game.m_durabilityRate);
    }

    bool FreeToBuild(Piece piece) =>
        m_noPlacementCost || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()));

    // Places the piece at the ghost when the spot is valid and the cost can be paid; UpdatePlacement pays it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (piece == null || m_placementGhost == null) return false;
        if (m_placementStatus != PlacementStatus.Valid) { Message(MessageHud.MessageType.Center, "$msg_invalidplacement"); return false; }
        if (!FreeToBuild(piece) && !HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        bool cheated = (m_inventory.ItemCheated(piece.m_resources, 0, true) || NoCostCheat()) && !PlayerProfile.s_bypassCheatChecks;
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, cheated);
        return true;
    }

    // Spawns the piece prefab (its ZNetView registers it with the world), marks the creator and
    // plays the place effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheated = false)
    {
        GameObject go = Object.Instantiate(piece.gameObject, pos, rot);
        go.name = piece.gameObject.name;
        // A placed piece is live in the world even when its prefab is a kept-inactive template.
        if (!go.activeSelf) go.SetActive(true);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        piece.m_placeEffect.Create(pos, rot, go.transform);
        if (piece.m_randomInitBuildRotation) m_placeRotation = Random.Range(0, 16);
    }

    // Removes the hovered piece when allowed: its resources drop, then it is destroyed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Piece piece = GetHoveringPiece();
        if (piece == null || !piece.m_canBeRemoved || !CheckCanRemovePiece(piece)) return false;
        piece.DropResources();
        m_removeEffects.Create(piece.transform.position, piece.transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(piece.gameObject); else Object.Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece)
    {
        return piece != null && (m_noPlacementCost || PrivateArea.CheckAccess(piece.transform.position, 0f, true, false));
    }
}

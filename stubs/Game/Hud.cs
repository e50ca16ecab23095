// Stand-in for the game's Hud and InventoryGui: the crosshair hover label, the build piece info
// (name, description, requirement rows) and the stamina bar flash.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public Transform[] m_requirementItems = new Transform[0];
    public bool m_pieceSelectionVisible;
    public int m_staminaFlashes;

    public void Awake() { instance = this; }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsPieceSelectionVisible() { return instance != null && instance.m_pieceSelectionVisible; }

    public void StaminaBarEmptyFlash() { m_staminaFlashes++; }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        UpdateCrosshair(player, 0f);
        if (player.InPlaceMode()) SetupPieceInfo(player.GetSelectedPiece());
    }

    // Writes the hovered object's text into the hover label.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        if (m_hoverName == null) return;
        GameObject hover = player == null ? null : player.GetHoverObject();
        Hoverable hoverable = hover == null ? null : hover.GetComponentInParent<Hoverable>();
        m_hoverName.text = hoverable == null ? "" : Localization.instance.Localize(hoverable.GetHoverText());
    }

    // Shows the piece's name, description and one requirement row per resource.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        if (m_buildSelection != null) m_buildSelection.text = piece == null ? "" : Localization.instance.Localize(piece.m_name);
        if (m_pieceDescription != null) m_pieceDescription.text = piece == null ? "" : Localization.instance.Localize(piece.m_description);
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            Piece.Requirement req = piece != null && i < piece.m_resources.Length ? piece.m_resources[i] : null;
            if (req == null) { if (m_requirementItems[i] != null) m_requirementItems[i].gameObject.SetActive(false); continue; }
            InventoryGui.SetupRequirement(m_requirementItems[i], req, Player.m_localPlayer, false, 0, 1);
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    // Fills one requirement row ("name amount/have") and says whether the player has enough.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        if (req == null || req.m_resItem == null) return false;
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        int amount = req.GetAmount(quality) * craftMultiplier;
        int have = player == null ? 0 : player.GetInventory().CountItems(name);
        if (elementRoot != null)
        {
            elementRoot.gameObject.SetActive(true);
            TMP_Text label = elementRoot.GetComponentInChildren<TMP_Text>();
            if (label != null) label.text = Localization.instance.Localize(name) + " " + amount + "/" + have;
        }
        return have >= amount;
    }
}

// Stand-in for the game's InventoryGrid: one inventory's grid of slots in the inventory window.
public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;

    public Inventory GetInventory() { return m_inventory; }

    // Drops a dragged item on a slot of this grid: moves amount of it there from its inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null) return false;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

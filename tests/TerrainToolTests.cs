using System.Linq;
using CyriBex.Core;
using CyriBex.Farming;
using CyriBex.Farming.Example;
using UnityEngine;
using Xunit;
using static PluginStartTests;

[Collection("Started plug-in")]
public class TerrainToolTests
{
    static Setting<string> Mode => (Setting<string>)Settings.Find("farming.terrain_tool");
    static ButtonSetting Undo => (ButtonSetting)Settings.Find("farming.terrain_undo");
    static Player Me => ExampleHost.LocalPlayer;
    static int Stone => Me.GetInventory().GetAllItems().Where(item => item.m_shared.m_name == "$item_stone").Sum(item => item.m_stack);

    /// <summary>One hoe stroke of the levelling piece aimed lift above the ground at (x, z), as the player's attack makes it.</summary>
    static void Stroke(float x, float z, float lift = 0f)
    {
        ItemDrop.ItemData hoe = Me.GetInventory().GetAllItems().First(item => item.m_shared.m_name == "$item_hoe");
        Me.EquipItem(hoe);
        Piece level = hoe.m_shared.m_buildPieces.m_pieces.First(go => go.name == "mud_road").GetComponent<Piece>();
        hoe.m_shared.m_buildPieces.SetSelectedPiece(level);
        Me.m_aimValid = true;
        Me.m_aimPoint = new Vector3(x, Height(x, z) + lift, z);
        Me.m_stamina = Me.m_maxStamina;
        Me.UpdatePlacement(false, 0.02f);
        Me.TryPlacePiece(level);
        Frames(2);
    }

    static float Height(float x, float z)
    {
        Heightmap.FindHeightmap(new Vector3(x, 0f, z)).GetWorldHeight(new Vector3(x, 0f, z), out float y);
        return y;
    }

    static void Done() { Mode.Value = "Native"; Me.m_rightItem = null; Me.m_aimValid = false; Me.UpdatePlacement(false, 0.02f); }

    [Fact]
    public void HoeModes_LowerResetAndRampTheGroundNativeLevelsAsTheGameAndAModeChangeDropsTheRampStart()
    {
        Vector3 at = Ground(-2300f, -2300f);
        float x = at.x, z = at.z, generated = Heightmap.s_baseHeight(x + 3f, z);
        try
        {
            Mode.Value = "Lower";
            Stroke(x + 3f, z);
            Stroke(x + 3f, z);
            Assert.Equal(generated - 1f, Height(x + 3f, z), 3);
            Mode.Value = "Ramp";
            Stroke(x - 3f, z);
            Mode.Value = "Lower";
            Mode.Value = "Ramp";
            // The start was dropped: this stroke only sets a new one.
            Stroke(x + 3f, z);
            Assert.Equal(at.y, Height(x, z), 3);
            Stroke(x - 3f, z);
            Assert.Equal((Height(x - 3f, z) + Height(x + 3f, z)) / 2f, Height(x, z), 2);
            Mode.Value = "Reset";
            Stroke(x + 3f, z);
            Assert.Equal(generated, Height(x + 3f, z), 3);
            Mode.Value = "Native";
            float ramp = Height(x, z);
            Stroke(x, z, 1f);
            Assert.Equal(ramp + 1f, Height(x, z), 3);
        }
        finally { Done(); }
    }

    [Fact]
    public void UndoButton_RestoresTheLastEditAndReturnsItsStone()
    {
        Vector3 at = Ground(-2300f, -2150f);
        int stone = Stone;
        try
        {
            Mode.Value = "Lower";
            Stroke(at.x, at.z);
            Assert.Equal((at.y - 0.5f, stone - 1), (Height(at.x, at.z), Stone));
            Assert.True(Undo.Press());
            Frames(2);
            Assert.Equal((at.y, stone), (Height(at.x, at.z), Stone));
        }
        finally { Done(); }
    }
}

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

    /// <summary>The host's world save, made while this process plays the client, then the client's next checks.</summary>
    static void SaveWorldAndWait()
    {
        ZNet.instance.m_isServer = true;
        ZNet.instance.SaveWorld(false);
        ZNet.instance.m_isServer = false;
        for (int tick = 0; tick < 10; tick++) EngineLoop.Tick(0.5f);
    }

    [Fact]
    public void ClientStroke_GoesToTheHostThroughTheLinkHoldsItsStoneUntilTheSavedReceiptAndUndoesThroughTheHost()
    {
        Vector3 at = Ground(-2100f, -2100f);
        Frames(1);
        ZNet net = ZNet.instance;
        var atHost = new ZNetPeer(new ZLoopbackSocket("client.example"), false) { m_uid = 7, m_characterID = Me.GetZDOID() };
        var atClient = new ZNetPeer(new ZLoopbackSocket("host.example"), true) { m_uid = 8 };
        ZNetPeer.Link(atHost, atClient);
        int stone = Stone;
        int receipts = "miteren.cyribex.terrain.receipts.v1".GetStableHashCode();
        try
        {
            net.OnNewConnection(atHost);
            net.m_isServer = false;
            net.OnNewConnection(atClient);
            Mode.Value = "Lower";
            Stroke(at.x, at.z);
            ItemDrop.ItemData held = Me.GetInventory().GetAllItems().First(item => item.m_shared.m_name == "$item_stone");
            // The host applied the edit; the stone stays in the bag, held for the debt.
            Assert.False(Me.DropItem(Me.GetInventory(), held, held.m_stack));
            Assert.Equal((at.y - 0.5f, stone, stone - 1), (Height(at.x, at.z), Stone, Me.GetInventory().CountItems("$item_stone")));
            SaveWorldAndWait();
            // The saved world keeps the receipt, so the host bills the debt and the client pays it.
            Assert.Contains(ZDOMan.instance.m_saveData, zdo => zdo.GetByteArray(receipts) != null);
            Assert.Equal(stone - 1, Stone);
            // Once the host has the payment's acknowledgement, the undo returns the paid stone.
            Assert.True(Undo.Press());
            SaveWorldAndWait();
            Assert.Equal((at.y, stone), (Height(at.x, at.z), Stone));
        }
        finally { net.m_isServer = true; net.Disconnect(atHost); net.Disconnect(atClient); Done(); }
    }
}

/*
 * Drives the terrain tool end to end through the local player's hoe, checks ground height and
 * stone count afterwards, then pins the pure ramp, edit and payment rules with fixed values.
 * Stroke equips the hoe, selects the levelling piece, aims and clicks; Height reads the resulting
 * heightmap; Done puts the shared mode setting, held item and aim back to neutral and runs in the
 * finally blocks, because every test shares one started plug-in, player and world. AsClient and
 * SaveWorldAndWait let this one process act as a client linked to its own host and replay the
 * host's world save.
 */
using System.Linq;
using CyriBex.Core;
using CyriBex.Farming;
using CyriBex.Farming.Example;
using UnityEngine;
using Xunit;
using static PluginStartTests;

/// <summary>
/// Tests in one xUnit collection do not run in parallel, which the shared player, settings and
/// world depend on.
/// </summary>
[Collection("Started plug-in")]
public class TerrainToolTests
{
    static Setting<string> Mode => (Setting<string>)Settings.Find("farming.terrain_tool");
    static ButtonSetting Undo => (ButtonSetting)Settings.Find("farming.terrain_undo");
    static Player Me => ExampleHost.LocalPlayer;
    /// <summary>
    /// Sums stack sizes over every stone item in the bag, so split stacks give one total.
    /// </summary>
    static int Stone => Me.GetInventory().GetAllItems().Where(item => item.m_shared.m_name == "$item_stone").Sum(item => item.m_stack);

    /// <summary>One hoe stroke of the levelling piece aimed lift above the ground at (x, z), as the player's attack makes it.</summary>
    static void Stroke(float x, float z, float lift = 0f)
    {
        ItemDrop.ItemData hoe = Item("$item_hoe");
        Me.EquipItem(hoe);
        // The levelling piece is found by its prefab name; First throws if the hoe's piece table
        // lacks it.
        Piece level = hoe.m_shared.m_buildPieces.m_pieces.First(go => go.name == "mud_road").GetComponent<Piece>();
        hoe.m_shared.m_buildPieces.SetSelectedPiece(level);
        // Forcing a valid aim and full stamina keeps the stroke from failing on aim or stamina, so
        // each assertion sees only the tool's own rules.
        Me.m_aimValid = true;
        // Lift raises the aim above the ground; the Native case expects the ground to follow the
        // aim up by exactly that lift.
        Me.m_aimPoint = new Vector3(x, Height(x, z) + lift, z);
        Me.m_stamina = Me.m_maxStamina;
        Me.UpdatePlacement(false, 0.02f);
        Click(Me);
        Frames(2);
    }

    static float Height(float x, float z)
    {
        // Only x and z matter for the lookup, so the probe is taken at height zero; the out value
        // is the current world height there.
        Heightmap.FindHeightmap(new Vector3(x, 0f, z)).GetWorldHeight(new Vector3(x, 0f, z), out float y);
        return y;
    }

    /// <summary>
    /// Clearing the held item and aim and refreshing placement leaves later tests without a
    /// selected piece.
    /// </summary>
    static void Done() { Mode.Value = "Native"; Me.m_rightItem = null; Me.m_aimValid = false; Me.UpdatePlacement(false, 0.02f); }

    [Fact]
    public void HoeModes_LowerResetAndRampTheGroundNativeLevelsAsTheGameAndAModeChangeDropsTheRampStart()
    {
        Vector3 at = Ground(-2300f, -2300f);
        // The generated height is the reference that Lower subtracts from and Reset returns to.
        float x = at.x, z = at.z, generated = Heightmap.s_baseHeight(x + 3f, z);
        try
        {
            Mode.Value = "Lower";
            Stroke(x + 3f, z);
            Stroke(x + 3f, z);
            // Each Lower stroke takes 0.5 m off, so two strokes leave the ground 1 m below the
            // generated height.
            Assert.Equal(generated - 1f, Height(x + 3f, z), 3);
            Mode.Value = "Ramp";
            Stroke(x - 3f, z);
            Mode.Value = "Lower";
            Mode.Value = "Ramp";
            // The start was dropped: this stroke only sets a new one.
            Stroke(x + 3f, z);
            // With no completed ramp the centre keeps its starting height.
            Assert.Equal(at.y, Height(x, z), 3);
            Stroke(x - 3f, z);
            // The second end completes the ramp, whose midpoint sits at the mean of its two end
            // heights, to two decimal places.
            Assert.Equal((Height(x - 3f, z) + Height(x + 3f, z)) / 2f, Height(x, z), 2);
            Mode.Value = "Reset";
            Stroke(x + 3f, z);
            // Reset restores the generated height at x + 3 despite the Lower and ramp edits made
            // there.
            Assert.Equal(generated, Height(x + 3f, z), 3);
            Mode.Value = "Native";
            float ramp = Height(x, z);
            // Native levels to the aim point, so aiming 1 m above the ramp's midpoint raises it by
            // 1 m.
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
            // One Lower stroke costs one stone and takes 0.5 m off.
            Assert.Equal((at.y - 0.5f, stone - 1), (Height(at.x, at.z), Stone));
            // A dead player cannot start an edit, so the button is off.
            Me.m_health = 0f;
            Assert.False(Undo.Press());
            Me.m_health = 100f;
            // Back at full health the press is accepted, and two frames later both height and
            // stone are back.
            Assert.True(Undo.Press());
            Frames(2);
            Assert.Equal((at.y, stone), (Height(at.x, at.z), Stone));
        }
        finally { Me.m_health = 100f; Done(); }
    }

    /// <summary>The host's world save, made while this process plays the client, then the client's next checks.</summary>
    static void SaveWorldAndWait()
    {
        // The server flag is raised only around the save, so the process returns at once to
        // playing the client.
        ZNet.instance.m_isServer = true;
        ZNet.instance.SaveWorld(false);
        ZNet.instance.m_isServer = false;
        // Ten ticks of 0.5 s give the client 5 s of simulated time for its follow-up checks.
        for (int tick = 0; tick < 10; tick++) EngineLoop.Tick(0.5f);
    }

    /// <summary>Plays the client of a host in this same process: a linked pair of peers, ZNet no longer the server.</summary>
    static void AsClient(System.Action play)
    {
        ZNet net = ZNet.instance;
        // The host-side peer carries the local player's character id, so the host sees the player
        // as connected through it; the uids just tell the two peers apart.
        var atHost = new ZNetPeer(new ZLoopbackSocket("client.example"), false) { m_uid = 7, m_characterID = Me.GetZDOID() };
        var atClient = new ZNetPeer(new ZLoopbackSocket("host.example"), true) { m_uid = 8 };
        ZNetPeer.Link(atHost, atClient);
        try
        {
            net.OnNewConnection(atHost);
            // The first connection is registered while the process is still the server, the second
            // after the flag drops, so each end of the link is set up from its own side.
            net.m_isServer = false;
            net.OnNewConnection(atClient);
            // The host takes one quote from a player in 0.75 s.
            EngineLoop.Tick(1f);
            play();
        }
        finally { net.m_isServer = true; net.Disconnect(atHost); net.Disconnect(atClient); Done(); }
    }

    [Fact]
    public void ClientStroke_GoesToTheHostThroughTheLinkHoldsItsStoneUntilTheSavedReceiptAndUndoesThroughTheHost()
    {
        Vector3 at = Ground(-2100f, -2100f);
        Frames(1);
        int stone = Stone;
        // Stable hash of the receipts name, used as the key for receipt byte arrays on saved
        // objects.
        int receipts = "miteren.cyribex.terrain.receipts.v1".GetStableHashCode();
        AsClient(() =>
        {
            Mode.Value = "Lower";
            Stroke(at.x, at.z);
            ItemDrop.ItemData held = Item("$item_stone");
            // The host applied the edit; the stone stays in the bag, held for the debt.
            Assert.False(Me.DropItem(Me.GetInventory(), held, held.m_stack));
            // The bag total still includes the held stone while CountItems reports one fewer, and
            // the ground is already 0.5 m lower.
            Assert.Equal((at.y - 0.5f, stone, stone - 1), (Height(at.x, at.z), Stone, Me.GetInventory().CountItems("$item_stone")));
            SaveWorldAndWait();
            // The saved world keeps the receipt, so the host bills the debt and the client pays it.
            Assert.Contains(ZDOMan.instance.m_saveData, zdo => zdo.GetByteArray(receipts) != null);
            // After the save the debt has been billed and paid, so the bag total is finally one
            // stone lower.
            Assert.Equal(stone - 1, Stone);
            // Once the host has the payment's acknowledgement, the undo returns the paid stone.
            Assert.True(Undo.Press());
            SaveWorldAndWait();
            Assert.Equal((at.y, stone), (Height(at.x, at.z), Stone));
        });
    }

    [Fact]
    public void ClientModes_LowerRampAndResetThroughTheHostWhenBuildingIsFree()
    {
        Vector3 at = Ground(-2100f, -2400f);
        Frames(1);
        float x = at.x, z = at.z, generated = Heightmap.s_baseHeight(x + 3f, z);
        int stone = Stone;
        // With building free, the final check expects the starting stone count after three client
        // strokes; the finally removes the key so later tests pay again.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
        try
        {
            AsClient(() =>
            {
                Mode.Value = "Lower";
                Stroke(x + 3f, z);
                Assert.Equal(generated - 0.5f, Height(x + 3f, z), 3);
                // A second of engine time exceeds the host's 0.75 s quote interval, so the next
                // stroke gets a fresh quote.
                EngineLoop.Tick(1f);
                Mode.Value = "Ramp";
                Stroke(x - 3f, z);
                Stroke(x + 3f, z);
                Assert.Equal((Height(x - 3f, z) + Height(x + 3f, z)) / 2f, Height(x, z), 2);
                EngineLoop.Tick(1f);
                Mode.Value = "Reset";
                Stroke(x + 3f, z);
                // Reset brings x + 3 back to the generated height, and no stone has been spent.
                Assert.Equal((generated, stone), (Height(x + 3f, z), Stone));
            });
        }
        finally { ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost); }
    }

    [Fact]
    public void HostStroke_IsChargedInStoneAndRefusedWhenTheBagHasNone()
    {
        Vector3 at = Ground(-2450f, -2450f);
        int stone = Stone;
        var taken = new System.Collections.Generic.List<ItemDrop.ItemData>();
        try
        {
            Mode.Value = "Lower";
            Stroke(at.x, at.z);
            Assert.Equal((at.y - 0.5f, stone - 1), (Height(at.x, at.z), Stone));
            // Stone stacks are collected first, then removed from the item list, and restored in
            // finally, leaving the bag without stone for the second stroke.
            taken.AddRange(Me.GetInventory().GetAllItems().Where(item => item.m_shared.m_name == "$item_stone"));
            Me.GetInventory().GetAllItems().RemoveAll(taken.Contains);
            Stroke(at.x, at.z);
            // With no stone the stroke is refused and the ground stays at the single lowered
            // height.
            Assert.Equal(at.y - 0.5f, Height(at.x, at.z));
        }
        finally { Me.GetInventory().GetAllItems().AddRange(taken); Done(); }
    }

    [Fact]
    public void RampRules_KeepTheRunWithinTwoToTwelveMetresAtHalfSlopeAndTheHeightOnTheStrip()
    {
        // The arguments fit a 6 by 8 offset, a 10 m run, with a 5 m rise: exactly half slope
        // passes and 5.1 fails, while runs of about 1.41 m and 12.04 m fall outside 2 to 12 m.
        Assert.True(TerrainToolRules.ValidRamp(6f, 8f, 5f));
        Assert.False(TerrainToolRules.ValidRamp(6f, 8f, 5.1f));
        Assert.False(TerrainToolRules.ValidRamp(1f, 1f, 0f));
        Assert.False(TerrainToolRules.ValidRamp(12f, 1f, 0f));
        Assert.True(TerrainToolRules.TryRampHeight(10f, 0f, 5f, 1f, 0f, 4f, 1f, out float height));
        Assert.Equal(2f, height);
        // Moving the fourth argument to 1.5 or the third to 11 puts the point off the strip, so no
        // height is produced.
        Assert.False(TerrainToolRules.TryRampHeight(10f, 0f, 5f, 1.5f, 0f, 4f, 1f, out _));
        Assert.False(TerrainToolRules.TryRampHeight(10f, 0f, 11f, 0f, 0f, 4f, 1f, out _));
        // -8 is still within native depth, and a delta of -11 clamps to that -8.
        Assert.Equal((true, -8f), (TerrainToolRules.WithinNativeDepth(-8f), TerrainToolRules.ClampDelta(-11f)));
    }

    [Fact]
    public void EditRules_ReportRefusalsInOrderCountWorkUnitsAndUndoOnlyAnUnchangedVersion()
    {
        // Refusals come in order: Authority first, then Limit, then Protected, then Cost, so a
        // faulty edit reports the earliest that applies.
        Assert.Equal(TerrainToolRules.Refusal.Authority, TerrainToolRules.Validate(false, 0, 0, false, false));
        Assert.Equal(TerrainToolRules.Refusal.Limit, TerrainToolRules.Validate(true, 385, 1, false, false));
        Assert.Equal(TerrainToolRules.Refusal.Limit, TerrainToolRules.Validate(true, 10, 5, true, true));
        Assert.Equal(TerrainToolRules.Refusal.Protected, TerrainToolRules.Validate(true, 10, 1, false, false));
        Assert.Equal(TerrainToolRules.Refusal.Cost, TerrainToolRules.Validate(true, 10, 1, true, false));
        // Work units are blocks of sixteen rounded up: 16 gives 1, 17 gives 2, 384 gives 24, so
        // 385 above is just past the limit.
        Assert.Equal((1, 2, 24), (TerrainToolRules.WorkUnits(16), TerrainToolRules.WorkUnits(17), TerrainToolRules.WorkUnits(384)));
        var edited = new TerrainToolRules.Version(4, 1, 2);
        // Undo needs the version to match in all three parts; SameTerrain ignores the middle part
        // but not the first.
        Assert.True(TerrainToolRules.CanUndo(true, true, true, edited, new TerrainToolRules.Version(4, 1, 2)));
        Assert.False(TerrainToolRules.CanUndo(true, true, true, edited, new TerrainToolRules.Version(4, 2, 2)));
        Assert.True(TerrainToolRules.SameTerrain(edited, new TerrainToolRules.Version(4, 2, 2)));
        Assert.False(TerrainToolRules.SameTerrain(edited, new TerrainToolRules.Version(5, 1, 2)));
        // With zero operations the undo control is off; Ramp maps to mode index 3.
        var empty = TerrainToolRules.Controls("$piece_levelground", "Ramp", true, 0);
        Assert.Equal((true, 3, false), (empty.Level, empty.SelectedMode, empty.Undo));
        Assert.Equal(5, TerrainToolRules.Controls("$piece_levelground", "Ramp", true, 7).Operations);
    }

    [Fact]
    public void PaymentRules_WriteSortedReceiptsMatchWhatWasPaidAndRefundOnlyARefusedEditOrASavedUndo()
    {
        var bill = new System.Collections.Generic.Dictionary<string, int>();
        // Each cost adds amount times count, Wood 2 × 3 = 6 and Stone 1 × 2 = 2; a further Stone
        // charge of 25 is refused.
        Assert.True(TerrainPaymentRules.AddCost(bill, "Wood", 2, 3));
        Assert.True(TerrainPaymentRules.AddCost(bill, "Stone", 1, 2));
        Assert.False(TerrainPaymentRules.AddCost(bill, "Stone", 1, 25));
        // The receipt starts with the given 0 and lists entries in name order, each as name
        // length, name and total, so Stone (5) precedes Wood (4).
        Assert.Equal("0;5:Stone:2;4:Wood:6;", TerrainPaymentRules.Receipt(0, bill));
        // An undo needs the paid amounts per name to sum to the receipt: 2 + 3 = 5 Wood matches, 4
        // does not.
        Assert.True(TerrainPaymentRules.CanUndo("0;4:Wood:5;", new[] { ("Wood", 2), ("Wood", 3) }));
        Assert.False(TerrainPaymentRules.CanUndo("0;4:Wood:5;", new[] { ("Wood", 4) }));
        Assert.False(TerrainPaymentRules.Matches("", ""));
        Assert.True(TerrainPaymentRules.CanSettle(true, TerrainPaymentRules.Outcome.UndoneSaved));
        Assert.False(TerrainPaymentRules.CanSettle(false, TerrainPaymentRules.Outcome.Undone));
        Assert.False(TerrainPaymentRules.Final(TerrainPaymentRules.Outcome.Applied));
        Assert.True(TerrainPaymentRules.RefundEdit(TerrainPaymentRules.Outcome.Refused));
        Assert.False(TerrainPaymentRules.RefundEdit(TerrainPaymentRules.Outcome.AppliedSaved));
        Assert.False(TerrainPaymentRules.RefundUndo(TerrainPaymentRules.Outcome.Undone));
        // A missing receipt reads as Refused, or as Unknown once the third flag is set.
        Assert.Equal(TerrainPaymentRules.Outcome.Refused, TerrainPaymentRules.MissingReceipt(true, false, false));
        Assert.Equal(TerrainPaymentRules.Outcome.Unknown, TerrainPaymentRules.MissingReceipt(true, false, true));
        var ticket = System.Guid.NewGuid();
        Assert.True(TerrainPaymentRules.CanCommit(ticket, ticket, true, 10f, 10f));
        // Commit fails once the first amount exceeds the second, 10.1 against 10.
        Assert.False(TerrainPaymentRules.CanCommit(ticket, ticket, true, 10.1f, 10f));
    }
}

using System.Linq;
using CyriBex.Core;
using CyriBex.Farming;
using CyriBex.Farming.Example;
using CyriBex.UI;
using UnityEngine;
using Xunit;
using static PluginStartTests;

[Collection("Started plug-in")]
public class GridKeysAndHarvestTests
{
    static T Find<T>(string key) => (T)(object)Settings.Find("farming." + key);

    /// <summary>Holds the cultivator with the carrot selected, aiming at the point, for the action; then puts it away.</summary>
    static void Planting(Vector3 at, System.Action action)
    {
        Player player = ExampleHost.LocalPlayer;
        ItemDrop.ItemData tool = player.GetInventory().GetAllItems().First(item => item.m_shared.m_name == "$item_cultivator");
        player.EquipItem(tool);
        tool.m_shared.m_buildPieces.SetSelectedPiece(tool.m_shared.m_buildPieces.m_pieces[0].GetComponent<Piece>());
        player.m_aimValid = true;
        player.m_aimPoint = at;
        try { Frames(1); action(); }
        finally { player.m_aimValid = false; player.m_rightItem = null; Frames(1); }
    }

    static void Key(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.Press(key);
        Frames(1);
        foreach (KeyCode key in keys) Input.Release(key);
    }

    [Fact]
    public void PlantingKeys_ResizeAndToggleThroughThePlayersUpdateAndTheHintsShowTheBoundKeys()
    {
        var rows = Find<Setting<float>>("plant_rows");
        var grid = Find<Setting<bool>>("plant_grid");
        float rowsWas = rows.Value;
        try
        {
            Planting(Ground(-2300f, 2300f), delegate
            {
                Key(KeyCode.RightControl, KeyCode.DownArrow);
                Assert.Equal(rowsWas - 1f, rows.Value);
                // The controller bind raises them again, and the pad button held beside it is swallowed.
                ZInput.Press("JoyDPadUp");
                Input.Press(KeyCode.JoystickButton4);
                try
                {
                    Assert.True(ZInput.GetButton("JoyDPadUp"));
                    Key(KeyCode.UpArrow);
                    Assert.Equal(rowsWas, rows.Value);
                    Input.Press(KeyCode.UpArrow);
                    Assert.False(ZInput.GetButton("JoyDPadUp"));
                }
                finally { Input.Release(KeyCode.JoystickButton4); Input.Release(KeyCode.UpArrow); ZInput.Release("JoyDPadUp"); ZInput.NextFrame(); }
                Key(KeyCode.F4);
                Assert.False(grid.Value);
                Key(KeyCode.F4);
                Assert.True(grid.Value);
                Assert.Contains(KeyHints.Current()[0], row => row[0] == "RightControl+Up/RightControl+Down" && row[1] == "Rows");
            });
        }
        finally { rows.Value = rowsWas; grid.Value = true; }
    }
}

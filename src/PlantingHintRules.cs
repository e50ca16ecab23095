namespace CyriBex.Farming;

using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;

// The Farming kit hints for planting. The keys rebind, so their combos come from the live bindings,
// not from frozen text.
public static class PlantingHintRules
{
    public static bool Show(bool planting, bool cultivator, bool keyboard, bool menu, bool blocked)
    { return planting && cultivator && keyboard && !menu && !blocked; }

    public static readonly KeyHint[] Keyboard =
    {
        KeyHint.Bound("farming.plant_rows_up_key", "More rows"),
        KeyHint.Bound("farming.plant_rows_down_key", "Fewer rows"),
        KeyHint.Bound("farming.plant_columns_up_key", "More columns"),
        KeyHint.Bound("farming.plant_columns_down_key", "Fewer columns"),
        KeyHint.Bound("farming.plant_replant_key", "Replant"),
        KeyHint.Bound("farming.plant_snap_key", "Snap"),
        KeyHint.Bound("farming.plant_grid_key", "Grid"),
        KeyHint.Bound("farming.plant_spread_key", "Spread"),
        KeyHint.Bound("farming.plant_rotation_key", "Rotation"),
    };

    static readonly KeyHint[] Placement =
    {
        KeyHint.Native("Attack", "Place"),
        KeyHint.Native("BuildMenu", "Build menu"),
    };

    public static string Pair(string increase, string decrease)
    {
        var up = Compact(increase);
        var down = Compact(decrease);
        if (up.Length == 0 || down.Length == 0)
        {
            // With one side unbound the other stands alone, and with neither the result is empty,
            // which Rows drops.
            return up.Length != 0 ? up : down;
        }

        // When both combos share everything up to the last space, the shared head is written once.
        var space = up.LastIndexOf(' ');
        // The shared head is cut at the last space of the increase combo, so "A B Up" and "A B
        // Down" give "A B Up/Down".
        if (space >= 0 && down.StartsWith(up.Substring(0, space + 1), StringComparison.Ordinal))
        {
            down = down.Substring(space + 1);
        }

        return up + "/" + down;
    }

    // The rows and columns hint shortens the arrows, so `Shift+UpArrow` reads `Shift+Up`.
    static string Compact(string combo)
    {
        return KeyHintMath.Cap(combo).Replace("UpArrow", "Up").Replace("DownArrow", "Down").Replace("LeftArrow", "Left").Replace("RightArrow", "Right");
    }

    // Two groups: the placement hints with rows and columns, then the rest. Rows and columns pair into
    // one row when both are bound, and a pair with neither bound drops away. When one of the pair is
    // unbound the row keeps just the other key, named from its own action. The rest get a row each.
    public static List<string[]>[] Rows(Func<string, string> lookup)
    {
        var rows = KeyHintMath.Format(Placement, lookup);
        var others = new List<string[]>();
        // Steps over the first four entries as increase and decrease pairs, so Keyboard must keep
        // rows up, rows down, columns up and columns down first, in that order.
        for (var i = 0; i < 4; i += 2)
        {
            var increase = lookup(Keyboard[i].BindId);
            var decrease = lookup(Keyboard[i + 1].BindId);
            var pair = Pair(increase, decrease);
            if (pair.Length > 0)
            {
                // An unbound increase names the row after the decrease action, and the other way
                // round.
                var kind = string.IsNullOrEmpty(increase) ? Keyboard[i + 1].Label
                    : string.IsNullOrEmpty(decrease) ? Keyboard[i].Label
                    : i == 0 ? Lang.T("farming.rows", "Rows") : Lang.T("farming.columns", "Columns");
                rows.Add(new[] { pair, kind });
            }
        }

        // Entries from index 4 on are never paired.
        for (var i = 4; i < Keyboard.Length; i++)
        {
            others.AddRange(KeyHintMath.Format(new[] { Keyboard[i] }, lookup));
        }

        return new[] { rows, others };
    }
}

// Which hints show is Farming's business: they only mean anything on the planting cultivator, and
// only with the keyboard. The fences when typing or in a menu keep them off the chat and the console.
internal static class PlantingHints
{
    internal static void Init()
    { KeyHints.ReplaceBuildHints(Applies, PlantingHintRules.Rows); }

    static bool Applies()
    {
        // With no local player or no right-hand item the table is null, which never counts as the
        // cultivator.
        var table = Player.m_localPlayer?.GetRightItem()?.m_shared?.m_buildPieces;
        // The arguments follow the order of Show, so the piece selection fills menu and any open
        // window or text entry fills blocked.
        return PlantingHintRules.Show(
            GridPlanting.On,
            table != null && table == WildPlants.CultivatorTable(),
            !ZInput.IsGamepadActive(),
            Hud.IsPieceSelectionVisible(),
            WindowInput.AnyWindowOpen || Keys.TextInputActive || KitTextField.Typing);
    }
}

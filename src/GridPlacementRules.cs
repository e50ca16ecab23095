using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming
{
    // The rules that decide whether a grid is placed. Pure, and named after
    // the decisions they make.

    public static class GridPlacementRules
    {
        // Whether the anchor the pointer named is close enough. A distance that
        // could not be measured never says yes.
        public static bool AnchorInReach(float distance, float reach)
        {
            // A distance equal to the reach is out of reach.
            return !float.IsNaN(distance) && distance < reach;
        }

        // Whether a grid is attempted at all: only with the anchor in reach.
        public static bool Attempts(bool anchorInReach)
        {
            return anchorInReach;
        }

        // Whether the grid path runs in full this time: switched on, not
        // limited to whole grids, after the game's own placing ran, with more
        // than one cell and the anchor in reach.
        public static bool Partial(bool enabled, bool wholeOnly, bool nativeRan,
                                   int cells, bool anchorInReach)
        {
            // A single cell never takes this path, whatever the other flags.
            return enabled && !wholeOnly && nativeRan && cells > 1 && Attempts(anchorInReach);
        }
    }
}

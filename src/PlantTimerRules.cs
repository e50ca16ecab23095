/*
 * Keeps the list of pickable names that the plant timer grows, and answers whether a given name is
 * one of them by a case-insensitive scan of that list.
 */
using System;

namespace CyriBex.Farming
{
    /// <summary>
    /// Pure rules under plant timing: the edible pickable prefab list and the timed-pickable check.
    /// Lives beside <see cref="WildPickableRules"/> (wild pickable rules) and
    /// <see cref="PlantTuningRules"/> (configured clamps).
    /// </summary>
    public static class PlantTimerRules
    {
        // Whether the plant timer grows a pickable of this name.
        public static bool Timed(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
                return false;
            for (int i = 0; i < Edible.Length; i++)
                if (string.Equals(Edible[i], prefab, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Includes every Flora pickable, so each of them is timed, plus further names, such as the
        /// vines, that are not in the flora table.
        /// </summary>
        public static readonly string[] Edible =
        {
            "RaspberryBush",
            "BlueberryBush",
            "CloudberryBush",
            "LingonberryBush",
            "Pickable_Mushroom",
            "Pickable_Mushroom_yellow",
            "Pickable_Mushroom_blue",
            "Pickable_SmokePuff",
            "Pickable_Mushroom_JotunPuffs",
            "Pickable_Mushroom_Magecap",
            "Pickable_Thistle",
            "Pickable_Dandelion",
            "Pickable_Fiddlehead",
            "Pickable_Barley_Wild",
            "Pickable_Flax_Wild",
            "VineGreen",
            "VineAsh"
        };
    }
}

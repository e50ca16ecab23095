using System;

namespace CyriBex.Farming
{
    /// <summary>
/// Pure rules under plant timing: the edible pickable prefab list and the timed-blob check.
/// Lives beside <see cref="WildPickableRules"/> (wild blob rules) and
/// <see cref="PlantTuningRules"/> (configured clamps).
/// </summary>
    public static class PlantTimerRules
    {
        /// <summary>
        /// The vanilla wild pickable prefabs whose growth is timed, matched by exact prefab name.
        /// </summary>
        public static readonly string[] Edible =
        {
            "RaspberryBush", "BlueberryBush", "CloudberryBush", "LingonberryBush",
            "Pickable_Mushroom", "Pickable_Mushroom_yellow", "Pickable_Mushroom_blue",
            "Pickable_SmokePuff", "Pickable_Mushroom_JotunPuffs", "Pickable_Mushroom_Magecap",
            "Pickable_Thistle", "Pickable_Dandelion", "Pickable_Fiddlehead",
            "Pickable_Barley_Wild", "VineGreen", "VineAsh"
        };

        /// <summary>True when a prefab is in the <see cref="Edible"/> list, ignoring case.</summary>
        public static bool Timed(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            for (int i = 0; i < Edible.Length; i++)
                if (string.Equals(Edible[i], prefab, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}

namespace CyriBex.Farming
{
    /// <summary>Pure rule for when the planting keys (grid resize and toggles) act.</summary>
    public static class FarmingKeyRules
    {
        /// <summary>Only with the cultivator out, a crop selected and the player placing, and
        /// never while a window is open or text is being typed.</summary>
        public static bool Active(bool cultivator, bool crop, bool placing, bool windowOpen, bool typing)
        {
            return cultivator && crop && placing && !windowOpen && !typing;
        }
    }
}

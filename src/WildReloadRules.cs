namespace CyriBex.Farming
{
    /// <summary>
    /// Pure rules for rebuilding planted wild plants when they load: which runtime parts a
    /// marked copy lacks, and the prefab name behind an instance name.
    /// </summary>
    public static class WildReloadRules
    {
        private const string CloneSuffix = "(Clone)";

        /// <summary>The instance name without "(Clone)" and the spaces before it, so
        /// "Bush (Clone)" gives "Bush". Null stays null.</summary>
        public static string PrefabOf(string name)
        {
            if (name == null) return null;
            int clone = name.IndexOf(CloneSuffix, System.StringComparison.Ordinal);
            return clone < 0 ? name : name.Substring(0, clone).TrimEnd();
        }

        /// <summary>Whether the placed-small marker is set (MarkSmall writes 1).</summary>
        public static bool PlacedSmall(int marker)
        {
            return marker == 1;
        }

        /// <summary>A copy planted through the module (non-zero marker) without its Piece.</summary>
        public static bool NeedsPiece(int marked, bool hasPiece)
        {
            return marked != 0 && !hasPiece;
        }

        /// <summary>A copy planted through the module (non-zero marker) without its WildPlant.</summary>
        public static bool NeedsWildPlant(int marked, bool hasWildPlant)
        {
            return marked != 0 && !hasWildPlant;
        }
    }
}

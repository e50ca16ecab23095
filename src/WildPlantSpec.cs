namespace CyriBex.Farming
{
    /// <summary>
    /// One wild plant entry, pairing a placed pickable prefab with the item it gives,
    /// its cost and whether it counts as debris.
    /// </summary>
    public sealed class WildPlantSpec
    {
        public readonly string Pickable;
        public readonly string Item;
        public readonly int Cost;
        public readonly bool Debris;
        /// <summary>
        /// Debris defaults to false. Cost is stored as given, with no range check.
        /// </summary>
        public WildPlantSpec(string pickable, string item, int cost, bool debris = false)
        {
            Pickable = pickable; Item = item; Cost = cost; Debris = debris;
        }
    }
}

namespace CyriBex.Farming
{
    /// <summary>
    /// One scanned harvest candidate, copied out of the world by AreaHarvest so that
    /// AreaHarvestRules can judge it without touching game objects.
    /// </summary>
    public struct HarvestNode
    {
        // Prefab name, compared ordinally with the picked one.
        public string Prefab;
        // World position.
        public float X;
        public float Y;
        public float Z;
        // Can be harvested now: a pickable ready to pick, or a hive with honey.
        public bool Ready;
        // A storage container, never harvested.
        public bool Container;
        // Grown from a planted crop.
        public bool Planted;
        // Its piece needs cultivated ground.
        public bool Cultivated;
        // A wild plant kind.
        public bool Wild;
        // A beehive.
        public bool Hive;
        // The node the player picked.
        public bool Self;
    }
}

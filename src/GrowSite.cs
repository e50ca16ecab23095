namespace CyriBex.Farming
{
    /// <summary>
    /// Everything PlantFitRules.Health needs to judge whether a plant would grow at a point,
    /// gathered by GridPlanting.Health. Roof, GrowSpace and HasAttach are filled in after the
    /// first judgement passes. Biomes are kept as the raw flag bits.
    /// </summary>
    public struct GrowSite
    {
        public bool HasGround;
        public int Biome;
        // The biomes the plant grows in.
        public int PlantBiome;
        public bool NeedCultivated;
        public bool Cultivated;
        public bool HotGround;
        public bool ColdGround;
        public bool TolerateHeat;
        public bool TolerateCold;
        // Inside a shield that keeps heat and cold off.
        public bool Shielded;
        // Something overhead blocks the sun.
        public bool Roof;
        public bool GrowSpace;
        public bool NeedsAttach;
        public bool HasAttach;
    }
}

namespace CyriBex.Farming
{
    /// <summary>
    /// Everything PlantFitRules.Place needs to judge one cell, gathered by GridPlanting.Site from
    /// the piece, the player and the world. Biomes are kept as the raw flag bits.
    /// </summary>
    public struct PlaceSite
    {
        // Piece flags.
        public bool GroundOnly;
        public bool CultivatedGroundOnly;
        public bool VegetationGroundOnly;
        public int OnlyInBiome;
        public bool AllowedInDeepSnow;
        public bool RequireDeepSnow;
        public bool NoInWater;
        public bool NotOnTiltingSurface;
        public bool NotOnFloor;
        public bool InCeilingOnly;
        public bool AllowedInDungeons;
        public bool OnlyInTeleportArea;
        // The piece needs the native crosshair placement (water, no-clip, snap or station pieces).
        public bool NeedsCrosshair;

        // The ground at the cell.
        public bool HasGround;
        public bool Covered;
        public bool Cultivated;
        public bool AshlandsGround;
        public float VegetationMask;
        public int Biome;
        public bool PlayerInDeepNorth;
        public float SnowDepth;
        public float DeepSnowBuildHeight;
        public float LiquidLevel;
        public float GroundY;
        public float NormalY;

        // Interiors and areas.
        public bool Interior;
        public bool InteriorOverride;
        public bool DungeonBuildKey;
        public bool InTeleportArea;
        public bool NoBuildLocation;
        public bool WardAccess;

        // What is in the way, and reach from the eye.
        public bool PlayerInTheWay;
        public bool BlockingPieceNear;
        public float Distance;
        public float Reach;
        public bool LimitReach;
    }
}

namespace CyriBex.Farming
{
    /// <summary>
    /// Why a cell cannot be planted, or why a plant there would wither. None means it fits.
    /// Placement refusals come first, in the order PlantFitRules.Place checks them; every value
    /// from WitherBiome on is a health refusal (PlantFitRules.Withers relies on this order).
    /// </summary>
    public enum PlantRefusal
    {
        None,
        // Placement.
        Unsupported,
        NoGround,
        Covered,
        NeedCultivated,
        NeedDirt,
        WrongBiome,
        DeepSnow,
        NoSnow,
        InWater,
        Tilted,
        NotOnFloor,
        NotInDungeon,
        NoTeleportArea,
        NoBuildZone,
        PrivateZone,
        BlockedByPlayer,
        NeedSpace,
        OutOfReach,
        // The preview refused the cell without saying why.
        Invalid,
        // Health: the plant would wither. Declare new placement refusals above WitherBiome.
        WitherBiome,
        WitherGround,
        TooHot,
        TooCold,
        NoSun,
        NoGrowSpace,
        NoAttach
    }
}

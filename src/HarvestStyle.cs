namespace CyriBex.Farming
{
    /// <summary>
    /// Which nearby nodes an area harvest takes: SameKind (the setting's "Same kind") only the
    /// picked prefab, AllCrops ("All crops") every crop when a crop was picked.
    /// AreaHarvestRules.ParseStyle falls back to SameKind.
    /// </summary>
    public enum HarvestStyle
    {
        SameKind,
        AllCrops
    }
}

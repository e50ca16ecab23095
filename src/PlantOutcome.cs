namespace CyriBex.Farming
{
    /// <summary>
    /// What planting one cell did. Planted is the default, so GridBatchRules.Step keeps walking on
    /// it; Stopped (nothing planted) and Last (planted, then the tool broke) end the walk.
    /// </summary>
    public enum PlantOutcome
    {
        Planted,
        Stopped,
        Last
    }
}

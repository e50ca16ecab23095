namespace CyriBex.Farming
{
    /// <summary>Where the grid controls go: above the build window, or inside it below the
    /// piece buttons (GridPanelRules.Spot).</summary>
    public enum GridPanelSpot
    {
        Above,
        Inside
    }
}

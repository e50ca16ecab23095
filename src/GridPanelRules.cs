namespace CyriBex.Farming
{
    // Where the grid controls go: inside the window when there is room for
    // them below the piece buttons, otherwise above it.
    public static class GridPanelRules
    {
        public const float Inset = 16f;

        public static GridPanelSpot Spot(float free, float height)
        {
            // A panel that cannot be measured, or has no height, goes above.
            if (float.IsNaN(free) || float.IsNaN(height) || height <= 0f)
                return GridPanelSpot.Above;

            // A margin of one inset above and below the controls.
            return free >= height + 2f * Inset ? GridPanelSpot.Inside : GridPanelSpot.Above;
        }

        // The height the panel's bottom pivot is placed at.
        public static float PivotY(GridPanelSpot spot, float bottomY, float topY, float scale)
        {
            // Offsets are in window units. Multiplying by scale turns them into world units: with
            // scale 2, Inside puts the pivot 32 over the bottom.
            return spot == GridPanelSpot.Above ? topY + 8f * scale : bottomY + Inset * scale;
        }
    }
}

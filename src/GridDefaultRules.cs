namespace CyriBex.Farming
{
    // The mod's own defaults. Kept pure, so they can be checked without a
    // game's settings file or a clock.

    public static class GridDefaultRules
    {
        // Grid planting's out of the box footprint: five by five.
        public const int Size = 5;

        // Whether migration is needed at all: only the old default of one by
        // one, and only once. Any other size already chosen is kept.
        public static bool Migrate(bool done, int rows, int columns,
                                   out int newRows, out int newColumns)
        {
            // The inputs are echoed back, so the outputs are usable even when nothing changes.
            newRows = rows;
            newColumns = columns;
            // A 1 by 1 grid not yet migrated becomes 5 by 5. A 3 by 1 grid, or any grid after
            // migration is done, stays as it is.
            if (done || rows != 1 || columns != 1) return false;
            newRows = newColumns = Size;
            return true;
        }
    }
}

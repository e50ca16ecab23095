/*
 * Per-frame budgets for walking the cells of a placement grid. Checks and Next skip cell 0, and
 * the cursor wraps from the last cell back to 1. A single click handles up to 25 placements, and
 * the rest go 10 per frame.
 */
namespace CyriBex.Farming
{
    // How far a placement walk goes in one frame, and what survives between frames.
    public static class GridBatchRules
    {
        public const int ChecksPerFrame = 24;
        public const int GhostsPerFrame = 24;
        public const int ClickPlacements = 25;
        public const int FramePlacements = 10;

        public const float ProbeHeight = 1f;

        public static int Checks(int cells, bool all)
        {
            int due = cells - 1;
            if (due <= 0) return 0;

            // With 30 cells, 29 are due: 24 are checked when not all, and 29 when all.
            return !all && due >= ChecksPerFrame ? ChecksPerFrame : due;
        }

        public static int Next(int cursor, int cells)
        {
            if (cells <= 1) return 0;

            int next = cursor + 1;
            // With 30 cells, cursor 29 moves to 1 rather than 30, and a negative cursor also
            // restarts at 1.
            return next >= cells || next < 1 ? 1 : next;
        }

        public static int Grow(int have, int want, bool all)
        {
            int due = want - have;
            if (due <= 0) return 0;

            return !all && due >= GhostsPerFrame ? GhostsPerFrame : due;
        }

        public static bool Defers(bool fromPreview, int handled) => fromPreview && handled >= ClickPlacements;

        public static int Frames(int cells)
        {
            if (cells <= ClickPlacements) return 1;

            int behind = cells - ClickPlacements;
            // 25 cells need 1 frame, 26 need 1 + (1 + 9) / 10 = 2, and 60 need 1 + (35 + 9) / 10 =
            // 5.
            return 1 + (behind + FramePlacements - 1) / FramePlacements;
        }

        // Any of these ends the walk.
        public static bool JobEnds(bool playerGone, bool dead, bool toolChanged, bool pieceGone) =>
            playerGone || dead || toolChanged || pieceGone;

        public static int Step(int next, int count, int perFrame,
            System.Func<int, bool> stillFits, System.Func<int, PlantOutcome> plant)
        {
            if (next < 0) next = 0;

            for (var step = 0; step < perFrame && next < count; step++)
            {
                int index = next++;
                // The first index that still fits and gives a non-default outcome returns count,
                // which ends the walk; otherwise the next unvisited index is returned.
                if (stillFits(index) && plant(index) != default(PlantOutcome)) return count;
            }

            return next;
        }
    }
}

using System;

namespace CyriBex.Farming
{
    // The sizes, colours and cell picks the grid lines are drawn with. Pure.
    public static class GridLineRules
    {
        public const int RingPoints = 24;
        public const float Lift = 0.06f;
        public const float Width = 0.035f;
        public const float FarAlpha = 0.25f;

        public static bool Shows(bool gridOn, int cells)
        {
            // A grid of one cell has nothing to preview.
            return gridOn && cells > 1;
        }

        public static bool ShowsRows(int rows)
        {
            return rows > 1;
        }

        public static bool ShowsColumns(int columns)
        {
            return columns > 1;
        }

        // A share of the spacing, kept between a smallest and a largest size.
        public static float RingRadius(float spacing)
        {
            // Spacing 1 gives 0.4. Spacing 0.25 gives 0.1, raised to 0.2. Spacing 2 gives 0.8, cut
            // to 0.6. NaN or negative spacing gives 0.2.
            float radius = spacing * 0.4f;
            if (float.IsNaN(radius) || radius < 0.2f) return 0.2f;
            return radius > 0.6f ? 0.6f : radius;
        }

        public static void RingPoint(int index, float radius, out float x, out float z)
        {
            // The 24 points are 15 degrees apart: index 6 is 90 degrees, at x 0, z radius. The
            // ring line is a loop, so the last point joins the first.
            double angle = index * 2d * Math.PI / RingPoints;
            x = (float)Math.Cos(angle) * radius;
            z = (float)Math.Sin(angle) * radius;
        }

        // The first cell of a row, in planted order.
        public static int RowCell(int row, int columns)
        {
            // Cells run row by row: with 4 columns, row 2 starts at cell 8.
            return row * columns;
        }

        // The first cell of a column, in planted order.
        public static int ColumnCell(int column)
        {
            return column;
        }

        /// <summary>
        /// Red, green, blue, alpha.
        /// </summary>
        public static readonly float[] Gold = { 0.98f, 0.8f, 0.36f, 0.95f };
        public static readonly float[] Row = { 0.93f, 0.86f, 0.68f, 0.85f };
        public static readonly float[] Column = { 0.66f, 0.76f, 0.58f, 0.75f };
    }
}

/*
 * Holds fit and checked flags for each cell of a grid ghost, leaving cell 0 untouched. Moved
 * clears the checked flags and, when fresh, marks every cell as fitting. Sweep then checks a
 * budgeted batch round-robin, resuming from the cursor saved in the previous call. Settled turns
 * true once every cell from 1 to cells - 1 has been checked since the last move.
 */
namespace CyriBex.Farming
{
    public sealed class GridCellChecks
    {
        public readonly bool[] Fits;
        public readonly bool[] Checked;
        private int _cursor;

        public GridCellChecks(int capacity)
        {
            Fits = new bool[capacity];
            Checked = new bool[capacity];
        }

        public void Moved(int cells, bool fresh)
        {
            for (var index = 1; index < cells && index < Fits.Length; index++)
            {
                Checked[index] = false;
                if (fresh) Fits[index] = true;
            }
        }

        public int Sweep(int cells, bool every, System.Func<int, bool> check)
        {
            // Requests beyond capacity are cut down to the array size, so the cursor never goes
            // out of range.
            if (cells > Fits.Length) cells = Fits.Length;

            int count = GridBatchRules.Checks(cells, every);
            for (var step = 0; step < count; step++)
            {
                _cursor = GridBatchRules.Next(_cursor, cells);
                Fits[_cursor] = check(_cursor);
                Checked[_cursor] = true;
            }

            return count;
        }

        public bool Settled(int cells)
        {
            for (var index = 1; index < cells && index < Checked.Length; index++)
            {
                if (!Checked[index]) return false;
            }

            return true;
        }
    }
}

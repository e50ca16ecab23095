/*
 * Removes an item in constant time by moving the last item into its slot. The callback lets each
 * item keep its stored index correct; for example, removing a from [a, b, c] gives [c, b] and
 * calls reindex(c, 0).
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Farming
{
    public static class IndexedList
    {
        public static bool SwapRemove<T>(List<T> list, int index, T item, Action<T, int> reindex) where T : class
        {
            // A stale index or a different item at that slot returns false and leaves the list
            // unchanged.
            if (list == null || index < 0 || index >= list.Count || list[index] != item) return false;

            int last = list.Count - 1;
            if (index != last)
            {
                list[index] = list[last];
                reindex?.Invoke(list[index], index);
            }

            list.RemoveAt(last);
            return true;
        }
    }
}

using System;
using System.Collections.Generic;

namespace CyriBex.Farming
{
    /// <summary>
    /// Grow ranges per crop and pick times per bush, rebuilt only when the epoch changes.
    /// </summary>
    public sealed class GrowDurationTable
    {
        /// <summary>
        /// Starts at -1 so that the first Load with any other epoch builds the tables.
        /// </summary>
        private int _epoch = -1;
        private readonly Dictionary<string, float[]> _crops =
            new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> _picks =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        public int Builds { get; private set; }

        public void Load(int epoch, IEnumerable<KeyValuePair<string, float[]>> crops,
            IEnumerable<KeyValuePair<string, float>> picks)
        {
            // A repeated epoch keeps the current tables even if different data is passed. Builds
            // counts only real rebuilds.
            if (epoch == _epoch) return;

            _epoch = epoch;
            Builds++;
            _crops.Clear();
            _picks.Clear();

            if (crops != null)
                foreach (KeyValuePair<string, float[]> crop in crops)
                {
                    // Entries must be {native min, native max, new min, new max} so CropSeconds
                    // can index 0 to 3; others are dropped. The array is kept by reference.
                    if (crop.Value != null && crop.Value.Length == 4) _crops[crop.Key] = crop.Value;
                }

            if (picks != null)
                foreach (KeyValuePair<string, float> pick in picks) _picks[pick.Key] = pick.Value;
        }

        /// <summary>
        /// A crop's native grow time in seconds, mapped from its native {min, max} into its new {min, max}.
        /// On a plain server, or for a crop without an entry, the native time stands.
        /// </summary>
        public float CropSeconds(bool plainServer, string prefab, float nativeSeconds)
        {
            float[] native;
            return plainServer || string.IsNullOrEmpty(prefab) || !_crops.TryGetValue(prefab, out native)
                ? nativeSeconds
                : PlantTuningRules.MappedGrow(nativeSeconds, native[0], native[1], native[2], native[3]);
        }

        /// <summary>
        /// How long a planted bush takes before it can be picked. On a plain server, for a bush that was not
        /// planted, or for one without an entry, the native time stands.
        /// </summary>
        public float PickMinutes(bool plainServer, bool planted, string prefab, float nativeMinutes)
        {
            float tuned;
            return plainServer || !planted || string.IsNullOrEmpty(prefab) || !_picks.TryGetValue(prefab, out tuned)
                ? nativeMinutes
                : tuned;
        }
    }
}

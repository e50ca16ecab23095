/*
 * Holds the catalog of wild plants, each naming a pickable and its fruit item, with a cost and a
 * debris flag. The fixed Flora entries are loaded on first use of the table, and later entries
 * arrive through Register. Find looks entries up by pickable name, ignoring case. Reset throws
 * away everything registered beyond Flora.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Farming
{
    // One wild plant holding one fruit, described as data rather than as code.
    public sealed class WildPlantSpec
    {
        public readonly string Pickable;
        public readonly string Item;
        public readonly int Cost;
        public readonly bool Debris;

        /// <summary>
        /// Debris defaults to false. Cost is stored as given, with no range check.
        /// </summary>
        public WildPlantSpec(string pickable, string item, int cost, bool debris = false)
        {
            Pickable = pickable;
            Item = item;
            Cost = cost;
            Debris = debris;
        }
    }

    // Everything a wild bush needs, in one place, and nothing in it that
    // builds an object.
    public static class WildPlantTable
    {
        /// <summary>
        /// Every entry here costs one fruit and leaves Debris false.
        /// </summary>
        public static readonly WildPlantSpec[] Flora = new[]
        {
            new WildPlantSpec("RaspberryBush",      "Raspberry",     1),
            new WildPlantSpec("BlueberryBush",      "Blueberries",   1),
            new WildPlantSpec("CloudberryBush",     "Cloudberry",    1),
            new WildPlantSpec("Pickable_Mushroom",          "Mushroom",      1),
            new WildPlantSpec("Pickable_Mushroom_yellow",   "MushroomYellow",1),
            new WildPlantSpec("Pickable_Mushroom_blue",     "MushroomBlue",  1),
            new WildPlantSpec("Pickable_Thistle",           "Thistle",       1),
            new WildPlantSpec("Pickable_Dandelion",         "Dandelion",     1),
        };

        private static readonly List<WildPlantSpec> Catalog = new List<WildPlantSpec>();
        /// <summary>
        /// Ignores case, so "raspberrybush" finds the RaspberryBush entry, and a second spec
        /// differing only in case is refused.
        /// </summary>
        private static readonly Dictionary<string, WildPlantSpec> Index =
            new Dictionary<string, WildPlantSpec>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Flora's initializer runs before this body, so Reset sees all eight entries.
        /// </summary>
        static WildPlantTable()
        {
            // Field initializers run before this body, so Flora, Catalog and Index all exist when
            // Reset fills them.
            Reset();
        }

        // Flora first, then anything added through Register.
        public static IReadOnlyList<WildPlantSpec> All => Catalog;

        /// <summary>
        /// Rebuild the catalogue from the baked set alone.
        /// </summary>
        public static void Reset()
        {
            Catalog.Clear();
            Index.Clear();

            for (int i = 0; i < Flora.Length; i++)
                Register(Flora[i]);
        }

        // Ignores anything already known, so an entry cannot be replaced.
        public static void Register(WildPlantSpec spec)
        {
            // Null specs, blank names and names already indexed are dropped, so Catalog and Index
            // always hold the same entries.
            if (spec == null || string.IsNullOrEmpty(spec.Pickable) || Index.ContainsKey(spec.Pickable))
                return;

            Catalog.Add(spec);
            Index[spec.Pickable] = spec;
        }

        /// <summary>The registered entry with this native prefab name, or null.</summary>
        public static WildPlantSpec Find(string pickable)
        {
            if (string.IsNullOrEmpty(pickable))
                return null;
            return Index.TryGetValue(pickable, out WildPlantSpec spec) ? spec : null;
        }
    }
}

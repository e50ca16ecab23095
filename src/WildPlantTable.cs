using System.Collections.Generic;

namespace CyriBex.Farming
{
    /// <summary>
    /// Catalogue of the native wild flora plus any third-party plant that registers itself
    /// at load time.
    /// </summary>
    public static class WildPlantTable
    {
        /// <summary>The built-in wild flora.</summary>
        public static readonly WildPlantSpec[] Flora =
        {
            new WildPlantSpec("RaspberryBush",          "Raspberry", 1, false),
            new WildPlantSpec("BlueberryBush",          "Blueberries", 1, false),
            new WildPlantSpec("CloudberryBush",         "Cloudberry", 1, false),
            new WildPlantSpec("Pickable_Mushroom",      "Mushroom", 1, false),
            new WildPlantSpec("Pickable_Mushroom_yellow", "MushroomYellow", 1, false),
            new WildPlantSpec("Pickable_Mushroom_blue", "MushroomBlue", 1, false),
            new WildPlantSpec("Pickable_Thistle",       "Thistle", 1, false),
            new WildPlantSpec("Pickable_Dandelion",     "Dandelion", 1, false),
        };

        private static readonly List<WildPlantSpec> Catalog = new List<WildPlantSpec>();
        /// <summary>
        /// Keys ignore case, so "pickable_thistle" counts as a duplicate of "Pickable_Thistle".
        /// </summary>
        private static readonly Dictionary<string, WildPlantSpec> Index =
            new Dictionary<string, WildPlantSpec>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Flora's initializer runs before this body, so Reset sees all eight entries.
        /// </summary>
        static WildPlantTable() => Reset();

        /// <summary>Every registered wild plant, the baked set and any registrations.</summary>
        public static IReadOnlyList<WildPlantSpec> All => Catalog;

        /// <summary>
        /// Rebuild the catalogue from the baked set alone.
        /// </summary>
        public static void Reset()
        {
            // Clearing drops every third-party registration; those plants must register again.
            Catalog.Clear();
            Index.Clear();
            for (int i = 0; i < Flora.Length; i++)
                Register(Flora[i]);
        }

        /// <summary>
        /// Register a wild plant. Duplicate registrations are ignored — the first registration
        /// keeps the name.
        /// </summary>
        public static void Register(WildPlantSpec spec)
        {
            // Null, nameless and already-known specs are dropped silently. The earlier entry keeps
            // its place.
            if (spec == null || string.IsNullOrEmpty(spec.Pickable) || Index.ContainsKey(spec.Pickable))
                return;
            // Catalog keeps registration order, with the baked flora always first after Reset.
            Catalog.Add(spec);
            Index[spec.Pickable] = spec;
        }

        /// <summary>The registered entry with this native prefab name, or null.</summary>
        public static WildPlantSpec Find(string pickable)
        {
            // Dictionary lookups throw on a null key, so this guard returns null instead.
            if (string.IsNullOrEmpty(pickable))
                return null;
            return Index.TryGetValue(pickable, out WildPlantSpec spec) ? spec : null;
        }
    }
}

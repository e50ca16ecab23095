using System;

namespace CyriBex.Farming
{
    /// <summary>One spot on the stroke grid: rows and columns, offsets in grid right and forward.</summary>
    public readonly struct PlantSpot
    {
        public readonly int Row;
        public readonly int Column;

        /// <summary>Metres along the post right.</summary>
        public readonly float Right;

        /// <summary>Metres along the post forward.</summary>
        public readonly float Forward;

        public PlantSpot(int row, int column, float right, float forward)
        {
            Row = row;
            Column = column;
            Right = right;
            Forward = forward;
        }

        /// <summary>The anchor spot, row and column zero.</summary>
        public bool Anchor { get { return Row == 0 && Column == 0; } }
    }

    /// <summary>Pure stroke grid, no game types: runs on the bare test host.</summary>
    public static class PlantGrid
    {
        /// <summary>Lowest grid side: a single plant, the vanilla stroke.</summary>
        public const int Min = 1;

        /// <summary>Highest grid side. Ten by ten is a hundred plants.</summary>
        public const int Max = 10;

        /// <summary>Whether something at <paramref name="distance"/> lies within <paramref name="radius"/>.</summary>
        public static bool BlocksCentre(float distance, float radius)
        {
            // Strict: something exactly at the radius does not block.
            return distance < radius;
        }

        /// <summary>The spacing answer: twice the grow radius or the block radius plus a small
        /// margin, whichever is wider. 1 when there is nothing to space by.</summary>
        public static float Spacing(float growRadius, float blockRadius)
        {
            // Grow radius 0.5 and block radius 0.4 give 1.0 against 0.45, so 1.0. Both zero give
            // the fallback 1.
            var fromGrowth = growRadius > 0f ? growRadius * 2f : 0f;
            var fromBlocks = blockRadius > 0f ? blockRadius + 0.05f : 0f;
            var spacing = fromGrowth > fromBlocks ? fromGrowth : fromBlocks;
            return spacing > 0f ? spacing : 1f;
        }

        /// <summary>Lays spots row-major from the corner; (0,0) is the anchor. Past the buffer,
        /// it returns what fits.</summary>
        public static int Fill(int rows, int columns, float spacing, PlantSpot[] dest)
        {
            // Clamping to 1..10 means zero or negative sides still lay a single spot.
            rows = Clamp(rows);
            columns = Clamp(columns);
            var n = 0;
            for (var r = 0; r < rows; ++r)
                for (var c = 0; c < columns; ++c)
                {
                    // A short buffer truncates in row-major order, so the last rows are lost
                    // first. The count returned may be less than rows times columns.
                    if (n >= dest.Length) return n;
                    // The column steps along right and the row along forward: spacing 1.5 puts row
                    // 2, column 1 at right 1.5, forward 3.
                    dest[n++] = new PlantSpot(r, c, c * spacing, r * spacing);
                }
            return n;
        }

        public static int Clamp(int n)
        {
            if (n < Min) return Min;
            return n > Max ? Max : n;
        }

        /// <summary>Rides the post's right/forward in grid, so a tilted grid keeps its square.
        /// A degenerate forward reads as post-forward +Z.</summary>
        public static void World(float ax, float az, float fx, float fz, float right, float forward,
            out float x, out float z)
        {
            var length = (float)Math.Sqrt(fx * fx + fz * fz);
            // Below this length the vector has no usable direction, and dividing by it would blow
            // up.
            if (length < 1e-6f) { fx = 0f; fz = 1f; }
            else { fx /= length; fz /= length; }

            // Right is forward turned a quarter clockwise seen from above, so forward (0,1) gives
            // right (1,0). With anchor (10,20) and forward (0,2), right 1 and forward 2 land at
            // (11,22).
            var rx = fz;
            var rz = -fx;
            x = ax + rx * right + fx * forward;
            z = az + rz * right + fz * forward;
        }
    }

    /// <summary>One plantable: the prefab, its group, and its seed cost in cells.</summary>
    public sealed class PlantEntry
    {
        public readonly string Prefab;
        public readonly string Group;
        public readonly int Cost;

        /// <summary>A free-standing piece rather than a pickable: the saplings.</summary>
        public readonly bool OwnPiece;

        public PlantEntry(string prefab, string group, int cost, bool ownPiece = false)
        {
            Prefab = prefab;
            Group = group;
            Cost = cost;
            OwnPiece = ownPiece;
        }
    }

    /// <summary>Pure planting-group rules, group names and plantable tables: runs on the bare
    /// test host with no game code.</summary>
    public static class PlantGroupRules
    {
        public const string Berries = "berries";
        public const string Mushrooms = "mushrooms";
        public const string Flowers = "flowers";
        public const string Vines = "vines";
        public const string Crops = "crops";
        public const string Debris = "debris";
        public const string Resources = "resources";
        public const string Trees = "trees";

        /// <summary>The toggleable groups, in settings order.</summary>
        public static readonly string[] Groups = { Berries, Mushrooms, Flowers, Crops, Resources, Trees, Debris };

        /// <summary>Every group but the crop resources is on by default.</summary>
        public static bool DefaultOn(string group)
        {
            // Vines are absent from Groups but still read as on here; Offered excludes them
            // regardless.
            return group != Resources;
        }

        /// <summary>Whether the prefab belongs to the crop resources.</summary>
        public static bool OneShot(string prefab)
        {
            var entry = Find(prefab);
            return entry != null && entry.Group == Resources;
        }

        public static string Label(string group)
        {
            switch (group)
            {
                case Berries: return "Plant berry bushes";
                case Mushrooms: return "Plant mushrooms";
                case Flowers: return "Plant flowers";
                case Crops: return "Plant wild crops";
                case Resources: return "Plant crop resources";
                case Trees: return "Plant tree saplings";
                case Debris: return "Plant stones and branches";
                default: return null;
            }
        }

        public static PlantEntry Find(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            // The linear scan ignores case and returns the first match, so a repeated prefab name
            // would shadow the later entry.
            for (var i = 0; i < Entries.Length; ++i)
                if (string.Equals(Entries[i].Prefab, prefab, StringComparison.OrdinalIgnoreCase))
                    return Entries[i];
            return null;
        }

        /// <summary>The cells one plant costs; an unlisted plant or one below one costs one.</summary>
        public static int CostOf(string prefab)
        {
            var entry = Find(prefab);
            // A listed cost below one still reads as one, so a plant never costs zero cells.
            return entry != null && entry.Cost >= 1 ? entry.Cost : 1;
        }

        /// <summary>Whether the table offers a prefab at all: listed, not a vine, and its group on.</summary>
        public static bool Offered(string prefab, Func<string, bool> groupOn)
        {
            var entry = Find(prefab);
            // A null groupOn treats every group as on. Vines are never offered whatever the groups
            // say.
            return entry != null && entry.Group != Vines && (groupOn == null || groupOn(entry.Group));
        }

        /// <summary>Which edit realigns the table with what is wanted.
        /// <see cref="TableEdit.None"/> when they agree.</summary>
        public static TableEdit Edit(bool wantListed, bool listed)
        {
            if (wantListed && !listed) return TableEdit.Add;
            if (!wantListed && listed) return TableEdit.Remove;
            return TableEdit.None;
        }

        /// <summary>The stored answer when one is known, otherwise <paramref name="listedNow"/>.</summary>
        public static bool Remember(bool known, bool stored, bool listedNow)
        {
            return known ? stored : listedNow;
        }

        /// <summary>Non-piece plantables absent from a listing, in table order.</summary>
        public static System.Collections.Generic.List<string> Missing(System.Collections.Generic.IEnumerable<string> present)
        {
            return Absent(present, false);
        }

        /// <summary>The ownPiece sibling of <see cref="Missing"/>: the saplings.</summary>
        public static System.Collections.Generic.List<string> MissingOwn(System.Collections.Generic.IEnumerable<string> present)
        {
            return Absent(present, true);
        }

        static System.Collections.Generic.List<string> Absent(System.Collections.Generic.IEnumerable<string> present, bool ownPiece)
        {
            // Names are compared exactly here, unlike Find, so the listing must use the table's
            // own casing.
            var have = new System.Collections.Generic.HashSet<string>(
                present ?? new string[0], StringComparer.Ordinal);
            var list = new System.Collections.Generic.List<string>();
            for (var i = 0; i < Entries.Length; ++i)
                if (Entries[i].OwnPiece == ownPiece && !have.Contains(Entries[i].Prefab)) list.Add(Entries[i].Prefab);
            return list;
        }

        public enum TableEdit { None, Add, Remove }

        /// <summary>The recognised plantables, each at cost one.</summary>
        public static readonly PlantEntry[] Entries =
        {
            new PlantEntry("RaspberryBush", Berries, 1),
            new PlantEntry("BlueberryBush", Berries, 1),
            new PlantEntry("CloudberryBush", Berries, 1),
            new PlantEntry("LingonberryBush", Berries, 1),

            new PlantEntry("Pickable_Mushroom", Mushrooms, 1),
            new PlantEntry("Pickable_Mushroom_yellow", Mushrooms, 1),
            new PlantEntry("Pickable_Mushroom_blue", Mushrooms, 1),
            new PlantEntry("Pickable_SmokePuff", Mushrooms, 1),
            new PlantEntry("Pickable_Mushroom_JotunPuffs", Mushrooms, 1),
            new PlantEntry("Pickable_Mushroom_Magecap", Mushrooms, 1),

            new PlantEntry("Pickable_Thistle", Flowers, 1),
            new PlantEntry("Pickable_Dandelion", Flowers, 1),
            new PlantEntry("Pickable_Fiddlehead", Flowers, 1),

            new PlantEntry("VineGreen", Vines, 1),
            new PlantEntry("VineAsh", Vines, 1),

            new PlantEntry("Pickable_Flax_Wild", Crops, 1),
            new PlantEntry("Pickable_Barley_Wild", Crops, 1),

            // Crop resources: off by default.
            new PlantEntry("Pickable_Carrot", Resources, 1),
            new PlantEntry("Pickable_SeedCarrot", Resources, 1),
            new PlantEntry("Pickable_Turnip", Resources, 1),
            new PlantEntry("Pickable_SeedTurnip", Resources, 1),
            new PlantEntry("Pickable_Onion", Resources, 1),
            new PlantEntry("Pickable_SeedOnion", Resources, 1),
            new PlantEntry("Pickable_Barley", Resources, 1),
            new PlantEntry("Pickable_Flax", Resources, 1),
            new PlantEntry("Pickable_Kale", Resources, 1),
            new PlantEntry("Pickable_SeedKale", Resources, 1),
            new PlantEntry("Pickable_Oat", Resources, 1),
            new PlantEntry("Pickable_Poteitr", Resources, 1),

            // Saplings: free-standing pieces rather than pickables. Each costs one cell.
            new PlantEntry("Beech_Sapling", Trees, 1, true),
            new PlantEntry("PineTree_Sapling", Trees, 1, true),
            new PlantEntry("FirTree_Sapling", Trees, 1, true),
            new PlantEntry("Birch_Sapling", Trees, 1, true),
            new PlantEntry("Oak_Sapling", Trees, 1, true),
            new PlantEntry("FirTree_big_Sapling", Trees, 1, true),

            // Loose field debris.
            new PlantEntry("Pickable_Stone", Debris, 1),
            new PlantEntry("Pickable_Flint", Debris, 1),
            new PlantEntry("Pickable_Branch", Debris, 1),
            new PlantEntry("Pickable_Branch_Snow", Debris, 1),
        };
    }
}

using System.Collections.Generic;

namespace CyriBex.Farming
{
    /// <summary>
    /// Terrain brush arithmetic. A brush is a patch of up to <c>size x size</c> spots around the
    /// point the player is aiming at, every spot edited like a single placement, the aimed spot
    /// first. Size 1 is the vanilla single edit.
    /// </summary>
    public static class TerrainBrushRules
    {
        public const int MaxSize = 5;
        public const string SquareName = "Square";
        public const string RoundName = "Round";
        public static readonly string[] Shapes = { SquareName, RoundName };

        public struct Spot
        {
            /// <summary>Metres from the aim point, on the ground, east and north.</summary>
            public float X;
            public float Z;

            public Spot(float x, float z) { X = x; Z = z; }
        }

        /// <summary>Round a configured brush size and clamp it to 1 through <see cref="MaxSize"/>.</summary>
        public static int Size(float value)
        {
            // NaN gives 1. Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
            if (float.IsNaN(value)) return 1;
            int size = (int)System.Math.Round(value);
            if (size < 1) return 1;
            return size > MaxSize ? MaxSize : size;
        }

        /// <summary>True for the round brush, ignoring case; any other name is square.</summary>
        public static bool IsRound(string shape)
        {
            // A null or unknown shape counts as square.
            return string.Equals(shape, RoundName, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The radius and shape the brush tiles with: the smallest positive radius among the active
        /// edits. Level and raise keep the edit's square flag, smooth and paint count as round.
        /// </summary>
        public static void Tile(bool level, float levelRadius, bool raise, float raiseRadius,
            bool smooth, float smoothRadius, bool paint, float paintRadius, bool square,
            out float radius, out bool isSquare)
        {
            radius = 0f;
            isSquare = false;
            // An equal radius later in this order does not replace an earlier one. Level 4 square
            // plus smooth 3 gives 3, round. Level 3 square plus smooth 3 stays square.
            Take(level, levelRadius, square, ref radius, ref isSquare);
            Take(raise, raiseRadius, square, ref radius, ref isSquare);
            Take(smooth, smoothRadius, false, ref radius, ref isSquare);
            Take(paint, paintRadius, false, ref radius, ref isSquare);
        }

        private static void Take(bool active, float value, bool square, ref float radius, ref bool isSquare)
        {
            if (!active || float.IsNaN(value) || value <= 0f) return;
            if (radius > 0f && value >= radius) return;
            radius = value;
            isSquare = square;
        }

        /// <summary>
        /// Centre to centre distance between adjacent spots. A square edit tiles at its full
        /// <c>2 * radius</c> width; a round one at <c>1.4 * radius</c> so neighbouring circles
        /// overlap. Never below half a metre; an unusable radius gives zero.
        /// </summary>
        public static float Step(float radius, bool square)
        {
            if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f) return 0f;
            // A square radius of 2 steps 4 m and a round radius of 2 steps 2.8 m. A round radius
            // of 0.3 gives 0.42, raised to 0.5.
            float step = square ? radius * 2f : radius * 1.4f;
            return step < 0.5f ? 0.5f : step;
        }

        /// <summary>
        /// Spot offsets around the aim, the aimed spot first at offset zero. A round brush keeps
        /// only the grid cells within half the size of the centre; size one or a zero step
        /// gives the aimed spot alone.
        /// </summary>
        public static List<Spot> Spots(int size, bool round, float step)
        {
            var spots = new List<Spot> { new Spot(0f, 0f) };
            // Clamped again here so callers may pass any size.
            size = size < 1 ? 1 : size > MaxSize ? MaxSize : size;
            if (size == 1 || step <= 0f) return spots;
            // Integer division makes even sizes reach one step further on the positive side. Size
            // 4 spans -1..2, while size 5 spans -2..2.
            int min = -(size - 1) / 2;
            int max = size / 2;
            float half = size / 2f;
            for (int z = min; z <= max; z++)
            {
                for (int x = min; x <= max; x++)
                {
                    if (x == 0 && z == 0) continue;
                    // Round size 5 (half 2.5) drops the four corners at √8 ≈ 2.83, leaving 21
                    // spots. Round size 3 keeps all 9, since its corners sit at √2 ≈ 1.41 ≤ 1.5.
                    if (round && System.Math.Sqrt(x * x + z * z) > half) continue;
                    spots.Add(new Spot(x * step, z * step));
                }
            }
            return spots;
        }

        /// <summary>
        /// The height a brushed spot is edited at. Level keeps every spot on the aimed height,
        /// which is what levelling a patch means; every other task keeps the spot's own
        /// terrain-relative height, so slopes come out as the ground they sit on.
        /// </summary>
        public static float SpotHeight(bool level, float anchorY, float anchorGround, float spotGround)
        {
            // Aiming 0.5 above ground at 10 puts a spot whose ground is 12 at 12.5.
            return level ? anchorY : spotGround + (anchorY - anchorGround);
        }

        /// <summary>How many brush spots the player pays for, the aimed one being the build's own base cost.</summary>
        public static int ExtraSpots(int spots)
        {
            // Zero or negative spot counts give 0.
            return spots <= 1 ? 0 : spots - 1;
        }

        /// <summary>How many spots the stamina reserve lets the brush edit.</summary>
        public static int StaminaSpots(int spots, float stamina, float cost, float staminaRate)
        {
            if (spots < 1) return 0;
            // A non-positive cost or rate makes the brush free of stamina.
            if (cost <= 0f || staminaRate <= 0f) return spots;
            float perSpot = cost * staminaRate;
            // A zero or NaN cost never blocks; an infinite cost affords nothing.
            if (perSpot <= 0f || float.IsNaN(perSpot) || float.IsInfinity(perSpot))
                return float.IsInfinity(perSpot) ? 0 : spots;
            if (stamina <= 0f || float.IsNaN(stamina)) return 0;
            // Stamina 50 at cost 6 and rate 1 affords floor(8.33) = 8 spots.
            int affordable = (int)System.Math.Floor(stamina / perSpot);
            return affordable >= spots ? spots : (affordable < 0 ? 0 : affordable);
        }

        /// <summary>True when the reserve covers the whole plan, so the ghost keeps its colour.</summary>
        public static bool StaminaCovers(int spots, float stamina, float cost, float staminaRate)
        {
            return StaminaSpots(spots, stamina, cost, staminaRate) >= spots;
        }

        /// <summary>
        /// How many spots the tool's durability lets the brush edit, rounded down. A tool that
        /// ignores durability or an unusable wear never blocks.
        /// </summary>
        public static int DurabilitySpots(bool useDurability, int spots, float durability, float wear)
        {
            if (spots < 1) return 0;
            if (!useDurability || wear <= 0f || float.IsNaN(wear)) return spots;
            if (durability <= 0f || float.IsNaN(durability)) return 0;
            // Durability 100 at wear 3 affords 33 spots.
            int affordable = (int)System.Math.Floor(durability / wear);
            return affordable >= spots ? spots : (affordable < 0 ? 0 : affordable);
        }

        /// <summary>True while the tool can edit every spot of the plan before it breaks.</summary>
        public static bool DurabilityCovers(bool useDurability, int spots, float durability, float wear)
        {
            return DurabilitySpots(useDurability, spots, durability, wear) >= spots;
        }

        /// <summary>
        /// The tool's durability after charging <c>wear</c> for each of <c>extra</c> brushed spots.
        /// </summary>
        public static float ChargeExtraDurability(float durability, float wear, int extra)
        {
            // Fewer than one extra spot, or an unusable wear, leaves durability unchanged.
            if (extra < 1 || wear <= 0f || float.IsNaN(wear)) return durability;
            return durability - wear * extra;
        }

        /// <summary>True when the carried stacks cover the whole plan, the sum never overflowing.</summary>
        public static bool CanPay(int[] have, int[] perSpot, int spots)
        {
            if (perSpot == null || spots < 1) return true;
            if (have == null || have.Length != perSpot.Length) return false;
            for (int i = 0; i < perSpot.Length; i++)
            {
                // The product is taken as long. In int, 100,000,000 × 25 would wrap negative and
                // pass the check. Entries with zero per spot are skipped.
                if (perSpot[i] > 0 && (long)perSpot[i] * spots > have[i]) return false;
            }
            return true;
        }

        /// <summary>What one drained frame does with the next spot of a brush run.</summary>
        public enum Pace
        {
            /// <summary>The spot's area is ready, edit it.</summary>
            Apply,
            /// <summary>The area is still loading, ask again next frame.</summary>
            Wait,
            /// <summary>The area never loaded in time, throw the rest away.</summary>
            Drop
        }

        /// <summary>How long a brush run waits for an area to load before dropping the rest.</summary>
        public const float AreaWaitSeconds = 15f;

        /// <summary>Edit the spot, keep waiting for it, or stop waiting because it never arrived.</summary>
        public static Pace Next(bool areaReady, float waitedSeconds)
        {
            if (areaReady) return Pace.Apply;
            // Exactly 15 seconds already drops.
            return waitedSeconds >= AreaWaitSeconds ? Pace.Drop : Pace.Wait;
        }
    }
}

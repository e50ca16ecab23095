/*
 * Pure calculations behind the terrain brush, with no game state: clamping the size setting,
 * picking spot spacing from a tool's radii, laying out spot offsets, and counting how many spots
 * stamina, durability and materials cover. TerrainBrush passes game values in and acts on the
 * results. Most functions map NaN, zero or negative inputs to a fixed fallback instead of
 * throwing. Next decides whether queued spots wait for their area or are dropped.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Farming
{
    /// <summary>What the create-mode terrain brush does, with no game calls in it.</summary>
    public static class TerrainBrushRules
    {
        /// <summary>
        /// Bounds both the size slider and the grid laid out by Spots.
        /// </summary>
        public const int MaxSize = 5;
        public const string SquareName = "Square";
        public const string RoundName = "Round";
        /// <summary>
        /// How long the queue waits for one area before Next says Drop.
        /// </summary>
        public const float AreaWaitSeconds = 15f;
        public static readonly string[] Shapes = { SquareName, RoundName };

        public struct Spot
        {
            public float X, Z;
            public Spot(float x, float z) { X = x; Z = z; }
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

        /// <summary>
        /// Rounds to the nearest whole size and clamps it to 1..MaxSize: 2.6 gives 3, 0 gives 1, 9
        /// gives 5. Math.Round rounds halves to even, so 2.5 gives 2.
        /// </summary>
        public static int Size(float value)
        {
            if (float.IsNaN(value)) return 1;
            int size = (int)Math.Round(value);
            return size < 1 ? 1 : size > MaxSize ? MaxSize : size;
        }

        /// <summary>
        /// Case-insensitive; null or any other text means square.
        /// </summary>
        public static bool IsRound(string shape) => string.Equals(shape, RoundName, StringComparison.OrdinalIgnoreCase);

        // slider index, shape index, and whether the shape can be picked at all
        public static (int, int, bool) Controls(float size, string shape, bool shapeEditable)
        {
            // The slider index is zero-based, and the shape can only be picked once size exceeds
            // 1.
            int index = Size(size) - 1;
            return (index, IsRound(shape) ? 1 : 0, shapeEditable && index > 0);
        }

        // the smallest radius among the active operations, and whether that one is square
        public static void Tile(bool level, float levelRadius, bool raise, float raiseRadius, bool smooth,
            float smoothRadius, bool paint, float paintRadius, bool square, out float radius, out bool isSquare)
        {
            // With no active operation, radius stays 0, so Step returns 0 and Spots yields only
            // the anchor.
            radius = 0f;
            isSquare = false;
            Take(level, levelRadius, square, ref radius, ref isSquare);
            Take(raise, raiseRadius, square, ref radius, ref isSquare);
            // Smoothing and painting always count as round, whatever the tool's square flag says.
            Take(smooth, smoothRadius, false, ref radius, ref isSquare);
            Take(paint, paintRadius, false, ref radius, ref isSquare);
        }

        private static void Take(bool active, float value, bool square, ref float radius, ref bool isSquare)
        {
            // Zero, negative and NaN radii are ignored.
            if (!active || float.IsNaN(value) || !(value > 0f)) return;
            // Ties keep the earlier operation, so at equal radius levelling wins over raising.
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
            // Square tiles sit edge to edge at twice the radius. Round tiles sit at 1.4 times the
            // radius, just under r·√2, so neighbouring circles leave no gaps.
            float step = square ? radius * 2f : radius * 1.4f;
            return step < 0.5f ? 0.5f : step;
        }

        // the anchor first, then every other spot of the patch
        public static List<Spot> Spots(int size, bool round, float step)
        {
            var spots = new List<Spot> { new Spot(0f, 0f) };
            size = size < 1 ? 1 : size > MaxSize ? MaxSize : size;
            // Size 1 or no usable step yields just the anchor.
            if (size == 1 || !(step > 0f)) return spots;
            // Integer division truncates toward zero: size 3 spans -1..1, size 5 spans -2..2, and
            // size 4 spans -1..2, leaning toward the positive side.
            int low = -(size - 1) / 2;
            int high = size / 2;
            float reach = size / 2f;
            for (int z = low; z <= high; z++)
            {
                for (int x = low; x <= high; x++)
                {
                    if (x == 0 && z == 0) continue;
                    // Round keeps grid cells within size/2 of the centre. For size 5, reach is
                    // 2.5, so the four corners at about 2.83 are dropped and (2, 1) at about 2.24
                    // stays, giving 21 spots.
                    if (round && Math.Sqrt(x * x + z * z) > reach) continue;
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
        public static float SpotHeight(bool level, float anchorY, float anchorGround, float spotGround) =>
            level ? anchorY : spotGround + (anchorY - anchorGround);

        /// <summary>
        /// The anchor is never counted as extra.
        /// </summary>
        public static int ExtraSpots(int spots) => spots <= 1 ? 0 : spots - 1;

        /// <summary>How many spots the stamina reserve lets the brush edit.</summary>
        public static int StaminaSpots(int spots, float stamina, float cost, float staminaRate)
        {
            if (spots < 1) return 0;
            // A zero or negative cost or rate makes spots free, so all are affordable.
            float perSpot = cost > 0f && staminaRate > 0f ? cost * staminaRate : 0f;
            // An overflowing per-spot cost affords nothing.
            if (float.IsInfinity(perSpot)) return 0;
            if (!(perSpot > 0f)) return spots;
            if (!(stamina > 0f)) return 0;
            // Example: stamina 50 with cost 10 at rate 1 affords 5 spots.
            int affordable = (int)Math.Floor(stamina / perSpot);
            return affordable >= spots ? spots : affordable < 0 ? 0 : affordable;
        }

        /// <summary>True when the reserve covers the whole plan, so the ghost keeps its colour.</summary>
        public static bool StaminaCovers(int spots, float stamina, float cost, float staminaRate) =>
            StaminaSpots(spots, stamina, cost, staminaRate) >= spots;

        /// <summary>
        /// How many spots the tool's durability lets the brush edit, rounded down. A tool that
        /// ignores durability or an unusable wear never blocks.
        /// </summary>
        public static int DurabilitySpots(bool useDurability, int spots, float durability, float wear)
        {
            if (spots < 1) return 0;
            // A tool without durability, or with no wear, affords every spot.
            if (!useDurability || !(wear > 0f)) return spots;
            if (!(durability > 0f)) return 0;
            int affordable = (int)Math.Floor(durability / wear);
            return affordable >= spots ? spots : affordable < 0 ? 0 : affordable;
        }

        /// <summary>True while the tool can edit every spot of the plan before it breaks.</summary>
        public static bool DurabilityCovers(bool useDurability, int spots, float durability, float wear) =>
            DurabilitySpots(useDurability, spots, durability, wear) >= spots;

        /// <summary>
        /// Charges wear only for the extra spots.
        /// </summary>
        public static float ChargeExtraDurability(float durability, float wear, int extra) =>
            extra < 1 || !(wear > 0f) ? durability : durability - wear * extra;

        /// <summary>True when the carried stacks cover the whole plan, the sum never overflowing.</summary>
        public static bool CanPay(int[] have, int[] perSpot, int spots)
        {
            if (perSpot == null || spots < 1) return true;
            if (have == null || have.Length != perSpot.Length) return false;
            for (int i = 0; i < perSpot.Length; i++)
                // The product is taken as long. In int, 100,000,000 × 25 would wrap negative and
                // pass the check. Entries with zero per spot are skipped.
                if (perSpot[i] > 0 && (long)perSpot[i] * spots > have[i]) return false;
            return true;
        }

        /// <summary>
        /// A ready area always applies. Otherwise Wait lasts until AreaWaitSeconds, then Drop.
        /// </summary>
        public static Pace Next(bool areaReady, float waitedSeconds)
        {
            if (areaReady) return Pace.Apply;
            // Exactly 15 seconds already drops.
            return waitedSeconds < AreaWaitSeconds ? Pace.Wait : Pace.Drop;
        }
    }
}

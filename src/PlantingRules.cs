namespace CyriBex.Farming;

using System;

public static class PlantingRules
{
    public const int TurnCells = 4;

    // The largest lean a spread plant gets, either way.
    public const float TiltDegrees = 2.5f;

    public static int Resize(int current, int delta)
    { return PlantGrid.Clamp(current + delta); }

    /// <summary>
    /// Both must be positive, so a zero spacing never matches. 0.5 and 0.505 count as the same.
    /// </summary>
    public static bool SameSpacing(float a, float b)
    { return a > 0f && b > 0f && Math.Abs(a - b) <= 0.01f; }

    // The coordinate a placed plant takes: the nearest whole spacing from the origin.
    public static float SnapAxis(float value, float origin, float spacing)
    { return origin + (float)Math.Round((value - origin) / spacing, MidpointRounding.AwayFromZero) * spacing; }

    // Puts a point back on the lattice laid out from the origin along the heading.
    public static void Snap(float x, float z, float ox, float oz, float fx, float fz, float spacing,
        out float sx, out float sz)
    {
        // Along is the cross-product offset and across the dot-product offset against the heading,
        // and PlantGrid.World takes them in that order, as in SnapFree.
        var along = (x - ox) * fz - (z - oz) * fx;
        var across = (x - ox) * fx + (z - oz) * fz;
        PlantGrid.World(ox, oz, fx, fz,
            SnapAxis(along, 0f, spacing), SnapAxis(across, 0f, spacing), out sx, out sz);
    }

    // Snaps to the nearest lattice cell, then takes whichever clear cell of it and its eight
    // neighbours lies closest to the point. With none clear it stays on the snapped cell.
    public static void SnapFree(float x, float z, float ox, float oz, float fx, float fz, float spacing,
        float[] takenX, float[] takenZ, int taken, float clearance, out float sx, out float sz)
    {
        // No heading means axis-aligned.
        var magnitude = (float)Math.Sqrt(fx * fx + fz * fz);
        // Normalising keeps the neighbour steps exactly one spacing apart, and a near-zero heading
        // falls back to +z.
        if (magnitude < 1e-06f)
        {
            fx = 0f;
            fz = 1f;
        }
        else
        {
            fx /= magnitude;
            fz /= magnitude;
        }

        // Same lattice coordinates as Snap, kept as u and v so the neighbours can be stepped from
        // them.
        var u = SnapAxis((x - ox) * fz - (z - oz) * fx, 0f, spacing);
        var v = SnapAxis((x - ox) * fx + (z - oz) * fz, 0f, spacing);
        PlantGrid.World(ox, oz, fx, fz, u, v, out sx, out sz);

        var best = float.MaxValue;
        // The 0.001 slack lets a plant sitting exactly at the clearance count as clear despite
        // rounding. Squared distances spare a square root.
        var min = clearance - 0.001f;
        for (var yy = -1; yy <= 1; yy++)
        {
            for (var xx = -1; xx <= 1; xx++)
            {
                PlantGrid.World(ox, oz, fx, fz, u + yy * spacing, v + xx * spacing,
                    out var cx, out var cz);
                var clear = true;
                for (var j = 0; j < taken && clear; j++)
                {
                    var ex = takenX[j] - cx;
                    var ez = takenZ[j] - cz;
                    if (ex * ex + ez * ez < min * min)
                    {
                        clear = false;
                    }
                }

                if (!clear)
                {
                    continue;
                }

                var dx = cx - x;
                var dz = cz - z;
                var distance = dx * dx + dz * dz;
                // Strict less-than keeps the first cell scanned on a tie, and a NaN distance never
                // wins. sx and sz already hold the snapped cell, which stays when no cell is
                // clear.
                if (!(distance < best))
                {
                    continue;
                }

                best = distance;
                sx = cx;
                sz = cz;
            }
        }
    }

    // Aiming at the player's feet, or with no spacing, keeps the aim point and gives no heading.
    // Otherwise the heading runs from the player to the aim, and the point lies one spacing along it.
    public static bool FreeSnap(float aimX, float aimZ, float px, float pz, float spacing,
        out float x, out float z, out float fx, out float fz)
    {
        var dx = aimX - px;
        var dz = aimZ - pz;
        var length = (float)Math.Sqrt(dx * dx + dz * dz);
        x = aimX;
        z = aimZ;
        fx = 0f;
        fz = 1f;
        // The negated test also turns away a NaN spacing.
        if (length < 0.05f || !(spacing > 0f))
        {
            return false;
        }

        fx = dx / length;
        fz = dz / length;
        x = px + fx * spacing;
        z = pz + fz * spacing;
        return true;
    }

    // Of the four quarter-turns of the heading, the one whose block (at most TurnCells a side, the
    // anchor cell left out) overlaps the fewest planted cells wins. Ties keep the earlier turn, so the
    // given heading comes first.
    public static void TurnAway(float ax, float az, float fx, float fz, int rows, int columns,
        float spacing, float[] takenX, float[] takenZ, int taken, float clearance, out float hx, out float hz)
    {
        hx = fx;
        hz = fz;

        // Capping at TurnCells bounds the work at fifteen cells per turn, each checked against
        // every planted position.
        if (rows > TurnCells)
        {
            rows = TurnCells;
        }

        if (columns > TurnCells)
        {
            columns = TurnCells;
        }

        var least = int.MaxValue;
        var min = clearance - 0.001f;
        for (var turn = 0; turn < 4; turn++)
        {
            // Turns 1 and 3 rotate the heading a quarter each way, turn 2 reverses it, and turn 0
            // keeps it.
            var cx = turn == 0 ? fx : turn == 1 ? fz : turn == 2 ? -fx : -fz;
            var cz = turn == 0 ? fz : turn == 1 ? -fx : turn == 2 ? -fz : fx;

            var overlaps = 0;
            for (var row = 0; row < rows; row++)
            {
                for (var col = 0; col < columns; col++)
                {
                    if (row == 0 && col == 0)
                    {
                        continue;
                    }

                    PlantGrid.World(ax, az, cx, cz, col * spacing, row * spacing, out var x, out var z);
                    for (var j = 0; j < taken; j++)
                    {
                        var dx = takenX[j] - x;
                        var dz = takenZ[j] - z;
                        if (dx * dx + dz * dz < min * min)
                        {
                            overlaps++;
                            // A cell counts once however many plants crowd it.
                            break;
                        }
                    }
                }
            }

            // Ties keep the earlier turn, and because least starts at int.MaxValue, turn 0 is
            // always taken first.
            if (overlaps >= least)
            {
                continue;
            }

            least = overlaps;
            hx = cx;
            hz = cz;
        }
    }

    // Alone when at least two spacings from the nearest plant.
    public static bool Alone(float distance, float spacing)
    { return !(distance < spacing * 2f); }

    // Same plant, or the same spacing.
    public static bool Snaps(bool sameKind, float spacing, float existingSpacing)
    { return sameKind || SameSpacing(spacing, existingSpacing); }

    public static bool Tilts(bool spread, bool onTheGround)
    { return spread && onTheGround; }

    // A lean within TiltDegrees either way per axis, the same each time for the same seed and cell.
    public static float Tilt(int seed, int cell, int axis)
    { return (Sample(seed, cell, 4 + axis) * 2f - 1f) * TiltDegrees; }

    // One cell unless both the plan and the fitting count hold more; then the fitting count.
    public static int CostCells(int planned, int fitting)
    {
        // A plan of 3 with 2 fitting costs 2, and a plan of 1 costs 1 whatever fits.
        if (planned <= 1 || fitting <= 1)
        {
            return 1;
        }

        return fitting;
    }

    // Six percent of the spacing, capped at 0.15.
    public static float Spread(float spacing)
    { return Math.Min(0.15f, Math.Max(0f, spacing) * 0.06f); }

    // Turns the new direction by whichever quarter-turn lies closest to the current heading. A
    // direction too short to read keeps the heading.
    public static void Heading(float fx, float fz, float dx, float dz, out float x, out float z)
    {
        var length = (float)Math.Sqrt(dx * dx + dz * dz);
        if (length < 0.0001f)
        {
            x = fx;
            z = fz;
            return;
        }

        dx /= length;
        dz /= length;
        var along = fx * dx + fz * dz;
        var across = fx * dz - fz * dx;
        // Ties at 45 degrees go to the direction itself. With heading (0,1), a drag along (1,0)
        // has along 0 and across -1, so the result is (0,1) again.
        if (Math.Abs(along) >= Math.Abs(across))
        {
            var sign = along < 0f ? -1f : 1f;
            x = dx * sign;
            z = dz * sign;
        }
        else
        {
            var sign = across < 0f ? -1f : 1f;
            x = dz * sign;
            z = -dx * sign;
        }
    }

    /// <summary>
    /// Leaves room for the spread on either side, so a minimum of 1 with spread gives 1 + 2 × 0.06
    /// = 1.12.
    /// </summary>
    public static float CellSpacing(float minimum, bool spread)
    { return minimum + (spread ? 2f * Spread(minimum) : 0f); }

    // A hash of seed, cell and channel into [0, 1): the same inputs always give the same value.
    public static float Sample(int seed, int cell, int channel)
    {
        // Multiplication binds tighter than ^, so each term is scaled before mixing, and the
        // products wrap on overflow in the default unchecked context.
        var v = seed ^ cell * 374761393 ^ channel * 668265263;
        // The uint casts make the shifts logical, so the sign bit is not smeared in.
        var h = (v ^ (int)((uint)v >> 13)) * 1274126177;
        h ^= (int)((uint)h >> 16);
        // Dividing by 2^32 maps the 32-bit hash onto the unit range.
        return (uint)h / 4294967296f;
    }
}

/*
 * Turns boxes into snap points for vine placement using plain float math. Callers feed collider
 * and renderer boxes through AppendBox, which moves each corner through a chain of LocalFrame
 * transforms into one shared space. Union then takes the extents of the collider corners, or of
 * the renderer corners when no collider corner is marked for use. Points turns those extents into
 * seven snap points, returns a fixed set when they are too thin, and returns nothing when the
 * piece already has its own snap points.
 */
using System.Collections.Generic;

namespace CyriBex.Farming
{
    /// <summary>A snap point in a piece's local space.</summary>
    public struct SnapPoint
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public SnapPoint(float x, float y, float z)
        {
            X = x; Y = y; Z = z;
        }
    }

    /// <summary>
    /// Snap points for a piece, taken from the centre and face centres of its bounds. Box corners
    /// are carried through a chain of <see cref="LocalFrame"/> transforms, leaf first and up to the
    /// root, and gathered into one axis-aligned union.
    /// </summary>
    public static class VineSnapRules
    {
        /// <summary>Returned when the source already carries its own snap points.</summary>
        private static readonly SnapPoint[] None = new SnapPoint[0];

        /// <summary>Centre and face centres of a unit cube around the origin.</summary>
        private static readonly SnapPoint[] Fallback = new SnapPoint[]
        {
            new SnapPoint(0f, 0f, 0f),
            new SnapPoint(0.5f, 0f, 0f), new SnapPoint(-0.5f, 0f, 0f),
            new SnapPoint(0f, 0.5f, 0f), new SnapPoint(0f, -0.5f, 0f),
            new SnapPoint(0f, 0f, 0.5f), new SnapPoint(0f, 0f, -0.5f)
        };

        /// <summary>One transform level: position, rotation quaternion and scale.</summary>
        public struct LocalFrame
        {
            public readonly float X, Y, Z;
            public readonly float Qx, Qy, Qz, Qw;
            public readonly float Sx, Sy, Sz;

            public LocalFrame(float x, float y, float z,
                              float qx, float qy, float qz, float qw,
                              float sx, float sy, float sz)
            {
                X = x; Y = y; Z = z;
                Qx = qx; Qy = qy; Qz = qz; Qw = qw;
                Sx = sx; Sy = sy; Sz = sz;
            }
        }

        /// <summary>One box corner and whether it counts toward the union.</summary>
        public struct SnapCorner
        {
            public readonly bool Use;
            public readonly float X, Y, Z;

            public SnapCorner(bool use, float x, float y, float z)
            {
                Use = use;
                X = x; Y = y; Z = z;
            }
        }

        /// <summary>True when the spread along any axis exceeds 0.05.</summary>
        public static bool UsableBounds(
            float minX, float maxX,
            float minY, float maxY,
            float minZ, float maxZ)
        {
            // Only one axis has to exceed the limit, so a flat 2 × 0 × 2 box counts. A 0.04 cube
            // falls back.
            return maxX - minX > 0.05f || maxY - minY > 0.05f || maxZ - minZ > 0.05f;
        }

        /// <summary>
        /// The snap points for a piece: none when the source has its own, the unit cube fallback
        /// when the bounds are missing or too small, else the centre and face centres of the bounds.
        /// </summary>
        public static SnapPoint[] Points(
            bool sourceHasSnap,
            bool hasBounds,
            float minX, float maxX,
            float minY, float maxY,
            float minZ, float maxZ)
        {
            // Own snap points win over any bounds. The empty array returned is shared.
            if (sourceHasSnap) return None;
            // This same array is returned on every call, so a caller that replaces an element
            // changes later results.
            if (!hasBounds || !UsableBounds(minX, maxX, minY, maxY, minZ, maxZ)) return Fallback;

            float cx = (minX + maxX) * 0.5f;
            float cy = (minY + maxY) * 0.5f;
            float cz = (minZ + maxZ) * 0.5f;
            // The order is centre, +X, -X, +Y, -Y, +Z, -Z, the same as Fallback.
            return new SnapPoint[]
            {
                new SnapPoint(cx, cy, cz),
                new SnapPoint(maxX, cy, cz), new SnapPoint(minX, cy, cz),
                new SnapPoint(cx, maxY, cz), new SnapPoint(cx, minY, cz),
                new SnapPoint(cx, cy, maxZ), new SnapPoint(cx, cy, minZ)
            };
        }

        /// <summary>Apply one frame in place: scale, rotate by the quaternion, then translate by the position.</summary>
        public static void Transform(ref float x, ref float y, ref float z, LocalFrame frame)
        {
            // Scale is applied on the local axes before rotation, so non-uniform scale stretches
            // first.
            x *= frame.Sx; y *= frame.Sy; z *= frame.Sz;
            // t = 2(q × v), then v' = v + w·t + q × t. This rotates v only for a unit quaternion;
            // other values do not give a pure rotation.
            float tx = 2f * (frame.Qy * z - frame.Qz * y);
            float ty = 2f * (frame.Qz * x - frame.Qx * z);
            float tz = 2f * (frame.Qx * y - frame.Qy * x);
            float rx = x + frame.Qw * tx + (frame.Qy * tz - frame.Qz * ty);
            float ry = y + frame.Qw * ty + (frame.Qz * tx - frame.Qx * tz);
            float rz = z + frame.Qw * tz + (frame.Qx * ty - frame.Qy * tx);
            x = rx + frame.X; y = ry + frame.Y; z = rz + frame.Z;
        }

        /// <summary>
        /// Append one box's eight corners, each carried through every frame and marked with
        /// <paramref name="use"/>. <paramref name="frames"/> is applied in order; null leaves the
        /// corners untouched.
        /// </summary>
        public static void AppendBox(
            List<SnapCorner> into,
            bool use,
            float cx, float cy, float cz,
            float sx, float sy, float sz,
            IList<LocalFrame> frames)
        {
            if (into == null) return;
            float hx = sx * 0.5f, hy = sy * 0.5f, hz = sz * 0.5f;
            // Bit 0 picks the X side, bit 1 the Y side and bit 2 the Z side. For example, 5
            // (binary 101) is (+hx, -hy, +hz).
            for (int corner = 0; corner < 8; corner++)
            {
                float x = cx + ((corner & 1) == 0 ? -hx : hx);
                float y = cy + ((corner & 2) == 0 ? -hy : hy);
                float z = cz + ((corner & 4) == 0 ? -hz : hz);
                if (frames != null)
                {
                    // frames[0] is applied first to each corner.
                    for (int i = 0; i < frames.Count; i++) Transform(ref x, ref y, ref z, frames[i]);
                }
                into.Add(new SnapCorner(use, x, y, z));
            }
        }

        /// <summary>
        /// The axis-aligned union of the used collider corners, or of the used renderer corners
        /// when no collider corner is used. False, with zeros, when neither has a used corner.
        /// </summary>
        public static bool Union(
            IList<SnapCorner> colliders,
            IList<SnapCorner> renderers,
            out float minX, out float maxX,
            out float minY, out float maxY,
            out float minZ, out float maxZ)
        {
            // Renderer corners are used only when no collider corner is used. The two sets are
            // never merged.
            if (Accumulate(colliders, out minX, out maxX, out minY, out maxY, out minZ, out maxZ))
                return true;
            return Accumulate(renderers, out minX, out maxX, out minY, out maxY, out minZ, out maxZ);
        }

        /// <summary>One accumulation pass over every used corner, in caller order.</summary>
        private static bool Accumulate(
            IList<SnapCorner> corners,
            out float minX, out float maxX,
            out float minY, out float maxY,
            out float minZ, out float maxZ)
        {
            // The out values are set before the null check, so null or no used corner returns
            // false with zeros.
            minX = maxX = minY = maxY = minZ = maxZ = 0f;
            bool any = false;
            if (corners == null) return false;
            for (int i = 0; i < corners.Count; i++)
            {
                SnapCorner c = corners[i];
                if (!c.Use) continue;
                if (!any)
                {
                    // Seeding from the first used corner, not zero, keeps a box far from the
                    // origin from stretching to include it.
                    minX = maxX = c.X; minY = maxY = c.Y; minZ = maxZ = c.Z; any = true;
                    continue;
                }
                if (c.X < minX) minX = c.X; if (c.X > maxX) maxX = c.X;
                if (c.Y < minY) minY = c.Y; if (c.Y > maxY) maxY = c.Y;
                if (c.Z < minZ) minZ = c.Z; if (c.Z > maxZ) maxZ = c.Z;
            }
            return any;
        }
    }
}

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
    public struct SnapPoint
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public SnapPoint(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    // Pure geometry behind the snap points, free of Unity types so the rule is
    // unit-testable on its own. A piece that did not author any snap points
    // generates them from its bounds.
    public static class VineSnapRules
    {
        /// <summary>
        /// Returned for pieces that already have snap points, the same empty array on every such
        /// call.
        /// </summary>
        private static readonly SnapPoint[] None = new SnapPoint[0];

        /// <summary>
        /// Used when bounds are missing or too thin: the origin and one point half a unit out along
        /// each positive and negative axis, in the same order as the bounds-based points.
        /// </summary>
        private static readonly SnapPoint[] Fallback = new[]
        {
            new SnapPoint( 0f, 0f,  0f),
            new SnapPoint( 0.5f, 0f, 0f),
            new SnapPoint(-0.5f, 0f, 0f),
            new SnapPoint( 0f, 0.5f, 0f),
            new SnapPoint( 0f, -0.5f, 0f),
            new SnapPoint( 0f, 0f,  0.5f),
            new SnapPoint( 0f, 0f, -0.5f)
        };

        // A local space: scale multiplies first, then the rotation, then the offset.
        public struct LocalFrame
        {
            public readonly float X, Y, Z;
            public readonly float Qx, Qy, Qz, Qw;
            public readonly float Sx, Sy, Sz;

            public LocalFrame(float x, float y, float z, float qx, float qy, float qz, float qw,
                float sx, float sy, float sz)
            {
                X = x; Y = y; Z = z; Qx = qx; Qy = qy; Qz = qz; Qw = qw; Sx = sx; Sy = sy; Sz = sz;
            }
        }

        // One corner, plus whether it takes part in the bounds.
        public struct SnapCorner
        {
            public readonly bool Use;
            public readonly float X, Y, Z;

            public SnapCorner(bool use, float x, float y, float z)
            {
                Use = use;
                X = x;
                Y = y;
                Z = z;
            }
        }

        // Appends a box's eight corners, pushing each through every frame in order.
        public static void AppendBox(List<SnapCorner> into, bool use, float cx, float cy, float cz,
            float sx, float sy, float sz, IList<LocalFrame> frames)
        {
            // A null list receives nothing, and a null frames list leaves corners in the box's own
            // space.
            if (into == null)
                return;

            float hx = sx * 0.5f, hy = sy * 0.5f, hz = sz * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                // (-1,-1,-1)...(1,1,1) in x,y,z order.
                float x = cx + ((i & 1) == 0 ? -hx : hx);
                // Bit 0 picks the x side, bit 1 the y side and bit 2 the z side: with center
                // (0,0,0) and size (2,4,6), i = 5 sets bits 0 and 2 and gives (1, -2, 3).
                float y = cy + ((i & 2) == 0 ? -hy : hy);
                float z = cz + ((i & 4) == 0 ? -hz : hz);

                // frames[0] is applied first, so the innermost space goes first in the list, e.g.
                // a collider's own frame before its parent's.
                if (frames != null)
                    for (int r = 0; r < frames.Count; r++)
                        Transform(ref x, ref y, ref z, frames[r]);

                into.Add(new SnapCorner(use, x, y, z));
            }
        }

        /// <summary>
        /// Finds the extents of the corners marked Use, and returns false with all six outputs left
        /// at zero when the list is null or no corner is marked.
        /// </summary>
        private static bool Accumulate(IList<SnapCorner> corners,
            out float minX, out float maxX, out float minY, out float maxY, out float minZ, out float maxZ)
        {
            minX = maxX = minY = maxY = minZ = maxZ = 0f;
            bool any = false;
            if (corners == null)
                return false;

            for (int i = 0; i < corners.Count; i++)
            {
                SnapCorner c = corners[i];
                if (!c.Use)
                    continue;

                // The first used corner seeds both min and max so the zero defaults never leak in,
                // e.g. corners at x = 3 and x = 5 give 3..5, not 0..5.
                if (!any)
                {
                    minX = maxX = c.X;
                    minY = maxY = c.Y;
                    minZ = maxZ = c.Z;
                    any = true;
                    continue;
                }

                if (c.X < minX) minX = c.X;
                if (c.X > maxX) maxX = c.X;
                if (c.Y < minY) minY = c.Y;
                if (c.Y > maxY) maxY = c.Y;
                if (c.Z < minZ) minZ = c.Z;
                if (c.Z > maxZ) maxZ = c.Z;
            }

            return any;
        }

        // The collider corners when any of them are used, the renderer corners only when none are.
        public static bool Union(IList<SnapCorner> colliders, IList<SnapCorner> renderers,
            out float minX, out float maxX, out float minY, out float maxY, out float minZ, out float maxZ)
        {
            // Colliders win even with a single used corner; a collider list that is null, empty or
            // wholly unused falls through to the renderers.
            if (Accumulate(colliders, out minX, out maxX, out minY, out maxY, out minZ, out maxZ))
                return true;
            return Accumulate(renderers, out minX, out maxX, out minY, out maxY, out minZ, out maxZ);
        }

        // Whether the bounds have any extent along at least one axis.
        public static bool UsableBounds(float minX, float maxX, float minY, float maxY, float minZ, float maxZ)
        {
            // An extent counts only when it exceeds 0.05 on some axis, so a flat square with no
            // height still passes while a near-point does not.
            return (maxX - minX) > 0.05f || (maxY - minY) > 0.05f || (maxZ - minZ) > 0.05f;
        }

        // Scale, rotate, offset.
        public static void Transform(ref float x, ref float y, ref float z, LocalFrame frame)
        {
            x *= frame.Sx;
            y *= frame.Sy;
            z *= frame.Sz;

            // v + w(q × v) + q × (q × v)
            float cx = 2f * (frame.Qy * z - frame.Qz * y);
            float cy = 2f * (frame.Qz * x - frame.Qx * z);
            float cz = 2f * (frame.Qx * y - frame.Qy * x);

            float ox = x + frame.Qw * cx + (frame.Qy * cz - frame.Qz * cy);
            float oy = y + frame.Qw * cy + (frame.Qz * cx - frame.Qx * cz);
            float oz = z + frame.Qw * cz + (frame.Qx * cy - frame.Qy * cx);

            x = ox + frame.X;
            y = oy + frame.Y;
            z = oz + frame.Z;
        }

        // None when the piece already authored snap points, else the center and the six
        // face centers of its bounds, or a fixed set when the bounds are not usable.
        public static SnapPoint[] Points(bool sourceHasSnap, bool hasBounds,
            float minX, float maxX, float minY, float maxY, float minZ, float maxZ)
        {
            if (sourceHasSnap)
                return None;

            if (!hasBounds || !UsableBounds(minX, maxX, minY, maxY, minZ, maxZ))
                return Fallback;

            // Example: bounds x 0..2, y 0..1, z -1..1 give the center (1, 0.5, 0) and the first
            // face point (2, 0.5, 0).
            float cx = (minX + maxX) * 0.5f;
            float cy = (minY + maxY) * 0.5f;
            float cz = (minZ + maxZ) * 0.5f;

            return new[]
            {
                new SnapPoint(cx, cy, cz),
                new SnapPoint(maxX, cy, cz),
                new SnapPoint(minX, cy, cz),
                new SnapPoint(cx, maxY, cz),
                new SnapPoint(cx, minY, cz),
                new SnapPoint(cx, cy, maxZ),
                new SnapPoint(cx, cy, minZ)
            };
        }
    }
}

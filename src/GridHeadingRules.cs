using System;

namespace CyriBex.Farming
{
    // The player's own heading, kept apart from what was written to the ghost.
    // A read that matches the last written yaw is taken as the mod's own write
    // and ignored; any other read is the heading. Pure: no game types and no
    // clock.

    public sealed class GridHeadingRules
    {
        // The heading last read that was not the mod's own write.
        float _native;

        // The yaw last written, or NaN before the first write.
        float _written = float.NaN;

        /// <summary>
        /// The heading goes back to 0 and no write is remembered.
        /// </summary>
        public void Clear() { _native = 0f; _written = float.NaN; }

        // Takes the ghost's yaw as the heading unless it is, within a small
        // tolerance, the yaw last written.
        public void Read(float ghostYaw)
        {
            // The tolerance is a hundredth of a degree, measured the short way round.
            if (float.IsNaN(_written) || Math.Abs(Delta(ghostYaw, _written)) > 0.01f)
                _native = ghostYaw;
        }

        // Records the yaw the mod itself wrote.
        public void Wrote(float yaw)
        {
            _written = yaw;
        }

        public float Yaw { get { return _native; } }

        // The forward vector this heading implies, in the horizontal plane.
        public void Direction(out float forwardX, out float forwardZ)
        {
            // Yaw 0 points along +z, and yaw 90 along +x.
            float yawRadians = _native * (float)Math.PI / 180f;
            forwardX = (float)Math.Sin(yawRadians);
            forwardZ = (float)Math.Cos(yawRadians);
        }

        static float Delta(float a, float b)
        {
            // C# % keeps the sign of a - b, so d is folded into -180..180. With a 359 and b 1, the
            // 358 becomes -2.
            float d = (a - b) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }
    }
}

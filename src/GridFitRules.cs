using System;

namespace CyriBex.Farming
{
    // What decides whether a grid cell of a placement ghost still fits. Pure
    // decisions.
    public static class GridFitRules
    {
        /// <summary>
        /// Counts as wet only when the check is on and liquid stands above the ground.
        /// </summary>
        public static bool InWater(bool noInWater, float liquidLevel, float groundY) => noInWater && liquidLevel > groundY;

        // Ground normal's Y from finite differences of the heightfield.
        public static float NormalY(float xPlus, float xMinus, float zPlus, float zMinus, float step)
        {
            // A zero, negative or NaN step treats the ground as flat.
            if (!(step > 0f)) return 1f;

            // Central differences. With xPlus 1, xMinus 0, step 0.5 and dv 0, du is 1 and NormalY
            // is about 0.707, which counts as tilted.
            float du = (xPlus - xMinus) / (2f * step);
            float dv = (zPlus - zMinus) / (2f * step);
            return 1f / (float)Math.Sqrt(1f + du * du + dv * dv);
        }

        // normalY below 0.8 is steeper than 36.87°.
        public static bool Tilted(bool notOnTiltingSurface, float normalY) => notOnTiltingSurface && normalY < 0.8f;

        public static bool InteriorBlocks(bool allowedInDungeons, bool interior, bool interiorOverride, bool dungeonBuildKey) =>
            !allowedInDungeons && interior && !interiorOverride && !dungeonBuildKey;

        /// <summary>
        /// A non-plant always blocks; a plant blocks only when healthy.
        /// </summary>
        public static bool GrowSpaceBlocked(bool isPlant, bool healthy) => !isPlant || healthy;
    }
}

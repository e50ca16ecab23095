namespace CyriBex.Farming
{
    public static class GhostRules
    {
        /// <summary>
        /// Vines do not clip to the ground.
        /// </summary>
        public static bool ClipGround(bool vine) => !vine;

        /// <summary>
        /// A ghost is positioned either by the ground alone or by a usable collider.
        /// </summary>
        public static bool CanPosition(bool groundOnly, bool clipGround, bool usableCollider) =>
            (groundOnly && clipGround) || usableCollider;

        // Never a ghost layer, and never outside the placement ray's own mask.
        public static bool DisableCollider(int layer, int rayMask, int ghostLayer) =>
            layer != ghostLayer && (rayMask & (1 << layer)) == 0;

        /// <summary>
        /// Non-convex mesh colliders and triggers do not count.
        /// </summary>
        public static bool UsableCollider(bool enabled, bool trigger, bool mesh, bool convex) => enabled && !trigger && (!mesh || convex);
    }
}

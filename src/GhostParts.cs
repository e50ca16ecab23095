/*
 * Turns a copy of a plant or piece into an inert placement ghost. Clone instantiates the source
 * under an inactive holder, so the copy's components do not start while Plant, Pickable and
 * WildPlant are destroyed and its colour is reset. Only then is it detached to the scene root.
 * Dress then strips physics and lights, disables colliders the placement ray would not hit, moves
 * everything to the ghost layer, silences audio and particles, and removes the Piece from
 * Piece.s_allPieces. HasPlacementCollider reports whether a collider is left that can be used to
 * position the ghost.
 */
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming
{
    // Plumbing the grid placer and the consumable ghost share.
    public static class GhostParts
    {
        // The engine's piece branch of Player.UpdatePlacementGhost: neutralize, put it
        // on the ghost layer, then silence everything a live copy should not do.
        public static void Dress(Player player, GameObject ghost)
        {
            if (player == null || ghost == null) return;

            // Strip uses Destroy, which takes effect at the end of the frame rather than at once.
            Strip<Joint>(ghost);
            Strip<Rigidbody>(ghost);
            Strip<LightFlicker>(ghost);
            Strip<LightLod>(ghost);
            Strip<Light>(ghost);

            int ghostLayer = LayerMask.NameToLayer("ghost");
            Collider[] colliders = ghost.GetComponentsInChildren<Collider>(true);
            for (var i = 0; i < colliders.Length; i++)
            {
                // This must run before the layer loop below: once every object is on the ghost
                // layer, DisableCollider would return false for all of them.
                if (colliders[i] != null && GhostRules.DisableCollider(colliders[i].gameObject.layer, player.m_placeRayMask, ghostLayer))
                    colliders[i].enabled = false;
            }

            // NameToLayer returns -1 when no ghost layer exists, and then layers are left as they
            // are.
            if (ghostLayer >= 0)
            {
                Transform[] transforms = ghost.GetComponentsInChildren<Transform>(true);
                for (var i = 0; i < transforms.Length; i++) transforms[i].gameObject.layer = ghostLayer;
            }

            AudioSource[] audio = ghost.GetComponentsInChildren<AudioSource>(true);
            for (var i = 0; i < audio.Length; i++) audio[i].enabled = false;

            ZSFX[] zsfx = ghost.GetComponentsInChildren<ZSFX>(true);
            for (var i = 0; i < zsfx.Length; i++) zsfx[i].enabled = false;

            ParticleSystem[] particles = ghost.GetComponentsInChildren<ParticleSystem>(true);
            // Deactivating the GameObject also hides anything else on it and every child below it.
            for (var i = 0; i < particles.Length; i++) particles[i].gameObject.SetActive(false);

            Unlist(ghost.GetComponent<Piece>());
        }

        internal static bool HasPlacementCollider(GameObject ghost)
        {
            // Without includeInactive, only colliders on active objects are returned. A
            // MeshCollider must also be convex to count.
            Collider[] colliders = ghost.GetComponentsInChildren<Collider>();
            for (var i = 0; i < colliders.Length; i++)
            {
                var mesh = colliders[i] as MeshCollider;
                if (GhostRules.UsableCollider(colliders[i].enabled, colliders[i].isTrigger, mesh != null, mesh != null && mesh.convex))
                    return true;
            }

            return false;
        }

        public static GameObject Clone(GameObject ghost)
        {
            var holder = new GameObject("FarmingGhostHolder");
            holder.SetActive(false);
            try
            {
                // The holder is inactive, so the clone is inactive in the hierarchy and its
                // components do not Awake while they are being removed.
                GameObject clone = UnityEngine.Object.Instantiate(ghost, holder.transform);
                Drop<Plant>(clone);
                Drop<Pickable>(clone);
                Drop<WildPlant>(clone);

                MaterialManNotifier[] notifiers = clone.GetComponentsInChildren<MaterialManNotifier>(true);
                for (var i = 0; i < notifiers.Length; i++)
                {
                    MaterialMan.instance.SetValue<Color>(notifiers[i].gameObject, ShaderProps._Color, Color.white, false);
                    MaterialMan.instance.ResetValue(notifiers[i].gameObject, ShaderProps._Color);
                }

                // Once moved out of the inactive holder, the clone becomes active if its own
                // active flag is set.
                clone.transform.SetParent(null, true);
                return clone;
            }
            finally
            {
                // If anything above throws, the clone is still a child of the holder and is
                // destroyed along with it.
                UnityEngine.Object.Destroy(holder);
            }
        }

        private static void Drop<T>(GameObject root) where T : Component
        {
            T[] found = root.GetComponentsInChildren<T>(true);
            for (var i = 0; i < found.Length; i++)
            {
                // DestroyImmediate makes sure these components are gone before the clone is
                // activated at the reparent step.
                if (found[i] != null) UnityEngine.Object.DestroyImmediate(found[i]);
            }
        }

        public static void Unlist(Piece piece)
        {
            if (piece == null) return;

            // Succeeds only if the stored index still points at this piece. The piece that takes
            // its slot gets its m_myListIndex updated.
            if (IndexedList.SwapRemove(Piece.s_allPieces, piece.m_myListIndex, piece,
                    (moved, at) => moved.m_myListIndex = at))
            {
                piece.m_myListIndex = -1;
            }
        }

        private static void Strip<T>(GameObject root) where T : Component
        {
            T[] components = root.GetComponentsInChildren<T>(true);
            for (var i = 0; i < components.Length; i++)
            {
                if (components[i] != null) UnityEngine.Object.Destroy(components[i]);
            }
        }
    }
}

using HarmonyLib;
using CyriBex.Core;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Farming
{
    /// <summary>
    /// Growing plant rules - a picked wild plant shows part grown until it regrows. Pure, no Unity.
    /// </summary>
    public static class GrowingPlantRules
    {
        /// <summary>
        /// Scale of a part grown wild plant.
        /// </summary>
        public const float GrowingScale = 0.4f;

        /// <summary>
        /// A plant is eligible when its respawn time is timed (greater than zero) and it is not a vine.
        /// </summary>
        public static bool Eligible(float respawnMinutes, bool vine)
        {
            // Only a timed respawn (above zero minutes) ever ends, so only such a plant can show
            // part grown and later restore. Zero or negative never regrows. Vines are always left
            // alone.
            return respawnMinutes > 0f && !vine;
        }

        /// <summary>
        /// True when the object hidden on pick stays on while part grown: when it is the plant itself or when it frames every mesh of the model.
        /// </summary>
        public static bool KeepsHiddenOn(bool hasHidden, bool hiddenIsRoot, bool hiddenCoversModel)
        {
            // When the hidden object is the root or wraps every mesh, the pick would hide the
            // whole model, leaving nothing to show shrunken, so it must stay on.
            return hasHidden && (hiddenIsRoot || hiddenCoversModel);
        }

        /// <summary>
        /// True when the plant root itself carries a mesh, or no child of the root carries one, so the root is the one part to scale. False when the plant is built from child parts, which then scale one by one with the root left fixed.
        /// </summary>
        public static bool ScalesRoot(bool rootHasMesh, int childrenWithMesh)
        {
            // A zero or negative child count also falls back to scaling the root.
            return rootHasMesh || childrenWithMesh <= 0;
        }

        /// <summary>
        /// True when the plant shows part grown - eligible, picked and enabled.
        /// </summary>
        public static bool Shows(bool eligible, bool picked, bool enabled)
        {
            return eligible && picked && enabled;
        }

        /// <summary>
        /// True when the growing parts must be built now. A plant that does not show part grown has nothing to build.
        /// </summary>
        public static bool BuildsNow(bool shows)
        {
            return shows;
        }

        /// <summary>
        /// Scale factor for a plant part.
        /// </summary>
        public static float ScaleFor(bool shows)
        {
            return shows ? GrowingScale : 1f;
        }

        /// <summary>
        /// LOD group size for a part, divided by the scale while part grown so the group keeps the size of the full grown plant.
        /// </summary>
        public static float LodSizeFor(float fullSize, bool shows)
        {
            // LOD size is measured in the part's local space, so scaling the part by 0.4 shrinks
            // it in the world; 2 / 0.4 = 5 local gives back 2 in the world, so LOD switching stays
            // as at full size.
            return shows ? fullSize / GrowingScale : fullSize;
        }

        /// <summary>
        /// True when the hover name is filled in: the plant is picked and enabled, and is either a placed wild plant (one marked WildPlant) or has a regrowth line.
        /// </summary>
        public static bool ShowsName(bool placed, bool picked, bool enabled, bool hasRegrowLine)
        {
            return picked && enabled && (placed || hasRegrowLine);
        }

        /// <summary>
        /// Hover text for a growing plant, the name when it applies and the vanilla text is empty, otherwise the vanilla text.
        /// </summary>
        public static string HoverText(bool showsName, string native, string name)
        {
            // The name fills only an empty vanilla text; any vanilla text wins.
            return showsName && string.IsNullOrEmpty(native) ? name : native;
        }

        /// <summary>
        /// True when the plant can be picked. An eligible plant that is already picked cannot.
        /// </summary>
        public static bool Pickable(bool eligible, bool picked)
        {
            // Plants that are not eligible are always pickable by this rule.
            return !eligible || !picked;
        }
    }

    /// <summary>
    /// Holds the full grown layout of a wild plant's scaled parts, its LOD group sizes, the object kept on, the hover box and the solid colliders with their layers.
    /// </summary>
    public sealed class GrowingPlant : MonoBehaviour
    {
        internal Transform[] Parts;
        internal Vector3[] FullScale;
        internal Vector3[] FullPosition;
        internal LODGroup[] Lods;
        internal float[] LodSizes;
        internal GameObject KeptOn;
        internal BoxCollider Hover;
        internal GameObject[] Solid;
        internal int[] SolidLayers;

        void OnDestroy()
        {
            // Keeps Live from holding a component whose plant object is gone.
            GrowingPlants.Forget(this);
        }
    }

    /// <summary>
    /// Shows a picked wild plant part grown: its model is scaled down, its colliders are moved to the non solid layer, a hover box is added, and picking it is refused until it regrows. Vines and plants without a timed respawn are left alone. Everything is restored when the feature is undone.
    /// </summary>
    public static class GrowingPlants
    {
        static Harmony _harmony;

        public static void Init()
        {
            _harmony = new Harmony("miteren.cyribex.farming.growing");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "farming growing plants");
            Ledger.Add("farming growing plants", Undo);
        }

        /// <summary>
        /// Restores every live growing plant to its loaded form and retires the build.
        /// </summary>
        static void Undo()
        {
            // Walks a copy so Forget, reached through OnDestroy, cannot change the set being
            // iterated.
            List<GrowingPlant> list = new List<GrowingPlant>(Live);
            for (int i = 0; i < list.Count; i++)
            {
                GrowingPlant growing = list[i];
                if (growing == null)
                {
                    continue;
                }
                // Full scale, positions and layers are put back before the component that recorded
                // them is destroyed.
                Size(growing, false);
                Solidity(growing, false);
                if (growing.Hover != null)
                {
                    growing.Hover.enabled = false;
                    UnityEngine.Object.Destroy(growing.Hover.gameObject);
                }
                Pickable pick = growing.GetComponent<Pickable>();
                if (pick != null && growing.KeptOn != null)
                {
                    // Puts the kept-on object back under the vanilla rule: on only while unpicked
                    // and enabled.
                    growing.KeptOn.SetActive(!pick.GetPicked() && pick.GetEnabled == 1);
                }
                UnityEngine.Object.Destroy(growing);
            }
            // Destroy is deferred, so Live is emptied here rather than waiting for each OnDestroy.
            Live.Clear();
        }

        internal static void Forget(GrowingPlant growing)
        {
            Live.Remove(growing);
        }

        internal static void Apply(Pickable pick)
        {
            if (pick == null)
            {
                return;
            }
            GrowingPlant growing = pick.GetComponent<GrowingPlant>();
            // Eligibility is passed as true because it is tested once, before Build; an existing
            // component is taken as eligible.
            bool shows = GrowingPlantRules.Shows(true, pick.GetPicked(), pick.GetEnabled == 1);
            if (growing == null)
            {
                // A standing plant gets no component; it is built the first time it shows picked.
                if (!GrowingPlantRules.BuildsNow(shows))
                {
                    return;
                }
                ZNetView view = pick.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    return;
                }
                if (!GrowingPlantRules.Eligible(WildPlants.RespawnMinutes(pick), pick.GetComponent<Vine>() != null))
                {
                    return;
                }
                growing = Build(pick);
            }
            // The pick hides this object, so it is switched back on for the shrunken model to be
            // seen.
            if (shows && growing.KeptOn != null && !growing.KeptOn.activeSelf)
            {
                growing.KeptOn.SetActive(true);
            }
            Size(growing, shows);
            Solidity(growing, shows);
            if (growing.Hover != null)
            {
                growing.Hover.enabled = shows;
            }
        }

        static void Size(GrowingPlant growing, bool shows)
        {
            float scale = GrowingPlantRules.ScaleFor(shows);
            for (int i = 0; i < growing.Parts.Length; i++)
            {
                Transform part = growing.Parts[i];
                if (part == null)
                {
                    continue;
                }
                // Scaling from the recorded full values means repeated Apply calls never compound:
                // 1 becomes 0.4, never 0.16.
                part.localScale = growing.FullScale[i] * scale;
                // The root keeps its world place. A child part's offset shrinks with it, so a part
                // at (1,0,0) moves to (0.4,0,0) and stays near the root.
                if (part != growing.transform)
                {
                    part.localPosition = growing.FullPosition[i] * scale;
                }
            }
            for (int i = 0; i < growing.Lods.Length; i++)
            {
                if (growing.Lods[i] != null)
                {
                    growing.Lods[i].size = GrowingPlantRules.LodSizeFor(growing.LodSizes[i], shows);
                }
            }
        }

        static int NonSolid
        {
            get
            {
                // -1 means not looked up yet. NameToLayer also returns -1 for a missing layer, so
                // a missing layer is looked up again on every read.
                if (_nonSolid < 0)
                {
                    _nonSolid = LayerMask.NameToLayer("piece_nonsolid");
                }
                return _nonSolid;
            }
        }

        static void Solidity(GrowingPlant growing, bool shows)
        {
            // Without the non-solid layer the colliders are left as they are.
            if (growing.Solid == null || NonSolid < 0)
            {
                return;
            }
            for (int i = 0; i < growing.Solid.Length; i++)
            {
                GameObject part = growing.Solid[i];
                if (part == null)
                {
                    continue;
                }
                int layer = shows ? NonSolid : growing.SolidLayers[i];
                if (part.layer != layer)
                {
                    part.layer = layer;
                }
            }
        }

        /// <summary>
        /// Records the parts to scale, their full scale and position, the LOD group sizes, the object kept on, the hover box and the solid colliders with their layers. A root carrying a mesh, or with no mesh-carrying child, is the one part to scale; otherwise every child of the root holding a mesh is a part. The object hidden on pick is kept on when it is the plant itself or frames every mesh.
        /// </summary>
        static GrowingPlant Build(Pickable pick)
        {
            Transform self = pick.transform;
            GameObject hidden = pick.m_hideWhenPicked;
            List<Renderer> meshes = new List<Renderer>();
            // Inactive renderers are included so the model hidden on pick still counts while it is
            // off.
            Renderer[] renderers = pick.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] is MeshRenderer || renderers[i] is SkinnedMeshRenderer)
                {
                    meshes.Add(renderers[i]);
                }
            }
            bool rootMesh = false;
            // Starts true only when there is a hidden object, and any mesh outside it clears the
            // flag. With no meshes at all it stays true.
            bool coversMesh = hidden != null;
            for (int i = 0; i < meshes.Count; i++)
            {
                if (meshes[i].transform == self)
                {
                    rootMesh = true;
                }
                if (hidden != null && !meshes[i].transform.IsChildOf(hidden.transform))
                {
                    coversMesh = false;
                }
            }
            // The parts that hold the meshes as children of the root, for a plant built from those.
            List<Transform> children = new List<Transform>();
            for (int i = 0; i < self.childCount; i++)
            {
                Transform child = self.GetChild(i);
                for (int j = 0; j < meshes.Count; j++)
                {
                    // IsChildOf is also true for the transform itself, so a child carrying the
                    // mesh directly counts.
                    if (meshes[j].transform.IsChildOf(child))
                    {
                        children.Add(child);
                        break;
                    }
                }
            }
            if (GrowingPlantRules.ScalesRoot(rootMesh, children.Count))
            {
                children.Clear();
                children.Add(self);
            }
            GrowingPlant growing = pick.gameObject.AddComponent<GrowingPlant>();
            growing.Parts = children.ToArray();
            // FullScale and FullPosition are indexed in step with Parts.
            growing.FullScale = new Vector3[children.Count];
            growing.FullPosition = new Vector3[children.Count];
            List<LODGroup> ranges = new List<LODGroup>();
            for (int i = 0; i < children.Count; i++)
            {
                growing.FullScale[i] = children[i].localScale;
                growing.FullPosition[i] = children[i].localPosition;
                // LODGroups under every part, inactive ones included; LodSizes is indexed in step
                // with Lods.
                ranges.AddRange(children[i].GetComponentsInChildren<LODGroup>(true));
            }
            growing.Lods = ranges.ToArray();
            growing.LodSizes = new float[ranges.Count];
            for (int i = 0; i < ranges.Count; i++)
            {
                growing.LodSizes[i] = ranges[i].size;
            }
            bool keepOn = GrowingPlantRules.KeepsHiddenOn(hidden != null, hidden == pick.gameObject, coversMesh);
            growing.KeptOn = keepOn ? hidden : null;
            // The hover box is made before the collider scan so the scan can leave it out of
            // Solid.
            growing.Hover = HoverBounds(pick, growing);
            List<GameObject> solid = new List<GameObject>();
            Collider[] colliders = pick.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                // Triggers are skipped, and a game object with several colliders is listed once,
                // since the layer belongs to the object.
                if (colliders[i] != null && !colliders[i].isTrigger && colliders[i] != growing.Hover && !solid.Contains(colliders[i].gameObject))
                {
                    solid.Add(colliders[i].gameObject);
                }
            }
            growing.Solid = solid.ToArray();
            growing.SolidLayers = new int[growing.Solid.Length];
            for (int i = 0; i < growing.Solid.Length; i++)
            {
                // These layers are the ones restored when the plant stands again or the feature is
                // undone.
                growing.SolidLayers[i] = growing.Solid[i].layer;
            }
            // Live lets Undo reach every built plant.
            Live.Add(growing);
            return growing;
        }

        /// <summary>
        /// A hover box covering the enabled, non trigger colliders of the full grown parts, in the plant's own space, with the kept on object switched on while it is measured. None when the root is the one scaled part or no collider is found. The box sits on the non solid layer (the piece layer when that is missing) and starts disabled.
        /// </summary>
        static BoxCollider HoverBounds(Pickable pick, GrowingPlant growing)
        {
            // When the root is the one scaled part, no hover box is made.
            if (growing.Parts.Length == 1 && growing.Parts[0] == pick.transform)
            {
                return null;
            }
            GameObject kept = growing.KeptOn;
            bool keptOn = kept == null || kept.activeSelf;
            if (!keptOn)
            {
                // Colliders under an inactive object are not found by the search below, so the
                // kept object is switched on while measuring.
                kept.SetActive(true);
            }
            // Makes collider bounds reflect any transform or activation change made this frame.
            Physics.SyncTransforms();
            Bounds bounds = new Bounds();
            bool any = false;
            for (int i = 0; i < growing.Parts.Length; i++)
            {
                // Build runs before the first Size call, so the parts are still at full size when
                // measured here.
                Collider[] colliders = growing.Parts[i].GetComponentsInChildren<Collider>();
                for (int j = 0; j < colliders.Length; j++)
                {
                    Collider col = colliders[j];
                    if (!col.enabled || col.isTrigger)
                    {
                        continue;
                    }
                    Bounds world = col.bounds;
                    // The eight corners of each world box are taken into plant space; bits 0, 1
                    // and 2 pick the sign on x, y and z, so c = 5 gives (+,-,+). This keeps the
                    // box whole for a rotated plant.
                    for (int c = 0; c < 8; c++)
                    {
                        Vector3 corner = world.center + Vector3.Scale(world.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                        Vector3 local = pick.transform.InverseTransformPoint(corner);
                        if (!any)
                        {
                            // The first corner seeds the bounds; a default Bounds would also take
                            // in the origin.
                            bounds = new Bounds(local, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            bounds.Encapsulate(local);
                        }
                    }
                }
            }
            if (!keptOn)
            {
                kept.SetActive(false);
            }
            if (!any)
            {
                return null;
            }
            GameObject host = new GameObject("Growing hover");
            // On the non-solid layer the box can be hovered without blocking movement.
            host.layer = NonSolid >= 0 ? NonSolid : LayerMask.NameToLayer("piece");
            // Local pose is kept, so the box sits in the plant space the bounds were measured in.
            host.transform.SetParent(pick.transform, false);
            BoxCollider box = host.AddComponent<BoxCollider>();
            box.center = bounds.center;
            box.size = bounds.size;
            // Apply enables the box only while the plant shows part grown.
            box.enabled = false;
            return box;
        }

        readonly static HashSet<GrowingPlant> Live = new HashSet<GrowingPlant>();

        static int _nonSolid = -1;

        static class Patches
        {
            [HarmonyPatch(typeof(Pickable), "SetPicked")]
            [HarmonyPostfix]
            static void AfterSetPicked(Pickable __instance)
            {
                // Runs after every picked-state change, both the pick and the regrowth.
                Apply(__instance);
            }

            [HarmonyPatch(typeof(Pickable), "CanBePicked")]
            [HarmonyPostfix]
            static void AfterCanBePicked(Pickable __instance, ref bool __result)
            {
                // Only ever narrows a true result; a vanilla refusal stands.
                if (__result && __instance.GetComponent<GrowingPlant>() != null)
                {
                    __result = GrowingPlantRules.Pickable(true, __instance.GetPicked());
                }
            }

            [HarmonyPatch(typeof(Pickable), "Interact")]
            [HarmonyPrefix]
            static bool BeforeInteract(Pickable __instance, ref bool __result, bool __runOriginal = true)
            {
                // Another prefix has already skipped the original, so it stays skipped and its
                // result is left untouched.
                if (!__runOriginal)
                {
                    return false;
                }
                if (__instance.GetComponent<GrowingPlant>() == null || GrowingPlantRules.Pickable(true, __instance.GetPicked()))
                {
                    return true;
                }
                // A picked growing plant refuses the interaction and the vanilla Interact is
                // skipped.
                __result = false;
                return false;
            }
        }
    }
}

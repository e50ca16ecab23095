/*
 * Adds a current / max durability reading to the crosshair hover label for rocks, trees, logs,
 * destructibles and WearNTear objects that are not pieces, and offers helpers that report or
 * damage the nearest rock. Init installs the Harmony postfix on Hud.UpdateCrosshair and registers
 * a Ledger callback that turns the flag off and empties the hover cache. Each postfix call asks
 * ObjectHealth which component the hovered object belongs to; ObjectHealth passes the work to
 * MineText, Mine5Text or ZdoHealth, and each of these formats its text through
 * ResourceHealthRules.Line. Nearest and HurtNearest both use Consider to pick the closest rock
 * within MaxReach.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Farming
{
    /// <summary>
    /// Current/max durability on the hover label of harvestable materials.
    /// </summary>
    public static class ResourceHealth
    {
        /// <summary>
        /// Search radius for Nearest and HurtNearest; it is compared squared, so 12 becomes 144.
        /// </summary>
        const float MaxReach = 12f;
        /// <summary>
        /// Seconds of unscaled time during which a hover reading is reused before the same target
        /// is read again.
        /// </summary>
        const float HintInterval = 0.2f;

        static bool _on;
        static HarmonyLib.Harmony _harmony;

        public static bool On => _on;

        public static void Init()
        {
            _on = true;
            _harmony = new HarmonyLib.Harmony("miteren.cyribex.farming.resource_health");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "farming resource health");
            // The registered callback turns the flag off and drops the cached target, component
            // and line, so no stale reading survives it.
            Ledger.Add("farming resource health state", () =>
            {
                _on = false;
                Patches.Clear();
            });
        }

        static class Patches
        {
            /// <summary>
            /// Hover cache shared by every postfix call: the last target, its resource component
            /// and that component's object name, the text last written, and when the target may be
            /// read again.
            /// </summary>
            static GameObject _target;
            static Component _resource;
            static string _prefab;
            static string _line;
            static float _next;

            internal static void Clear()
            {
                _target = null;
                _resource = null;
                _line = null;
                _prefab = null;
                _next = 0f;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
            static void ResourceHover(Hud __instance, Player player)
            {
                // Nothing is touched when there is no player or label, or while a text viewer is
                // showing.
                if (player == null || __instance.m_hoverName == null || TextViewer.instance != null && TextViewer.instance.IsVisible())
                    return;
                GameObject hover = player.GetHoverObject();
                if (hover == null)
                    return;
                // Within HintInterval of the last read on the same target, the cached line is
                // written back without reading the ZDO again; a null cache means the last read
                // found nothing to show, so the label is left alone.
                if (hover == _target && Time.unscaledTime < _next)
                {
                    if (_line != null)
                        __instance.m_hoverName.text = _line;
                    return;
                }
                // The cache is reset before reading, so a target with no reading leaves _line null
                // and the label unedited until the next refresh.
                _target = hover;
                _next = Time.unscaledTime + HintInterval;
                _line = null;
                string health = ObjectHealth(hover, out Component resource);
                if (string.IsNullOrEmpty(health))
                    return;
                // The object name is fetched only when the resource component changes, and
                // HudResourceRules.HasDisplayName checks it alongside the label.
                if (_resource != resource) { _resource = resource; _prefab = resource.gameObject.name; }

                string name = __instance.m_hoverName.text;
                // An empty label falls back to the parent Hoverable's name, localized when
                // Localization is available.
                if (string.IsNullOrEmpty(name))
                {
                    Hoverable hoverable = hover.GetComponentInParent<Hoverable>();
                    name = hoverable != null ? hoverable.GetHoverName() : null;
                    if (!string.IsNullOrEmpty(name) && Localization.instance != null)
                        name = Localization.instance.Localize(name);
                }
                // When HasDisplayName rejects the name, only TreeBase and TreeLog continue, with
                // an empty name so that WithName returns the bare health.
                if (!HudResourceRules.HasDisplayName(name, _prefab))
                {
                    // A tree or log without a display name still shows its durability, unlabelled.
                    if (!(resource is TreeBase) && !(resource is TreeLog))
                        return;
                    name = "";
                }
                // WithName puts the health before the first line break, so "Rock\nsecond line"
                // with "80 / 120" becomes "Rock 80 / 120\nsecond line".
                _line = ResourceHealthRules.WithName(name, health);
                __instance.m_hoverName.text = _line;
            }
        }

        /// <summary>The nearest rock's health line: "80 / 120". "none" when nothing is close.</summary>
        public static string Nearest(Vector3 point)
        {
            Component best = null;
            // Starting at the reach squared means only rocks within MaxReach can win.
            float bestD = MaxReach * MaxReach;
            // Both rock kinds feed the same running best, so the overall nearest wins; at equal
            // distance the later one replaces the earlier, so a MineRock5 beats a MineRock.
            Consider(ref best, ref bestD, point, UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None));
            Consider(ref best, ref bestD, point, UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None));
            if (best == null)
                return "none";
            string line = best is MineRock mine ? MineText(mine) : Mine5Text((MineRock5)best);
            // A rock that is found but whose text cannot be built still reports "none".
            return string.IsNullOrEmpty(line) ? "none" : line;
        }

        /// <summary>A regular rock's crosshair text: the summed ZDO parts against the full total.</summary>
        public static string MineText(MineRock rock)
        {
            if (rock == null)
                return null;
            ZNetView nv = rock.m_nview;
            if (nv == null || !nv.IsValid())
                return null;
            ZDO zdo = nv.GetZDO();
            if (zdo == null)
                return null;
            // This is the per-part maximum; zero, negative or NaN gives no line.
            float full = rock.GetHealth();
            if (!(full > 0f))
                return null;
            Collider[] parts = rock.m_hitAreas;
            // Without hit areas, the part count is the number of child colliders.
            int count = parts != null ? parts.Length : ColliderCount(rock);
            if (count <= 0)
                return null;
            float total = 0f;
            for (int i = 0; i < count; i++)
            {
                // A part with no stored key counts as full, and broken parts (zero or below) add
                // nothing. Example: full 40, three parts with part 1 at 20 and part 2 at 0 gives
                // 40 + 20, so "60 / 120".
                float hp = zdo.GetFloat("Health" + i, full);
                if (hp > 0f)
                    total += hp;
            }
            return ResourceHealthRules.Line(total, full * count);
        }

        /// <summary>
        /// A living rock's crosshair text: the stored string of hit-area health against the scaled full max.
        /// </summary>
        public static string Mine5Text(MineRock5 rock)
        {
            if (rock == null)
                return null;
            ZNetView nv = rock.m_nview;
            if (nv == null || !nv.IsValid())
                return null;
            ZDO zdo = nv.GetZDO();
            if (zdo == null)
                return null;
            // Each hit area is one part; full health is the scaled per-area maximum times the area
            // count.
            List<MineRock5.HitArea> areas = rock.m_hitAreas;
            if (areas == null || areas.Count == 0)
                return null;
            float full = Scaled(rock.m_health);
            if (!(full > 0f))
                return null;
            float total = 0f;
            // An empty stored string means the in-memory area health is summed instead.
            string stored = zdo.GetString(ZDOVars.s_health, "");
            if (string.IsNullOrEmpty(stored))
            {
                for (int i = 0; i < areas.Count; i++)
                {
                    float hp = areas[i].m_health;
                    if (hp > 0f)
                        total += hp;
                }
            }
            else
            {
                try
                {
                    // The stored string decodes to a package holding a count followed by that many
                    // floats, and these are summed the same way as the in-memory values.
                    ZPackage pkg = new ZPackage(Convert.FromBase64String(stored));
                    int loaded = pkg.ReadInt();
                    for (int i = 0; i < loaded; i++)
                    {
                        float hp = pkg.ReadSingle();
                        if (hp > 0f)
                            total += hp;
                    }
                    for (int i = loaded; i < areas.Count; i++) // parts the stored string does not cover
                    {
                        float hp = areas[i].m_health;
                        if (hp > 0f)
                            total += hp;
                    }
                }
                catch (Exception)
                {
                    return null; // unreadable stored health: show nothing rather than lie
                }
            }
            return ResourceHealthRules.Line(total, full * areas.Count);
        }

        /// <summary>The max health as game code computes it: base plus the world-level bonus.</summary>
        public static float Scaled(float baseHealth)
        {
            // Non-positive, NaN or infinite bases give 0, which every caller treats as no reading.
            if (!(baseHealth > 0f) || float.IsNaN(baseHealth) || float.IsInfinity(baseHealth))
                return 0;
            if (Game.instance == null)
                return baseHealth;
            // Example: base 100, world level 2 and multiplier 0.5 give 100 + 2 × 100 × 0.5 = 200.
            // Without a Game instance the base is returned unchanged.
            return baseHealth + Game.m_worldLevel * baseHealth * Game.instance.m_worldLevelMineHPMultiplier;
        }

        /// <summary>Damage the first unbroken part of the nearest rock by `amount` and report its new reading.</summary>
        public static string HurtNearest(Vector3 point, float amount)
        {
            // Zero, negative or NaN amounts damage nothing.
            if (!(amount > 0f))
                return Nearest(point); // nothing to do: just report
            Component best = null;
            float bestD = MaxReach * MaxReach;
            Consider(ref best, ref bestD, point, UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None));
            Consider(ref best, ref bestD, point, UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None));
            if (best == null)
                return "none";
            // The damage helpers do nothing unless this client owns the rock, and in that case the
            // report that follows shows the unchanged reading.
            if (best is MineRock mine)
                HurtMine(mine, amount);
            else
                HurtMine5((MineRock5)best, amount);
            // The reading comes from a fresh Nearest search rather than from the damaged rock
            // directly.
            return Nearest(point);
        }

        static void HurtMine(MineRock rock, float amount)
        {
            ZNetView nv = rock.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
                return;
            ZDO zdo = nv.GetZDO();
            if (zdo == null)
                return;
            float full = rock.GetHealth();
            Collider[] parts = rock.m_hitAreas;
            int count = parts != null ? parts.Length : ColliderCount(rock);
            for (int i = 0; i < count; i++)
            {
                string key = "Health" + i;
                // Parts are checked in index order; the first with health left takes the whole
                // hit, clamped at 0, and no other part changes. Example: full 40 and amount 15 on
                // an unset part 0 stores 25 under "Health0".
                float hp = zdo.GetFloat(key, full);
                if (hp > 0f)
                {
                    zdo.Set(key, Mathf.Max(0f, hp - amount));
                    return;
                }
            }
        }

        /// <summary>Damage the first unbroken part; MineRock5 persists via its own health string.</summary>
        static void HurtMine5(MineRock5 rock, float amount)
        {
            ZNetView nv = rock.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
                return;
            List<MineRock5.HitArea> areas = rock.m_hitAreas;
            if (areas == null)
                return;
            // LoadHealth runs before the areas are read and SaveHealth runs after the single edit;
            // only the first area still above zero is reduced, clamped at 0.
            rock.LoadHealth();
            for (int i = 0; i < areas.Count; i++)
            {
                if (areas[i].m_health > 0f)
                {
                    areas[i].m_health = Mathf.Max(0f, areas[i].m_health - amount);
                    rock.SaveHealth();
                    return;
                }
            }
        }

        /// <summary>The part count when a rock lists no hit areas: its colliders.</summary>
        static int ColliderCount(Component thing) => thing.GetComponentsInChildren<Collider>().Length;

        /// <summary>
        /// Keeps the closest component by squared distance and skips null entries; !(d &gt; bestD)
        /// lets an equal distance replace the current best.
        /// </summary>
        static void Consider<T>(ref Component best, ref float bestD, Vector3 point, T[] found) where T : Component
        {
            if (found == null)
                return;
            for (int i = 0; i < found.Length; i++)
            {
                T rock = found[i];
                if (rock == null)
                    continue;
                float d = (rock.transform.position - point).sqrMagnitude;
                if (!(d > bestD))
                {
                    bestD = d;
                    best = rock;
                }
            }
        }

        /// <summary>What the hover object is, and its health line when one applies.</summary>
        static string ObjectHealth(GameObject target, out Component resource)
        {
            // The first matching parent component decides, checked in this fixed order: MineRock,
            // MineRock5, TreeBase, TreeLog, Destructible, then WearNTear.
            resource = target.GetComponentInParent<MineRock>();
            if (resource != null)
                return MineText((MineRock)resource);
            resource = target.GetComponentInParent<MineRock5>();
            if (resource != null)
                return Mine5Text((MineRock5)resource);
            resource = target.GetComponentInParent<TreeBase>();
            if (resource != null)
                return ZdoHealth(resource, Scaled(((TreeBase)resource).m_health));
            resource = target.GetComponentInParent<TreeLog>();
            if (resource != null)
                return ZdoHealth(resource, Scaled(((TreeLog)resource).m_health));
            // A destructible that carries a Pickable (a planted crop) shows no durability.
            resource = target.GetComponentInParent<Destructible>();
            if (resource != null && resource.GetComponentInChildren<Pickable>() != null)
                return null;
            if (resource != null)
                return ZdoHealth(resource, Scaled(((Destructible)resource).m_health));
            // Built pieces show no wear.
            if (target.GetComponentInParent<Piece>() != null)
                return null;
            resource = target.GetComponentInParent<WearNTear>();
            // The WearNTear maximum is used unscaled, unlike the other single-value kinds.
            if (resource != null)
                return ZdoHealth(resource, ((WearNTear)resource).m_health);
            return null;
        }

        /// <summary>A scalar-health harvest object's reading from its own ZDO.</summary>
        static string ZdoHealth(Component resource, float maximum)
        {
            ZNetView nv = resource.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // An object whose health was never stored reads as max / max.
            return zdo == null ? null : ResourceHealthRules.Line(zdo.GetFloat(ZDOVars.s_health, maximum), maximum);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming
{
    public static class AreaHarvest
    {
        private const int PerFrame = 8;
        private static Setting<bool> _on;
        private static Setting<float> _radius;
        private static Setting<string> _style;
        private static Harmony _harmony;
        private static bool _busy;
        private static HarvestNode[] _nodes = new HarvestNode[32];
        private static Component[] _things = new Component[32];
        private static readonly int[] Chosen = new int[50];
        private static readonly Component[] Queue = new Component[50];
        private static readonly List<Piece> Pieces = new List<Piece>();
        private static readonly HashSet<Component> Seen = new HashSet<Component>();
        private static readonly List<Component> Found = new List<Component>();
        private static readonly Dictionary<Component, float> Sent = new Dictionary<Component, float>();
        private static readonly List<Component> Stale = new List<Component>();
        private static readonly HashSet<string> Grown = new HashSet<string>(StringComparer.Ordinal);
        private static int _head;
        private static int _count;
        private static ZNetScene _grownScene;
        private static ConditionalWeakTable<Component, HoverHint> Hints = new ConditionalWeakTable<Component, HoverHint>();

        public static bool On { get { return _on != null && _on.Value; } }
        public static float Radius { get { return _radius == null ? 5f : AreaHarvestRules.ClampRadius(_radius.Value); } }
        public static HarvestStyle Style { get { return AreaHarvestRules.ParseStyle(_style == null ? null : _style.Value); } }

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle(
                "area_harvest",
                "Area harvest",
                true,
                SettingPolicy.Cosmetic,
                false);
            _radius = page.Slider(
                "harvest_radius",
                "Harvest radius",
                5f,
                1f,
                10f,
                1f,
                SettingPolicy.Cosmetic,
                true);
            _style = page.Choice(
                "harvest_style",
                "Harvest style",
                "Same kind",
                AreaHarvestRules.StyleNames,
                SettingPolicy.Cosmetic,
                true);
            // Radius and style follow the area-harvest toggle.
            page.Depends(_radius, _on);
            page.Depends(_style, _on);

            _harmony = new Harmony("example.cyribex.farming.harvest");
            LedgerTrack.Patch(_harmony, "farming area harvest");
            _harmony.PatchAll(typeof(Patches));
            _harmony.PatchAll(typeof(AreaHarvestPickup.Patches));

            Ledger.Add("farming area harvest state", delegate
            {
                ClearQueue();
                AreaHarvestPickup.Reset();
                Sent.Clear();
                Grown.Clear();
                _grownScene = null;
                // ConditionalWeakTable has no Clear on .NET Framework 4.7.2, so the table is
                // replaced instead.
                Hints = new ConditionalWeakTable<Component, HoverHint>();
                // Once the settings are null, On reads false, Radius falls back to 5 and Style
                // parses null.
                _on = null;
                _radius = null;
                _style = null;
            });
        }

        public struct Survey
        {
            public int Ready;
            public string Prefab;
        }

        public static Survey Look(Vector3 point)
        {
            Pickable source = NearestReadyPickable(point, Radius);
            // An empty result reports zero ready with the prefab "none".
            if (source == null) return new Survey
            {
                Ready = 0,
                Prefab = "none"
            };
            return new Survey
            {
                Ready = Count(source),
                Prefab = PrefabName(source)
            };
        }

        public static int Count(Pickable source)
        {
            return source == null ? 0 : Fill(source);
        }

        public static Survey LookHives(Vector3 point)
        {
            Beehive hive = null;
            // Starting at radius squared limits the result to hives inside the radius. Because
            // only strictly farther candidates are skipped, a later hive at equal distance
            // replaces an earlier one.
            float best = Radius * Radius;
            Scan(point, Radius);
            for (int i = 0; i < Found.Count; i++)
            {
                Beehive candidate = Found[i] as Beehive;
                if (!HiveReady(candidate)) continue;
                float dist = (candidate.transform.position - point).sqrMagnitude;
                if (dist > best) continue;
                best = dist;
                hive = candidate;
            }
            return hive == null ? new Survey
            {
                Ready = 0,
                Prefab = "none"
            } : new Survey
            {
                Ready = Fill(hive),
                Prefab = PrefabName(hive)
            };
        }

        internal static int Queued { get { return _count - _head; } }

        private static void Begin(Component source, Humanoid who)
        {
            if (!On || _busy || who != Player.m_localPlayer || source == null) return;
            // The source is stamped before Fill so Waiting reports it as already requested. Its
            // node is then built as not ready while its own pick is still in flight.
            Sent[source] = Time.time;
            int found = Fill(source);
            _head = 0;
            _count = 0;
            // The queue holds at most 50 neighbours. Chosen holds indices into _things from the
            // last Fill, so nothing may Scan or Fill between that call and this loop.
            for (int i = 0; i < found && _count < Queue.Length; i++)
            {
                Component thing = _things[Chosen[i]];
                // The source was already interacted with by the player's own use, so it is not
                // queued again.
                if (thing == null || thing == source) continue;
                Queue[_count++] = thing;
            }
        }

        internal static void Drain(Player player)
        {
            // Player.Update runs for every player in the scene. Only the local player drives the
            // queue.
            if (player != Player.m_localPlayer) return;
            AreaHarvestPickup.Drain(player);
            // Forget runs before the On check so Sent keeps shrinking even after the feature is
            // turned off.
            if (Sent.Count > 0) Forget();
            if (!On)
            {
                ClearQueue();
                return;
            }
            if (_count <= 0 || player != Player.m_localPlayer) return;
            // Death or teleport abandons the remaining picks rather than resuming them elsewhere.
            if (player.IsDead() || player.IsTeleporting())
            {
                ClearQueue();
                return;
            }

            int did = 0;
            // Interact below re-enters the Harmony prefixes. While _busy is set, BeforePick and
            // BeforeExtract refuse to start, and Begin returns early, so queued picks never start
            // a second area harvest.
            _busy = true;
            try
            {
                while (did < PerFrame && _head < _count)
                {
                    Component thing = Queue[_head];
                    // Each consumed slot is cleared at once so the static queue holds no reference
                    // to an object that may be destroyed before the queue empties.
                    Queue[_head++] = null;

                    Pickable berry = thing as Pickable;
                    Beehive hive = thing as Beehive;
                    if (berry != null)
                    {
                        // A queued crop may have been picked, warded or destroyed since Begin ran.
                        // It is checked again, and skipped entries do not count toward PerFrame.
                        if (!Ready(berry)) continue;
                        Sent[berry] = Time.time;
                        AreaHarvestPickup.Expect(berry, player);
                        berry.Interact(player, false, false);
                    }
                    else if (hive != null && HiveReady(hive))
                    {
                        Sent[hive] = Time.time;
                        AreaHarvestPickup.Expect(hive, player);
                        hive.Interact(player, false, false);
                    }
                    else continue;
                    did++;
                }
            }
            finally
            {
                _busy = false;
            }

            if (_head >= _count) ClearQueue();
            if (Sent.Count > 0) Forget();
        }

        /// <summary>
        /// Entries go once the object is destroyed, has answered (picked, or honey at zero), or its
        /// stamp is no longer pending. Keys are gathered in Stale first because a Dictionary cannot
        /// be changed while it is enumerated.
        /// </summary>
        private static void Forget()
        {
            Stale.Clear();
            foreach (KeyValuePair<Component, float> entry in Sent)
                if (entry.Key == null || Answered(entry.Key) || !AreaHarvestRules.Pending(entry.Value, Time.time))
                    Stale.Add(entry.Key);
            for (int i = 0; i < Stale.Count; i++) Sent.Remove(Stale[i]);
            Stale.Clear();
        }

        private static bool Answered(Component thing)
        {
            Pickable berry = thing as Pickable;
            if (berry != null) return berry.GetPicked();
            Beehive hive = thing as Beehive;
            return hive != null && hive.GetHoneyLevel() <= 0;
        }

        private static bool Waiting(Component thing)
        {
            float when;
            return Sent.TryGetValue(thing, out when) && AreaHarvestRules.Pending(when, Time.time);
        }

        private static void ClearQueue()
        {
            for (int i = 0; i < _count; i++) Queue[i] = null;
            _head = 0;
            _count = 0;
        }

        private static bool Crop(Pickable pick)
        {
            if (pick == null) return false;
            Piece piece = pick.GetComponent<Piece>();
            string prefab = PrefabName(pick);
            return AreaHarvestRules.IsCrop(
                IsStorage(pick),
                pick.GetComponent<Plant>() != null || GrownFromPlant(prefab),
                piece != null && piece.m_cultivatedGroundOnly,
                AreaHarvestRules.IsWildPrefab(prefab));
        }

        private static bool GrownFromPlant(string prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || string.IsNullOrEmpty(prefab)) return false;
            // The set of grown prefab names is rebuilt whenever ZNetScene.instance is a different
            // object, so it never carries names over from an earlier scene.
            if (_grownScene != scene)
            {
                _grownScene = scene;
                Grown.Clear();
                foreach (GameObject item in scene.m_prefabs)
                {
                    Plant plant = item == null ? null : item.GetComponent<Plant>();
                    if (plant == null || plant.m_grownPrefabs == null) continue;
                    foreach (GameObject grown in plant.m_grownPrefabs)
                        if (grown != null && grown.GetComponent<Pickable>() != null)
                            Grown.Add(grown.name);
                }
            }
            return Grown.Contains(prefab);
        }

        private static Pickable NearestReadyPickable(Vector3 point, float radius)
        {
            Scan(point, radius);
            Pickable best = null;
            float limit = radius * radius;
            for (int i = 0; i < Found.Count; i++)
            {
                Pickable candidate = Found[i] as Pickable;
                if (!Ready(candidate)) continue;
                float dist = (candidate.transform.position - point).sqrMagnitude;
                if (dist > limit) continue;
                // The limit shrinks to the best distance so far, leaving the nearest ready crop.
                limit = dist;
                best = candidate;
            }
            return best;
        }

        /// <summary>
        /// Found and Seen are shared buffers that every Scan overwrites. Callers must finish
        /// reading Found before any later Scan.
        /// </summary>
        private static void Scan(Vector3 point, float radius)
        {
            Seen.Clear();
            Found.Clear();

            Pieces.Clear();
            // Built pieces and interactable colliders can report the same object. Seen keeps Found
            // free of duplicates.
            Piece.GetAllPiecesInRadius(point, radius, Pieces);
            for (int i = 0; i < Pieces.Count; i++)
            {
                Piece piece = Pieces[i];
                if (piece == null) continue;
                Add(piece.GetComponent<Pickable>());
                Add(piece.GetComponent<Beehive>());
            }
            Pieces.Clear();

            Player local = Player.m_localPlayer;
            if (local != null)
            {
                Collider[] hits = Physics.OverlapSphere(point, radius, local.m_interactMask);
                for (int i = 0; i < hits.Length; i++)
                {
                    if (hits[i] == null) continue;
                    // Colliders often sit on child objects, so the component is looked up on the
                    // parents.
                    Add(hits[i].GetComponentInParent<Pickable>());
                    Add(hits[i].GetComponentInParent<Beehive>());
                }
            }

            // Seen is emptied so it keeps no references to scanned objects between frames.
            Seen.Clear();
        }

        private static void Add(Component thing)
        {
            if (thing != null && Seen.Add(thing)) Found.Add(thing);
        }

        private static int Fill(Component source)
        {
            Vector3 point = source.transform.position;
            string sourcePrefab = PrefabName(source);
            Scan(point, Radius);

            int count = 0;
            for (int i = 0; i < Found.Count; i++)
            {
                Component thing = Found[i];
                Pickable pick = thing as Pickable;
                Beehive hive = thing as Beehive;
                // Grows _nodes and _things together so an index into one is always valid in the
                // other.
                Ensure(count + 1);
                string prefab = PrefabName(thing);
                Vector3 at = thing.transform.position;
                Piece piece = thing.GetComponent<Piece>();
                _nodes[count] = new HarvestNode
                {
                    Prefab = prefab,
                    X = at.x,
                    Y = at.y,
                    Z = at.z,
                    Ready = pick != null ? Ready(pick) : HiveReady(hive),
                    Container = IsStorage(thing),
                    Planted = pick != null
                        && (pick.GetComponent<Plant>() != null || GrownFromPlant(prefab)),
                    Cultivated = pick != null && piece != null && piece.m_cultivatedGroundOnly,
                    Wild = pick != null && AreaHarvestRules.IsWildPrefab(prefab),
                    Hive = hive != null,
                    Self = thing == source
                };
                _things[count] = thing;
                count++;
            }
            Found.Clear();

            // Returns how many indices Select wrote into Chosen. Begin trusts those indices to be
            // below count.
            return AreaHarvestRules.Select(
                _nodes,
                count,
                sourcePrefab,
                source is Beehive,
                Crop(source as Pickable),
                Style,
                point.x,
                point.y,
                point.z,
                Radius,
                Chosen);
        }

        private static bool Ready(Pickable pick)
        {
            // The cheap flag checks run before the ZNetView lookup and the ward check.
            if (pick == null
                || !pick.isActiveAndEnabled
                || pick.GetPicked()
                || pick.GetEnabled != 1
                || !pick.CanBePicked()
                || Waiting(pick)
                || Stuck(pick)
                || IsStorage(pick))
                return false;
            ZNetView view = pick.GetComponent<ZNetView>();
            return view != null
                && view.IsValid()
                && PrivateArea.CheckAccess(pick.transform.position, 0f, false, false);
        }

        private static bool Stuck(Pickable pick)
        {
            if (!pick.m_tarPreventsPicking) return false;
            Floating buoyant = pick.GetComponent<Floating>();
            return buoyant != null && buoyant.IsInTar();
        }

        private static bool HiveReady(Beehive hive)
        {
            if (hive == null || !hive.isActiveAndEnabled || IsStorage(hive)) return false;
            return AreaHarvestRules.HiveReady(
                hive.GetHoneyLevel(),
                PrivateArea.CheckAccess(hive.transform.position, 0f, false, false),
                Waiting(hive));
        }

        private static bool IsStorage(Component thing)
        {
            // Pickables or hives inside a container or on an item stand are never harvested or
            // counted.
            return thing.GetComponentInParent<Container>() != null
                || thing.GetComponentInParent<ItemStand>() != null;
        }

        private static void Hover(Component target, ref string text)
        {
            if (!On || target == null || string.IsNullOrEmpty(text) || ZInput.instance == null || Localization.instance == null) return;
            bool pad = ZInput.IsGamepadActive();
            Localization t = Localization.instance;
            string alt = t.GetBoundKeyString(AreaHarvestRules.AltBinding(pad, ZInput.IsNonClassicFunctionality()));
            string use = t.GetBoundKeyString(pad ? "JoyUse" : "Use");
            // ConditionalWeakTable lets a destroyed target's hint be collected without any
            // explicit removal.
            HoverHint hint = Hints.GetValue(target, _ => new HoverHint());
            // Fill runs a physics scan, so the hint is rebuilt only when the native text or the
            // bound keys change, or at most every 0.25 s per target.
            if (hint.Native != text || hint.Alt != alt || hint.Use != use || Time.unscaledTime >= hint.Until)
            {
                hint.Native = text;
                hint.Alt = alt;
                hint.Use = use;
                hint.Until = Time.unscaledTime + 0.25f;
                Pickable pick = target as Pickable;
                bool ready = pick != null ? Ready(pick) : HiveReady(target as Beehive);
                int count = ready ? AreaHarvestRules.TargetCount(Fill(target)) : 0;
                hint.Text = ready ? text + "\n[<color=yellow><b>" + alt + "+" + use + "</b></color>] "
                    + FarmWords.Get(pick != null ? "Pick nearby" : "Take nearby honey")
                    + " (" + count + "/" + 51 + ", " + Radius.ToString("0.#") + " m)" : text;
            }
            text = hint.Text;
        }

        private sealed class HoverHint
        {
            public string Native;
            public string Alt;
            public string Use;
            public string Text;
            public float Until;
        }

        private static string PrefabName(Component thing)
        {
            ZNetView view = thing.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZNetScene.instance != null)
            {
                ZDO zdo = view.GetZDO();
                if (zdo != null)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    if (prefab != null) return prefab.name;
                }
            }
            // This fallback applies when no networked prefab is found. It drops a clone or copy
            // suffix, so "Bush (Clone)" gives "Bush".
            string raw = thing.gameObject.name;
            int copy = raw.IndexOf('(');
            return copy < 0 ? raw : raw.Substring(0, copy).TrimEnd();
        }

        private static void Ensure(int n)
        {
            // Doubling from the starting length of 32 always ends. For example, needing 33 slots
            // resizes both arrays to 64.
            if (_nodes.Length >= n) return;
            int wanted = _nodes.Length;
            while (wanted < n) wanted *= 2;
            Array.Resize(ref _nodes, wanted);
            Array.Resize(ref _things, wanted);
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
            [HarmonyPrefix]
            private static void BeforePick(Pickable __instance, Humanoid character, bool alt, ref bool __state)
            {
                // The decision is taken before Interact runs because afterwards the crop already
                // reads as picked and Ready would fail. __state carries the decision to the
                // postfix.
                __state = AreaHarvestRules.Starts(On, alt)
                    && !_busy
                    && character == Player.m_localPlayer
                    && Ready(__instance);
                if (__state) AreaHarvestPickup.Expect(__instance, character as Player);
            }

            [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
            [HarmonyPostfix]
            private static void AfterPick(Pickable __instance, Humanoid character, bool __state)
            {
                if (__state) Begin(__instance, character);
            }

            [HarmonyPatch(typeof(Beehive), nameof(Beehive.Interact))]
            [HarmonyPrefix]
            private static void BeforeExtract(Beehive __instance, Humanoid character, bool repeat, bool alt, ref bool __state)
            {
                __state = AreaHarvestRules.Starts(On, alt)
                    && !_busy
                    && !repeat
                    && character == Player.m_localPlayer
                    && HiveReady(__instance);
                if (__state) AreaHarvestPickup.Expect(__instance, character as Player);
            }

            [HarmonyPatch(typeof(Beehive), nameof(Beehive.Interact))]
            [HarmonyPostfix]
            private static void AfterExtract(Beehive __instance, Humanoid character, bool __state)
            {
                if (__state) Begin(__instance, character);
            }

            [HarmonyPatch(typeof(Player), "Update")]
            [HarmonyPostfix]
            private static void AfterUpdate(Player __instance)
            {
                Drain(__instance);
            }

            [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
            [HarmonyPostfix]
            private static void PickHover(Pickable __instance, ref string __result)
            {
                Hover(__instance, ref __result);
            }

            [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
            [HarmonyPostfix]
            private static void HiveHover(Beehive __instance, ref string __result)
            {
                Hover(__instance, ref __result);
            }
        }
    }
}

/*
 * Harvests many matching crops, wild plants or beehives when the local player uses one of them
 * with the alternate use input. Harmony prefixes on the Pickable and Beehive Interact methods
 * decide whether a batch starts and hand a fresh summary to the postfix. The postfix scans around
 * the used target, lets AreaHarvestRules select matching neighbours and queues them. A
 * Player.Update postfix drains that queue a few interactions per frame, then seals the summary and
 * reports it once it settles. All state is static and shared, and every Scan overwrites the
 * scratch lists that the previous scan filled.
 */
using HarmonyLib;
using CyriBex.Core;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CyriBex.Farming
{
    public static class AreaHarvest
    {
        private static Setting<bool> _on;
        private static Setting<float> _radius;
        private static Setting<string> _style;
        private static Harmony _harmony;

        /// <summary>
        /// False until Init has created the setting, so the patches do nothing before then.
        /// </summary>
        public static bool On { get { return _on != null && _on.Value; } }

        /// <summary>
        /// Falls back to 5 when Init has not run; otherwise the slider value is clamped by
        /// AreaHarvestRules.ClampRadius.
        /// </summary>
        public static float Radius
        {
            get { return _radius != null ? AreaHarvestRules.ClampRadius(_radius.Value) : AreaHarvestRules.DefaultRadius; }
        }

        public static HarvestStyle Style
        {
            // A null value is passed to ParseStyle when the setting does not exist yet, so the
            // default style is left to that parser.
            get { return AreaHarvestRules.ParseStyle(_style == null ? null : _style.Value); }
        }

        /// <summary>
        /// Creates the three settings and makes radius and style depend on the on/off toggle. The
        /// registered ledger delegate drops queued and settling batches, pending sends, the
        /// grown-prefab cache and cached hover hints, then nulls the settings so On reads false
        /// again. The patches are applied last, after all of that state exists.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("area_harvest", "Area harvest", true, SettingPolicy.ClientPreferred, false);
            _radius = page.Slider("harvest_radius", "Harvest radius", AreaHarvestRules.DefaultRadius, AreaHarvestRules.MinRadius, AreaHarvestRules.MaxRadius, 1f, SettingPolicy.ClientPreferred, true);
            _style = page.Choice("harvest_style", "Harvest style", "Same kind", AreaHarvestRules.StyleNames, SettingPolicy.ClientPreferred, true);
            page.Depends(_radius, _on);
            page.Depends(_style, _on);
            AreaHarvestPickup.Init(page, _on);

            _harmony = new Harmony("miteren.cyribex.farming.harvest");
            LedgerTrack.Patch(_harmony, "farming area harvest");
            Ledger.Add("farming area harvest state", delegate
            {
                DiscardBatches();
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
            _harmony.PatchAll(typeof(Patches));
            _harmony.PatchAll(typeof(AreaHarvestPickup.Patches));
        }

        /// <summary>
        /// Result of a look-up: how many targets would be harvested and the prefab name of the
        /// nearest ready source, or 0 and "none" when there is none.
        /// </summary>
        public struct Survey
        {
            public int Ready;
            public string Prefab;
        }

        /// <summary>
        /// The nearest ready pickable must lie within Radius of the point, but the count comes from
        /// Fill, which scans again around that pickable's own position. This ordering is required
        /// because Fill's Scan overwrites the Found list that NearestReadyPickable just read.
        /// </summary>
        public static Survey Look(Vector3 point)
        {
            Pickable source = NearestReadyPickable(point, Radius);
            if (source == null)
                return new Survey { Ready = 0, Prefab = "none" };
            return new Survey { Ready = Count(source), Prefab = PrefabName(source) };
        }

        /// <summary>
        /// Returns 0 for a null source instead of scanning.
        /// </summary>
        public static int Count(Pickable source)
        {
            return source != null ? Fill(source) : 0;
        }

        /// <summary>
        /// Same nearest-target search as NearestReadyPickable, but for ready hives. Starting with
        /// the squared radius keeps targets outside the radius out. Because the test is &lt;=, an
        /// equally distant hive found later replaces an earlier one. Fill is only called after the
        /// loop, since it clears Found.
        /// </summary>
        public static Survey LookHives(Vector3 point)
        {
            Beehive source = null;
            float distance = Radius * Radius;
            Scan(point, Radius);
            for (int i = 0; i < Found.Count; i++)
            {
                Beehive hive = Found[i] as Beehive;
                if (HiveReady(hive))
                {
                    float squared = (hive.transform.position - point).sqrMagnitude;
                    if (squared <= distance)
                    {
                        distance = squared;
                        source = hive;
                    }
                }
            }
            if (source == null)
                return new Survey { Ready = 0, Prefab = "none" };
            return new Survey { Ready = Fill(source), Prefab = PrefabName(source) };
        }

        /// <summary>
        /// Number of queued targets still to be interacted with; _head is the next slot to take and
        /// _count is one past the last filled slot.
        /// </summary>
        internal static int Queued { get { return _count - _head; } }

        /// <summary>
        /// Runs from the Interact postfix after the game has already harvested the source. A batch
        /// for a different player discards everything. Otherwise the current batch is sealed and
        /// its unharvested rest is dropped before the new one takes over. The source is marked as
        /// sent so Ready and HiveReady reject it while its reply is pending.
        /// </summary>
        private static void Begin(Component source, Humanoid who, AreaHarvestRules.Summary summary)
        {
            if (!On || _busy || who != Player.m_localPlayer || source == null)
                return;
            if (_batchPlayer != who)
                DiscardBatches();
            FinishBatch();
            _batchPlayer = (Player)who;
            _batch = summary;
            Sent[source] = Time.time;
            // Chosen holds indices into _things produced by Fill; the source and destroyed targets
            // are skipped, and at most Queue.Length targets are queued.
            int count = Fill(source);
            for (int i = 0; i < count && _count < Queue.Length; i++)
            {
                Component target = _things[Chosen[i]];
                if (target != null && target != source)
                    Queue[_count++] = target;
            }
            // With no neighbours queued, the summary is sealed at once, so only the source's own
            // harvest gets reported.
            if (_count == 0)
                FinishBatch();
        }

        /// <summary>
        /// Called once per frame for each Player. Only the local player is processed; pickup
        /// tracking and expiry of sends run before the batch checks.
        /// </summary>
        internal static void Drain(Player player)
        {
            if (player != Player.m_localPlayer)
                return;
            AreaHarvestPickup.Drain(player);
            if (Sent.Count > 0)
                Forget();
            // Turning the feature off, dying, teleporting or a player mismatch throws away queued
            // and unsettled batches without reporting them.
            if (!On || player.IsDead() || player.IsTeleporting() || _batchPlayer != player)
            {
                if (_batch != null || Settling.Count > 0) DiscardBatches();
                return;
            }
            string result;
            // At most one sealed summary settles per frame, and only the oldest, so reports appear
            // in the order the batches were finished. An empty result produces no message.
            if (Settling.Count > 0 && Settling.Peek().TrySettle(Time.time, out result))
            {
                Settling.Dequeue();
                if (result.Length > 0) player.Message(MessageHud.MessageType.TopLeft, Lang.T("farming.harvested", "Harvested {0}", result));
            }
            if (_count <= 0)
                return;

            int picked = 0;
            // _busy makes the Interact prefixes and Begin ignore these calls, so they cannot start
            // nested batches from inside the loop.
            _busy = true;
            try
            {
                while (picked < PerFrame && _head < _count)
                {
                    // Slots are nulled as they are taken so the queue holds no references to
                    // harvested objects.
                    Component thing = Queue[_head];
                    Queue[_head++] = null;
                    Pickable pick = thing as Pickable;
                    if (pick != null)
                    {
                        // Targets that stopped being ready are skipped without counting against
                        // PerFrame. For example, 20 ready targets are interacted with over three
                        // frames as 8, 8 and 4.
                        if (!Ready(pick)) continue;
                        Sent[pick] = Time.time;
                        // The expectation is registered before Interact so the items this
                        // interaction yields are credited to the current batch summary.
                        AreaHarvestPickup.Expect(pick, player, _batch);
                        pick.Interact(player, false, false);
                    }
                    else
                    {
                        Beehive hive = thing as Beehive;
                        if (hive == null || !HiveReady(hive)) continue;
                        Sent[hive] = Time.time;
                        AreaHarvestPickup.Expect(hive, player, _batch);
                        hive.Interact(player, false, false);
                    }
                    picked++;
                }
            }
            finally { _busy = false; }
            // The batch finishes on the frame its last queued target is taken, then sends that are
            // already answered are pruned.
            if (_head >= _count) FinishBatch();
            if (Sent.Count > 0)
                Forget();
        }

        /// <summary>
        /// Drops sends whose object is gone, whose harvest has taken effect, or whose pending
        /// window per AreaHarvestRules.Pending has run out. Keys are collected in Stale first
        /// because a Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static void Forget()
        {
            Stale.Clear();
            foreach (KeyValuePair<Component, float> item in Sent)
                if (item.Key == null || Answered(item.Key) || !AreaHarvestRules.Pending(item.Value, Time.time))
                    Stale.Add(item.Key);
            for (int i = 0; i < Stale.Count; i++)
                Sent.Remove(Stale[i]);
            Stale.Clear();
        }

        /// <summary>
        /// A pickable counts as answered once it reports picked, a hive once its honey level is no
        /// longer above 0; any other component never does.
        /// </summary>
        private static bool Answered(Component thing)
        {
            Pickable pick = thing as Pickable;
            if (pick != null) return pick.GetPicked();
            Beehive hive = thing as Beehive;
            return hive != null && !(hive.GetHoneyLevel() > 0);
        }

        /// <summary>
        /// True while a send to this target is recorded and still pending. This is what keeps one
        /// target from being queued or counted twice before the game has processed the first
        /// interaction.
        /// </summary>
        private static bool Waiting(Component thing)
        {
            float sent;
            return Sent.TryGetValue(thing, out sent) && AreaHarvestRules.Pending(sent, Time.time);
        }

        /// <summary>
        /// Nulls only the used slots [0, _count) and rewinds both indices, so the next batch fills
        /// the queue from slot 0.
        /// </summary>
        private static void ClearQueue()
        {
            for (int i = 0; i < _count; i++)
                Queue[i] = null;
            _head = 0;
            _count = 0;
        }

        /// <summary>
        /// Sealed summaries wait in Settling until Drain reports them. When no batch is open, this
        /// only clears the queue.
        /// </summary>
        private static void FinishBatch()
        {
            ClearQueue();
            if (_batch == null)
                return;
            _batch.Seal();
            Settling.Enqueue(_batch);
            _batch = null;
        }

        /// <summary>
        /// Unlike FinishBatch, it forgets the open batch and every waiting summary, so none of them
        /// is ever reported.
        /// </summary>
        private static void DiscardBatches()
        {
            ClearQueue();
            Settling.Clear();
            _batch = null;
            _batchPlayer = null;
        }

        /// <summary>
        /// A null pickable, as when the source is a hive, is never a crop. Otherwise the storage,
        /// planted, cultivated-ground and wild-prefab facts are combined by
        /// AreaHarvestRules.IsCrop.
        /// </summary>
        private static bool Crop(Pickable pick)
        {
            if (pick == null)
                return false;
            Piece piece = pick.GetComponent<Piece>();
            string name = PrefabName(pick);
            return AreaHarvestRules.IsCrop(IsStorage(pick), pick.GetComponent<Plant>() != null || GrownFromPlant(name), piece != null && piece.m_cultivatedGroundOnly, AreaHarvestRules.IsWildPrefab(name));
        }

        /// <summary>
        /// Names of pickable prefabs that some Plant grows into are cached per ZNetScene instance.
        /// A new scene object triggers a rebuild from its prefab list, and lookups compare names
        /// ordinally.
        /// </summary>
        private static bool GrownFromPlant(string prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || string.IsNullOrEmpty(prefab))
                return false;
            if (_grownScene != scene)
            {
                _grownScene = scene;
                Grown.Clear();
                foreach (GameObject entry in scene.m_prefabs)
                {
                    Plant plant = entry == null ? null : entry.GetComponent<Plant>();
                    if (plant == null || plant.m_grownPrefabs == null)
                        continue;
                    foreach (GameObject grown in plant.m_grownPrefabs)
                        if (grown != null && grown.GetComponent<Pickable>() != null)
                            Grown.Add(grown.name);
                }
            }
            return Grown.Contains(prefab);
        }

        /// <summary>
        /// Uses the same squared-distance search as LookHives, so only ready pickables within the
        /// radius qualify and ties go to the one found later.
        /// </summary>
        private static Pickable NearestReadyPickable(Vector3 point, float radius)
        {
            Scan(point, radius);
            Pickable source = null;
            float distance = radius * radius;
            for (int i = 0; i < Found.Count; i++)
            {
                Pickable pick = Found[i] as Pickable;
                if (!Ready(pick))
                    continue;
                float squared = (pick.transform.position - point).sqrMagnitude;
                if (squared <= distance)
                {
                    distance = squared;
                    source = pick;
                }
            }
            return source;
        }

        /// <summary>
        /// Gathers each Pickable and Beehive from building pieces in the radius and from colliders
        /// on the local player's interact layers. Seen removes duplicates, since one object can be
        /// reached through both routes or through several colliders. It is emptied afterwards so it
        /// keeps no references between scans.
        /// </summary>
        private static void Scan(Vector3 point, float radius)
        {
            Seen.Clear();
            Found.Clear();
            Pieces.Clear();
            Piece.GetAllPiecesInRadius(point, radius, Pieces);
            for (int i = 0; i < Pieces.Count; i++)
            {
                Piece piece = Pieces[i];
                if (piece == null)
                    continue;
                Add(piece.GetComponent<Pickable>());
                Add(piece.GetComponent<Beehive>());
            }
            Pieces.Clear();
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                Collider[] hits = Physics.OverlapSphere(point, radius, player.m_interactMask);
                for (int i = 0; i < hits.Length; i++)
                    if (hits[i] != null)
                    {
                        Add(hits[i].GetComponentInParent<Pickable>());
                        Add(hits[i].GetComponentInParent<Beehive>());
                    }
            }
            Seen.Clear();
        }

        /// <summary>
        /// Null components are ignored, and HashSet.Add returning false means the component is
        /// already in Found.
        /// </summary>
        private static void Add(Component thing)
        {
            if (thing != null && Seen.Add(thing))
                Found.Add(thing);
        }

        /// <summary>
        /// Describes every scanned object as a HarvestNode, with _things kept at the same index so
        /// indices written to Chosen map back to components. The scan is centred on the source, not
        /// on the player. AreaHarvestRules.Select applies the style, root prefab, hive/crop kind
        /// and radius and returns how many indices it wrote.
        /// </summary>
        private static int Fill(Component source)
        {
            Vector3 origin = source.transform.position;
            string root = PrefabName(source);
            Scan(origin, Radius);
            int count = 0;
            for (int i = 0; i < Found.Count; i++)
            {
                Component thing = Found[i];
                Pickable pick = thing as Pickable;
                Beehive hive = thing as Beehive;
                // Grows the parallel arrays before writing index count.
                Ensure(count + 1);
                string prefab = PrefabName(thing);
                Vector3 position = thing.transform.position;
                Piece piece = thing.GetComponent<Piece>();
                _nodes[count] = new HarvestNode
                {
                    Prefab = prefab,
                    X = position.x,
                    Y = position.y,
                    Z = position.z,
                    Ready = pick != null ? Ready(pick) : HiveReady(hive),
                    Container = IsStorage(thing),
                    Planted = pick != null && (pick.GetComponent<Plant>() != null || GrownFromPlant(prefab)),
                    Cultivated = pick != null && piece != null && piece.m_cultivatedGroundOnly,
                    Wild = pick != null && AreaHarvestRules.IsWildPrefab(prefab),
                    Hive = hive != null,
                    Self = thing == source
                };
                _things[count] = thing;
                count++;
            }
            // Found is cleared so the scratch list keeps no references after the selection.
            Found.Clear();
            return AreaHarvestRules.Select(_nodes, count, root, source is Beehive, Crop(source as Pickable), Style, origin.x, origin.y, origin.z, Radius, Chosen);
        }

        /// <summary>
        /// A pickable is ready only when it is active, unpicked, pickable by the game, not awaiting
        /// an earlier send, not held by tar, not inside storage, networked with a valid view and
        /// accessible at its position per PrivateArea.CheckAccess.
        /// </summary>
        private static bool Ready(Pickable pick)
        {
            if (pick == null || !pick.isActiveAndEnabled || pick.GetPicked() || pick.GetEnabled != 1 || !pick.CanBePicked() || Waiting(pick) || Stuck(pick) || IsStorage(pick))
                return false;
            ZNetView view = pick.GetComponent<ZNetView>();
            return view != null && view.IsValid() && PrivateArea.CheckAccess(pick.transform.position, 0f, false, false);
        }

        /// <summary>
        /// Tar only blocks picking for pickables flagged m_tarPreventsPicking, and only while their
        /// Floating component reports being in tar.
        /// </summary>
        private static bool Stuck(Pickable pick)
        {
            if (!pick.m_tarPreventsPicking)
                return false;
            Floating floating = pick.GetComponent<Floating>();
            return floating != null && floating.IsInTar();
        }

        /// <summary>
        /// Inactive hives and hives inside storage are rejected first; the honey level, access
        /// check and pending-send state are then judged by AreaHarvestRules.HiveReady.
        /// </summary>
        private static bool HiveReady(Beehive hive)
        {
            if (hive == null || !hive.isActiveAndEnabled || IsStorage(hive))
                return false;
            return AreaHarvestRules.HiveReady(hive.GetHoneyLevel(), PrivateArea.CheckAccess(hive.transform.position, 0f, false, false), Waiting(hive));
        }

        /// <summary>
        /// Any Container or ItemStand up the parent chain excludes the object, for example a
        /// pickable displayed on an item stand.
        /// </summary>
        private static bool IsStorage(Component thing)
        {
            return thing.GetComponentInParent<Container>() != null || thing.GetComponentInParent<ItemStand>() != null;
        }

        /// <summary>
        /// Keyed weakly by component, so a hint is dropped together with its target and needs no
        /// manual cleanup.
        /// </summary>
        private static ConditionalWeakTable<Component, HoverHint> Hints = new ConditionalWeakTable<Component, HoverHint>();

        /// <summary>
        /// Caches the appended hover text together with the inputs it was built from, Native text
        /// and the two key labels, plus the time it expires.
        /// </summary>
        private sealed class HoverHint
        {
            public string Native;
            public string Alt;
            public string Use;
            public string Text;
            public float Until;
        }

        /// <summary>
        /// The extra line is rebuilt only when the game's text or a key binding changes, or after
        /// 0.25 seconds of unscaled time. This keeps Fill's area scan from running on every hover
        /// frame.
        /// </summary>
        private static void Hover(Component target, ref string text)
        {
            if (!On || target == null || string.IsNullOrEmpty(text) || ZInput.instance == null || Localization.instance == null)
                return;
            bool gamepad = ZInput.IsGamepadActive();
            Localization localization = Localization.instance;
            string alt = localization.GetBoundKeyString(AreaHarvestRules.AltBinding(gamepad, ZInput.IsNonClassicFunctionality()), false);
            string use = localization.GetBoundKeyString(gamepad ? "JoyUse" : "Use", false);
            HoverHint hint = Hints.GetValue(target, delegate { return new HoverHint(); });
            if (hint.Native != text || hint.Alt != alt || hint.Use != use || Time.unscaledTime >= hint.Until)
            {
                hint.Native = text;
                hint.Alt = alt;
                hint.Use = use;
                hint.Until = Time.unscaledTime + 0.25f;
                Pickable pick = target as Pickable;
                bool ready = pick != null ? Ready(pick) : HiveReady(target as Beehive);
                int count = ready ? AreaHarvestRules.TargetCount(Fill(target)) : 0;
                // Not-ready targets show the game's text unchanged. The radius prints with at most
                // one decimal, so 5 shows as "5" and 7.5 as "7.5".
                hint.Text = ready ? text + "\n[<color=yellow><b>" + alt + "+" + use + "</b></color>] " + (pick != null ? FarmWords.Get("Pick nearby") : FarmWords.Get("Take nearby honey")) + " (" + count + "/" + 51 + ", " + Radius.ToString("0.#") + " m)" : text;
            }
            text = hint.Text;
        }

        /// <summary>
        /// Prefers the registered network prefab name. Otherwise the object name is cut at the
        /// first '(' and trailing spaces are removed, so "Bush (Clone)" becomes "Bush".
        /// </summary>
        private static string PrefabName(Component thing)
        {
            ZNetView view = thing.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZNetScene.instance != null)
            {
                ZDO zdo = view.GetZDO();
                if (zdo != null)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    if (prefab != null)
                        return prefab.name;
                }
            }
            string name = thing.gameObject.name;
            int index = name.IndexOf('(');
            return index < 0 ? name : name.Substring(0, index).TrimEnd();
        }

        /// <summary>
        /// Doubles capacity until it fits, so 32 slots needing 33 become 64, and resizes both
        /// arrays together to keep them parallel.
        /// </summary>
        private static void Ensure(int n)
        {
            if (_nodes.Length >= n)
                return;
            int size = _nodes.Length;
            while (size < n)
                size *= 2;
            Array.Resize(ref _nodes, size);
            Array.Resize(ref _things, size);
        }

        /// <summary>
        /// Sealed batch summaries in the order they finished, waiting for TrySettle to succeed.
        /// </summary>
        private static readonly Queue<AreaHarvestRules.Summary> Settling = new Queue<AreaHarvestRules.Summary>();

        private static HarvestNode[] _nodes = new HarvestNode[32];
        private static Component[] _things = new Component[32];
        /// <summary>
        /// Chosen and Queue share a capacity of 50, which bounds the number of neighbours a single
        /// batch can queue.
        /// </summary>
        private static readonly int[] Chosen = new int[AreaHarvestRules.Cap];
        private static readonly Component[] Queue = new Component[AreaHarvestRules.Cap];
        private static readonly List<Piece> Pieces = new List<Piece>();
        private static readonly HashSet<Component> Seen = new HashSet<Component>();
        private static readonly List<Component> Found = new List<Component>();
        /// <summary>
        /// Time each target was last interacted with by a batch or as a batch source; Waiting reads
        /// it and Forget prunes it.
        /// </summary>
        private static readonly Dictionary<Component, float> Sent = new Dictionary<Component, float>();
        private static readonly List<Component> Stale = new List<Component>();
        private static readonly HashSet<string> Grown = new HashSet<string>(StringComparer.Ordinal);

        private static bool _busy;
        private static int _head;
        private static int _count;
        private static Player _batchPlayer;
        private static AreaHarvestRules.Summary _batch;
        private static ZNetScene _grownScene;
        /// <summary>
        /// Interactions issued per frame; skipped, no longer ready targets do not count.
        /// </summary>
        private const int PerFrame = 8;

        /// <summary>
        /// Harmony passes __state from each prefix to its postfix, so a non-null summary there
        /// means the prefix decided a batch should start.
        /// </summary>
        private static class Patches
        {
            [HarmonyPatch(typeof(Pickable), "Interact")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.VeryHigh)]
            private static void BeforePick(Pickable __instance, Humanoid character, bool alt, ref AreaHarvestRules.Summary __state)
            {
                // Very high priority lets the prefix check readiness before other prefixes run.
                // The source is registered with the new summary before the game's Interact runs so
                // that its own harvest is counted.
                if (!AreaHarvestRules.Starts(On, alt) || _busy || character != Player.m_localPlayer || !Ready(__instance))
                    return;
                __state = new AreaHarvestRules.Summary();
                AreaHarvestPickup.Expect(__instance, character as Player, __state);
            }

            [HarmonyPatch(typeof(Pickable), "Interact")]
            [HarmonyPostfix]
            private static void AfterPick(Pickable __instance, Humanoid character, AreaHarvestRules.Summary __state)
            {
                if (__state != null) Begin(__instance, character, __state);
            }

            [HarmonyPatch(typeof(Beehive), "Interact")]
            [HarmonyPrefix]
            private static void BeforeExtract(Beehive __instance, Humanoid character, bool repeat, bool alt, ref AreaHarvestRules.Summary __state)
            {
                // Repeat interactions from holding the use input never start a batch; only a
                // single press does.
                if (AreaHarvestRules.Starts(On, alt) && !_busy && !repeat && character == Player.m_localPlayer && HiveReady(__instance))
                {
                    __state = new AreaHarvestRules.Summary();
                    AreaHarvestPickup.Expect(__instance, character as Player, __state);
                }
            }

            [HarmonyPatch(typeof(Beehive), "Interact")]
            [HarmonyPostfix]
            private static void AfterExtract(Beehive __instance, Humanoid character, AreaHarvestRules.Summary __state)
            {
                if (__state != null) Begin(__instance, character, __state);
            }

            [HarmonyPatch(typeof(Player), "Update")]
            [HarmonyPostfix]
            private static void AfterUpdate(Player __instance)
            {
                // Drives the per-frame drain; Drain itself ignores every player except the local
                // one.
                Drain(__instance);
            }

            [HarmonyPatch(typeof(Pickable), "GetHoverText")]
            [HarmonyPostfix]
            private static void PickHover(Pickable __instance, ref string __result)
            {
                // Rewrites the game's hover text in place through the ref result.
                Hover(__instance, ref __result);
            }

            [HarmonyPatch(typeof(Beehive), "GetHoverText")]
            [HarmonyPostfix]
            private static void HiveHover(Beehive __instance, ref string __result)
            {
                Hover(__instance, ref __result);
            }
        }
    }
}

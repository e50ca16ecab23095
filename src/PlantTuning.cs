/*
 * Lets server-owned settings override plant costs, harvest yields, grow radius, grown scale, grow
 * time, biome and cultivated-ground needs, and adds global switches for the biome, ground, roof
 * and grow-space checks. The text settings are parsed into per-name dictionaries. ApplyAll then
 * walks every touched name and, on first sight, records the prefab's unpatched values in Seen. It
 * writes tuned or recorded values onto the shared prefab components, copies them onto live Plant
 * instances, rewrites wild piece costs and rebuilds the grow-time table. Harmony patches reapply
 * everything after a scene loads, make new plants copy their prefab, feed tuned grow times and let
 * roof and space checks be skipped. Undo unhooks the settings, writes every recorded value back
 * and clears all state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyriBex.Farming
{
    // Per-plant costs, yields, grow radius, scale, grow time and growing conditions,
    // with switches that apply to every plant.
    public static class PlantTuning
    {
        /// <summary>
        /// Master switch. When it is off, Apply writes the recorded values instead of tuned ones.
        /// Every rule in PlantTuningRules also receives On, so the global switches depend on it
        /// too.
        /// </summary>
        private static Setting<bool>   _on;
        /// <summary>
        /// Raw "Name=Value" texts, parsed by Parse into the dictionaries below. Init hides them
        /// from the page; they are edited through the picker button.
        /// </summary>
        private static Setting<string> _cost;
        private static Setting<string> _yield;
        private static Setting<string> _radius;
        private static Setting<string> _scale;
        private static Setting<string> _grow;
        private static Setting<string> _biomeList;
        private static Setting<string> _groundList;
        private static Setting<string> _sunList;
        private static Setting<string> _spaceList;
        /// <summary>
        /// Global switches. While _anyBiome or _anyGround is on, Touched adds every Plant prefab.
        /// The sun and space switches are read only at check time, by the roof and space patches.
        /// </summary>
        private static Setting<bool>   _anyBiome;
        private static Setting<bool>   _anyGround;
        private static Setting<bool>   _anySun;
        private static Setting<bool>   _anySpace;

        /// <summary>
        /// Created in Init. It patches the nested Patches class and is also handed to
        /// LedgerTrack.Patch.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>
        /// Parsed settings, keyed by the names written in the settings. They stay null until Parse
        /// runs. Costs, Suns, Spacing, RegrowFor and RebuildDurations call Parse when theirs is
        /// null, and Undo sets them all back to null.
        /// </summary>
        private static Dictionary<string, int> _costs;
        private static Dictionary<string, int> _yields;
        private static Dictionary<string, float> _radii;
        private static Dictionary<string, PlantScale> _scales;
        private static Dictionary<string, float> _grows;
        private static Dictionary<string, int> _biomes;
        private static Dictionary<string, bool> _grounds;
        private static Dictionary<string, bool> _suns;
        private static Dictionary<string, bool> _spacing;

        /// <summary>
        /// Set for the length of ApplyAll, so a nested ApplyAll call returns at once and the apply
        /// pass is never re-entered.
        /// </summary>
        private static bool _applying;
        /// <summary>
        /// Incremented by each RebuildDurations and handed to Durations.Load together with the new
        /// tables.
        /// </summary>
        private static int _durationEpoch;

        // Unpatched values for each plant that was ever tuned, by prefab name.
        // Kept after the setting is turned off so the values can be restored.
        private static readonly Dictionary<string, State> Seen =
            new Dictionary<string, State>(StringComparer.OrdinalIgnoreCase);

        // Who tuned each drop holder. Pickable instances are shared components
        // on cloned prefabs, so two tuned plants can name the same one; the
        // first claim keeps it.
        private static readonly Dictionary<Pickable, string> PickOwners = new Dictionary<Pickable, string>();

        /// <summary>
        /// Names already warned about. Warn logs only the first message for a name, so a later,
        /// different message for the same name is dropped until a scene load or Undo clears the
        /// set.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        /// <summary>
        /// Holds crop grow seconds and wild regrow seconds. RebuildDurations fills it, and the
        /// GetGrowTime patch reads it.
        /// </summary>
        internal static readonly GrowDurationTable Durations = new GrowDurationTable();

        /// <summary>
        /// Maps each Heightmap.Biome name to its flag value. It is built once when the type
        /// initializes and is used by Parse for the biome list and by BiomePickNames.
        /// </summary>
        private static readonly Dictionary<string, int> BiomeNames = ReadBiomes();

        /// <summary>
        /// The master toggle itself, for callers outside this class. It is null before Init and
        /// after Undo.
        /// </summary>
        internal static Setting<bool> Master => _on;

        internal static GameObject Prefab(string name)
        {
            // Returns null while no scene exists, which is before the world has loaded its
            // prefabs.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
                return null;

            // Try the name the setting uses first.
            GameObject prefab = scene.GetPrefab(name);
            // An exact-name hit returns without scanning the prefab list.
            if (prefab != null)
                return prefab;

            // GetPrefab matches the exact name; fall back to a case-insensitive search.
            foreach (GameObject candidate in scene.m_prefabs)
            {
                // This is a linear scan over every prefab, and the first case-insensitive match
                // wins. For example, a setting naming "Foo" finds a prefab named "foo" here, and
                // the caller then uses the prefab's own spelling.
                if (candidate != null
                    && string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            return null;
        }

        // What the prefab holds before tuning, or null for a piece the game
        // does not have.
        internal static Baseline Original(string name)
        {
            // Unknown names give null. This method answers the picker's question "what was this
            // before tuning" for a name, whether or not it has been tuned yet.
            GameObject go = Prefab(name);
            if (go == null)
                return null;

            State captured;
            // Once a prefab has been recorded, its fields may already hold tuned values, so the
            // answer comes from the recorded state. Yields is a fresh copy of Amounts. GrowMinutes
            // comes from the recorded minimum grow time for a plant, or from
            // WildPlants.RegrowBasis for a prefab without a Plant.
            if (Seen.TryGetValue(go.name, out captured))
            {
                return new Baseline
                {
                    Piece          = captured.Piece,
                    Plant          = captured.Plant,
                    Costs          = captured.Cost,
                    Yields         = captured.Amounts.ToArray(),
                    Radius         = captured.Radius,
                    MinScale       = captured.MinScale,
                    MaxScale       = captured.MaxScale,
                    GrowMinutes    = captured.Plant != null
                        ? PlantTuningRules.GrowMinutes(captured.GrowMin)
                        : WildPlants.RegrowBasis(go.name)
                };
            }

            // Not yet recorded, so nothing in this class has written to this prefab, and its
            // fields are read as they stand.
            Piece piece = go.GetComponent<Piece>();
            Plant grower = go.GetComponent<Plant>();

            List<int> costs = new List<int>();
            // A piece without resources gives an empty cost list. Null requirements are skipped
            // here, whereas Capture stores 0 for them.
            Piece.Requirement[] requirements = piece == null || piece.m_resources == null
                ? new Piece.Requirement[0] : piece.m_resources;
            foreach (Piece.Requirement requirement in requirements)
            {
                if (requirement != null)
                    costs.Add(requirement.m_amount);
            }

            // The harvest may sit on the prefab itself or on what it grows into.
            HashSet<Pickable> picks = new HashSet<Pickable>();
            // Collecting into a HashSet means a Pickable that is both on the prefab and on a grown
            // prefab, or listed twice, yields one entry.
            if (go.GetComponent<Pickable>() != null)
                picks.Add(go.GetComponent<Pickable>());
            if (grower != null && grower.m_grownPrefabs != null)
            {
                foreach (GameObject grown in grower.m_grownPrefabs)
                {
                    if (grown != null && grown.GetComponent<Pickable>() != null)
                        picks.Add(grown.GetComponent<Pickable>());
                }
            }

            List<int> yields = new List<int>();
            // A Pickable shared with an already recorded plant may hold a tuned amount, so
            // OriginalYield looks up its recorded amount instead.
            foreach (Pickable pick in picks)
                yields.Add(OriginalYield(pick));

            return new Baseline
            {
                Piece       = piece,
                Plant       = grower,
                Costs       = costs.ToArray(),
                Yields      = yields.ToArray(),
                Radius      = grower == null ? 0f : grower.m_growRadius,
                MinScale    = grower == null ? 0f : grower.m_minScale,
                MaxScale    = grower == null ? 0f : grower.m_maxScale,
                GrowMinutes = grower != null
                    ? PlantTuningRules.GrowMinutes(grower.m_growTime)
                    : WildPlants.RegrowBasis(go.name)
            };
        }

        // The value the pick had before tuning.
        private static int OriginalYield(Pickable pick)
        {
            // This searches every recorded state. TakePick lets only one state list a given
            // Pickable, so the first hit is the only one. A Pickable that no state lists returns
            // its current m_amount.
            foreach (State state in Seen.Values)
            {
                int at = state.Picks.IndexOf(pick);
                if (at >= 0)
                    return state.Amounts[at];
            }
            return pick.m_amount;
        }

        public static void Init(SettingsPage page)
        {
            // The order here is as follows: create the settings, hide the raw texts, tie the
            // global switches to the master toggle, add the picker, subscribe ApplyAll to every
            // setting, patch, and register Undo with the Ledger.
            _on = page.Toggle("plant_tuning", "Plant tuning", true,
                              SettingPolicy.ServerOwned);

            // Stored as "Name=Value,Name=Value", edited from the in-game picker.
            _cost     = page.Text("plant_costs",   "Per-plant costs", "",
                                  SettingPolicy.ServerOwned, true);
            _yield    = page.Text("plant_yields",  "Per-plant yields", "",
                                  SettingPolicy.ServerOwned, true);
            _radius   = page.Text("plant_grow_radius", "Per-plant grow radius", "",
                                  SettingPolicy.ServerOwned, true);
            _scale    = page.Text("plant_grown_scale", "Per-plant grown scale", "",
                                  SettingPolicy.ServerOwned, true);
            _grow     = page.Text("plant_grow_time", "Per-plant grow time", "",
                                  SettingPolicy.ServerOwned, true);

            // "Name=Biome|Biome,..." holds where each plant may grow, "Name=bool,..."
            // which plants need cultivated ground, sunlight and grow space.
            _biomeList  = page.Text("plant_biomes", "Per-plant biomes", "",
                                    SettingPolicy.ServerOwned, true);
            _groundList = page.Text("plant_cultivated", "Per-plant cultivated ground", "",
                                    SettingPolicy.ServerOwned, true);
            _sunList    = page.Text("plant_sunlight", "Per-plant sunlight", "",
                                    SettingPolicy.ServerOwned, true);
            _spaceList  = page.Text("plant_space", "Per-plant grow space", "",
                                    SettingPolicy.ServerOwned, true);

            // The global switches are Synced rather than ServerOwned. Only "Plants ignore grow
            // space" starts switched on.
            _anyBiome   = page.Toggle("plant_any_biome", "Any biome", false,
                                      SettingPolicy.Synced);
            _anyGround  = page.Toggle("plant_any_ground", "No cultivated ground", false,
                                      SettingPolicy.Synced);
            _anySun     = page.Toggle("plant_any_sun", "Plants grow under roofs", false,
                                      SettingPolicy.Synced);
            _anySpace   = page.Toggle("plant_any_space", "Plants ignore grow space", true,
                                      SettingPolicy.Synced);

            // The raw lists are hidden because the picker opened by the button below writes them.
            page.Hide(_cost);
            page.Hide(_yield);
            page.Hide(_radius);
            page.Hide(_scale);
            page.Hide(_grow);
            page.Hide(_biomeList);
            page.Hide(_groundList);
            page.Hide(_sunList);
            page.Hide(_spaceList);

            // Each global switch is made to depend on the master toggle.
            foreach (Setting<bool> global in Globals)
                page.Depends(global, _on);

            page.Button("plant_picker", "Per-plant values", "Plants",
                        PlantPicker.Open);
            PlantPicker.Init();

            // Every setting change, per-plant or global, reruns the whole ApplyAll pass rather
            // than updating one value.
            _on.Changed   += ApplyAll;
            _cost.Changed += ApplyAll;
            _yield.Changed += ApplyAll;
            _radius.Changed += ApplyAll;
            _scale.Changed += ApplyAll;
            _grow.Changed  += ApplyAll;
            _biomeList.Changed  += ApplyAll;
            _groundList.Changed += ApplyAll;
            _sunList.Changed    += ApplyAll;
            _spaceList.Changed  += ApplyAll;
            _anyBiome.Changed   += ApplyAll;
            _anyGround.Changed  += ApplyAll;
            _anySun.Changed     += ApplyAll;
            _anySpace.Changed   += ApplyAll;

            // PatchAll with a type patches only the methods of the nested Patches class.
            _harmony = new Harmony("miteren.cyribex.farming.plant_tuning");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "farming plant tuning");

            // Undo is registered under the same label that LedgerTrack.Patch receives above.
            Ledger.Add("farming plant tuning", Undo);
        }

        /// <summary>
        /// False before Init and after Undo, because _on is null then.
        /// </summary>
        public static bool On => _on != null && _on.Value;

        // The switches that apply to every plant rather than to one.
        internal static Setting<bool>[] Globals =>
            new[] { _anyBiome, _anyGround, _anySun, _anySpace };

        // Settings the picker shows beside each tuned value.
        internal static Setting<string> CostList  => _cost;
        /// <summary>
        /// Getters for the raw settings, which the picker reads and writes.
        /// </summary>
        internal static Setting<string> YieldList => _yield;
        internal static Setting<string> RadiusList  => _radius;
        internal static Setting<string> ScaleList   => _scale;
        internal static Setting<string> GrowList    => _grow;
        internal static Setting<string> BiomeList   => _biomeList;
        internal static Setting<string> GroundList  => _groundList;
        internal static Setting<string> SunList     => _sunList;
        internal static Setting<string> SpaceList   => _spaceList;

        /// <summary>
        /// A new list is built on each call, holding every biome enum name except None and All.
        /// </summary>
        internal static List<string> BiomePickNames
        {
            get
            {
                List<string> names = new List<string>();
                foreach (string name in BiomeNames.Keys)
                {
                    if (name != "None" && name != "All")
                        names.Add(name);
                }
                return names;
            }
        }

        // The cost of a piece, tuned or taken from its plant group.
        public static int CostFor(string prefab)
        {
            // Costs() parses lazily. Before Init it returns null, and the tuned value stays null.
            // PlantTuningRules.Cost then chooses between the tuned value and the plant group's
            // cost from PlantGroupRules, depending on On.
            int tuned;
            Dictionary<string, int> costs = Costs();
            int? one = costs != null && costs.TryGetValue(prefab, out tuned)
                ? (int?)tuned : null;
            return PlantTuningRules.Cost(On, one, PlantGroupRules.CostOf(prefab));
        }

        // Tuned regrow minutes for a timed wild plant, or null when none is set.
        internal static float? RegrowFor(string prefab)
        {
            // Returns null when tuning is off, before Init or after Undo, for an empty name, and
            // for prefabs that PlantTimerRules does not count as timed.
            if (!On || _grow == null || string.IsNullOrEmpty(prefab) || !PlantTimerRules.Timed(prefab))
                return null;

            if (_grows == null)
                Parse();

            float tuned;
            return _grows != null && _grows.TryGetValue(prefab, out tuned) ? (float?)tuned : null;
        }

        /// <summary>
        /// Unsubscribing first means setting changes stop reaching ApplyAll before anything is
        /// written back.
        /// </summary>
        private static void Undo()
        {
            if (_on != null)         _on.Changed   -= ApplyAll;
            if (_cost != null)       _cost.Changed -= ApplyAll;
            if (_yield != null)      _yield.Changed -= ApplyAll;
            if (_radius != null)     _radius.Changed -= ApplyAll;
            if (_scale != null)      _scale.Changed -= ApplyAll;
            if (_grow != null)       _grow.Changed  -= ApplyAll;
            if (_biomeList != null)  _biomeList.Changed  -= ApplyAll;
            if (_groundList != null) _groundList.Changed -= ApplyAll;
            if (_sunList != null)    _sunList.Changed    -= ApplyAll;
            if (_spaceList != null)  _spaceList.Changed  -= ApplyAll;
            if (_anyBiome != null)   _anyBiome.Changed   -= ApplyAll;
            if (_anyGround != null)  _anyGround.Changed  -= ApplyAll;
            if (_anySun != null)     _anySun.Changed     -= ApplyAll;
            if (_anySpace != null)   _anySpace.Changed   -= ApplyAll;

            // Restore writes back recorded values while Seen is still filled. RefreshInstances
            // then copies those restored prefab values onto live plants, which needs Seen as well.
            Restore();
            RefreshInstances();
            // With _on null, On is false. Redress therefore writes the untuned group cost onto
            // each wild piece through CostFor.
            _on = null;
            Redress();
            // With _grow null, RegrowFor returns null from here on, before WildPlants.Refresh
            // runs.
            _grows = null;
            _grow = null;
            WildPlants.Refresh();
            // Recorded state is cleared only after it has been written back. Any later Apply
            // therefore records the restored prefabs afresh.
            Seen.Clear();
            PickOwners.Clear();
            Warned.Clear();
            _costs = _yields = null;
            _radii = null;
            _scales = null;
            _grows = null;
            _biomes = null;
            _grounds = _suns = _spacing = null;
            _on = null;
            _cost = _yield = null;
            _radius = _scale = null;
            _grow = null;
            _biomeList = _groundList = _sunList = _spaceList = null;
            _anyBiome = _anyGround = _anySun = _anySpace = null;
        }

        // Prefabs are replaced when a scene loads, so state recorded against an
        // old prefab is dropped and recorded again on this world.
        private static void SceneReady()
        {
            // A recorded entry survives only if the current scene's prefab under that name is the
            // very object that was recorded. Other entries name components of the old world and
            // are dropped without a write-back.
            List<string> stale = new List<string>(Seen.Keys);
            foreach (string name in stale)
            {
                if (ZNetScene.instance == null || Seen[name].Prefab != ZNetScene.instance.GetPrefab(name))
                    Seen.Remove(name);
            }

            // Claims are rebuilt from the surviving states only, so Pickables claimed by dropped
            // states can be claimed again.
            PickOwners.Clear();
            foreach (KeyValuePair<string, State> kv in Seen)
            {
                foreach (Pickable pick in kv.Value.Picks)
                {
                    if (pick != null)
                        PickOwners[pick] = kv.Key;
                }
            }
            // Clearing lets each warning show once more on the new world.
            Warned.Clear();

            // Reapplies to the new world's prefabs. Unrecorded prefabs get recorded during this
            // pass.
            ApplyAll();
        }

        // Runs on every option change and once at startup.
        internal static void ApplyAll()
        {
            // Returns at once from a nested call made while a pass is running.
            if (_applying) return;
            // Does nothing before a scene exists, before Init has run, or after Undo, because
            // _cost is null in each of those cases.
            if (ZNetScene.instance == null || _cost == null) return;
            _applying = true;
            try
            {
                // Parses every setting afresh on each pass, so the dictionaries always match the
                // current texts.
                Parse();
                // Touched returns names in sorted, case-insensitive order. That order decides
                // which plant first claims a shared Pickable in Capture.
                foreach (string name in Touched())
                    Apply(name);
                // Live instances are refreshed only after every prefab has been written. Redress
                // follows because it reads the tuned costs. RebuildDurations comes last and reads
                // _grows.
                RefreshInstances();
                Redress();
                WildPlants.Refresh();
                RebuildDurations();
            }
            finally { _applying = false; }
        }

        // Rebuilds the grow and regrow timers from the tuned values.
        internal static void RebuildDurations()
        {
            // Without a scene and its prefab list there is nothing to time, and the old table
            // stays loaded.
            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return;

            if (_grows == null)
                Parse();

            float respawn = WildPlants.DebrisRespawnMinutes;
            List<KeyValuePair<string, float[]>> crops = new List<KeyValuePair<string, float[]>>();
            List<KeyValuePair<string, float>> wild = new List<KeyValuePair<string, float>>();

            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null)
                    continue;

                Plant grower = go.GetComponent<Plant>();
                // Only plants with some grow time get a crop entry. Apply never writes m_growTime
                // or m_growTimeMax, so these fields still hold the prefab's own times, and tuning
                // reaches crops only through lo and hi.
                if (grower != null && (grower.m_growTime > 0f || grower.m_growTimeMax > 0f))
                {
                    float timer;
                    float? tuned = null;
                    if (_grows != null && _grows.TryGetValue(go.name, out timer))
                        tuned = timer;

                    float lo; float hi;
                    PlantTuningRules.GrowTime(On, tuned, respawn, grower.m_growTime, grower.m_growTimeMax,
                                              out lo, out hi);

                    // Each crop entry holds the prefab's minimum and maximum seconds, followed by
                    // the tuned lo and hi from PlantTuningRules.GrowTime.
                    crops.Add(new KeyValuePair<string, float[]>(go.name,
                        new[] { grower.m_growTime, grower.m_growTimeMax, lo, hi }));
                }

                // The wild part runs independently of the crop part, so one prefab can produce
                // both a crop entry and a wild entry.
                if (!PlantTimerRules.Timed(go.name))
                    continue;

                Pickable pick = go.GetComponent<Pickable>();
                // A timed prefab without a Pickable starts from a basis of 0.
                float basis = pick == null ? 0f : pick.m_respawnTimeMinutes;

                float tunedRegrow;
                float? asked = null;
                // With plant tuning off a listed regrow time is not asked for, as RegrowFor says.
                if (On && _grows != null && _grows.TryGetValue(go.name, out tunedRegrow))
                    asked = tunedRegrow;

                float seconds = WildPickableRules.Regrow(
                    WildPickableRules.RegrowBasis(basis, true, respawn), asked, true);
                // Only a positive regrow time is stored, so a zero or negative result leaves the
                // prefab out of the wild table.
                if (seconds > 0f)
                    wild.Add(new KeyValuePair<string, float>(go.name, seconds));
            }

            // The epoch is incremented before the call, so each Load carries a number one higher
            // than the previous one.
            Durations.Load(++_durationEpoch, crops, wild);
        }

        // The preview model and anything planted before this, which nothing rereads.
        private static void RefreshInstances()
        {
            // Inactive objects are included, so plants that are disabled at the moment are updated
            // too.
            foreach (Plant plant in Object.FindObjectsByType<Plant>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                RefreshInstance(plant);
            }
        }

        private static void RefreshInstance(Plant plant)
        {
            State state;
            // Skips null plants and plants whose prefab name has no recorded state.
            if (plant == null || !Seen.TryGetValue(PrefabName(plant), out state))
                return;
            // Skips a recorded prefab without a Plant, and skips the prefab's own component, since
            // Apply has already written it.
            if (state.Plant == null || plant == state.Plant)
                return;

            // Copy the prefab's current values onto this instance.
            Plant source = state.Plant;
            // Copies grow times along with everything else. Apply does not change those on the
            // prefab, so this carries over the prefab's own or restored times.
            plant.m_growRadius = source.m_growRadius;
            plant.m_minScale = source.m_minScale;
            plant.m_maxScale = source.m_maxScale;
            plant.m_growTime = source.m_growTime;
            plant.m_growTimeMax = source.m_growTimeMax;
            plant.m_biome = source.m_biome;
            plant.m_needCultivatedGround = source.m_needCultivatedGround;

            // The piece flag is copied from the recorded prefab's Piece, which Apply writes
            // through GroundFor.
            Piece piece = plant.GetComponent<Piece>();
            if (piece != null && state.Piece != null)
                piece.m_cultivatedGroundOnly = state.Piece.m_cultivatedGroundOnly;
        }

        private static void Apply(string name)
        {
            // Only for a plant this world has; a missing prefab is only reported
            // when it is tuned.
            GameObject go = Prefab(name);
            // A name with no prefab is reported only if some setting lists it. A name that is only
            // in Seen, or that only a global switch brought in, stays silent.
            if (go == null)
            {
                if (Tuned(name))
                    Warn(name, "no prefab " + name);
                return;
            }
            // From here on, name is the prefab's own spelling. It keys Seen and the dictionary
            // lookups below.
            name = go.name;

            State state;
            // Recording happens only on first sight. Later passes reuse the recorded values, so a
            // tuned value never becomes the baseline.
            if (!Seen.TryGetValue(name, out state))
            {
                state = Capture(name, go);
                Seen[name] = state;
            }

            if (state.Piece != null)
            {
                int amount;
                // A tuned cost sets every requirement of the piece to the same clamped amount; for
                // example, two requirements with a cost of 3 become 3 and 3. Otherwise each
                // requirement gets its own recorded amount back.
                if (On && _costs.TryGetValue(name, out amount))
                    WriteCost(state.Piece, PlantTuningRules.ClampCost(amount));
                else
                    WriteCost(state.Piece, state.Cost);
            }

            if (state.Plant != null)
            {
                Plant grower = state.Plant;
                bool tuned = On;
                float radius;
                PlantScale scale;

                // The dictionaries are read without null checks because ApplyAll has just called
                // Parse.
                grower.m_growRadius = PlantTuningRules.Radius(tuned,
                    _radii.TryGetValue(name, out radius) ? radius : (float?)null, state.Radius);

                PlantScale asked = PlantTuningRules.Scale(tuned,
                    _scales.TryGetValue(name, out scale) ? scale : (PlantScale?)null,
                    new PlantScale(state.MinScale, state.MaxScale));
                state.Plant.m_minScale = asked.Min;
                state.Plant.m_maxScale = asked.Max;
                // Both the biome flags and the ground need are chosen from the recorded values on
                // every pass, so switching a global off returns each plant to its own value.
                state.Plant.m_biome = (Heightmap.Biome)BiomeFor(name, state.Biome);
                state.Plant.m_needCultivatedGround = GroundFor(name, state.NeedGround);
            }

            // The piece's cultivated-ground flag goes through the same choice as the Plant's,
            // starting from its own recorded flag.
            if (state.Piece != null)
                state.Piece.m_cultivatedGroundOnly = GroundFor(name, state.GroundOnly);

            // Every Pickable this plant claimed gets the same clamped yield. When yield is untuned
            // or tuning is off, each Pickable gets its recorded amount. Pickables claimed by
            // another plant are not in this list.
            for (int i = 0; i < state.Picks.Count; i++)
            {
                int amount;
                state.Picks[i].m_amount = On && _yields.TryGetValue(name, out amount)
                    ? PlantTuningRules.ClampYield(amount)
                    : state.Amounts[i];
            }

            // Runs after the writes above, so the wild piece receives the amount just written to
            // the prefab's own Pickable.
            SyncWildYield(name, go.GetComponent<Pickable>());
        }

        // The wild piece's own Pickable mirrors the prefab's amount.
        private static void SyncWildYield(string name, Pickable source)
        {
            // Prefabs without their own Pickable have nothing to mirror.
            if (source == null)
                return;

            Piece wild = WildPlants.PieceFor(name);
            Pickable holder = wild == null ? null : wild.GetComponent<Pickable>();
            // Nothing happens when WildPlants has no piece for the name, or when that piece has no
            // Pickable.
            if (holder != null)
                holder.m_amount = source.m_amount;
        }

        // The tuned biome flags; 895 covers every biome for the any-biome switch.
        private static int BiomeFor(string name, int own)
        {
            int tuned;
            // PlantTuningRules.Biome picks from On, the global switch, the tuned flags for this
            // name and the plant's own recorded flags, with a fixed all-biome value for the
            // switch.
            return PlantTuningRules.Biome(On, _anyBiome != null && _anyBiome.Value,
                _biomes.TryGetValue(name, out tuned) ? (int?)tuned : null,
                own, 895);
        }

        // The tuned cultivated ground choice. A tuned value overrides the global
        // switch, which only takes the need away.
        private static bool GroundFor(string name, bool own)
        {
            // When tuning is on, a listed value wins even over the global switch. For example,
            // with "No cultivated ground" on and a listed true, the plant still needs cultivated
            // ground.
            bool tuned;
            if (On && _grounds.TryGetValue(name, out tuned))
                return tuned;

            // Otherwise ground is needed only when the plant's own value needs it and
            // SkipCondition, given no per-plant value, does not skip it.
            return !PlantTuningRules.SkipCondition(On,
                _anyGround != null && _anyGround.Value, null) && own;
        }

        // Whether the roof and grow space checks are skipped for this plant.
        private static bool SunOff(Plant plant)
        {
            bool tuned;
            // The per-plant value is looked up under the instance's prefab name and passed as
            // nullable, so an unlisted plant leaves the choice to On and the global switch.
            return PlantTuningRules.SkipCondition(On, _anySun != null && _anySun.Value,
                Suns() != null && Suns().TryGetValue(PrefabName(plant), out tuned) ? (bool?)tuned : null);
        }

        private static bool SpaceOff(Plant plant)
        {
            bool tuned;
            return PlantTuningRules.SkipCondition(On, _anySpace != null && _anySpace.Value,
                Spacing() != null && Spacing().TryGetValue(PrefabName(plant), out tuned) ? (bool?)tuned : null);
        }

        /// <summary>
        /// Entry points for other classes, which give the same answers the roof and space patches
        /// use.
        /// </summary>
        internal static bool SkipsSun(Plant plant) => SunOff(plant);
        internal static bool SkipsSpace(Plant plant) => SpaceOff(plant);

        private static Dictionary<string, bool> Suns()
        {
            // Parses lazily when the list exists but has not been parsed. After Undo the setting
            // is null, so this returns null.
            if (_suns == null && _sunList != null)
                Parse();
            return _suns;
        }

        private static Dictionary<string, bool> Spacing()
        {
            if (_spacing == null && _spaceList != null)
                Parse();
            return _spacing;
        }

        private static string PrefabName(Plant plant)
        {
            // Utils.GetPrefabName maps an instance to its prefab's name, which is the key used by
            // Seen and the settings.
            return plant == null ? "" : Utils.GetPrefabName(plant.gameObject);
        }

        // Records the prefab's unpatched values.
        private static State Capture(string name, GameObject go)
        {
            // Prefab is kept so that SceneReady can tell whether a later scene still uses this
            // very object.
            State state = new State { Prefab = go };

            state.Piece = go.GetComponent<Piece>();
            if (state.Piece != null && state.Piece.m_resources != null)
            {
                // Cost has one slot per requirement, with 0 for null requirements, so its indices
                // line up with m_resources for the array form of WriteCost. Without resources,
                // Cost stays null.
                state.Cost = new int[state.Piece.m_resources.Length];
                for (int i = 0; i < state.Cost.Length; i++)
                {
                    Piece.Requirement req = state.Piece.m_resources[i];
                    state.Cost[i] = req == null ? 0 : req.m_amount;
                }
            }

            state.Plant = go.GetComponent<Plant>();
            // For prefabs without a Plant, the grow fields keep their defaults and no grown
            // prefabs are claimed.
            if (state.Plant != null)
            {
                state.Radius    = state.Plant.m_growRadius;
                state.MinScale  = state.Plant.m_minScale;
                state.MaxScale  = state.Plant.m_maxScale;
                state.GrowMin   = state.Plant.m_growTime;
                state.GrowMax   = state.Plant.m_growTimeMax;
                state.Biome     = (int)state.Plant.m_biome;
                state.NeedGround = state.Plant.m_needCultivatedGround;

                // What the plant grows into.
                GameObject[] grown = state.Plant.m_grownPrefabs;
                // Pickables of grown prefabs are claimed before the prefab's own Pickable. This
                // order fixes both which plant wins a shared Pickable and the index pairing of
                // Picks and Amounts.
                if (grown != null)
                {
                    for (int i = 0; i < grown.Length; i++)
                    {
                        GameObject part = grown[i];
                        if (part != null)
                            TakePick(name, state, part.GetComponent<Pickable>());
                    }
                }
            }
            if (state.Piece != null)
                state.GroundOnly = state.Piece.m_cultivatedGroundOnly;

            TakePick(name, state, go.GetComponent<Pickable>());

            return state;
        }

        // A harvest shared by two tuned plants belongs to the first that claims it.
        private static void TakePick(string name, State state, Pickable pick)
        {
            if (pick == null)
                return;

            string owner;
            // If another name already claimed this Pickable, the current plant leaves it alone and
            // never tunes it. The warning is keyed by the losing name.
            if (PickOwners.TryGetValue(pick, out owner))
            {
                Warn(name, owner + " and " + name + " both tune the harvest of "
                           + pick.name + "; keeping " + owner);
                return;
            }
            PickOwners[pick] = name;

            // Picks and Amounts are appended together, so index i in each describes the same
            // Pickable.
            state.Picks.Add(pick);
            state.Amounts.Add(pick.m_amount);
        }

        private static void WriteCost(Piece piece, int amount)
        {
            // Writes the one amount to every non-null requirement.
            if (piece == null || piece.m_resources == null) return;
            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                if (piece.m_resources[i] != null)
                    piece.m_resources[i].m_amount = amount;
            }
        }

        private static void WriteCost(Piece piece, int[] amounts)
        {
            if (piece == null || piece.m_resources == null) return;
            // Writes index by index up to the shorter of the two lengths. Any requirements beyond
            // the recorded array keep their current amounts.
            for (int i = 0; i < piece.m_resources.Length && i < amounts.Length; i++)
            {
                if (piece.m_resources[i] != null)
                    piece.m_resources[i].m_amount = amounts[i];
            }
        }

        private static void RestoreOne(State state)
        {
            // Writes back every recorded value, including grow times and biome flags.
            if (state.Piece != null)
            {
                WriteCost(state.Piece, state.Cost);
                state.Piece.m_cultivatedGroundOnly = state.GroundOnly;
            }
            if (state.Plant != null)
            {
                state.Plant.m_growRadius             = state.Radius;
                state.Plant.m_minScale               = state.MinScale;
                state.Plant.m_maxScale               = state.MaxScale;
                state.Plant.m_growTime               = state.GrowMin;
                state.Plant.m_growTimeMax            = state.GrowMax;
                state.Plant.m_biome                  = (Heightmap.Biome)state.Biome;
                state.Plant.m_needCultivatedGround   = state.NeedGround;
            }
            for (int i = 0; i < state.Picks.Count; i++)
            {
                // Pickables that no longer exist are skipped.
                if (state.Picks[i] != null)
                    state.Picks[i].m_amount = state.Amounts[i];
            }
        }

        private static void Restore()
        {
            foreach (KeyValuePair<string, State> kv in Seen)
            {
                RestoreOne(kv.Value);
                // An exact GetPrefab works here because Seen keys are the prefabs' own names. The
                // wild piece is then resynced to the restored amount.
                GameObject go = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(kv.Key);
                SyncWildYield(kv.Key, go == null ? null : go.GetComponent<Pickable>());
            }
        }

        // Wild plant pieces carry their own cost, written from CostFor after both
        // the apply and the restore.
        private static void Redress()
        {
            // Every wild spec gets the cost CostFor gives its Pickable name, which is the tuned
            // cost or the group cost depending on On.
            IReadOnlyList<WildPlantSpec> wild = WildPlantTable.All;
            for (int i = 0; i < wild.Count; i++)
            {
                WildPlantSpec spec = wild[i];
                Piece piece = WildPlants.PieceFor(spec.Pickable);
                if (piece != null)
                    WriteCost(piece, CostFor(spec.Pickable));
            }
        }

        private static Dictionary<string, int> Costs()
        {
            // Parses lazily only while the setting exists.
            if (_costs == null && _cost != null)
                Parse();
            return _costs;
        }

        private static void Parse()
        {
            // Collects the entries the parse rules rejected. Each is logged once through Warn,
            // keyed by the rejected text.
            List<string> ignored = new List<string>();
            _costs  = PlantTuningRules.Ints(_cost  == null ? null : _cost.Value,  ignored);
            _yields = PlantTuningRules.Ints(_yield == null ? null : _yield.Value, ignored);
            _radii  = PlantTuningRules.Floats(_radius == null ? null : _radius.Value,   ignored);
            _scales = PlantTuningRules.Scales(_scale == null ? null : _scale.Value,     ignored);
            _grows  = PlantTuningRules.Floats(_grow   == null ? null : _grow.Value,     ignored);
            _biomes = PlantTuningRules.BiomeFlags(_biomeList == null ? null : _biomeList.Value,
                BiomeNames, ignored);
            _grounds = PlantTuningRules.Switches(_groundList == null ? null : _groundList.Value, ignored);
            _suns   = PlantTuningRules.Switches(_sunList   == null ? null : _sunList.Value,   ignored);
            _spacing  = PlantTuningRules.Switches(_spaceList  == null ? null : _spaceList.Value,  ignored);

            foreach (string name in ignored)
                Warn(name, "skipped '" + name + "'");
        }

        private static List<string> Touched()
        {
            // A case-insensitive SortedSet merges names that differ only in case and gives a
            // stable, sorted order.
            SortedSet<string> touched = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            if (_costs != null)
                foreach (string name in _costs.Keys) touched.Add(name);
            if (_yields != null)
                foreach (string name in _yields.Keys) touched.Add(name);
            if (_radii != null)
                foreach (string name in _radii.Keys) touched.Add(name);
            if (_scales != null)
                foreach (string name in _scales.Keys) touched.Add(name);
            if (_grows != null)
                foreach (string name in _grows.Keys) touched.Add(name);
            if (_biomes != null)
                foreach (string name in _biomes.Keys) touched.Add(name);
            if (_grounds != null)
                foreach (string name in _grounds.Keys) touched.Add(name);
            if (_suns != null)
                foreach (string name in _suns.Keys) touched.Add(name);
            if (_spacing != null)
                foreach (string name in _spacing.Keys) touched.Add(name);

            // The biome and ground switches change prefab fields, so every Plant prefab must be
            // applied. The sun and space switches act only at check time and add nothing here.
            if ((_anyBiome != null && _anyBiome.Value
                 || _anyGround != null && _anyGround.Value)
                && ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go != null && go.GetComponent<Plant>() != null)
                        touched.Add(go.name);
                }
            }

            // Plants tuned earlier stay in, so they are restored once their values go.
            foreach (string name in Seen.Keys)
                touched.Add(name);

            return new List<string>(touched);
        }

        private static bool Tuned(string name)
        {
            // True when any parsed list names the plant. Apply uses this only to decide whether a
            // missing prefab is worth a warning.
            return (_costs  != null && _costs.ContainsKey(name))
                || (_yields != null && _yields.ContainsKey(name))
                || (_radii  != null && _radii.ContainsKey(name))
                || (_scales != null && _scales.ContainsKey(name))
                || (_grows  != null && _grows.ContainsKey(name))
                || (_biomes != null && _biomes.ContainsKey(name))
                || (_grounds != null && _grounds.ContainsKey(name))
                || (_suns   != null && _suns.ContainsKey(name))
                || (_spacing  != null && _spacing.ContainsKey(name));
        }

        // Enumerates whatever enum the game defines, so a biome added later is
        // accepted by name.
        private static Dictionary<string, int> ReadBiomes()
        {
            // The comparer is ordinal, so biome names in the setting must match the enum spelling
            // exactly.
            Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
                map[biome.ToString()] = (int)biome;
            return map;
        }

        private static void Warn(string name, string message)
        {
            // HashSet.Add returns false for a repeat, which silences every later message for the
            // same name.
            if (!Warned.Add(name)) return;
            MwLog.Warn("farming: " + message);
        }

        // Values as the server holds them, for the console and tests.
        public static List<string> Report()
        {
            List<string> lines = new List<string>();
            // Before Init or after Undo, the report has this single line.
            if (_cost == null)
            {
                lines.Add("tuning not present");
                return lines;
            }

            // Parses afresh, so the counts reflect the current texts.
            Parse();
            lines.Add("tuning " + (On ? "on" : "off") + " costs=" + _costs.Count + " yields=" + _yields.Count
                      + " radius=" + _radii.Count + " scale=" + _scales.Count + " grow=" + _grows.Count
                      + " biomes=" + _biomes.Count + " ground=" + _grounds.Count + " sun=" + _suns.Count
                      + " space=" + _spacing.Count
                      + (_anyBiome != null && _anyBiome.Value ? " anyBiome=yes" : "")
                      + (_anyGround != null && _anyGround.Value ? " anyGround=yes" : "")
                      + (_anySun != null && _anySun.Value ? " anySun=yes" : "")
                      + (_anySpace != null && _anySpace.Value ? " anySpace=yes" : ""));

            foreach (string name in Touched())
            {
                GameObject go = Prefab(name);
                if (go == null) { lines.Add(name + " missing"); continue; }

                State state;
                Seen.TryGetValue(name, out state);
                // A prefab without a Piece falls back to its wild piece for cost and ground.
                Piece piece = go.GetComponent<Piece>() ?? WildPlants.PieceFor(name);
                Plant grower = go.GetComponent<Plant>();
                // Yields are shown only for recorded plants, since only they have claimed
                // Pickables.
                List<Pickable> picks = state == null ? null : state.Picks;
                lines.Add(name
                    + " cost=" + CostText(piece)
                    + " yield=" + YieldText(picks)
                    + " radius=" + RadiusText(grower)
                    + " scale=" + ScaleText(grower)
                    + " grow=" + GrowText(name, grower)
                    + " biome=" + BiomeText(grower)
                    + " ground=" + GroundText(grower, piece));
            }
            return lines;
        }

        private static string CostText(Piece piece)
        {
            // A piece without requirements shows "-".
            if (piece == null || piece.m_resources == null || piece.m_resources.Length == 0)
                return "-";

            List<string> parts = new List<string>();
            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                Piece.Requirement req = piece.m_resources[i];
                if (req != null)
                    parts.Add(req.m_amount.ToString(CultureInfo.InvariantCulture));
            }
            // Amounts are joined in requirement order; for example, requirements of 2 and 5 give
            // "2+5".
            return parts.Count == 0 ? "-" : string.Join("+", parts.ToArray());
        }

        private static string YieldText(List<Pickable> picks)
        {
            if (picks == null || picks.Count == 0)
                return "-";

            List<string> parts = new List<string>();
            for (int i = 0; i < picks.Count; i++)
            {
                if (picks[i] != null)
                    parts.Add(picks[i].m_amount.ToString(CultureInfo.InvariantCulture));
            }
            // Amounts are joined in Picks order, and the result is "-" when every Pickable is
            // gone.
            return parts.Count == 0 ? "-" : string.Join("+", parts.ToArray());
        }

        private static string RadiusText(Plant plant)
        {
            return plant == null ? "-"
                : plant.m_growRadius.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string GrowText(string name, Plant plant)
        {
            if (plant != null)
            {
                // Shows the prefab's minimum and maximum grow seconds; for example, 4000 and 5000
                // give "4000:5000s". Tuned times live in Durations, so they do not appear here.
                return plant.m_growTime.ToString("0.#", CultureInfo.InvariantCulture) + ":"
                    + plant.m_growTimeMax.ToString("0.#", CultureInfo.InvariantCulture) + "s";
            }

            // Wild plants show their regrow minutes from WildPlants instead.
            if (WildPlants.PieceFor(name) != null)
                return WildPlants.RegrowMinutes(name).ToString("0.##", CultureInfo.InvariantCulture) + "min";

            return "-";
        }

        private static string ScaleText(Plant plant)
        {
            return plant == null ? "-" : PlantTuningRules.FormatScale(
                new PlantScale(plant.m_minScale, plant.m_maxScale));
        }

        private static string BiomeText(Plant plant)
        {
            return plant == null ? "-" : plant.m_biome.ToString();
        }

        private static string GroundText(Plant plant, Piece piece)
        {
            // Without a Plant, only the piece flag counts.
            if (plant == null)
                return piece != null && piece.m_cultivatedGroundOnly ? "needed" : "-";

            // With a Plant, either the Plant's need or the piece's flag makes the result "needed".
            return plant.m_needCultivatedGround
                   || (piece != null && piece.m_cultivatedGroundOnly)
                ? "needed" : "any";
        }

        // The untuned values of a plant.
        internal sealed class Baseline
        {
            internal Piece Piece;
            internal Plant Plant;
            /// <summary>
            /// When Original has no recorded state, Costs has one entry per non-null requirement
            /// and Yields one entry per distinct Pickable.
            /// </summary>
            internal int[] Costs;
            internal int[] Yields;
            internal float Radius;
            internal float MinScale;
            internal float MaxScale;
            /// <summary>
            /// Comes from PlantTuningRules.GrowMinutes of the minimum grow time for a Plant, and
            /// from WildPlants.RegrowBasis otherwise.
            /// </summary>
            internal float GrowMinutes;
        }

        private sealed class State
        {
            /// <summary>
            /// The recorded prefab object, compared by SceneReady against the current scene's
            /// prefab.
            /// </summary>
            public GameObject Prefab;
            public Piece Piece;
            /// <summary>
            /// One entry per requirement, with 0 where a requirement was null. It is null when the
            /// piece had no resources.
            /// </summary>
            public int[] Cost;
            public Plant Plant;
            public float Radius;
            public float MinScale;
            public float MaxScale;
            public float GrowMin;
            public float GrowMax;
            public int Biome;
            public bool NeedGround;
            public bool GroundOnly;
            /// <summary>
            /// Parallel lists: Amounts[i] is the recorded amount of Picks[i].
            /// </summary>
            public readonly List<Pickable> Picks = new List<Pickable>();
            public readonly List<int> Amounts = new List<int>();
        }

        /// <summary>
        /// The hooks into the game's Plant, ZNetScene and ZoneSystem methods. Init patches them
        /// through PatchAll on this class.
        /// </summary>
        private static class Patches
        {
            [HarmonyPatch(typeof(Plant), "Awake")]
            [HarmonyPostfix]
            private static void AfterPlantAwake(Plant __instance)
            {
                // A plant created after tuning copies the recorded prefab's current values.
                // RefreshInstance ignores unrecorded prefabs.
                RefreshInstance(__instance);
            }

            /// <summary>
            /// This postfix has a higher priority than default, so it runs before postfixes of
            /// normal priority on the same method.
            /// </summary>
            [HarmonyPatch(typeof(Plant), "GetGrowTime")]
            [HarmonyPostfix]
            [HarmonyPriority(800)]
            private static void AfterGrowTime(Plant __instance, ref float __result)
            {
                if (__instance == null)
                    return;

                // The game's result is handed to Durations.CropSeconds along with the server flag
                // and the prefab name. CropSeconds decides the final seconds.
                __result = PlantTuning.Durations.CropSeconds(
                    ModuleSetParity.ServerLacksCyriBex, Utils.GetPrefabName(__instance.gameObject), __result);
            }

            [HarmonyPatch(typeof(Plant), "Grow")]
            [HarmonyPostfix]
            private static void AfterGrow(Plant __instance, GameObject __result)
            {
                // Only plants that are also pieces are considered, and only when they grew into an
                // object.
                if (__instance == null || __result == null || __instance.GetComponent<Piece>() == null)
                    return;

                Pickable pick = __result.GetComponent<Pickable>();
                if (pick == null)
                    return;

                // WildPickableRules decides from the grown Pickable's prefab name whether it gets
                // marked.
                string prefab = WildReloadRules.PrefabOf(pick.name);
                if (!WildPickableRules.MarkGrownVine(true, prefab))
                    return;

                ZNetView view = pick.GetComponent<ZNetView>();
                // A grown object without a valid network view has no ZDO, so nothing is marked.
                ZDO zdo = view == null || !view.IsValid() ? null : view.GetZDO();
                if (zdo != null)
                    WildPlants.Mark(zdo);
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPostfix]
            private static void AfterScene()
            {
                // The scene hook runs SceneReady through SafeRegister.Run under a label naming
                // this hook.
                SafeRegister.Run(nameof(PlantTuning) + ".AfterScene", SceneReady);
            }

            [HarmonyPatch(typeof(ZoneSystem), "Start")]
            [HarmonyPostfix]
            private static void AfterZones()
            {
                // A full pass runs once zones start, after the prefabs are in place.
                SafeRegister.Run(nameof(PlantTuning) + ".AfterZones", ApplyAll);
            }

            // Reports no roof for plants that may grow under one.
            [HarmonyPatch(typeof(Plant), "HaveRoof")]
            [HarmonyPrefix]
            private static bool BeforeRoof(Plant __instance, ref bool __result, bool __runOriginal = true)
            {
                // When an earlier prefix has already skipped the original, this prefix also skips
                // it and leaves __result as it was.
                if (!__runOriginal) return false;
                // Plants that do not skip the roof check run the original method.
                if (!SunOff(__instance))
                    return true;

                // Reporting no roof lets the plant grow under cover.
                __result = false;
                return false;
            }

            // Reports free space for plants that ignore grow space.
            [HarmonyPatch(typeof(Plant), "HaveGrowSpace")]
            [HarmonyPrefix]
            private static bool BeforeSpace(Plant __instance, ref bool __result, bool __runOriginal = true)
            {
                // When an earlier prefix has already skipped the original, this prefix also skips
                // it and leaves __result as it was.
                if (!__runOriginal) return false;
                if (!SpaceOff(__instance))
                    return true;

                // Reporting free space lets the plant grow however close other objects stand.
                __result = true;
                return false;
            }
        }
    }
}

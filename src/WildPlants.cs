/*
 * Makes wild pickable prefabs plantable with the Cultivator. Once the scene and ObjectDB exist, it
 * finds qualifying pickables and clones each one as a hidden, inactive template that carries an
 * added Piece and a WildPlant marker. It then lists those templates in the Cultivator's piece
 * table according to a master switch and per-group switches. Placement checks read cached
 * PlacementData per template and per ghost, and vines also need a support-collider overlap.
 * Harmony patches mark placed plants in their ZDO, rebuild the Piece parts of marked plants when
 * they load, swap a pickable's respawn time around Awake, SetPicked and ShouldRespawn, and limit
 * removal of these plants to the Cultivator. Init must run first, and Undo unhooks handlers,
 * destroys the templates and puts the vanilla Grow listings back.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming
{
    /// <summary>Puts wild pickables on the Cultivator's Grow list so they can be planted.</summary>
    public static class WildPlants
    {
        /// <summary>
        /// Template GameObjects this class created. SyncTable adds them to or removes them from the
        /// Cultivator table, TryBuild prunes entries that Unity has destroyed, and Undo destroys
        /// the rest.
        /// </summary>
        private static readonly List<GameObject> Built = new List<GameObject>();
        /// <summary>
        /// Names already warned about, so Warn logs at most once per name until Undo clears the
        /// set.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
        private static Setting<bool> _on;
        private static Setting<bool> _startPicked;
        private static Setting<float> _debrisRespawn;
        /// <summary>
        /// Per-group switches keyed by group name. GroupOn treats any group missing here as
        /// switched on.
        /// </summary>
        private static readonly Dictionary<string, Setting<bool>> _groups = new Dictionary<string, Setting<bool>>();
        // Active vanilla Grow pieces and their original availability.
        private static readonly Dictionary<GameObject, bool> VanillaListed = new Dictionary<GameObject, bool>();
        private static Harmony _harmony;
        /// <summary>
        /// ZDO int key that Mark sets to 1 on a placed template copy. Restore and RespawnMinutes
        /// read it back, so the planted flag travels with the saved world object.
        /// </summary>
        private static readonly int PlantedKey = "cyribex.farming.planted".GetStableHashCode();
        /// <summary>
        /// Shared result buffer for OverlapBoxNonAlloc. Only the hit count is tested against zero,
        /// so a support with more than 20 overlaps still passes.
        /// </summary>
        private static readonly Collider[] SupportHits = new Collider[20];
        private static readonly int SupportMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        /// <summary>
        /// PlacementData looked up by pickable prefab name. PieceFor and Have use it to skip plants
        /// already built, and CacheGhost uses it to match a ghost to its template by name.
        /// </summary>
        private static readonly Dictionary<string, PlacementData> ByName = new Dictionary<string, PlacementData>();
        /// <summary>
        /// The same PlacementData looked up by template Piece, for CanPlace calls that pass the
        /// template itself.
        /// </summary>
        private static readonly Dictionary<Piece, PlacementData> Templates = new Dictionary<Piece, PlacementData>();
        /// <summary>
        /// Placement data per live ghost. Weak keys let destroyed ghosts drop out. The field is not
        /// readonly because Undo replaces the whole table.
        /// </summary>
        private static ConditionalWeakTable<GameObject, GhostPlacement> Ghosts = new ConditionalWeakTable<GameObject, GhostPlacement>();
        /// <summary>
        /// ZDO int key that MarkSmall sets when a plant is placed already picked. PlacedSmall reads
        /// it through WildReloadRules.
        /// </summary>
        private static readonly int SmallKey = "cyribex.farming.placed_small".GetStableHashCode();

        /// <summary>
        /// A placement snapshot taken when a template is cached. Valid is computed once. Scene
        /// records which ZNetScene was live at that time, so CanPlace refuses the data after a
        /// scene change until TryBuild caches it again.
        /// </summary>
        private sealed class PlacementData
        {
            internal Piece Piece;
            internal ZNetScene Scene;
            internal GameObject Source;
            internal string Group;
            internal bool Valid;
            internal bool Vine;
            /// <summary>
            /// Support box centre in the template root's frame. It stays zero for non-vines and is
            /// only read when Vine is true.
            /// </summary>
            internal Vector3 SupportCenter;
            internal Vector3 SupportHalfSize;
            /// <summary>
            /// Support collider rotation relative to the template root. CanPlace multiplies it by
            /// the placement rotation.
            /// </summary>
            internal Quaternion SupportRotation;
        }

        /// <summary>
        /// Placement data for one ghost. Template stays null when no template has the ghost's name,
        /// and CanPlace then refuses the ghost.
        /// </summary>
        private sealed class GhostPlacement
        {
            internal PlacementData Template;
            internal bool Positionable;
        }

        /// <summary>
        /// False before Init and again after Undo nulls the setting.
        /// </summary>
        public static bool On { get { return _on != null && _on.Value; } }
        internal static Setting<bool> EnabledSetting => _on;
        // Whether placed plants start picked.
        public static bool StartPicked { get { return _startPicked != null && _startPicked.Value; } }
        // Game minutes a planted plant takes to regrow.
        public static float DebrisRespawnMinutes { get { return _debrisRespawn != null ? _debrisRespawn.Value : WildPickableRules.RegrowDefault; } }

        internal static Setting RegrowSetting { get { return _debrisRespawn; } }

        /// <summary>
        /// Registers the synced settings and their change handlers, applies the patches and
        /// registers Undo with the Ledger, then tries a first build. TryBuild returns at once while
        /// ZNetScene or ObjectDB is missing, and the ZNetScene.Awake and ZoneSystem.Start patches
        /// call it again later.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("plant_everything", "Plant wild plants", true, SettingPolicy.Synced, false);
            _startPicked = page.Toggle("plant_regrow", "Placed plants start picked", true, SettingPolicy.Synced, true);
            // Regrow minutes range from 1 to 240 in steps of 1 and default to
            // WildPickableRules.RegrowDefault.
            _debrisRespawn = page.Slider("planted_regrow_minutes", "Planted regrow minutes", WildPickableRules.RegrowDefault, 1f, 240f, 1f, SettingPolicy.Synced, true);
            PlantSpacing.Init(page);
            page.Depends(PlantSpacing.Setting, _on);
            // Any change to the master switch re-lists the templates and refreshes the local
            // player's piece list.
            _on.Changed += SyncTable;
            // One switch per group. The master switch still gates the lot -
            // toggling one group while planting is off does nothing.
            for (int i = 0; i < PlantGroupRules.Groups.Length; i++)
            {
                string group = PlantGroupRules.Groups[i];
                // The key is built from the group name, so group "vines" becomes
                // "plant_group_vines".
                Setting<bool> on = page.Toggle("plant_group_" + group,
                    PlantGroupRules.Label(group), PlantGroupRules.DefaultOn(group), SettingPolicy.Synced, true);
                on.Changed += SyncTable;
                _groups[group] = on;
            }
            // A change to regrow minutes reapplies the plant tuning rather than the table listing.
            _debrisRespawn.Changed += OnRegrowMinutes;
            _harmony = new Harmony("miteren.cyribex.farming.wild");
            // Patch only this module's nested classes.
            _harmony.PatchAll(typeof(WildPlants.Patches));
            LedgerTrack.Patch(_harmony, "farming wild plants");
            // Undo is registered under the same name that LedgerTrack uses for the patches.
            Ledger.Add("farming wild plants", Undo);
            GrowingPlants.Init();
            TryBuild();
        }

        /// <summary>
        /// A null group or a name missing from _groups gives true. A known group gives the value of
        /// its own switch.
        /// </summary>
        private static bool GroupOn(string group)
        {
            // Not one of ours: offer it, so a misspelled rule can never delist a piece.
            Setting<bool> on;
            return group == null || !_groups.TryGetValue(group, out on) || on.Value;
        }

        // The Piece behind a live pickable name, or null when we built none.
        public static Piece PieceFor(string pickable)
        {
            // A null name or a name with no built template gives null.
            PlacementData template;
            return pickable == null || !ByName.TryGetValue(pickable, out template)
                ? null : template.Piece;
        }

        /// <summary>
        /// Places a wild plant for a player. It returns false without placing when planting or the
        /// plant's group is off, when the position fails CanPlace, or when the player lacks the
        /// resources. Costs are skipped under free build or no placement cost. It returns true only
        /// after PlacePiece has run.
        /// </summary>
        public static bool Place(Player player, Piece piece, Vector3 pos, Quaternion rot)
        {
            if (player == null || piece == null || !On ||
                !PlantGroupRules.Offered(piece.name, GroupOn)) return false;
            if (!CanPlace(piece, pos, rot)) return false;
            // Free build is read from the zone system's global key for this piece, and it counts
            // as off when there is no ZoneSystem.
            bool freeBuild = ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
            if (!player.m_noPlacementCost && !freeBuild &&
                !player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) return false;
            // The cheated flag is computed before placement so PlacePiece can record it, unless
            // cheat checks are bypassed.
            bool cheated = (player.GetInventory().ItemCheated(piece.m_resources, -1, true) ||
                player.NoCostCheat()) && !PlayerProfile.s_bypassCheatChecks;
            player.PlacePiece(piece, pos, rot, false, cheated);
            // Resources are taken after placing, and only under the same conditions that required
            // them.
            if (!freeBuild && !player.m_noPlacementCost)
                player.ConsumeResources(piece.m_resources, 0, -1, 1);
            return true;
        }

        /// <summary>
        /// Three cases. A cached template uses its own data. A cached ghost also has to be
        /// positionable. Any other piece passes unless it carries a WildPlant marker, so an
        /// uncached wild plant is always refused.
        /// </summary>
        internal static bool CanPlace(Piece piece, Vector3 pos, Quaternion rot)
        {
            if (piece == null) return false;
            PlacementData template;
            if (Templates.TryGetValue(piece, out template)) return CanPlace(template, pos, rot);
            GhostPlacement ghost;
            if (Ghosts.TryGetValue(piece.gameObject, out ghost))
                return ghost.Positionable && CanPlace(ghost.Template, pos, rot);
            return piece.GetComponent<WildPlant>() == null;
        }

        /// <summary>
        /// Fails when the data is missing, invalid or from an older scene, when planting or the
        /// group is off, when there is no ZDOMan, or while ZNetView init is forced off. Non-vines
        /// then pass. Vines need at least one collider on the support mask inside the support box,
        /// moved to the placement. For example, with an identity rotation and SupportCenter
        /// (0,1,0), the box is centred one unit above pos.
        /// </summary>
        private static bool CanPlace(PlacementData data, Vector3 pos, Quaternion rot)
        {
            if (data == null || !data.Valid || data.Piece == null || data.Source == null ||
                data.Scene != ZNetScene.instance || !On || !GroupOn(data.Group) ||
                ZDOMan.instance == null || ZNetView.m_forceDisableInit) return false;
            if (!data.Vine) return true;
            return Physics.OverlapBoxNonAlloc(pos + rot * data.SupportCenter, data.SupportHalfSize,
                SupportHits, rot * data.SupportRotation, SupportMask) > 0;
        }

        /// <summary>
        /// Builds and stores the placement data under both the piece and the name, so a second call
        /// for the same name replaces the earlier ByName entry. Valid needs a plantable source, a
        /// Pickable and a ZNetView on the piece, and a support collider when the piece is a vine.
        /// </summary>
        private static void CacheTemplate(Piece piece, GameObject source, string name)
        {
            PlantEntry plant = PlantGroupRules.Find(name);
            Vine vine = piece.GetComponent<Vine>();
            BoxCollider support = vine == null ? null : vine.m_supportCollider;
            PlacementData data = new PlacementData
            {
                Piece = piece,
                Scene = ZNetScene.instance,
                Source = source,
                Group = plant == null ? null : plant.Group,
                Valid = PlantableSource(source) &&
                    piece.GetComponent<Pickable>() != null &&
                    piece.GetComponent<ZNetView>() != null &&
                    (vine == null || support != null),
                Vine = vine != null,
            };
            // Store localScale times local center.
            if (support != null)
            {
                data.SupportCenter = Vector3.Scale(piece.transform.localScale, support.center);
                // OverlapBoxNonAlloc takes half extents, so the support collider's full size is
                // halved here.
                data.SupportHalfSize = support.size / 2f;
                data.SupportRotation = Quaternion.Inverse(piece.transform.rotation) *
                    support.transform.rotation;
            }
            Templates[piece] = data;
            ByName[name] = data;
        }

        /// <summary>
        /// Records the placement data for a newly activated ghost. The template is found by the
        /// ghost's name, and Positionable comes from GhostRules using the piece's ground flags and
        /// whether the ghost has a placement collider.
        /// </summary>
        private static void CacheGhost(GameObject ghost)
        {
            PlacementData data;
            ByName.TryGetValue(ghost.name, out data);
            Piece piece = ghost.GetComponent<Piece>();
            Ghosts.Remove(ghost); // ConditionalWeakTable.Add rejects an existing key
            Ghosts.Add(ghost, new GhostPlacement
            {
                Template = data,
                Positionable = piece != null &&
                    GhostRules.CanPosition(piece.m_groundOnly, piece.m_clipGround, GhostParts.HasPlacementCollider(ghost)),
            });
        }

        /// <summary>
        /// A source counts as wild and plantable only when its Pickable is enabled by default, it
        /// drops an item and it has a ZNetView.
        /// </summary>
        private static bool PlantableSource(GameObject source)
        {
            Pickable pickable = source == null ? null : source.GetComponent<Pickable>();
            return pickable != null && pickable.m_defaultEnabled &&
                pickable.m_itemPrefab != null && source.GetComponent<ZNetView>() != null &&
                // Pickables that are also a Plant or a Piece are not wild ones.
                source.GetComponent<Plant>() == null && source.GetComponent<Piece>() == null;
        }

        /// <summary>
        /// Undo order: handlers are unhooked first so the clearing below does not fire SyncTable.
        /// Templates are then taken off the table and destroyed, caches are dropped, vanilla Grow
        /// listings are written back, and the settings are nulled so On reads false before the
        /// local player's lists are refreshed.
        /// </summary>
        private static void Undo()
        {
            if (_on != null) _on.Changed -= SyncTable;
            foreach (var pair in _groups) pair.Value.Changed -= SyncTable;
            _groups.Clear();
            if (_debrisRespawn != null) _debrisRespawn.Changed -= OnRegrowMinutes;
            PieceTable table = Cultivator();
            for (int i = 0; i < Built.Count; i++)
            {
                GameObject go = Built[i];
                if (table != null && go != null) table.m_pieces.Remove(go);
                if (go != null) UnityEngine.Object.Destroy(go);
            }
            Built.Clear();
            // The ghost table is replaced with a new one rather than cleared entry by entry.
            Templates.Clear(); ByName.Clear(); Ghosts = new ConditionalWeakTable<GameObject, GhostPlacement>(); Warned.Clear();
            RestoreOwn();
            WildPlantTable.Reset();
            // With the settings nulled, On and StartPicked read false and DebrisRespawnMinutes
            // falls back to its default.
            _on = null;
            _startPicked = null;
            _debrisRespawn = null;
            Refresh();
        }

        /// <summary>
        /// Safe to call many times. It first drops destroyed templates and re-caches any template
        /// cached under an earlier ZNetScene, using the new scene's prefab as the source. It then
        /// discovers pickables, builds only those that have no template yet, and syncs the table
        /// and plant texts.
        /// </summary>
        private static void TryBuild()
        {
            if (ZNetScene.instance == null || ObjectDB.instance == null) return;
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = Built.Count - 1; i >= 0; i--)
            {
                GameObject go = Built[i];
                if (go == null) { Built.RemoveAt(i); continue; }
                Piece piece = go.GetComponent<Piece>();
                PlacementData data;
                // If the new scene has no prefab by this name, the source is null and the cached
                // data comes out invalid.
                if (!Templates.TryGetValue(piece, out data) || data.Scene != ZNetScene.instance)
                    CacheTemplate(piece, ZNetScene.instance.GetPrefab(go.name), go.name);
            }
            Discover();
            // The first plant piece on the Cultivator supplies the ground, water, category and
            // effect settings for new templates. It is null when no such piece is listed.
            Piece sample = Sample(Cultivator());
            IReadOnlyList<WildPlantSpec> all = WildPlantTable.All;
            for (int i = 0; i < all.Count; i++)
            {
                // Have makes repeat calls skip pickables that already have a template, so
                // templates are not duplicated.
                if (Have(all[i].Pickable)) continue;
                GameObject built = Build(all[i], sample);
                if (built != null) Built.Add(built);
            }
            SyncTable();
            PlantText.ApplyAll();
        }

        /// <summary>
        /// Scans every scene prefab that has a Pickable. Any with a skip reason, or with no item
        /// name, is counted as skipped. Prefabs already in WildPlantTable are passed over without
        /// counting. The rest are registered with their table cost and a regrow flag, and debug
        /// lines then report table plants and saplings absent from this game.
        /// </summary>
        private static void Discover()
        {
            List<GameObject> prefabs = ZNetScene.instance.m_prefabs;
            if (prefabs == null) return;
            int skippedDiscoveries = 0;
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject go = prefabs[i];
                if (go == null) continue;
                Pickable pickable = go.GetComponent<Pickable>();
                if (pickable == null) continue;
                GameObject prefab = pickable.m_itemPrefab;
                ItemDrop itemDrop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (WildPickableRules.SkipReason(go.name, itemDrop != null,
                        go.GetComponent<ZNetView>() != null,
                        go.GetComponent<Plant>() != null, go.GetComponent<Piece>() != null,
                        WildPickableRules.IsListed(go.name)) != null)
                {
                    skippedDiscoveries++;
                    continue;
                }
                if (WildPlantTable.Find(go.name) != null) continue;
                string item = prefab != null ? prefab.name : null;
                if (string.IsNullOrEmpty(item)) { skippedDiscoveries++; continue; }
                // Regrow is granted only when the game's own respawn time needs it and the plant
                // is not one-shot.
                bool giveRespawn = WildPickableRules.NeedsRegrow(pickable.m_respawnTimeMinutes) &&
                    !PlantGroupRules.OneShot(go.name);
                // A plant the table's Grow lists name carries its table cost with it.
                WildPlantTable.Register(new WildPlantSpec(go.name, item, PlantGroupRules.CostOf(go.name), giveRespawn));
            }
            // Names currently in the table, compared with the rule list to report plants this game
            // lacks.
            List<string> listed = new List<string>();
            for (int i = 0; i < WildPlantTable.All.Count; i++) listed.Add(WildPlantTable.All[i].Pickable);
            List<string> missing = PlantGroupRules.Missing(listed);
            if (missing.Count > 0) MwLog.Debug("farming: table plants not in this game: " + string.Join(", ", missing.ToArray()));
            List<string> saplings = new List<string>();
            for (int i = 0; i < PlantGroupRules.Entries.Length; i++)
            {
                PlantEntry plant = PlantGroupRules.Entries[i];
                // Saplings that have their own piece but no scene prefab are only logged here.
                // SyncOwn skips them.
                if (plant.OwnPiece && ZNetScene.instance.GetPrefab(plant.Prefab) == null) saplings.Add(plant.Prefab);
            }
            if (saplings.Count > 0) MwLog.Debug("farming: saplings not in this game: " + string.Join(", ", saplings.ToArray()));
            MwLog.Debug("farming: plantable pickables " + WildPlantTable.All.Count +
                " (discovered skips " + skippedDiscoveries + ")");
        }

        private static bool Have(string pickable) { return PieceFor(pickable) != null; }

        /// <summary>
        /// Returns null, after one warning per name, when the prefab or item is missing or the
        /// prefab is not plantable. Otherwise it makes an inactive clone parked far below the world
        /// that survives scene loads, adds a Piece, dresses it, copies placement flags from the
        /// sample, adds the WildPlant marker, applies vine rules and caches the placement data.
        /// </summary>
        private static GameObject Build(WildPlantSpec spec, Piece sample)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(spec.Pickable);
            GameObject item = ObjectDB.instance.GetItemPrefab(spec.Item);
            ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
            if (prefab == null || drop == null)
            {
                Warn(spec.Pickable, prefab == null ? "no prefab " + spec.Pickable : "no item " + spec.Item);
                return null;
            }
            if (!PlantableSource(prefab))
            {
                Warn(spec.Pickable, "cannot plant " + spec.Pickable + ": no enabled networked pickable");
                return null;
            }
            // The clone stays inactive, so its components do not wake, and the Pickable.Awake
            // patches do not run on it.
            GameObject go = CloneInactive(prefab);
            go.name = prefab.name; // reload visibility uses the piece name
            go.transform.position = new Vector3(0f, -10000f, 0f);
            UnityEngine.Object.DontDestroyOnLoad(go);
            Piece piece = go.AddComponent<Piece>();
            // Measured before Dress sets the block radius from it.
            PlantSpacing.Measure(spec.Pickable, go);
            Dress(piece, spec.Pickable, drop, PlantTuning.CostFor(spec.Pickable));
            piece.m_icon = ItemIcons.Default(drop);
            piece.m_groundOnly = true;
            piece.m_clipGround = GhostRules.ClipGround(go.GetComponent<Vine>() != null);
            // With no sample the template counts as a ground piece. With a sample it copies the
            // sample's flag.
            piece.m_groundPiece = sample == null || sample.m_groundPiece;
            piece.m_cultivatedGroundOnly = false;
            // With no sample, water placement is left allowed.
            piece.m_noInWater = sample != null && sample.m_noInWater;
            // Biome comes from the source prefab's own Plant or WearNTear rule, and is None when
            // neither gives one.
            piece.m_onlyInBiome = BiomeOf(prefab);
            piece.m_category = sample != null ? sample.m_category : Piece.PieceCategory.Misc;
            go.AddComponent<WildPlant>();
            // FinishVine runs after Dress, so for vines it overrides the ground flags and block
            // radius that Dress and the lines above set.
            FinishVine(go, prefab);
            CacheTemplate(piece, prefab, spec.Pickable);
            return go;
        }

        /// <summary>
        /// Applies only to plants whose rule group is "vines". It also runs on restored live plants
        /// through Restore. It clears ground-only and ground-piece, zeroes the block radius,
        /// empties the blocking list, and adds one tagged child per point that VineSnapRules
        /// returns from the measured box and the presence of existing direct snap points.
        /// </summary>
        private static void FinishVine(GameObject copy, GameObject source)
        {
            // PrefabOf strips "(Clone)" from placed copies.
            PlantEntry plant = PlantGroupRules.Find(copy == null ? null : WildReloadRules.PrefabOf(copy.name));
            if (plant == null || plant.Group != "vines") return;
            Piece piece = copy.GetComponent<Piece>();
            if (piece == null) return;
            piece.m_groundOnly = false;
            piece.m_groundPiece = false;
            // Vines attach by snap points instead of a block radius.
            piece.m_blockRadius = 0f;
            if (piece.m_blockingPieces != null) piece.m_blockingPieces.Clear();
            float minX, maxX, minY, maxY, minZ, maxZ;
            bool measured = ColliderBox(copy, out minX, out maxX, out minY, out maxY, out minZ, out maxZ);
            SnapPoint[] points = VineSnapRules.Points(
                HasDirectSnap(source) || HasDirectSnap(copy), measured,
                minX, maxX, minY, maxY, minZ, maxZ);
            for (int i = 0; i < points.Length; i++)
            {
                // Each point becomes a child named "snap" at that local position, tagged
                // "snappoint".
                GameObject snap = new GameObject("snap");
                snap.transform.SetParent(copy.transform, false);
                snap.transform.localPosition = new Vector3(points[i].X, points[i].Y, points[i].Z);
                snap.tag = "snappoint";
            }
        }

        /// <summary>
        /// Only direct children are checked. Snap points deeper in the hierarchy are not seen.
        /// </summary>
        private static bool HasDirectSnap(GameObject go)
        {
            if (go == null) return false;
            Transform transform = go.transform;
            for (int i = 0; i < transform.childCount; i++)
                if (transform.GetChild(i).CompareTag("snappoint")) return true;
            return false;
        }

        // Active colliders and active renderers, both measured in the root's frame.
        private static bool ColliderBox(GameObject go, out float minX, out float maxX, out float minY, out float maxY, out float minZ, out float maxZ)
        {
            // Gathers box corners in the root's frame, kept in separate lists for colliders and
            // for renderers. Colliders count only when they are enabled, non-trigger and active
            // under the root. Renderers use their local bounds. VineSnapRules.Union combines the
            // two lists and decides the bounds and the return value.
            List<VineSnapRules.SnapCorner> corners = new List<VineSnapRules.SnapCorner>();
            List<VineSnapRules.SnapCorner> rendererCorners = new List<VineSnapRules.SnapCorner>();
            if (go != null)
            {
                Collider[] colliders = go.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider col = colliders[i];
                    if (col == null || col.isTrigger || !col.enabled || !ActiveUnder(go, col.gameObject)) continue;
                    Vector3 center, size;
                    if (!ColliderShape(col, out center, out size)) continue;
                    VineSnapRules.AppendBox(corners, true, center.x, center.y, center.z,
                        size.x, size.y, size.z, Frames(go.transform, col.transform));
                }
                Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null || !r.enabled || !ActiveUnder(go, r.gameObject)) continue;
                    Bounds bounds = r.localBounds;
                    VineSnapRules.AppendBox(rendererCorners, true, bounds.center.x, bounds.center.y, bounds.center.z,
                        bounds.size.x, bounds.size.y, bounds.size.z, Frames(go.transform, r.transform));
                }
            }
            return VineSnapRules.Union(corners, rendererCorners, out minX, out maxX,
                out minY, out maxY, out minZ, out maxZ);
        }

        /// <summary>
        /// Walks from the subject up to the root and fails when any object on the way has
        /// activeSelf false, or when the root is never reached. The root's own active flag is not
        /// checked, so an inactive template with an active child still gives true.
        /// </summary>
        internal static bool ActiveUnder(GameObject root, GameObject subject)
        {
            if (root == null || subject == null) return false;
            Transform transform = subject.transform;
            while (transform != null && transform.gameObject != root)
            {
                if (!transform.gameObject.activeSelf) return false;
                transform = transform.parent;
            }
            return transform != null;
        }

        /// <summary>
        /// Local transforms ordered from the leaf upward, with the root itself left out.
        /// </summary>
        private static List<VineSnapRules.LocalFrame> Frames(Transform root, Transform leaf)
        {
            List<VineSnapRules.LocalFrame> frames = new List<VineSnapRules.LocalFrame>();
            for (Transform transform = leaf; transform != null && transform != root; transform = transform.parent)
            {
                Vector3 p = transform.localPosition;
                Quaternion r = transform.localRotation;
                Vector3 s = transform.localScale;
                frames.Add(new VineSnapRules.LocalFrame(p.x, p.y, p.z, r.x, r.y, r.z, r.w,
                    s.x, s.y, s.z));
            }
            return frames;
        }

        /// <summary>
        /// Gives a local axis-aligned box per collider type. A sphere gives a cube of side 2r. A
        /// capsule gives a 2r square cross-section whose length is max(height, 2r) along its
        /// direction axis, so r=0.5, h=3 and direction 1 give (1,3,1). A mesh gives its shared mesh
        /// bounds. Any other type, or a mesh collider with no mesh, returns false and a zero box.
        /// </summary>
        private static bool ColliderShape(Collider col, out Vector3 center, out Vector3 size)
        {
            BoxCollider box = col as BoxCollider;
            if (box != null) { center = box.center; size = box.size; return true; }
            SphereCollider sphere = col as SphereCollider;
            if (sphere != null)
            {
                center = sphere.center;
                float diameter = sphere.radius * 2f;
                size = new Vector3(diameter, diameter, diameter);
                return true;
            }
            CapsuleCollider capsule = col as CapsuleCollider;
            if (capsule != null)
            {
                center = capsule.center;
                float diameter = capsule.radius * 2f;
                float height = capsule.height > diameter ? capsule.height : diameter;
                size = new Vector3(diameter, diameter, diameter);
                if (capsule.direction == 0) size.x = height;
                else if (capsule.direction == 1) size.y = height;
                else size.z = height;
                return true;
            }
            MeshCollider mesh = col as MeshCollider;
            Mesh m = mesh == null ? null : mesh.sharedMesh;
            if (m == null) { center = Vector3.zero; size = Vector3.zero; return false; }
            center = m.bounds.center; size = m.bounds.size; return true;
        }

        // The prefab Pickable's own respawn interval. Zero when the prefab is gone.
        private static float GameMinutes(string prefab)
        {
            // A missing scene, an empty name or no Pickable on the prefab all give 0.
            ZNetScene scene = ZNetScene.instance;
            GameObject source = scene == null || string.IsNullOrEmpty(prefab) ? null : scene.GetPrefab(prefab);
            Pickable pickable = source == null ? null : source.GetComponent<Pickable>();
            return pickable == null ? 0f : pickable.m_respawnTimeMinutes;
        }

        /// <summary>
        /// Base regrow minutes for a prefab, from its game respawn time, whether PlantTimerRules
        /// times it, and the configured planted regrow minutes.
        /// </summary>
        internal static float RegrowBasis(string prefab)
        {
            bool timed = PlantTimerRules.Timed(prefab);
            return WildPickableRules.RegrowBasis(GameMinutes(prefab), timed, DebrisRespawnMinutes);
        }

        /// <summary>
        /// The same basis, adjusted by this plant's tuned regrow value.
        /// </summary>
        internal static float RegrowMinutes(string prefab)
        {
            bool timed = PlantTimerRules.Timed(prefab);
            return WildPickableRules.Regrow(
                WildPickableRules.RegrowBasis(GameMinutes(prefab), timed, DebrisRespawnMinutes),
                PlantTuning.RegrowFor(prefab), timed);
        }

        private static void OnRegrowMinutes()
        {
            PlantTuning.ApplyAll();
        }

        /// <summary>
        /// Looks up the respawn minutes this module wants for a pickable. The prefab name is
        /// stripped of its clone suffix. A ZDO marker of exactly 1 counts as planted, and a missing
        /// ZNetView or ZDO counts as not planted. Expects a non-null pick.
        /// </summary>
        internal static float RespawnMinutes(Pickable pick)
        {
            string prefab = WildReloadRules.PrefabOf(pick.name);
            ZNetView view = pick.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            bool planted = zdo != null && zdo.GetInt(PlantedKey, 0) == 1;
            return PlantTuning.Durations.PickMinutes(ModuleSetParity.ServerLacksCyriBex,
                planted, prefab, pick.m_respawnTimeMinutes);
        }

        /// <summary>
        /// Temporarily writes this module's respawn minutes into the pickable and records the
        /// native value so ReleaseRespawn can put it back. Nothing is held for a null pick or when
        /// the values already match. For example, native 0 and wanted 120 give Held true and Native
        /// 0, and the field reads 120 until release.
        /// </summary>
        private static HeldRespawn HoldRespawn(Pickable pick)
        {
            HeldRespawn hold = default(HeldRespawn);
            if (pick == null) return hold;
            float mine = RespawnMinutes(pick);
            if (mine == pick.m_respawnTimeMinutes) return hold;
            hold.Held = true;
            hold.Native = pick.m_respawnTimeMinutes;
            pick.m_respawnTimeMinutes = mine;
            return hold;
        }

        /// <summary>
        /// Restores the native minutes only when a value was held, so a default HeldRespawn leaves
        /// the pickable alone.
        /// </summary>
        private static void ReleaseRespawn(Pickable pick, HeldRespawn held)
        {
            if (pick != null && held.Held) pick.m_respawnTimeMinutes = held.Native;
        }

        // The Piece parts of one wild plant.
        private static void Dress(Piece piece, string pickable, ItemDrop drop, int cost)
        {
            // Marks the piece as usable, removable and not a target. Its cost is one
            // non-recoverable requirement of the dropped item. It borrows the sample piece's place
            // effect when there is one, sets the spacing radius, and moves every non-trigger
            // collider onto the "piece" layer, skipping that last step when the layer does not
            // exist.
            piece.m_dlc = "";
            PlantText.Dress(piece, pickable, drop);
            piece.m_enabled = true;
            piece.m_canBeRemoved = true;
            piece.m_primaryTarget = false;
            piece.m_randomTarget = false;
            piece.m_targetNonPlayerBuilt = false;
            piece.m_resources = new Piece.Requirement[]
            {
                new Piece.Requirement { m_resItem = drop, m_amount = cost, m_recover = false }
            };
            EffectList vanilla = PlaceEffect();
            if (vanilla != null) piece.m_placeEffect = vanilla;
            // The block radius keeps plants from landing on top of each other.
            piece.m_blockRadius = PlantSpacing.BlockRadius(pickable);
            // The piece itself is its only listed blocking piece.
            piece.m_blockingPieces = new List<Piece> { piece };
            int layer = LayerMask.NameToLayer("piece");
            if (layer < 0) return;
            Collider[] cols = piece.GetComponentsInChildren<Collider>(true);
            for (int j = 0; j < cols.Length; j++)
                if (cols[j] != null && !cols[j].isTrigger) cols[j].gameObject.layer = layer;
        }

        private static EffectList PlaceEffect()
        {
            Piece sample = Sample(Cultivator());
            return sample == null ? null : sample.m_placeEffect;
        }

        /// <summary>
        /// Writes the planted marker to the ZDO. Planted calls this when a wild plant is placed.
        /// </summary>
        internal static void Mark(ZDO zdo)
        {
            zdo.Set(PlantedKey, 1, false);
        }

        internal static void MarkSmall(ZDO zdo)
        {
            zdo.Set(SmallKey, 1, false);
        }

        /// <summary>
        /// False when the component, its ZNetView or a valid ZDO is missing.
        /// </summary>
        internal static bool PlacedSmall(Component plant)
        {
            ZNetView view = plant == null ? null : plant.GetComponent<ZNetView>();
            ZDO zdo = view == null || !view.IsValid() ? null : view.GetZDO();
            return zdo != null && WildReloadRules.PlacedSmall(zdo.GetInt(SmallKey, 0));
        }

        // A known planted wild plant can regain every runtime-only stripped
        // part. New instances have no marker, so ordinary deposits never get Piece.
        internal static void Restore(Pickable pick)
        {
            // Does nothing unless the ZDO carries a nonzero planted marker and WildReloadRules
            // says the Piece or the WildPlant marker is missing. The spec is found by the ZDO's
            // prefab first, falling back to the object's stripped name. Without a matching item it
            // warns once and adds nothing.
            ZNetView view = pick == null ? null : pick.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            if (zdo == null) return;
            int marked = zdo.GetInt(PlantedKey, 0);
            if (marked == 0) return;
            Piece piece = pick.GetComponent<Piece>();
            bool knownPlant = pick.GetComponent<WildPlant>() != null;
            if (!WildReloadRules.NeedsPiece(marked, piece != null) &&
                !WildReloadRules.NeedsWildPlant(marked, knownPlant)) return;
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            WildPlantSpec spec = WildPlantTable.Find(prefab != null ? prefab.name : WildReloadRules.PrefabOf(pick.name));
            GameObject item = spec == null || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(spec.Item);
            ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
            if (drop == null)
            {
                Warn(pick.name, "planted " + pick.name + " cannot be restored: no wild plant entry or item");
                return;
            }
            if (piece == null)
            {
                piece = pick.gameObject.AddComponent<Piece>();
                Dress(piece, spec.Pickable, drop, PlantTuning.CostFor(spec.Pickable));
            }
            if (!knownPlant) pick.gameObject.AddComponent<WildPlant>();
            FinishVine(pick.gameObject, prefab);
        }

        /// <summary>
        /// Deactivates the source around Instantiate so the copy is created inactive and never
        /// wakes. The source's state is then restored. For example, an active source becomes
        /// inactive, is copied, and is active again, while the copy stays inactive.
        /// </summary>
        private static GameObject CloneInactive(GameObject src)
        {
            bool wasActive = src.activeSelf;
            if (wasActive) src.SetActive(false);
            GameObject go = UnityEngine.Object.Instantiate(src);
            if (wasActive) src.SetActive(true);
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Recomputes the spacing radius on every non-vine template and on the local player's
        /// current wild plant ghost, so a spacing change takes effect without rebuilding.
        /// </summary>
        internal static void ApplySpacing()
        {
            for (int i = 0; i < Built.Count; i++)
            {
                GameObject go = Built[i];
                Piece piece = go == null ? null : go.GetComponent<Piece>();
                if (piece == null || go.GetComponent<Vine>() != null) continue;
                piece.m_blockRadius = PlantSpacing.BlockRadius(go.name);
            }
            Player local = Player.m_localPlayer;
            GameObject ghost = local == null ? null : local.m_placementGhost;
            Piece ghostPiece = ghost == null || ghost.GetComponent<WildPlant>() == null ? null : ghost.GetComponent<Piece>();
            if (ghostPiece != null && ghost.GetComponent<Vine>() == null) ghostPiece.m_blockRadius = PlantSpacing.BlockRadius(WildReloadRules.PrefabOf(ghost.name));
        }

        // The biome a wild pickable already grows in, read off the game's own
        // Plant or WearNTear placement rules so the planted piece sits where
        // the prefab belongs.
        private static Heightmap.Biome BiomeOf(GameObject go)
        {
            // BiomesMax is rejected along with None, so neither is ever returned as a real biome.
            Plant plant = go.GetComponent<Plant>();
            if (plant != null && plant.m_biome != Heightmap.Biome.None && plant.m_biome != Heightmap.Biome.BiomesMax)
                return plant.m_biome;
            WearNTear wnt = go.GetComponent<WearNTear>();
            if (wnt != null && wnt.m_requiredBiome != Heightmap.Biome.None && wnt.m_requiredBiome != Heightmap.Biome.BiomesMax)
                return wnt.m_requiredBiome;
            return Heightmap.Biome.None;
        }

        /// <summary>
        /// Adds each template when planting and its group are on, and removes it otherwise. It
        /// touches the list only when the state differs, then syncs the owned sapling rows and
        /// refreshes the local player's lists. It does nothing without a Cultivator table.
        /// </summary>
        private static void SyncTable()
        {
            PieceTable table = Cultivator();
            if (table == null) return;
            for (int i = 0; i < Built.Count; i++)
            {
                GameObject go = Built[i];
                if (go == null) continue;
                bool listed = table.m_pieces.Contains(go);
                // A grouped plant follows its own switch, not the master one alone.
                bool want = On && PlantGroupRules.Offered(go.name, GroupOn);
                if (want && !listed) table.m_pieces.Add(go);
                else if (!want && listed) table.m_pieces.Remove(go);
            }
            SyncOwn(table);
            Refresh();
        }

        // The owned rows. Remembers the listing of a prefab we have not seen, so
        // re-enabling a switch does not have to guess, and acts only on a change
        // - this runs on every setting save and a needless re-Add rebuilds.
        private static void SyncOwn(PieceTable table)
        {
            // Prefabs without both a Piece and a Plant are warned about once and left as they are.
            if (table == null || ZNetScene.instance == null) return;
            for (int i = 0; i < PlantGroupRules.Entries.Length; i++)
            {
                PlantEntry plant = PlantGroupRules.Entries[i];
                if (!plant.OwnPiece) continue;
                GameObject go = ZNetScene.instance.GetPrefab(plant.Prefab);
                if (go == null) continue;
                // Only plant pieces are listed.
                if (go.GetComponent<Piece>() == null || go.GetComponent<Plant>() == null)
                {
                    Warn(plant.Prefab, plant.Prefab + " is not a plant piece");
                    continue;
                }
                // The first time a prefab is seen, the game's current listing is stored, and later
                // calls keep what PlantGroupRules.Remember returns.
                bool remembered, knew = VanillaListed.TryGetValue(go, out remembered);
                bool here = table.m_pieces.Contains(go);
                VanillaListed[go] = PlantGroupRules.Remember(knew, remembered, here);
                // Edit gives Add, Remove or no change by comparing the wanted state with the
                // current listing.
                PlantGroupRules.TableEdit edit = PlantGroupRules.Edit(
                    PlantGroupRules.Offered(plant.Prefab, GroupOn), here);
                if (edit == PlantGroupRules.TableEdit.Add) table.m_pieces.Add(go);
                else if (edit == PlantGroupRules.TableEdit.Remove) table.m_pieces.Remove(go);
            }
        }

        // Every listing we ever wrote back to where the game shipped it.
        private static void RestoreOwn()
        {
            // Writes the remembered listing for each prefab back to the table, then forgets all of
            // them. Entries are cleared even when no table exists.
            PieceTable table = Cultivator();
            if (table != null)
                foreach (KeyValuePair<GameObject, bool> saved in VanillaListed)
                {
                    GameObject go = saved.Key;
                    if (go == null) continue;
                    PlantGroupRules.TableEdit edit = PlantGroupRules.Edit(saved.Value, table.m_pieces.Contains(go));
                    if (edit == PlantGroupRules.TableEdit.Add) table.m_pieces.Add(go);
                    else if (edit == PlantGroupRules.TableEdit.Remove) table.m_pieces.Remove(go);
                }
            VanillaListed.Clear();
        }

        internal static PieceTable CultivatorTable() { return Cultivator(); }

        /// <summary>
        /// The piece table of the "Cultivator" item prefab. It is null while ObjectDB or the item
        /// is absent.
        /// </summary>
        private static PieceTable Cultivator()
        {
            if (ObjectDB.instance == null) return null;
            GameObject tool = ObjectDB.instance.GetItemPrefab("Cultivator");
            ItemDrop drop = tool == null ? null : tool.GetComponent<ItemDrop>();
            return drop == null ? null : drop.m_itemData.m_shared.m_buildPieces;
        }

        /// <summary>
        /// Returns the first listed piece that also has a Plant component, or null.
        /// </summary>
        private static Piece Sample(PieceTable table)
        {
            if (table == null) return null;
            for (int i = 0; i < table.m_pieces.Count; i++)
            {
                GameObject go = table.m_pieces[i];
                if (go == null) continue;
                Piece piece = go.GetComponent<Piece>();
                if (piece != null && piece.GetComponent<Plant>() != null) return piece;
            }
            return null;
        }

        /// <summary>
        /// Calls the player's private list rebuilds by reflection and skips any method that cannot
        /// be found. It does nothing before a local player exists.
        /// </summary>
        internal static void Refresh()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            MethodInfo knownRecipes = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
            MethodInfo availablePieces = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
            if (knownRecipes != null) knownRecipes.Invoke(player, null);
            if (availablePieces != null) availablePieces.Invoke(player, null);
        }

        /// <summary>
        /// Logs only the first warning for each name.
        /// </summary>
        private static void Warn(string name, string message)
        {
            if (!Warned.Add(name)) return;
            MwLog.Warn("farming: " + message);
        }

        /// <summary>
        /// Default value means nothing is held.
        /// </summary>
        private struct HeldRespawn
        {
            public bool Held;
            public float Native;
        }

        private static class Patches
        {
            /// <summary>
            /// Each scene start rebuilds or re-caches the templates for the new ZNetScene, and
            /// SafeRegister.Run wraps the call under its own label.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
            [HarmonyPostfix]
            private static void AfterScene()
            {
                SafeRegister.Run("WildPlants.AfterScene", delegate { TryBuild(); });
            }

            [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Start))]
            [HarmonyPostfix]
            private static void AfterZones()
            {
                SafeRegister.Run("WildPlants.AfterZones", delegate { TryBuild(); });
            }

            /// <summary>
            /// Clears the saved picked state on pickables that ReleaseSavedStone selects, then
            /// holds this module's respawn minutes for the game's Awake. The matching postfix
            /// releases them, and Harmony passes __state from this prefix to that postfix.
            /// </summary>
            [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
            [HarmonyPrefix]
            private static void DebrisRespawnBeforeAwake(Pickable __instance, ref HeldRespawn __state)
            {
                __state = default(HeldRespawn);
                if (__instance == null) return;
                string prefab = WildReloadRules.PrefabOf(__instance.name);
                ZNetView view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view == null ? null : view.GetZDO();
                if (zdo != null && WildPickableRules.ReleaseSavedStone(prefab,
                        zdo.GetBool(ZDOVars.s_picked, false), __instance.m_respawnTimeMinutes,
                        __instance.m_hideWhenPicked != null))
                    zdo.Set(ZDOVars.s_picked, false);
                __state = HoldRespawn(__instance);
            }

            /// <summary>
            /// Lets SetPicked run with this module's respawn minutes in place.
            /// </summary>
            [HarmonyPatch(typeof(Pickable), nameof(Pickable.SetPicked))]
            [HarmonyPrefix]
            private static void BeforePicked(Pickable __instance, ref HeldRespawn __state)
            {
                __state = HoldRespawn(__instance);
            }

            // Arm the respawn timer for a pickable whose own respawn time is off
            // while ours is not.
            [HarmonyPatch(typeof(Pickable), nameof(Pickable.SetPicked))]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.High)]
            private static void AfterPicked(Pickable __instance, HeldRespawn __state)
            {
                // Runs only when the pickable is now picked, a value was held, the native minutes
                // were not above zero and no respawn poll is running. It then starts UpdateRespawn
                // after 1 second and repeats it every 60 seconds. The native value is restored in
                // every case.
                if (__instance != null && __instance.GetPicked() && __state.Held && !(__state.Native > 0f) &&
                    !__instance.IsInvoking("UpdateRespawn"))
                    __instance.InvokeRepeating("UpdateRespawn", 1f, 60f);
                ReleaseRespawn(__instance, __state);
            }

            /// <summary>
            /// ShouldRespawn sees this module's minutes, and the postfix restores the native value.
            /// </summary>
            [HarmonyPatch(typeof(Pickable), nameof(Pickable.ShouldRespawn))]
            [HarmonyPrefix]
            private static void BeforeRespawn(Pickable __instance, ref HeldRespawn __state)
            {
                __state = HoldRespawn(__instance);
            }

            [HarmonyPatch(typeof(Pickable), nameof(Pickable.ShouldRespawn))]
            [HarmonyPostfix]
            private static void AfterRespawn(Pickable __instance, HeldRespawn __state)
            {
                ReleaseRespawn(__instance, __state);
            }

            /// <summary>
            /// Restore and GrowingPlants run while the held respawn minutes are still in place,
            /// before the native value goes back.
            /// </summary>
            [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
            [HarmonyPostfix]
            private static void AfterPickableAwake(Pickable __instance, HeldRespawn __state)
            {
                WildPlants.Restore(__instance);
                GrowingPlants.Apply(__instance);
                ReleaseRespawn(__instance, __state);
            }

            [HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost))]
            [HarmonyPostfix]
            private static void Ghost(Player __instance)
            {
                // Only an inactive ghost with a WildPlant marker is handled. It is activated with
                // network init and terrain ops forced off, and the finally block turns both flags
                // back off even if activation throws. After that the ghost is dressed and its
                // placement data cached.
                GameObject ghost = __instance == null ? null : __instance.m_placementGhost;
                if (ghost == null || ghost.activeSelf || ghost.GetComponent<WildPlant>() == null) return;
                ZNetView.m_forceDisableInit = true;
                TerrainOp.m_forceDisableTerrainOps = true;
                try { ghost.SetActive(true); }
                finally
                {
                    ZNetView.m_forceDisableInit = false;
                    TerrainOp.m_forceDisableTerrainOps = false;
                }
                GhostParts.Dress(__instance, ghost);
                CacheGhost(ghost);
            }

            // After the game's own checks: a wild plant ghost that fails ours is blocked.
            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.First)]
            private static void CheckWildPlacement(Player __instance)
            {
                // This can only turn a Valid status into Invalid. Ghosts that are not cached, or
                // that are already invalid, are left as the game set them.
                GameObject ghost = __instance == null ? null : __instance.m_placementGhost;
                GhostPlacement data;
                if (ghost == null || __instance.m_placementStatus != Player.PlacementStatus.Valid ||
                    !WildPlants.Ghosts.TryGetValue(ghost, out data)) return;
                if (data.Positionable && WildPlants.CanPlace(data.Template, ghost.transform.position, ghost.transform.rotation)) return;
                __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                __instance.SetPlacementGhostValid(false);
            }

            // Lend the held tool's table removal while it hovers one of our wild
            // plants, so they can be taken down; the finalizer takes it back.
            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
            [HarmonyPrefix]
            private static void BeforePlacement(Player __instance, ref PieceTable __state)
            {
                // Lends removal only to the local player with planting on, and only when
                // RemovalRules.Lend allows it for the held table, its removal flag and whether the
                // hovered piece is a wild plant. __state holds the table only when removal was
                // lent.
                __state = null;
                if (!WildPlants.On || __instance != Player.m_localPlayer) return;
                ItemDrop.ItemData right = __instance.GetRightItem();
                PieceTable table = right == null || right.m_shared == null ? null : right.m_shared.m_buildPieces;
                if (table == null) return;
                Piece hover = __instance.GetHoveringPiece();
                if (!RemovalRules.Lend(table == WildPlants.Cultivator(), table.m_canRemovePieces,
                        hover != null && hover.GetComponent<WildPlant>() != null)) return;
                table.m_canRemovePieces = true;
                __state = table;
            }

            /// <summary>
            /// A finalizer runs even when UpdatePlacement throws, so a lent removal flag is always
            /// turned back off.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
            [HarmonyFinalizer]
            private static void AfterPlacement(PieceTable __state)
            {
                if (__state != null) __state.m_canRemovePieces = false;
            }

            // Only the Cultivator removes our wild plants.
            [HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece))]
            [HarmonyPostfix]
            private static void OnlyTheCultivatorRemoves(Player __instance, Piece piece, ref bool __result)
            {
                // Only narrows an allowed removal of a wild plant. The result comes from whether
                // the held tool's table is the Cultivator's. When removal is accepted,
                // CultivatorReturn is told about the piece.
                if (!__result || __instance == null || piece == null ||
                    piece.GetComponent<WildPlant>() == null) return;
                ItemDrop.ItemData right = __instance.GetRightItem();
                PieceTable table = right == null || right.m_shared == null ? null : right.m_shared.m_buildPieces;
                __result = RemovalRules.ToolRemoves(true, table != null && table == WildPlants.Cultivator());
                if (__result) CultivatorReturn.Accepted(piece, piece.GetComponent<ZNetView>(), piece.GetComponent<WearNTear>() != null);
            }

            // A placed wild plant is marked as planted; with plant_regrow a timed one starts picked
            // and is marked placed small.
            [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
            [HarmonyPostfix]
            private static void Planted(Piece __instance)
            {
                // Runs when a piece gets its creator. It needs a Pickable, the WildPlant marker
                // and a valid ZNetView. It marks the plant as planted, and when PickedOnPlacement
                // allows it also marks it small and sets it picked.
                Pickable pick = __instance.GetComponent<Pickable>();
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (pick == null || __instance.GetComponent<WildPlant>() == null || view == null || !view.IsValid()) return;
                Mark(view.GetZDO());
                if (!WildPickableRules.PickedOnPlacement(StartPicked, WildReloadRules.PrefabOf(pick.name))) return;
                MarkSmall(view.GetZDO());
                pick.SetPicked(true);
            }

            // Refresh the recipe and piece lists once the local player spawns.
            [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
            [HarmonyPostfix]
            private static void Spawned(Player __instance)
            {
                // Only the local player's spawn triggers the refresh.
                if (__instance == Player.m_localPlayer) WildPlants.Refresh();
            }
        }
    }
}

/*
 * Lets a player holding a hoe lower, reset or ramp terrain by writing per-vertex changes straight
 * into the terrain compiler's height, smoothing and paint arrays. Each edit costs stamina, hoe
 * wear and materials, and each player keeps up to five undoable edits. A host applies its own
 * edits at once through Place, BuildEdit, ApplyLocal and TryWrite. A joined client instead sends
 * short text requests; the host quotes them in RemoteRequest, then rebuilds and compares the plan
 * in CommitRemote before writing it, and stores a receipt in the first tile's ZDO so the outcome
 * survives a world save. The client keeps pending, journal, paid and acknowledgement keys in the
 * player's custom data, saves its profile before committing, and retries status, acknowledgements,
 * debt payments and refunds from TickRemote while Harmony patches hold quoted zones, compiler
 * ownership and reserved materials.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using HarmonyLib;
using SoftReferenceableAssets;
using CyriBex.Core;

namespace CyriBex.Farming
{
    /// <summary>
    /// All state is static, so there is one local player and, on a host, one world at a time;
    /// ClearWorld resets the world-bound part when the scene is destroyed, while the two settings
    /// stay until the Ledger teardown runs.
    /// </summary>
    internal static class TerrainTools
    {
        /// <summary>
        /// Mode names are compared with the setting value and sent as plain text on the wire; an
        /// empty mode string in a request means undo.
        /// </summary>
        private const string Native = "Native", Lower = "Lower", Reset = "Reset", Ramp = "Ramp";
        /// <summary>
        /// A ramp start older than RampAnchorSeconds (30 s) is discarded and the next placement
        /// sets a new start. SurfaceMargin (1.42 m) is added to the edit radius for access checks,
        /// legacy-modifier reach and the compiler's last-operation radius, so everything touched
        /// near the brush edge is covered.
        /// </summary>
        private const float RampAnchorSeconds = 30f, SurfaceMargin = 1.42f;
        private static Setting<string> _mode;
        private static ButtonSetting _undo;
        /// <summary>
        /// The ramp anchor is _start, _rampPlayer and _startTime together; ClearRamp resets the
        /// first two, and a stale _startTime alone never revives an anchor because _start is null.
        /// </summary>
        private static Vector3? _start;
        private static Player _rampPlayer;
        private static float _startTime;
        /// <summary>
        /// Id of the latest debt poll sent to the host; a reply carrying any other id is ignored,
        /// and Guid.Empty means no poll is awaited.
        /// </summary>
        private static Guid _debtRequest;
        /// <summary>
        /// Debt currently being paid from the bag and nearby chests; it is replaced only when the
        /// host names a different debt ticket.
        /// </summary>
        private static TerrainDebt _debtPayment;

        /// <summary>
        /// One terrain edit, planned or applied. PlayerId plus Peer identify the owner: Peer is
        /// null for the host's own player and holds the hashed account for a joined client. Center
        /// and Radius describe the circle every access and loading check uses.
        /// </summary>
        private sealed class Edit
        {
            internal long PlayerId;
            internal string Peer;
            internal Guid Ticket;
            /// <summary>
            /// Receipt text for a zero-unit quote of the edit's materials, used when the client
            /// undoes the edit.
            /// </summary>
            internal string UndoReceipt;
            /// <summary>
            /// Items actually debited for a local edit; an undo hands this same list back to the
            /// bag.
            /// </summary>
            internal List<ItemDrop.ItemData> Paid;
            internal Vector3 Start, End, Center;
            internal float Radius;
            internal readonly List<Tile> Tiles = new List<Tile>();
        }
        /// <summary>
        /// Changes made to one heightmap tile. Position and Id let remote undo find the tile again
        /// after its heightmap has been unloaded and rebuilt.
        /// </summary>
        private sealed class Tile
        {
            internal Heightmap Map;
            internal TerrainComp Compiler;
            internal ZDOID Id;
            internal Vector3 Position;
            /// <summary>
            /// Before is the compiler version when the edit was prepared and After is the version
            /// it left; undo needs the live version to still match After.
            /// </summary>
            internal TerrainToolRules.Version Before, After;
            internal readonly List<Change> Changes = new List<Change>();
        }
        /// <summary>
        /// One vertex change, where Index addresses the compiler's per-vertex arrays laid out
        /// (width + 1) per row.
        /// </summary>
        private readonly struct Change
        {
            internal readonly int Index;
            internal readonly Cell Before, After;
            internal Change(int index, Cell before, Cell after) { Index = index; Before = before; After = after; }
        }
        /// <summary>
        /// Snapshot of the per-vertex state the tool writes: height flag, level and smoothing
        /// deltas, paint flag and paint colour.
        /// </summary>
        private struct Cell : IEquatable<Cell>
        {
            internal bool Height, Paint;
            internal float Level, Smooth;
            internal Color Mask;
            /// <summary>
            /// The paint colour is read only when the paint flag is set, so two unpainted cells
            /// compare equal whatever stale colour the array still holds.
            /// </summary>
            internal Cell(TerrainComp compiler, int index)
            {
                Height = compiler.m_modifiedHeight[index];
                Level = compiler.m_levelDelta[index];
                Smooth = compiler.m_smoothDelta[index];
                Paint = compiler.m_modifiedPaint[index];
                Mask = Paint ? compiler.m_paintMask[index] : default;
            }
            public bool Equals(Cell other)
            {
                return Height == other.Height && Level.Equals(other.Level) && Smooth.Equals(other.Smooth) &&
                       Paint == other.Paint && Mask.Equals(other.Mask);
            }
            /// <summary>
            /// With Paint false the old colour is left in the array; the paint flag alone marks it
            /// unused.
            /// </summary>
            internal void Write(TerrainComp compiler, int index)
            {
                compiler.m_modifiedHeight[index] = Height;
                compiler.m_levelDelta[index] = Level;
                compiler.m_smoothDelta[index] = Smooth;
                compiler.m_modifiedPaint[index] = Paint;
                if (Paint) compiler.m_paintMask[index] = Mask;
            }
        }
        /// <summary>
        /// Thrown when a rollback itself failed, so the terrain may hold part of a write; the
        /// remote commit path turns it into an Unknown outcome instead of Refused.
        /// </summary>
        private sealed class UncertainTerrainWrite : Exception
        {
            internal UncertainTerrainWrite(Exception cause) : base("Terrain rollback failed", cause) { }
        }
        /// <summary>
        /// State of one tile taken before TryWrite touches it: versions, the raw terrain and
        /// receipt byte arrays of its ZDO, and the compiler's last-operation fields, so a failed
        /// write can be put back exactly.
        /// </summary>
        private sealed class TileSnapshot
        {
            internal readonly TerrainToolRules.Version Version;
            private readonly byte[] _bytes;
            private readonly byte[] _receipts;
            private readonly Vector3 _point;
            private readonly float _radius;
            private readonly int _hash;
            internal TileSnapshot(Tile tile)
            {
                TerrainComp compiler = tile.Compiler;
                Version = TerrainTools.Version(compiler);
                _bytes = compiler.m_nview.GetZDO().GetByteArray(ZDOVars.s_TCData);
                // The receipt array is captured too, so rolling back also removes a receipt that
                // TryWrite had already stored on the anchor tile.
                _receipts = compiler.m_nview.GetZDO().GetByteArray(ReceiptHash);
                _point = compiler.m_lastOpPoint;
                _radius = compiler.m_lastOpRadius;
                _hash = compiler.m_lastHash;
            }
            /// <summary>
            /// Rewrites each changed vertex to the value it held before TryWrite: Before for a
            /// forward write and After for an undo write, since an undo wrote Before.
            /// </summary>
            internal void Restore(Tile tile, bool undo)
            {
                TerrainComp compiler = tile.Compiler;
                foreach (Change change in tile.Changes)
                    (undo ? change.After : change.Before).Write(compiler, change.Index);
                compiler.m_operations = Version.Operations;
                compiler.m_lastOpPoint = _point;
                compiler.m_lastOpRadius = _radius;
                compiler.m_lastHash = _hash;
                ZDO data = compiler.m_nview.GetZDO();
                // A ZDO that had no terrain or receipt array before gets the key removed rather
                // than set to an empty array.
                if (_bytes == null) data.RemoveByteArray(ZDOVars.s_TCData);
                else data.Set(ZDOVars.s_TCData, _bytes);
                if (_receipts == null) data.RemoveByteArray(ReceiptHash);
                else data.Set(ReceiptHash, _receipts);
                // Setting the ZDO data raises its revision, so the compiler is marked as having
                // seen it, which keeps Current true for this compiler.
                compiler.m_lastDataRevision = data.DataRevision;
                // The tile goes back to the version captured before the write; TryWrite then moves
                // it to the new live revision through RebaseRevision.
                tile.After = Version;
            }
        }

        /// <summary>
        /// Must run once before any other member, since the settings, link handlers, receipt reader
        /// and patches are all hooked up here.
        /// </summary>
        internal static void Init(SettingsPage page, Harmony harmony)
        {
            _mode = page.Choice("terrain_tool", "Terrain tool", Native, TerrainToolRules.Modes);
            // Changing the mode drops a half-made ramp, so a stale start point never pairs with a
            // placement in another mode.
            _mode.Changed += ClearRamp;
            _undo = page.Button("terrain_undo", "Last terrain edit", "Undo", Undo,
                () => CanStartEdit(Player.m_localPlayer));
            // The callback handed to Ledger unhooks the mode listener, drops both settings and
            // clears world state, after which Available reports false.
            Ledger.Add("farming terrain tool state", () =>
            {
                _mode.Changed -= ClearRamp;
                _mode = null;
                _undo = null;
                ClearWorld();
            });
            InventoryPersistence.RequirePlayerProjection();
            // Bag spending is checked against CanSpendFromBag, so items reserved for an
            // unconfirmed remote charge cannot be used elsewhere.
            InventoryStackRules.GuardBagSpend(CanSpendFromBag);
            FarmingTerrainLink.Register(RemoteRequest, RemoteReply);
            RegisterWorldReceipts();
            harmony.PatchAll(typeof(WorldPatches));
            harmony.PatchAll(typeof(ReservationPatches));
            harmony.PatchAll(typeof(TerrainLeasePatches));
        }
        internal static Setting<string> ModeSetting => _mode;
        internal static ButtonSetting UndoSetting => _undo;
        internal static bool Available { get { return _mode != null && _undo != null && PanelOwners.CanUse(PanelSurface.Terrain); } }
        internal static event Action HistoryChanged;
        internal static event Action<Heightmap> TerrainMapChanged;
        /// <summary>
        /// On the host, counts the local player's own edits held in History. On a client it returns
        /// the count last reported by the host, which is -1 until the first reply arrives.
        /// </summary>
        internal static int UndoCount
        {
            get
            {
                Player player = Player.m_localPlayer;
                if (player == null || ZNet.instance == null) return 0;
                if (!ZNet.instance.IsServer()) return _remoteHistory;
                long id = player.GetPlayerID();
                int edits = 0;
                foreach (Edit entry in History)
                {
                    // Edits made for joined clients share the player id space but carry a Peer, so
                    // they are not counted for the host's own player.
                    if (entry.PlayerId != id || entry.Peer != null) continue;
                    edits++;
                }
                return edits;
            }
        }
        /// <summary>
        /// Listener exceptions are logged by type name only, so a faulty listener never aborts the
        /// edit or undo that raised the event.
        /// </summary>
        private static void RaiseHistoryChanged()
        {
            try { HistoryChanged?.Invoke(); }
            catch (Exception error) { MwLog.Warn("Terrain history listener failed: " + error.GetType().Name); }
        }
        /// <summary>
        /// True only for the vanilla level-ground piece with a TerrainOp while the player is in
        /// place mode with a hoe in hand and the tool mode is not Native.
        /// </summary>
        internal static bool Selected(Player player, Piece piece)
        {
            return PanelOwners.CanUse(PanelSurface.Terrain) && _mode != null && _mode.Value != Native && player != null &&
              piece != null && player.InPlaceMode() && piece.m_name == "$piece_levelground" &&
              piece.GetComponent<TerrainOp>() != null && player.GetRightItem()?.m_dropPrefab?.name == "Hoe";
        }

        /// <summary>
        /// Ramp is excluded because a ramp needs two placements; for Lower and Reset the aim is the
        /// ghost's XZ position, and the result is null while the ghost is hidden or placement is
        /// invalid.
        /// </summary>
        internal static Vector2? CardQuoteAim(Player player, Piece piece)
        {
            if (player == null || piece == null || piece.m_name != "$piece_levelground" ||
                (_mode?.Value != Lower && _mode?.Value != Reset) || piece != player.GetSelectedPiece() ||
                player.m_placementStatus != Player.PlacementStatus.Valid) return null;
            GameObject ghost = player.m_placementGhost;
            if (ghost == null || !ghost.activeSelf) return null;
            Vector3 point = ghost.transform.position;
            return new Vector2(point.x, point.z);
        }

        /// <summary>
        /// Builds the hover card for the selected piece. Max is how many work units an edit at the
        /// aim would take: null when there is no aim or the edit cannot start, and 0 when a refusal
        /// leaves nothing to do. For each priced material a row holds the item, the units available
        /// (bag minus reserved, plus nearby chests on a client) and the quoted cost.
        /// </summary>
        internal static (int? Max, IReadOnlyList<(ItemDrop.ItemData Item, int Available, int Cost)> Rows)? CardQuote(
            Player player, Piece piece, Vector2? aim)
        {
            if (!Selected(player, piece)) return default;
            int? max = null;
            string mode = _mode.Value;
            if (aim != null && mode is Lower or Reset && CanStartEdit(player))
            {
                Vector3 point = new Vector3(aim.Value.x, 0f, aim.Value.y);
                if (Ground(ref point) && InReach(player, point))
                {
                    int width = TerrainBrush.Size;
                    Edit edit = NewEdit(player.GetPlayerID(), mode, point, point, width);
                    bool remote = !ZNet.instance.IsServer();
                    // A joined client sees only nearby objects, so it runs the loaded-object part
                    // of the remote site check and skips the location-prefab part, which may need
                    // assets still loading.
                    TerrainToolRules.Refusal refusal = remote ? RemoteSiteAccess(edit, true) : LocalSiteAccess(edit);
                    int cells = 0;
                    if (refusal == TerrainToolRules.Refusal.None)
                        refusal = BuildEdit(edit, mode, point, point, width, out cells, quoteOnly: true, joinedQuote: remote);
                    max = TerrainToolRules.CardUses(refusal, cells);
                }
            }
            var rows = new List<(ItemDrop.ItemData, int, int)>();
            if (max == 0) return (max, rows);
            // Materials are free when the piece's free-build global key is set or, on the host
            // only, when the player has placement cost disabled; the free flag is applied only
            // when a real unit count is known.
            bool free = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()) ||
                        ZNet.instance?.IsServer() == true && player.PlacementCostDisabled;
            var costs = TerrainPayment.Quote(piece, max ?? 1, max != null && free);
            // A null quote for the computed units falls back to a one-unit, non-free quote with an
            // unknown max, so the card can still list the materials.
            if (costs == null && max != null) { max = null; costs = TerrainPayment.Quote(piece, 1, false); }
            if (costs == null) return (null, null);
            if (costs.Count == 0) return (max, rows);
            Inventory bag = player.GetInventory();
            TerrainPayment reservation = ActiveReservation(bag);
            bool remoteQuote = ZNet.instance?.IsServer() == false;
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement?.m_resItem == null) continue;
                ItemDrop.ItemData item = requirement.m_resItem.m_itemData;
                string name = item?.m_shared?.m_name;
                if (name == null || !costs.TryGetValue(name, out int cost)) continue;
                // Each material name is handled once; removing it stops a second requirement row
                // with the same name from adding another line.
                costs.Remove(name);
                CostLine terrainLine = TerrainPayment.Line(name, cost);
                // Units already reserved for an unconfirmed charge are subtracted, so the card
                // shows only what is still spendable.
                int local = NearbyCost.Units(bag, terrainLine) - (reservation?.ReservedPayable(name, -1, true) ?? 0);
                int chests = remoteQuote ? NearbyCost.InChests(player, terrainLine) : 0;
                rows.Add((item, NearbyCostRules.Total(local, chests), cost));
            }
            return (max, rows);
        }

        /// <summary>
        /// The host has authority over its own edits; a joined client never applies terrain
        /// locally.
        /// </summary>
        private static bool HasAuthority(Player player)
        {
            return CanUse(player) && ZNet.instance.IsServer();
        }
        private static bool CanStartEdit(Player player)
        {
            return PanelOwners.CanUse(PanelSurface.Terrain) && CanUse(player);
        }
        /// <summary>
        /// Needs the live, owned local player and a running scene and zone system; a joined client
        /// also needs the terrain link to be ready.
        /// </summary>
        private static bool CanUse(Player player)
        {
            return player != null && player == Player.m_localPlayer && !player.IsDead() && !player.IsTeleporting() &&
                   ZNet.instance != null && (ZNet.instance.IsServer() || FarmingTerrainLink.Ready) &&
                   ZNetScene.instance != null && ZoneSystem.instance != null &&
                   player.m_nview?.IsValid() == true && player.m_nview.IsOwner();
        }
        private static void Tell(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }
        /// <summary>
        /// Runs the whole host-side edit for one placement, or forwards it to the host on a client.
        /// The order matters: ground and reach checks, ramp anchoring, legacy and plan checks, cost
        /// checks, then compiler preparation and the write; stamina and hoe wear are taken only
        /// after the write succeeds.
        /// </summary>
        internal static void Place(Player player, Piece piece)
        {
            if (!CanStartEdit(player))
            {
                Tell(player, Lang.T("farming.terrain_authority", "This terrain tool requires Farming on the world host."));
                return;
            }
            // Refreshing the ghost first makes the placement status reflect this frame rather than
            // the last one.
            player.UpdatePlacementGhost(true);
            if (player.m_placementGhost == null || player.m_placementStatus != Player.PlacementStatus.Valid)
            {
                string detail = player.m_placementGhost == null ? null :
                    TerrainToolRules.PlacementMessage(player.m_placementStatus.ToString());
                Tell(player, detail ?? Lang.T("farming.terrain_placement", "Cannot edit terrain here."));
                return;
            }
            string mode = _mode.Value;
            Vector3 point = player.m_placementGhost.transform.position;
            if (!Ground(ref point) || !InReach(player, point))
            {
                Tell(player, Lang.T("farming.terrain_placement", "Cannot edit terrain here."));
                return;
            }
            Vector3 start = point;
            if (mode == Ramp)
            {
                // A new anchor is set when none exists, when another player object made it, or
                // when it is more than 30 s old; the first placement only records the start and
                // spends no materials.
                if (_start == null || _rampPlayer != player || Time.time - _startTime > RampAnchorSeconds)
                {
                    // The anchor is checked as a single point, radius 0; the full ramp area is
                    // checked later in BuildEdit's callers.
                    if (!Access(point, 0f)) { Refused(player, TerrainToolRules.Refusal.Protected); return; }
                    _start = point;
                    _rampPlayer = player;
                    _startTime = Time.time;
                    player.m_lastToolUseTime = Time.time;
                    Tell(player, Lang.T("farming.terrain_ramp_start", "Ramp start set. Place Level ground at the other end."));
                    return;
                }
                start = _start.Value;
                // The anchor is consumed before validation, so a rejected ramp needs a fresh start
                // placement.
                ClearRamp();
                // The start is snapped to the ground again because the terrain under it may have
                // changed since the anchor was set.
                if (!Ground(ref start) ||
                    !TerrainToolRules.ValidRamp(point.x - start.x, point.z - start.z, point.y - start.y))
                {
                    Tell(player, Lang.T("farming.terrain_ramp_limits", "Ramps must be 2–12 m long with a slope of 1:2 or gentler."));
                    return;
                }
            }
            int width = TerrainBrush.Size;
            // A joined client only asks the host; nothing is charged or written until the host's
            // quote comes back.
            if (!ZNet.instance.IsServer()) { AskRemote(player, mode, start, point, width); return; }
            Edit edit = NewEdit(player.GetPlayerID(), mode, start, point, width);
            // Areas with existing TerrainModifier objects are refused outright, since the tool's
            // cell writes would mix with changes it cannot track or undo.
            if (FindLegacyTerrain(edit) != null)
            {
                Refused(player, TerrainToolRules.Refusal.Legacy);
                return;
            }
            TerrainToolRules.Refusal placementRefusal =
                BuildEdit(edit, mode, start, point, width, out int cells);
            if (placementRefusal != TerrainToolRules.Refusal.None)
            {
                Refused(player, placementRefusal);
                return;
            }
            // Work units come from the changed-cell count; stamina, wear and material costs all
            // scale with them.
            int workUnits = TerrainToolRules.WorkUnits(cells);
            ItemDrop.ItemData hoe = player.GetRightItem();
            // Wear per work unit; the total removed is wear × workUnits, and DurabilityCovers
            // checks the hoe holds enough for that.
            float wear = player.GetPlaceDurability(hoe) * Game.m_durabilityRate;
            TerrainPayment costs = TerrainPayment.Plan(player.GetInventory(), TerrainPayment.Quote(piece, workUnits,
                   TerrainBrush.Free(player, piece)));
            bool charged = costs != null && TerrainBrushRules.StaminaCovers(workUnits, player.GetStamina(),
                player.GetBuildStamina(), Game.m_staminaRate) &&
                          TerrainBrushRules.DurabilityCovers(hoe.m_shared.m_useDurability, workUnits,
                              hoe.m_durability, wear);
            // Authority, cell count, tile count, area access and cost are checked together, so one
            // refusal reason is reported.
            TerrainToolRules.Refusal refusal = TerrainToolRules.Validate(HasAuthority(player), cells,
                   edit.Tiles.Count, LocalAccess(edit), charged);
            if (refusal != TerrainToolRules.Refusal.None) { Refused(player, refusal); return; }
            // Prepare must come first: it creates missing compilers and records each tile's Before
            // version, which the write and later undo checks rely on.
            if (!Prepare(edit) || !ApplyLocal(player, edit, costs, false))
            { Refused(player, TerrainToolRules.Refusal.Unavailable); return; }
            player.UseStamina(player.GetBuildStamina() * workUnits);
            if (hoe.m_shared.m_useDurability) hoe.m_durability -= wear * workUnits;
            player.m_lastToolUseTime = Time.time;
            Remember(edit);
            Tell(player, Lang.T("farming.terrain_edited", "Terrain edited."));
        }

        /// <summary>
        /// Lower and Reset use the brush radius for the width. A ramp uses the half-length of its
        /// run combined with the width, e.g. an 8 m run with width 2 gives sqrt(8² × 0.25 + 2²) =
        /// sqrt(20) ≈ 4.47 m around the midpoint.
        /// </summary>
        private static Edit NewEdit(long playerId, string mode, Vector3 start, Vector3 end, int width)
        {
            Vector2 run = new Vector2(end.x - start.x, end.z - start.z);
            float radius = mode == Ramp
                ? Mathf.Sqrt(run.sqrMagnitude * 0.25f + (width * width))
                : TerrainToolRules.BrushRadius(width);
            return new Edit { PlayerId = playerId, Start = start, End = end, Center = (start + end) * 0.5f, Radius = radius };
        }
        /// <summary>
        /// Fills in missing compilers and checks every tile's compiler is locally owned and has
        /// loaded the latest ZDO data. It returns false at the first tile that fails, leaving
        /// earlier tiles already prepared.
        /// </summary>
        private static bool Prepare(Edit edit, TerrainCompilerCustody.Request request = null)
        {
            foreach (Tile tile in edit.Tiles)
            {
                if (tile.Compiler == null)
                {
                    tile.Compiler = tile.Map.GetAndCreateTerrainCompiler();
                    ZDO preparedZdo = tile.Compiler?.m_nview?.GetZDO();
                    // For a remote request, a compiler ZDO created and owned here is put under
                    // custody, so its ownership is not handed away before the commit writes it.
                    if (request != null && preparedZdo?.IsOwner() == true &&
                        !TerrainCustody.Track(preparedZdo.m_uid, 0L, request, true, Time.unscaledTime)) return false;
                }
                if (!OwnedAndCurrent(tile.Compiler)) return false;
                // Before is taken after the compiler exists, so it matches what TryWrite will
                // start from.
                tile.Before = Version(tile.Compiler);
                tile.Id = tile.Compiler.m_nview.GetZDO().m_uid;
            }
            return true;
        }
        /// <summary>
        /// Pays or refunds and writes the terrain as one unit: the bag snapshot is restored unless
        /// the write succeeded, so a failed debit, refund or write leaves the inventory as it was.
        /// </summary>
        private static bool ApplyLocal(Player player, Edit edit, TerrainPayment payment, bool undo)
        {
            Inventory bag = player.GetInventory();
            var snapshot = new TerrainPayment.BagSnapshot(bag);
            bool committed = false;
            try
            {
                // An undo returns the items stored on the edit; a full bag makes TryReturn fail,
                // and the caller then asks the player to make room.
                if (undo && !TerrainPayment.TryReturn(bag, edit.Paid)) return false;
                if (!undo && !payment.TryDebit()) return false;
                if (!TryWrite(edit, undo)) return false;
                committed = true;
            }
            catch (Exception error)
            {
                MwLog.Warn("Terrain payment failed: " + error.GetType().Name);
                return false;
            }
            finally
            {
                if (!committed) snapshot.Restore();
            }
            // Payment is null on undo, so Paid is recorded only for forward edits.
            if (!undo) edit.Paid = payment.Paid;
            if (edit.Paid.Count != 0) NotifyBag(bag);
            return true;
        }

        private static void NotifyBag(Inventory bag)
        {
            try { bag.Changed(false, false); }
            catch (Exception error) { MwLog.Warn("Terrain inventory refresh failed: " + error.GetType().Name); }
        }
        /// <summary>
        /// Keeps at most five edits per owner, where the owner is the player id plus peer. With
        /// five already stored, the oldest one for that owner is dropped before the new edit is
        /// appended, so History.FindLast finds the newest.
        /// </summary>
        private static void Remember(Edit edit)
        {
            int oldest = -1, playerEdits = 0;
            for (int i = 0; i < History.Count; i++)
            {
                Edit item = History[i];
                if (item.PlayerId != edit.PlayerId || item.Peer != edit.Peer) continue;
                if (oldest == -1) oldest = i;
                playerEdits++;
            }
            if (playerEdits == TerrainToolRules.HistoryLimit) History.RemoveAt(oldest);
            History.Add(edit);
            // Only the host's own edits raise the change event; client edits are reported through
            // the count request.
            if (edit.Peer == null) RaiseHistoryChanged();
        }
        /// <summary>
        /// Unlisted refusals, including Limit, fall through to the edit-limit message.
        /// </summary>
        private static void Refused(Player player, TerrainToolRules.Refusal refusal)
        {
            switch (refusal)
            {
                case TerrainToolRules.Refusal.Authority:
                    Tell(player, Lang.T("farming.terrain_authority", "This terrain tool requires Farming on the world host.")); break;
                case TerrainToolRules.Refusal.Protected:
                    Tell(player, Lang.T("farming.terrain_protected", "Terrain overlaps a ward or a no-build zone.")); break;
                case TerrainToolRules.Refusal.Cost:
                    Tell(player, Lang.T("farming.terrain_cost", "You need more stamina, tool durability or materials.")); break;
                case TerrainToolRules.Refusal.Unavailable:
                    Tell(player, Lang.T("farming.terrain_unavailable", "Terrain is still loading or belongs to another peer.")); break;
                case TerrainToolRules.Refusal.Legacy:
                    Tell(player, Lang.T("farming.terrain_legacy", "This area contains older terrain changes the tool cannot edit.")); break;
                case TerrainToolRules.Refusal.Reach:
                    Tell(player, Lang.T("farming.terrain_undo_reach", "Move closer to the last terrain edit.")); break;
                case TerrainToolRules.Refusal.UndoChanged:
                    Tell(player, Lang.T("farming.terrain_undo_changed", "Undo refused because the terrain changed or is unavailable.")); break;
                case TerrainToolRules.Refusal.UndoEmpty:
                    Tell(player, Lang.T("farming.terrain_undo_empty", "No terrain edit to undo.")); break;
                case TerrainToolRules.Refusal.Depth:
                    Tell(player, Lang.T("farming.terrain_depth", "The ramp would exceed the terrain height limit.")); break;
                default:
                    Tell(player, Lang.T("farming.terrain_limit", "No terrain change within the edit limit.")); break;
            }
        }
        /// <summary>
        /// Rejects distant low-detail tiles and tiles with a pending rebuild, whose heights may be
        /// stale; on success the point's Y is replaced with the ground height.
        /// </summary>
        private static bool Ground(ref Vector3 point)
        {
            Heightmap map = Heightmap.FindHeightmap(point);
            if (map == null || map.m_isDistantLod || map.m_doLateUpdate != 0 ||
                !map.GetWorldHeight(point, out float height)) return false;
            point.y = height;
            return true;
        }
        /// <summary>
        /// Measures from the eye in 3D, compared squared to avoid a square root.
        /// </summary>
        private static bool InReach(Player player, Vector3 point)
        {
            return (point - player.m_eye.position).sqrMagnitude <= player.m_maxPlaceDistance * player.m_maxPlaceDistance;
        }
        /// <summary>
        /// Refused if the area is inside a ward the player has no access to or touches any loaded
        /// location flagged no-build.
        /// </summary>
        private static bool Access(Vector3 center, float radius)
        {
            if (!PrivateArea.CheckAccess(center, radius, false, true)) return false;
            foreach (Location location in Location.s_allLocations)
            {
                if (location != null && location.m_noBuild && location.IsInside(center, radius, true)) return false;
            }
            return true;
        }
        private static TerrainToolRules.Refusal LocalSiteAccess(Edit edit)
        {
            if (FindLegacyTerrain(edit) != null) return TerrainToolRules.Refusal.Legacy;
            return LocalAccess(edit) ? TerrainToolRules.Refusal.None : TerrainToolRules.Refusal.Protected;
        }
        /// <summary>
        /// Checks the edit circle widened by SurfaceMargin.
        /// </summary>
        private static bool LocalAccess(Edit edit) { return Access(edit.Center, edit.Radius + SurfaceMargin); }
        /// <summary>
        /// Returns the first enabled TerrainModifier whose reach touches the edit circle in XZ. The
        /// modifier's radius is scaled by √2 and SurfaceMargin is added; remote checks skip
        /// modifiers that the start-temple rule exempts.
        /// </summary>
        private static TerrainModifier FindLegacyTerrain(Edit edit, bool remote = false)
        {
            foreach (TerrainModifier modifier in TerrainModifier.GetAllInstances())
            {
                if (modifier == null || !modifier.enabled) continue;
                Vector3 offset = modifier.transform.position - edit.Center;
                float reach = edit.Radius + modifier.GetRadius() * Mathf.Sqrt(2f) + SurfaceMargin;
                if (offset.x * offset.x + offset.z * offset.z > reach * reach) continue;
                if (remote && IsStartTempleTerrain(modifier.GetComponentInParent<Location>(), modifier)) continue;
                return modifier;
            }
            return null;
        }
        /// <summary>
        /// Returns null when no compiler or more than one compiler sits at the tile, so callers
        /// never have to pick between duplicates.
        /// </summary>
        private static TerrainComp Compiler(Heightmap map)
        {
            var compilers = TerrainComp.FindAllTerrainCompilers(map.transform.position);
            return compilers.Count == 1 ? compilers[0] : null;
        }
        private static bool OwnedAndCurrent(TerrainComp compiler)
        {
            return Current(compiler) && compiler.IsOwner();
        }
        /// <summary>
        /// A compiler is current once it is initialised and has applied the newest revision of its
        /// ZDO; writing over an older copy would lose another peer's changes.
        /// </summary>
        private static bool Current(TerrainComp compiler)
        {
            return compiler != null && compiler.m_initialized && compiler.m_nview?.GetZDO() is ZDO data &&
                   compiler.m_lastDataRevision == data.DataRevision;
        }
        /// <summary>
        /// Plans an edit as per-vertex changes over every heightmap the edit circle touches. It
        /// refuses when the area is not loaded, when it touches more than four tiles, when a ramp
        /// cell would exceed the depth limit, or when more than 384 cells change in total. In
        /// quote-only mode it counts cells without keeping tiles.
        /// </summary>
        private static TerrainToolRules.Refusal BuildEdit(Edit edit, string mode, Vector3 start, Vector3 end, int width,
                                                   out int cells, bool quoteOnly = false, bool joinedQuote = false)
        {
            cells = 0;
            var maps = new List<Heightmap>();
            Heightmap.FindHeightmap(edit.Center, edit.Radius, maps);
            maps.RemoveAll(map => map == null || map.m_isDistantLod);
            if (maps.Count < 1) return TerrainToolRules.Refusal.Unavailable;
            if (maps.Count > TerrainToolRules.MaxCompilers) return TerrainToolRules.Refusal.Limit;
            // All four corners of the square around the circle must lie on some found tile; a gap
            // means a neighbouring tile is not loaded.
            for (int z = -1; z <= 1; z += 2)
            {
                for (int x = -1; x <= 1; x += 2)
                {
                    Vector3 corner = edit.Center + new Vector3(x * edit.Radius, 0f, z * edit.Radius);
                    if (!maps.Exists(map => map.IsPointInside(corner, 0f)))
                        return TerrainToolRules.Refusal.Unavailable;
                }
            }
            foreach (Heightmap map in maps)
            {
                Vector3 tilePosition = map.transform.position;
                // Area readiness is required only for the local player's edits; remote edits rely
                // on LoadRemoteTerrain having loaded and taken the zones.
                if (map.m_scale != 1f || map.m_doLateUpdate != 0 || map.m_buildData == null ||
                    (edit.Peer == null && !ZNetScene.instance.IsAreaReady(tilePosition))) return TerrainToolRules.Refusal.Unavailable;
                var compilers = TerrainComp.FindAllTerrainCompilers(tilePosition);
                // Two compilers on one tile cannot be edited consistently, so the whole edit is
                // refused.
                if (compilers.Count > 1) return TerrainToolRules.Refusal.Unavailable;
                TerrainComp compiler = compilers.Count == 1 ? compilers[0] : null;
                // The compiler must belong to this exact heightmap and be current;
                // TerrainToolRules decides whether a missing or foreign compiler is acceptable for
                // this read.
                bool current = compiler != null && compiler.m_hmap == map && Current(compiler);
                if (!TerrainToolRules.CanReadEditCompiler(joinedQuote, compiler != null, current,
                    !joinedQuote && current && compiler.IsOwner())) return TerrainToolRules.Refusal.Unavailable;
                // Reset on a tile with no compiler has nothing to restore, so the tile is skipped.
                if (compiler == null && mode == Reset) continue;
                Tile tile = quoteOnly ? null : new Tile
                {
                    Compiler = compiler,
                    Map = map,
                    Position = tilePosition,
                    Id = compiler == null ? ZDOID.None : compiler.m_nview.GetZDO().m_uid
                };
                // The scan covers a square of ceil(Radius + 1) vertices around the centre, clamped
                // to the grid. E.g. on a 64-wide tile with the centre at vertex (32, 32) and
                // radius 3, it scans x and y 28..36, 81 vertices.
                map.WorldToVertex(edit.Center, out int xPixel, out int yPixel);
                int radius = Mathf.CeilToInt(edit.Radius + 1f), offset = map.m_width / 2;
                for (int yy = Math.Max(0, yPixel - radius); yy <= Math.Min(map.m_width, yPixel + radius); yy++)
                {
                    for (int xx = Math.Max(0, xPixel - radius); xx <= Math.Min(map.m_width, xPixel + radius); xx++)
                    {
                        // Vertices are stored (width + 1) per row; e.g. yy = 30, xx = 28 on a
                        // 64-wide tile is index 30 × 65 + 28 = 1978.
                        int index = yy * (map.m_width + 1) + xx;
                        // Vertex (0, 0) sits half a tile west and south of the tile's centre
                        // position.
                        Vector3 world = tilePosition + new Vector3(xx - offset, 0f, yy - offset);
                        Cell before = compiler == null ? default : new Cell(compiler, index);
                        Cell? result = Result(edit, mode, start, end, width, map, index, world, before);
                        // A null result means a ramp cell would leave the allowed depth, which
                        // refuses the whole edit.
                        if (result == null) return TerrainToolRules.Refusal.Depth;
                        // Cells that would not change are not counted, so repeated edits cost
                        // nothing where the terrain is already at its target.
                        if (before.Equals(result.Value)) continue;
                        cells++;
                        tile?.Changes.Add(new Change(index, before, result.Value));
                    }
                }
                // The count runs across all tiles, so the 384-cell limit applies to the whole edit
                // rather than to each tile.
                if (cells > TerrainToolRules.MaxCells) return TerrainToolRules.Refusal.Limit;
                if (tile != null && tile.Changes.Count > 0) edit.Tiles.Add(tile);
            }
            return TerrainToolRules.Refusal.None;
        }
        /// <summary>
        /// Computes a vertex's new state from its current state. A ramp sets an absolute height
        /// relative to the tile's base heights; Lower and Reset use the brush shape to decide
        /// whether height and paint are touched.
        /// </summary>
        private static Cell? Result(Edit edit, string mode, Vector3 start, Vector3 end, int width, Heightmap map, int index, Vector3 point, Cell cell)
        {
            if (mode == Ramp)
            {
                if (TerrainToolRules.TryRampHeight(end.x - start.x, end.z - start.z, point.x - start.x,
                    point.z - start.z, start.y, end.y, width, out float target))
                {
                    // The base height plus the tile's Y is the untouched ground level, so the
                    // delta is the offset the ramp needs from unmodified terrain, not from the
                    // current surface.
                    float old = map.m_buildData.m_baseHeights[index] + map.transform.position.y;
                    float delta = target - old;
                    if (!TerrainToolRules.WithinNativeDepth(delta)) return null;
                    SetHeight(ref cell, delta);
                }
                return cell;
            }
            (bool height, bool paint) = TerrainToolRules.BrushCell(mode, edit.Radius,
                point.x - edit.Center.x, point.z - edit.Center.z);
            if (height)
            {
                if (mode == Lower)
                {
                    // Lower steps 0.5 m per edit from the clamped current delta and stops below
                    // -8. E.g. level -1 with smoothing 0 becomes -1.5, while a cell already at -8
                    // is left unchanged and is not counted.
                    float old = TerrainToolRules.ClampDelta(cell.Level + cell.Smooth);
                    if (old > -TerrainToolRules.NativeDepth) SetHeight(ref cell, TerrainToolRules.ClampDelta(old - 0.5f));
                }
                else SetHeight(ref cell, 0f);
            }
            // Clearing paint also resets the colour, so the cell compares equal to a never-painted
            // one.
            if (paint) { cell.Paint = false; cell.Mask = default; }
            return cell;
        }
        /// <summary>
        /// Sets the level delta and clears smoothing; the height flag is set only for a non-zero
        /// delta, so resetting to 0 marks the cell as unmodified.
        /// </summary>
        private static void SetHeight(ref Cell cell, float delta)
        {
            // Leaves the cell untouched when it already holds this delta with no smoothing, so
            // BuildEdit sees no change.
            if (cell.Level.Equals(delta) && cell.Smooth == 0f && (delta != 0f || !cell.Height)) return;
            cell.Height = delta != 0f;
            cell.Level = delta;
            cell.Smooth = 0f;
        }
        /// <summary>
        /// A version combines the ZDO data revision, the owner revision and the compiler's
        /// operation count; undo and plan checks compare these to detect edits made by anyone else.
        /// </summary>
        private static TerrainToolRules.Version Version(TerrainComp compiler)
        {
            ZDO data = compiler.m_nview.GetZDO();
            return new TerrainToolRules.Version(data.DataRevision, data.OwnerRevision, compiler.m_operations);
        }
        /// <summary>
        /// Writes every tile's changes, or their reverse on undo, and saves each compiler, then
        /// stores the receipt on the first tile's ZDO. It returns true after refreshing visuals. On
        /// any failure the touched tiles are rolled back in reverse order and false is returned; if
        /// a rollback fails too, UncertainTerrainWrite is thrown.
        /// </summary>
        private static bool TryWrite(Edit edit, bool undo, WorldReceipt receipt = null)
        {
            TerrainComp anchor = edit.Tiles[0].Compiler;
            ZDO anchorData = anchor.m_nview.GetZDO();
            // The receipt bytes are built before anything is written, so a full or unreadable
            // receipt list refuses the edit without touching terrain.
            byte[] receiptBytes = receipt == null ? null : AppendReceipt(anchorData, receipt);
            if (receipt != null && receiptBytes == null) return false;
            // Snapshots are taken before the first write, so the rollback can restore every tile
            // up to the one that failed.
            List<TileSnapshot> previous = edit.Tiles.ConvertAll(tile => new TileSnapshot(tile));
            int attempted = 0;
            try
            {
                foreach (Tile tile in edit.Tiles)
                {
                    attempted++;
                    TerrainComp compiler = tile.Compiler;
                    foreach (Change change in tile.Changes)
                        (undo ? change.Before : change.After).Write(compiler, change.Index);
                    // Raising the operation count makes the compiler's saved data differ from
                    // before, which the revision check below depends on.
                    ++compiler.m_operations;
                    compiler.m_lastOpPoint = edit.Center;
                    compiler.m_lastOpRadius = edit.Radius + SurfaceMargin;
                    TerrainToolRules.Version attemptedVersion = Version(compiler);
                    compiler.Save(false);
                    tile.After = Version(compiler);
                    // Each save must raise the ZDO data revision; an unchanged revision means
                    // nothing reached the ZDO, which is treated as a failure and rolled back.
                    if (tile.After.Data == attemptedVersion.Data) throw new InvalidOperationException("Terrain save did not write");
                }
                if (receiptBytes != null)
                {
                    // Setting the receipt raises the anchor's revision again, so the compiler's
                    // seen revision and the first tile's After are updated to match.
                    anchorData.Set(ReceiptHash, receiptBytes);
                    anchor.m_lastDataRevision = anchorData.DataRevision;
                    edit.Tiles[0].After = Version(anchor);
                    receipt.Tile = anchorData.m_uid;
                }
            }
            catch (Exception error)
            {
                Exception rollbackFailure = null;
                // Only tiles already attempted are restored, newest first; every restore is tried
                // even after one fails, and only the first failure is kept.
                for (int i = attempted - 1; i >= 0; i--)
                {
                    Tile tile = edit.Tiles[i];
                    TileSnapshot before = previous[i];
                    try
                    {
                        before.Restore(tile, undo);
                        // Restoring raised the revision, so history entries that pointed at the
                        // restored version are moved to the live one and stay undoable.
                        RebaseRevision(tile.Compiler, before.Version, Version(tile.Compiler));
                    }
                    catch (Exception failure) { rollbackFailure ??= failure; }
                }
                if (rollbackFailure != null) throw new UncertainTerrainWrite(rollbackFailure);
                MwLog.Warn("Terrain write rolled back: " + error.GetType().Name);
                return false;
            }
            // Visual refresh failures are only logged, because the terrain data is already written
            // and must not be rolled back for a display problem.
            foreach (Tile tile in edit.Tiles)
            {
                try
                {
                    foreach (Change change in tile.Changes)
                    {
                        // Snow cover is reset only where paint changed.
                        if (change.Before.Paint == change.After.Paint && change.Before.Mask.Equals(change.After.Mask)) continue;
                        tile.Compiler.m_snowSettled[change.Index] = false;
                    }
                    tile.Map.Poke(1, false);
                    if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(edit.Center, tile.Compiler.m_lastOpRadius);
                }
                catch (Exception error) { MwLog.Warn("Terrain visual refresh failed: " + error.GetType().Name); }
            }
            return true;
        }

        /// <summary>
        /// Moves every history tile on this compiler whose After equals the old version onto the
        /// new version.
        /// </summary>
        private static void RebaseRevision(TerrainComp compiler, TerrainToolRules.Version before,
                                           TerrainToolRules.Version after)
        {
            foreach (Edit edit in History)
            {
                foreach (Tile tile in edit.Tiles)
                {
                    if (tile.Compiler == compiler && tile.After.Equals(before)) tile.After = after;
                }
            }
        }

        /// <summary>
        /// Host-side undo of the local player's newest edit; a client sends an undo request (empty
        /// mode) instead. It needs the player near the edit and outside interiors, access to the
        /// area, no legacy modifiers, unchanged tiles, and room for the refund.
        /// </summary>
        private static void Undo()
        {
            Player player = Player.m_localPlayer;
            if (!CanStartEdit(player)) return;
            if (!ZNet.instance.IsServer()) { AskRemote(player, "", default, default, 0); return; }
            Edit edit = History.FindLast(entry => entry.PlayerId == player.GetPlayerID() && entry.Peer == null);
            if (edit == null) { Tell(player, Lang.T("farming.terrain_undo_empty", "No terrain edit to undo.")); return; }
            // Reach is measured in XZ from the player to the edit centre and allows the place
            // distance plus the edit radius.
            if (player.InInterior() || Utils.DistanceXZ(player.transform.position, edit.Center) >
                player.m_maxPlaceDistance + edit.Radius) { Tell(player, Lang.T("farming.terrain_undo_reach", "Move closer to the last terrain edit.")); return; }
            if (!Access(edit.Center, edit.Radius + SurfaceMargin)) { Refused(player, TerrainToolRules.Refusal.Protected); return; }
            if (FindLegacyTerrain(edit) != null ||
                !edit.Tiles.TrueForAll(CanUndo)) { Tell(player, Lang.T("farming.terrain_undo_changed", "Undo refused because the terrain changed or is unavailable.")); return; }
            // A write failure also lands here, but the message names the usual cause, a full bag
            // refusing the refund.
            if (!ApplyLocal(player, edit, null, true)) { Tell(player, Lang.T("farming.terrain_refund_room", "Make room for the terrain refund.")); return; }
            ForgetUndone(edit);
            Tell(player, Lang.T("farming.terrain_undone", "Terrain edit undone."));
        }
        /// <summary>
        /// Removes the undone edit, then rebases the newest earlier edit on each tile so that it
        /// stays undoable.
        /// </summary>
        private static void ForgetUndone(Edit edit)
        {
            History.Remove(edit);
            foreach (Tile tile in edit.Tiles) RebasePrevious(tile);
            if (edit.Peer == null) RaiseHistoryChanged();
        }
        /// <summary>
        /// A tile can be undone only if its area is loaded, its compiler is still the tile's only
        /// compiler, owned and current, every changed vertex still holds the edit's After value,
        /// and TerrainToolRules accepts the recorded and live versions.
        /// </summary>
        private static bool CanUndo(Tile tile)
        {
            if (tile.Map == null || !ZNetScene.instance.IsAreaReady(tile.Map.transform.position) || !OwnedAndCurrent(tile.Compiler)) return false;
            bool currentCompiler = Compiler(tile.Map) == tile.Compiler;
            bool unchanged = tile.Changes.TrueForAll(change =>
                new Cell(tile.Compiler, change.Index).Equals(change.After));
            return TerrainToolRules.CanUndo(currentCompiler, true, unchanged, tile.After, Version(tile.Compiler));
        }
        /// <summary>
        /// The remote form looks the heightmap up again from the stored position, since the host
        /// may have unloaded and rebuilt it, and requires a compiler with the same ZDO id. On
        /// success the tile is rebound to that compiler for the write.
        /// </summary>
        private static bool CanUndoRemote(Tile tile)
        {
            tile.Map = Heightmap.FindHeightmap(tile.Position);
            if (tile.Map == null) return false;
            TerrainComp compiler = Compiler(tile.Map);
            if (!OwnedAndCurrent(compiler) || compiler.m_nview.GetZDO().m_uid != tile.Id) return false;
            TerrainToolRules.Version current = Version(compiler);
            if (!TerrainToolRules.SameTerrain(tile.After, current) ||
                !tile.Changes.TrueForAll(change =>
                    new Cell(compiler, change.Index).Equals(change.After))) return false;
            tile.Compiler = compiler;
            return true;
        }
        /// <summary>
        /// Finds the newest remaining edit that touched the same compiler ZDO and, if it had left
        /// the tile in the state the undone edit started from, points its After at the post-undo
        /// version. Client edits accept a looser SameTerrain match. The first matching tile ends
        /// the search, so only one earlier edit is rebased.
        /// </summary>
        private static void RebasePrevious(Tile restored)
        {
            for (int h = History.Count - 1; h >= 0; h--)
            {
                foreach (Tile tile in History[h].Tiles)
                {
                    if (tile.Id != restored.Id) continue;
                    if (tile.After.Equals(restored.Before) ||
                        (History[h].Peer != null && TerrainToolRules.SameTerrain(tile.After, restored.Before)))
                        tile.After = restored.After;
                    return;
                }
            }
        }
        private static void ClearRamp()
        {
            _start = null;
            _rampPlayer = null;
        }
        /// <summary>
        /// Drops the ramp anchor, all history, remote actors, leases, custody and receipts, then
        /// notifies listeners that the undo count changed.
        /// </summary>
        private static void ClearWorld()
        {
            ClearRamp();
            History.Clear();
            ClearRemote();
            RaiseHistoryChanged();
        }

        /// <summary>
        /// Handles the host's reply to a debt poll. It is ignored unless it answers the latest poll
        /// and no charge or quote is in flight. A two-field reply means no debt is owed; a
        /// four-field reply names the debt ticket and bill, settles that edit as AppliedSaved and
        /// starts or continues paying it.
        /// </summary>
        private static void ReceiveDebt(Player player, Guid request, string[] fields)
        {
            if (request != _debtRequest || player.m_customData.ContainsKey(PendingKey) || _quoteBody != null) return;
            if (fields.Length == 2)
            {
                // The host has no outstanding debt, so any local payment attempt and reservation
                // are dropped.
                _debtRequest = Guid.Empty;
                StopDebtPayment();
                _charge = null;
                return;
            }
            if (fields.Length != 4 || !TryGuid(fields[2], out Guid debtTicket) ||
                !TerrainDebt.TryReadBill(fields[3], out Dictionary<string, int> _)) return;
            _debtRequest = Guid.Empty;
            ReceiveOutcome(player, debtTicket, TerrainPaymentRules.Outcome.AppliedSaved);
            // A recorded payment acknowledgement means this debt is already paid and only its
            // acknowledgement is waiting to reach the host.
            if (player.m_customData.ContainsKey(PaymentAckPrefix + Ticket(debtTicket))) return;
            // A different debt ticket replaces the current payment; the same ticket keeps the
            // existing payment so its fetch progress is reused.
            if (_debtPayment == null || _debtPayment.Ticket != debtTicket)
            {
                StopDebtPayment();
                _debtPayment = new TerrainDebt(debtTicket, fields[3]);
            }
            PayDebt(player, _debtPayment);
        }
        /// <summary>
        /// With leaveFetchedInBag, items already fetched from chests stay in the bag; otherwise the
        /// debt is settled as unpaid through NearbyCost.
        /// </summary>
        private static void StopDebtPayment(bool leaveFetchedInBag = false)
        {
            TerrainDebt debt = _debtPayment;
            _debtPayment = null;
            if (leaveFetchedInBag)
            {
                NearbyCost.ReleaseFetched(debt);
                return;
            }
            NearbyCost.Settle(debt, false);
        }
        /// <summary>
        /// A payment continues only while it is still the current debt, the local player can act
        /// and the debt is not yet recorded as paid.
        /// </summary>
        private static bool SameDebt(Player player, TerrainDebt debt)
        {
            return _debtPayment == debt && CanUse(player) && debt.PaymentDue(player.m_customData, PaymentAckPrefix);
        }
        /// <summary>
        /// Pays a deferred debt from the bag and nearby chests. Waiting and Blocked states return
        /// and rely on NearbyCost calling PayDebt again through the retry callback, which first
        /// rechecks SameDebt. The payment is always settled in finally with its paid flag.
        /// </summary>
        private static void PayDebt(Player player, TerrainDebt debt)
        {
            if (!SameDebt(player, debt) || SaveSystem.HasSessionFlag(SaveSystemSessionFlags.ForceNoSave) ||
                !TerrainDebt.TryReadBill(debt.Bill, out Dictionary<string, int> bill)) return;
            CostPress press = NearbyCost.Begin(debt, Ticket(debt.Ticket), false);
            if (press == CostPress.Waiting || press == CostPress.Blocked) return;
            List<CostLine> lines = bill.Select(row => TerrainPayment.Line(row.Key, row.Value)).ToList();
            CostStep step = NearbyCost.Secure(player, debt, lines, () => SameDebt(player, debt), () => PayDebt(player, debt));
            if (step == CostStep.Waiting) return;
            bool paid = false;
            try
            {
                if (step == CostStep.Ready)
                    paid = NearbyCost.Pay(player, lines,
                        (bagLines, chests) => PayConfirmedDebt(player, debt, bill, bagLines, chests));
            }
            finally { NearbyCost.Settle(debt, paid); }
            // A successful payment clears the debt and any reservation tied to the same ticket.
            if (!paid) return;
            _debtPayment = null;
            if (_charge?.Ticket == debt.Ticket) _charge = null;
            NotifyBag(player.GetInventory());
        }
        /// <summary>
        /// Runs once NearbyCost has secured the items: bag lines are debited and chest items added,
        /// their names and counts must satisfy the bill, and the debit, paid marker and profile
        /// save are committed together as a kept batch.
        /// </summary>
        private static bool PayConfirmedDebt(Player player, TerrainDebt debt, Dictionary<string, int> bill,
                                             IList<CostLine> bagLines, IReadOnlyList<ItemDrop.ItemData> chests)
        {
            if (!SameDebt(player, debt)) return false;
            Inventory bag = player.GetInventory();
            // The plan is rebuilt from the bag's current contents, since they may differ from when
            // the bill was read.
            TerrainPayment plan = TerrainPayment.Plan(bag, bagLines.ToDictionary(line => line.Key, line => line.Amount));
            if (plan == null) return false;
            ItemDrop.ItemData[] payment = plan.Paid.Concat(chests).ToArray();
            // The combined bag and chest items are checked against a zero-unit receipt of the
            // bill, so a partial or mismatched payment is refused before anything is kept.
            if (!TerrainPaymentRules.CanUndo(TerrainPaymentRules.Receipt(0, bill),
                payment.Select(item => (item.m_shared.m_name, item.m_stack)))) return false;
            string source = HeldSource(debt.Ticket);
            string key = Ticket(debt.Ticket);
            var snapshot = new TerrainPayment.BagSnapshot(bag);
            bool committed = false;
            try
            {
                // The kept batch succeeds only if the debit, the paid marker and the profile save
                // all succeed.
                return committed = InventoryPersistence.CommitKeptBatch(player, source, payment, () =>
                {
                    if (!debt.RecordPayment(player.m_customData, PaymentAckPrefix, plan.TryDebit)) return false;
                    player.m_customData[PaidPrefix + key] = payment.Length.ToString(WireCulture);
                    return TrySaveTerrainProfile(player);
                });
            }
            finally
            {
                // On failure the paid and acknowledgement markers are removed and the bag is
                // restored, so the next tick tries the debt again from scratch.
                if (!committed)
                {
                    player.m_customData.Remove(PaidPrefix + key);
                    player.m_customData.Remove(PaymentAckPrefix + key);
                    snapshot.Restore();
                }
            }
        }
        /// <summary>
        /// A reservation applies only to the living local player's own bag while a charge holds
        /// one; otherwise nothing is reserved.
        /// </summary>
        private static TerrainPayment ActiveReservation(Inventory bag)
        {
            if (_charge?.Reservation == null || _charge.Player != Player.m_localPlayer || _charge.Player.IsDead() ||
                _charge.Player.GetInventory() != bag) return null;
            return _charge.Reservation;
        }
        /// <summary>
        /// Spending is refused only when the reservation blocks this item and amount.
        /// </summary>
        private static bool CanSpendFromBag(Inventory bag, ItemDrop.ItemData item, int amount)
        {
            return ActiveReservation(bag)?.Blocks(item, amount) != true;
        }
        /// <summary>
        /// Moving within the same inventory cannot spend a reserved item, so it is always allowed.
        /// </summary>
        private static bool CanMoveReserved(Inventory from, Inventory to, ItemDrop.ItemData item, int amount)
        {
            return from == to || CanSpendFromBag(from, item, amount);
        }

        /// <summary>
        /// All client keys include the world's id, so pending charges from different worlds never
        /// mix in one profile.
        /// </summary>
        private static string PendingKey { get { return "miteren.cyribex.terrain.pending:" + ZNet.instance.GetWorldUID().ToString(WireCulture); } }
        private static string UnconfirmedPrefix { get { return PendingKey + ":confirmed:"; } }
        private static string PaidPrefix { get { return PendingKey + ":paid:"; } }
        private static string AckPrefix { get { return PendingKey + ":ack:"; } }
        private static string PaymentAckPrefix { get { return PendingKey + ":payment-ack:"; } }
        private static string WearPrefix { get { return PendingKey + ":wear:"; } }
        /// <summary>
        /// Kept items for a ticket are stored under a source built from the ticket and the world
        /// id.
        /// </summary>
        private static string HeldSource(Guid ticket) { return KeptRules.Source("farming.terrain." + ticket.ToString("N"), ZNet.instance.GetWorldUID()); }
        private static readonly List<Edit> History = new List<Edit>(6);
        /// <summary>
        /// Key of the receipt list in a terrain compiler's ZDO byte arrays.
        /// </summary>
        private static readonly int ReceiptHash = "miteren.cyribex.terrain.receipts.v1".GetStableHashCode();
        private const string SavedReceiptPrefix = "farming.terrain.receipt:", PrunedReceiptSource = "farming.terrain.receipt:pruned";
        /// <summary>
        /// A tile holds at most 128 receipts; AppendReceipt refuses the write when the list is full
        /// after pruning.
        /// </summary>
        private const int MaxTileReceipts = 128;
        /// <summary>
        /// Live receipts were written since the last committed world save; saved ones are in a
        /// committed save; retiring ones are saved receipts waiting to be removed from their tile.
        /// Every retiring ticket also has a saved entry, since each place that adds one adds or
        /// starts from a saved receipt.
        /// </summary>
        private static readonly Dictionary<Guid, WorldReceipt> LiveReceipts = new Dictionary<Guid, WorldReceipt>();
        private static readonly Dictionary<Guid, WorldReceipt> SavedReceipts = new Dictionary<Guid, WorldReceipt>();
        private static readonly HashSet<Guid> RetiringReceipts = new HashSet<Guid>();
        /// <summary>
        /// A new epoch is drawn at startup and on each world-receipt reset; a client echoes it back
        /// so the host can tell whether a missing receipt means refused or lost.
        /// </summary>
        private static Guid _receiptEpoch = Guid.NewGuid();
        /// <summary>
        /// Loading must finish, with every tile's receipts readable, before the host confirms that
        /// a receipt is absent.
        /// </summary>
        private static bool _receiptsLoaded, _unreadableReceipt;

        /// <summary>
        /// Proof stored in a compiler ZDO that the host applied or undid a client's quoted edit;
        /// Deferred marks an edit whose materials are paid later as a debt.
        /// </summary>
        internal sealed class WorldReceipt
        {
            internal string Account;
            internal long Player;
            internal Guid Ticket;
            internal ZDOID Tile;
            internal bool Undo, Deferred;
            internal bool BelongsTo(string account, long id) { return Player == id && Account == account; }
        }

        /// <summary>
        /// Hooks receipts into world saves. Loading rebuilds the saved set and starts retiring
        /// deferred receipts, since loading restores no debts. Before a save, receipts already
        /// pruned from their tiles are listed; after a save commits, pruned ones leave the saved
        /// set and delivered live ones become saved.
        /// </summary>
        private static void RegisterWorldReceipts()
        {
            WorldSaveReceipts.Register(new WorldSaveReceipts.Reader
            {
                Prefix = SavedReceiptPrefix,
                Eligible = zdo => zdo.GetByteArray(ReceiptHash) != null,
                Saved = (_, __, bytes) => SavedDeliveries(bytes.FirstOrDefault(pair => pair.Key == ReceiptHash).Value),
                Loaded = zdo =>
                {
                    if (TryReadReceipts(zdo.GetByteArray(ReceiptHash), out var records))
                    {
                        foreach (var record in records)
                        {
                            record.Tile = zdo.m_uid;
                            SavedReceipts[record.Ticket] = record;
                            // Deferred receipts found at load start retiring right away, because
                            // no actor debt exists yet to keep them.
                            if (record.Deferred) RetiringReceipts.Add(record.Ticket);
                        }
                    }
                    else _unreadableReceipt = true;
                    // Loading only fills the receipt tables and yields no deliveries.
                    return Array.Empty<GraveCommitRules.Delivery>();
                },
                BeginLoaded = ClearWorldReceipts,
                EndLoaded = () => _receiptsLoaded = true,
                Preparing = _ => SnapshotPrunedReceipts(),
                Committed = deliveries =>
                {
                    foreach (var delivery in deliveries)
                    {
                        foreach (string token in delivery.Tokens)
                        {
                            if (!TryGuid(token, out Guid ticket)) continue;
                            // A committed pruned delivery means the receipt is gone from the saved
                            // world, so the saved entry is dropped too.
                            if (delivery.Source == PrunedReceiptSource && RetiringReceipts.Remove(ticket))
                            {
                                SavedReceipts.Remove(ticket);
                                continue;
                            }
                            // A live receipt becomes saved only when the delivery names its owner
                            // and account source.
                            if (!LiveReceipts.TryGetValue(ticket, out var live) || delivery.Owner != live.Player ||
                                delivery.Source != SavedReceiptPrefix + live.Account) continue;
                            SavedReceipts[ticket] = live;
                            LiveReceipts.Remove(ticket);
                            // A deferred receipt retires at once unless its actor still owes that
                            // debt; while the debt is open the receipt stays on the tile.
                            if (live.Deferred && !(Actors.TryGetValue((live.Account, live.Player), out var actor) &&
                                actor.Debt?.Owes(ticket) == true)) RetiringReceipts.Add(ticket);
                        }
                    }
                },
                Confirm = (_, __, ___, ____) => { }
            });
        }
        /// <summary>
        /// Turns one tile's receipt bytes into deliveries, one per account and player pair, each
        /// listing its tickets.
        /// </summary>
        private static IEnumerable<GraveCommitRules.Delivery> SavedDeliveries(byte[] bytes)
        {
            if (!TryReadReceipts(bytes, out var records)) return Array.Empty<GraveCommitRules.Delivery>();
            return records.GroupBy(record => (record.Account, record.Player))
                .Select(group => new GraveCommitRules.Delivery
                {
                    Source = SavedReceiptPrefix + group.Key.Account, Owner = group.Key.Player,
                    Tokens = group.Select(record => Ticket(record.Ticket)).ToArray()
                });
        }

        /// <summary>
        /// Parses a tile's receipt list. Null bytes mean no receipts and succeed. The list fails
        /// when over 16 KiB, over 128 records, on an empty or over-long account, a zero player, an
        /// unreadable ticket, or leftover bytes.
        /// </summary>
        internal static bool TryReadReceipts(byte[] bytes, out List<WorldReceipt> records)
        {
            records = new List<WorldReceipt>();
            if (bytes == null) return true;
            if (bytes.Length > 16 * 1024) return false;
            try
            {
                var reader = new ZPackage(bytes);
                int raw = reader.ReadInt();
                // A negative count marks the format that also stores a Deferred flag per record;
                // e.g. three records with one deferred are written as ~3 = -4 and read back as
                // ~(-4) = 3.
                bool extended = raw < 0;
                if (extended) raw = ~raw;
                if (raw > MaxTileReceipts) return false;
                for (int i = 0; i < raw; i++)
                {
                    string account = reader.ReadString();
                    long player = reader.ReadLong();
                    bool undo = reader.ReadBool(), deferred = extended && reader.ReadBool();
                    // Accounts are Base64 SHA-256 digests, 44 characters, so the 64-character cap
                    // leaves room.
                    if (account.Length == 0 || account.Length > 64 || player == 0 ||
                        !TryGuid(reader.ReadString(), out Guid ticket)) return false;
                    records.Add(new WorldReceipt { Account = account, Player = player, Undo = undo, Deferred = deferred, Ticket = ticket });
                }
                // Bytes left over after the last record make the list invalid.
                return reader.GetPos() == reader.Size();
            }
            catch (Exception error) when (error is System.IO.IOException || error is ArgumentException || error is FormatException)
            { return false; }
        }
        /// <summary>
        /// Returns the tile's receipt bytes with the new receipt added, or null when the existing
        /// list is unreadable or still full. Retiring receipts saved on this same tile with the
        /// same owner and kind are dropped first to make room.
        /// </summary>
        private static byte[] AppendReceipt(ZDO zdo, WorldReceipt receipt)
        {
            if (!TryReadReceipts(zdo.GetByteArray(ReceiptHash), out var records)) return null;
            records.RemoveAll(record => RetiringReceipts.Contains(record.Ticket) &&
                                        SavedReceipts.TryGetValue(record.Ticket, out var old) && old.Tile == zdo.m_uid &&
                                        old.BelongsTo(record.Account, record.Player) && old.Undo == record.Undo);
            if (records.Count >= MaxTileReceipts) return null;
            records.Add(receipt);
            return WriteReceipts(records);
        }
        internal static byte[] WriteReceipts(List<WorldReceipt> records)
        {
            var writer = new ZPackage();
            // The extended format is written only when some record is deferred, so lists without
            // deferred receipts keep the shorter layout.
            bool extended = records.Any(record => record.Deferred);
            writer.Write(extended ? ~records.Count : records.Count);
            foreach (var record in records)
            {
                writer.Write(record.Account); writer.Write(record.Player); writer.Write(record.Undo);
                if (extended) writer.Write(record.Deferred);
                writer.Write(Ticket(record.Ticket));
            }
            return writer.GetArray();
        }
        /// <summary>
        /// Removes one receipt from a tile's list and hands the rewritten bytes to write. An
        /// already-missing receipt counts as pruned; a record with the same ticket but another
        /// owner or kind is left alone and reported as failure.
        /// </summary>
        internal static bool TryPruneReceipt(byte[] bytes, WorldReceipt receipt, Action<byte[]> write)
        {
            if (!TryReadReceipts(bytes, out var records)) return false;
            var loaded = records.Find(record => record.Ticket == receipt.Ticket);
            if (loaded == null) return true;
            if (!loaded.BelongsTo(receipt.Account, receipt.Player) || loaded.Undo != receipt.Undo) return false;
            records.Remove(loaded);
            write(WriteReceipts(records));
            return true;
        }
        /// <summary>
        /// Marks a saved receipt for removal and tries to remove it from its tile at once;
        /// PruneBeforeWorldSave retries before each world save.
        /// </summary>
        private static void StartRetiringReceipt(WorldReceipt receipt)
        {
            RetiringReceipts.Add(receipt.Ticket);
            PruneRetiringReceipt(receipt);
        }
        private static void PruneRetiringReceipt(WorldReceipt receipt)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(receipt.Tile);
            // The receipt is edited only when the tile's ZDO is loaded and is unowned or owned
            // here.
            if (zdo == null || (zdo.HasOwner() && !zdo.IsOwner())) return;
            TryPruneReceipt(zdo.GetByteArray(ReceiptHash), receipt, bytes => WritePrunedReceipt(zdo, bytes));
        }
        /// <summary>
        /// Writing the receipts raises the ZDO's revision. The compiler's seen revision, and any
        /// history tile whose After held the old revision, are moved to the new one, so pruning
        /// alone never blocks an undo.
        /// </summary>
        private static void WritePrunedReceipt(ZDO zdo, byte[] bytes)
        {
            uint preparedRevision = zdo.DataRevision;
            zdo.Set(ReceiptHash, bytes);
            TerrainComp compiler = ZNetScene.instance?.FindInstance(zdo)?.GetComponent<TerrainComp>();
            if (compiler != null && compiler.m_lastDataRevision == preparedRevision)
                compiler.m_lastDataRevision = zdo.DataRevision;
            foreach (Edit edit in History)
                foreach (Tile tile in edit.Tiles)
                    if (tile.Id == zdo.m_uid && tile.After.Data == preparedRevision)
                        tile.After = new TerrainToolRules.Version(zdo.DataRevision, tile.After.Owner, tile.After.Operations);
        }
        /// <summary>
        /// Compares retiring receipts with the world data actually being saved and lists those
        /// already absent there, grouped by player, so the commit step knows which removals reached
        /// the save.
        /// </summary>
        private static IEnumerable<GraveCommitRules.Delivery> SnapshotPrunedReceipts()
        {
            var retiring = new List<WorldReceipt>();
            foreach (var group in RetiringReceipts.Select(ticket => SavedReceipts[ticket]).GroupBy(record => record.Tile))
            {
                ZDOExtraData.GetSaveData(group.Key, out _, out _, out _, out _, out _, out _,
                    out List<KeyValuePair<int, byte[]>> byteData, out _);
                byte[] bytes = byteData.FirstOrDefault(pair => pair.Key == ReceiptHash).Value;
                retiring.AddRange(PrunedInSnapshot(bytes, group));
            }
            return retiring.GroupBy(record => record.Player).Select(group => new GraveCommitRules.Delivery
            {
                Source = PrunedReceiptSource, Owner = group.Key,
                Tokens = group.Select(record => Ticket(record.Ticket)).ToArray()
            }).ToArray();
        }
        /// <summary>
        /// Returns the retiring receipts whose tickets are not in the saved bytes; unreadable bytes
        /// count as nothing pruned.
        /// </summary>
        internal static IEnumerable<WorldReceipt> PrunedInSnapshot(byte[] bytes, IEnumerable<WorldReceipt> retiring)
        {
            if (!TryReadReceipts(bytes, out var loaded)) return Array.Empty<WorldReceipt>();
            var present = new HashSet<Guid>(loaded.Select(record => record.Ticket));
            return retiring.Where(receipt => !present.Contains(receipt.Ticket));
        }
        private static void ClearWorldReceipts()
        {
            LiveReceipts.Clear();
            SavedReceipts.Clear();
            RetiringReceipts.Clear();
            // A new epoch tells clients that the host's receipt tables were reset.
            _receiptEpoch = Guid.NewGuid();
            _receiptsLoaded = _unreadableReceipt = false;
        }

        /// <summary>
        /// A quote is valid for 10 s, both for the client's wait and for the host's pending quote
        /// and zone lease.
        /// </summary>
        private const float QuoteSeconds = 10f, RetrySeconds = 2f;
        /// <summary>
        /// Messages over 2048 characters are dropped; a client may hold at most 16 unconfirmed
        /// charges, and each tick sends at most 16 of each kind of check.
        /// </summary>
        private const int MaxTerrainMessage = 2048, MaxUnconfirmed = 16;
        private const string ReleaseCompilerRpc = "MW_TerrainReleaseCompiler";
        /// <summary>
        /// Body of the quote request in flight on the client; null means none, and debt polls wait
        /// while it is set.
        /// </summary>
        private static string _quoteBody;
        /// <summary>
        /// Time of the next resend after the host answered Preparing; infinity means no resend is
        /// scheduled.
        /// </summary>
        private static float _quoteRetryAt;
        /// <summary>
        /// Mode the quote was requested for; the quote is cancelled if the player switched mode
        /// before it arrived.
        /// </summary>
        private static string _wantedMode;
        private static Guid _historyRequest;
        private static Player _remotePlayer;
        private static Guid _quoteRequest;
        private static float _quoteUntil;
        private static float _nextCheck;
        /// <summary>
        /// Client-side record of the stamina spent and materials reserved for the charge in flight,
        /// used to refund stamina and to block spending of reserved items.
        /// </summary>
        private static Charge _charge;
        /// <summary>
        /// Ticket of a charge whose profile save failed; ticks ask the host for its status instead
        /// of committing it.
        /// </summary>
        private static Guid _unwrittenCharge;
        /// <summary>
        /// Profile and data array captured when player data was serialised; acknowledgements count
        /// as durable only when that same array is saved.
        /// </summary>
        private static PlayerProfile _ackProfile;
        private static byte[] _ackProfileData;
        private static int _ackCursor, _paidCursor;
        private static readonly CultureInfo WireCulture = CultureInfo.InvariantCulture;
        /// <summary>
        /// Host-side state per hashed account and player id: quote rate limit, the one pending
        /// quote, an open debt, and the last settled ticket with its outcome for repeated status
        /// requests.
        /// </summary>
        private sealed class RemoteActor { internal float NextQuote; internal Quote Pending; internal TerrainDebt Debt;
            internal Guid Last; internal TerrainPaymentRules.Outcome Outcome; }
        /// <summary>
        /// A host-side quote that a client may commit within its validity. It keeps the plan that
        /// was priced, the receipt text the client must echo, the zones it leases and the custody
        /// request holding the compilers.
        /// </summary>
        private sealed class Quote
        {
            internal Guid Ticket;
            internal string Mode, Receipt;
            internal Vector3 Start, End;
            internal int Width, Units;
            internal float Until;
            internal Edit Edit;
            internal List<Vector2s> Terrain;
            internal TerrainCompilerCustody.Request Request;
            /// <summary>
            /// An empty mode marks an undo quote.
            /// </summary>
            internal bool Undo { get { return Mode.Length == 0; } }
        }
        private static readonly Dictionary<(string, long), RemoteActor> Actors = new Dictionary<(string, long), RemoteActor>();
        private static int _remoteHistory = TerrainToolRules.UnknownHistory;
        /// <summary>
        /// Acknowledgements present when player data was last serialised, and those confirmed saved
        /// to disk and ready to send.
        /// </summary>
        private static readonly HashSet<(string, Guid)> AckSnapshot = new HashSet<(string, Guid)>();
        private static readonly HashSet<(string, Guid)> AcksReady = new HashSet<(string, Guid)>();
        /// <summary>
        /// Zones leased to a host quote; another quote cannot prepare or commit there until the
        /// lease expires or is released.
        /// </summary>
        private static readonly Dictionary<Vector2s, Quote> TerrainLeases = new Dictionary<Vector2s, Quote>();
        private static readonly TerrainCompilerCustody TerrainCustody = new TerrainCompilerCustody();
        private static readonly List<long> HandbackPeers = new List<long>();
        /// <summary>
        /// Per-peer preparation in progress before a quote exists, so a retried request with the
        /// same ticket reuses its custody request.
        /// </summary>
        private static readonly Dictionary<ZNetPeer, (Guid Ticket, TerrainCompilerCustody.Request Request)> PreparingTerrain =
            new Dictionary<ZNetPeer, (Guid, TerrainCompilerCustody.Request)>();
        /// <summary>
        /// Location prefabs loaded for remote site checks, held until ReleaseLocations releases
        /// them.
        /// </summary>
        private static readonly Dictionary<AssetID, SoftReference<GameObject>> HeldLocations =
            new Dictionary<AssetID, SoftReference<GameObject>>();
        private sealed class Charge { internal Guid Ticket; internal Player Player; internal float Stamina; internal TerrainPayment Reservation; }
        /// <summary>
        /// Reply formats "r|ticket|refusal" and "s|ticket|outcome" carry enum values as invariant
        /// integers.
        /// </summary>
        private static string QuoteRefusal(Guid ticket, TerrainToolRules.Refusal refusal)
        { return "r|" + Ticket(ticket) + "|" + ((int)refusal).ToString(WireCulture); }
        private static string StatusReply(Guid ticket, TerrainPaymentRules.Outcome outcome)
        { return "s|" + Ticket(ticket) + "|" + ((int)outcome).ToString(WireCulture); }
        private static TerrainToolRules.Refusal RefuseRemoteSite(TerrainToolRules.Refusal refusal,
            string reason, string prefab = null, float? distance = null) { return refusal; }

        /// <summary>
        /// No-build distances are measured to the nearer end of the edit, which matters for long
        /// ramps.
        /// </summary>
        private static float PlacementDistance(Edit edit, Vector3 position)
        { return Math.Min(Utils.DistanceXZ(edit.Start, position), Utils.DistanceXZ(edit.End, position)); }
        private static float? NoBuildReach(Location location)
        { return TerrainToolRules.NoBuildReach(location.m_noBuild, location.m_noBuildRadiusOverride,
            location.GetMaxRadius()); }
        private static bool IsStartTempleTerrain(Location location, TerrainModifier modifier)
        {
            return location != null && TerrainToolRules.IsStartTempleTerrain(
                Utils.GetPrefabName(location.gameObject), location.m_noBuild,
                modifier.m_playerModifiction);
        }
        private static void ReleaseLocations()
        {
            foreach (SoftReference<GameObject> reference in HeldLocations.Values) reference.Release();
            HeldLocations.Clear();
        }

        /// <summary>
        /// Tickets travel as 32 hex digits without separators; TryGuid accepts only that form and
        /// rejects the all-zero id.
        /// </summary>
        private static string Ticket(Guid id) { return id.ToString("N"); }
        private static bool TryGuid(string text, out Guid id)
        {
            return Guid.TryParseExact(text, "N", out id) && id != Guid.Empty;
        }
        /// <summary>
        /// The round-trip format keeps the exact float value across the text wire.
        /// </summary>
        private static string Number(float value) { return value.ToString("R", WireCulture); }
        private static string Point(Vector3 point) { return Number(point.x) + "|" + Number(point.y) + "|" + Number(point.z); }
        /// <summary>
        /// Reads three invariant floats starting at offset, each within ±10500; the negated
        /// comparison also rejects NaN.
        /// </summary>
        private static bool TryPoint(string[] fields, int offset, out Vector3 point)
        {
            point = default;
            if (!float.TryParse(fields[offset], NumberStyles.Float, WireCulture, out float x) ||
                !float.TryParse(fields[offset + 1], NumberStyles.Float, WireCulture, out float y) ||
                !float.TryParse(fields[offset + 2], NumberStyles.Float, WireCulture, out float z) ||
                !(Math.Abs(x) <= 10500f) || !(Math.Abs(y) <= 10500f) || !(Math.Abs(z) <= 10500f)) return false;
            point = new Vector3(x, y, z);
            return true;
        }
        /// <summary>
        /// Starts a host quote for an edit or, with an empty mode, an undo. It is refused while a
        /// charge is pending, a quote is in flight, or 16 unconfirmed charges are journalled.
        /// </summary>
        private static void AskRemote(Player player, string mode, Vector3 start, Vector3 end, int width)
        {
            CheckRemotePlayer(player);
            if (player.m_customData.ContainsKey(PendingKey) || Time.unscaledTime < _quoteUntil ||
                Journal(player).Take(MaxUnconfirmed).Count() == MaxUnconfirmed)
            { Tell(player, Lang.T("farming.terrain_pending", "A terrain payment is still pending.")); return; }
            _debtRequest = Guid.Empty;
            // A running debt payment is stopped with fetched items left in the bag, so the new
            // quote can see them.
            StopDebtPayment(true);
            _wantedMode = mode;
            _quoteRequest = Guid.NewGuid();
            _quoteUntil = Time.unscaledTime + QuoteSeconds;
            // No resend is scheduled until the host answers Preparing.
            _quoteRetryAt = float.PositiveInfinity;
            // E.g. a Lower edit of width 2 sends "q|<ticket>|Lower|2|x|y|z|x|y|z" with the start
            // and end points; an undo sends an empty mode, width 0 and zero points.
            _quoteBody = "q|" + Ticket(_quoteRequest) + "|" + mode + "|" + width.ToString(WireCulture) +
                "|" + Point(start) + "|" + Point(end);
            SendQuoteRequest(player);
        }
        /// <summary>
        /// Asks the host for the local player's remote edit count; a failed send clears the request
        /// id, so no reply is awaited.
        /// </summary>
        internal static void RefreshUndoCount()
        {
            Player player = Player.m_localPlayer;
            if (!CanUse(player) || ZNet.instance.IsServer()) return;
            CheckRemotePlayer(player);
            _historyRequest = Guid.NewGuid();
            if (!FarmingTerrainLink.Request("n|" + Ticket(_historyRequest))) _historyRequest = Guid.Empty;
        }
        /// <summary>
        /// A failed send means the host link cannot take requests, reported as missing host
        /// authority.
        /// </summary>
        private static void SendQuoteRequest(Player player)
        {
            if (FarmingTerrainLink.Request(_quoteBody)) return;
            ClearQuoteRequest();
            Refused(player, TerrainToolRules.Refusal.Authority);
        }
        private static void ClearQuoteRequest()
        {
            _quoteUntil = 0f;
            _quoteRequest = Guid.Empty;
            _quoteBody = null;
        }
        /// <summary>
        /// Called each tick: after the 10 s window the quote is abandoned as unavailable, and a
        /// resend happens once the retry time set by a Preparing reply has passed.
        /// </summary>
        private static void TickQuoteRequest(Player player)
        {
            if (_quoteBody == null) return;
            float now = Time.unscaledTime;
            if (now >= _quoteUntil) { ClearQuoteRequest(); Refused(player, TerrainToolRules.Refusal.Unavailable); return; }
            if (now >= _quoteRetryAt)
            {
                _quoteRetryAt = float.PositiveInfinity;
                SendQuoteRequest(player);
            }
        }

        /// <summary>
        /// Host handler for client requests. Each request carries a kind and a ticket: q quote, c
        /// commit, x cancel, s status, a and p acknowledgements, d debt poll, h history check and n
        /// edit count. The return value is the reply body, or null for no reply.
        /// </summary>
        private static string RemoteRequest(ZNetPeer peer, ZDO character, string body)
        {
            if (body.Length > MaxTerrainMessage) return null;
            // Splitting into at most four fields keeps the quote's point list together in the last
            // field.
            string[] fields = body.Split(new[] { '|' }, 4);
            if (fields.Length < 2 || !TryGuid(fields[1], out Guid ticket)) return null;
            long id = character?.GetLong(ZDOVars.s_playerID) ?? 0;
            // Without a player character or socket only a quote gets an answer, an Authority
            // refusal, so the client stops waiting.
            if (id == 0 || peer.m_socket == null)
                return fields[0] == "q" ? RefusePreparation(peer, ticket, TerrainToolRules.Refusal.Authority) : null;
            string account = peer.m_socket.GetHostName();
            if (string.IsNullOrEmpty(account) || account.Length > 256) return null;
            // The host name is replaced by its Base64 SHA-256 digest, 44 characters, which keys
            // actors, history peers and receipts.
            using (SHA256 hasher = SHA256.Create())
                account = Convert.ToBase64String(hasher.ComputeHash(Encoding.UTF8.GetBytes(account)));
            // Actors are created only by quote requests and capped at 1024; other kinds from
            // unknown players find no actor.
            if (!Actors.TryGetValue((account, id), out RemoteActor actor) &&
                fields[0] == "q" && Actors.Count < 1024)
                Actors.Add((account, id), actor = new RemoteActor());
            // An expired quote is settled as refused before the request is handled, freeing its
            // zones and compilers.
            if (actor?.Pending != null && actor.Pending.Until < Time.unscaledTime)
                SettleRemote(actor, actor.Pending.Ticket, TerrainPaymentRules.Outcome.Refused);
            // Acknowledgements: a matching saved receipt of the same kind confirms the debt (for
            // p) and starts retiring the receipt, with no reply. Otherwise the host echoes the
            // acknowledgement only once it can prove no receipt or debt exists, so the client
            // stops resending.
            if ((fields[0] == "a" || fields[0] == "p") && fields.Length == 2)
            {
                bool deferred = fields[0] == "p";
                if (SavedReceipts.TryGetValue(ticket, out WorldReceipt saved))
                {
                    if (saved.BelongsTo(account, id) && saved.Deferred == deferred)
                    {
                        if (deferred) actor?.Debt?.Confirm(ticket);
                        StartRetiringReceipt(saved);
                    }
                    return null;
                }
                if (_receiptsLoaded && !_unreadableReceipt && !LiveReceipts.ContainsKey(ticket) &&
                    actor?.Debt?.Owes(ticket) != true) return fields[0] + "|" + Ticket(ticket);
                return null;
            }
            // A two-field reply says nothing is owed. No reply is sent while the debt's receipt is
            // not yet in a committed save or while an undo quote is pending, so the client waits
            // instead of paying.
            if (fields[0] == "d" && fields.Length == 2)
            {
                TerrainDebt debt = actor?.Debt;
                if (debt?.Outstanding != true) return "d|" + Ticket(ticket);
                if (!SavedReceipts.ContainsKey(debt.Ticket) ||
                    actor.Pending?.Undo == true) return null;
                return "d|" + Ticket(ticket) + "|" + Ticket(debt.Ticket) + "|" + debt.Bill;
            }
            // An h reply tells the client this paid edit is no longer in the host's history, so
            // its kept refund items can be released.
            if (fields[0] == "h" && fields.Length == 2)
            {
                if (!History.Exists(edit =>
                    edit.Ticket == ticket && edit.PlayerId == id && edit.Peer == account))
                    return "h|" + Ticket(ticket);
                return null;
            }
            if (fields[0] == "n" && fields.Length == 2)
            {
                int edits = 0;
                foreach (Edit edit in History)
                    if (edit.PlayerId == id && edit.Peer == account) edits++;
                return "n|" + Ticket(ticket) + "|" + edits.ToString(WireCulture);
            }
            // Status reports the outcome known for the ticket; the client's epoch lets a missing
            // receipt be judged.
            if (fields[0] == "s" && fields.Length == 3 && TryGuid(fields[2], out Guid epoch))
                return StatusReply(ticket, Outcome(actor, ticket, epoch, account, id));
            // A cancel settles the pending quote as refused only if it is that quote, the epoch
            // matches and it has not expired.
            if (fields[0] == "x" && fields.Length == 3 && TryGuid(fields[2], out epoch))
            {
                Quote pending = actor?.Pending;
                if (pending != null && TerrainPaymentRules.CanCommit(pending.Ticket, ticket,
                    epoch == _receiptEpoch, Time.unscaledTime, pending.Until))
                    SettleRemote(actor, ticket, TerrainPaymentRules.Outcome.Refused);
                return null;
            }
            // A commit that no longer fits the pending quote returns the known outcome, so a
            // resent commit after a successful one gets Applied rather than a second write.
            if (fields[0] == "c" && fields.Length == 4 && TryGuid(fields[2], out epoch))
            {
                Quote pending = actor?.Pending;
                if (pending == null || !TerrainPaymentRules.CanCommit(pending.Ticket, ticket,
                    epoch == _receiptEpoch, Time.unscaledTime, pending.Until))
                    return StatusReply(ticket, Outcome(actor, ticket, epoch, account, id));
                var outcome = TerrainPaymentRules.Outcome.Refused;
                try
                {
                    // The client must echo the quoted receipt exactly; a mismatch leaves the
                    // outcome Refused.
                    if (TerrainPaymentRules.Matches(pending.Receipt, fields[3]))
                        outcome = CommitRemote(pending, account, id, character);
                }
                catch (UncertainTerrainWrite error)
                {
                    MwLog.Warn("Terrain rollback could not be verified: " + error.InnerException.GetType().Name);
                    outcome = TerrainPaymentRules.Outcome.Unknown;
                }
                catch (Exception error)
                { MwLog.Warn("Terrain request failed: " + error.GetType().Name); }
                SettleRemote(actor, ticket, outcome);
                return StatusReply(ticket, outcome);
            }
            if (fields[0] != "q" || fields.Length != 4) return null;
            // One pending quote per actor and one quote every 0.75 s.
            if (actor == null || actor.Pending != null || Time.unscaledTime < actor.NextQuote)
                return RefusePreparation(peer, ticket, TerrainToolRules.Refusal.Unavailable);
            actor.NextQuote = Time.unscaledTime + 0.75f;
            // The mode and the rest are joined and split fully; e.g. "Lower" plus "2|1|2|3|4|5|6"
            // gives 8 values: mode, width, start xyz and end xyz.
            string[] values = (fields[2] + "|" + fields[3]).Split('|');
            if (values.Length != 8 || !int.TryParse(values[1], NumberStyles.None, WireCulture, out int width) ||
                !TryPoint(values, 2, out Vector3 start) || !TryPoint(values, 5, out Vector3 end))
                return RefusePreparation(peer, ticket, TerrainToolRules.Refusal.Limit);
            // New edits are refused while a deferred debt is open; undo requests are still
            // allowed.
            if (values[0].Length != 0 && actor.Debt?.Outstanding == true)
                return RefusePreparation(peer, ticket, TerrainToolRules.Refusal.Cost);
            try
            {
                // A retry with the same ticket reuses the preparation's custody request, so
                // compilers already being taken are not requested twice.
                TerrainCompilerCustody.Request request = StartPreparation(peer, ticket);
                Quote quote;
                TerrainToolRules.Refusal refusal = BuildQuote(account, id, character, values[0], width, start, end,
                    request, true, out quote);
                if (refusal != TerrainToolRules.Refusal.None) return RefusePreparation(peer, ticket, refusal);
                quote.Ticket = Guid.NewGuid();
                quote.Until = Time.unscaledTime + QuoteSeconds;
                // Leased zones answer Preparing and keep the preparation, so the client retries
                // after a second.
                if (!ReserveTerrain(quote)) return QuoteRefusal(ticket, TerrainToolRules.Refusal.Preparing);
                request.Until = quote.Until;
                quote.Request = request;
                // The custody request now belongs to the quote and is released with it by
                // SettleRemote.
                PreparingTerrain.Remove(peer);
                actor.Pending = quote;
                // Reply "q|request|quote|units|edit or -|epoch|receipt"; the edit ticket is sent
                // only for undo quotes.
                return "q|" + Ticket(ticket) + "|" + Ticket(quote.Ticket) + "|" + quote.Units.ToString(WireCulture) +
                    "|" + (quote.Undo ? Ticket(quote.Edit.Ticket) : "-") + "|" + Ticket(_receiptEpoch) +
                    "|" + quote.Receipt;
            }
            catch (Exception error)
            { MwLog.Warn("Terrain quote failed: " + error.GetType().Name); return RefusePreparation(peer, ticket, TerrainToolRules.Refusal.Unavailable); }
        }

        /// <summary>
        /// Records the outcome for later status requests, clears the pending quote and releases its
        /// leased zones and custody.
        /// </summary>
        private static void SettleRemote(RemoteActor actor, Guid ticket, TerrainPaymentRules.Outcome outcome)
        {
            actor.Last = ticket;
            actor.Outcome = outcome;
            Quote pending = actor.Pending;
            actor.Pending = null;
            ReleaseTerrain(pending);
        }

        /// <summary>
        /// Saved receipts win over live ones, then the last settled outcome, then a still-pending
        /// quote; with no record TerrainPaymentRules decides from the load state and whether the
        /// epoch matches.
        /// </summary>
        private static TerrainPaymentRules.Outcome Outcome(RemoteActor actor, Guid ticket, Guid epoch,
                                                           string account, long id)
        {
            if (SavedReceipts.TryGetValue(ticket, out WorldReceipt saved) &&
                saved.BelongsTo(account, id))
                return saved.Undo ? TerrainPaymentRules.Outcome.UndoneSaved : TerrainPaymentRules.Outcome.AppliedSaved;
            if (LiveReceipts.TryGetValue(ticket, out WorldReceipt live) &&
                live.BelongsTo(account, id))
                return live.Undo ? TerrainPaymentRules.Outcome.Undone : TerrainPaymentRules.Outcome.Applied;
            if (actor != null && actor.Last == ticket) return actor.Outcome;
            if (actor?.Pending?.Ticket == ticket) return TerrainPaymentRules.Outcome.Waiting;
            return TerrainPaymentRules.MissingReceipt(_receiptsLoaded, _unreadableReceipt, epoch == _receiptEpoch);
        }

        /// <summary>
        /// Checks and plans a remote edit or undo for a client's character. With preparing, it also
        /// fills the zone footprint and may ask peers to give up compilers. Without it, as in
        /// CommitRemote, terrain held by another peer is refused rather than requested.
        /// </summary>
        private static TerrainToolRules.Refusal BuildQuote(string account, long id, ZDO character, string mode, int width,
                                                    Vector3 start, Vector3 end,
                                                    TerrainCompilerCustody.Request request, bool preparing,
                                                    out Quote quote)
        {
            quote = null;
            if (!PanelOwners.CanUse(PanelSurface.Terrain)) return TerrainToolRules.Refusal.Unavailable;
            if (ZNetScene.instance == null || ZoneSystem.instance == null || character.GetBool(ZDOVars.s_dead))
                return TerrainToolRules.Refusal.Authority;
            // The character's position is read before terrain loading, which may take frames;
            // reach is judged from this point.
            Vector3 referenceBeforePreparation = character.GetPosition();
            var prefab = ZNetScene.instance.GetPrefab("Player")?.GetComponent<Player>();
            if (prefab == null || Character.InInterior(referenceBeforePreparation))
                return TerrainToolRules.Refusal.Authority;
            float maxPlaceDistance = prefab.m_maxPlaceDistance;
            List<Vector2s> footprint = preparing ? new List<Vector2s>(4) : null;
            // Undo: the actor's newest edit must be within place distance plus its radius, its
            // terrain loaded and accessible, and every tile unchanged since the edit.
            if (mode.Length == 0)
            {
                Edit original = History.FindLast(e => e.PlayerId == id && e.Peer == account);
                if (original == null) return TerrainToolRules.Refusal.UndoEmpty;
                if (Utils.DistanceXZ(referenceBeforePreparation, original.Center) >
                    maxPlaceDistance + original.Radius) return TerrainToolRules.Refusal.Reach;
                TerrainToolRules.Refusal loaded = LoadRemoteTerrain(original, request, footprint);
                if (loaded != TerrainToolRules.Refusal.None) return loaded;
                TerrainToolRules.Refusal accessRefusal = RemoteSiteAccess(original);
                if (accessRefusal != TerrainToolRules.Refusal.None) return accessRefusal;
                if (!original.Tiles.TrueForAll(CanUndoRemote))
                    return TerrainToolRules.Refusal.UndoChanged;
                // An open debt may replace the undo receipt for its edit, since what was paid can
                // differ from the original quote.
                string undoReceipt = Actors[(account, id)].Debt?.UndoReceipt(original.Ticket, original.UndoReceipt) ??
                                     original.UndoReceipt;
                quote = new Quote { Edit = original, Mode = mode, Receipt = undoReceipt, Terrain = footprint };
                return TerrainToolRules.Refusal.None;
            }
            // The mode and width checked here come from the client message.
            if (mode != Lower && mode != Reset && mode != Ramp || !TerrainPaymentRules.ValidWidth(width))
                return TerrainToolRules.Refusal.Limit;
            var setting = TerrainBrush.SizeSetting;
            // The character must hold a hoe, and settings enforced by the host must match what the
            // client sent.
            if (_mode == null || setting == null || character.GetInt(ZDOVars.s_rightItem) !=
                "Hoe".GetStableHashCode() ||
                (FarmingTerrainLink.UsesServerValue(_mode) && mode != _mode.Value) ||
                (FarmingTerrainLink.UsesServerValue(setting) && width != TerrainBrush.Size))
                return TerrainToolRules.Refusal.Authority;
            // The eye offset comes from the Player prefab, since the character ZDO holds no eye
            // transform.
            Vector3 eye = referenceBeforePreparation +
                (prefab.m_eye.position - prefab.transform.position);
            Vector3 claimedOffset = end - eye;
            // Before grounding, the end's Y is only the client's claim, so one extra metre of
            // slack is allowed; the exact distance is checked after grounding.
            if (!TerrainPaymentRules.InRange(claimedOffset.x, claimedOffset.y, claimedOffset.z, maxPlaceDistance + 1f))
                return TerrainToolRules.Refusal.Limit;
            // Ramps longer than 12 m in XZ are refused before any terrain is loaded.
            if (mode == Ramp && !TerrainPaymentRules.InRange(start.x - end.x, 0f, start.z - end.z, TerrainToolRules.MaxRampLength))
                return TerrainToolRules.Refusal.Limit;
            if (mode != Ramp) start = end;
            TerrainToolRules.Refusal loadRefusal = LoadRemoteTerrain(
                NewEdit(id, mode, start, end, width), request, footprint);
            if (loadRefusal != TerrainToolRules.Refusal.None) return loadRefusal;
            if (!Ground(ref end)) return TerrainToolRules.Refusal.Unavailable;
            Vector3 offset = end - eye;
            if (!TerrainPaymentRules.InRange(offset.x, offset.y, offset.z, maxPlaceDistance))
                return TerrainToolRules.Refusal.Limit;
            if (mode == Ramp)
            {
                if (!Ground(ref start)) return TerrainToolRules.Refusal.Unavailable;
                if (!TerrainToolRules.ValidRamp(end.x - start.x, end.z - start.z, end.y - start.y))
                    return TerrainToolRules.Refusal.Limit;
            }
            else start = end;
            Edit edit = NewEdit(id, mode, start, end, width);
            edit.Peer = account;
            TerrainToolRules.Refusal siteRefusal = RemoteSiteAccess(edit);
            if (siteRefusal != TerrainToolRules.Refusal.None)
                return siteRefusal;
            TerrainToolRules.Refusal planRefusal = BuildEdit(edit, mode, start, end, width, out int cells);
            if (planRefusal != TerrainToolRules.Refusal.None) return planRefusal;
            int units = TerrainToolRules.WorkUnits(cells);
            Piece level = LevelPiece();
            // Costs are free only through the piece's free-build global key; a client's placement
            // cost setting has no effect here.
            Dictionary<string, int> costs = level == null || cells == 0 ? null :
                TerrainPayment.Quote(level, units, ZoneSystem.instance.GetGlobalKey(level.FreeBuildKey()));
            if (costs == null) return TerrainToolRules.Refusal.Limit;
            // The zero-unit receipt is kept on the edit as the receipt its undo will quote.
            edit.UndoReceipt = TerrainPaymentRules.Receipt(0, costs);
            // Before is recorded now so SamePlan can compare it with the plan rebuilt at commit.
            foreach (Tile tile in edit.Tiles)
                if (tile.Compiler != null) tile.Before = Version(tile.Compiler);
            quote = new Quote
            {
                Edit = edit, Mode = mode, Width = width, Start = start, End = end, Units = units,
                Receipt = TerrainPaymentRules.Receipt(units, costs), Terrain = footprint
            };
            return TerrainToolRules.Refusal.None;
        }
        /// <summary>
        /// Finds the level-ground piece with a TerrainOp in the hoe's build table; null if the hoe
        /// or its table is missing.
        /// </summary>
        internal static Piece LevelPiece()
        {
            ItemDrop hoe = ObjectDB.instance?.GetItemPrefab("Hoe")?.GetComponent<ItemDrop>();
            if (hoe == null) return null;
            PieceTable pieces = hoe.m_itemData.m_shared.m_buildPieces;
            if (pieces == null) return null;
            return pieces.m_pieces.Select(item => item.GetComponent<Piece>())
                .FirstOrDefault(piece => piece != null && piece.m_name == "$piece_levelground" &&
                                          piece.GetComponent<TerrainOp>() != null);
        }

        /// <summary>
        /// Rebuilds the quote from the same inputs and requires an identical receipt and plan
        /// before writing, so terrain or costs that changed since the quote refuse the commit.
        /// </summary>
        private static TerrainPaymentRules.Outcome CommitRemote(Quote original, string account, long id, ZDO character)
        {
            if (BuildQuote(account, id, character, original.Mode, original.Width, original.Start, original.End,
                original.Request, false, out Quote current) !=
                TerrainToolRules.Refusal.None || !TerrainPaymentRules.Matches(original.Receipt, current.Receipt))
                return TerrainPaymentRules.Outcome.Refused;
            Edit edit = current.Edit;
            RemoteActor actor = Actors[(account, id)];
            // No debt is created for undo commits or when the edit's undo receipt is the bare "0;"
            // text.
            TerrainDebt debt = original.Undo || current.Edit.UndoReceipt == TerrainDebt.NoRefund ? null :
                new TerrainDebt(original.Ticket, current.Edit.UndoReceipt);
            var receipt = new WorldReceipt
            {
                Account = account, Player = id, Ticket = original.Ticket, Undo = original.Undo,
                Deferred = debt != null
            };
            if (original.Undo)
            {
                // The undo must target the same history edit that was quoted; the receipt is
                // written with the terrain or not at all.
                if (edit != original.Edit || !TryWrite(edit, true, receipt)) return TerrainPaymentRules.Outcome.Refused;
                LiveReceipts.Add(receipt.Ticket, receipt);
                // Undoing an edit that still had an open debt cancels the debt and starts retiring
                // that edit's saved receipt.
                if (actor.Debt?.Cancel(edit.Ticket) == true && SavedReceipts.TryGetValue(edit.Ticket, out var old))
                    StartRetiringReceipt(old);
                ForgetUndone(edit);
                return TerrainPaymentRules.Outcome.Undone;
            }
            // Prepare runs after SamePlan, so compilers are created and taken under the quote's
            // custody only for a plan that still matches.
            if (!SamePlan(original.Edit, edit) || !Prepare(edit, original.Request) || !TryWrite(edit, false, receipt)) return TerrainPaymentRules.Outcome.Refused;
            LiveReceipts.Add(receipt.Ticket, receipt);
            edit.Ticket = original.Ticket;
            actor.Debt = debt;
            Remember(edit);
            return TerrainPaymentRules.Outcome.Applied;
        }
        /// <summary>
        /// Two plans match only when they cover the same tiles by position and ZDO id, start from
        /// equal versions and contain the same changes in the same order.
        /// </summary>
        private static bool SamePlan(Edit before, Edit after)
        {
            if (before.Tiles.Count != after.Tiles.Count) return false;
            foreach (Tile tile in before.Tiles)
            {
                Tile current = after.Tiles.Find(other => other.Position == tile.Position);
                if (current == null || current.Id != tile.Id || !current.Before.Equals(tile.Before) ||
                    current.Changes.Count != tile.Changes.Count) return false;
                for (int i = 0; i < tile.Changes.Count; i++)
                {
                    Change expected = tile.Changes[i], actual = current.Changes[i];
                    if (actual.Index != expected.Index || !actual.Before.Equals(expected.Before) ||
                        !actual.After.Equals(expected.After)) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Client handler for host replies. Debt, history, count and acknowledgement replies are
        /// handled first; status replies settle journalled charges; quote and refusal replies must
        /// answer the current request within its window.
        /// </summary>
        private static void RemoteReply(string body)
        {
            if (body.Length > MaxTerrainMessage) return;
            Player player = Player.m_localPlayer;
            if (!CanUse(player) || ZNet.instance.IsServer()) return;
            CheckRemotePlayer(player);
            // Seven fields at most, so the receipt, the last field of a quote reply, stays whole.
            string[] fields = body.Split(new[] { '|' }, 7);
            if (fields.Length < 2 || !TryGuid(fields[1], out Guid ticket)) return;
            if (fields[0] == "d") { ReceiveDebt(player, ticket, fields); return; }
            if (fields[0] == "h" && fields.Length == 2) { RetireExpiredPaidEdit(player, ticket); return; }
            if (fields[0] == "n")
            {
                if (fields.Length != 3 || ticket != _historyRequest ||
                    !TerrainToolRules.TryReadHistory(fields[2], out int edits))
                    return;
                _historyRequest = Guid.Empty;
                if (edits == _remoteHistory) return;
                _remoteHistory = edits;
                RaiseHistoryChanged();
                return;
            }
            // An echoed acknowledgement is removed from the player data only if it is ready; a
            // payment acknowledgement also ends the debt poll.
            if ((fields[0] == "a" || fields[0] == "p") && fields.Length == 2)
            {
                var key = (fields[0], ticket);
                string prefix = fields[0] == "p" ? PaymentAckPrefix : AckPrefix;
                if (TerrainDebt.CompleteAcknowledgement(player.m_customData, prefix, AcksReady, key))
                {
                    AckSnapshot.Remove(key);
                    if (fields[0] == "p") _debtRequest = Guid.Empty;
                }
                return;
            }
            if (fields.Length < 3) return;
            // Outcomes arrive as integer text, which Enum.TryParse accepts.
            if (fields[0] == "s" && Enum.TryParse(fields[2], out TerrainPaymentRules.Outcome outcome))
            {
                ReceiveOutcome(player, ticket, outcome);
                return;
            }
            if (ticket != _quoteRequest || Time.unscaledTime >= _quoteUntil) return;
            if (fields[0] == "r" && Enum.TryParse(fields[2], out TerrainToolRules.Refusal refusal))
            {
                // Preparing means the host is still taking the terrain; the same request is resent
                // in one second while the window lasts.
                if (refusal == TerrainToolRules.Refusal.Preparing)
                    _quoteRetryAt = Time.unscaledTime + 1f;
                else
                {
                    ClearQuoteRequest();
                    Refused(player, refusal);
                }
                return;
            }
            ClearQuoteRequest();
            if (fields[0] != "q" || fields.Length != 7 || !TryGuid(fields[2], out Guid challenge) ||
                !TryGuid(fields[5], out Guid epoch))
                return;
            // A quote arriving while another charge is pending is ignored without a cancel; the
            // host's quote expires on its own.
            if (player.m_customData.ContainsKey(PendingKey)) return;
            // Unit counts above the 384-cell maximum are cancelled.
            if (!PanelOwners.CanUse(PanelSurface.Terrain) || !int.TryParse(fields[3], NumberStyles.None, WireCulture, out int units) ||
                units > TerrainToolRules.WorkUnits(TerrainToolRules.MaxCells))
            { CancelQuote(challenge, epoch); return; }
            // A zero-unit quote is handled as an undo: the charge returns the items kept for the
            // edit named in field 4.
            if (units == 0)
            {
                TryGuid(fields[4], out Guid undoneEdit);
                // When the receipt is the bare "0;" text and the edit's paid marker is still held,
                // the undo is cancelled.
                if (fields[6] == TerrainDebt.NoRefund && player.m_customData.ContainsKey(PaidPrefix + Ticket(undoneEdit))) { CancelQuote(challenge, epoch); return; }
                var owed = InventoryPersistence.Kept(player, HeldSource(undoneEdit)).Select(item => item.Item).ToList();
                TerrainCharge undo = TerrainCharge.PrepareUndo(challenge, undoneEdit, epoch, fields[6], owed);
                if (undo == null) { CancelQuote(challenge, epoch); Tell(player, Lang.T("farming.terrain_undo_empty", "No terrain edit to undo.")); return; }
                if (BeginPending(player, undo)) SendPaid(player, undo);
                else CancelQuote(challenge, epoch);
                return;
            }
            Piece piece = player.GetSelectedPiece();
            ItemDrop.ItemData hoe = player.GetRightItem();
            // The quote is dropped if the player changed mode or stopped holding the level tool
            // while waiting.
            if (_wantedMode != _mode.Value || !Selected(player, piece)) { CancelQuote(challenge, epoch); return; }
            Dictionary<string, int> costs = TerrainPayment.Quote(piece, units,
                ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()));
            // The plan may count items in nearby chests when the bag alone is short.
            TerrainPayment plan = TerrainPayment.Plan(player.GetInventory(), costs,
                line => NearbyCost.InChests(player, line));
            float stamina = player.GetBuildStamina() * units;
            float wear = hoe.m_shared.m_useDurability
                ? player.GetPlaceDurability(hoe) * Game.m_durabilityRate * units : 0f;
            // The client prices the quote again itself and requires the same receipt text, then
            // checks stamina and, with the per-unit wear, hoe durability.
            if (plan == null || !TerrainPaymentRules.Matches(TerrainPaymentRules.Receipt(units, costs), fields[6]) ||
                !TerrainBrushRules.StaminaCovers(units, player.GetStamina(), player.GetBuildStamina(),
                    Game.m_staminaRate) ||
                !TerrainBrushRules.DurabilityCovers(hoe.m_shared.m_useDurability, units, hoe.m_durability,
                wear / units))
            {
                CancelQuote(challenge, epoch);
                Refused(player, TerrainToolRules.Refusal.Cost);
                return;
            }
            // Charged wear never exceeds the hoe's current durability, so settling it cannot take
            // more than the hoe had.
            var pending = new TerrainCharge
            {
                Ticket = challenge, Epoch = epoch, Receipt = fields[6],
                PayOnConfirm = TerrainPaymentRules.RequiresDeferredPayment(costs),
                BeforeWear = hoe.m_durability,
                ChargedWear = wear > 0f ? Math.Min(wear, hoe.m_durability) : 0f
            };
            if (!BeginPending(player, pending))
            {
                CancelQuote(challenge, epoch);
                return;
            }
            // Stamina spent is scaled by the game's stamina rate so a refund returns that scaled
            // amount; items are reserved only when the plan takes some from the bag.
            _charge = new Charge { Player = player, Ticket = challenge, Stamina = stamina * Game.m_staminaRate,
                Reservation = plan.Paid.Count != 0 ? plan : null };
            player.UseStamina(stamina);
            pending.WearHoe(hoe);
            player.m_lastToolUseTime = Time.time;
            SendPaid(player, pending);
        }
        private static void CancelQuote(Guid ticket, Guid epoch)
        { FarmingTerrainLink.Request("x|" + Ticket(ticket) + "|" + Ticket(epoch)); }
        /// <summary>
        /// The commit is sent only after the profile holding the pending charge is saved; otherwise
        /// the host is only asked for status.
        /// </summary>
        private static void SendPaid(Player player, TerrainCharge pending)
        {
            _unwrittenCharge = pending.Ticket;
            if (TrySaveTerrainProfile(player))
            {
                _unwrittenCharge = Guid.Empty;
                FarmingTerrainLink.Request(pending.Commit());
            }
            else FarmingTerrainLink.Request(pending.Status());
        }
        /// <summary>
        /// Saves the player data and profile; on failure the previous serialised data is put back,
        /// so a failed save leaves the profile's data as before.
        /// </summary>
        private static bool TrySaveTerrainProfile(Player player)
        {
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            if (profile == null || SaveSystem.HasSessionFlag(SaveSystemSessionFlags.ForceNoSave)) return false;
            byte[] before = profile.m_playerData;
            try
            {
                profile.SavePlayerData(player);
                if (profile.Save()) return true;
            }
            catch (Exception error) { MwLog.Warn("Terrain payment save failed: " + error.GetType().Name); }
            profile.m_playerData = before;
            return false;
        }
        private static bool TryPending(Player player, string key, out TerrainCharge pending)
        {
            pending = null;
            return player.m_customData.TryGetValue(key, out string value) &&
                   TerrainCharge.TryDecode(value, out pending);
        }
        /// <summary>
        /// Unconfirmed journal keys, one per charge the host has answered but the client has not
        /// finished.
        /// </summary>
        private static IEnumerable<string> Journal(Player player)
        { return player.m_customData.Keys.Where(key => key.StartsWith(UnconfirmedPrefix, StringComparison.Ordinal)); }
        /// <summary>
        /// Applies a host outcome to the matching journal entry, or to the pending charge with that
        /// ticket. A final saved or refused outcome is never overwritten, and a pending charge
        /// moves to the journal with a message to the player.
        /// </summary>
        private static void ReceiveOutcome(Player player, Guid id, TerrainPaymentRules.Outcome outcome)
        {
            string key = UnconfirmedPrefix + Ticket(id);
            if (!TryPending(player, key, out TerrainCharge pending))
            {
                key = PendingKey;
                if (!TryPending(player, key, out pending) || id != pending.Ticket) return;
            }
            if (!TerrainPaymentRules.CanSettle(pending.Undo, outcome)) return;
            if (pending.Outcome == TerrainPaymentRules.Outcome.AppliedSaved ||
                pending.Outcome == TerrainPaymentRules.Outcome.UndoneSaved ||
                pending.Outcome == TerrainPaymentRules.Outcome.Refused) return;
            bool advance = key == PendingKey;
            pending.Outcome = outcome;
            if (advance)
            {
                player.m_customData.Remove(key);
                key = UnconfirmedPrefix + Ticket(id);
                if (outcome == TerrainPaymentRules.Outcome.Applied || outcome == TerrainPaymentRules.Outcome.AppliedSaved)
                    Tell(player, Lang.T("farming.terrain_edited", "Terrain edited."));
                else if (outcome == TerrainPaymentRules.Outcome.Undone || outcome == TerrainPaymentRules.Outcome.UndoneSaved)
                    Tell(player, Lang.T("farming.terrain_undone", "Terrain edit undone."));
                else
                    Refused(player, TerrainToolRules.Refusal.Unavailable);
                RefreshUndoCount();
            }
            // An applied edit paid at once releases its reservation now; a pay-on-confirm edit
            // keeps it until the charge is finished.
            if (outcome == TerrainPaymentRules.Outcome.Applied && !pending.PayOnConfirm &&
                _charge?.Ticket == id) _charge = null;
            player.m_customData[key] = pending.Encode();
            FinishPending(player, key, pending);
        }
        private static bool BeginPending(Player player, TerrainCharge pending)
        {
            if (!pending.TryBegin(player.m_customData, PendingKey)) return false;
            _nextCheck = Time.unscaledTime + RetrySeconds;
            return true;
        }
        /// <summary>
        /// Finishes a charge once its outcome is final: refunds kept items or clears them, settles
        /// hoe wear, records the acknowledgement and refunds stamina. It returns early, to be
        /// retried next tick, whenever a step cannot complete.
        /// </summary>
        private static void FinishPending(Player player, string key, TerrainCharge pending)
        {
            if (!TerrainPaymentRules.Final(pending.Outcome)) return;
            bool refund = pending.Undo ?
                TerrainPaymentRules.RefundUndo(pending.Outcome) : TerrainPaymentRules.RefundEdit(pending.Outcome);
            // A refund that uses the edit's paid batch waits while that edit's own journal entry
            // is unfinished.
            if (refund && pending.UsesPaidBatch &&
                player.m_customData.ContainsKey(UnconfirmedPrefix + Ticket(pending.Edit))) return;
            string source = HeldSource(pending.KeptTicket);
            // A non-refunded charge on a paid batch leaves that batch alone, so no kept records
            // are expected.
            int records = pending.UsesPaidBatch && !refund ? 0 : pending.Records;
            var owed = records == 0 ? new List<ItemDrop.ItemData>() :
                InventoryPersistence.Kept(player, source).Select(item => item.Item).ToList();
            // The kept items must match the recorded count exactly; otherwise the charge waits.
            if (owed.Count != records) return;
            Inventory bag = player.GetInventory();
            TerrainPayment.BagSnapshot snapshot;
            if (refund && owed.Count != 0)
            {
                snapshot = new TerrainPayment.BagSnapshot(bag);
                if (!TerrainPayment.SettleRefund(() => TerrainPayment.TryReturn(bag, owed),
                    () => InventoryPersistence.ClearKept(player, source, pending.Records), snapshot.Restore,
                    () => InventoryPersistence.ReleaseKeptToPlayer(player, source, pending.Records)))
                    return;
            }
            else if (owed.Count != 0)
            {
                // An edit applied and saved keeps its items under a paid marker for a later undo
                // refund; other final outcomes clear them.
                if (pending.Outcome == TerrainPaymentRules.Outcome.AppliedSaved)
                    player.m_customData[PaidPrefix + Ticket(pending.Ticket)] = pending.Records.ToString(WireCulture);
                else if (!InventoryPersistence.ClearKept(player, source, pending.Records)) return;
            }
            if (refund && pending.UsesPaidBatch) player.m_customData.Remove(PaidPrefix + Ticket(pending.Edit));
            // Wear that cannot be settled now, such as when the hoe is not in the bag, is stored
            // under its own key and retried each tick.
            if (!pending.SettleWear(bag.GetAllItems(), item => item.GetMaxDurability()))
                player.m_customData[WearPrefix + Ticket(pending.Ticket)] = pending.Encode();
            player.m_customData.Remove(key);
            pending.RecordOutcomeAcknowledgement(player.m_customData, AckPrefix);
            if (_unwrittenCharge == pending.Ticket) _unwrittenCharge = Guid.Empty;
            if (refund && owed.Count != 0) NotifyBag(bag);
            // Stamina is refunded only for refunds, and only to the same player object that paid
            // it.
            if (_charge?.Ticket == pending.Ticket && _charge.Player == player && (!pending.PayOnConfirm || refund))
            {
                if (refund) player.AddStamina(_charge.Stamina);
                _charge = null;
            }
        }

        /// <summary>
        /// Releases the kept refund items of an edit the host no longer holds, unless a pending or
        /// journalled charge still uses that batch.
        /// </summary>
        private static void RetireExpiredPaidEdit(Player player, Guid edit)
        {
            string key = PaidPrefix + Ticket(edit);
            if (!player.m_customData.TryGetValue(key, out string text) ||
                !int.TryParse(text, NumberStyles.None, WireCulture, out int paid)) return;
            if (Journal(player).Prepend(PendingKey).Any(pendingKey => TryPending(player, pendingKey, out TerrainCharge pending) &&
                pending.UsesPaidBatch && pending.Edit == edit)) return;
            if (InventoryPersistence.ClearKept(player, HeldSource(edit), paid)) player.m_customData.Remove(key);
        }
        /// <summary>
        /// A new local player object drops every client-side request, charge, acknowledgement and
        /// cursor tied to the previous one.
        /// </summary>
        private static void CheckRemotePlayer(Player player)
        {
            if (_remotePlayer == player) return;
            _remotePlayer = player;
            _debtRequest = Guid.Empty;
            StopDebtPayment();
            ClearQuoteRequest();
            _nextCheck = 0f;
            _charge = null;
            _unwrittenCharge = Guid.Empty;
            _ackProfile = null;
            _ackProfileData = null;
            AckSnapshot.Clear();
            AcksReady.Clear();
            _ackCursor = _paidCursor = 0;
            _wantedMode = null;
            _remoteHistory = TerrainToolRules.UnknownHistory;
            _historyRequest = Guid.Empty;
        }
        /// <summary>
        /// Client housekeeping, run every 2 s from the player's update.
        /// </summary>
        private static void TickRemote(Player player)
        {
            if (!CanUse(player) || ZNet.instance.IsServer()) return;
            CheckRemotePlayer(player);
            TickQuoteRequest(player);
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + RetrySeconds;
            // Payment acknowledgements not yet known to be on disk trigger a profile save, so they
            // become ready to send.
            if (AcknowledgementTickets(player, PaymentAckPrefix)
                .Any(ticket => !AcksReady.Contains(("p", ticket)))) TrySaveTerrainProfile(player);
            // Up to 16 ready acknowledgements are sent round-robin; e.g. with 20 ready and the
            // cursor at 10, indices 10..19 and 0..5 are sent and the cursor moves to 6.
            var ackKeys = AcksReady.ToArray();
            int ackCount = Math.Min(MaxUnconfirmed, ackKeys.Length);
            for (int i = 0; i < ackCount; i++)
            {
                var key = ackKeys[(_ackCursor + i) % ackKeys.Length];
                FarmingTerrainLink.Request(key.Item1 + "|" + Ticket(key.Item2));
            }
            _ackCursor = ackCount == 0 ? 0 : (_ackCursor + ackCount) % ackKeys.Length;
            // The pending charge is resent every check: a commit once the profile holding it is
            // saved, a status request otherwise.
            if (TryPending(player, PendingKey, out TerrainCharge pendingCharge))
                FarmingTerrainLink.Request(_unwrittenCharge == pendingCharge.Ticket ? pendingCharge.Status() : pendingCharge.Commit());
            var inventory = player.GetInventory().GetAllItems();
            foreach (string key in player.m_customData.Keys.Where(key => key.StartsWith(WearPrefix, StringComparison.Ordinal)).ToArray())
                if (TryPending(player, key, out TerrainCharge pending) &&
                    pending.SettleWear(inventory, item => item.GetMaxDurability())) player.m_customData.Remove(key);
            // Up to 16 journal entries are finished if final or polled for status.
            foreach (string key in Journal(player).Take(MaxUnconfirmed).ToArray())
            {
                if (!TryPending(player, key, out TerrainCharge pending)) continue;
                if (TerrainPaymentRules.Final(pending.Outcome)) FinishPending(player, key, pending);
                else FarmingTerrainLink.Request(pending.Status());
            }
            // Debts are polled only while no charge is pending and no quote is in flight, the same
            // state ReceiveDebt requires.
            if (!player.m_customData.ContainsKey(PendingKey) && _quoteBody == null)
            {
                if (_debtRequest == Guid.Empty) _debtRequest = Guid.NewGuid();
                FarmingTerrainLink.Request("d|" + Ticket(_debtRequest));
            }
            // Up to 16 paid edits per check are asked about round-robin, letting the host report
            // which have left its history.
            var paidKeys = player.m_customData.Keys.Where(key => key.StartsWith(PaidPrefix, StringComparison.Ordinal)).ToArray();
            int paidChecks = Math.Min(MaxUnconfirmed, paidKeys.Length);
            for (int i = 0; i < paidChecks; i++)
                FarmingTerrainLink.Request("h|" + paidKeys[(_paidCursor + i) % paidKeys.Length].Substring(PaidPrefix.Length));
            _paidCursor = paidChecks == 0 ? 0 : (_paidCursor + paidChecks) % paidKeys.Length;
        }
        /// <summary>
        /// Captures which acknowledgements are inside the player data just serialised.
        /// </summary>
        private static void RecordAckSave(PlayerProfile profile, Player player)
        {
            if (player != Player.m_localPlayer || ZNet.instance == null || ZNet.instance.IsServer()) return;
            _ackProfile = profile;
            _ackProfileData = profile.m_playerData;
            AckSnapshot.Clear();
            foreach (Guid ticket in AcknowledgementTickets(player, AckPrefix))
                AckSnapshot.Add(("a", ticket));
            foreach (Guid ticket in AcknowledgementTickets(player, PaymentAckPrefix))
                AckSnapshot.Add(("p", ticket));
        }
        private static IEnumerable<Guid> AcknowledgementTickets(Player player, string prefix)
        {
            foreach (string key in player.m_customData.Keys)
                if (key.StartsWith(prefix, StringComparison.Ordinal) &&
                    TryGuid(key.Substring(prefix.Length), out Guid ticket)) yield return ticket;
        }
        /// <summary>
        /// The byte-array comparison is by reference, so the snapshot counts only if that exact
        /// serialised data was what got saved.
        /// </summary>
        private static void ConfirmAckSave(PlayerProfile profile)
        {
            if (_ackProfile == profile && _ackProfileData == profile.m_playerData)
                AcksReady.UnionWith(AckSnapshot);
        }

        private static void ClearRemote()
        {
            Actors.Clear();
            ReleaseLocations();
            TerrainLeases.Clear();
            TerrainCustody.Clear();
            PreparingTerrain.Clear();
            ClearWorldReceipts();
            CheckRemotePlayer(null);
        }
        /// <summary>
        /// Reuses an active request for a retried ticket; any other earlier preparation by the peer
        /// is ended and its custody advanced.
        /// </summary>
        private static TerrainCompilerCustody.Request StartPreparation(ZNetPeer peer, Guid ticket)
        {
            float now = Time.unscaledTime;
            if (PreparingTerrain.TryGetValue(peer, out var attempt))
            {
                if (attempt.Ticket == ticket && attempt.Request.Active(now)) return attempt.Request;
                attempt.Request.End();
                AdvanceTerrainCustody();
            }
            var request = new TerrainCompilerCustody.Request { Until = now + QuoteSeconds };
            PreparingTerrain[peer] = (ticket, request);
            return request;
        }
        /// <summary>
        /// Every refusal other than Preparing ends the peer's preparation for this ticket,
        /// releasing the compilers it was taking.
        /// </summary>
        private static string RefusePreparation(ZNetPeer peer, Guid ticket, TerrainToolRules.Refusal refusal)
        {
            if (refusal != TerrainToolRules.Refusal.Preparing && PreparingTerrain.TryGetValue(peer, out var attempt) &&
                attempt.Ticket == ticket && PreparingTerrain.Remove(peer))
            {
                attempt.Request.End();
                AdvanceTerrainCustody();
            }
            return QuoteRefusal(ticket, refusal);
        }
        private static bool ReadyTerrainPeer(ZNetPeer peer)
        { return peer?.IsReady() == true && peer.m_rpc?.IsConnected() == true; }
        /// <summary>
        /// Runs only on the host with custody entries; TerrainCompilerCustody decides which held
        /// compilers go back to which owner.
        /// </summary>
        private static void AdvanceTerrainCustody()
        {
            if (TerrainCustody.Entries.Count == 0 || ZNet.instance?.IsServer() != true || ZDOMan.instance == null) return;
            TerrainCustody.Advance(Time.unscaledTime, ZDOMan.GetSessionID(), TerrainOwner, IsTerrainPeerConnected,
                HandBackCompiler);
        }
        private static long? TerrainOwner(ZDOID id)
        { return ZDOMan.instance.GetZDO(id)?.GetOwner(); }
        private static bool IsTerrainPeerConnected(long uid)
        { return ReadyTerrainPeer(ZNet.instance.GetPeer(uid)); }
        /// <summary>
        /// Returns true when the compiler needs nothing more. When it is owned here, ownership goes
        /// to the target chosen from the previous owner and ready peers whose active area holds the
        /// zone. The host keeps a compiler in its own area that had no previous owner.
        /// </summary>
        private static bool HandBackCompiler(ZDOID id, long previousOwner)
        {
            ZDOMan data = ZDOMan.instance;
            ZDO zdo = data.GetZDO(id);
            if (zdo == null || !zdo.IsOwner()) return true;
            ZNet network = ZNet.instance;
            long self = ZDOMan.GetSessionID();
            Vector3 zonePoint = zdo.GetPosition();
            bool localArea = ZNetScene.InActiveArea(zonePoint, network.GetReferencePosition());
            if (localArea && previousOwner == 0) return true;
            HandbackPeers.Clear();
            foreach (ZNetPeer peer in network.GetPeers())
                if (ReadyTerrainPeer(peer) && ZNetScene.InActiveArea(zonePoint, peer.m_refPos)) HandbackPeers.Add(peer.m_uid);
            long target = TerrainToolRules.CompilerHandbackTarget(previousOwner, HandbackPeers, localArea ? self : 0);
            if (target != self) zdo.SetOwner(target);
            // A refused owner change returns false, so custody retries later.
            if (zdo.GetOwner() != target) return false;
            data.ForceSendZDO(id);
            return true;
        }
        private static TerrainComp FindOrCreateCompiler(ZNetScene scene, ZDO data)
        {
            ZNetView existing = scene.FindInstance(data);
            return existing != null ? existing.GetComponent<TerrainComp>() : scene.CreateObject(data)?.GetComponent<TerrainComp>();
        }
        /// <summary>
        /// Keeps a zone alive by zeroing its time-to-live or poking it if not loaded, and for an
        /// owned ZDO creates or, with refresh, reloads its compiler instance.
        /// </summary>
        private static void RetainCompilerZone(ZDO data, bool refresh)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return;
            Vector2s zone = ZoneSystem.GetZone(data.GetPosition());
            if (zones.m_zones.TryGetValue(zone, out ZoneSystem.ZoneData loaded)) loaded.m_ttl = 0f;
            else if (zones.IsZoneGenerated(zone)) zones.PokeLocalZone(zone);
            ZNetScene scene = ZNetScene.instance;
            if (!data.IsOwner() || scene == null || !zones.IsZoneLoaded(zone) || (!refresh && scene.HaveInstance(data))) return;
            TerrainComp compiler = FindOrCreateCompiler(scene, data);
            if (compiler != null && compiler.m_initialized) compiler.CheckLoad();
        }
        /// <summary>
        /// Client side of the release RPC: gives a locally owned compiler ZDO to the host when the
        /// call came from the host and the prefab has a TerrainComp.
        /// </summary>
        private static void ReleaseCompiler(ZRpc rpc, ZDOID id)
        {
            ZNet network = ZNet.instance;
            ZNetPeer server = network?.GetServerPeer();
            ZDOMan data = ZDOMan.instance;
            if (network == null || network.IsServer() || server == null || !FarmingTerrainLink.Ready || data == null) return;
            ZDO zdo = data.GetZDO(id);
            GameObject prefab = zdo == null ? null : ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
            if (TerrainToolRules.CanReleaseCompiler(server.m_rpc == rpc,
                prefab != null && prefab.TryGetComponent(out TerrainComp _), zdo?.IsOwner() == true))
            {
                zdo.SetOwner(server.m_uid);
                data.ForceSendZDO(server.m_uid, id);
            }
        }

        /// <summary>
        /// Patches that tie the tool to the game's terrain rebuilds, world and profile saves, scene
        /// teardown and the local player's update.
        /// </summary>
        private static class WorldPatches
        {
            [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
            [HarmonyPostfix]
            private static void TerrainRegenerated(Heightmap __instance, bool __runOriginal)
            {
                if (!__runOriginal || __instance.m_isDistantLod) return;
                try { TerrainMapChanged?.Invoke(__instance); }
                catch (Exception error) { MwLog.WarnOnce("terrain-card-refresh", "Terrain card refresh failed: " + error.GetType().Name); }
            }

            /// <summary>
            /// Retiring receipts are pruned from loaded tiles before the world save is prepared, so
            /// the save snapshot can show them gone.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
            [HarmonyPrefix]
            private static void PruneBeforeWorldSave(bool __runOriginal)
            {
                if (!__runOriginal || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                foreach (Guid ticket in TerrainTools.RetiringReceipts)
                    TerrainTools.PruneRetiringReceipt(TerrainTools.SavedReceipts[ticket]);
            }
            [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
            [HarmonyPostfix]
            private static void SceneDestroyed() { ClearWorld(); }
            [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerData))]
            [HarmonyPostfix]
            private static void PlayerDataSaved(PlayerProfile __instance, Player player, bool __runOriginal)
            { if (__runOriginal) RecordAckSave(__instance, player); }
            [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
            [HarmonyPostfix]
            private static void ProfileSaved(PlayerProfile __instance, bool __result)
            { if (__result) ConfirmAckSave(__instance); }
            /// <summary>
            /// Client ticks run from the local player's update.
            /// </summary>
            [HarmonyPatch(typeof(Player), "Update")]
            [HarmonyPostfix]
            private static void TickTerrainPayments(Player __instance)
            { if (__instance == Player.m_localPlayer) TickRemote(__instance); }
        }
        /// <summary>
        /// Patches that stop items reserved for an unconfirmed remote charge from being counted,
        /// dropped, moved or stacked away from the local bag.
        /// </summary>
        private static class ReservationPatches
        {
            /// <summary>
            /// Harmony runs higher priorities first, and 1000 is above its named First level of
            /// 800, so these checks run ahead of other prefixes.
            /// </summary>
            private const int BeforeRouting = 1000;
            [HarmonyPatch(typeof(Inventory), "CountItems")]
            [HarmonyPostfix]
            private static void Count(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
            {
                // Reserved units are subtracted from counts, never below zero.
                if (name != null)
                    __result = Math.Max(0, __result -
                        (ActiveReservation(__instance)?.ReservedPayable(name, quality, matchWorldLevel) ?? 0));
            }
            [HarmonyPatch(typeof(Inventory), "HaveItem", new[] { typeof(string), typeof(bool) })]
            [HarmonyPostfix]
            private static void Have(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
            {
                // With part of the item reserved, presence is recounted through MaterialGuard.
                if (__result && ActiveReservation(__instance)?.Reserved(name) > 0)
                    __result = MaterialGuard.CountWithLocked(__instance, name, -1, matchWorldLevel) > 0;
            }
            [HarmonyPatch(typeof(Humanoid), "DropItem")]
            [HarmonyPrefix]
            [HarmonyPriority(BeforeRouting)]
            private static bool Drop(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, int amount, bool __runOriginal)
            {
                return __runOriginal && CanMoveReserved(inventory ?? __instance.GetInventory(), null, item, amount);
            }
            [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
            [HarmonyPrefix]
            [HarmonyPriority(BeforeRouting)]
            private static bool Move(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, bool __runOriginal)
            {
                return __runOriginal && CanMoveReserved(fromInventory, __instance, item, item?.m_stack ?? 0);
            }
            [HarmonyPatch(typeof(Inventory), "MoveItemToThis",
                new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
            [HarmonyPrefix]
            [HarmonyPriority(BeforeRouting)]
            private static bool MovePart(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, bool __runOriginal)
            {
                return __runOriginal && CanMoveReserved(fromInventory, __instance, item, amount);
            }
            [HarmonyPatch(typeof(Inventory), "MoveAll")]
            [HarmonyPrefix]
            [HarmonyPriority(BeforeRouting)]
            private static bool MoveAll(Inventory __instance, Inventory fromInventory, bool __runOriginal)
            {
                // Moving everything out of a bag with a reservation is refused outright; only a
                // move within the same inventory passes.
                return __runOriginal && (__instance == fromInventory || ActiveReservation(fromInventory) == null);
            }
            [HarmonyPatch(typeof(Inventory), "StackAll")]
            [HarmonyPrefix]
            [HarmonyPriority(BeforeRouting)]
            private static bool StackAll(Inventory __instance, Inventory fromInventory, bool __runOriginal)
            {
                return __runOriginal && MoveAll(__instance, fromInventory, __runOriginal);
            }
            [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
            [HarmonyPrefix]
            [HarmonyPriority(BeforeRouting)]
            private static bool Drag(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount,
                                     Vector2i pos, bool __runOriginal)
            {
                // A drag can swap items, so both the dragged item and the one it replaces must be
                // movable.
                if (!__runOriginal) return false;
                Inventory target = __instance.GetInventory();
                if (!CanMoveReserved(fromInventory, target, item, amount)) return false;
                ItemDrop.ItemData swapped = target.GetItemAt(pos.x, pos.y);
                return CanMoveReserved(target, fromInventory, swapped, swapped?.m_stack ?? 0);
            }
        }
        /// <summary>
        /// Patches that keep custody of terrain compilers while a client's edit is prepared and
        /// committed, and keep their zones loaded.
        /// </summary>
        private static class TerrainLeasePatches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
            private static void RegisterRelease(ZNet __instance, ZNetPeer peer)
            { if (!__instance.IsServer()) peer.m_rpc.Register<ZDOID>(ReleaseCompilerRpc, ReleaseCompiler); }
            /// <summary>
            /// While custody entries exist, owner changes go through TerrainCompilerCustody, so a
            /// held compiler is not taken by another peer mid-edit.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))]
            private static bool KeepCompilerOwner(ZDO __instance, long uid, bool __runOriginal = true)
            { return __runOriginal && (TerrainTools.TerrainCustody.Entries.Count == 0 ||
                TerrainTools.TerrainCustody.CanSetOwner(__instance.m_uid, __instance.IsOwner(),
                uid == __instance.GetOwner(), Time.unscaledTime)); }
            /// <summary>
            /// When a peer that gave up a held compiler sends ZDO data, zones of active requests
            /// are refreshed and custody advances if some entry was not yet taken.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
            private static void ReceiveCompilerRelease(ZDOMan __instance, ZRpc rpc, bool __runOriginal = true)
            {
                if (!__runOriginal || TerrainTools.TerrainCustody.Entries.Count == 0 || ZNet.instance?.IsServer() != true) return;
                ZNetPeer peer = __instance.FindPeer(rpc)?.m_peer;
                if (peer == null) return;
                bool handback = false;
                foreach (var record in TerrainTools.TerrainCustody.Entries)
                {
                    TerrainCompilerCustody.Entry entry = record.Value;
                    if (entry.PreviousOwner != peer.m_uid) continue;
                    ZDO zdo = __instance.GetZDO(record.Key);
                    if (zdo?.IsOwner() != true) continue;
                    handback |= !entry.Taken;
                    if (entry.Request.Active(Time.unscaledTime)) RetainCompilerZone(zdo, true);
                }
                if (handback) TerrainTools.AdvanceTerrainCustody();
            }
            /// <summary>
            /// Each zone update ends preparations whose request lapsed or whose peer dropped,
            /// expires leases, keeps leased zones loaded, advances custody and keeps zones of held
            /// compilers alive.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZoneSystem), "Update")]
            private static void KeepQuotedZones(ZoneSystem __instance)
            {
                if (TerrainTools.TerrainLeases.Count == 0 && TerrainTools.PreparingTerrain.Count == 0 &&
                    TerrainTools.TerrainCustody.Entries.Count == 0)
                    return;
                float now = Time.unscaledTime;
                foreach (var attempt in TerrainTools.PreparingTerrain)
                    if (!attempt.Value.Request.Active(now) || !TerrainTools.ReadyTerrainPeer(attempt.Key))
                    { attempt.Value.Request.End(); ExpiredPreparations.Add(attempt.Key); }
                foreach (ZNetPeer peer in ExpiredPreparations) TerrainTools.PreparingTerrain.Remove(peer);
                ExpiredPreparations.Clear();
                foreach (var pair in TerrainTools.TerrainLeases)
                {
                    if (now > pair.Value.Until) { ExpiredZones.Add(pair.Key); continue; }
                    if (__instance.m_zones.TryGetValue(pair.Key, out ZoneSystem.ZoneData zone)) zone.m_ttl = 0f;
                }
                foreach (Vector2s key in ExpiredZones) TerrainTools.TerrainLeases.Remove(key);
                ExpiredZones.Clear();
                TerrainTools.AdvanceTerrainCustody();
                foreach (var record in TerrainTools.TerrainCustody.Entries)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(record.Key);
                    if (zdo != null && (zdo.IsOwner() || record.Value.Request.Active(now)))
                        RetainCompilerZone(zdo, false);
                }
            }

            /// <summary>
            /// Held compiler ZDOs are moved into the near list so the scene keeps real instances of
            /// them.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjects))]
            private static void KeepHeldCompilers(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
            {
                if (TerrainTools.TerrainCustody.Entries.Count == 0) return;
                float now = Time.unscaledTime;
                foreach (var record in TerrainTools.TerrainCustody.Entries)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(record.Key);
                    if (zdo == null || (!zdo.IsOwner() && !record.Value.Request.Active(now))) continue;
                    if (currentNearObjects.Contains(zdo)) continue;
                    currentDistantObjects.Remove(zdo);
                    currentNearObjects.Add(zdo);
                }
            }
            private static readonly List<Vector2s> ExpiredZones = new List<Vector2s>();
            private static readonly List<ZNetPeer> ExpiredPreparations = new List<ZNetPeer>();
        }
        /// <summary>
        /// All-or-nothing: no zone is leased if any is held by another unexpired quote; expired
        /// leases are simply overwritten.
        /// </summary>
        private static bool ReserveTerrain(Quote quote)
        {
            foreach (Vector2s zone in quote.Terrain)
                if (TerrainLeases.TryGetValue(zone, out Quote owner) && Time.unscaledTime <= owner.Until) return false;
            foreach (Vector2s zone in quote.Terrain) TerrainLeases[zone] = quote;
            return true;
        }
        /// <summary>
        /// Only zones still leased to this quote are freed, so a newer lease on the same zone
        /// survives.
        /// </summary>
        private static void ReleaseTerrain(Quote quote)
        {
            foreach (Vector2s zone in quote.Terrain)
                if (TerrainLeases.TryGetValue(zone, out Quote owner) && owner == quote) TerrainLeases.Remove(zone);
            quote.Request.End();
            AdvanceTerrainCustody();
        }
        /// <summary>
        /// Loads and takes the terrain compilers for an edit's zones. With a footprint it is
        /// preparing a quote: zones held elsewhere answer Preparing and compilers owned by other
        /// peers are requested. Without one, for a commit, the same cases are refused as
        /// Unavailable.
        /// </summary>
        private static TerrainToolRules.Refusal LoadRemoteTerrain(Edit edit, TerrainCompilerCustody.Request request,
                                                                  List<Vector2s> footprint)
        {
            ZoneSystem zones = ZoneSystem.instance;
            ZNetScene scene = ZNetScene.instance;
            ZDOMan data = ZDOMan.instance;
            Vector2s lower = ZoneSystem.GetZone(edit.Center - new Vector3(edit.Radius, 0f, edit.Radius));
            Vector2s upper = ZoneSystem.GetZone(edit.Center + new Vector3(edit.Radius, 0f, edit.Radius));
            // At most four zones, e.g. a 2 × 2 block for an edit that straddles one border in each
            // axis.
            if ((upper.x - lower.x + 1) * (upper.y - lower.y + 1) > 4) return TerrainToolRules.Refusal.Unavailable;
            bool duplicate = false, loading = false;
            float now = Time.unscaledTime;
            var zdos = new List<ZDO>();
            var requiredCustody = new List<(ZDO Zdo, Heightmap Map)>();
            var sectors = new HashSet<ZoneSystem.SectorIndex>();
            for (int x = lower.x; x <= upper.x; x++)
            {
                for (int z = lower.y; z <= upper.y; z++)
                {
                    Vector2s zone = new Vector2s(x, z);
                    if (TerrainLeases.TryGetValue(zone, out Quote owner) && owner.Request != request && now <= owner.Until)
                        return footprint == null ? TerrainToolRules.Refusal.Unavailable : TerrainToolRules.Refusal.Preparing;
                    if (!zones.IsZoneGenerated(zone)) { loading = true; continue; }
                    zones.PokeLocalZone(zone);
                    Heightmap map = Heightmap.FindHeightmap(ZoneSystem.GetZonePos(zone));
                    if (!zones.IsZoneLoaded(zone) || map == null || map.m_isDistantLod || map.m_buildData == null)
                    { loading = true; continue; }
                    zdos.Clear();
                    sectors.Clear();
                    data.FindObjects(zone, zdos, sectors);
                    int compilerPrefab = scene.GetPrefabHash(map.m_terrainCompilerPrefab);
                    // Only compiler ZDOs whose position is in this zone count; two or more mean
                    // duplicated terrain.
                    List<ZDO> matches = zdos.Where(o => o.GetPrefab() == compilerPrefab && ZoneSystem.GetZone(o.GetPosition()) == zone).ToList();
                    if (matches.Count > 1) { duplicate = true; continue; }
                    // Zones with no compiler yet are still part of the footprint, so they are
                    // leased too.
                    footprint?.Add(zone);
                    if (matches.Count == 1) requiredCustody.Add((matches[0], map));
                }
            }
            TerrainToolRules.Refusal readiness = TerrainToolRules.RemoteTerrainReadiness(duplicate, loading, footprint != null);
            if (readiness != TerrainToolRules.Refusal.None) return readiness;
            if (requiredCustody.Any(pair => TerrainCustody.HeldByAnotherRequest(pair.Zdo.m_uid, request, now)))
                return footprint == null ? TerrainToolRules.Refusal.Unavailable : TerrainToolRules.Refusal.Preparing;
            // Site access is checked before asking another peer to hand over compilers, so a
            // protected area never moves ownership.
            bool remote = requiredCustody.Any(pair => pair.Zdo.HasOwner() && !pair.Zdo.IsOwner());
            if (remote && footprint == null) return TerrainToolRules.Refusal.Unavailable;
            if (remote)
            {
                TerrainToolRules.Refusal siteRefusal = RemoteSiteAccess(edit);
                if (siteRefusal != TerrainToolRules.Refusal.None) return siteRefusal;
            }
            foreach ((ZDO zdo, Heightmap map) in requiredCustody)
            {
                TerrainComp compiler = FindOrCreateCompiler(scene, zdo);
                if (compiler == null || !compiler.m_initialized || compiler.m_hmap != map)
                    return TerrainToolRules.Refusal.Unavailable;
                // A compiler owned by a connected peer is tracked and that peer is asked to
                // release it; the result then reports loading until the release arrives.
                if (zdo.HasOwner() && !zdo.IsOwner())
                {
                    ZNetPeer owner = ZNet.instance.GetPeer(zdo.GetOwner());
                    if (ReadyTerrainPeer(owner) && TerrainCustody.Track(zdo.m_uid, owner.m_uid, request, false, now))
                        owner.m_rpc.Invoke(ReleaseCompilerRpc, zdo.m_uid);
                }
                else
                {
                    // Unowned or host-owned compilers are taken now, reloaded and required to be
                    // current; a pending tile rebuild is run immediately and still counts as
                    // loading if it did not finish.
                    if (!TerrainCustody.Track(zdo.m_uid, 0L, request, zdo.IsOwner(), now)) return TerrainToolRules.Refusal.Unavailable;
                    if (!zdo.HasOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                    compiler.CheckLoad();
                    if (!OwnedAndCurrent(compiler)) return TerrainToolRules.Refusal.Unavailable;
                    if (map.m_doLateUpdate != 0) map.Poke(0, false);
                    loading |= map.m_doLateUpdate != 0;
                }
            }
            return TerrainToolRules.RemoteTerrainReadiness(false, loading || remote, footprint != null);
        }

        /// <summary>
        /// Checks wards, no-build locations and legacy modifiers using loaded objects, ZDOs in
        /// nearby zones and, unless localOnly, the prefabs of every placed location nearby. A
        /// prefab still loading refuses the edit as Unavailable until a later request.
        /// </summary>
        private static TerrainToolRules.Refusal RemoteSiteAccess(Edit edit, bool localOnly = false)
        {
            Vector3 center = edit.Center;
            float reach = edit.Radius + SurfaceMargin;
            foreach (PrivateArea area in PrivateArea.m_allAreas)
                if (area != null && area.IsEnabled() && area.IsInside(center, reach))
                    return Refuse(TerrainToolRules.Refusal.Protected, "active ward", Utils.GetPrefabName(area.gameObject),
                        Utils.DistanceXZ(center, area.transform.position));
            foreach (Location location in Location.s_allLocations)
            {
                if (location == null || !location.m_noBuild) continue;
                float distance = PlacementDistance(edit, location.transform.position);
                TerrainToolRules.Refusal refusal = TerrainToolRules.RemoteLocationAccess(true, distance, NoBuildReach(location));
                if (refusal != TerrainToolRules.Refusal.None)
                    return Refuse(refusal, "no-build location", Utils.GetPrefabName(location.gameObject),
                        distance);
            }
            TerrainModifier legacy = FindLegacyTerrain(edit, true);
            if (legacy != null)
                return Refuse(TerrainToolRules.Refusal.Legacy, "legacy modifier", Utils.GetPrefabName(legacy.gameObject),
                    Utils.DistanceXZ(center, legacy.transform.position));
            ZNetScene scene = ZNetScene.instance;
            ZoneSystem zones = ZoneSystem.instance;
            // Ward ZDOs may be far from loaded objects, so every ward prefab's radius bounds the
            // zone search.
            var wardPrefabs = scene.m_namedPrefabs.Where(pair => pair.Value != null && pair.Value.TryGetComponent(out PrivateArea _))
                .ToDictionary(pair => pair.Key, pair => pair.Value.GetComponent<PrivateArea>());
            // E.g. the largest ward radius 32 m with reach 5.42 m in 64 m zones gives ceil(37.42 /
            // 64) + 1 = 2, a 5 × 5 zone search; values outside 1..8 refuse the check.
            int searchRadius = (int)Math.Ceiling((wardPrefabs.Values.Select(ward => ward.m_radius).DefaultIfEmpty(0f).Max() + reach) /
                                                 zones.m_zoneSize) + 1;
            if (searchRadius < 1 || searchRadius > 8) return Refuse(TerrainToolRules.Refusal.Unavailable,
                "ward search out of bounds");
            var zdos = new List<ZDO>();
            var sectors = new HashSet<ZoneSystem.SectorIndex>();
            Vector2s origin = ZoneSystem.GetZone(center);
            for (int x = origin.x - searchRadius; x <= origin.x + searchRadius; ++x)
                for (int z = origin.y - searchRadius; z <= origin.y + searchRadius; ++z)
                    ZDOMan.instance.FindObjects(new Vector2s(x, z), zdos, sectors);
            foreach (ZDO item in zdos)
            {
                float delta = Utils.DistanceXZ(center, item.GetPosition());
                if (wardPrefabs.TryGetValue(item.GetPrefab(), out PrivateArea ward))
                {
                    TerrainToolRules.Refusal refusal = TerrainToolRules.RemoteWardAccess(
                        item.GetBool(ZDOVars.s_enabled), delta, reach + ward.m_radius);
                    if (refusal != TerrainToolRules.Refusal.None)
                        return Refuse(refusal, "active ward ZDO", ward.name, delta);
                }
                GameObject prefab = scene.GetPrefab(item.GetPrefab());
                if (prefab == null || !prefab.TryGetComponent(out TerrainModifier modifier)) continue;
                TerrainToolRules.Refusal terrainRefusal = TerrainToolRules.RemoteLegacyAccess(
                    modifier.enabled, delta, reach + modifier.GetRadius() * Mathf.Sqrt(2f));
                if (terrainRefusal != TerrainToolRules.Refusal.None)
                    return Refuse(terrainRefusal, "legacy modifier ZDO", prefab.name, delta);
            }
            // Client card quotes stop here, since the location prefabs below may not be loaded on
            // a client.
            if (localOnly) return TerrainToolRules.Refusal.None;
            string loadingLocation = null;
            float loadingDistance = 0f;
            foreach (ZoneSystem.LocationInstance item in zones.GetLocationList())
            {
                ZoneSystem.ZoneLocation definition = item.m_location;
                if (definition == null) continue;
                float delta = Utils.DistanceXZ(center, item.m_position);
                // Locations are considered within reach plus their larger radius, but never less
                // than 128 m.
                float cutoff = reach + Math.Max(128f,
                    Math.Max(definition.m_exteriorRadius, definition.m_interiorRadius));
                if (delta > cutoff) continue;
                SoftReference<GameObject> prefab = definition.m_prefab;
                if (!TerrainToolRules.InspectRemoteLocation(item.m_placed, prefab.IsValid)) continue;
                // Each prefab is loaded once and held until ReleaseLocations, so later checks find
                // it loaded.
                if (!HeldLocations.ContainsKey(prefab.m_assetID)) { prefab.LoadAsync(); HeldLocations.Add(prefab.m_assetID, prefab); }
                if (!prefab.IsLoaded)
                {
                    // Only the first unloaded location is remembered; checking continues so a
                    // definite refusal can still be found.
                    if (loadingLocation == null) { loadingLocation = definition.m_prefabName; loadingDistance = delta; }
                    continue;
                }
                GameObject source = prefab.Asset;
                Location location = source != null ? source.GetComponent<Location>() : null;
                float placementDistance = PlacementDistance(edit, item.m_position);
                TerrainToolRules.Refusal locationRefusal = TerrainToolRules.RemoteLocationAccess(
                    location != null, placementDistance, location == null ? null : NoBuildReach(location));
                if (locationRefusal != TerrainToolRules.Refusal.None)
                    return RefuseRemoteSite(locationRefusal, location != null ? "no-build location" : "location prefab unavailable",
                        definition.m_prefabName, placementDistance);
                // Modifier distance is measured from the location's position, with the modifier's
                // offset inside the prefab added to the allowed reach, which covers any rotation
                // of the placed location.
                TerrainModifier[] modifiers = source.GetComponentsInChildren<TerrainModifier>();
                foreach (TerrainModifier modifier in modifiers)
                {
                    if (IsStartTempleTerrain(location, modifier)) continue;
                    float modifierDelta = Utils.DistanceXZ(source.transform.position,
                        modifier.transform.position);
                    locationRefusal = TerrainToolRules.RemoteLegacyAccess(modifier.enabled, delta,
                        reach + modifierDelta + modifier.GetRadius() * Mathf.Sqrt(2f));
                    if (locationRefusal != TerrainToolRules.Refusal.None)
                        return RefuseRemoteSite(locationRefusal, "legacy location modifier",
                            definition.m_prefabName, delta);
                }
            }
            return loadingLocation == null
                ? TerrainToolRules.Refusal.None
                : RefuseRemoteSite(TerrainToolRules.Refusal.Unavailable, "location prefab loading",
                    loadingLocation, loadingDistance);

            // Routes refusals through RefuseRemoteSite for full host checks and returns them
            // directly for local-only card checks.
            TerrainToolRules.Refusal Refuse(TerrainToolRules.Refusal refusal, string reason, string prefabName = null,
                                            float? distance = null)
            {
                if (!localOnly) return RefuseRemoteSite(refusal, reason, prefabName, distance);
                return refusal;
            }
        }
    }
}

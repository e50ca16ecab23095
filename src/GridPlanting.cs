/*
 * Extends the game's crop placement so that one click plants a rows-by-columns grid of the
 * selected crop around the placement ghost. After each ghost update, a Harmony postfix runs
 * SyncGhosts. It aligns the anchor ghost to nearby crops or to a world grid, lays out the cell
 * positions, keeps a pool of inert clone ghosts, checks the cells a few at a time and tints each
 * clone. On a click, the TryPlacePiece prefix secures seeds and the postfix calls Place, which
 * plants cells from the preview arrays and queues any remainder as a Job that StepJob advances
 * over later frames. Static state such as the preview arrays, _busy, _recordJob, _replantGrid and
 * _deferredCheck ties these steps together, and each planted crop stores a GridStamp in its ZDO so
 * later grids can snap to it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming
{
  public static class GridPlanting
  {
    /// <summary>
    /// Settings are bound in Init and set back to null by the Ledger reset, which is why On,
    /// WholeOnly and Axis check for null before reading a value.
    /// </summary>
    static Setting<bool> _on;
    static Setting<bool> _whole;
    static Setting<float> _rows;
    static Setting<float> _columns;

    /// <summary>
    /// The one Harmony instance that patches Patches and that Init hands to the other farming
    /// modules so they patch under the same id.
    /// </summary>
    static Harmony _harmony;
    /// <summary>
    /// Resolved on first use in Charge. If the lookup finds nothing it stays null, and Charge then
    /// falls back to the tool's attack stamina.
    /// </summary>
    static System.Reflection.MethodInfo _buildStamina;
    /// <summary>
    /// Reentrancy flag held for the whole of Place and StepJob. While it is set, Place returns 0,
    /// StepJob does nothing and BeforePlace lets the native click run unchanged, so a placement
    /// made inside a grid pass cannot start another grid.
    /// </summary>
    static bool _busy;
    /// <summary>
    /// The placement ghost that the clone pool and preview arrays were built for. It is compared by
    /// reference to detect a new ghost and to decide whether preview data may be trusted.
    /// </summary>
    static GameObject _source;
    /// <summary>
    /// Cache for SeedCells. The result is reused while the ghost and cell count match and unscaled
    /// time is before _seedUntil.
    /// </summary>
    static GameObject _seedGhost;
    static int _seedCellsFor;
    static int _seedCells;
    static float _seedUntil;

    /// <summary>
    /// Layer masks are built lazily on first use, and 0 means the mask has not been built yet.
    /// </summary>
    static int _pieceMask;
    /// <summary>
    /// The ghost whose colliders GhostColliders currently holds. Prepare rebuilds the list only
    /// when the ghost changes.
    /// </summary>
    static GameObject _colliderSource;
    static int _spaceMask;
    static int _roofMask;
    /// <summary>
    /// Refreshed on every local placement update by asking whether an unbounded stamina cost is
    /// affordable. It is handed to PlantFitRules.Payable.
    /// </summary>
    static bool _staminaFree;
    /// <summary>
    /// Set by GuardAnchor when the anchor would not grow, and reset at the start of every
    /// SyncGhosts. It fills in the preview refusal of cell 0 and selects the centre message after a
    /// refused click.
    /// </summary>
    static PlantRefusal _anchorRefusal;
    static bool _anchorInReach = true;
    /// <summary>
    /// Set by Paint when "whole grid only" blocks the grid. _gridUnpaid is set as well when every
    /// cell fits, so the block came from cost; BeforePlace then treats the Invalid status as a
    /// rescue that asks the supply for every cell.
    /// </summary>
    static bool _gridRefused;
    static bool _gridUnpaid;
    /// <summary>
    /// The grid origin after alignment, taken before the cell-0 spread offset and the terrain
    /// height snap. Layout, deferred stamps and crops marked outside a replant all measure from it.
    /// </summary>
    static Vector3 _baseAnchor;
    /// <summary>
    /// Seed for the spread, turn and tilt samples. It is rerolled for each new ghost session and
    /// after each grid click, so consecutive grids get different jitter.
    /// </summary>
    static int _layoutSeed;
    /// <summary>
    /// Upper limit on neighbour crops that are considered for snapping. The Snap* parallel arrays
    /// are sized to it.
    /// </summary>
    const int SnapMax = 96;
    static int _snapMask;
    /// <summary>
    /// Facing chosen by the last alignment. Facing uses it only while _snapSession is still the
    /// current ghost, and a zero vector means no snap facing.
    /// </summary>
    static Vector3 _snapFacing;
    static GameObject _snapSession;
    static bool _snapped;
    static Vector3 _snapFrom;
    static GameObject _layoutSession;
    static int _layoutRevision;
    /// <summary>
    /// When set, MarkGrid writes this stamp on each new crop instead of deriving one from the
    /// current ghost. PlaceReplant and StepJob set it around their placements and then restore the
    /// earlier value, so nested calls keep the outer stamp.
    /// </summary>
    static GridStamp? _replantGrid;

    /// <summary>
    /// The NonAlloc physics queries fill at most the length of these buffers, so hits beyond that
    /// length are not seen. SpaceHits is shared by HasGrowSpace and Blocked, which never run at the
    /// same time.
    /// </summary>
    static readonly Collider[] SpaceHits = new Collider[64];
    static readonly RaycastHit[] RayHits = new RaycastHit[24];
    static readonly List<Collider> GhostColliders = new();
    static readonly List<Collider> Scratch = new();
    static readonly List<Character> Near = new();
    static readonly Collider[] SnapHits = new Collider[256];
    static readonly Component[] SnapSources = new Component[SnapMax];
    static readonly Piece[] SnapPieces = new Piece[SnapMax];
    static readonly float[] SnapX = new float[SnapMax];
    static readonly float[] SnapZ = new float[SnapMax];

    /// <summary>
    /// The inputs that decide the preview positions and rotations. SyncGhosts compares a fresh
    /// Layout against the stored one and lays out the grid again only when something differs.
    /// </summary>
    struct Layout
    {
      internal GameObject Ghost;
      internal int Cells;
      internal int Seed;
      internal Vector3 Anchor;
      internal Vector3 Facing;
      internal Quaternion Rotation;
      internal float Right;
      internal float Forward;
      internal bool Spread;
      internal bool Turn;

      internal bool Same(ref Layout o)
      {
        // Unity's == on Vector3 and Quaternion tolerates tiny differences, while the floats,
        // counts and flags here compare exactly.
        return Ghost == o.Ghost
          && Cells == o.Cells
          && Seed == o.Seed
          && Anchor == o.Anchor
          && Facing == o.Facing
          && Rotation == o.Rotation
          && Right == o.Right
          && Forward == o.Forward
          && Spread == o.Spread
          && Turn == o.Turn;
      }
    }

    /// <summary>
    /// AlignAnchor feeds this object the ghost's yaw through Read and the rotation it wrote through
    /// Wrote. Facing takes its direction whenever no snap facing applies.
    /// </summary>
    static readonly GridHeadingRules Heading = new();
    /// <summary>
    /// Clone pool for the cells after the anchor: Ghosts[g] shows cell g + 1, because cell 0 is the
    /// native placement ghost itself.
    /// </summary>
    static readonly List<GameObject> Ghosts = new();
    /// <summary>
    /// 100 entries hold a full 10 by 10 grid, which matches the slider maximum for Rows and
    /// Columns.
    /// </summary>
    static readonly PlantSpot[] Spots = new PlantSpot[100];
    static readonly GridCellChecks Cells = new(100);
    /// <summary>
    /// This is the checker's own Fits array, not a copy, so results that Cells records through
    /// CheckCall appear directly in PreviewFits.
    /// </summary>
    static readonly bool[] PreviewFits = Cells.Fits;
    static readonly PlantRefusal[] PreviewRefusals = new PlantRefusal[100];
    static readonly Vector3[] PreviewPositions = new Vector3[100];
    static readonly Quaternion[] PreviewRotations = new Quaternion[100];
    /// <summary>
    /// The last tint applied to each clone: 0 is none yet, 1 is valid and 2 is invalid. New clones
    /// start at 0 so that their first Paint always touches the renderers.
    /// </summary>
    static readonly byte[] Shown = new byte[100];
    static readonly List<Piece> GhostPieces = new();
    static Layout _layout;
    static bool _layoutKnown;

    /// <summary>
    /// Inputs for CheckCell, which Cells.Sweep calls with only a cell index. They must be set
    /// before every Sweep.
    /// </summary>
    static Player _checkPlayer;
    static Piece _checkPiece;
    static Vector3 _checkAnchor;
    /// <summary>
    /// Set by BeforePlace for a local crop click. Either GhostsAfter uses it once to make the next
    /// rebuild a full sweep, or AfterPlace clears it and passes it on as "unsettled".
    /// </summary>
    static bool _clickSettles;
    /// <summary>
    /// While true, MarkGrid adds each newly marked crop to JobPlants.
    /// </summary>
    static bool _recordJob;

    /// <summary>
    /// Cached delegates, so that the sweeps and job steps allocate no new delegate on every frame.
    /// </summary>
    static readonly Func<int, bool> CheckCall = CheckCell;

    /// <summary>
    /// The part of a grid click that is left for later frames. Positions and rotations are copied
    /// from the preview at the time of the click, and Next is the index GridBatchRules.Step resumes
    /// from.
    /// </summary>
    sealed class Job
    {
      internal Player Player;
      internal Piece Piece;
      internal ItemDrop.ItemData Tool;
      internal GridStamp Stamp;
      internal Vector3[] Positions;
      internal Quaternion[] Rotations;
      internal int Next;
    }

    /// <summary>
    /// Crops planted by the current click or job. Deferred rechecks look through them (see
    /// FromJob), so a crop the job has just planted does not refuse its neighbours. The set is
    /// cleared when a settling click starts, when a job ends, and after any click that leaves no
    /// job.
    /// </summary>
    static readonly HashSet<Piece> JobPlants = new();
    static Job _job;
    /// <summary>
    /// True only inside Recheck. It makes Covered probe from straight above, turns off
    /// CharacterInTheWay and lets FromJob skip the job's own crops.
    /// </summary>
    static bool _deferredCheck;
    static int _shownGhosts;
    /// <summary>
    /// Number of preview cells, anchor included, and 0 when no grid is shown. Place trusts the
    /// preview arrays only when this equals a fresh Fill count.
    /// </summary>
    static int _plannedCount;
    static int _fitCount;
    /// <summary>
    /// Multiplier for the Hud's requirement display. It is above 1 only while Hud.SetupPieceInfo
    /// runs.
    /// </summary>
    static int _costCells = 1;
    static readonly Func<int, bool> JobFitsCall = JobFits;
    static readonly Func<int, PlantOutcome> JobPlantCall = JobPlant;

    static class Patches
    {
      /// <summary>
      /// Every piece that gets a creator passes through MarkGrid, which ignores anything that is
      /// not a crop.
      /// </summary>
      [HarmonyPostfix]
      [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
      static void Created(Piece __instance)
      {
        MarkGrid(__instance);
      }

      /// <summary>
      /// Together with the postfix below, this undoes any change PlacePiece makes to
      /// m_placeRotation for local crops with a random initial rotation, so the heading the player
      /// chose survives each placement.
      /// </summary>
      [HarmonyPrefix]
      [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
      static void HeadingBeforePlace(Player __instance, out int __state)
      {
        __state = __instance.m_placeRotation;
      }

      [HarmonyPostfix]
      [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
      static void HeadingAfterPlace(Player __instance, Piece piece, int __state)
      {
        KeepHeading(__instance, piece, __state);
      }

      [HarmonyPrefix]
      [HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost))]
      static void HeadingBeforeGhost(Player __instance, out int __state)
      {
        __state = __instance.m_placeRotation;
      }

      [HarmonyPostfix]
      [HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost))]
      static void HeadingAfterGhost(Player __instance, int __state)
      {
        // The ghost has just been rebuilt here, so the piece is read from the new ghost rather
        // than passed in.
        Piece piece = __instance.m_placementGhost == null
          ? null
          : __instance.m_placementGhost.GetComponent<Piece>();
        KeepHeading(__instance, piece, __state);
      }

      static void KeepHeading(Player player, Piece piece, int heading)
      {
        // Only the local player's grid-enabled session is touched, and only for random-rotation
        // pieces that have a Plant or Pickable.
        if (!On
          || player != Player.m_localPlayer
          || piece == null
          || !piece.m_randomInitBuildRotation
          || (piece.GetComponent<Plant>() == null
            && piece.GetComponent<Pickable>() == null))
        {
          return;
        }

        player.m_placeRotation = heading;
      }

      [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
      [HarmonyPrefix]
      [HarmonyPriority(Priority.Last)]
      static void BuildStamina(Player __instance)
      {
        if (__instance != Player.m_localPlayer)
          return;

        try
        {
          _staminaFree = __instance.HaveStamina(float.MaxValue);
        }
        catch (Exception)
        {
          // Unknown stamina internals must never affect placement.
          _staminaFree = false;
        }
      }

      [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
      [HarmonyPostfix]
      static void GhostsAfter(Player __instance)
      {
        bool settle = _clickSettles && __instance == Player.m_localPlayer;
        // One-shot: a click settles the next rebuild only.
        if (settle)
          _clickSettles = false;

        // all is false, so the cell checks advance incrementally unless the click asked for a
        // settled sweep.
        SyncGhosts(__instance, false, settle);
      }

      // Scale only the requirement display, then restore it after native
      // code finishes.
      [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
      [HarmonyPrefix]
      static void BeforeInfo(Piece piece)
      {
        _costCells = CostCells(piece);
      }

      [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
      [HarmonyFinalizer]
      static void AfterInfo()
      {
        _costCells = 1;
      }

      [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
      [HarmonyPrefix]
      static void Requirement(ref int craftMultiplier)
      {
        // For example, 9 planned cells raise a craftMultiplier of 1 to 9, so the Hud lists the
        // cost of nine plantings.
        if (_costCells > 1)
          craftMultiplier *= _costCells;
      }

      [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
      [HarmonyPrefix]
      [HarmonyPriority(Priority.HigherThanNormal)]
      static bool BeforePlace(Player __instance, Piece piece,
        bool __runOriginal = true)
      {
        // Another prefix already handled the click.  Do not overwrite its
        // staged seeds or start a second grid while that outcome is unsettled.
        if (!__runOriginal)
          return false;

        // A deferred job is still running. Do not start or replace it.
        if (_job != null
          && __instance == Player.m_localPlayer
          && IsCrop(piece))
          return false;

        // Armed only for a click that will actually be handled here. The flag starts recording
        // JobPlants and asks the following rebuild or AfterClick for a full sweep.
        _clickSettles = !_busy
          && __instance != null
          && __instance == Player.m_localPlayer
          && On
          && IsCrop(piece);
        if (_clickSettles)
        {
          JobPlants.Clear();
          _recordJob = true;
        }

        // An unpaid whole grid asks the supply for every planned cell.
        bool rescue = _gridUnpaid
          && __instance != null
          && __instance.m_placementStatus == Player.PlacementStatus.Invalid;

        // In each of these cases the native placement proceeds untouched. A non-valid status is
        // let through only as a rescue of an unpaid whole grid.
        if (_busy
          || __instance == null
          || __instance != Player.m_localPlayer
          || !On
          || !IsCrop(piece)
          || Free(__instance, piece)
          || (__instance.m_placementStatus != Player.PlacementStatus.Valid && !rescue))
        {
          return true;
        }

        // A rescue requests seeds for every cell. Otherwise SeedRules.PlacementSets picks the
        // request from the cell count and the sets on hand, and Proceeds turns the supply's answer
        // into whether the native placement runs.
        int total = Fill(piece);
        int sets = rescue ? total : SeedRules.PlacementSets(total, SeedSets(__instance, piece));
        return SeedRules.Proceeds(SeedSupply.Secure(__instance, piece, sets, rescue));
      }

      [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
      [HarmonyPostfix]
      static void AfterPlace(Player __instance, Piece piece, bool __result,
        bool __runOriginal = true)
      {
        if (__instance == null || __instance != Player.m_localPlayer)
          return;

        // The flag is cleared before AfterClick runs, so it can never carry over into the next
        // ghost rebuild.
        bool arm = _clickSettles;
        _clickSettles = false;
        try
        {
          AfterClick(__instance, piece, __result, __runOriginal, arm);
        }
        finally
        {
          _recordJob = false;
          // A job that is still running keeps its JobPlants, so its later rechecks can still see
          // through the crops planted so far.
          if (_job == null)
            JobPlants.Clear();
        }
      }
    }

    /// <summary>
    /// A Spacing of 0 or less means "no stamp": ReadGrid returns that for crops without data, and
    /// WriteGrid refuses to store it.
    /// </summary>
    internal struct GridStamp
    {
      internal Vector3 Origin;
      internal Vector3 Forward;
      internal float Spacing;
    }

    internal static Setting<bool> EnabledSetting => _on;
    internal static Setting<float> RowsSetting => _rows;
    internal static Setting<float> ColumnsSetting => _columns;

    // A planted crop owns a bounded, queryable record of its own build
    // stamp.  Surviving crops therefore remain a deterministic layout anchor
    // after tracked crops mature, are replanted or arrive late.
    static readonly int GridOrigin = "mw.farming.grid_origin".GetStableHashCode();
    static readonly int GridForward = "mw.farming.grid_forward".GetStableHashCode();
    static readonly int GridSpacing = "mw.farming.grid_spacing".GetStableHashCode();

    /// <summary>
    /// Returns default, with zero spacing, when the component has no valid network view. Keys that
    /// are missing read back as zero origin, forward heading and zero spacing.
    /// </summary>
    internal static GridStamp ReadGrid(Component source)
    {
      ZNetView netView = source == null ? null : source.GetComponent<ZNetView>();
      ZDO zdo = netView == null || !netView.IsValid() ? null : netView.GetZDO();
      if (zdo == null)
        return default;

      GridStamp stamp;
      stamp.Origin = zdo.GetVec3(GridOrigin, Vector3.zero);
      stamp.Forward = zdo.GetVec3(GridForward, Vector3.forward);
      stamp.Spacing = zdo.GetFloat(GridSpacing, 0f);
      return stamp;
    }

    /// <summary>
    /// Only the owner of the ZDO writes, and a stamp without positive spacing is dropped, so a crop
    /// keeps any stamp it already had.
    /// </summary>
    internal static void WriteGrid(Component target, GridStamp stamp)
    {
      ZNetView netView = target == null ? null : target.GetComponent<ZNetView>();
      if (netView == null
        || !netView.IsValid()
        || !netView.IsOwner()
        || stamp.Spacing <= 0f)
        return;

      ZDO zdo = netView.GetZDO();
      zdo.Set(GridOrigin, stamp.Origin);
      zdo.Set(GridForward, stamp.Forward);
      zdo.Set(GridSpacing, stamp.Spacing);
    }

    /// <summary>
    /// Runs from the SetCreator postfix. A replant or job stamp takes priority; otherwise the stamp
    /// is built from the current aligned anchor and heading, but only while PlantingControls is
    /// active for the local player.
    /// </summary>
    static void MarkGrid(Piece piece)
    {
      if (piece == null || !IsCrop(piece))
        return;

      if (_recordJob)
        JobPlants.Add(piece);

      // A click refreshes the Grid anchor and heading on every planted tile.
      // Later growth can then extend outward from the clicked Spot.
      if (_replantGrid != null)
      {
        WriteGrid(piece, _replantGrid.Value);
      }
      else
      {
        Player player = Player.m_localPlayer;
        if (player == null || !PlantingControls.Active())
          return;

        WriteGrid(piece, new GridStamp
        {
          Origin = _baseAnchor,
          Forward = Facing(player),
          Spacing = Spacing(piece)
        });
      }
    }

    /// <summary>
    /// Saves and restores _replantGrid around the call, so a replant made during another stamped
    /// placement leaves the outer stamp in place.
    /// </summary>
    internal static void PlaceReplant(Player player, Piece piece,
      Vector3 position, Quaternion rotation, GridStamp grid)
    {
      GridStamp? previous = _replantGrid;
      _replantGrid = grid;
      try
      {
        player.PlacePiece(piece, position, rotation, false, false);
      }
      finally
      {
        _replantGrid = previous;
      }
    }

    public static bool On
    {
      get { return _on != null && _on.Value; }
    }

    public static bool Guard
    {
      get { return true; }
    }

    public static bool WholeOnly
    {
      get { return _whole != null && _whole.Value; }
    }

    /// <summary>
    /// The slider value, rounded and passed through PlantGrid.Clamp. It is 1 before Init and after
    /// the reset.
    /// </summary>
    public static int Rows
    {
      get { return Axis(_rows); }
    }

    public static int Columns
    {
      get { return Axis(_columns); }
    }

    // Debug/diagnostic only: returns the persistent ghost pool count after the
    // normal grid sync, without pressing Place.
    public static int GhostsAfterSync(Player player)
    {
      SyncGhosts(player, true);
      return Ghosts.Count;
    }

    /// <summary>
    /// Forces a full sync first, then reports how many clones are active, how many have at least
    /// one enabled renderer, and the nearest and farthest clone distances from the anchor. "0/0"
    /// means no distance was measured.
    /// </summary>
    public static string GhostReport(Player player)
    {
      SyncGhosts(player, true);
      GameObject anchor = player == null ? null : player.m_placementGhost;
      int active = 0;
      int rendered = 0;
      float near = float.MaxValue;
      float far = 0f;
      for (int i = 0; i < Ghosts.Count; i++)
      {
        GameObject g = Ghosts[i];
        if (g == null)
          continue;
        if (g.activeInHierarchy)
          active++;
        var renderers = g.GetComponentsInChildren<Renderer>(true);
        int enabledRenderers = 0;
        for (int r = 0; r < renderers.Length; r++)
          if (renderers[r] != null && renderers[r].enabled)
            enabledRenderers++;
        if (enabledRenderers > 0)
          rendered++;
        if (anchor != null)
        {
          float d = Vector3.Distance(g.transform.position, anchor.transform.position);
          if (d < near) near = d;
          if (d > far) far = d;
        }
      }

      string dist = near == float.MaxValue
        ? "0/0"
        : near.ToString("0.0") + "/" + far.ToString("0.0");
      return "gridGhosts=" + Ghosts.Count + " active=" + active + " rendered="
        + rendered + " dist=" + dist;
    }

    public static void Init(SettingsPage page)
    {
      // The settings must exist before Depends links "whole grid only" to the main toggle, and
      // before any patch can read them.
      _on = page.Toggle("plant_grid", "Grid planting", true);
      _rows = page.Slider("plant_rows", "Rows", 5f, minValue: 1f, maxValue: 10f,
        step: 1f, points: true);
      _columns = page.Slider("plant_columns", "Columns", 5f, minValue: 1f,
        maxValue: 10f, step: 1f, points: true);
      _whole = page.Toggle("plant_whole_grid", "Plant whole grid only",
        false, live: true);

      page.Depends(_whole, _on);
      SeedSupply.Init();
      _harmony = new Harmony("miteren.cyribex.farming.grid");
      _harmony.PatchAll(typeof(Patches));
      GridControls.Init(_harmony);
      PlantingControls.Init(page, _harmony);
      CropReplant.Init(_harmony);
      GiantCrops.Init(page, _harmony);
      LedgerTrack.Patch(_harmony, "farming grid");
      // Reset callback: it clears the clones, the job, the caches and the held object references,
      // and nulls the settings, so On reads false and Rows and Columns read 1 until Init runs
      // again.
      Ledger.Add("farming grid state", delegate
      {
        ClearGhosts();
        GridLines.Clear();
        _job = null;
        _clickSettles = false;
        JobPlants.Clear();
        _recordJob = false;
        _deferredCheck = false;
        _checkPlayer = null;
        _checkPiece = null;
        GhostColliders.Clear();
        Near.Clear();
        _colliderSource = null;
        Heading.Clear();
        _anchorRefusal = PlantRefusal.None;
        _anchorInReach = true;
        _gridRefused = false;
        _gridUnpaid = false;
        _staminaFree = false;
        _costCells = 1;
        _fitCount = 0;
        _snapFacing = Vector3.zero;
        _snapSession = null;
        // No active snap may survive into a new login or a disabled module.
        Array.Clear(SnapSources, 0, SnapMax);
        Array.Clear(SnapPieces, 0, SnapMax);
        Array.Clear(SnapHits, 0, SnapHits.Length);
        _layoutSession = null;
        _replantGrid = null;
        _on = null;
        _whole = null;
        _rows = null;
        _columns = null;
      });
    }

    /// <summary>
    /// Must run after Init, because it writes through _rows and _columns. GridDefaultRules.Migrate
    /// decides from the stored flag and the current values; the flag is then set and saved, and
    /// saving happens only on the first run.
    /// </summary>
    internal static void MigrateDefault(ConfigFile config)
    {
      ConfigEntry<bool> migrated = config.Bind("Migrations",
        "plant_grid_default_5", false,
        "Set once when Rows and Columns moved from 1 to 5.");

      int rows;
      int columns;
      if (GridDefaultRules.Migrate(migrated.Value, Rows, Columns,
        out rows, out columns))
      {
        string error;
        _rows.TrySetLocal(rows, out error);
        _columns.TrySetLocal(columns, out error);
      }

      if (!migrated.Value)
      {
        migrated.Value = true;
        config.Save();
      }
    }

    /// <summary>
    /// Any piece with a WildPlant counts as a crop, as does a Plant with no attach distance. Plants
    /// that attach to something are left to the native placement.
    /// </summary>
    public static bool IsCrop(Piece piece)
    {
      if (piece == null)
        return false;
      if (piece.GetComponent<WildPlant>() != null)
        return true;
      Plant plant = piece.GetComponent<Plant>();
      return plant != null && plant.m_attachDistance <= 0f;
    }

    /// <summary>
    /// Returns the number of cells planted. skipAnchor means the native click already planted cell
    /// 0, so it is skipped. fromPreview means the native code placed nothing and the grid includes
    /// the anchor.
    /// </summary>
    public static int Place(Player player, Piece piece, Vector3 anchor,
      Quaternion rotation, bool skipAnchor, bool fromPreview = false)
    {
      // Reentrance guard: _busy is already set by the outermost call.
      if (_busy || player == null || !IsCrop(piece))
        return 0;

      int n = Fill(piece);
      Vector3 facing = Facing(player);

      // The preview arrays are used only when the ghost and cell count still match the last sync.
      // Otherwise every cell is recomputed with LayoutCell, Snap and Refusal.
      bool usePreview = (skipAnchor || fromPreview)
        && ReferenceEquals(_source, player.m_placementGhost)
        && _plannedCount == n;

      // Clicks from the preview lay out around the aligned anchor.
      Vector3 source = (skipAnchor || fromPreview) ? _baseAnchor : anchor;
      // A direct call seeds the jitter from the anchor rounded to centimetres. For example, an
      // anchor at x 1.234 and z 5.678 gives 123 ^ (568 * 397) = 123 ^ 225496, because * binds
      // tighter than ^.
      if (!skipAnchor && !fromPreview)
        _layoutSeed = Mathf.RoundToInt(anchor.x * 100f)
          ^ Mathf.RoundToInt(anchor.z * 100f) * 397;

      // The hoe is resolved once for the whole grid.
      ItemDrop.ItemData tool = player.GetRightItem();
      // Refreshes the ghost colliders and nearby characters used by the per-cell checks before any
      // cell is tested.
      Prepare(player);
      _busy = true;
      int placed = 0;
      int handled = 0;
      try
      {
        for (int i = 0; i < n; i++)
        {
          if (Spots[i].Anchor && skipAnchor)
            continue;

          // Leave the remaining cells to the paced deferred job.
          if (GridBatchRules.Defers(usePreview, handled))
          {
            Defer(player, piece, tool, i, n, facing);
            break;
          }

          Vector3 pos = usePreview
            ? PreviewPositions[i]
            : LayoutCell(piece, source, facing, Spots[i]);
          // Row * 10 + Column gives each cell its own sample index while Column stays below 10.
          // For example, row 2 and column 3 give 23.
          Quaternion rot = usePreview
            ? PreviewRotations[i]
            : LayoutRotation(piece, rotation, Spots[i].Row * 10 + Spots[i].Column);

          // Preview is authoritative for validity; a fresh direct call keeps
          // the original per-cell check for any other entry path.
          PlantRefusal refusal = usePreview
            ? (PreviewFits[i]
              ? PlantRefusal.None
              : (PreviewRefusals[i] == PlantRefusal.None ? PlantRefusal.Invalid : PreviewRefusals[i]))
            : (Snap(ref pos)
              ? Refusal(player, piece, pos, anchor, Spots[i].Anchor)
              : PlantRefusal.NoGround);
          if (refusal == PlantRefusal.None
            && WildPlants.CanPlace(piece, pos, rot))
          {
            handled++;
            // The attack flag goes to PlacePiece only for the first cell of a click the native
            // code did not place, so each click passes it at most once.
            PlantOutcome outcome = PlantOne(player, piece, tool, pos, rot, skipAnchor,
              !skipAnchor && placed == 0);
            // Stopped ends the pass without counting the cell. Last counts the cell and then ends
            // the pass, because the tool broke on it.
            if (outcome == PlantOutcome.Stopped)
              break;
            placed++;
            if (outcome == PlantOutcome.Last)
              break;
          }
        }
      }
      finally
      {
        _busy = false;
      }
      return placed;
    }

    /// <summary>
    /// Plants one cell and pays for it. The order is fixed: check the tool, check seeds and
    /// stamina, place, consume resources, use stamina, then wear the tool.
    /// </summary>
    static PlantOutcome PlantOne(Player player, Piece piece,
      ItemDrop.ItemData tool, Vector3 pos, Quaternion rotation,
      bool reserveAnchor, bool attack)
    {
      // The previous plant may have used up the tool.
      if (!ToolHolds(player, tool, reserveAnchor))
        return PlantOutcome.Stopped;

      // Seed and stamina, per crop.
      if (!CanPay(player, piece, reserveAnchor))
      {
        // The stamina bar flashes only when seeds are present, so the flash points at stamina as
        // the thing that is missing.
        if (HasSeeds(player, piece, reserveAnchor)
          && Hud.instance != null)
          Hud.instance.StaminaBarEmptyFlash();
        return PlantOutcome.Stopped;
      }

      // Marks the placement as cheated when the inventory reports the resources as cheated or a
      // no-cost cheat is on, unless cheat checks are bypassed.
      bool cheat = (player.GetInventory()
        .ItemCheated(piece.m_resources, -1, true)
        || player.NoCostCheat())
        && !PlayerProfile.s_bypassCheatChecks;

      player.PlacePiece(piece, pos, rotation, attack, cheat);

      // Free-build keys empty the recipe's cost.
      if (!Free(player, piece))
        player.ConsumeResources(piece.m_resources, 0, -1, 1);

      // Only the outcome of this call counts: the stamina cost comes from Charge, and Wear applies
      // durability loss and may raise the build skill.
      player.UseStamina(Charge(player));
      Wear(player, tool);

      bool spent = tool != null
        && ToolRules.Broken(tool.m_shared.m_useDurability, tool.m_durability);
      return spent ? PlantOutcome.Last : PlantOutcome.Planted;
    }

    // Queues the unstarted remainder of the grid.
    static void Defer(Player player, Piece piece, ItemDrop.ItemData tool,
      int from, int n, Vector3 facing)
    {
      int count = 0;
      for (int i = from; i < n; i++)
        if (!Spots[i].Anchor && PreviewFits[i])
          count++;
      if (count == 0)
        return;

      _job = new Job
      {
        Player = player,
        Piece = piece,
        Tool = tool,
        Stamp = new GridStamp
        {
          Origin = _baseAnchor,
          Forward = facing,
          Spacing = Spacing(piece)
        },
        Positions = new Vector3[count],
        Rotations = new Quaternion[count]
      };
      int k = 0;
      for (int i = from; i < n; i++)
      {
        if (Spots[i].Anchor || !PreviewFits[i])
          continue;
        _job.Positions[k] = PreviewPositions[i];
        _job.Rotations[k] = PreviewRotations[i];
        k++;
      }
    }

    /// <summary>
    /// Each call advances the deferred job by at most GridBatchRules.FramePlacements steps, and
    /// does nothing while another grid pass is busy.
    /// </summary>
    internal static void StepJob(Player player)
    {
      Job job = _job;
      if (job == null || player != Player.m_localPlayer || _busy)
        return;

      // A new held tool, piece or avatar cancels the remaining queue so
      // nothing is placed retroactively.
      if (GridBatchRules.JobEnds(
        job.Player == null || job.Player != player,
        player.IsDead(),
        !ReferenceEquals(player.GetRightItem(), job.Tool),
        job.Piece == null))
      {
        EndJob();
        return;
      }

      // While the job runs, each new crop takes the click's stamp, is recorded in JobPlants and
      // blocks reentry. Everything is restored in the finally block even if a step throws.
      GridStamp? previous = _replantGrid;
      _replantGrid = job.Stamp;
      _busy = true;
      _recordJob = true;
      try
      {
        job.Next = GridBatchRules.Step(job.Next, job.Positions.Length,
          GridBatchRules.FramePlacements, JobFitsCall, JobPlantCall);
      }
      finally
      {
        _replantGrid = previous;
        _busy = false;
        _recordJob = false;
      }

      // The job ends once Next passes the last entry, which clears JobPlants with it.
      if (job.Next >= job.Positions.Length)
        EndJob();
    }

    static void EndJob()
    {
      _job = null;
      JobPlants.Clear();
    }

    /// <summary>
    /// Snaps the stored position to the terrain again, since the ground may have changed since the
    /// click, and writes the snapped height back so that JobPlant plants at it.
    /// </summary>
    static bool JobFits(int i)
    {
      Job job = _job;
      Vector3 point = job.Positions[i];
      PlantRefusal refusal = Recheck(job.Player, job.Piece, ref point);
      job.Positions[i] = point;
      return refusal == PlantRefusal.None
        && WildPlants.CanPlace(job.Piece, point, job.Rotations[i]);
    }

    static PlantOutcome JobPlant(int i)
    {
      Job job = _job;
      return PlantOne(job.Player, job.Piece, job.Tool,
        job.Positions[i], job.Rotations[i], false, false);
    }

    /// <summary>
    /// The point serves as its own anchor and reach is not limited, so the deferred check ignores
    /// how far the player has walked since the click.
    /// </summary>
    static PlantRefusal Recheck(Player player, Piece piece, ref Vector3 pos)
    {
      if (!Snap(ref pos))
        return PlantRefusal.NoGround;
      _deferredCheck = true;
      try
      {
        return Refusal(player, piece, pos, pos, false);
      }
      finally
      {
        _deferredCheck = false;
      }
    }

    // Only bodies already planted by this job may be seen through. Decorative
    // and unrelated pieces remain ordinary obstructions for every ring crop.
    static bool FromJob(Component hit)
    {
      if (!_deferredCheck || JobPlants.Count == 0 || hit == null)
        return false;
      Piece piece = hit as Piece ?? hit.GetComponentInParent<Piece>();
      return piece != null && JobPlants.Contains(piece);
    }

    static float PlaceDurability(Player player, ItemDrop.ItemData tool)
    {
      return player.GetPlaceDurability(tool) * Game.m_durabilityRate;
    }

    /// <summary>
    /// A missing tool never stops planting. Only the anchor reservation asks the tool to hold one
    /// placement's durability; every other cell passes a cost of 0.
    /// </summary>
    static bool ToolHolds(Player player, ItemDrop.ItemData tool,
      bool reserveAnchor)
    {
      if (tool == null || tool.m_shared == null)
        return true;

      float cost = reserveAnchor ? PlaceDurability(player, tool) : 0f;
      return ToolRules.Holds(tool.m_shared.m_useDurability,
        tool.m_durability, cost);
    }

    // Tool wear and build skill gain for one placement.
    static void Wear(Player player, ItemDrop.ItemData tool)
    {
      if (tool != null && tool.m_shared != null
        && tool.m_shared.m_useDurability)
      {
        tool.m_durability -= PlaceDurability(player, tool);
      }

      Skills.SkillType skill = player.m_buildPieces == null
        ? Skills.SkillType.None
        : player.m_buildPieces.m_skill;
      if (skill != Skills.SkillType.None
        && ToolRules.RaisesSkill(ref player.m_buildRemoveDebt))
        player.RaiseSkill(skill, 1f);
    }

    static int Axis(Setting<float> s)
    {
      return s == null ? 1 : PlantGrid.Clamp((int)Math.Round(s.Value));
    }

    /// <summary>
    /// Fills Spots and returns the cell count. While the grid is off, the layout shrinks to one
    /// cell, and a null Spread setting counts as off.
    /// </summary>
    static int Fill(Piece piece)
    {
      Plant plant = piece.GetComponent<Plant>();
      float spacing = PlantingRules.CellSpacing(
        PlantGrid.Spacing(plant == null ? 0f : plant.m_growRadius,
          piece.m_blockRadius),
        PlantingControls.Spread != null && PlantingControls.Spread.Value);

      // Off is one preview cell.
      int rows = On ? Rows : 1;
      int columns = On ? Columns : 1;

      return PlantGrid.Fill(rows, columns, spacing, Spots);
    }

    /// <summary>
    /// A snap facing is honoured only for the ghost it was computed on. A squared length above 0.5
    /// accepts any unit heading and rejects the zero vector that marks "none".
    /// </summary>
    static Vector3 Facing(Player player)
    {
      if (ReferenceEquals(_snapSession, player.m_placementGhost)
        && _snapFacing.sqrMagnitude > 0.5f)
        return _snapFacing;

      float x;
      float z;
      Heading.Direction(out x, out z);
      return new Vector3(x, 0f, z);
    }

    /// <summary>
    /// The height is copied from the anchor, and callers snap it to the terrain afterwards.
    /// </summary>
    static Vector3 Cell(Vector3 anchor, Vector3 facing, PlantSpot spot)
    {
      float x;
      float z;
      PlantGrid.World(anchor.x, anchor.z, facing.x, facing.z,
        spot.Right, spot.Forward, out x, out z);
      return new Vector3(x, anchor.y, z);
    }

    internal static void PrepareReplant(Player player)
    {
      Prepare(player);
    }

    /// <summary>
    /// The same spacing as Fill uses, except that Spread is read without a null check.
    /// </summary>
    static float Spacing(Piece piece)
    {
      Plant plant = piece.GetComponent<Plant>();
      return PlantingRules.CellSpacing(
        PlantGrid.Spacing(plant == null ? 0f : plant.m_growRadius,
          piece.m_blockRadius),
        PlantingControls.Spread.Value);
    }

    /// <summary>
    /// With Spread on, each cell is moved by a deterministic offset from _layoutSeed and its cell
    /// index. For example, if the samples are 0.25 and 0.5 with a limit of 0.4, the angle is π/2
    /// and the distance is 0.2, giving an offset of (0, 0, 0.2).
    /// </summary>
    static Vector3 LayoutCell(Piece piece, Vector3 anchor, Vector3 facing,
      PlantSpot spot)
    {
      Vector3 c = Cell(anchor, facing, spot);
      if (!PlantingControls.Spread.Value)
        return c;
      Plant plant = piece.GetComponent<Plant>();
      float limit = PlantingRules.Spread(PlantGrid.Spacing(
        plant == null ? 0f : plant.m_growRadius, piece.m_blockRadius));
      int cell = spot.Row * 10 + spot.Column;
      float angle = PlantingRules.Sample(_layoutSeed, cell, 1) * Mathf.PI * 2f;
      float distance = PlantingRules.Sample(_layoutSeed, cell, 2) * limit;
      return c + new Vector3(Mathf.Cos(angle) * distance, 0f,
        Mathf.Sin(angle) * distance);
    }

    /// <summary>
    /// With Turn on, the yaw comes from sample 3 for the cell. Otherwise the given rotation's yaw
    /// is kept, and tilt is added only when PlantingRules.Tilts allows it for the spread setting
    /// and the ground-only flags.
    /// </summary>
    static Quaternion LayoutRotation(Piece piece, Quaternion rotation, int cell)
    {
      bool turn = PlantingControls.Rotation.Value;
      var yaw = turn
        ? PlantingRules.Sample(_layoutSeed, cell, 3) * 360f
        : rotation.eulerAngles.y;
      var ground = piece.m_groundOnly || piece.m_groundPiece
        || piece.m_cultivatedGroundOnly;
      if (!PlantingRules.Tilts(PlantingControls.Spread.Value, ground))
        return turn
          ? Quaternion.Euler(0f, yaw, 0f)
          : rotation;
      return Quaternion.Euler(PlantingRules.Tilt(_layoutSeed, cell, 0),
        yaw,
        PlantingRules.Tilt(_layoutSeed, cell, 1));
    }

    // When the Hud is showing a requirement for a selected grid-enabled crop,
    // the ghost cells it wants to plant. Exactly one otherwise.
    static int CostCells(Piece piece)
    {
      Player player = Player.m_localPlayer;
      if (piece == null
        || player == null
        || !On
        || !IsCrop(piece)
        || Hud.IsPieceSelectionVisible())
        return 1;

      // The multiplier applies only to the ghost this grid was built for, and only while the Hud
      // describes the piece that is actually selected.
      GameObject ghost = player.m_placementGhost;
      if (ghost == null
        || !ReferenceEquals(_source, ghost)
        || player.GetSelectedPiece() != piece)
        return 1;

      // The resource summary must match what one click asks the basket for.
      return PlantingRules.CostCells(_plannedCount, _fitCount);
    }

    // The crop a collider belongs to, and the piece it was planted as.
    static Component SnapCrop(Collider hit, out Piece piece)
    {
      // A Plant takes precedence over a Pickable. A pickable without its own Piece asks
      // CropReplant.Source for the piece it was planted as.
      Plant plant = hit.GetComponentInParent<Plant>();
      Pickable pickable = plant == null ? hit.GetComponentInParent<Pickable>() : null;
      Component crop = plant != null ? plant : pickable;
      piece = crop == null
        ? null
        : crop.GetComponent<Piece>() ?? CropReplant.Source(pickable);
      return crop;
    }

    /// <summary>
    /// A crop with a stamp reports its stored spacing, and one without a stamp reports the spacing
    /// computed for its piece.
    /// </summary>
    static float ExistingSpacing(Component source, Piece piece)
    {
      GridStamp stamp = ReadGrid(source);
      return stamp.Spacing > 0f ? stamp.Spacing : Spacing(piece);
    }

    /// <summary>
    /// Slightly less than the crop's nominal spacing (0.05 less), so a neighbour exactly one
    /// spacing away does not count as overlapping.
    /// </summary>
    static float Clearance(Piece piece)
    {
      Plant plant = piece.GetComponent<Plant>();
      return PlantGrid.Spacing(plant == null ? 0f : plant.m_growRadius,
        piece.m_blockRadius) - 0.05f;
    }

    // Collects nearby crops that may serve as a snap reference.
    static int SnapNeighbors(Vector3 anchor, float spacing, Piece piece,
      GameObject ghost)
    {
      if (_snapMask == 0)
        _snapMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default",
          "Default_small");

      int hits = Physics.OverlapSphereNonAlloc(anchor, spacing * 3.2f,
        SnapHits, _snapMask);
      int count = 0;
      for (int i = 0; i < hits && count < SnapMax; i++)
      {
        Piece other;
        Component crop = SnapCrop(SnapHits[i], out other);
        if (crop == null
          || other == null
          || other.gameObject == ghost
          || !PlantingRules.Snaps(other.m_name == piece.m_name, spacing,
            ExistingSpacing(crop, other)))
          continue;

        bool seen = false;
        for (int k = 0; k < count && !seen; k++)
          seen = SnapSources[k] == crop;
        if (seen)
          continue;

        Vector3 at = crop.transform.position;
        SnapSources[count] = crop;
        SnapPieces[count] = other;
        SnapX[count] = at.x;
        SnapZ[count] = at.z;
        count++;
      }
      return count;
    }

    // Moves the anchor ghost onto the grid of the nearest planted crop (or
    // the world grid) and returns whether it moved.
    static bool AlignAnchor(Player player, Piece piece, GameObject ghost)
    {
      // A new ghost starts a new layout session with a fresh seed. Moving the same ghost keeps its
      // jitter stable.
      if (_layoutSession != ghost)
      {
        _layoutSession = ghost;
        _layoutSeed = ghost.GetInstanceID() ^ ++_layoutRevision * 397;
      }

      // The snap state is reset on every call, so a facing from an earlier frame cannot outlive a
      // move away from all crops.
      _snapFacing = Vector3.zero;
      _snapSession = ghost;
      _snapped = false;
      Heading.Read(ghost.transform.eulerAngles.y);
      Vector3 anchor = ghost.transform.position;
      Vector3 facing = Facing(player);

      if (PlantingControls.Snapping.Value)
      {
        float spacing = Spacing(piece);
        int count = SnapNeighbors(anchor, spacing, piece, ghost);
        // Only crops within two spacings can be the reference. For example, a spacing of 1 m gives
        // a squared limit of 4, so a crop 2.1 m away is ignored.
        float best = spacing * spacing * 4f;
        int nearest = -1;
        for (int i = 0; i < count; i++)
        {
          float d = (SnapSources[i].transform.position - anchor).sqrMagnitude;
          if (d < best)
          {
            best = d;
            nearest = i;
          }
        }

        if (nearest >= 0)
        {
          Component source = SnapSources[nearest];
          GridStamp stamp = ReadGrid(source);
          Vector3 origin = source.transform.position;
          Vector3 row = Vector3.zero;
          float rowDistance = float.MaxValue;
          // The row direction is taken from the closest other crop with the same name. Offsets
          // under 0.1 m are skipped as the same spot.
          for (int i = 0; i < count; i++)
          {
            if (i == nearest || SnapPieces[i].m_name != SnapPieces[nearest].m_name)
              continue;
            Vector3 offset = SnapSources[i].transform.position - origin;
            offset.y = 0f;
            float d = offset.sqrMagnitude;
            if (d < 0.01f || d >= rowDistance)
              continue;
            rowDistance = d;
            row = offset;
          }

          _snapped = true;
          _snapFrom = origin;
          float x;
          float z;
          float fx;
          float fz;
          // A crop with no row neighbour can be snapped freely around, on any heading, while the
          // alternate place button is held.
          if (PlantingRules.Alone(rowDistance == float.MaxValue
              ? float.MaxValue
              : Mathf.Sqrt(rowDistance), spacing)
            && AltPlacement()
            && PlantingRules.FreeSnap(anchor.x, anchor.z, origin.x, origin.z,
              spacing, out x, out z, out fx, out fz))
          {
            facing = new Vector3(fx, 0f, fz);
            _snapFacing = facing;
            anchor.x = x;
            anchor.z = z;
          }
          else
          {
            // The stored stamp is preferred: with matching spacing its origin and heading are
            // used, with a different spacing only its heading is used. An unstamped reference
            // whose row neighbour is two or more spacings away gives no heading.
            if (PlantingRules.SameSpacing(spacing, stamp.Spacing))
            {
              origin = stamp.Origin;
              row = stamp.Forward;
            }
            else if (stamp.Spacing > 0f)
            {
              row = stamp.Forward;
            }
            else if (rowDistance >= spacing * spacing * 4f)
            {
              row = Vector3.zero;
            }

            row.y = 0f;
            if (row.sqrMagnitude > 0.0001f)
            {
              PlantingRules.Heading(facing.x, facing.z, row.x, row.z,
                out fx, out fz);
              facing = new Vector3(fx, 0f, fz);
            }

            // The anchor is pushed to a free lattice point clear of the known neighbours. The
            // facing is then turned so the whole rows-by-columns grid avoids them, using one cell
            // when the grid is off.
            float clearance = Clearance(piece);
            PlantingRules.SnapFree(anchor.x, anchor.z, origin.x, origin.z,
              facing.x, facing.z, spacing, SnapX, SnapZ, count, clearance,
              out x, out z);
            anchor.x = x;
            anchor.z = z;
            PlantingRules.TurnAway(x, z, facing.x, facing.z,
              On ? Rows : 1, On ? Columns : 1, spacing, SnapX, SnapZ, count,
              clearance, out fx, out fz);
            facing = new Vector3(fx, 0f, fz);
            _snapFacing = facing;
          }
        }
        else if (PlantingControls.WorldGrid != null
          && PlantingControls.WorldGrid.Value)
        {
          float x;
          float z;
          PlantingRules.Snap(anchor.x, anchor.z, 0f, 0f, facing.x, facing.z,
            spacing, out x, out z);
          anchor.x = x;
          anchor.z = z;
        }
      }

      // Cell 0 receives the same spread jitter and terrain snap as the other cells. If no
      // heightmap is found, the ghost is left untouched and false is returned.
      _baseAnchor = anchor;
      Vector3 cell = LayoutCell(piece, anchor, facing, new PlantSpot(0, 0, 0f, 0f));
      if (!Snap(ref cell))
        return false;

      // Reports a move only above a squared distance of 1e-6, so a ghost that is already aligned
      // does not trigger a recheck of the native status.
      bool moved = (ghost.transform.position - cell).sqrMagnitude > 1e-06f;
      Quaternion rotation = LayoutRotation(piece, ghost.transform.rotation, 0);
      ghost.transform.SetPositionAndRotation(cell, rotation);
      Heading.Wrote(rotation.eulerAngles.y);
      return moved;
    }

    static bool AltPlacement()
    {
      return ZInput.GetButton("AltPlace")
        || (ZInput.IsGamepadActive() && ZInput.GetButton("JoyAltPlace"));
    }

    /// <summary>
    /// Uses the terrain heightmap only, so pieces and buildings do not lift the point.
    /// </summary>
    internal static bool Snap(ref Vector3 point)
    {
      Heightmap map = Heightmap.FindHeightmap(point);
      float height;
      if (map == null || !map.GetWorldHeight(point, out height))
        return false;
      point.y = height;
      return true;
    }

    /// <summary>
    /// The placement rules are checked first, and growth health is checked only when placement
    /// passes.
    /// </summary>
    public static PlantRefusal Refusal(Player player, Piece piece,
      Vector3 point, Vector3 anchor, bool limitReach)
    {
      PlantRefusal refusal = PlantFitRules.Place(
        Site(player, piece, point, anchor, limitReach));
      if (refusal != PlantRefusal.None)
        return refusal;
      return Health(piece.GetComponent<Plant>(), point);
    }

    public static PlantRefusal RefusalAtGhost(Player player)
    {
      GameObject ghost = player == null ? null : player.m_placementGhost;
      Piece piece = ghost == null ? null : ghost.GetComponent<Piece>();
      if (piece == null)
        return PlantRefusal.Unsupported;

      Prepare(player);
      Vector3 at = ghost.transform.position;
      return Refusal(player, piece, at, at, true);
    }

    /// <summary>
    /// Gathers every input PlantFitRules.Place needs at the point. Reach is measured from the eye
    /// when it exists and from the body otherwise.
    /// </summary>
    static PlaceSite Site(Player player, Piece piece, Vector3 point,
      Vector3 anchor, bool limitReach)
    {
      Heightmap map = Heightmap.FindHeightmap(point);
      bool ground = map != null;
      Heightmap.Biome biome = ground
        ? map.GetBiome(point, 0.02f, false)
        : Heightmap.Biome.None;
      Vector3 eye = player.m_eye != null
        ? player.m_eye.position
        : player.transform.position;

      return new PlaceSite
      {
        GroundOnly = piece.m_groundOnly || piece.m_groundPiece,
        CultivatedGroundOnly = piece.m_cultivatedGroundOnly,
        VegetationGroundOnly = piece.m_vegetationGroundOnly,
        OnlyInBiome = (int)piece.m_onlyInBiome,
        AllowedInDeepSnow = piece.m_allowedInDeepSnow,
        RequireDeepSnow = piece.m_requireDeepSnow,
        NoInWater = piece.m_noInWater,
        NotOnTiltingSurface = piece.m_notOnTiltingSurface,
        NotOnFloor = piece.m_notOnFloor,
        InCeilingOnly = piece.m_inCeilingOnly,
        AllowedInDungeons = piece.m_allowedInDungeons,
        OnlyInTeleportArea = piece.m_onlyInTeleportArea,
        NeedsCrosshair = piece.m_waterPiece
          || piece.m_noClipping
          || piece.m_mustConnectTo != null
          || piece.GetComponent<StationExtension>() != null,
        HasGround = ground,
        Covered = Covered(player, piece, point),
        Cultivated = ground && map.IsCultivated(point),
        AshlandsGround = biome == Heightmap.Biome.AshLands,
        VegetationMask = ground && piece.m_vegetationGroundOnly
          ? map.GetVegetationMask(point)
          : 0f,
        Biome = (int)biome,
        PlayerInDeepNorth = player.GetCurrentBiome() == Heightmap.Biome.DeepNorth,
        SnowDepth = ground ? map.GetCultivationMask(point) : 0f,
        DeepSnowBuildHeight = player.m_deepSnowBuildHeight,
        LiquidLevel = Floating.GetLiquidLevel(point, 0f, LiquidType.All),
        GroundY = point.y,
        NormalY = GroundNormalY(point),
        Interior = player.InInterior(),
        InteriorOverride = InteriorOverride(),
        DungeonBuildKey = ZoneSystem.instance != null
          && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DungeonBuild),
        InTeleportArea = piece.m_onlyInTeleportArea
          && EffectArea.IsPointInsideArea(point, EffectArea.Type.Teleport, 0f) != null,
        NoBuildLocation = Location.IsInsideNoBuildLocation(point),
        WardAccess = PrivateArea.CheckAccess(point, 0f, false, false),
        PlayerInTheWay = CharacterInTheWay(point, anchor),
        BlockingPieceNear = Blocked(piece, point),
        Distance = Vector3.Distance(eye, point),
        Reach = player.m_maxPlaceDistance + piece.m_extraPlacementDistance,
        LimitReach = limitReach
      };
    }

    // Whether a plant would grow here: biome, ground, temperature, sun,
    // space and attachment.
    public static PlantRefusal Health(Plant plant, Vector3 point)
    {
      // A piece without a Plant has no growth rules, so it passes.
      if (plant == null)
        return PlantRefusal.None;

      Heightmap map = Heightmap.FindHeightmap(point);
      bool ground = map != null;
      Heightmap.Biome biome = ground
        ? map.GetBiome(point, 0.02f, false)
        : Heightmap.Biome.None;

      // The first pass leaves the physics-based facts neutral (no roof, room to grow, no
      // attachment), so that cheap biome, ground and temperature refusals return before any
      // raycast or overlap runs.
      GrowSite site = new GrowSite
      {
        HasGround = ground,
        Biome = (int)biome,
        PlantBiome = (int)plant.m_biome,
        NeedCultivated = plant.m_needCultivatedGround,
        Cultivated = ground && map.IsCultivated(point),
        HotGround = biome == Heightmap.Biome.AshLands,
        ColdGround = biome == Heightmap.Biome.DeepNorth
          || biome == Heightmap.Biome.Mountain,
        TolerateHeat = plant.m_tolerateHeat,
        TolerateCold = plant.m_tolerateCold,
        Roof = false,
        GrowSpace = true,
        NeedsAttach = false,
        HasAttach = false
      };
      // Shielding only matters on ground that is too hot or too cold for the plant, and only then
      // is the shield query made.
      site.Shielded = ground
        && ((site.HotGround && !site.TolerateHeat)
          || (site.ColdGround && !site.TolerateCold))
        && ShieldGenerator.IsInsideShield(point);

      PlantRefusal refusal = PlantFitRules.Health(site);
      if (refusal != PlantRefusal.None)
        return refusal;

      // The roof, space and attachment probes run in sequence, and each is skipped once an earlier
      // one has already failed.
      site.Roof = !PlantTuning.SkipsSun(plant) && HasRoof(point);
      if (!site.Roof)
        site.GrowSpace = PlantTuning.SkipsSpace(plant) || HasGrowSpace(plant, point);
      site.NeedsAttach = plant.m_attachDistance > 0f;

      Vector3 attachPosition = default;
      Vector3 attachNormal = default;
      Quaternion attachRotation = default;
      if (!site.Roof && site.GrowSpace && site.NeedsAttach)
        site.HasAttach = plant.GetClosestAttachPosRot(point,
          ref attachPosition, ref attachRotation, ref attachNormal);

      return PlantFitRules.Health(site);
    }

    static bool HasRoof(Vector3 point)
    {
      if (_roofMask == 0)
        _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
      // Any hit within 100 m straight up on these layers counts as a roof.
      return Physics.Raycast(point, Vector3.up, 100f, _roofMask);
    }

    // Whether the line of sight to the cell is blocked by something other
    // than the ground itself.
    static bool Covered(Player player, Piece piece, Vector3 point)
    {
      Vector3 target = point + Vector3.up * 0.02f;
      // A deferred check probes from straight above the cell, because the camera may have moved
      // since the click. A live check probes from the camera, then the eye, then a point 1.6 m
      // above the body.
      Vector3 from = _deferredCheck
        ? point + Vector3.up * GridBatchRules.ProbeHeight
        : GameCamera.instance != null
          ? GameCamera.instance.transform.position
          : player.m_eye != null
            ? player.m_eye.position
            : player.transform.position + Vector3.up * 1.6f;

      Vector3 ray = target - from;
      float length = ray.magnitude;
      if (length < 0.01f)
        return false;

      Vector3 direction = ray / length;
      RaycastHit hit;
      // The ray runs 0.3 m past the target so that it can reach the ground at the cell.
      bool struck = Physics.Raycast(from, direction, out hit, length + 0.3f,
          player.m_placeRayMask)
        && hit.collider != null;
      // Fast path: if the first hit cannot be looked through, it decides the result. Otherwise
      // every hit is scanned, because RaycastNonAlloc returns hits in no particular order, and the
      // nearest one that cannot be skipped is used.
      if (!struck || (!SeenThrough(piece, hit.collider) && !FromJob(hit.collider)))
        return PlantFitRules.RayCovered(struck,
          struck && hit.collider.GetComponent<Heightmap>() != null);

      int hits = Physics.RaycastNonAlloc(from, direction, RayHits,
        length + 0.3f, player.m_placeRayMask);
      int nearest = -1;
      for (int i = 0; i < hits; i++)
      {
        Collider c = RayHits[i].collider;
        if (c == null || SeenThrough(piece, c) || FromJob(c))
          continue;
        if (nearest < 0 || RayHits[i].distance < RayHits[nearest].distance)
          nearest = i;
      }

      return PlantFitRules.RayCovered(nearest >= 0,
        nearest >= 0 && RayHits[nearest].collider.GetComponent<Heightmap>() != null);
    }

    static bool SeenThrough(Piece piece, Collider hit)
    {
      // Only wild plants can see through others, and then only through other wild plants, as
      // PlantSpacingRules decides.
      if (piece.GetComponent<WildPlant>() == null)
        return false;

      WildPlant wild = hit.GetComponentInParent<WildPlant>();
      Piece other = wild == null ? null : wild.GetComponent<Piece>();
      return PlantSpacingRules.SeesThrough(true, wild != null,
        other != null && other.m_name == piece.m_name);
    }

    static void Prepare(Player player)
    {
      GameObject ghost = player == null
        ? null
        : player.m_placementGhost;

      // Collider list for the penetration tests. Triggers, disabled colliders, the ghost's root
      // collider and non-convex mesh colliders are left out; ComputePenetration needs convex mesh
      // colliders.
      if (!ReferenceEquals(ghost, _colliderSource))
      {
        _colliderSource = ghost;
        GhostColliders.Clear();
        if (ghost != null)
        {
          Scratch.Clear();
          ghost.GetComponentsInChildren(Scratch);
          for (int i = 0; i < Scratch.Count; i++)
          {
            Collider c = Scratch[i];
            if (c == null || c.isTrigger || !c.enabled
              || c.gameObject == ghost)
              continue;
            MeshCollider mesh = c as MeshCollider;
            if (mesh != null && !mesh.convex)
              continue;
            GhostColliders.Add(c);
          }
          Scratch.Clear();
        }
      }

      // Characters within 30 m are collected again on every call, because they move between
      // frames.
      Near.Clear();
      if (player == null)
        return;
      List<Character> all = Character.GetAllCharacters();
      Vector3 at = player.transform.position;
      for (int i = 0; i < all.Count; i++)
      {
        if (all[i] != null && Vector3.Distance(all[i].transform.position, at)
          < 30f)
          Near.Add(all[i]);
      }
    }

    // A player, creature or loot sphere between the clicked Spot and another
    // sibling must spoil that sibling.  Compare the complete collider
    // footprint, not just one centre ray, and sweep it from anchor to target.
    static bool CharacterInTheWay(Vector3 point, Vector3 anchor)
    {
      // Deferred checks skip this test, since the characters near the cell at click time no longer
      // matter.
      if (_deferredCheck || GhostColliders.Count == 0
        || Near.Count == 0)
        return false;

      // The ghost's colliders are shifted by the offset from the anchor to the cell, so each cell
      // is tested with the anchor's real footprint.
      Vector3 delta = point - anchor;
      for (int i = 0; i < Near.Count; i++)
      {
        Character who = Near[i];
        if (who == null)
          continue;
        CapsuleCollider capsule = who.GetCollider();
        if (capsule == null)
          continue;

        Vector3 span = who.transform.position - point;
        span.y = 0f;
        // A squared distance of 25 skips characters more than 5 m away horizontally before any
        // penetration test is made.
        if (span.sqrMagnitude > 25f)
          continue;

        for (int c = 0; c < GhostColliders.Count; c++)
        {
          Collider probe = GhostColliders[c];
          Vector3 unused;
          float depth;
          if (probe != null
            && Physics.ComputePenetration(probe,
              probe.transform.position + delta,
              probe.transform.rotation,
              capsule,
              capsule.transform.position,
              capsule.transform.rotation,
              out unused, out depth))
            return true;
        }
      }
      return false;
    }
    static bool InteriorOverride()
    {
      return EnvMan.instance != null
        && EnvMan.instance.CheckInteriorBuildingOverride();
    }

    // Ground normal from a horizontal height gradient.
    static float GroundNormalY(Vector3 point)
    {
      float xp, xn, zp, zn;

      // Samples the terrain 1 m to each side. If any sample falls off the heightmap, the ground
      // counts as flat (normal y of 1).
      if (!Height(point.x + 1f, point.y, point.z, out xp)
        || !Height(point.x - 1f, point.y, point.z, out xn)
        || !Height(point.x, point.y, point.z + 1f, out zp)
        || !Height(point.x, point.y, point.z - 1f, out zn))
        return 1f;
      return GridFitRules.NormalY(xp, xn, zp, zn, 1f);
    }

    static bool Height(float x, float y, float z, out float height)
    {
      Vector3 probe = new Vector3(x, y, z);
      Heightmap map = Heightmap.FindHeightmap(probe);
      height = 0f;
      return map != null && map.GetWorldHeight(probe, out height);
    }

    static bool HasGrowSpace(Plant plant, Vector3 point)
    {
      if (_spaceMask == 0)
        _spaceMask = LayerMask.GetMask("Default", "static_solid",
          "Default_small", "piece", "piece_nonsolid");

      // Crops from the job are ignored. GridFitRules.GrowSpaceBlocked decides, from whether the
      // hit is a plant and whether it is healthy, if the hit takes the space.
      int hits = Physics.OverlapSphereNonAlloc(point, plant.m_growRadius,
        SpaceHits, _spaceMask);
      for (int i = 0; i < hits; i++)
      {
        if (FromJob(SpaceHits[i]))
          continue;
        Plant other = SpaceHits[i].GetComponent<Plant>();
        if (GridFitRules.GrowSpaceBlocked(other != null,
          other != null && other.GetStatus() == Plant.Status.Healthy))
          return false;
      }

      // Plants with a vine radius also refuse any Vine within that radius.
      if (plant.m_growRadiusVines > 0f)
      {
        hits = Physics.OverlapSphereNonAlloc(point, plant.m_growRadiusVines,
          SpaceHits, _spaceMask);
        for (int i = 0; i < hits; i++)
        {
          if (!FromJob(SpaceHits[i]) && SpaceHits[i].GetComponentInParent<Vine>() != null)
            return false;
        }
      }

      return true;
    }

    static bool Blocked(Piece piece, Vector3 point)
    {
      // Pieces without a block radius or blocking list are never blocked.
      if (piece.m_blockRadius <= 0f || piece.m_blockingPieces == null
        || piece.m_blockingPieces.Count == 0)
        return false;

      if (_pieceMask == 0)
        _pieceMask = LayerMask.GetMask("piece");

      int hits = Physics.OverlapSphereNonAlloc(point, piece.m_blockRadius,
        SpaceHits, _pieceMask);
      bool planted = piece.GetComponent<WildPlant>() != null;
      for (int i = 0; i < hits; i++)
      {
        Piece other = SpaceHits[i].GetComponentInParent<Piece>();
        if (other == null || other == piece || FromJob(other))
          continue;
        // A wild plant only owns bodies whose centres are inside its own
        // growth footprint.
        if (planted && !PlantGrid.BlocksCentre(
          Vector3.Distance(point, other.transform.position), piece.m_blockRadius))
          continue;
        for (int b = 0; b < piece.m_blockingPieces.Count; b++)
        {
          Piece block = piece.m_blockingPieces[b];
          if (block != null && block.m_name == other.m_name)
            return true;
        }
      }
      return false;
    }

    // No placement cost, or the piece's free-build global key is set.
    static bool Free(Player player, Piece piece)
    {
      if (player.m_noPlacementCost)
        return true;
      return ZoneSystem.instance != null
        && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
    }

    /// <summary>
    /// Checks every positive requirement. The inventory count and the direct supply count are
    /// passed separately to SeedRules.Enough, together with whether the anchor is being reserved.
    /// </summary>
    static bool HasSeeds(Player player, Piece piece, bool reserveAnchor)
    {
      if (Free(player, piece) || piece.m_resources == null)
        return true;

      foreach (Piece.Requirement r in piece.m_resources)
      {
        if (r == null || r.m_resItem == null || r.m_amount <= 0)
          continue;

        // The player's inventory and the direct supply are counted apart.
        string itemName = r.m_resItem.m_itemData.m_shared.m_name;
        int inventory = player.GetInventory().CountItems(itemName, -1, false);
        int direct = SeedSupply.CountDirect(player, itemName);
        if (!SeedRules.Enough(inventory, direct, r.m_amount, reserveAnchor))
          return false;
      }
      return true;
    }

    /// <summary>
    /// The attack stamina of the held item, or 0 when nothing with an attack is held.
    /// </summary>
    static float Gate(Player player)
    {
      ItemDrop.ItemData tool = player.GetRightItem();
      if (tool == null || tool.m_shared == null
        || tool.m_shared.m_attack == null)
        return 0f;
      return tool.m_shared.m_attack.m_attackStamina;
    }

    /// <summary>
    /// A build tool pays the build stamina; without one, or if the method cannot be found, the
    /// attack stamina is charged.
    /// </summary>
    static float Charge(Player player)
    {
      // GetBuildStamina() is private; it is resolved once by reflection.
      if (player.GetBuildTool() == null)
        return Gate(player);

      if (_buildStamina == null)
        _buildStamina = AccessTools.Method(typeof(Player), "GetBuildStamina");

      return _buildStamina == null
        ? Gate(player)
        : (float)_buildStamina.Invoke(player, null);
    }

    /// <summary>
    /// Non-anchor cells are gated on the attack stamina alone. The anchor reservation adds the
    /// build charge, and a cost of zero passes without a stamina check.
    /// </summary>
    static bool CanPay(Player player, Piece piece, bool reserveAnchor)
    {
      if (!HasSeeds(player, piece, reserveAnchor))
        return false;

      float gate = Gate(player);
      float charge = reserveAnchor ? Charge(player) : 0f;
      if (gate <= 0f && charge <= 0f)
        return true;
      return player.HaveStamina(gate + charge);
    }

    /// <summary>
    /// Rebuilds the whole preview for one frame. The outputs read elsewhere are reset first, so any
    /// early return leaves no stale counts, refusals or payment flags behind.
    /// </summary>
    static void SyncGhosts(Player player, bool all, bool settle = false)
    {
      _plannedCount = 0;
      _fitCount = 0;
      _anchorRefusal = PlantRefusal.None;
      _anchorInReach = true;
      _gridRefused = false;
      _gridUnpaid = false;

      GameObject ghost = player == null ? null : player.m_placementGhost;
      if (player != Player.m_localPlayer
        || ghost == null
        || !ghost.activeInHierarchy)
      {
        Heading.Clear();
        ClearGhosts();
        return;
      }

      Piece piece = ghost.GetComponent<Piece>();
      if (IsCrop(piece) && PlantingControls.Active())
      {
        Prepare(player);
        // The native status was computed for the position before alignment, so it is recomputed
        // only when alignment actually moved the ghost.
        if (AlignAnchor(player, piece, ghost))
        {
          bool anchorOk = Refusal(player, piece, ghost.transform.position,
            ghost.transform.position, true) == PlantRefusal.None
            && WildPlants.CanPlace(piece, ghost.transform.position,
              ghost.transform.rotation);
          player.m_placementStatus = anchorOk
            ? Player.PlacementStatus.Valid
            : Player.PlacementStatus.Invalid;
          player.SetPlacementGhostValid(anchorOk);
        }
        _anchorInReach = GridPlacementRules.AnchorInReach(
          Vector3.Distance(player.m_eye != null
            ? player.m_eye.position : player.transform.position,
            ghost.transform.position),
          player.m_maxPlaceDistance + piece.m_extraPlacementDistance);
      }
      else
      {
        _baseAnchor = ghost.transform.position;
      }

      // The growth guard also runs with the grid off, so a single crop that would not grow still
      // shows as invalid.
      GuardAnchor(player, ghost, piece);
      if (!On || !IsCrop(piece))
      {
        Heading.Clear();
        ClearGhosts();
        return;
      }


      int total = Fill(piece);
      // A single cell needs no clones, so the preview is cleared.
      if (total <= 1)
      {
        ClearGhosts();
        return;
      }

      if (!ReferenceEquals(_source, ghost))
      {
        ClearGhosts();
        _source = ghost;
      }

      Prepare(player);
      Vector3 facing = Facing(player);
      Vector3 anchor = ghost.transform.position;
      Quaternion anchorRotation = ghost.transform.rotation;

      // The full layout is recomputed only when its signature changes.
      // The signature includes the anchor rotation, so turning an otherwise
      // unchanged anchor lays the grid out again.
      var layout = new Layout
      {
        Ghost = ghost,
        Cells = total,
        Seed = _layoutSeed,
        Anchor = _baseAnchor,
        Facing = facing,
        Rotation = anchorRotation,
        Right = Spots[total - 1].Right,
        Forward = Spots[total - 1].Forward,
        Spread = PlantingControls.Spread.Value,
        Turn = PlantingControls.Rotation.Value
      };
      bool laidOut = !_layoutKnown || !layout.Same(ref _layout);
      if (laidOut)
      {
        // A new ghost or a new cell count resets the stored refusals and tells Cells to start
        // over. A plain move keeps the refusals and tells Cells that the positions changed.
        bool whole = !_layoutKnown
          || !ReferenceEquals(_layout.Ghost, ghost)
          || _layout.Cells != total;
        _layout = layout;
        _layoutKnown = true;
        for (int i = 1; i < total; i++)
        {
          Vector3 pos = LayoutCell(piece, _baseAnchor, facing, Spots[i]);
          // Cells off the terrain keep the anchor's height so that their clones stay visible;
          // CheckCell later refuses them as NoGround.
          if (!Snap(ref pos))
            pos.y = anchor.y;
          PreviewPositions[i] = pos;
          int cell = Spots[i].Row * 10 + Spots[i].Column;
          PreviewRotations[i] = LayoutRotation(piece, anchorRotation, cell);
          if (whole)
            PreviewRefusals[i] = PlantRefusal.None;
        }
        Cells.Moved(total, whole);
      }
      // Cell 0 mirrors the native placement status for the anchor, which may have been set by
      // alignment, the guard or the native code.
      PreviewFits[0] = player.m_placementStatus == Player.PlacementStatus.Valid;
      PreviewRefusals[0] = PreviewFits[0] ? PlantRefusal.None : _anchorRefusal;
      PreviewPositions[0] = anchor;
      PreviewRotations[0] = anchorRotation;
      _plannedCount = total;
      // total - 1 clones are needed, because the anchor is the native ghost.
      Rebuild(ghost, total - 1, laidOut, all);
      _checkPlayer = player;
      _checkPiece = piece;
      _checkAnchor = anchor;
      // A full sweep on request or settlement; otherwise the cell checks
      // advance incrementally.
      Cells.Sweep(total, all || settle, CheckCall);
      Paint(player, piece, ghost, total);
      GridLines.Show(PreviewPositions, Rows, Columns,
        Spots[1].Right + Spots[1].Forward, laidOut, _snapped, _snapFrom);
    }

    /// <summary>
    /// Cell i is shown by Ghosts[i - 1]. The clone is moved only when the terrain height changed,
    /// and clones not yet grown are skipped.
    /// </summary>
    static bool CheckCell(int i)
    {
      Player player = _checkPlayer;
      Piece piece = _checkPiece;
      Vector3 anchor = _checkAnchor;
      Vector3 pos = PreviewPositions[i];
      bool ground = Snap(ref pos);
      if (!ground)
        pos.y = anchor.y;
      if (pos.y != PreviewPositions[i].y)
      {
        PreviewPositions[i] = pos;
        if (i - 1 < Ghosts.Count && Ghosts[i - 1] != null)
          Ghosts[i - 1].transform.position = pos;
      }

      PlantRefusal refusal = ground
        ? Refusal(player, piece, pos, anchor, false)
        : PlantRefusal.NoGround;
      PreviewRefusals[i] = refusal;
      return refusal == PlantRefusal.None
        && WildPlants.CanPlace(piece, pos, PreviewRotations[i]);
    }

    // Tints each ghost by its validity and by whether the seeds reach it.
    static void Paint(Player player, Piece piece, GameObject ghost, int n)
    {
      // Counts fitting cells across the whole grid, anchor included. This count drives CostCells
      // and the whole-grid rule.
      int fits = 0;
      for (int i = 0; i < n; i++)
        if (PreviewFits[i])
          fits++;
      _fitCount = fits;

      // With "whole grid only", a grid that cannot be planted entirely
      // refuses the anchor too.
      bool whole = WholeOnly
        && PlantFitRules.WholeGridBlocked(true, n, fits, Payable(player, piece, n));
      if (whole)
      {
        _gridRefused = true;
        _gridUnpaid = fits >= n;
        // The status is lowered only when it is still Valid, so a more specific refusal from
        // GuardAnchor keeps its message.
        if (player.m_placementStatus == Player.PlacementStatus.Valid)
        {
          player.m_placementStatus = Player.PlacementStatus.Invalid;
          player.SetPlacementGhostValid(false);
        }
      }

      int seedCells = SeedCells(player, piece, ghost, n);
      int fittingBefore = PreviewFits[0] ? 1 : 0;
      // Seeds are judged in layout order over fitting cells only: fittingBefore counts the fitting
      // cells ahead of cell i, anchor included, and goes to SeedsReach together with the covered
      // cell count.
      for (int i = 1; i < n; i++)
      {
        bool seeds = PlantFitRules.SeedsReach(fittingBefore, seedCells);
        if (PreviewFits[i])
          fittingBefore++;
        int g = i - 1;
        if (g >= Ghosts.Count)
          continue;
        // 2 = invalid tint, 1 = valid; only changes touch the renderers.
        byte want = whole || !PreviewFits[i] || !seeds ? (byte)2 : (byte)1;
        if (Shown[g] == want)
          continue;
        Shown[g] = want;
        if (GhostPieces[g] != null)
          GhostPieces[g].SetInvalidPlacementHeightlight(want == 2);
      }
    }

    // Re-checks the whole current ghost set.
    static void Settle(Player player)
    {
      GameObject ghost = player.m_placementGhost;
      if (ghost == null || !ReferenceEquals(_source, ghost)
        || _plannedCount <= 1)
        return;
      Piece piece = ghost.GetComponent<Piece>();
      if (piece == null)
        return;

      Prepare(player);
      _checkPlayer = player;
      _checkPiece = piece;
      _checkAnchor = ghost.transform.position;
      Cells.Sweep(_plannedCount, true, CheckCall);
      Paint(player, piece, ghost, _plannedCount);
    }

    // Marks the anchor invalid when the plant would not grow there.
    static void GuardAnchor(Player player, GameObject ghost, Piece piece)
    {
      // Only a status that is still Valid is refined, so an existing native refusal is never
      // replaced.
      if (!Guard || piece == null
        || player.m_placementStatus != Player.PlacementStatus.Valid)
        return;

      // Only plants have a growth contract; decoration is never rejected here.
      Plant plant = piece.GetComponent<Plant>();
      if (plant == null)
        return;

      PlantRefusal refusal = Health(plant, ghost.transform.position);
      if (refusal == PlantRefusal.None)
        return;

      _anchorRefusal = refusal;
      // Refusals with a native status of their own map to it; every other refusal becomes Invalid
      // and is explained by the centre message after a click.
      switch (refusal)
      {
        case PlantRefusal.WitherBiome:
          player.m_placementStatus = Player.PlacementStatus.WrongBiome;
          break;
        case PlantRefusal.WitherGround:
          player.m_placementStatus = Player.PlacementStatus.NeedCultivated;
          break;
        case PlantRefusal.NoGrowSpace:
          player.m_placementStatus = Player.PlacementStatus.MoreSpace;
          break;
        default:
          player.m_placementStatus = Player.PlacementStatus.Invalid;
          break;
      }
      player.SetPlacementGhostValid(false);
    }

    // The cells the seeds on hand cover, cached for 250 ms per ghost and size.
    static int SeedCells(Player player, Piece piece, GameObject ghost, int cells)
    {
      if (ReferenceEquals(_seedGhost, ghost) && _seedCellsFor == cells
        && Time.unscaledTime < _seedUntil)
        return _seedCells;

      _seedGhost = ghost;
      _seedCellsFor = cells;
      // The cache lasts 0.25 s of unscaled time, so inventory changes show within a quarter second
      // without counting seeds on every frame.
      _seedUntil = Time.unscaledTime + 0.25f;
      // Free-build places without seeds, so every cell is covered.
      _seedCells = Free(player, piece) ? cells : SeedRules.GridSets(cells, SeedSets(player, piece));
      return _seedCells;
    }

    // How many cells seeds, stamina and tool durability can pay for.
    static int Payable(Player player, Piece piece, int cells)
    {
      ItemDrop.ItemData tool = player.GetRightItem();
      bool durable = tool != null && tool.m_shared != null
        && tool.m_shared.m_useDurability;
      return PlantFitRules.Payable(cells, Free(player, piece),
        SeedSets(player, piece), player.GetStamina(), Gate(player),
        Charge(player), Game.m_staminaRate, _staminaFree, durable,
        durable ? tool.m_durability : 0f,
        durable ? PlaceDurability(player, tool) : 0f);
    }

    // How many complete sets of the seed cost player + basket can
    // cover: int.MaxValue when the recipe asks for nothing.
    static int SeedSets(Player player, Piece piece)
    {
      // The smallest cover over all positive requirements. For example, one item covering 4 sets
      // and another covering 7 gives 4.
      int sets = int.MaxValue;
      if (piece.m_resources == null)
        return sets;

      foreach (Piece.Requirement r in piece.m_resources)
      {
        if (r == null || r.m_resItem == null || r.m_amount <= 0)
          continue;
        string itemName = r.m_resItem.m_itemData.m_shared.m_name;
        int inventory = player.GetInventory().CountItems(itemName, -1, false);
        int direct = SeedSupply.Count(player, itemName);
        int cover = SeedRules.Sets(inventory, direct, r.m_amount);
        if (cover < sets)
          sets = cover;
      }
      return sets;
    }

    static void Rebuild(GameObject ghost, int extras, bool moved, bool all)
    {
      // GridBatchRules.Grow decides how many clones to add this frame from the pool size, the
      // clones needed and the full-sync request.
      int missing = GridBatchRules.Grow(Ghosts.Count, extras, all);
      if (missing > 0)
      {
        // Clones stay local and run no terrain operations.
        ZNetView.m_forceDisableInit = true;
        TerrainOp.m_forceDisableTerrainOps = true;
        try
        {
          for (int i = 0; i < missing; i++)
          {
            GameObject stub = GhostParts.Clone(ghost);
            stub.name = "FarmingGhost";
            Piece piece = stub.GetComponent<Piece>();
            GhostParts.Unlist(piece);

            // Only the anchor's colliders are tested.
            foreach (Collider c in stub.GetComponentsInChildren<Collider>())
              c.enabled = false;

            // A new clone g shows cell g + 1, so it starts at the preview position for that cell.
            int k = Ghosts.Count + 1;
            stub.transform.SetPositionAndRotation(
              PreviewPositions[k], PreviewRotations[k]);
            Shown[Ghosts.Count] = 0;
            Ghosts.Add(stub);
            GhostPieces.Add(piece);
          }
        }
        finally
        {
          ZNetView.m_forceDisableInit = false;
          TerrainOp.m_forceDisableTerrainOps = false;
        }
      }

      int visible = extras < Ghosts.Count ? extras : Ghosts.Count;
      // SetActive is called only on clones whose state must change, and only when the visible
      // count changed or clones were added.
      if (_shownGhosts != visible || missing > 0)
      {
        for (int i = 0; i < Ghosts.Count; i++)
        {
          if (Ghosts[i] != null && Ghosts[i].activeSelf != i < visible)
            Ghosts[i].SetActive(i < visible);
        }
        _shownGhosts = visible;
      }

      // Positions are rewritten only when the layout was recomputed. Height refreshes from
      // CheckCell move clones one at a time.
      if (!moved)
        return;

      for (int i = 0; i < visible; i++)
      {
        if (Ghosts[i] != null)
          Ghosts[i].transform.SetPositionAndRotation(
            PreviewPositions[i + 1], PreviewRotations[i + 1]);
      }
    }

    /// <summary>
    /// Destroys every clone and forgets the layout, so the next sync lays out the whole grid again
    /// and resets the refusals.
    /// </summary>
    static void ClearGhosts()
    {
      _plannedCount = 0;
      for (int i = 0; i < Ghosts.Count; i++)
      {
        if (Ghosts[i] != null)
        {
          Ghosts[i].SetActive(false);
          UnityEngine.Object.Destroy(Ghosts[i]);
        }
      }
      Ghosts.Clear();
      GhostPieces.Clear();
      GridLines.Hide();
      _shownGhosts = 0;
      _layoutKnown = false;
      _source = null;
    }

    // Runs after the vanilla click chain (anchor placed, or deliberately
    // skipped) and adds the Grid planting.
    static void AfterClick(Player player, Piece piece, bool placedAnchor,
      bool nativeRan, bool unsettled)
    {
      if (!placedAnchor)
      {
        GameObject ghost = player.m_placementGhost;
        // GridPlacementRules.Partial decides from the grid and whole-only settings, whether native
        // code ran, the planned count and reach. The preview must also belong to the ghost that is
        // still active.
        if (GridPlacementRules.Partial(GridPlanting.On, WholeOnly,
          nativeRan, _plannedCount, _anchorInReach)
          && ghost != null && ghost.activeInHierarchy
          && ReferenceEquals(_source, ghost))
        {
          // Re-run the complete sweep at this ghost before planting.
          if (unsettled)
            Settle(player);

          if (Place(player, piece, ghost.transform.position,
            ghost.transform.rotation, false, true) > 0)
          {
            // A successful partial grid counts as tool use, and the seed is rerolled so that the
            // next grid jitters differently.
            player.m_lastToolUseTime = Time.time;
            _layoutSeed = ghost.GetInstanceID() ^ ++_layoutRevision * 397;
          }
        }

        // These refusals have no native placement status of their own, so they are explained with
        // a centre message. An unpaid whole grid instead reports the missing requirement.
        if (_anchorRefusal == PlantRefusal.TooHot
          || _anchorRefusal == PlantRefusal.TooCold
          || _anchorRefusal == PlantRefusal.NoSun
          || _anchorRefusal == PlantRefusal.NoAttach)
          player.Message(MessageHud.MessageType.Center,
            PlantFitRules.Message(_anchorRefusal));
        else if (_gridRefused && _gridUnpaid)
          player.Message(MessageHud.MessageType.Center,
            "$msg_missingrequirement");
        return;
      }

      if (!IsCrop(piece))
        return;

      GameObject source = player.m_placementGhost;
      if (source == null)
        return;

      // The settle and the grid run only with the grid on. Place is told the anchor was planted
      // natively, so cell 0 is skipped.
      if (On && unsettled && IsCrop(piece))
        Settle(player);
      if (On && GridPlacementRules.Attempts(_anchorInReach))
        Place(player, piece, source.transform.position, source.transform.rotation, true, false);

      // The seed is rerolled after every planted anchor, even with the grid off, so the next
      // placement samples new jitter.
      _layoutSeed = source.GetInstanceID() ^ ++_layoutRevision * 397;
    }

  }
}

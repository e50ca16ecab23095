/*
 * Collects the pure checks behind a terrain edit. It covers the mode and history state the
 * controls show and how many work units a number of cells costs. It also decides whether the
 * server may claim or hand back a compiler and whether remote terrain is ready and outside
 * protected or no-build areas. Further parts cover brush and ramp geometry, depth limits and
 * whether a stored version still matches for undo. Validate fixes the order in which an edit's
 * refusals are reported.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Farming
{
    /// <summary>
    /// Pure rules for listed, ward-respecting terrain edits. The client describes an edit relative to
    /// native depth; the server owns the compiler, cost, authority, and undo decision.
    /// </summary>
    public static class TerrainToolRules
    {
        /// <summary>
        /// Caps the operation count the controls show and the digit TryReadHistory accepts.
        /// </summary>
        public const int HistoryLimit = 5;
        /// <summary>
        /// 384 cells make 24 work units, which also bounds the unit count AddCost accepts.
        /// </summary>
        public const int MaxCells = 384;
        public const int MaxCompilers = 4;
        public const float MaxRampLength = 12f;
        public const float MinRampLength = 2f;
        /// <summary>
        /// Edits stay within eight above or below native depth; see WithinNativeDepth and
        /// ClampDelta.
        /// </summary>
        public const float NativeDepth = 8f;

        public static string PlacementMessage(string status)
        {
            // A null or unknown status gives null rather than a message key.
            return status != null && PlacementMessages.TryGetValue(status, out string message) ? message : null;
        }
        public const string Native = "Native";
        public const string Lower = "Lower";
        public const string Reset = "Reset";
        public const string Ramp = "Ramp";
        public const string LevelPiece = "$piece_levelground";
        public const int UnknownHistory = -1;
        private static readonly Dictionary<string, string> PlacementMessages = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["NoBuildZone"] = "$msg_nobuildzone", ["BlockedbyPlayer"] = "$msg_blocked",
            ["PrivateZone"] = "$msg_privatezone", ["MoreSpace"] = "$msg_needspace",
            ["NoTeleportArea"] = "$msg_noteleportarea", ["Invalid"] = "$msg_invalidplacement",
            ["NoRayHits"] = "$msg_invalidplacement", ["ExtensionMissingStation"] = "$msg_extensionmissingstation",
            ["WrongBiome"] = "$msg_wrongbiome", ["NeedCultivated"] = "$msg_needcultivated",
            ["NeedDirt"] = "$msg_needdirt", ["NotInDungeon"] = "$msg_notindungeon",
            ["DeepSnow"] = "$msg_snowtoodeep", ["NoSnow"] = "$msg_nosnow"
        };
        public static readonly string[] Modes = { Native, Lower, Reset, Ramp };
        /// <summary>Select, count, and undo availability from one local edit history.</summary>
        public static (bool Level, int SelectedMode, bool Undo, bool History, int Operations) Controls(
            string piece, string mode, bool canUndo, int history)
        {
            // A negative history means unknown: the count is hidden and reported as zero, and undo
            // follows canUndo alone. Example: history 7 shows 5 operations, and history 0 disables
            // undo.
            bool known = history >= 0;
            int operations = known ? Math.Min(history, HistoryLimit) : 0;
            return (piece == LevelPiece, ModeIndex(mode), canUndo && (!known || operations > 0), known, operations);
        }
        /// <summary>One work unit per sixteen cells, rounded up.</summary>
        public static int WorkUnits(int cells)
        {
            // Example: 1 to 16 cells make one unit, 17 make two, and 384 make 24.
            return (cells + 15) / 16;
        }
        public static bool TryReadHistory(string text, out int count)
        {
            // Only a single character is read as a digit. '7' or a letter falls outside 0 to 5 and
            // fails, and on failure count is 0, not UnknownHistory.
            count = (text != null && text.Length == 1) ? text[0] - '0' : UnknownHistory;
            if (count >= 0 && count <= HistoryLimit) return true;
            count = 0; return false;
        }
        public static int ModeIndex(string mode)
        {
            int index = Array.IndexOf(Modes, mode);
            // A null or unknown mode falls back to index 0, Native.
            return index >= 0 ? index : 0;
        }
        public static bool CanReleaseCompiler(bool fromServer, bool terrainPrefab, bool localOwner)
        {
            return fromServer && terrainPrefab && localOwner;
        }
        /// <summary>
        /// A request that currently holds a compiler must not lose it merely because another edit
        /// is acquiring its next one. Only once the holder's reservation has ended may it be preempted.
        /// </summary>
        public static bool CanSetCompilerOwner(bool serverOwns, bool sameOwner, float now, float expires)
        {
            // Preemption is allowed only strictly after expiry, matching Request.Active, which
            // still counts a request at exactly its Until.
            return !serverOwns || sameOwner || now > expires;
        }
        public static long CompilerHandbackTarget(long previousOwner, IReadOnlyList<long> eligiblePeers, long fallback)
        {
            // The earlier owner wins if it is eligible, then the first eligible peer, then the
            // fallback.
            for (int i = 0; i < eligiblePeers.Count; i++)
                if (eligiblePeers[i] == previousOwner) return previousOwner;
            return eligiblePeers.Count > 0 ? eligiblePeers[0] : fallback;
        }
        public static Refusal RemoteTerrainReadiness(bool invalid, bool loading, bool preparing)
        {
            // An invalid area is Unavailable; while loading, the result is Preparing only if
            // preparing is set, otherwise Unavailable.
            if (invalid) return Refusal.Unavailable;
            return !loading ? Refusal.None : (preparing ? Refusal.Preparing : Refusal.Unavailable);
        }
        internal static bool InspectRemoteLocation(bool placed, bool hasPrefab)
        {
            return placed && hasPrefab;
        }
        internal static float? NoBuildReach(bool noBuild, float radiusOverride, float maxRadius)
        {
            // A positive override replaces the maximum radius, and null means no no-build reach
            // applies.
            return noBuild ? (radiusOverride > 0 ? radiusOverride : maxRadius) : (float?)null;
        }
        /// <summary>Whether Valheim's conservative start-temple predicate owns this location.</summary>
        internal static bool IsStartTempleTerrain(string location, bool noBuild, bool playerModification)
        {
            return location == "StartTemple" && noBuild && !playerModification;
        }
        internal static Refusal RemoteLocationAccess(bool inspected, float distance, float? noBuildReach)
        {
            // An uninspected location is Unavailable; otherwise the no-build reach is checked like
            // a ward's.
            return !inspected ? Refusal.Unavailable : RemoteWardAccess(noBuildReach.HasValue, distance, noBuildReach.GetValueOrDefault());
        }
        internal static Refusal RemoteWardAccess(bool enabled, float distance, float reach)
        {
            // Ward reach is strict, so a distance exactly at the reach is allowed, while the
            // legacy check below refuses it.
            return enabled && distance < reach ? Refusal.Protected : Refusal.None;
        }
        internal static Refusal RemoteLegacyAccess(bool enabled, float distance, float reach)
        {
            return enabled && distance <= reach ? Refusal.Legacy : Refusal.None;
        }
        /// <summary>The work units charged when nothing was refused, or no charge at all otherwise.</summary>
        internal static int? CardUses(Refusal refusal, int cells)
        {
            return refusal == Refusal.None ? (int?)WorkUnits(cells) : null;
        }
        internal static bool CanReadEditCompiler(bool joinedQuote, bool present, bool current, bool owned)
        {
            // A present compiler must be current and either joined by the quote or owned; an
            // absent one is acceptable only when the quote joined none.
            return present ? current && (joinedQuote || owned) : !joinedQuote;
        }

        internal static float BrushRadius(int width)
        {
            // Widths 1 to 5 give radii 2 to 6.
            return width + 1;
        }

        /// <summary>Whether a grid cell, measured from the ground beneath the cursor, belongs to a
        /// pass that lowers or restores.</summary>
        internal static (bool Ground, bool Native) BrushCell(string mode, float radius, float x, float z)
        {
            // The ground test uses the cell offsets as given, while the native test shifts them by
            // half a cell and applies only to Reset. Example: with radius 2, x 2 and z 0 fall
            // inside both discs; x −2 is ground but not native, since the shifted point lies 2.5
            // out.
            float limit = radius * radius;
            bool ground = (mode == Lower || mode == Reset) && x * x + z * z <= limit;
            x -= 0.5f; z -= 0.5f;
            return (ground, mode == Reset && x * x + z * z <= limit);
        }
        public static Refusal Validate(bool authority, int cells, int compilers, bool access, bool canPay)
        {
            // The checks run in this order, so an edit with zero cells and no means to pay reports
            // Limit, not Cost.
            if (!authority) return Refusal.Authority;
            if (cells < 1 || cells > MaxCells || compilers < 1 || compilers > MaxCompilers) return Refusal.Limit;
            if (!access) return Refusal.Protected;
            if (!canPay) return Refusal.Cost;
            return Refusal.None;
        }
        /// <summary>
        /// Whether a ramp's run lies within the allowed length and its rise is at most half the run.
        /// </summary>
        public static bool ValidRamp(float dx, float dz, float rise)
        {
            float lengthSq = dx * dx + dz * dz;
            // Comparing squares: rise² ≤ length²/4 means the rise is at most half the run.
            // Example: a run of 6 by 8 is 10 long and allows a rise of up to 5.
            return lengthSq >= MinRampLength * MinRampLength && lengthSq <= MaxRampLength * MaxRampLength &&
                rise * rise <= lengthSq * 0.25f;
        }

        /// <summary>
        /// The height of a straight ramp at a point relative to its start, or false outside its
        /// length and half width.
        /// </summary>
        public static bool TryRampHeight(float dx, float dz, float x, float z, float start, float end, float halfWidth, out float height)
        {
            height = 0;
            float rise = end - start;
            if (!ValidRamp(dx, dz, rise)) return false;
            float lengthSq = dx * dx + dz * dz;
            // along is the point's projection as a fraction of the run, 0 at the start and 1 at
            // the end. across is the cross product, the side offset times the run length, which is
            // why it is compared with halfWidth² × length². Example: a run of 10 along x with
            // point (5, 1), start 0 and end 4 gives along 0.5 and across −10, so the point fits
            // for a half width of 1 or more and its height is 2.
            float along = (x * dx + z * dz) / lengthSq;
            float across = x * dz - z * dx;
            if (!(along >= 0 && along <= 1 && across * across <= halfWidth * halfWidth * lengthSq)) return false;
            height = start + rise * along;
            return true;
        }

        public static bool WithinNativeDepth(float delta)
        {
            // Inclusive at both ends, so exactly ±8 is allowed; ClampDelta turns −11 into −8.
            return delta >= -NativeDepth && delta <= NativeDepth;
        }

        public static float ClampDelta(float delta)
        {
            return Math.Max(-NativeDepth, Math.Min(NativeDepth, delta));
        }

        /// <summary>A ZDO version, ownership version, and local history count name one server result.</summary>
        public readonly struct Version : IEquatable<Version>
        {
            public readonly uint Data;
            public readonly ushort Owner;
            public readonly int Operations;
            public Version(uint data, ushort owner, int operations) { Data = data; Owner = owner; Operations = operations; }
            public bool Equals(Version other)
            {
                return Data == other.Data && Owner == other.Owner && Operations == other.Operations;
            }
        }

        public static bool SameTerrain(Version expected, Version current)
        {
            // The owner version is ignored here, so a change of owner alone still counts as the
            // same terrain, while CanUndo needs all three fields equal.
            return expected.Data == current.Data && expected.Operations == current.Operations;
        }
        public static bool CanUndo(bool sameCompiler, bool ownsCompiler, bool cellsUnchanged, Version expected, Version current)
        {
            return sameCompiler && ownsCompiler && cellsUnchanged && expected.Equals(current);
        }

        public enum Refusal
        {
            None, Authority, Limit, Protected, Cost, Unavailable, Depth, Preparing, Legacy, Reach, UndoChanged, UndoEmpty
        }
    }
}

/*
 * Tracks terrain compiler objects the server has claimed for edit requests, so each can be handed
 * back to its earlier owner once the claiming request's time runs out. Track registers or merges
 * one claim per ZDOID. HeldByAnotherRequest and CanSetOwner stop one request from taking a
 * compiler that another still holds. Advance is called again as time passes: it hands back expired
 * server-held entries and drops those that no longer need tracking. Entries hold references to
 * Request objects, so several entries can share one request, and ending it affects all of them.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Farming
{
    internal sealed class TerrainCompilerCustody
    {
        private const float HandbackRetrySeconds = 1f;
        internal IReadOnlyDictionary<ZDOID, Entry> Entries { get { return _entries; } }
        /// <summary>
        /// An existing entry is kept when this call has taken the compiler, or when neither has and
        /// the earlier owner matches. The result is true if the entry then names this request: a
        /// different request that is still active keeps the entry and gives false, while an expired
        /// one is replaced and its retry time reset. In every other case a fresh entry overwrites
        /// any existing one and true is returned.
        /// </summary>
        internal bool Track(ZDOID id, long previousOwner, Request request, bool taken, float now)
        {
            Entry existing;
            if (_entries.TryGetValue(id, out existing) && (taken || !existing.Taken && existing.PreviousOwner == previousOwner))
            {
                existing.Taken |= taken;
                if (!ReferenceEquals(existing.Request, request) && !existing.Request.Active(now))
                {
                    existing.Request = request;
                    existing.NextHandback = 0;
                }
                return ReferenceEquals(existing.Request, request);
            }
            _entries[id] = new Entry { Request = request, PreviousOwner = previousOwner, Taken = taken };
            return true;
        }
        internal bool HeldByAnotherRequest(ZDOID id, Request request, float now)
        {
            Entry existing;
            return _entries.TryGetValue(id, out existing) && !ReferenceEquals(existing.Request, request) && existing.Request.Active(now);
        }
        internal bool CanSetOwner(ZDOID id, bool serverOwns, bool sameOwner, float now)
        {
            Entry existing;
            return !_entries.TryGetValue(id, out existing) || TerrainToolRules.CanSetCompilerOwner(serverOwns, sameOwner, now, existing.Request.Until);
        }
        /// <summary>
        /// Entries still owned by the server are marked taken and are handed back once their
        /// request has expired and any retry delay has passed; a failed handback is retried one
        /// second later. An entry owned elsewhere or by nobody is dropped, unless it was never
        /// taken and still sits with its earlier owner while that owner is connected, which is the
        /// wait before the server claims it.
        /// </summary>
        internal void Advance(float now, long server, Func<ZDOID, long?> owner, Func<long, bool> connected, Func<ZDOID, long, bool> handBack)
        {
            try
            {
                foreach (KeyValuePair<ZDOID, Entry> tracked in _entries)
                {
                    long? current = owner(tracked.Key);
                    Entry entry = tracked.Value;
                    if (current == server)
                    {
                        entry.Taken = true;
                        if (!entry.Request.Active(now) && now >= entry.NextHandback)
                        {
                            if (handBack(tracked.Key, entry.PreviousOwner)) _finished.Add(tracked.Key);
                            else entry.NextHandback = now + HandbackRetrySeconds;
                        }
                    }
                    else if (!current.HasValue || entry.Taken || current != entry.PreviousOwner || !connected(entry.PreviousOwner))
                        _finished.Add(tracked.Key);
                }
            }
            finally
            {
                // Removal waits until here because the dictionary cannot change during its
                // foreach, and the finally still removes what finished if a callback throws.
                foreach (ZDOID id in _finished) _entries.Remove(id);
                _finished.Clear();
            }
        }
        internal void Clear() { _entries.Clear(); }
        internal sealed class Request
        {
            internal float Until;
            /// <summary>
            /// Inclusive, so a request is still active at exactly Until; CanSetCompilerOwner only
            /// lets another owner in once now is strictly past it.
            /// </summary>
            internal bool Active(float now) { return now <= Until; }
            /// <summary>
            /// Negative infinity makes Active false for every finite time, so Advance can hand back
            /// at once.
            /// </summary>
            internal void End() { Until = float.NegativeInfinity; }
        }
        internal sealed class Entry
        {
            internal Request Request;
            internal long PreviousOwner;
            internal bool Taken;
            internal float NextHandback;
        }
        private readonly Dictionary<ZDOID, Entry> _entries = new Dictionary<ZDOID, Entry>();
        private readonly List<ZDOID> _finished = new List<ZDOID>();
    }
}

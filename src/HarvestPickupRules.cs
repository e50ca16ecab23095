using System;
using System.Collections.Generic;

namespace CyriBex.Farming
{
    /// <summary>
    /// One-shot token bindings for a client yield request and the drops it permits. Kept generic so the authority rule is provable without loading the game.
    /// </summary>
    public sealed class HarvestPickupRules<T>
    {
        /// <summary>
        /// Lifetime of a pending source and its pickup grant, in seconds.
        /// </summary>
        public const float Window = 10f;

        /// <summary>
        /// The caps bound memory; requests or claims past them are refused.
        /// </summary>
        public const int MaxSources = 4096;

        public const int MaxDrops = 4096;

        public bool Expect(T source, long peer, long token, float now, AreaHarvestRules.Summary summary = null)
        {
            // Expiring first keeps stale requests from counting toward the cap or blocking a new
            // request for the same source.
            Expire(now);
            // One pending request per source. Peer zero and tokens at or below zero are refused.
            if (peer == 0L || token <= 0L || _requests.ContainsKey(source) || _requests.Count >= MaxSources)
            {
                return false;
            }
            _requests.Add(source, new Request { Peer = peer, Token = token, Until = now + Window, Summary = summary });
            // The summary settles no sooner than the last of its requests expires.
            summary?.ExpectUntil(now + Window);
            return true;
        }

        /// <summary>
        /// A claim does not consume the request, so a source can permit several drops, but each
        /// drop can be claimed only once while the claimed set lasts.
        /// </summary>
        public bool Claim(T source, long peer, T drop, long token, float now, string itemName = null, int stack = 0)
        {
            Request req;
            bool claimed = _requests.TryGetValue(source, out req)
                && peer != 0L
                && peer == req.Peer
                && now < req.Until
                && token == req.Token
                && _claimed.Count < MaxDrops
                && _claimed.Add(drop);
            // A claimed drop is credited to the summary of the request that permitted it.
            if (claimed) req.Summary?.Confirm(itemName, stack);
            return claimed;
        }

        public bool Take(T source, long peer, float now, out long token)
        {
            token = 0L;
            Request req;
            // A wrong peer leaves the request in place.
            if (!_requests.TryGetValue(source, out req) || req.Peer != peer)
            {
                return false;
            }
            // Removed even when expired, so a token is taken at most once.
            _requests.Remove(source);
            if (now >= req.Until)
            {
                return false;
            }
            token = req.Token;
            return true;
        }

        public void Expire(float now)
        {
            _stale.Clear();
            foreach (KeyValuePair<T, Request> item in _requests)
            {
                if (now >= item.Value.Until)
                {
                    _stale.Add(item.Key);
                }
            }
            for (int i = 0; i < _stale.Count; i++)
            {
                _requests.Remove(_stale[i]);
            }
            _stale.Clear();
            // Claimed drops are forgotten only once no request is pending.
            if (_requests.Count == 0)
            {
                _claimed.Clear();
            }
        }

        public void Clear()
        {
            _requests.Clear();
            _claimed.Clear();
            _stale.Clear();
        }

        readonly Dictionary<T, Request> _requests = new Dictionary<T, Request>();
        readonly HashSet<T> _claimed = new HashSet<T>();
        readonly List<T> _stale = new List<T>();

        struct Request
        {
            public long Peer;
            public long Token;
            public float Until;
            public AreaHarvestRules.Summary Summary;
        }
    }
}

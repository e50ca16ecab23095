/*
 * Tags and auto-collects the produce of an area harvest across the network. On the local client,
 * Expect sends a fresh token by RPC to the harvested object's owner. The owner's handler, set up
 * by Register when a Pickable or Beehive wakes, stores that token in Markers, keyed by object ID
 * and sender. When the owner runs the pick or extract RPC, Enter takes the matching marker into
 * _scope, and the rewritten Instantiate calls stamp each new drop with source, peer and token.
 * When such a drop starts, Observe matches it against Claims and queues it. Drain then picks
 * queued drops up a few per call, and Protected keeps them out of ground stacking meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming;

/// Supported harvests are picked by their normal interaction path. Only
/// product created by that step carries the peer/token marker; existing
/// ground drops and seed drops reach the client's ordinary pickup code.
internal static class AreaHarvestPickup
{
    /// <summary>
    /// Client-side expectations keyed by harvested object ID. Expect records them and Observe
    /// claims against them.
    /// </summary>
    private static readonly HarvestPickupRules<ZDOID> Claims = new();
    /// <summary>
    /// Drops waiting for Drain. The queue is cleared whenever pickup is off or the player changes.
    /// </summary>
    private static readonly Queue<PendingDrop> Drops = new();
    /// <summary>
    /// Owner-side tokens received over MarkerRpc. They are keyed by object ID plus sending peer, so
    /// one peer's token cannot be taken for another peer's pick.
    /// </summary>
    private static readonly HarvestPickupRules<Tuple<ZDOID, long>> Markers = new();
    /// <summary>
    /// Weak references let Reset unregister the handler on each view without keeping destroyed
    /// objects alive.
    /// </summary>
    private static readonly List<WeakReference<ZNetView>> Views = new();
    /// <summary>
    /// These three ZDO keys are written by the spawning owner and read by every client, so the names
    /// must stay the same on all peers.
    /// </summary>
    private const string SourceKey = "mw_harvest_source";
    private const string PeerKey = "mw_harvest_peer";
    private const string TokenKey = "mw_harvest_token";
    private const string MarkerRpc = "MW_AreaHarvest";
    /// <summary>
    /// Upper bound on the queue entries one Drain call handles.
    /// </summary>
    private const int PerFrame = 8;
    private static Setting<bool> _pickup;
    private static Player _player;
    /// <summary>
    /// Marker for drops spawned during the pick or extract RPC now running; the default value means
    /// drops stay unmarked.
    /// </summary>
    private static SpawnScope _scope;
    /// <summary>
    /// Incremented before use, so the first token is 1 and the handler's token &lt;= 0 check never
    /// rejects a real one.
    /// </summary>
    private static long _nextToken;
    private static int _registrations;

    /// <summary>
    /// Pickup needs both the area harvest switch and this setting; a missing setting counts as off.
    /// </summary>
    private static bool PickupOn => AreaHarvest.On && (_pickup?.Value ?? false);

    internal static void Init(SettingsPage page, Setting<bool> areaHarvest)
    {
        // The pickup toggle is host-authoritative and is declared dependent on the area harvest
        // setting.
        _pickup = page.Toggle("harvest_pickup", "Pick up harvested drops",
            true, true, SettingPolicy.HostAuthoritative);
        page.Depends(_pickup, areaHarvest);
        _pickup.Changed += PickupChanged;
        // The ledger callback unsubscribes the change handler and drops the setting reference.
        Ledger.Add("farming harvest pickup setting", () => {
            _pickup.Changed -= PickupChanged;
            _pickup = null;
        });
    }

    private static void PickupChanged()
    {
        // Turning pickup off discards queued drops, so none of them are collected later.
        if (!PickupOn) Drops.Clear();
    }

    // ---- authoritative outputs -----------------------------------------
    internal static void Expect(Component source, Player player,
        AreaHarvestRules.Summary summary = null)
    {
        // Only the local player's harvests are tracked; a remote player or a missing network
        // yields no expectation.
        if (player == null || player != Player.m_localPlayer ||
            ZNet.instance == null) return;
        // A different player starts with empty claims and an empty queue, so old tokens cannot
        // match their drops.
        if (_player != player) Clear();
        _player = player;
        var view = source.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        // Claims.Expect decides whether this token is sent. The RPC goes to the source view so
        // that its owner can mark what the pick spawns.
        long token = ++_nextToken;
            if (Claims.Expect(view.GetZDO().m_uid, ZDOMan.GetSessionID(), token,
                Time.time, summary))
                view.InvokeRPC(MarkerRpc, token);
    }

    internal static void Clear()
    {
        Claims.Clear();
        Drops.Clear();
        _player = null;
    }

    /// Removes per-run registrations and stale global views before a new host
    /// or disconnected client can reuse the same harvestable ZDO ID.
    internal static void Reset()
    {
        // Clears claims, queue and player first, then the owner-side markers and every handler
        // still registered.
        Clear();
        Markers.Clear();
        foreach (var weak in Views)
            if (weak.TryGetTarget(out var view) && view != null)
                view.Unregister(MarkerRpc);
        Views.Clear();
        _registrations = 0;
        // The default scope has peer 0, which Mark treats as unmarked.
        _scope = default;
    }

    internal static void Drain(Player player)
    {
        if (player != Player.m_localPlayer) return;
        // Death, teleporting or a player switch abandons everything pending instead of picking
        // items up at a new location.
        if (player.IsDead() || player.IsTeleporting() || _player != player)
        {
            Clear();
            return;
        }
        // Stale claims are expired on every call, even while pickup is off.
        Claims.Expire(Time.time);
        if (!PickupOn) { Drops.Clear(); return; }
        // The count is fixed before the loop, so drops requeued below wait for the next call; e.g.
        // 20 queued drops take three calls, handling 8, 8 and 4.
        int count = Math.Min(PerFrame, Drops.Count);
        for (int i = 0; i < count; i++)
        {
            var pending = Drops.Dequeue();
            var item = pending.Item;
            // Destroyed items and items past their deadline leave the queue.
            if (item == null || Time.time >= pending.Until) continue;
            var view = item.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;
            // An item not yet pickable here asks for ownership and goes back to the end of the
            // queue until its deadline passes.
            if (!item.CanPickup(true)) { item.RequestOwn(); Drops.Enqueue(pending); continue; }
            // The same conditions ordinary auto pickup checks skip the item: not auto-pickup, a
            // piece, in tar, or a unique item the player already holds.
            if (!item.m_autoPickup || item.IsPiece() ||
                item.InTar() || player.HaveUniqueKey(item.m_itemData.m_shared.m_name))
                continue;
            // Load is called before the checks below read m_itemData.
            item.Load();
            var inventory = player.GetInventory();
            // Items that don't fit, or that would push carried weight past the maximum, stay on
            // the ground; e.g. with 295 carried and a limit of 300, a 10-weight item is skipped.
            if (!inventory.CanAddItem(item.m_itemData) ||
                item.m_itemData.GetWeight() + inventory.GetTotalWeight() >
                    player.GetMaxCarryWeight()) continue;
            var pickedItem = player.Pickup(item.gameObject);
            // After a failed pickup of an item still owned here, Save is called, pairing the Load
            // above.
            if (!pickedItem && item != null && view.IsValid() && view.IsOwner())
                item.Save();
        }
    }

    /// <summary>
    /// Returns the previous scope for the finalizer to restore. The scope is cleared first, so when
    /// this client does not own the source, or no marker for this sender is taken, the RPC spawns
    /// unmarked drops.
    /// </summary>
    private static SpawnScope Enter(Component source, long peer)
    {
        var previous = _scope;
        var view = source.GetComponent<ZNetView>();
        _scope = default;
        if (view == null || !view.IsValid() || !view.IsOwner()) return previous;
        var sourceId = view.GetZDO().m_uid;
        if (Markers.Take(Tuple.Create(sourceId, peer), peer, Time.time, out long token))
            _scope = new SpawnScope { Source = sourceId, Peer = peer, Token = token };
        return previous;
    }

    private static void Register(Component source)
    {
        var view = source.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        // Every 256th registration prunes dead weak references, so the list does not grow with
        // each object that wakes.
        if (++_registrations % 256 == 0)
            Views.RemoveAll(weak => !weak.TryGetTarget(out var existing) || existing == null);
        Views.Add(new WeakReference<ZNetView>(view));
        // Removing any earlier handler first keeps a single handler per view if Awake runs again.
        view.Unregister(MarkerRpc);
        view.Register<long>(MarkerRpc, (peer, token) =>
        {
            // Only the owner stores markers, and a zero peer or a non-positive token is ignored.
            if (!view.IsValid() || !view.IsOwner() || peer == 0 || token <= 0) return;
            Markers.Expect(Tuple.Create(view.GetZDO().m_uid, peer), peer, token, Time.time);
        });
    }

    private static void Mark(ItemDrop item)
    {
        // Nothing is stamped outside a marked RPC scope, or on drops this client doesn't own.
        if (item == null || _scope.Peer == 0 || _scope.Source == ZDOID.None) return;
        var view = item.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        var zdo = view.GetZDO();
        // Observe reads these three keys back, and Protected tests the peer key.
        zdo.Set(SourceKey, _scope.Source);
        zdo.Set(PeerKey, _scope.Peer);
        zdo.Set(TokenKey, _scope.Token);
    }

    /// <summary>
    /// ReplaceSpawn redirects the Instantiate call in Pickable.Drop here; the object is
    /// instantiated as before, then its ItemDrop, if any, is marked.
    /// </summary>
    private static GameObject SpawnPickable(GameObject original, Vector3 position, Quaternion rotation)
    {
        var spawned = UnityEngine.Object.Instantiate(original, position, rotation);
        Mark(spawned.GetComponent<ItemDrop>());
        return spawned;
    }

    /// <summary>
    /// Target for the honey Instantiate in Beehive.RPC_Extract, whose result is already an
    /// ItemDrop.
    /// </summary>
    private static ItemDrop SpawnHoney(ItemDrop original, Vector3 position, Quaternion rotation)
    {
        var item = UnityEngine.Object.Instantiate(original, position, rotation);
        Mark(item);
        return item;
    }

    // the mark survives sync from the owner, even before the ItemDrop is loaded
    private static void Observe(ItemDrop item)
    {
        // Only the tracked local player who is alive and not teleporting collects, and the queue
        // stops growing at 4096 entries.
        if (_player == null || _player != Player.m_localPlayer || _player.IsDead() ||
            _player.IsTeleporting() || Drops.Count >= 4096) return;
        var view = item.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        var zdo = view.GetZDO();
        var data = item.m_itemData;
        // Only drops that Claims.Claim accepts go on; it receives the stamped source, peer and
        // token plus the item's name and stack.
        if (!Claims.Claim(zdo.GetZDOID(SourceKey), zdo.GetLong(PeerKey),
            zdo.m_uid, zdo.GetLong(TokenKey), Time.time,
            data.m_shared.m_name, data.m_stack)) return;
        // The replant confirmation for the source follows each accepted drop, even with pickup
        // off.
        CropReplant.Confirm(zdo.GetZDOID(SourceKey));
        if (PickupOn)
        {
            // Each queued drop has ten seconds to be collected before Drain discards it.
            Drops.Enqueue(new PendingDrop { Item = item, Until = Time.time + 10f });
        }
    }

    /// True while normal drop stacking must not see, consume or snap a
    /// fresh, marked harvest product.
    private static bool Protected(ItemDrop item)
    {
        if (item == null) return false;
        var view = item.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || view.GetZDO().GetLong(PeerKey) == 0)
            return false;
        // Protection lasts 20 seconds from spawn, twice the pickup deadline; drops without a peer
        // stamp are never protected.
        return Time.time - item.m_spawnTime < 20f;
    }

    private static ItemDrop StackCandidate(ItemDrop item) =>
        Protected(item) ? null : item;

    /// <summary>
    /// Rewrites every three-argument Instantiate returning resultType into a call to the named
    /// static method, which must take and return the same types. Unless exactly one call matched,
    /// it throws, so a differently shaped method stops patching with an error rather than spawning
    /// unmarked drops.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceSpawn(
        IEnumerable<CodeInstruction> instructions, Type resultType, string replacement)
    {
        var source = new List<CodeInstruction>(instructions);
        int patched = 0;
        foreach (var instruction in source)
        {
            if (!(instruction.operand is MethodInfo method) ||
                method.DeclaringType != typeof(UnityEngine.Object) ||
                method.Name != nameof(UnityEngine.Object.Instantiate) ||
                method.ReturnType != resultType || method.GetParameters().Length != 3)
                continue;
            instruction.operand = AccessTools.Method(typeof(AreaHarvestPickup), replacement);
            patched++;
        }
        if (patched != 1)
            throw new InvalidOperationException("Harvest spawn path changed: " + replacement);
        return source;
    }

    internal static class Patches
    {
        [HarmonyPatch(typeof(Pickable), "Awake"), HarmonyPostfix]
        private static void PickableAwake(Pickable __instance) { Register(__instance); }

        [HarmonyPatch(typeof(Beehive), "Awake"), HarmonyPostfix]
        private static void HiveAwake(Beehive __instance) { Register(__instance); }

        /// <summary>
        /// The prefix and finalizer bracket the RPC. The prefix swaps in the marker scope, and the
        /// finalizer restores the previous scope even if the RPC throws, passing the exception on.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "RPC_Pick"), HarmonyPrefix]
        private static void BeforePickRpc(Pickable __instance, long sender, ref SpawnScope __state)
        { __state = Enter(__instance, sender); }

        [HarmonyPatch(typeof(Pickable), "RPC_Pick"), HarmonyFinalizer]
        private static Exception AfterPickRpc(Exception __exception, SpawnScope __state)
        { _scope = __state; return __exception; }

        [HarmonyPatch(typeof(Beehive), "RPC_Extract"), HarmonyPrefix]
        private static void BeforeHiveRpc(Beehive __instance, long caller, ref SpawnScope __state)
        { __state = Enter(__instance, caller); }

        [HarmonyPatch(typeof(Beehive), "RPC_Extract"), HarmonyFinalizer]
        private static Exception AfterHiveRpc(Exception __exception, SpawnScope __state)
        { _scope = __state; return __exception; }

        [HarmonyPatch(typeof(Pickable), "Drop"), HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> PickSpawn(IEnumerable<CodeInstruction> instructions)
        { return ReplaceSpawn(instructions, typeof(GameObject), nameof(SpawnPickable)); }

        /// <summary>
        /// RPC_Extract is both bracketed by the scope patches and rewritten here, so the honey
        /// spawned inside it sees the scope.
        /// </summary>
        [HarmonyPatch(typeof(Beehive), "RPC_Extract"), HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> HoneySpawn(IEnumerable<CodeInstruction> instructions)
        { return ReplaceSpawn(instructions, typeof(ItemDrop), nameof(SpawnHoney)); }

        /// <summary>
        /// Observe first sees a spawned drop's stamped data when the drop starts.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "Start"), HarmonyPostfix]
        private static void ItemStarted(ItemDrop __instance) { Observe(__instance); }

        [HarmonyPatch(typeof(ItemDrop), "AutoStackItems"), HarmonyPrefix]
        private static bool BeforeStack(ItemDrop __instance, bool __runOriginal = true)
        {
            // Honours another prefix that already skipped the original, and skips stacking for a
            // protected item.
            if (!__runOriginal) return false;
            return !Protected(__instance);
        }

        /// <summary>
        /// Inserts a call to StackCandidate after each GetComponent&lt;ItemDrop&gt; call, so a
        /// protected neighbour becomes null and is not merged. Unless exactly one call matched, it
        /// throws.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "AutoStackItems"), HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> StackTargets(
            IEnumerable<CodeInstruction> instructions)
        {
            var source = new List<CodeInstruction>();
            int patched = 0;
            foreach (var instruction in instructions)
            {
                source.Add(instruction);
                if (instruction.operand is MethodInfo method &&
                    method.Name == nameof(UnityEngine.Component.GetComponent) &&
                    method.ReturnType == typeof(ItemDrop))
                {
                    source.Add(new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(AreaHarvestPickup), nameof(StackCandidate))));
                    patched++;
                }
            }
            if (patched != 1)
                throw new InvalidOperationException("Harvest ground-stack path changed");
            return source;
        }
    }

    /// <summary>
    /// Until is the Time.time at or after which Drain discards the entry.
    /// </summary>
    private struct PendingDrop { public ItemDrop Item; public float Until; }
    private struct SpawnScope
    {
        public ZDOID Source;
        public long Peer;
        public long Token;
    }
}

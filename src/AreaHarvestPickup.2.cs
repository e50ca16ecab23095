using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming;

internal static class AreaHarvestPickup
{
  /// <summary>
  /// These three ZDO keys are written by the spawning owner and read by every client, so the names
  /// must stay the same on all peers.
  /// </summary>
  private const string SourceKey = "mw_harvest_source";
  private const string PeerKey = "mw_harvest_peer";
  private const string TokenKey = "mw_harvest_token";
  private const string MarkerRpc = "MW_AreaHarvest";
  /// <summary>
  /// Caps pickups per frame; the rest waits in the queue for later frames.
  /// </summary>
  private const int PerFrame = 8;
  private static readonly HarvestPickupRules<ZDOID> Claims = new();
  private static readonly Queue<PendingDrop> Drops = new();
  private static readonly HarvestPickupRules<Tuple<ZDOID, long>> Markers = new();
  private static readonly List<WeakReference<ZNetView>> Views = new();
  private static Player _player;
  private static SpawnScope _scope;
  private static long _nextToken;
  private static int _registrations;

  internal static void Expect(Component source, Player player)
  {
    if (!player || player != Player.m_localPlayer || !ZNet.instance) return;
    // Claims left over from a different local player must not carry over.
    if (_player != player) Clear();
    _player = player;
    var view = source.GetComponent<ZNetView>();
    if (!view || !view.IsValid()) return;
    // Each pick gets a fresh positive token, which the owner's RPC handler requires.
    var token = ++_nextToken;
    // The marker RPC goes out only when the claim is newly recorded here, so the owner learns who
    // picked and with which token.
    if (Claims.Expect(view.GetZDO().m_uid, ZDOMan.GetSessionID(), token,
                      Time.time)) view.InvokeRPC(MarkerRpc, token);
  }
  internal static void Clear() { Claims.Clear(); Drops.Clear(); _player = null; }
  internal static void Reset()
  {
    Clear();
    Markers.Clear();
    foreach (var weak in Views)
      if (weak.TryGetTarget(out var view))
        if (view) view.Unregister(MarkerRpc);
    Views.Clear();
    _registrations = 0;
    _scope = default;
  }

  internal static void Drain(Player player)
  {
    if (player != Player.m_localPlayer) return;
    // A dead, teleporting or changed player abandons all pending pickups.
    if (player.IsDead() || player.IsTeleporting() || _player != player)
    {
      Clear();
      return;
    }
    Claims.Expire(Time.time);
    if (!AreaHarvest.On)
    {
      Drops.Clear();
      return;
    }
    // Fixed before the loop, so drops re-queued below are not retried in the same frame.
    var count = Math.Min(PerFrame, Drops.Count);
    for (var n = 0; n < count; n++)
    {
      var entry = Drops.Dequeue();
      var item = entry.Item;
      if (!item || Time.time >= entry.Until) continue;
      var view = item.GetComponent<ZNetView>();
      if (!view || !view.IsValid()) continue;
      // Another peer owns the drop: ask for ownership and retry on a later frame until the 10 s
      // deadline passes.
      if (!item.CanPickup())
      {
        item.RequestOwn();
        Drops.Enqueue(entry);
        continue;
      }
      if (!item.m_autoPickup || item.IsPiece() || item.InTar() ||
          player.HaveUniqueKey(item.m_itemData.m_shared.m_name)) continue;
      item.Load();
      var inventory = player.GetInventory();
      if (!inventory.CanAddItem(item.m_itemData) ||
          item.m_itemData.GetWeight() +
            inventory.GetTotalWeight() > player.GetMaxCarryWeight()) continue;
      // A failed pickup saves the loaded item data back if we still own it.
      if (player.Pickup(item.gameObject)) continue;
      if (item && view.IsValid() && view.IsOwner()) item.Save();
    }
  }
  private static SpawnScope Enter(Component source, long peer)
  {
    // The caller's scope is returned for the finalizer to restore, so nested or failing pick RPCs
    // never leave a stale scope behind.
    var outer = _scope;
    var view = source.GetComponent<ZNetView>();
    _scope = default;
  // Only the owner spawns the drops, so only the owner can mark them.
  if (view == null || !view.IsValid() || !view.IsOwner()) return outer;
  var uid = view.GetZDO().m_uid;
  if (Markers.Take(Tuple.Create(uid, peer), peer, Time.time, out var token))
    _scope = new SpawnScope { Source = uid, Peer = peer, Token = token };
  return outer;
  }
  private static void Register(Component source)
  {
    var view = source.GetComponent<ZNetView>();
    if (view == null || !view.IsValid()) return;
    // Every 256 registrations, weak references to destroyed views are pruned.
    if (++_registrations % 256 == 0)
      Views.RemoveAll(weak => !weak.TryGetTarget(out var old) || !old);
    Views.Add(new WeakReference<ZNetView>(view));
    // Unregistering first means a repeat Awake on the same view swaps the handler instead of
    // adding a second.
    view.Unregister(MarkerRpc);
    view.Register<long>(MarkerRpc, (peer, token) =>
    {
      // Only the owner records markers, and only for a real peer with a positive token.
      if (!view.IsValid() || !view.IsOwner() || peer == 0L ||
          token <= 0L) return;
      Markers.Expect(Tuple.Create(view.GetZDO().m_uid, peer), peer, token, Time.time);
    });
  }
  private static void Mark(ItemDrop item)
  {
    // Outside a pick or extract RPC with a taken marker, drops stay unmarked.
    if (!item || _scope.Peer == 0L) return;
    if (_scope.Source == ZDOID.None) return;
    var view = item.GetComponent<ZNetView>();
    if (!view || !view.IsValid() || !view.IsOwner()) return;
    var zdo = view.GetZDO();
    zdo.Set(SourceKey, _scope.Source);
    zdo.Set(PeerKey, _scope.Peer);
    zdo.Set(TokenKey, _scope.Token);
  }
  /// <summary>
  /// Takes the same arguments as the Instantiate call it replaces in Pickable.Drop.
  /// </summary>
  private static GameObject SpawnPickable(GameObject original, Vector3 position,
                                          Quaternion rotation)
  {
    var result = UnityEngine.Object.Instantiate(original, position, rotation);
    Mark(result.GetComponent<ItemDrop>());
    return result;
  }
  private static ItemDrop SpawnHoney(ItemDrop original, Vector3 position,
                                     Quaternion rotation)
  {
    var result = UnityEngine.Object.Instantiate(original, position, rotation);
    Mark(result);
    return result;
  }

  // the mark survives sync from the owner, even before the ItemDrop is loaded
  private static void Observe(ItemDrop item)
  {
    if (!_player || _player != Player.m_localPlayer || _player.IsDead() ||
        _player.IsTeleporting()) return;
    // Bounds the queue at 4096 drops; later ones are not collected.
    if (Drops.Count >= 4096) return;
    var view = item.GetComponent<ZNetView>();
    if (!view || !view.IsValid()) return;
    var zdo = view.GetZDO();
    if (Claims.Claim(zdo.GetZDOID(SourceKey), zdo.GetLong(PeerKey),
                     zdo.m_uid, zdo.GetLong(TokenKey), Time.time))
    {
      // The claimed source is reported to CropReplant before the On check, so replant confirmation
      // works even with auto-pickup off.
      CropReplant.Confirm(zdo.GetZDOID(SourceKey));
      if (AreaHarvest.On)
        Drops.Enqueue(new PendingDrop { Item = item, Until = Time.time + 10f });
    }
  }
  private static bool Protected(ItemDrop item)
  {
    if (!item) return false;
    var view = item.GetComponent<ZNetView>();
    // Only marked drops are protected, and only for their first 20 s.
    if (!view || !view.IsValid() || view.GetZDO().GetLong(PeerKey) == 0L)
      return false;
    return Time.time - item.m_spawnTime < 20f;
  }
  private static ItemDrop StackCandidate(ItemDrop item)
  {
    // A protected drop is hidden as a stack target by returning null.
    return Protected(item) ? null : item;
  }
  private static IEnumerable<CodeInstruction>
    ReplaceSpawn(IEnumerable<CodeInstruction> instructions, Type resultType,
                 string replacement)
  {
    var input = new List<CodeInstruction>(instructions);
    var count = 0;
    foreach (var instruction in input)
    {
      if (instruction.operand is not System.Reflection.MethodInfo method) continue;
      if (method.DeclaringType != typeof(UnityEngine.Object) ||
          method.Name != "Instantiate" || method.ReturnType != resultType ||
          method.GetParameters().Length != 3) continue;
      instruction.operand = AccessTools.Method(typeof(AreaHarvestPickup), replacement);
      count++;
    }
    // Exactly one Instantiate must match; zero or several means the game code changed, and failing
    // the patch is better than spawning unmarked drops.
    if (count != 1)
      throw new InvalidOperationException($"Harvest spawn path changed: {replacement}");
    return input;
  }

  internal static class Patches
  {
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
    [HarmonyPostfix]
    private static void PickableAwake(Pickable __instance) => AreaHarvestPickup.Register(__instance);

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.Awake))]
    [HarmonyPostfix]
    private static void HiveAwake(Beehive __instance) => AreaHarvestPickup.Register(__instance);

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
    [HarmonyPrefix]
    private static void BeforePickRpc(Pickable __instance, long sender,
                                      ref SpawnScope __state)
    { __state = AreaHarvestPickup.Enter(__instance, sender); }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
    [HarmonyFinalizer]
    private static Exception AfterPickRpc(Exception __exception, SpawnScope __state)
    {
      // The finalizer restores the outer scope and rethrows any exception unchanged.
      AreaHarvestPickup._scope = __state;
      return __exception;
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.RPC_Extract))]
    [HarmonyPrefix]
    private static void BeforeHiveRpc(Beehive __instance, long caller,
                                      ref SpawnScope __state)
    { __state = AreaHarvestPickup.Enter(__instance, caller); }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.RPC_Extract))]
    [HarmonyFinalizer]
    private static Exception AfterHiveRpc(Exception __exception, SpawnScope __state)
    {
      AreaHarvestPickup._scope = __state;
      return __exception;
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Drop))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction>
      PickSpawn(IEnumerable<CodeInstruction> instructions) =>
      ReplaceSpawn(instructions, typeof(GameObject), nameof(SpawnPickable));

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.RPC_Extract))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction>
      HoneySpawn(IEnumerable<CodeInstruction> instructions) =>
      ReplaceSpawn(instructions, typeof(ItemDrop), nameof(SpawnHoney));

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Start))]
    [HarmonyPostfix]
    private static void ItemStarted(ItemDrop __instance) =>
      AreaHarvestPickup.Observe(__instance);

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.AutoStackItems))]
    [HarmonyPrefix]
    private static bool BeforeStack(ItemDrop __instance, bool __runOriginal = true)
    {
      // Another prefix has already cancelled the original, so keep it cancelled.
      if (!__runOriginal) return false;
      // an animated fresh pull remains protected, not permanently separate
      return !AreaHarvestPickup.Protected(__instance);
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.AutoStackItems))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction>
      StackTargets(IEnumerable<CodeInstruction> instructions)
    {
      var result = new List<CodeInstruction>();
      var count = 0;
      foreach (var instruction in instructions)
      {
        result.Add(instruction);
        // After the single GetComponent<ItemDrop>, the component passes through StackCandidate, so
        // protected neighbours are skipped as merge targets.
        if (instruction.operand is System.Reflection.MethodInfo method &&
            method.Name == "GetComponent" && method.ReturnType == typeof(ItemDrop))
        {
          result.Add(new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(AreaHarvestPickup), nameof(StackCandidate))));
          count++;
        }
      }
      if (count != 1)
        throw new InvalidOperationException("Harvest ground-stack path changed");
      return result;
    }
  }

  private struct PendingDrop { public ItemDrop Item; public float Until; }
  private struct SpawnScope { public ZDOID Source; public long Peer; public long Token; }
}

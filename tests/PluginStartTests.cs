using System;
using System.IO;
using System.Linq;
using CyriBex.Farming;
using CyriBex.Farming.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in as the example host does, once for the tests of this class.</summary>
public sealed class StartedPlugin : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "cyribex-farming-" + Guid.NewGuid().ToString("N"));
    public StartedPlugin() { ExampleHost.Start(Folder); }
    public void Dispose() { ExampleHost.Stop(); }
}

public class PluginStartTests : IClassFixture<StartedPlugin>
{
    readonly StartedPlugin _host;
    public PluginStartTests(StartedPlugin host) { _host = host; }

    [Fact]
    public void Start_WritesEveryFeaturesSettingsAndPatchesTheGame()
    {
        string cfg = File.ReadAllText(ExampleHost.Plugin.Config.ConfigFilePath);
        foreach (string key in new[] { "plant_grid", "plant_everything", "area_harvest", "harvest_pickup", "plant_return",
                     "debris_clear", "terrain_brush_size", "hoe_clears_obstacles", "plant_tuning", "plant_names", "plant_grid_default_5" })
            Assert.Contains("\n" + key + " = ", cfg);
        var owners = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).ToHashSet();
        foreach (string feature in new[] { "grid", "wild", "harvest", "timers", "resource_health", "plant_return",
                     "removal_feedback", "debris_clear", "terrain_brush", "plant_tuning", "plant_text" })
            Assert.Contains(FarmingPlugin.Guid + "." + feature, owners);
    }

    [Fact]
    public void AltPickingACrop_RunsThePrefixTranspilerAndPostfixSoTheDropIsCollected()
    {
        Player player = ExampleHost.LocalPlayer;
        GameObject crop = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Carrot"),
            player.transform.position + Vector3.forward, Quaternion.identity);
        Assert.True(crop.GetComponent<Pickable>().Interact(player, false, true));
        ItemDrop drop = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .FirstOrDefault(d => d.m_itemData.m_shared.m_name == "$item_carrot");
        // The transpiled Pickable.Drop stamps the drop with the crop it came from.
        Assert.NotNull(drop);
        Assert.Equal(crop.GetComponent<ZNetView>().GetZDO().m_uid, drop.GetComponent<ZNetView>().GetZDO().GetZDOID("mw_harvest_source"));
        for (int frame = 0; frame < 40; frame++) EngineLoop.Tick();
        // ItemDrop.Start's postfix queues it and Player.Update's postfix picks it up.
        Assert.Equal(1, player.GetInventory().CountItems("$item_carrot"));
    }
}

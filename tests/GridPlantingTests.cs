using System.Linq;
using CyriBex.Core;
using CyriBex.Farming;
using CyriBex.Farming.Example;
using UnityEngine;
using Xunit;
using static PluginStartTests;

[Collection("Started plug-in")]
public class GridPlantingTests
{
    static Setting<T> Find<T>(string key) => (Setting<T>)Settings.Find("farming." + key);

    static int Seeds() => ExampleHost.LocalPlayer.GetInventory().CountItems("$item_carrotseeds");

    /// <summary>Hoes the ground of a square of points 2 m apart, from (x, z) on, count to a side.</summary>
    static void Hoe(float x, float z, int count)
    {
        for (int i = 0; i < count; i++)
            for (int j = 0; j < count; j++) Place("$item_hoe", "cultivate", Ground(x + 2f * i, z + 2f * j), 1f);
    }

    /// <summary>The planted carrots (live network objects) within the radius of the point.</summary>
    static Plant[] Planted(Vector3 at, float radius) => Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
        .Where(plant => plant.m_nview != null && plant.m_nview.IsValid() && Utils.DistanceXZ(plant.transform.position, at) < radius).ToArray();

    /// <summary>Adds or takes carrot seeds until the bag holds the count.</summary>
    static void SeedsTo(int count)
    {
        Inventory bag = ExampleHost.LocalPlayer.GetInventory();
        ItemDrop.ItemData seeds = ObjectDB.instance.GetItemPrefab("CarrotSeeds").GetComponent<ItemDrop>().m_itemData.Clone();
        seeds.m_stack = count - Seeds();
        if (seeds.m_stack > 0) bag.AddItem(seeds); else bag.RemoveItem("$item_carrotseeds", -seeds.m_stack);
    }

    /// <summary>Plants carrots with the cultivator at the point, with stamina for a whole grid and seeds to spare.</summary>
    static void Plant(Vector3 at)
    {
        Player player = ExampleHost.LocalPlayer;
        SeedsTo(30);
        float stamina = player.m_maxStamina;
        player.m_maxStamina = 1000f;
        try { Place("$item_cultivator", "sapling_carrot", at, 1f); }
        finally { player.m_maxStamina = stamina; }
    }

    [Fact]
    public void CultivatorClick_PlantsTheWholeGridSpacedAsSetPaidASeedACellAndTellsWhyTheAnchorIsRefused()
    {
        Hoe(2100f, 2100f, 4);
        TMPro.TMP_Text cost = Hud.instance.m_requirementItems[0].GetComponent<TMPro.TMP_Text>();
        var roof = new GameObject("Roof");
        roof.AddComponent<BoxCollider>();
        roof.transform.position = Vector3.down * 1000f;
        try
        {
            Vector3 at = Ground(2100f, 2100f);
            Player player = ExampleHost.LocalPlayer;
            Planting(at, () =>
            {
                // Frame by frame the ghost grows a copy for every cell of the grid, with the anchor
                // ring and the row and column lines.
                Frames(4);
                Assert.Equal(24, Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(ghost => ghost.name == "FarmingGhost" && Utils.DistanceXZ(ghost.position, at) < 12f));
                Assert.Equal(new[] { "Anchor", "Columns", "Rows" }, Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None)
                    .Where(line => line.transform.parent.name == "CyriBex_FarmingGridLines" && line.positionCount > 1).Select(line => line.name).OrderBy(name => name));
                // The piece info shows what the whole grid costs: a seed for each cell that fits.
                Assert.StartsWith("$item_carrotseeds 24/", cost.text);
            });
            // A frame after the cultivator is put away, the copies and the lines are gone.
            Assert.DoesNotContain(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), ghost => ghost.name == "FarmingGhost");
            Assert.DoesNotContain(Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None), line => line.transform.parent.name == "CyriBex_FarmingGridLines");
            int seeds = 30;
            Plant(at);
            // The 5 x 5 grid at the carrot's 2 m spacing: the far corner is not hoed and is refused.
            Plant[] planted = Planted(at + new Vector3(4f, 0f, 4f), 7f);
            Assert.Equal(24, planted.Length);
            Assert.All(planted, plant => Assert.Equal(0f, Mathf.Repeat(plant.transform.position.x - at.x + 0.01f, 2f), 1));
            Assert.DoesNotContain(planted, plant => Utils.DistanceXZ(plant.transform.position, at + new Vector3(8f, 0f, 8f)) < 0.5f);
            Assert.Equal(seeds - 24, Seeds());
            // Under a roof the anchor is refused and the player is told why.
            Vector3 roofed = Ground(2120f, 2100f);
            Place("$item_hoe", "cultivate", roofed, 1f);
            roof.transform.position = roofed + Vector3.up * 3f;
            Planting(roofed, () => Assert.False(player.TryPlacePiece(player.GetSelectedPiece())));
            Assert.Equal("Center: $piece_plant_nosun", MessageHud.instance.m_messages.Last());
            Assert.Empty(Planted(roofed, 1f));
        }
        finally { Object.Destroy(roof); }
    }

    [Fact]
    public void GridClick_PlantsEveryCellShownPayableAsTheAnchorIsPaidAfterTheClick()
    {
        Player player = ExampleHost.LocalPlayer;
        var rows = Find<float>("plant_rows");
        var columns = Find<float>("plant_columns");
        Hoe(2500f, 2100f, 3);
        Hoe(2520f, 2100f, 3);
        rows.Value = 2f;
        columns.Value = 3f;
        float stamina = player.m_maxStamina;
        try
        {
            // Exactly six seeds for the six cells, stamina to spare: all six are planted.
            SeedsTo(6);
            player.m_maxStamina = 1000f;
            Place("$item_cultivator", "sapling_carrot", Ground(2500f, 2100f), 1f);
            Assert.Equal((6, 0), (Planted(new Vector3(2502f, 0f, 2102f), 4f).Length, Seeds()));
            // Seeds to spare, stamina for five crops: five are planted.
            SeedsTo(30);
            player.m_maxStamina = 5f * Item("$item_cultivator").m_shared.m_attack.m_attackStamina;
            Place("$item_cultivator", "sapling_carrot", Ground(2520f, 2100f), 1f);
            Assert.Equal(5, Planted(new Vector3(2522f, 0f, 2102f), 4f).Length);
        }
        finally { rows.Value = columns.Value = 5f; player.m_maxStamina = stamina; }
    }

    [Fact]
    public void SnapSpreadAndRotation_PutTheCropOnTheWorldGridBesideItsNeighbourOrScatterAndTurnIt()
    {
        var rows = Find<float>("plant_rows");
        var columns = Find<float>("plant_columns");
        var world = Find<bool>("plant_world_grid");
        var spread = Find<bool>("plant_spread");
        var turn = Find<bool>("plant_rotation");
        Hoe(2300f, 2300f, 3);
        rows.Value = columns.Value = 1f;
        world.Value = true;
        turn.Value = false;
        try
        {
            // Aimed off the 2 m world grid, the crop lands on it, unturned.
            Plant(Ground(2300.7f, 2300.6f));
            Plant first = Assert.Single(Planted(new Vector3(2300f, 0f, 2300f), 1.5f));
            Assert.Equal((2300f, 2300f), (first.transform.position.x, first.transform.position.z));
            Assert.Equal(Quaternion.identity, first.transform.rotation);
            // Off the world grid, beside a crop it snaps to the neighbouring cell of that crop's grid.
            world.Value = false;
            Plant(Ground(2302.4f, 2299.5f));
            Assert.Single(Planted(new Vector3(2302f, 0f, 2300f), 0.01f));
            // Scattered and turned, it leaves the grid point by no more than the spread allows.
            Vector3 lone = Ground(2310f, 2310f);
            Place("$item_hoe", "cultivate", lone, 1f);
            spread.Value = turn.Value = true;
            Plant(lone);
            Plant scattered = Assert.Single(Planted(lone, 1.5f));
            float off = Utils.DistanceXZ(scattered.transform.position, lone);
            Assert.InRange(off, 0.001f, PlantingRules.Spread(2f));
            Assert.NotEqual(Quaternion.identity, scattered.transform.rotation);
        }
        finally { rows.Value = columns.Value = 5f; world.Value = spread.Value = false; turn.Value = true; }
    }
}

/*
 * A BepInEx plugin that hands its start, leaving and end to ModuleLife under the name "farming".
 * Its Init builds one settings page and initializes each farming feature on it in turn.
 */
using BepInEx;
using CyriBex.Core;

namespace CyriBex.Farming
{
    [BepInPlugin(Guid, DisplayName, "1.0.1")]
    [BepInDependency("miteren.cyribex.core", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("miteren.cyribex.crafting", BepInDependency.DependencyFlags.SoftDependency)]
    public class FarmingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the prefix of feature Harmony IDs, such as the one DebrisClear builds.
        /// </summary>
        public const string Guid = "miteren.cyribex.farming";
        public const string DisplayName = "Cyribex: Farming";

        /// <summary>
        /// Init is passed to ModuleLife rather than called here.
        /// </summary>
        private void Awake() => ModuleLife.Start("farming", Init);

        private void OnDisable() => ModuleLife.Leaving("farming");

        private void OnDestroy() => ModuleLife.End("farming");

        private void Init()
        {
            var page = Settings.Page(Config, "farming", "Farming");

            GridPlanting.Init(page);
            // Called right after GridPlanting.Init, with the same Config.
            GridPlanting.MigrateDefault(Config);
            WildPlants.Init(page);
            AreaHarvest.Init(page);
            GrowthTimers.Init();
            ResourceHealth.Init();
            CultivatorReturn.Init(page);
            RemovalFeedback.Init();
            DebrisClear.Init(page);
            TerrainBrush.Init(page);
            ObstacleClear.Init(page);
            PlantTuning.Init(page);
            PlantText.Init(page);
            BuildControls.Init();

            // Runs after every feature Init, so the current settings are all set up before the
            // retired keys are handed to DropRetired.
            Settings.DropRetired(Config, new[] { "plant_wither_guard", "growth_timers", "resource_health", "plant_text" });

            MwLog.Debug("farming ready");
        }
    }
}

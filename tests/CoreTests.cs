/*
 * xUnit checks of the core helpers: a setting changed through a Settings.Page toggle fires Changed
 * once and is read back false by a fresh ConfigFile on the same path, Settings.DropRetired removes
 * only the listed keys from a file, and ModuleLife starts a name once, runs its Ledger teardown on
 * End and reports a throwing init as Failed and logged.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using CyriBex.Core;
using Xunit;

public class CoreTests
{
    /// <summary>
    /// A new random folder per call keeps each test's file apart; only the DropRetired test creates
    /// the folder itself, as it writes the file before any load.
    /// </summary>
    static string NewConfigPath() => Path.Combine(Path.GetTempPath(), "cyribex-core-" + Guid.NewGuid().ToString("N"), "test.cfg");

    [Fact]
    public void PageSetting_IsSavedToTheConfigFileAndReadBackByANewLoad()
    {
        string path = NewConfigPath();
        Setting<bool> setting = Settings.Page(new ConfigFile(path, true), "test", "Test").Toggle("flag", "Flag", true);
        int changes = 0;
        setting.Changed += () => changes++;
        setting.Value = false;
        Assert.Equal(1, changes);
        Assert.False(Settings.Page(new ConfigFile(path, true), "test", "Test").Toggle("flag", "Flag", true).Value);
    }

    [Fact]
    public void DropRetired_RemovesOnlyTheListedKeysFromAnExistingFile()
    {
        string path = NewConfigPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "[Farming]\nplant_text = true\nplant_rows = 3\n\n[Old]\ngrowth_timers = false\nkept_orphan = x\n");
        var config = new ConfigFile(path, true);
        Settings.Page(config, "farming", "Farming").Toggle("plant_text", "Plant text", true);
        // growth_timers exists only in the file and resource_health nowhere, so unbound and absent
        // keys are both covered.
        Settings.DropRetired(config, new[] { "plant_text", "growth_timers", "resource_health" });
        string text = File.ReadAllText(path);
        Assert.DoesNotContain("plant_text", text);
        Assert.DoesNotContain("growth_timers", text);
        Assert.Contains("plant_rows = 3", text);
        Assert.Contains("kept_orphan = x", text);
    }

    [Fact]
    public void ModuleLife_RunsInitOnceRunsItsTeardownAndReportsAFailedInit()
    {
        int inits = 0;
        bool tornDown = false;
        Assert.True(ModuleLife.Start("core-test", () => { inits++; Ledger.Add("core test", () => tornDown = true); }));
        Assert.False(ModuleLife.Start("core-test", () => inits++));
        Assert.Equal(1, inits);
        ModuleLife.End("core-test");
        Assert.True(tornDown);

        Assert.False(ModuleLife.Start("core-test-broken", () => throw new InvalidOperationException("boom")));
        Assert.Equal(ModuleLife.State.Failed, ModuleLife.Of("core-test-broken"));
        Assert.Contains(ManualLogSource.Lines, line => line.Contains("core-test-broken failed to start") && line.Contains("boom"));
        ModuleLife.End("core-test-broken");
    }
}

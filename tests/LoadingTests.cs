/*
 * Loading and unloading the plug-in as the loader does, and the settings file it writes and
 * migrates.
 */
using System.IO;
using System.Reflection;
using Ellavex.ManualStationPull;
using ManualStationPull.Example;
using UnityEngine;
using Xunit;

namespace ManualStationPull.Tests;

public sealed class LoadingTests : PluginTest
{
    /// <summary>
    /// The settings file under ConfigDir; the first test reads it and the second overwrites it
    /// before each load.
    /// </summary>
    private string ConfigFile => Path.Combine(ConfigDir, "Ellavex.ManualStationPull.cfg");

    [Fact]
    public void LoadingWritesTheSettingsAndPatchesTheGameUntilUnloaded()
    {
        var ore = W.Targets["smelter.ore"];
        var text = File.ReadAllText(ConfigFile);
        foreach (var section in new[] { "General", "Controls", "Stations", "Selection", "Safety", "Diagnostics", "Wood", "SelectorLayout", "Automation" })
            Assert.Contains("[" + section + "]", text);
        Assert.All(new object[] { Mod.Settings, Mod.Scanner, Mod.Selections, Mod.Stations, Mod.Supplies, Mod.SelectorHotkey, Mod.SelectorUI }, Assert.NotNull);

        // Two stocked ores and no choice: the plug-in asks instead of letting the game load one.
        Assert.False(P.Interact(ore));
        Assert.Contains("Alt + F1", LastMessage);
        Assert.Equal(5, Count(P.GetInventory(), "CopperOre"));

        // Destroy takes effect only at the end of a frame, so RunFrame must run before the next
        // interaction; with the plug-in gone the game loads one ore, 5 becoming 4, and the smelter
        // queue holds 1.
        Object.Destroy(W.Plugin.gameObject);
        Engine.RunFrame();
        Assert.True(P.Interact(ore));
        Assert.Equal(4, Count(P.GetInventory(), "CopperOre"));
        Assert.Equal(1, Queue(W.Smelter));
    }

    [Fact]
    public void AnOldScaleMigratesOnceAndEachBackupIsWrittenOnce()
    {
        Directory.CreateDirectory(ConfigDir);
        var percent = 0;
        // Replaces the settings file and lets a frame pass so the old instance is fully destroyed
        // before the assembly loads again and reads the new file; percent keeps the loaded scale.
        void Load(string text)
        {
            File.WriteAllText(ConfigFile, text);
            Object.Destroy(ManualStationPullPlugin.Instance.gameObject);
            Engine.RunFrame();
            World.LoadPlugin(Assembly.Load("ManualStationPull"));
            percent = ManualStationPullPlugin.Instance.Settings.DefaultScalePercent.Value;
        }
        var scaled = "[SelectorLayout]\nScale = 0.5\n";
        File.WriteAllText(ConfigFile, scaled);
        // The file is in place before W is first read, so a 0.5 scale is expected as 71 percent,
        // with the untouched text kept as a backup.
        _ = W;
        Assert.Equal(71, Mod.Settings.DefaultScalePercent.Value);
        Assert.Equal(scaled, File.ReadAllText(ConfigFile + ".pre-personal-layout.bak"));
        Assert.False(File.Exists(ConfigFile + ".pre-0.3.0.bak"));

        var older = "[General]\nEnabled = true\n";
        Load(older);
        // A file with no scale gives 100 percent and is kept once in the other backup.
        Assert.Equal(100, percent);
        Assert.Equal(older, File.ReadAllText(ConfigFile + ".pre-0.3.0.bak"));

        Load("[SelectorLayout]\nScale = 1.2\n");
        Assert.Equal(150, percent);
        // Neither backup changes on later loads: each still holds the first file it was made from.
        Load("[General]\nEnabled = false\n");
        Assert.Equal(scaled, File.ReadAllText(ConfigFile + ".pre-personal-layout.bak"));
        Assert.Equal(older, File.ReadAllText(ConfigFile + ".pre-0.3.0.bak"));
    }
}

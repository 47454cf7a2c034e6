/*
 * Shared by every test: the host and the example's base are started in a fresh settings folder,
 * with the plug-in loaded as the loader loads it and its Harmony patches on the stand-in, and the
 * whole scene is unloaded afterwards. The helpers drive the plug-in as a player would.
 */
using System;
using System.IO;
using System.Linq;
using Ellavex.ManualStationPull;
using ManualStationPull.Example;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManualStationPull.Tests;

public abstract class PluginTest : IDisposable
{
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "msp-tests-" + Guid.NewGuid().ToString("N"));
    private World? _world;

    /// <summary>Started on first use, so that a test can write files into the settings folder first.</summary>
    internal World W => _world ??= World.Start(ConfigDir);
    internal ManualStationPullPlugin Mod => W.Plugin ? ManualStationPullPlugin.Instance : null!;
    internal Player P => W.Player;

    public void Dispose()
    {
        Engine.Clear();
        InventoryGui.m_visible = false;
        if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
    }

    internal static void Frame(params KeyCode[] keys)
    {
        Input.Press(keys);
        Engine.RunFrame();
    }

    internal void OpenSelector(string target)
    {
        P.m_hovering = W.Targets[target];
        Frame(KeyCode.LeftAlt, KeyCode.F1);
    }

    internal Transform Panel => Mod.SelectorUI.transform.Find("ManualStationPull_Canvas").Find("SelectorPanel");
    internal Transform Rows => Panel.Find("Scroll").Find("Viewport").Find("Content");
    internal string Title => Panel.Find("Header").Find("Title").GetComponent<Text>().text;

    /// <summary>A button by name, or the button labelled so in the named row.</summary>
    internal void Click(string name, string? label = null)
    {
        var button = Panel.gameObject.GetComponentsInChildren<Button>(false).First(b => label == null ? b.name == name
            : b.transform.parent.name == name && b.GetComponentInChildren<Text>(true).text == label);
        button.OnPointerClick(new PointerEventData(null));
    }

    internal static ZDO Zdo(Component station) => station.GetComponent<ZNetView>().GetZDO();
    internal static float Fuel(Component station) => Zdo(station).GetFloat(ZDOVars.s_fuel);
    internal static int Queue(Smelter smelter) => Zdo(smelter).GetInt(ZDOVars.s_queued);

    internal static int Count(Inventory inventory, string prefab) =>
        inventory.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    internal static void RemoveAll(Inventory inventory, string prefab) => inventory.GetAllItems().RemoveAll(i => i.m_dropPrefab.name == prefab);

    internal static ItemDrop[] GroundCoal() => Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.name == "Coal(Clone)").ToArray();

    internal string LastMessage => Localization.instance.Localize(P.m_messages.Last());
}

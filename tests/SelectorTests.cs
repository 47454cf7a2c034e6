/*
 * The ore picker window: the shortcut that opens it, picking an ore, editing the ore order, where
 * saved orders are found, and the window's own layout and closing rules.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Ellavex.ManualStationPull.Core;
using Ellavex.ManualStationPull.UI;
using ManualStationPull.Example;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ManualStationPull.Tests;

public sealed class SelectorTests : PluginTest
{
    /// <summary>
    /// Joins every text under a row, inactive ones included, with "|", so one string check covers
    /// the name label and the count label together.
    /// </summary>
    private static string Texts(Transform row) => string.Join("|", row.gameObject.GetComponentsInChildren<Text>(true).Select(t => t.text));

    [Fact]
    public void TheShortcutOpensTheWindowOnlyOnAnOreHatchWithNoScreenOpen()
    {
        // chest1 is not a station port, so the shortcut only posts the hint message and leaves the
        // window shut.
        OpenSelector("chest1");
        Assert.False(Mod.SelectorUI.IsOpen);
        Assert.Equal("Aim at a smelter's ore hatch, a kiln, an oven or a fire first.", LastMessage);

        // With the inventory screen marked open, the same shortcut on a valid ore hatch is
        // ignored.
        InventoryGui.m_visible = true;
        OpenSelector("smelter.ore");
        Assert.False(Mod.SelectorUI.IsOpen);
        InventoryGui.m_visible = false;

        // Forgetting tin ore hides it from the list. F1 without Alt does nothing, and the right
        // Alt key works as well as the left. The one active row is copper, with 15 in total and 10
        // of them in chests.
        P.m_knownMaterials.Remove("$item_tinore");
        Frame(KeyCode.F1);
        Assert.False(Mod.SelectorUI.IsOpen);
        Frame(KeyCode.RightAlt, KeyCode.F1);
        Assert.True(Mod.SelectorUI.IsOpen);
        Assert.Equal("Select ore", Title);
        var row = Assert.Single(Rows.Cast<Transform>(), r => r.gameObject.activeSelf);
        Assert.Equal("Input_CopperOre", row.name);
        Assert.Equal("Copper ore|x15\nChests: 10", Texts(row));
    }

    [Fact]
    public void PickingAnOreSavesItClosesTheWindowAndLoadsOneUnit()
    {
        // Picking copper saves it as the whole order and loads one unit from the pack, taking the
        // carried count from 5 to 4.
        OpenSelector("smelter.ore");
        Click("Input_CopperOre");
        Assert.False(Mod.SelectorUI.IsOpen);
        Assert.Equal(new[] { "CopperOre" }, Mod.Selections.GetOrder(W.Smelter, P));
        Assert.Equal(4, Count(P.GetInventory(), "CopperOre"));

        // No tin is carried, so the unit comes from chest1, which goes from 10 to 9. It passes
        // through the pack without staying there, and the smelter queue then holds both picks in
        // load order.
        OpenSelector("smelter.ore");
        Click("Input_TinOre");
        Assert.Equal(9, Count(W.Chest1.GetInventory(), "TinOre"));
        Assert.Equal(0, Count(P.GetInventory(), "TinOre"));
        Assert.Equal("CopperOre,TinOre", Zdo(W.Smelter).GetString("queue"));
    }

    /// <summary>The game refuses the plug-in's own add.</summary>
    private static bool Refuse(ref bool __result) => !StationInputService.IsBypassing || (__result = false);

    [Fact]
    public void AnOreFromAChestNeedsAFreeSlotAndGoesBackWhenTheGameRefusesIt()
    {
        // A two-slot pack with both slots filled leaves no room for a unit taken from a chest. The
        // free-slot message is not the last one posted, so it is read from the second-to-last
        // entry, and the chest keeps all 10 tin.
        var pack = P.m_inventory;
        P.m_inventory = new Inventory(2);
        P.m_inventory.AddItem(World.Prefab("Wood"), 1);
        P.m_inventory.AddItem(World.Prefab("Coal"), 1);
        OpenSelector("smelter.ore");
        Click("Input_TinOre");
        Assert.Equal("You need a free inventory slot to take from a chest.", Localization.instance.Localize(P.m_messages[^2]));
        Assert.Equal(10, Count(W.Chest1.GetInventory(), "TinOre"));

        P.m_inventory = pack;
        var harmony = new Harmony("tests.refuse");
        // The prefix skips the real OnAddOre and makes it return false only while the plug-in adds
        // through its bypass, so ordinary calls still run.
        harmony.Patch(AccessTools.Method(typeof(Smelter), nameof(Smelter.OnAddOre)), new HarmonyMethod(typeof(SelectorTests), nameof(Refuse)));
        try
        {
            OpenSelector("smelter.ore");
            Click("Input_TinOre");
        }
        finally { harmony.UnpatchAll("tests.refuse"); }
        // When the game refuses the add, the tin goes back to chest1 rather than staying in the
        // pack, and the smelter queue stays empty.
        Assert.Equal("Could not load the chosen input.", LastMessage);
        Assert.Equal(10, Count(W.Chest1.GetInventory(), "TinOre"));
        Assert.Equal(0, Count(P.GetInventory(), "TinOre"));
        Assert.Equal(0, Queue(W.Smelter));
    }

    [Fact]
    public void TheOrderModeEditsTheSavedOrder()
    {
        // The order mode edits the saved list directly: Add appends, Up swaps with the entry above
        // and Remove drops the entry. A list built here counts as ranked.
        OpenSelector("smelter.ore");
        Click("OreOrderMode");
        Assert.Equal("Ore order", Title);
        Click("CopperOre", "Add");
        Click("TinOre", "Add");
        Assert.Equal(new[] { "CopperOre", "TinOre" }, Mod.Selections.GetOrder(W.Smelter, P));
        Click("TinOre", "Up");
        Assert.Equal(new[] { "TinOre", "CopperOre" }, Mod.Selections.GetOrder(W.Smelter, P));
        Click("TinOre", "Remove");
        Assert.Equal(new[] { "CopperOre" }, Mod.Selections.GetOrder(W.Smelter, P));
        Assert.True(Mod.Selections.HasRankedOrder(W.Smelter, P));
    }

    [Fact]
    public void TheWoodOrderWindowEditsTheWoodOrder()
    {
        // Aiming at the oven opens the wood order instead of the ore list. Allow appends FineWood
        // after Wood, Up moves it first, and Protect takes Wood out of the order.
        OpenSelector("oven");
        Assert.Equal("Wood order", Title);
        Click("FineWood", "Allow");
        Click("FineWood", "Up");
        Assert.Equal(new[] { "FineWood", "Wood" }, Mod.Supplies.Preferences.Read(P));
        Click("Wood", "Protect");
        Assert.Equal(new[] { "FineWood" }, Mod.Supplies.Preferences.Read(P));
    }

    [Fact]
    public void OlderOrdersMoveToTheStampedKeyAndTheOldFileIsReadAfterABackup()
    {
        // The older per-location key is built from the prefab and each coordinate times 100.
        // Reading the order moves its value to the key stamped with the station id and deletes the
        // old key.
        var zdo = Zdo(W.Smelter);
        var prefix = "Ellavex.ManualStationPull.Ore.v1.1/";
        var position = zdo.GetPosition();
        var locationKey = prefix + zdo.GetPrefab() + "/" + position.x * 100 + "/" + position.y * 100 + "/" + position.z * 100;
        P.m_customData[locationKey] = "+TinOre";
        Assert.Equal(new[] { "TinOre" }, Mod.Selections.GetOrder(W.Smelter, P));
        Assert.Equal("+TinOre", P.m_customData[prefix + "station/" + zdo.m_uid]);
        Assert.False(P.m_customData.ContainsKey(locationKey));

        var file = Path.Combine(ConfigDir, "Ellavex.ManualStationPull.selections.tsv");
        // The legacy tab-separated file holds a plain pick and an ore-order line for player 2.
        // Reading for that player returns the ore-order line as a ranked order and leaves a
        // byte-identical backup. The result is then stored on the character with a leading "+".
        var legacy = "# old selections\n1|2|zdo:" + zdo.m_uid + "\tTinOre\n1|2|zdo:" + zdo.m_uid + "|ore-order-v1\tCopperOre,TinOre\n";
        File.WriteAllText(file, legacy);
        var other = new GameObject("Other").AddComponent<Player>();
        other.m_playerID = 2;
        Assert.Equal(new[] { "CopperOre", "TinOre" }, Mod.Selections.GetOrder(W.Smelter, other));
        Assert.True(Mod.Selections.HasRankedOrder(W.Smelter, other));
        Assert.Equal(legacy, File.ReadAllText(file + ".pre-character-storage.bak"));
        Assert.Equal("+CopperOre,TinOre", other.m_customData[prefix + "station/" + zdo.m_uid]);
    }

    [Fact]
    public void TheWindowLayoutIsSavedForTheCharacterAndRestored()
    {
        // Theme, scale and opacity are set through the settings panel. Dragging the title then
        // moves the panel by the pointer's offset, -200 by 100.
        OpenSelector("smelter.ore");
        var panel = (RectTransform)Panel;
        Click("DisplaySettingsButton");
        Click("CompactTheme");
        var sliders = Panel.gameObject.GetComponentsInChildren<Slider>(false);
        sliders.First(s => s.name == "ScaleSlider").value = 120f;
        sliders.First(s => s.name == "OpacitySlider").value = 50f;
        Click("DisplaySettingsButton");
        var title = (RectTransform)Panel.Find("Header").Find("Title");
        var start = RectTransformUtility.ScreenCenter(title);
        Panel.GetComponentInChildren<SelectorDrag>().OnBeginDrag(new PointerEventData(null) { position = start });
        Panel.GetComponentInChildren<SelectorDrag>().OnDrag(new PointerEventData(null) { position = start + new Vector2(-200f, 100f) });
        var moved = panel.anchoredPosition;
        Assert.Equal(-200f, moved.x, 2);
        Assert.Equal(100f, moved.y, 2);
        Frame(KeyCode.Escape);

        // After Escape and reopening, four things come back: the width the compact theme gives,
        // the scale and opacity set by the sliders, and the dragged position.
        OpenSelector("smelter.ore");
        Assert.Equal(548f, panel.sizeDelta.x);
        Assert.Equal(.84f, panel.localScale.x, 3);
        Assert.Equal(moved.x, panel.anchoredPosition.x, 2);
        Assert.Equal(moved.y, panel.anchoredPosition.y, 2);
        Assert.Equal(.48f, Panel.GetComponent<SelectorBackground>().color.a, 3);
    }

    [Fact]
    public void TheOpenWindowTakesTheInputAndClosesOnEscapeOrDistance()
    {
        // Opening frees a locked, hidden cursor and reports the inventory screen as visible. The
        // game therefore refuses other interactions, such as fuelling the fire.
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
        OpenSelector("smelter.ore");
        Assert.True(Cursor.visible);
        Assert.True(InventoryGui.IsVisible());
        Assert.False(P.Interact(W.Fire.gameObject));
        Assert.Equal(0f, Fuel(W.Fire));

        // Escape puts the cursor back exactly as it was before opening.
        Frame(KeyCode.Escape);
        Assert.False(Mod.SelectorUI.IsOpen);
        Assert.False(Cursor.visible);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(InventoryGui.IsVisible());

        // An extra frame with the player in place keeps the window open. Moving the player to x
        // 10.5 closes it on the next frame.
        OpenSelector("smelter.ore");
        Engine.RunFrame();
        Assert.True(Mod.SelectorUI.IsOpen);
        P.transform.position = new Vector3(10.5f, 0f, 0f);
        Engine.RunFrame();
        Assert.False(Mod.SelectorUI.IsOpen);
    }
}

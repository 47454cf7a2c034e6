/*
 * Using the stations without the window: an empty-handed ore hatch, its hover text, ground coal,
 * the automatic refill, the stations' item wheel, and the chests that may not be drawn from.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ManualStationPull.Tests;

public sealed class StationTests : PluginTest
{
    [Fact]
    public void AnEmptyHandedOreHatchFollowsTheOrderOrAsks()
    {
        // With no order and both ores in stock, an empty-handed press refuses and asks for a
        // choice.
        var ore = W.Targets["smelter.ore"];
        Assert.False(P.Interact(ore));
        Assert.Equal("No input chosen for this smelter. Press Alt + F1 to choose one.", LastMessage);

        // With tin gone, copper is the only ore in stock. The press picks it, saves it as an
        // unranked order and loads one from the pack, 5 down to 4.
        RemoveAll(W.Chest1.GetInventory(), "TinOre");
        Assert.True(P.Interact(ore));
        Assert.Equal(new[] { "CopperOre" }, Mod.Selections.GetOrder(W.Smelter, P));
        Assert.False(Mod.Selections.HasRankedOrder(W.Smelter, P));
        Assert.Equal(4, Count(P.GetInventory(), "CopperOre"));

        // With tin first in the order and 2 in chest1, the press takes one tin, leaving 1.
        W.Chest1.GetInventory().AddItem(Example.World.Prefab("TinOre"), 2);
        Mod.Selections.SetOrder(W.Smelter, P, new List<string> { "TinOre", "CopperOre" });
        Assert.True(P.Interact(ore));
        Assert.Equal(1, Count(W.Chest1.GetInventory(), "TinOre"));

        // When no ore in the order is in stock, the press refuses without falling back to copper.
        // The queue still holds only the two earlier loads.
        Mod.Selections.SetOrder(W.Smelter, P, new List<string> { "TinOre" });
        RemoveAll(W.Chest1.GetInventory(), "TinOre");
        Assert.False(P.Interact(ore));
        Assert.Equal("None of the ores in this smelter's order is in stock. Press Alt + F1 to change the order.", LastMessage);
        Assert.Equal("CopperOre,TinOre", Zdo(W.Smelter).GetString("queue"));
    }

    [Fact]
    public void TheOreHatchHoverShowsTheSelectionTheOrderAndTheShortcut()
    {
        // The hover shows a dash until something is chosen, then the chosen ore with its total
        // stock, and then an order joined by ">".
        string Hover() => Localization.instance.Localize(W.Smelter.m_addOreSwitch.GetHoverText());
        Assert.Contains("Selected: —", Hover());
        Assert.Contains("[<color=yellow><b>Alt + F1</b></color>] Choose input", Hover());
        Mod.Selections.Set(W.Smelter, P, "CopperOre");
        Assert.Contains("Selected: Copper ore (15)", Hover());
        Mod.Selections.SetOrder(W.Smelter, P, new List<string> { "TinOre", "CopperOre" });
        Assert.Contains("Order: Tin ore > Copper ore", Hover());
    }

    [Fact]
    public void AnEmptyHandedFuelPressTakesGroundCoalOwnedHereAndAsksForTheRest()
    {
        // One press feeds one piece of ground coal, leaving two on the ground, and chest2's 20
        // coal are not touched.
        var fuel = W.Targets["smelter.fuel"];
        Assert.True(P.Interact(fuel));
        Engine.RunFrame();
        Assert.Equal(1f, Fuel(W.Smelter));
        Assert.Equal(2, GroundCoal().Length);
        Assert.Equal(20, Count(W.Chest2.GetInventory(), "Coal"));

        // Drops owned by another peer are not taken. The press fails and asks for ownership of one
        // drop only.
        foreach (var drop in GroundCoal()) Zdo(drop).m_owner = 2;
        Assert.False(P.Interact(fuel));
        Assert.Equal(1f, Fuel(W.Smelter));
        Assert.Equal(2, GroundCoal().Length);
        Assert.Single(GroundCoal(), d => d.m_ownRequested);
    }

    [Fact]
    public void TheAutomaticRefillWaitsForTheClosedWindowThenLoadsByTheOrders()
    {
        // While the window is open, the refill waits even past 3.5 seconds. Once it is closed, the
        // smelter gets tin by its order and coal from chest2. The fire and hatch get one unit of
        // fuel each, four wood leave chest2, and the pack keeps its 10.
        Mod.Settings.AutoRefill.Value = true;
        Mod.Selections.SetOrder(W.Smelter, P, new List<string> { "TinOre" });
        OpenSelector("smelter.ore");
        Engine.RunFrame(3.5f);
        Assert.Equal(0, Queue(W.Smelter));
        Frame(KeyCode.Escape);
        Engine.RunFrame(3.5f);

        Assert.Equal("TinOre", Zdo(W.Smelter).GetString("queue"));
        Assert.Equal(1f, Fuel(W.Smelter));
        Assert.Equal(1f, Fuel(W.Fire));
        Assert.Equal(19, Count(W.Chest2.GetInventory(), "Coal"));
        Assert.Equal(10, Count(P.GetInventory(), "Wood"));
        Assert.Equal(1f, Fuel(W.Hatch));
        Assert.Equal(20 - 4, Count(W.Chest2.GetInventory(), "Wood"));
    }

    [Fact]
    public void OnePassLoadsNoMoreThanEightUnits()
    {
        // Ten more empty fires give more ports than one pass may fill. All ports together gain
        // exactly 8 units, while chest2 loses 7 wood.
        Mod.Settings.AutoRefill.Value = true;
        var fires = Enumerable.Range(0, 10).Select(i => W.AddFire(new Vector3(i, 0f, 6f))).ToList();
        Engine.RunFrame();
        Assert.Equal(20 - 7, Count(W.Chest2.GetInventory(), "Wood"));
        Assert.Equal(8, fires.Concat(new[] { W.Fire }).Sum(Fuel) + Fuel(W.Oven) + Queue(W.Kiln) + Fuel(W.Smelter) + Fuel(W.Hatch));
    }

    [Fact]
    public void TheItemWheelListsCarriedWoodByTheOrderAndOnlyKnownOres()
    {
        // The fuel wheel lists carried woods in the character's wood order. The ore wheel leaves
        // out tin once it is no longer known, even though 3 are carried.
        P.GetInventory().AddItem(Example.World.Prefab("TinOre"), 3);
        Mod.Supplies.Preferences.Write(P, new List<string> { "FineWood", "Wood" });
        Assert.True(W.Oven.TryGetItems(P, W.Oven.m_addFuelSwitch, out var wood));
        Assert.Equal(new[] { "$item_finewood", "$item_wood" }, wood);
        P.m_knownMaterials.Remove("$item_tinore");
        W.Smelter.TryGetItems(P, W.Smelter.m_addOreSwitch, out var ores);
        Assert.Equal(new[] { "$item_copperore" }, ores);

        // With no allowed wood carried, the oven refuses with its own message. A fire already at
        // fuel 10 refuses as full.
        RemoveAll(P.GetInventory(), "Wood");
        RemoveAll(P.GetInventory(), "FineWood");
        Assert.False(W.Oven.CanUseItems(P, W.Oven.m_addFuelSwitch, true));
        Assert.Equal("You carry no allowed wood.", LastMessage);
        Zdo(W.Fire).Set(ZDOVars.s_fuel, 10f);
        Assert.False(W.Fire.CanUseItems(P, true));
        Assert.Equal("It's full", LastMessage);
    }

    [Fact]
    public void ChestsThatMayNotBeUsedAddNothingToTheCounts()
    {
        // Each added chest holds 5 tin but is excluded: it is private, inside another owner's
        // ward, in use, marked MUC_Ignore, or a tombstone. Nearby tin therefore stays at chest1's
        // 10.
        W.AddChest("private", new Vector3(1f, 0f, 5f), ("TinOre", 5)).m_private = true;
        var warded = W.AddChest("warded", new Vector3(5f, 0f, 5f), ("TinOre", 5));
        var ward = new GameObject("ward").AddComponent<PrivateArea>();
        ward.transform.position = warded.transform.position;
        ward.m_radius = 1f;
        ward.m_owner = 99;
        W.AddChest("busy", new Vector3(1f, 0f, -5f), ("TinOre", 5)).m_inUse = true;
        Zdo(W.AddChest("ignored", new Vector3(-1f, 0f, 5f), ("TinOre", 5))).Set("MUC_Ignore", true);
        W.AddChest("grave", new Vector3(-1f, 0f, -5f), ("TinOre", 5)).gameObject.AddComponent<TombStone>();

        var tin = Mod.Stations.GetCandidates(W.Smelter, P).Single(c => c.PrefabName == "TinOre");
        Assert.Equal(10, tin.Nearby);
    }
}

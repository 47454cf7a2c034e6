/*
 * Wood: what counts as wood, each character's wood order, and loading fires, ovens and kilns from
 * the pack and nearby chests.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ManualStationPull.Tests;

public sealed class WoodTests : PluginTest
{
    [Fact]
    public void AnEmptyHandedPressOnAFireOrAKilnLoadsOneWoodFromANearbyChest()
    {
        // Without wood in the pack, the fire and then the kiln each take one from chest2, so its
        // count goes from 20 to 19 to 18.
        RemoveAll(P.GetInventory(), "Wood");
        Assert.True(P.Interact(W.Fire.gameObject));
        Assert.Equal(1f, Fuel(W.Fire));
        Assert.Equal(19, Count(W.Chest2.GetInventory(), "Wood"));
        Assert.Equal("Added Wood", LastMessage);
        Assert.True(P.Interact(W.Targets["kiln"]));
        Assert.Equal("Wood", Zdo(W.Kiln).GetString("queue"));
        Assert.Equal(18, Count(W.Chest2.GetInventory(), "Wood"));
    }

    [Fact]
    public void AUnitThatCannotBeAddedGoesBackWhereItCameFrom()
    {
        // The fuel call throws, so the unit is returned. First it goes back to the pack, which
        // keeps 10. Then, with the pack empty, it goes back to chest2, which keeps 20.
        W.Fire.GetComponent<ZNetView>().Register("RPC_AddFuel", _ => throw new System.InvalidOperationException("broken"));
        Assert.False(P.Interact(W.Fire.gameObject));
        Assert.Equal(10, Count(P.GetInventory(), "Wood"));
        RemoveAll(P.GetInventory(), "Wood");
        Assert.False(P.Interact(W.Fire.gameObject));
        Assert.Equal(20, Count(W.Chest2.GetInventory(), "Wood"));
        Assert.Equal(0f, Fuel(W.Fire));
    }

    [Fact]
    public void AProtectedWoodIsNeverUsed()
    {
        // Only FineWood remains, and it is outside the default order. Both the press and a direct
        // load with the read order fail, and its 10 stay in the chest.
        RemoveAll(P.GetInventory(), "Wood");
        RemoveAll(W.Chest2.GetInventory(), "Wood");
        Assert.False(P.Interact(W.Fire.gameObject));
        Assert.False(Mod.Supplies.TryLoadFirst(Mod.Supplies.WoodPort(W.Fire), P, Mod.Supplies.Preferences.Read(P), true));
        Assert.Equal(0f, Fuel(W.Fire));
        Assert.Equal(10, Count(W.Chest2.GetInventory(), "FineWood"));
        Assert.Equal("No allowed wood in your pack or nearby chests.", LastMessage);

        var fineWood = P.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "FineWood");
        var ore = P.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "CopperOre");
        // Handing a protected wood to the oven, or ore to the oven or kiln, is refused as the
        // wrong item, and nothing is used up.
        foreach (var (target, item) in new[] { ("oven", fineWood), ("oven", ore), ("kiln", ore) })
        {
            Assert.False(P.Interact(W.Targets[target], item));
            Assert.Equal("Wrong item", LastMessage);
        }
        Assert.Equal(3, Count(P.GetInventory(), "FineWood"));
        Assert.Equal(5, Count(P.GetInventory(), "CopperOre"));
        Assert.Equal(0f, Fuel(W.Oven));
        Assert.Equal(0, Queue(W.Kiln));
    }

    [Fact]
    public void AFullPortRefusesWithTheFullMessage()
    {
        // A port already at fuel 10 refuses before any wood is taken.
        Zdo(W.Oven).Set(ZDOVars.s_fuel, 10f);
        Assert.False(P.Interact(W.Targets["oven"]));
        Assert.Equal("It's full", LastMessage);
        Assert.Equal(10, Count(P.GetInventory(), "Wood"));
        Assert.Equal(20, Count(W.Chest2.GetInventory(), "Wood"));
    }

    [Fact]
    public void AnAutomaticLoadTakesFromThePackOnlyWithUseBackpack()
    {
        // With chest2 empty, an automatic load leaves the pack alone until AutoUseBackpack is set.
        // Then one pack wood goes into the oven.
        RemoveAll(W.Chest2.GetInventory(), "Wood");
        var port = Mod.Supplies.WoodPort(W.Oven.m_addFuelSwitch);
        Assert.False(Mod.Supplies.TryLoadFirst(port, P, new[] { "Wood" }, true));
        Assert.Equal(10, Count(P.GetInventory(), "Wood"));

        Mod.Settings.AutoUseBackpack.Value = true;
        Assert.True(Mod.Supplies.TryLoadFirst(port, P, new[] { "Wood" }, true));
        Assert.Equal(9, Count(P.GetInventory(), "Wood"));
        Assert.Equal(1f, Fuel(W.Oven));
    }

    [Fact]
    public void AWrittenOrderIsReadBackForThatCharacterOnly()
    {
        // Orders are kept per character. Another player reads the default of Wood alone until
        // written, an empty list is stored as empty, and a null player cannot be written.
        var preferences = Mod.Supplies.Preferences;
        var other = new GameObject("Other").AddComponent<Player>();
        Assert.True(preferences.Write(P, new List<string> { "FineWood", "Wood" }));
        Assert.Equal(new[] { "FineWood", "Wood" }, preferences.Read(P));
        Assert.Equal(new[] { "Wood" }, preferences.Read(other));
        Assert.True(preferences.Write(other, new List<string>()));
        Assert.Empty(preferences.Read(other));
        Assert.False(preferences.Write(null!, new List<string>()));
    }

    [Fact]
    public void ExtraWoodsCountAsWoodAndStartProtected()
    {
        var preferences = Mod.Supplies.Preferences;
        // ExtraWoods is split on commas, with blanks skipped, and matched case-sensitively.
        // Blackwood counts as wood without being listed, and the extras stay outside the default
        // order.
        Assert.False(preferences.IsWood("Oak"));
        Mod.Settings.ExtraWoods.Value = "Oak, ,Stump";
        Assert.True(preferences.IsWood("Oak") && preferences.IsWood("Stump") && preferences.IsWood("Blackwood"));
        Assert.False(preferences.IsWood("oak") || preferences.IsWood(""));
        Assert.Equal(new[] { "Wood" }, preferences.Read(P));
    }

    [Fact]
    public void TheWoodWindowListsDiscoveredWoodsWithTheirStock()
    {
        // Each choice pairs the pack count with the nearby chest count, and Total is their sum.
        var choices = Mod.Supplies.Choices(Mod.Supplies.WoodPort(W.Fire), P);
        Assert.Equal(new[] { "Wood 10+20", "FineWood 3+10" }, choices.Select(c => c.PrefabName + " " + c.Carried + "+" + c.Nearby));
        Assert.All(choices, c => Assert.Equal(c.Carried + c.Nearby, c.Total));
    }
}

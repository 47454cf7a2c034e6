/*
 * Intercepts station interactions so that empty-handed use draws on the player's chosen inputs,
 * and adds picker hints to hover text. For ore, a prefix chooses the first stocked entry in the
 * saved priority order. It may auto-select the only discovered candidate, or it shows a prompt
 * naming the picker hotkey. Wood fuelling on smelters, ovens and fireplaces routes through the
 * supply service whenever the switch or fireplace maps to a wood port. The item lists and
 * availability checks behind the station adder buttons are replaced by one shared rule in
 * WoodItemMenu. Any patch whose conditions are not met returns true, so the game's own method runs
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ellavex.ManualStationPull.Core;
using Ellavex.ManualStationPull.Models;

namespace Ellavex.ManualStationPull.Patches;

[HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre), typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData))]
[HarmonyPriority(Priority.High)]
[HarmonyBefore("chazman.RunicCrafting")]
internal static class SmelterAddOrePatch
{
    /// <summary>
    /// Returning false skips the game's method, and __result becomes the interaction's outcome.
    /// </summary>
    private static bool Prefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData? item, ref bool __result)
    {
        var mod = ManualStationPullPlugin.Instance;
        // IsBypassing lets this mod's own add calls reach the original method without being
        // intercepted again.
        if (mod == null || StationInputService.IsBypassing || !mod.Settings.Enabled.Value) return true;

        if (user is not Player player || Player.m_localPlayer == null || player != Player.m_localPlayer) return true;

        // Charcoal kilns take wood through the ore switch, so the wood path handles them whenever
        // that switch maps to a wood port.
        if (StationInputService.IsCharcoalKiln(__instance))
        {
            var woodPort = mod.Supplies.WoodPort(sw);
            if (woodPort == null) return true;
            __result = mod.Supplies.UseWood(woodPort, Player.m_localPlayer, item);
            return false;
        }

        // An explicitly used item keeps the game's own handling; only empty-handed use is
        // intercepted.
        if (item != null) return true;
        if (mod.SelectorUI.IsOpen)
        {
            // While the picker is open, the interaction reports success but adds nothing.
            __result = true;
            return false;
        }

        var candidates = mod.Stations.GetCandidates(__instance, player, false, false).FindAll(c => c.Available);
        var priorities = mod.Selections.GetOrder(__instance, player);
        // Adds the first entry in priority order that has a stocked candidate. Lower entries are
        // used only when higher ones run out.
        foreach (var id in priorities)
            if (candidates.Exists(c => c.PrefabName == id))
            {
                __result = mod.Stations.TryAddByPrefab(__instance, sw, player, id);
                return false;
            }
        var ranked = priorities.Count > 0 || mod.Selections.HasRankedOrder(__instance, player);
        // With no ranking and exactly one stocked, discovered candidate, that candidate is saved
        // as the selection and added. The add is attempted only if saving succeeds.
        if (!ranked && candidates.Count == 1 && StationInputService.IsDiscovered(player, candidates[0].SourceDrop.m_itemData) &&
            mod.Selections.Set(__instance, player, candidates[0].PrefabName))
        {
            __result = mod.Stations.TryAddByPrefab(__instance, sw, player, candidates[0].PrefabName);
            return false;
        }
        var shortcut = mod.SelectorHotkey.GetShortcutLabel();
        // A ranked station whose priorities are all out of stock shows an out-of-ore message. An
        // unranked one tells the player to open the picker with the hotkey. Either way nothing is
        // added.
        player.Message(MessageHud.MessageType.Center, ModText.Get(ranked ? "$msp_ore_out" : "$msp_choose_shortcut", shortcut));
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddOre))]
internal static class SmelterHoverOrePatch
{
    private static void Postfix(Smelter __instance, ref string __result)
    {
        var instance = ManualStationPullPlugin.Instance;
        var player = Player.m_localPlayer;
        if (instance == null || player == null || !instance.Settings.Enabled.Value) return;
        // Kilns show no ore hint here; their switch is served by the wood hint instead.
        if (!instance.Settings.ShowHoverHint.Value || StationInputService.IsCharcoalKiln(__instance)) return;

        // Maps each prioritised id to the drop it converts and keeps only drops that exist and
        // that the player has discovered, so undiscovered ores never appear in the hint.
        var priorities = instance.Selections.GetOrder(__instance, player).Select(id => instance.Stations.FindConversionDrop(__instance, id))
            .Where(drop => drop && StationInputService.IsDiscovered(player, drop.m_itemData)).ToList();
        if (priorities.Count > 1)
        {
            var names = priorities.Take(3).Select(StationInputService.LocalizeItem);
            // Shows at most three names. With four priorities A, B, C and D, the text is "A > B >
            // C …".
            var order = string.Join(" > ", names) + (priorities.Count > 3 ? " …" : "");
            __result += "\n<color=#c6d8ff>" + ModText.Get("$msp_priority_hint", order) + "</color>";
        }
        else if (priorities.Count == 1)
        {
            var drop = priorities[0];
            // A single selection also shows its available count, read through the cached lookup
            // because hover text is rebuilt often.
            var count = instance.Stations.GetAvailableCountCached(__instance, player, Utils.GetPrefabName(drop.gameObject));
            var shown = StationInputService.LocalizeItem(drop) + " (" + count + ")";
            __result += "\n<color=#c6d8ff>" + ModText.Get("$msp_selected", shown) + "</color>";
        }
        else __result += "\n<color=#c6d8ff>" + ModText.Get("$msp_selected", "—") + "</color>";
        var shortcut = instance.SelectorHotkey.GetShortcutLabel();
        __result += "\n[<color=yellow><b>" + shortcut + "</b></color>] " + ModText.Get("$msp_choose_input");
    }
}

internal static class WoodInteractions
{
    /// <summary>
    /// True only when the plugin exists and is enabled, and the user is the existing local player.
    /// This is what makes the later casts to Player valid.
    /// </summary>
    internal static bool Active(Humanoid? user) => ManualStationPullPlugin.Instance && ManualStationPullPlugin.Instance.Settings.Enabled.Value &&
        Player.m_localPlayer && user == Player.m_localPlayer;

    /// <summary>
    /// Returns the prefix value: true lets the game run, false means UseWood produced the result.
    /// </summary>
    internal static bool Fuel(Switch sw, Humanoid user, ItemDrop.ItemData? item, ref bool result)
    {
        if (!Active(user)) return true;
        var target = ManualStationPullPlugin.Instance.Supplies.WoodPort(sw);
        if (target == null) return true;
        result = ManualStationPullPlugin.Instance.Supplies.UseWood(target, (Player)user, item);
        return false;
    }

    internal static void Hint(StationPort target, ref string text)
    {
        // A null port adds nothing, so hover text on switches that are not wood ports is left
        // unchanged.
        if (target == null || !ManualStationPullPlugin.Instance.Settings.ShowHoverHint.Value) return;
        text += "\n[<color=yellow><b>" + ManualStationPullPlugin.Instance.SelectorHotkey.GetShortcutLabel() + "</b></color>] " + ModText.Get("$msp_wood_order");
    }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
[HarmonyPriority(Priority.High)]
internal static class SmelterWoodFuel
{
    private static bool Prefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData? item, ref bool __result)
    {
        // Before the wood path, an empty-handed press on a coal smelter's fuel switch can refuel
        // from ground coal. This happens only when the picker is closed, the player carries no
        // coal and the ground refuel succeeds. The message mimics the game's added message.
        if (item == null && WoodInteractions.Active(user) && sw == __instance.m_addWoodSwitch &&
            StationPort.Prefab(__instance.m_fuelItem) == "Coal" && !ManualStationPullPlugin.Instance.SelectorUI.IsOpen &&
            !user.GetInventory().HaveItem(__instance.m_fuelItem.m_itemData.m_shared.m_name, true) &&
            GroundCoal.TryRefuel(StationPort.ForCoal(__instance), ManualStationPullPlugin.Instance.Settings))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_added " + __instance.m_fuelItem.m_itemData.m_shared.m_name);
            __result = true;
            return false;
        }
        return WoodInteractions.Fuel(sw, user, item, ref __result);
    }
}

[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnAddFuelSwitch))]
[HarmonyPriority(Priority.High)]
internal static class OvenWoodFuel
{
    private static bool Prefix(Switch sw, Humanoid user, ItemDrop.ItemData? item, ref bool __result) => WoodInteractions.Fuel(sw, user, item, ref __result);
}

[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
internal static class FireWoodFuel
{
    private static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
    {
        if (!WoodInteractions.Active(user)) return true;
        var target = ManualStationPullPlugin.Instance.Supplies.WoodPort(__instance);
        if (target == null || !target.View || !target.View.IsValid()) return true;
        // A fireplace that can be turned off and already has fuel keeps its plain-press behaviour,
        // so pressing it still toggles it instead of adding wood.
        if (__instance.m_canTurnOff && !hold && !alt && target.Level(target.View.GetZDO()) > 0f) return true;
        // Holding the key skips both the game's method and any loading, and reports false.
        __result = !hold && ManualStationPullPlugin.Instance.Supplies.UseWood(target, (Player)user, null);
        return false;
    }
}

[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UseItem))]
internal static class FireWoodItem
{
    private static bool Prefix(Fireplace __instance, Humanoid? user, ItemDrop.ItemData? item, ref bool __result)
    {
        // Items without a drop prefab cannot be matched to a prefab name, so they stay with the
        // game.
        if (!WoodInteractions.Active(user) || item?.m_dropPrefab == null) return true;
        var target = ManualStationPullPlugin.Instance.Supplies.WoodPort(__instance);
        // Only items the preferences class as wood are redirected; other items used on a fireplace
        // keep the game's handling.
        if (target == null || !ManualStationPullPlugin.Instance.Supplies.Preferences.IsWood(Utils.GetPrefabName(item.m_dropPrefab))) return true;
        __result = ManualStationPullPlugin.Instance.Supplies.UseWood(target, (Player)user, item);
        return false;
    }
}

[HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
internal static class WoodSwitchHover { private static void Postfix(Switch __instance, ref string __result) {
    if (WoodInteractions.Active(Player.m_localPlayer) && ManualStationPullPlugin.Instance.Settings.ShowHoverHint.Value)
        WoodInteractions.Hint(ManualStationPullPlugin.Instance.Supplies.WoodPort(__instance), ref __result); } }

[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
internal static class WoodFireHover { private static void Postfix(Fireplace __instance, ref string __result) {
    if (WoodInteractions.Active(Player.m_localPlayer) && ManualStationPullPlugin.Instance.Settings.ShowHoverHint.Value)
        WoodInteractions.Hint(ManualStationPullPlugin.Instance.Supplies.WoodPort(__instance), ref __result); } }

/// <summary>List contents and CanUseItems share one rule: either can enable the same visible adder button.</summary>
internal static class WoodItemMenu
{
    /// <summary>
    /// Returns false when there is no valid wood port, so callers let the game run; items is unset
    /// then. Returns true with an empty list when the port is full.
    /// </summary>
    internal static bool Contents(Player player, StationPort? target, out List<string> items)
    {
        items = null!;
        if (target == null || !target.View || !target.View.IsValid()) return false;
        items = new List<string>();
        var woodOpenSlots = target.HasRoom(target.Level(target.View.GetZDO()));
        if (!woodOpenSlots) return true;
        // Lists carried wood in preference order, limited to items found in the inventory and
        // discovered by the player, and uses the shared names that stations check against.
        foreach (var id in ManualStationPullPlugin.Instance.Supplies.Preferences.Read(player))
            if (ManualStationPullPlugin.Instance.Supplies.Preferences.IsWood(id)) AddCarried(id, player, items);
        return true;
    }
    private static void AddCarried(string id, Player player, List<string> items)
    {
            var item = StationInputService.FindPrefab(player.GetInventory(), id);
            if (StationInputService.IsDiscovered(player, item)) items.Add(item.m_shared.m_name);
    }
    /// <summary>
    /// Returns false to skip the game's check; result is true exactly when Contents listed at least
    /// one carried wood item.
    /// </summary>
    internal static bool CanUse(Player player, StationPort? target, bool notify, ref bool result)
    {
        if (!Contents(player, target, out var items)) return true;
        result = items.Count > 0;
        if (!result && notify)
        {
            var woodOpenSlots = target!.HasRoom(target!.Level(target.View.GetZDO()));
            // Tells a full port apart from an empty pack, so the player sees either the game's
            // full message or the no-fuel message.
            player.Message(MessageHud.MessageType.Center, !woodOpenSlots ? "$msg_itsfull" : ModText.Get("$msp_no_pack_fuel"));
        }
        return false;
    }
}
[HarmonyPatch(typeof(Smelter), nameof(Smelter.TryGetItems))]
internal static class DiscoveredOreWheel
{
    /// <summary>
    /// Filters the ore switch's item list down to materials the local player knows. As a postfix,
    /// it edits whatever list the game or a prefix produced.
    /// </summary>
    private static void Postfix(Smelter __instance, Player player, Switch switchRef, List<string>? items)
    {
        if (WoodInteractions.Active(player) && switchRef == __instance.m_addOreSwitch)
            items?.RemoveAll(name => !player.IsMaterialKnown(name));
    }
}
[HarmonyPatch] internal static class WoodSwitchItemList
{
    /// <summary>
    /// One prefix covers both smelter and oven TryGetItems, so the two station types share the same
    /// wood list.
    /// </summary>
    [HarmonyTargetMethods] private static IEnumerable<System.Reflection.MethodBase> Targets()
    {
        yield return AccessTools.Method(typeof(Smelter), nameof(Smelter.TryGetItems));
        yield return AccessTools.Method(typeof(CookingStation), nameof(CookingStation.TryGetItems));
    }
    private static bool Prefix(Player player, Switch switchRef, ref List<string>? items, ref bool __result)
    {
        // When the switch maps to a valid wood port, the game's list is replaced whole by the
        // preference-ordered carried wood.
        if (!WoodInteractions.Active(player) || !WoodItemMenu.Contents(player, ManualStationPullPlugin.Instance.Supplies.WoodPort(switchRef), out var woods)) return true;
        items = woods; __result = true; return false;
    }
}
[HarmonyPatch] internal static class WoodSwitchItemAvailability
{
    [HarmonyTargetMethods] private static IEnumerable<System.Reflection.MethodBase> Targets()
    {
        yield return AccessTools.Method(typeof(Smelter), nameof(Smelter.CanUseItems));
        yield return AccessTools.Method(typeof(CookingStation), nameof(CookingStation.CanUseItems));
    }
    /// <summary>
    /// Inactive players fall through to the game; otherwise CanUse both decides availability and
    /// chooses whether the game's check runs.
    /// </summary>
    private static bool Prefix(Player player, Switch switchRef, bool sendErrorMessage, ref bool __result)
        => !WoodInteractions.Active(player) || WoodItemMenu.CanUse(player, ManualStationPullPlugin.Instance.Supplies.WoodPort(switchRef), sendErrorMessage, ref __result);
}

[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.TryGetItems))]
internal static class WoodFireItemList
{
    private static bool Prefix(Fireplace __instance, Player player, ref List<string>? items, ref bool __result)
    {
        if (!WoodInteractions.Active(player) || !WoodItemMenu.Contents(player, ManualStationPullPlugin.Instance.Supplies.WoodPort(__instance), out var woods)) return true;
        items = woods; __result = true; return false;
    }
}
[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.CanUseItems))]
internal static class WoodFireItemAvailability
{
    private static bool Prefix(Fireplace __instance, Player player, bool sendErrorMessage, ref bool __result)
        => !WoodInteractions.Active(player) || WoodItemMenu.CanUse(player, ManualStationPullPlugin.Instance.Supplies.WoodPort(__instance), sendErrorMessage, ref __result);
}

/*
 * Three Harmony patches hook into the game through the plugin instance. Every awakened container
 * is recorded in the registry. While the picker is open, the inventory screen is reported as
 * visible and the local player's input is blocked.
 */
using HarmonyLib;
using Ellavex.ManualStationPull.Core;

namespace Ellavex.ManualStationPull.Patches;

[HarmonyPatch(typeof(Container), "Awake")]
internal static class ContainerAwakePatch
{
    private static void Postfix(Container __instance) => ContainerRegistry.Register(__instance);
}

/// <summary>The open selector counts as a visible inventory screen.</summary>
[HarmonyPatch(typeof(InventoryGui), "IsVisible")]
internal static class InventoryGuiVisiblePatch
{
    private static void Postfix(ref bool __result)
    {
        var mod = ManualStationPullPlugin.Instance;
        // Only ever forces true. When the picker is closed, the game's own answer stands.
        if (mod is not null && (mod.SelectorUI?.IsOpen ?? false)) __result = true;
    }
}

/// <summary>The local player takes no input while the selector is open.</summary>
[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class PlayerTakeInputPatch
{
    private static bool Prefix(Player __instance, ref bool __result)
    {
        var mod = ManualStationPullPlugin.Instance;
        // Other players and the closed picker fall through to the original method. Otherwise it is
        // skipped and reports no input.
        if (mod is null || !(mod.SelectorUI?.IsOpen ?? false) || __instance != Player.m_localPlayer) return true;
        __result = false;
        return false;
    }
}

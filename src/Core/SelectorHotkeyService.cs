/*
 * Each Tick polls the configured key and optional modifier. When the selector is closed and no
 * inventory, console, chat or menu is in focus, it opens a selector for the hovered object. A wood
 * or fire port takes priority, then a non-kiln smelter's ore switch. Anything else shows an aim
 * hint.
 */
using System;
using UnityEngine;

namespace Ellavex.ManualStationPull.Core;

/// <summary>Polls the configured global shortcut and opens an actionable station target.</summary>
internal sealed class SelectorHotkeyService
{
    private readonly ModConfig _settings;
    private readonly StationInputService _stations;

    internal SelectorHotkeyService(ModConfig settings, StationInputService stations)
    {
        _settings = settings;
        _stations = stations;
    }

    /// <summary>Opens the selector for the hovered station when the shortcut is pressed.</summary>
    internal void Tick()
    {
        var plugin = ManualStationPullPlugin.Instance;
        var player = Player.m_localPlayer;
        // The UI visibility checks below run only after the shortcut has been pressed this frame.
        if (!player || !plugin || !_settings.Enabled.Value || plugin.SelectorUI.IsOpen
            || !ShortcutPressed()) return;
        if (InventoryGui.IsVisible() || Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus())
            || Menu.IsVisible()) return;
        OpenAt(player, player.GetHoverObject());
    }

    internal void OpenAt(Player player, GameObject hover)
    {
        var plugin = ManualStationPullPlugin.Instance;
        var input = hover ? hover.GetComponentInParent<Switch>() : null;
        // With a Switch, the wood port comes from that switch. Without one, it comes from a
        // Fireplace parent, which may be null. A null hover yields no port.
        var wood = input ? plugin.Supplies.WoodPort(input) : (hover ? plugin.Supplies.WoodPort(hover.GetComponentInParent<Fireplace>()) : null);
        if (wood != null) { plugin.SelectorUI.OpenWood(wood, player); return; }
        var smelter = input ? input.GetComponentInParent<Smelter>() : null;
        // Kilns are excluded here because their ore switch is handled as a wood port above.
        if (smelter && input == smelter.m_addOreSwitch && !StationInputService.IsCharcoalKiln(smelter))
        {
            var candidates = _stations.GetCandidates(smelter, player);
            plugin.SelectorUI.Open(smelter, input, player, candidates);
            return;
        }
        player.Message(MessageHud.MessageType.Center, ModText.Get("$msp_aim"));
    }

    // ------------------------------------------------------------------ shortcut

    internal string GetShortcutLabel()
    {
        // For example, LeftControl with F gives "Ctrl + F". With no modifier, only the key name is
        // returned.
        var key = FriendlyKeyName(_settings.SelectorKey.Value);
        var modifier = _settings.SelectorModifier.Value;
        if (modifier == KeyCode.None) return key;
        return FriendlyKeyName(modifier) + " + " + key;
    }

    private bool ShortcutPressed()
    {
        var key = _settings.SelectorKey.Value;
        // The key must go down this frame while the modifier is already held. A key of None
        // disables the shortcut.
        if (key == KeyCode.None || !Input.GetKeyDown(key)) return false;
        var modifier = _settings.SelectorModifier.Value;
        return modifier == KeyCode.None || IsHeld(modifier);
    }

    /// <summary>
    /// Either side satisfies the modifier, so a configured LeftAlt also accepts RightAlt.
    /// </summary>
    private static bool IsHeld(KeyCode key)
    {
        switch (key)
        {
            case KeyCode.LeftAlt: case KeyCode.RightAlt:
                return Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftAlt);
            case KeyCode.LeftControl: case KeyCode.RightControl:
                return Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl);
            case KeyCode.LeftShift: case KeyCode.RightShift:
                return Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift);
            default:
                return Input.GetKey(key);
        }
    }

    /// <summary>
    /// Both sides share one label, and None becomes an empty string.
    /// </summary>
    internal static string FriendlyKeyName(KeyCode key) => key switch
    {
        KeyCode.LeftAlt or KeyCode.RightAlt => "Alt",
        KeyCode.LeftControl or KeyCode.RightControl => "Ctrl",
        KeyCode.LeftShift or KeyCode.RightShift => ModText.Get("$msp_shift_key"),
        KeyCode.None => "",
        _ => key.ToString()
    };
}

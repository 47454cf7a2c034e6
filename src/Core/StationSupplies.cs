/*
 * Loads wood ports from the player's pack and nearby chests, and lists the woods for the wood order
 * window. A wood port is a kiln, a wood fuel hatch, an oven or a fire; the automatic refill also
 * hands it ore and coal ports. Each load takes one unit out of the pack or out of the first
 * eligible chest that holds it, then sends it through StationPort.Add. A unit whose Add throws is
 * put back where it came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellavex.ManualStationPull.Models;

namespace Ellavex.ManualStationPull.Core;

internal sealed class StationSupplies
{
    private readonly ModConfig _settings;
    private readonly ContainerScanner _scanner;

    internal StationSupplies(ModConfig settings, ContainerScanner scanner)
    {
        _settings = settings;
        _scanner = scanner;
        Preferences = new WoodPreferences(settings);
    }

    internal WoodPreferences Preferences { get; }

    /// <summary>Kilns count only while PullKilnWood is on, so turning it off gives kilns back to the game.</summary>
    internal StationPort WoodPort(Switch input) => StationPort.ForSwitch(input, Preferences, _settings.PullKilnWood.Value);

    internal StationPort WoodPort(Fireplace fire) => StationPort.ForFire(fire, Preferences);

    /// <summary>
    /// Counted as StationInputService.GetCandidates counts ore. Woods the player has not discovered
    /// are left out; woods with no stock stay, so that they can still be ordered.
    /// </summary>
    internal List<InputCandidate> Choices(StationPort port, Player player)
    {
        var result = new List<InputCandidate>();
        if (port == null || !player || !ZNetScene.instance) return result;
        var containers = _scanner.GetEligibleContainers(port.Station.transform.position, player, SelectionStore.StationCacheKey(port.Station));
        foreach (var id in Preferences.All())
        {
            var prefab = ZNetScene.instance.GetPrefab(id);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop || !StationInputService.IsDiscovered(player, drop.m_itemData)) continue;
            var carried = StationInputService.CountPrefab(player.GetInventory(), id);
            var nearby = containers.Sum(c => StationInputService.CountPrefab(ContainerScanner.GetLoadedInventory(c), id));
            result.Add(new InputCandidate
            {
                PrefabName = id,
                SharedName = drop.m_itemData.m_shared.m_name,
                DisplayName = StationInputService.LocalizeItem(drop),
                Icon = StationInputService.SafeGetIcon(drop),
                Carried = carried,
                Nearby = nearby,
                Total = carried + nearby,
                SourceDrop = drop
            });
        }
        return result;
    }

    internal bool TryLoadFirst(StationPort port, Player player, IEnumerable<string> ids, bool automatic)
        => TryLoadFirst(port, player, ids, automatic, out _);

    /// <summary>
    /// The first unit found decides the outcome. An automatic pass takes from the pack only when
    /// AutoUseBackpack is on, and never from a chest another peer owns.
    /// </summary>
    private bool TryLoadFirst(StationPort port, Player player, IEnumerable<string> ids, bool automatic, out ItemDrop.ItemData loaded)
    {
        loaded = null;
        if (port == null || !player || !port.View || !port.View.IsValid()) return false;
        List<Container> containers = null;
        foreach (var id in ids)
        {
            if (!port.HasRoom(port.Level(port.View.GetZDO()))) return false;
            var carried = !automatic || _settings.AutoUseBackpack.Value ? StationInputService.FindPrefab(player.GetInventory(), id) : null;
            if (carried != null) return Load(port, player.GetInventory(), null, carried, id, out loaded);
            containers ??= _scanner.GetEligibleContainers(port.Station.transform.position, player, SelectionStore.StationCacheKey(port.Station));
            foreach (var container in containers)
            {
                if (StationInputService.FindPrefab(ContainerScanner.GetLoadedInventory(container), id) == null) continue;
                var inventory = ContainerScanner.GetInventoryForWithdrawal(container, automatic);
                var stored = StationInputService.FindPrefab(inventory, id);
                if (stored != null) return Load(port, inventory, container, stored, id, out loaded);
            }
        }
        return false;
    }

    /// <summary>
    /// The unit leaves its inventory before Add, so a failed Add is the only case that puts it back.
    /// The chest is saved either way.
    /// </summary>
    private static bool Load(StationPort port, Inventory source, Container container, ItemDrop.ItemData item, string id, out ItemDrop.ItemData loaded)
    {
        loaded = item.Clone();
        loaded.m_stack = 1;
        if (!source.RemoveItem(item, 1)) loaded = null;
        else
        {
            try { port.Add(loaded, id); }
            catch (Exception e)
            {
                source.AddItem(loaded);
                loaded = null;
                ManualStationPullPlugin.Log.LogWarning("Wood transfer: " + e.Message);
            }
        }
        if (container) StationInputService.SaveContainer(container);
        return loaded != null;
    }

    /// <summary>
    /// The player's press on a wood port, answered with the game's own messages where the game has
    /// one. A used item that is not wood, or is protected wood, is refused as the wrong item.
    /// </summary>
    internal bool UseWood(StationPort port, Player player, ItemDrop.ItemData item)
    {
        if (port == null || !player || !port.View || !port.View.IsValid()) return false;
        if (!port.HasRoom(port.Level(port.View.GetZDO())))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        ItemDrop.ItemData loaded = null;
        var allowed = Preferences.Read(player).Where(Preferences.IsWood);
        if (item != null)
        {
            var id = item.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : null;
            if (!allowed.Contains(id))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
                return false;
            }
            Load(port, player.GetInventory(), null, item, id, out loaded);
        }
        else TryLoadFirst(port, player, allowed, false, out loaded);
        player.Message(MessageHud.MessageType.Center, loaded != null ? "$msg_added " + loaded.m_shared.m_name : ModText.Get("$msp_no_wood_supply"));
        return loaded != null;
    }
}

/*
 * Feeds a smelter one chosen input item at a time and counts how much of each accepted input the
 * player carries or can reach in eligible nearby containers. Candidates come from the smelter's
 * conversion list, limited to discovered materials and, for a charcoal kiln, to Wood. Adding uses
 * a carried item when there is one. Otherwise one unit is staged from a container into the player
 * inventory inside a transaction, handed to the smelter's own OnAddOre through reflection while
 * the thread-static bypass flag is set, and then committed or rolled back. Counts are cached
 * briefly per station, player and prefab, and are cleared after a successful container transfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Ellavex.ManualStationPull.Models;

namespace Ellavex.ManualStationPull.Core;

/// <summary>
/// Ore/wood transfer and the filter/count rules. The public smelter path calls
/// the original OnAddOre through a small bypass frame; no transfer code is transpiled.
/// </summary>
internal sealed class StationInputService
{
    /// <summary>
    /// Reflection handles are resolved once per type load. Any of them may be null, so every use
    /// site checks for null before calling.
    /// </summary>
    private static readonly MethodInfo ContainerSave = AccessTools.Method(typeof(Container), "Save");
    private static readonly MethodInfo SmelterGetQueueSize = AccessTools.Method(typeof(Smelter), "GetQueueSize");
    private static readonly MethodInfo SmelterOnAddOre = AccessTools.Method(
        typeof(Smelter), "OnAddOre", new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) });

    /// <summary>
    /// True only while InvokeVanillaOre is running OnAddOre on this thread. The finally block there
    /// resets it even when the call throws.
    /// </summary>
    [ThreadStatic] private static bool _bypass;

    internal static bool IsBypassing => _bypass;

    private readonly ModConfig _settings;
    private readonly ContainerScanner _scanner;
    private readonly SelectionStore _selections;
    /// <summary>
    /// Keys are "stationKey|playerId|prefab", compared ordinally. InvalidateCountCache depends on
    /// this layout.
    /// </summary>
    private readonly Dictionary<string, CountCacheEntry> _countCache =
        new(StringComparer.Ordinal);

    internal StationInputService(ModConfig settings, ContainerScanner scanner,
        SelectionStore selections)
    {
        _settings = settings;
        _scanner = scanner;
        _selections = selections;
    }

    /// <summary>
    /// Returns false for a null player, a null item, or an empty shared name, so such items never
    /// count as known.
    /// </summary>
    internal static bool IsDiscovered(Player player, ItemDrop.ItemData item)
    {
        var name = item?.m_shared?.m_name;
        return player && !string.IsNullOrEmpty(name) && player.IsMaterialKnown(name);
    }

    /// <summary>
    /// The container list is fetched once and reused for every conversion. includeUnavailable and
    /// the ShowUnavailableInputs setting each keep entries whose total is zero.
    /// </summary>
    internal List<InputCandidate> GetCandidates(
        Smelter smelter, Player player, bool includeUnavailable = false, bool knownOnly = true)
    {
        var result = new List<InputCandidate>();
        if (smelter == null || smelter.m_conversion == null || player == null) return result;
        var stationKey = SelectionStore.StationCacheKey(smelter);
        var containers = _scanner.GetEligibleContainers(smelter.transform.position, player, stationKey);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var conversion in smelter.m_conversion)
        {
            var drop = conversion?.m_from;
            if (drop == null || drop.m_itemData?.m_shared == null) continue;
            // The selector shows known materials only, so it cannot reveal new recipes.
            if (knownOnly && !IsDiscovered(player, drop.m_itemData)) continue;
            // A prefab listed by several conversions appears only once, because seen rejects
            // repeats.
            var prefab = Utils.GetPrefabName(drop.gameObject);
            if (string.IsNullOrEmpty(prefab) || !seen.Add(prefab)) continue;
            // Uses the same kiln filter as IsAcceptedInput, so the selector never offers an input
            // that TryAddByPrefab would refuse.
            if (IsCharcoalKiln(smelter) && !string.Equals(prefab, "Wood", StringComparison.Ordinal))
                continue;
            var carried = CountPrefab(player.GetInventory(), prefab);
            int nearby = 0;
            foreach (var container in containers)
                nearby += CountPrefab(ContainerScanner.GetLoadedInventory(container), prefab);
            var total = carried + nearby;
            // Zero-total entries are dropped only when both flags are off.
            if (total <= 0 && !includeUnavailable && !_settings.ShowUnavailableInputs.Value) continue;
            result.Add(new InputCandidate
            {
                PrefabName = prefab,
                SharedName = drop.m_itemData.m_shared.m_name,
                DisplayName = LocalizeItem(drop),
                Icon = SafeGetIcon(drop),
                Carried = carried,
                Nearby = nearby,
                Total = total,
                SourceDrop = drop
            });
        }
        // Sorted by Available, highest first, then by display name, case-insensitive in the
        // current culture.
        return result
            .OrderByDescending(c => c.Available)
            .ThenBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Adds exactly one prefab-specific item through the unmodified OnAddOre flow.</summary>
    internal bool TryAddByPrefab(Smelter smelter, Switch inputSwitch, Player player, string prefabName)
    {
        if (smelter == null || inputSwitch == null || player == null || string.IsNullOrEmpty(prefabName))
            return false;
        // Queue space and acceptance are checked before anything is staged. A full or mismatched
        // smelter therefore never pulls an item out of a container.
        if (!HasQueueSpace(smelter)) return false;
        if (!IsAcceptedInput(smelter, prefabName)) return false;

        // A carried item goes straight to OnAddOre with no transaction. The container path is used
        // only when the player has none of this prefab.
        var carried = FindPrefab(player.GetInventory(), prefabName);
        if (carried != null) return InvokeVanillaOre(smelter, inputSwitch, player, carried);

        // Returns false when no eligible container yields a unit, or when the player inventory
        // cannot take the staged item.
        if (!TryBeginTransaction(smelter.transform.position, player, prefabName,
            SelectionStore.StationCacheKey(smelter), out var transaction)) return false;
        try
        {
            // On success the container keeps its reduced stack and the cached counts for this
            // station and prefab are cleared. On refusal the unit goes back into the container.
            if (InvokeVanillaOre(smelter, inputSwitch, player, transaction.StagedItem))
            {
                transaction.Commit();
                InvalidateCountCache(smelter, prefabName);
                return true;
            }
            transaction.Rollback();
            return false;
        }
        catch
        {
            // A throwing OnAddOre still returns the unit to the container before the exception
            // propagates.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Served from cache for 0.35 s of unscaled time. For example, an entry stored at 10.00 is
    /// reused up to 10.35 and recounted at 10.36. The count is the carried stacks plus the stacks
    /// in every eligible container.
    /// </summary>
    internal int GetAvailableCountCached(Smelter smelter, Player player, string prefabName)
    {
        if (smelter == null || player == null || string.IsNullOrEmpty(prefabName)) return 0;
        var key = SelectionStore.StationCacheKey(smelter) + "|" + player.GetPlayerID() + "|" + prefabName;
        var now = Time.unscaledTime;
        if (_countCache.TryGetValue(key, out var cached) && now - cached.At <= 0.35f)
            return cached.Count;
        int count = CountPrefab(player.GetInventory(), prefabName);
        foreach (var container in _scanner.GetEligibleContainers(
            smelter.transform.position, player, SelectionStore.StationCacheKey(smelter)))
            count += CountPrefab(ContainerScanner.GetLoadedInventory(container), prefabName);
        _countCache[key] = new CountCacheEntry { At = now, Count = count };
        return count;
    }

    /// <summary>
    /// For a charcoal kiln only the Wood conversion counts, even if other conversions are listed.
    /// </summary>
    internal bool IsAcceptedInput(Smelter smelter, string prefabName)
    {
        if (smelter?.m_conversion == null || string.IsNullOrEmpty(prefabName)) return false;
        foreach (var conversion in smelter.m_conversion)
        {
            var drop = conversion?.m_from;
            if (drop == null) continue;
            var itemPrefab = Utils.GetPrefabName(drop.gameObject);
            if (IsCharcoalKiln(smelter) && !string.Equals(itemPrefab, "Wood", StringComparison.Ordinal))
                continue;
            if (string.Equals(itemPrefab, prefabName, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike IsAcceptedInput, this has no kiln filter. It returns the first conversion whose input
    /// prefab matches, or null.
    /// </summary>
    internal ItemDrop FindConversionDrop(Smelter smelter, string prefabName)
    {
        if (smelter?.m_conversion == null || string.IsNullOrEmpty(prefabName)) return null;
        foreach (var conversion in smelter.m_conversion)
        {
            var drop = conversion?.m_from;
            if (drop != null && string.Equals(Utils.GetPrefabName(drop.gameObject), prefabName, StringComparison.Ordinal))
                return drop;
        }
        return null;
    }

    internal static string LocalizeItem(ItemDrop drop)
    {
        // Returns "?" without shared data, and the raw name token when no localization instance
        // exists.
        if (drop?.m_itemData?.m_shared == null) return "?";
        var token = drop.m_itemData.m_shared.m_name;
        return Localization.instance == null ? token : Localization.instance.Localize(token);
    }

    /// <summary>
    /// Containers are tried in scanner order, and the first that hands over one verified unit wins.
    /// Any failure inside one container is logged and the search moves on to the next. The one
    /// exception is a full player inventory, which ends the whole search, since no other container
    /// could change that.
    /// </summary>
    private bool TryBeginTransaction(Vector3 origin, Player player, string prefabName,
        string stationKey, out TransferTransaction transaction)
    {
        transaction = null;
        var playerInventory = player.GetInventory();
        if (playerInventory == null) return false;
        foreach (var container in _scanner.GetEligibleContainers(origin, player, stationKey))
        {
            try
            {
                var view = ContainerScanner.GetContainerView(container);
                if (view == null || !view.IsValid()) continue;
                // Ownership of the container's net view is claimed before its inventory is
                // changed.
                if (!view.IsOwner()) view.ClaimOwnership();
                var inventory = ContainerScanner.GetLoadedInventory(container);
                var source = FindPrefab(inventory, prefabName);
                // A source without a drop prefab is skipped because Rollback re-creates the unit
                // from that prefab.
                if (inventory == null || source == null || source.m_dropPrefab == null) continue;

                // Create the transient clone before removing the source item. An invalid
                // template would otherwise leave the container item deleted.
                var clone = source.Clone();
                // Forces the clone to a single unit, so a source stack of 50 stages only 1.
                clone.m_stack = 1;
                if (!TryInsertUniqueStagedItem(playerInventory, clone, prefabName, out var staged))
                {
                    player.Message(MessageHud.MessageType.Center, ModText.Get("$msp_free_slot"));
                    return false;
                }
                // Success needs both RemoveItem's result and an actual drop in the counted total.
                // For example, 20 before and 19 after passes, while 20 and 20 fails.
                var countBeforeRemove = CountPrefab(inventory, prefabName);
                var removed = inventory.RemoveItem(source, 1);
                var countAfterRemove = CountPrefab(inventory, prefabName);
                if (removed && countAfterRemove < countBeforeRemove)
                {
                    transaction = new TransferTransaction(container, inventory, playerInventory,
                        source.m_dropPrefab, staged);
                    Debug("Staged 1x " + prefabName + " from " + container.name + ".");
                    return true;
                }
                // The removal failed, so the staged unit is taken back out before the next
                // container is tried.
                if (staged != null) playerInventory.RemoveItem(staged, 1);
            }
            catch (Exception ex)
            {
                ManualStationPullPlugin.Log?.LogWarning(
                    "Skipped container '" + container?.name + "': " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        return false;
    }

    /// <summary>
    /// AddItem may merge the clone into an existing stack, so the clone itself cannot be used as
    /// the reference. Matching stacks are snapshotted by identity and size first. The staged item
    /// is then either a new entry with at least one unit, or the entry whose stack grew. For
    /// example, a stack of 5 that now reads 6 is returned.
    /// </summary>
    private static bool TryInsertUniqueStagedItem(Inventory inventory, ItemDrop.ItemData stagedTemplate,
        string expectedPrefabName, out ItemDrop.ItemData stagedItem)
    {
        stagedItem = null;
        if (inventory == null || stagedTemplate == null || stagedTemplate.m_dropPrefab == null) return false;
        try
        {
            var before = new List<ItemStackSnapshot>();
            foreach (var item in inventory.GetAllItems())
                if (MatchesPrefab(item, expectedPrefabName)) before.Add(new ItemStackSnapshot(item, item.m_stack));

            stagedTemplate.m_stack = 1;
            if (!inventory.AddItem(stagedTemplate)) return false;

            foreach (var item in inventory.GetAllItems())
            {
                if (!MatchesPrefab(item, expectedPrefabName)) continue;
                // Compared by reference because the snapshot records identity, not contents.
                var previous = before.FirstOrDefault(snapshot => ReferenceEquals(snapshot.Item, item));
                if (previous == null)
                {
                    if (item.m_stack < 1) continue;
                    stagedItem = item;
                    return true;
                }
                if (item.m_stack > previous.Stack)
                {
                    stagedItem = item;
                    return true;
                }
            }
            ManualStationPullPlugin.Log?.LogWarning("Inventory.AddItem succeeded but the staged item could not be identified.");
            return false;
        }
        catch (Exception ex)
        {
            ManualStationPullPlugin.Log?.LogWarning(
                "Could not stage an inventory item: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    private static bool MatchesPrefab(ItemDrop.ItemData item, string expectedPrefabName)
    {
        if (item == null || item.m_dropPrefab == null || string.IsNullOrEmpty(expectedPrefabName)) return false;
        return string.Equals(Utils.GetPrefabName(item.m_dropPrefab), expectedPrefabName, StringComparison.Ordinal);
    }

    /// <summary>
    /// A missing handle or a failed read counts as room, leaving the final decision to OnAddOre.
    /// For example, with m_maxOre 10, a queue of 9 has room and a queue of 10 does not.
    /// </summary>
    private static bool HasQueueSpace(Smelter smelter)
    {
        if (smelter == null) return false;
        try
        {
            if (SmelterGetQueueSize == null)
            {
                ManualStationPullPlugin.Log?.LogWarning("Smelter.GetQueueSize reflection handle was not found.");
                return true;
            }
            var raw = SmelterGetQueueSize.Invoke(smelter, null);
            // Unboxes an int directly and otherwise converts whatever the reflected call returned.
            var queue = raw is int value ? value : Convert.ToInt32(raw);
            return queue < smelter.m_maxOre;
        }
        catch (Exception ex)
        {
            ManualStationPullPlugin.Log?.LogWarning("Could not read smelter queue size: " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Succeeds only when OnAddOre returns boolean true; null or non-bool results count as refusal.
    /// Exceptions from Invoke propagate to the caller after the flag is reset.
    /// </summary>
    private static bool InvokeVanillaOre(Smelter smelter, Switch inputSwitch, Player player, ItemDrop.ItemData item)
    {
        if (SmelterOnAddOre == null)
        {
            ManualStationPullPlugin.Log?.LogError("Smelter.OnAddOre reflection handle was not found.");
            return false;
        }
        try
        {
            _bypass = true;
            var accepted = SmelterOnAddOre.Invoke(smelter, new object[] { inputSwitch, player, item });
            return accepted is bool boolean && boolean;
        }
        finally
        {
            _bypass = false;
        }
    }

    /// <summary>
    /// A kiln is detected either by "charcoal" or "kiln" in the prefab name, ignoring case, or by a
    /// Wood conversion on a smelter without a fuel item.
    /// </summary>
    internal static bool IsCharcoalKiln(Smelter smelter)
    {
        if (smelter == null) return false;
        var prefab = Utils.GetPrefabName(smelter.gameObject) ?? string.Empty;
        if (prefab.IndexOf("charcoal", StringComparison.OrdinalIgnoreCase) >= 0 ||
            prefab.IndexOf("kiln", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (smelter.m_conversion != null)
        {
            foreach (var conversion in smelter.m_conversion)
            {
                var drop = conversion?.m_from;
                if (drop != null && string.Equals(Utils.GetPrefabName(drop.gameObject), "Wood", StringComparison.Ordinal)
                    && smelter.m_fuelItem == null) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first slot whose drop prefab name matches. Slots without a drop prefab are
    /// ignored.
    /// </summary>
    internal static ItemDrop.ItemData FindPrefab(Inventory inventory, string prefabName)
    {
        if (inventory == null || string.IsNullOrEmpty(prefabName)) return null;
        foreach (var item in inventory.GetAllItems())
        {
            if (item?.m_dropPrefab == null) continue;
            if (string.Equals(Utils.GetPrefabName(item.m_dropPrefab), prefabName, StringComparison.Ordinal))
                return item;
        }
        return null;
    }

    /// <summary>
    /// Sums every matching slot, so stacks of 30 and 12 give 42.
    /// </summary>
    internal static int CountPrefab(Inventory inventory, string prefabName)
    {
        if (inventory == null || string.IsNullOrEmpty(prefabName)) return 0;
        int count = 0;
        foreach (var item in inventory.GetAllItems())
        {
            if (item?.m_dropPrefab == null) continue;
            if (string.Equals(Utils.GetPrefabName(item.m_dropPrefab), prefabName, StringComparison.Ordinal))
                count += item.m_stack;
        }
        return count;
    }

    internal static Sprite SafeGetIcon(ItemDrop drop)
    {
        // Any exception while loading the icon yields null instead.
        try { return drop?.m_itemData?.GetIcon(); } catch { return null; }
    }

    /// <summary>
    /// Removes the entries for this station and prefab for every player. The list is copied first
    /// so that removing keys does not disturb the enumeration.
    /// </summary>
    private void InvalidateCountCache(Smelter smelter, string prefabName)
    {
        var prefix = SelectionStore.StationCacheKey(smelter) + "|";
        foreach (var key in _countCache.Keys
            .Where(k => k.StartsWith(prefix, StringComparison.Ordinal) &&
                k.EndsWith("|" + prefabName, StringComparison.Ordinal)).ToList())
            _countCache.Remove(key);
    }

    /// <summary>
    /// Does nothing if the handle is missing. Save failures are logged, never thrown, which matters
    /// because Rollback calls this.
    /// </summary>
    internal static void SaveContainer(Container container)
    {
        if (container == null || ContainerSave == null) return;
        try { ContainerSave.Invoke(container, null); }
        catch (Exception ex)
        { ManualStationPullPlugin.Log?.LogWarning("Could not save container '" + container?.name + "': " + ex.Message); }
    }

    private static void Debug(string message)
    {
        // Writes only when the DebugLogging setting is true.
        if (ManualStationPullPlugin.Instance?.Settings?.DebugLogging.Value == true)
            ManualStationPullPlugin.Log?.LogInfo(message);
    }

    /// <summary>
    /// Records an item's identity and its stack size before AddItem runs.
    /// </summary>
    private sealed class ItemStackSnapshot
    {
        internal readonly ItemDrop.ItemData Item;
        internal readonly int Stack;

        internal ItemStackSnapshot(ItemDrop.ItemData item, int stack)
        {
            Item = item;
            Stack = stack;
        }
    }

    /// <summary>
    /// One-shot: the _finished flag makes sure only the first Commit or Rollback has any effect.
    /// </summary>
    private sealed class TransferTransaction
    {
        private readonly Container _sourceContainer;
        private readonly Inventory _sourceInventory;
        private readonly Inventory _playerInventory;
        private readonly GameObject _prefab;
        private bool _finished;
        internal ItemDrop.ItemData StagedItem { get; }

        internal TransferTransaction(Container sourceContainer, Inventory sourceInventory,
            Inventory playerInventory, GameObject prefab, ItemDrop.ItemData stagedItem)
        {
            _sourceContainer = sourceContainer;
            _sourceInventory = sourceInventory;
            _playerInventory = playerInventory;
            _prefab = prefab;
            StagedItem = stagedItem;
        }

        internal void Commit()
        {
            if (_finished) return;
            // The unit already left the container during staging, so committing only persists the
            // container.
            SaveContainer(_sourceContainer);
            _finished = true;
        }

        /// <summary>
        /// Removes one unit from the staged item and adds one fresh unit built from the prefab, not
        /// the original item data, then saves the container. The transaction is marked finished
        /// even if this fails, so it is never retried.
        /// </summary>
        internal void Rollback()
        {
            if (_finished) return;
            try
            {
                if (_playerInventory != null && StagedItem != null) _playerInventory.RemoveItem(StagedItem, 1);
                if (_sourceInventory != null && _prefab != null) _sourceInventory.AddItem(_prefab, 1);
                SaveContainer(_sourceContainer);
            }
            catch (Exception ex)
            { ManualStationPullPlugin.Log?.LogError("Rollback failed: " + ex.Message); }
            finally { _finished = true; }
        }
    }

    private sealed class CountCacheEntry
    {
        /// <summary>
        /// At is the Time.unscaledTime of the count and is compared against the 0.35 s window.
        /// </summary>
        internal float At;
        internal int Count;
    }
}

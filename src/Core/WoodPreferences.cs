/*
 * Decides which prefabs count as wood and keeps each character's wood order in the player's
 * m_customData, as PlayerLayout and SelectionStore keep theirs. Wood is the five built-in woods plus
 * the prefab IDs named in the AdditionalWoodPrefabs setting. The order lists prefab names best
 * first; a wood outside it is protected and never used. A character with no saved order uses Wood
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ellavex.ManualStationPull.Core;

internal sealed class WoodPreferences
{
    private const string Key = "Ellavex.ManualStationPull.WoodOrder.v1";
    private static readonly string[] BuiltIn = { "Wood", "FineWood", "RoundLog", "YggdrasilWood", "Blackwood" };
    /// <summary>
    /// Only plain Wood is burnt until the player allows more, so that rarer woods are never spent
    /// by surprise.
    /// </summary>
    private static readonly string[] DefaultOrder = { "Wood" };
    private readonly ModConfig _settings;

    internal WoodPreferences(ModConfig settings) => _settings = settings;

    /// <summary>
    /// Read from the setting on every call, so an edited setting applies without a restart. Blank
    /// entries are dropped and the IDs stay case-sensitive.
    /// </summary>
    internal IEnumerable<string> All() => BuiltIn.Concat(_settings.ExtraWoods.Value.Split(',')
        .Select(id => id.Trim()).Where(id => id.Length > 0)).Distinct(StringComparer.Ordinal);

    internal bool IsWood(string prefab) => !string.IsNullOrEmpty(prefab) && All().Contains(prefab, StringComparer.Ordinal);

    /// <summary>
    /// A saved empty order is kept as empty, so a player who protects every wood is not given the
    /// default back.
    /// </summary>
    internal IEnumerable<string> Read(Player player)
    {
        if (!player || !player.m_customData.TryGetValue(Key, out var text)) return DefaultOrder;
        return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
    }

    internal bool Write(Player player, List<string> order)
    {
        if (!player) return false;
        player.m_customData[Key] = string.Join(",", order.Distinct(StringComparer.Ordinal));
        return true;
    }
}

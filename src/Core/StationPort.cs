/*
 * Describes one refillable input on a station: a smelter ore hatch, a charcoal kiln, a wood or
 * coal fuel hatch, an oven, or a fire. It records the input's capacity and the station's ZNetView.
 * Each factory returns null when the station does not fit that kind, so callers can try several in
 * turn. Level reads the queued count for ore and kiln ports and the fuel amount otherwise. HasRoom
 * checks that level against capacity, and Add sends the matching RPC for one unit.
 */
using System.Linq;
using UnityEngine;

namespace Ellavex.ManualStationPull.Core;

/// <summary>Which rule a port follows: Level, capacity and the RPC that Add sends.</summary>
internal enum StationPortKind { Ore, Kiln, WoodHatch, Oven, Fire, Coal }

internal sealed class StationPort
{
    internal readonly Component Station;
    internal readonly StationPortKind Port;
    internal readonly ZNetView View;
    private readonly int capacity;
    /// <summary>
    /// Set only for kiln ports. It is Add's fallback input when the given prefab has no
    /// Wood-to-Coal conversion.
    /// </summary>
    private readonly Smelter.ItemConversion commonWoodRecipe;

    private StationPort(Component station, StationPortKind port, int capacity,
        Smelter.ItemConversion woodRecipe = null)
    { Station = station; Port = port; this.capacity = capacity; commonWoodRecipe = woodRecipe; View = station.GetComponentInParent<ZNetView>(); }

    internal static string Prefab(ItemDrop item)
        => item ? Utils.GetPrefabName(item.gameObject) : null;

    /// <summary>
    /// Tried in order: the kiln ore switch, then a wood fuel hatch on smelters other than "smelter"
    /// and "blastfurnace", then an oven's fuel switch. What counts as wood is decided by
    /// preferences.IsWood.
    /// </summary>
    internal static StationPort ForSwitch(Switch input, WoodPreferences preferences, bool useKilns)
    {
        if (!input) return null;
        var smelter = input.GetComponentInParent<Smelter>();
        if (smelter)
        {
            if (smelter.m_addOreSwitch == input && useKilns && StationInputService.IsCharcoalKiln(smelter))
            {
                // A kiln without a Wood-to-Coal conversion falls through to the later checks
                // instead of becoming a kiln port.
                var recipe = smelter.m_conversion?.FirstOrDefault(x => Prefab(x?.m_from) == "Wood" && Prefab(x.m_to) == "Coal");
                if (recipe != null) return new StationPort(smelter, StationPortKind.Kiln, smelter.m_maxOre, recipe);
            }
            if (smelter.m_addWoodSwitch == input && smelter.m_fuelItem)
            {
                var prefab = Utils.GetPrefabName(smelter.gameObject);
                if (prefab == "smelter" || prefab == "blastfurnace") return null;
                var fuel = Prefab(smelter.m_fuelItem);
                if (preferences.IsWood(fuel))
                    return new StationPort(smelter, StationPortKind.WoodHatch, smelter.m_maxFuel);
            }
        }
        var oven = input.GetComponentInParent<CookingStation>();
        if (oven && oven.m_useFuel && oven.m_addFuelSwitch == input && preferences.IsWood(Prefab(oven.m_fuelItem)))
            return new StationPort(oven, StationPortKind.Oven, oven.m_maxFuel);
        return null;
    }

    internal static StationPort ForFire(Fireplace fire, WoodPreferences preferences)
    {
        if (!fire || !fire.m_canRefill || fire.m_infiniteFuel || !preferences.IsWood(Prefab(fire.m_fuelItem)))
            return null;
        // A fractional maximum is floored, so 10.5 becomes a capacity of 10.
        return new StationPort(fire, StationPortKind.Fire, Mathf.FloorToInt(fire.m_maxFuel));
    }

    internal static StationPort ForCoal(Smelter smelter)
    {
        if (!smelter.m_addWoodSwitch || Prefab(smelter.m_fuelItem) != "Coal") return null;
        return new StationPort(smelter, StationPortKind.Coal, smelter.m_maxFuel);
    }

    internal static StationPort ForCoal(CookingStation oven)
    {
        if (!oven.m_useFuel || !oven.m_addFuelSwitch || Prefab(oven.m_fuelItem) != "Coal") return null;
        return new StationPort(oven, StationPortKind.Coal, oven.m_maxFuel);
    }

    internal static StationPort ForCoal(Fireplace fire)
    {
        if (!fire.m_canRefill || fire.m_infiniteFuel || Prefab(fire.m_fuelItem) != "Coal") return null;
        return new StationPort(fire, StationPortKind.Coal, Mathf.FloorToInt(fire.m_maxFuel));
    }

    internal static StationPort ForOre(Smelter smelter)
    {
        if (!smelter.m_addOreSwitch || StationInputService.IsCharcoalKiln(smelter)
            || smelter.m_conversion == null) return null;
        return new StationPort(smelter, StationPortKind.Ore, smelter.m_maxOre);
    }

    internal float Level(ZDO zdo)
        => Port == StationPortKind.Ore || Port == StationPortKind.Kiln
            ? zdo.GetInt(ZDOVars.s_queued, 0)
            : zdo.GetFloat(ZDOVars.s_fuel, 0f);

    /// <summary>
    /// Room means one more whole unit fits. With capacity 10, a level of 9 has room and 9.5 does
    /// not.
    /// </summary>
    internal bool HasRoom(float level) => level <= capacity - 1;

    /// <summary>
    /// Only sends the RPC and removes nothing from any inventory. Ore ports pass the prefab and the
    /// cheated flag, kiln ports pass the prefab or the fallback wood input, and all others send
    /// RPC_AddFuel.
    /// </summary>
    internal void Add(ItemDrop.ItemData consumed, string prefab)
    {
        if (Port == StationPortKind.Ore)
            View.InvokeRPC("RPC_AddOre", prefab, consumed.m_cheated);
        else if (Port != StationPortKind.Kiln)
            View.InvokeRPC("RPC_AddFuel");
        else
        {
            var selected = ((Smelter)Station).m_conversion.Any(x => Prefab(x?.m_from) == prefab && Prefab(x.m_to) == "Coal");
            View.InvokeRPC("RPC_AddOre", selected ? prefab : Prefab(commonWoodRecipe.m_from), consumed.m_cheated);
        }
    }
}

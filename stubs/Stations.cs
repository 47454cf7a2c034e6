/*
 * Stand-in for the survival game's building pieces (global namespace): smelters and kilns, cooking
 * stations, fireplaces and the switches that stations wire to their handlers, chests, tombstones,
 * wards and the piece list. Each station keeps its ore queue and fuel in its ZDO and changes them
 * through its own RPC handlers, taking one unit from the user's inventory per use, as the game does.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_onHover != null ? m_onHover() : "";
}

/// <summary>The fuel rules that smelters, cooking stations and fireplaces share.</summary>
internal static class Fuel
{
    internal static string Name(ItemDrop fuelItem) => fuelItem ? fuelItem.m_itemData.m_shared.m_name : "";

    internal static float Level(ZNetView view) => view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    /// <summary>
    /// The handler raises the fuel on any peer that receives it. The game's station handlers return
    /// early unless this peer owns the object.
    /// </summary>
    internal static void Register(ZNetView view) =>
        view.Register("RPC_AddFuel", _ => view.GetZDO().Set(ZDOVars.s_fuel, Level(view) + 1f));

    /// <summary>Takes the given item, or the first carried one of the fuel, if there is room.</summary>
    internal static bool Add(Humanoid user, ItemDrop.ItemData item, ItemDrop fuelItem, float maxFuel, ZNetView view)
    {
        var name = Name(fuelItem);
        item = item ?? user.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name);
        if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + name); return false; }
        if (item.m_shared.m_name != name) { user.Message(MessageHud.MessageType.Center, "$msg_wrongitem"); return false; }
        if (Level(view) > maxFuel - 1f) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        user.Message(MessageHud.MessageType.Center, "$msg_added " + name);
        view.InvokeRPC("RPC_AddFuel");
        return true;
    }

    internal static string Hover(Component station, ZNetView view, float maxFuel) =>
        Utils.GetPrefabName(station.gameObject) + " fuel " + Level(view) + "/" + maxFuel + "\n[Use] Add fuel";

    /// <summary>CanUseItems' answer: whether any are carried, telling the player when asked to.</summary>
    internal static bool Tell(Player player, bool any, bool sendErrorMessage, string message)
    {
        if (!any && sendErrorMessage) player.Message(MessageHud.MessageType.Center, message);
        return any;
    }

    /// <summary>The distinct shared names among the carried items that are in names.</summary>
    internal static List<string> Carried(Player player, IEnumerable<string> names) =>
        player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name).Where(names.Contains).Distinct().ToList();
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_AddOre", args => RPC_AddOre((string)args[0]));
        Fuel.Register(m_nview);
        if (m_addOreSwitch) { m_addOreSwitch.m_onUse = OnAddOre; m_addOreSwitch.m_onHover = OnHoverAddOre; }
        if (m_addWoodSwitch) { m_addWoodSwitch.m_onUse = OnAddFuel; m_addWoodSwitch.m_onHover = OnHoverAddFuel; }
    }

    private IEnumerable<string> Inputs => m_conversion.Select(c => c.m_from.m_itemData.m_shared.m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item = item ?? user.GetInventory().GetAllItems().FirstOrDefault(i => Inputs.Contains(i.m_shared.m_name));
        if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems"); return false; }
        if (!Inputs.Contains(item.m_shared.m_name)) { user.Message(MessageHud.MessageType.Center, "$msg_wontwork"); return false; }
        if (GetQueueSize() >= m_maxOre) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        m_nview.InvokeRPC("RPC_AddOre", Utils.GetPrefabName(item.m_dropPrefab), item.m_cheated);
        return true;
    }

    private void RPC_AddOre(string name)
    {
        if (!m_conversion.Any(c => Utils.GetPrefabName(c.m_from.gameObject) == name)) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_queued, GetQueueSize() + 1);
        zdo.Set("queue", (zdo.GetString("queue") + "," + name).TrimStart(','));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item) => Fuel.Add(user, item, m_fuelItem, m_maxFuel, m_nview);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre() => Utils.GetPrefabName(gameObject) + " " + GetQueueSize() + "/" + m_maxOre + "\n[Use] Add ore";

    private string OnHoverAddFuel() => Fuel.Hover(this, m_nview, m_maxFuel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetItems(Player player, Switch switchRef, out List<string> items)
    {
        items = Fuel.Carried(player, switchRef == m_addOreSwitch ? Inputs : new[] { Fuel.Name(m_fuelItem) });
        return items.Count > 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, Switch switchRef, bool sendErrorMessage) =>
        Fuel.Tell(player, TryGetItems(player, switchRef, out _), sendErrorMessage, "$msg_noprocessableitems");

    private int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0);
}

public class CookingStation : MonoBehaviour
{
    public Switch m_addFuelSwitch;
    public bool m_useFuel = true;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Fuel.Register(m_nview);
        if (!m_addFuelSwitch) return;
        m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
        m_addFuelSwitch.m_onHover = () => Fuel.Hover(this, m_nview, m_maxFuel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item) => Fuel.Add(user, item, m_fuelItem, m_maxFuel, m_nview);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetItems(Player player, Switch switchRef, out List<string> items)
    {
        items = Fuel.Carried(player, new[] { Fuel.Name(m_fuelItem) });
        return items.Count > 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, Switch switchRef, bool sendErrorMessage) =>
        Fuel.Tell(player, TryGetItems(player, switchRef, out _), sendErrorMessage, "$msg_donthaveany " + Fuel.Name(m_fuelItem));
}

public class Fireplace : MonoBehaviour, Interactable, Hoverable
{
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Fuel.Register(m_nview);
    }

    /// <summary>A fire that can be turned off and has fuel is toggled; otherwise fuel is added.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (!m_canTurnOff || Fuel.Level(m_nview) <= 0f) return Fuel.Add(user, null, m_fuelItem, m_maxFuel, m_nview);
        m_nview.GetZDO().Set("enabled", !m_nview.GetZDO().GetBool("enabled", true));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => Fuel.Add(user, item, m_fuelItem, m_maxFuel, m_nview);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => (m_nview.GetZDO().GetBool("enabled", true) ? "" : "(off) ") + Fuel.Hover(this, m_nview, m_maxFuel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetItems(Player player, out List<string> items)
    {
        items = Fuel.Carried(player, new[] { Fuel.Name(m_fuelItem) });
        return items.Count > 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, bool sendErrorMessage) =>
        Fuel.Tell(player, TryGetItems(player, out _), sendErrorMessage, "$msg_donthaveany " + Fuel.Name(m_fuelItem));
}

public class Container : MonoBehaviour
{
    public bool m_checkGuardStone = true;
    public int m_width = 4;
    public int m_height = 2;
    /// <summary>Set while another interaction has the chest open.</summary>
    public bool m_inUse;
    /// <summary>A private chest admits only the player who built it.</summary>
    public bool m_private;
    public long m_creator;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_loadedRevision;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_width * m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    private bool CheckAccess(long playerID) => !m_private || playerID == m_creator;

    /// <summary>Rebuilds the inventory from the ZDO when the ZDO holds data this chest has not seen.</summary>
    private void Load()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_loadedRevision) return;
        m_inventory = new Inventory(m_width * m_height);
        foreach (var entry in zdo.GetString("items").Split(',').Where(e => e.Contains(':')))
            m_inventory.AddItem(ZNetScene.instance.GetPrefab(entry.Split(':')[0]), int.Parse(entry.Split(':')[1]));
        m_loadedRevision = zdo.DataRevision;
    }

    private void Save()
    {
        var zdo = m_nview.GetZDO();
        zdo.Set("items", string.Join(",", m_inventory.GetAllItems().Select(i => Utils.GetPrefabName(i.m_dropPrefab) + ":" + i.m_stack)));
        m_loadedRevision = zdo.DataRevision;
    }
}

public class TombStone : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(s_allPieces.Where(piece => piece && Vector3.Distance(piece.transform.position, p) < radius));
}

/// <summary>A ward: inside its radius only its owner and the players it permits have access.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public long m_owner;
    public readonly List<long> m_permitted = new List<long>();

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>
    /// The flash and wardCheck arguments are ignored, and every listed ward counts whether or not
    /// it is enabled. The game's wards must be enabled to refuse access, and when flash is set they
    /// flash their shield on a refusal.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        var id = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !s_allAreas.Any(area => area && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius &&
            area.m_owner != id && !area.m_permitted.Contains(id));
    }
}

/*
 * The host's part, shared by the example and the tests: it sets up the settings folder, the
 * language, the network and the event system, loads the plug-in as the loader does (before the
 * world, so that its Container.Awake patch sees the chests), then builds a small base around the
 * local player.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ManualStationPull.Example;

/// <summary>
/// Holds the objects the example and the tests inspect. The fields stay null until Start has run
/// Build.
/// </summary>
internal sealed class World
{
    /// <summary>The game's own texts that the example shows: item names and messages.</summary>
    private const string GameTexts = "key,English\nitem_copperore,Copper ore\nitem_tinore,Tin ore\nitem_copper,Copper\nitem_tin,Tin\n" +
        "item_wood,Wood\nitem_finewood,Fine wood\nitem_roundlog,Core wood\nitem_coal,Coal\nmsg_added,Added\nmsg_itsfull,It's full\n" +
        "msg_noprocessableitems,You have nothing to process\nmsg_donthaveany,You don't have any\nmsg_wrongitem,Wrong item\nmsg_wontwork,Won't work\n";

    internal BaseUnityPlugin Plugin = null!;
    internal Player Player = null!;
    internal Smelter Smelter = null!, Kiln = null!, Hatch = null!;
    internal CookingStation Oven = null!;
    internal Fireplace Fire = null!;
    internal Container Chest1 = null!, Chest2 = null!;
    /// <summary>What the player can aim at, by the names the example's commands use.</summary>
    internal readonly Dictionary<string, GameObject> Targets = new();

    internal static World Start(string configPath)
    {
        // This must come before LoadPlugin, because the BaseUnityPlugin constructor places its
        // .cfg file under Paths.ConfigPath.
        Paths.ConfigPath = configPath;
        Localization.Initialize("English");
        Localization.instance.LoadCSV(new TextAsset(GameTexts), "English");
        // The scene object must exist before ItemPrefab, which registers each item in
        // ZNetScene.instance.m_prefabs.
        new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene));
        new GameObject("EventSystem", typeof(EventSystem));
        // Each tuple gives the prefab name, the shared name after "$item_", and the maximum stack:
        // 30 for ores and metals, 50 for woods and coal.
        foreach (var (prefab, name, stack) in new[] { ("CopperOre", "copperore", 30), ("TinOre", "tinore", 30), ("Copper", "copper", 30),
            ("Tin", "tin", 30), ("Wood", "wood", 50), ("FineWood", "finewood", 50), ("RoundLog", "roundlog", 50), ("Coal", "coal", 50) })
            ItemPrefab(prefab, "$item_" + name, stack);
        var world = new World { Plugin = LoadPlugin(Assembly.Load("ManualStationPull")) };
        world.Build();
        return world;
    }

    /// <summary>As the loader does: the first plug-in class of the assembly, added to a manager object.</summary>
    internal static BaseUnityPlugin LoadPlugin(Assembly assembly)
    {
        // First throws when no class qualifies, so an assembly without a plug-in stops Start.
        var type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
    }

    internal static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

    private static void ItemPrefab(string prefab, string sharedName, int maxStack)
    {
        var go = new GameObject(prefab);
        // Kept inactive, as a prefab is, so it serves as a template rather than a live object.
        go.SetActive(false);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = sharedName, m_maxStackSize = maxStack, m_icons = new[] { new Sprite() } };
        // The drop prefab points at the item's own object, so m_dropPrefab.name gives the prefab
        // name that Program matches on.
        drop.m_itemData.m_dropPrefab = go;
        ZNetScene.instance.m_prefabs.Add(go);
    }

    private void Build()
    {
        var playerObject = new GameObject("Player");
        // Also set as the static local player, which the refill loop reads.
        Player = Player.m_localPlayer = playerObject.AddComponent<Player>();
        Player.m_knownMaterials.UnionWith(new[] { "$item_copperore", "$item_tinore", "$item_wood", "$item_finewood", "$item_coal" });
        Player.GetInventory().AddItem(Prefab("CopperOre"), 5);
        Player.GetInventory().AddItem(Prefab("Wood"), 10);
        Player.GetInventory().AddItem(Prefab("FineWood"), 3);

        // The smelter gets an ore switch and a coal fuel switch, and turns copper ore and tin ore
        // into metal.
        var smelter = Piece("smelter", new Vector3(3f, 0f, 0f));
        Smelter = smelter.AddComponent<Smelter>();
        Smelter.m_addOreSwitch = Switch(smelter, "smelter.ore");
        Smelter.m_addWoodSwitch = Switch(smelter, "smelter.fuel");
        Smelter.m_fuelItem = Prefab("Coal").GetComponent<ItemDrop>();
        Convert(Smelter, "CopperOre", "Copper");
        Convert(Smelter, "TinOre", "Tin");
        // It is activated only after its switches and conversions are set.
        smelter.SetActive(true);

        var kiln = Piece("charcoal_kiln", new Vector3(0f, 0f, 3f));
        Kiln = kiln.AddComponent<Smelter>();
        // The kiln has only an ore switch, holds up to 25, and turns Wood into Coal.
        Kiln.m_addOreSwitch = Switch(kiln, "kiln");
        Kiln.m_maxOre = 25;
        Convert(Kiln, "Wood", "Coal");
        kiln.SetActive(true);

        var oven = Piece("piece_oven", new Vector3(-3f, 0f, 0f));
        Oven = oven.AddComponent<CookingStation>();
        Oven.m_addFuelSwitch = Switch(oven, "oven");
        Oven.m_fuelItem = Prefab("Wood").GetComponent<ItemDrop>();
        oven.SetActive(true);

        // A Smelter with only a wood switch, fuelled by Wood.
        var hatch = Piece("wood_furnace", new Vector3(-3f, 0f, 3f));
        Hatch = hatch.AddComponent<Smelter>();
        Hatch.m_addWoodSwitch = Switch(hatch, "hatch");
        Hatch.m_fuelItem = Prefab("Wood").GetComponent<ItemDrop>();
        hatch.SetActive(true);

        Fire = AddFire(new Vector3(0f, 0f, -3f));
        Fire.m_canTurnOff = true;
        // The fire's target is the fireplace object itself, whereas the stations are targeted
        // through their switch children.
        Targets["fire"] = Fire.gameObject;

        Chest1 = AddChest("chest1", new Vector3(2f, 0f, 2f), ("TinOre", 10), ("CopperOre", 10));
        Chest2 = AddChest("chest2", new Vector3(-2f, 0f, 2f), ("Wood", 20), ("FineWood", 10), ("Coal", 20));
        // Places three single coal drops at x 4, 4.5 and 5 along z 1, near the smelter at (3, 0,
        // 0).
        for (var i = 0; i < 3; i++)
            ItemDrop.DropItem(Prefab("Coal").GetComponent<ItemDrop>().m_itemData, 1, new Vector3(4f + i * .5f, 0f, 1f), Quaternion.identity);
    }

    internal Fireplace AddFire(Vector3 position)
    {
        var go = Piece("fire_pit", position);
        var fire = go.AddComponent<Fireplace>();
        fire.m_fuelItem = Prefab("Wood").GetComponent<ItemDrop>();
        go.SetActive(true);
        return fire;
    }

    internal Container AddChest(string name, Vector3 position, params (string Prefab, int Amount)[] items)
    {
        var go = Piece("piece_chest_wood", position);
        var chest = go.AddComponent<Container>();
        go.SetActive(true);
        // Items are added only after the chest is activated.
        foreach (var (prefab, amount) in items) chest.GetInventory().AddItem(Prefab(prefab), amount);
        // A repeated chest name replaces the earlier target.
        Targets[name] = go;
        return chest;
    }

    /// <summary>Inactive until its parts are set, so that Awake sees them, as when a prefab is placed.</summary>
    private static GameObject Piece(string prefab, Vector3 position)
    {
        var go = new GameObject(prefab + "(Clone)");
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>();
        return go;
    }

    private Switch Switch(GameObject station, string name)
    {
        var go = new GameObject(name);
        // Passing false keeps the switch at the station's local origin.
        go.transform.SetParent(station.transform, false);
        // Switches are targeted by their own names, such as "smelter.ore".
        Targets[name] = go;
        return go.AddComponent<Switch>();
    }

    private static void Convert(Smelter smelter, string from, string to) => smelter.m_conversion.Add(new Smelter.ItemConversion
    {
        m_from = Prefab(from).GetComponent<ItemDrop>(),
        m_to = Prefab(to).GetComponent<ItemDrop>()
    });
}

/*
 * Plays the plug-in as the game would: starts the host and the base (World), then reads a player's
 * input from standard input, one command a line, runs a frame after each and prints what the
 * player would see. See README for the commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ManualStationPull.Example;
using Terminal = System.Console;

// The first argument, when given, is the settings folder; otherwise example-config under the
// working directory is used. Nothing below may touch world or player before this call returns.
var world = World.Start(args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "example-config"));
var player = world.Player;
string? line;
// The loop ends at end of input. Each handled command is followed by one frame, so the plug-in
// reacts to the change before its messages are printed.
while ((line = Terminal.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines whose first word starts with # are skipped without an echo or a frame.
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    Terminal.WriteLine("> " + line.Trim());
    var rest = string.Join(' ', words.Skip(1));
    switch (words[0])
    {
        // A name missing from Targets sets hovering to null, since GetValueOrDefault gives null.
        case "hover": player.m_hovering = world.Targets.GetValueOrDefault(rest); break;
        // Each remaining word must be a KeyCode name. Enum.Parse is case-sensitive and throws on
        // an unknown name, which ends the program.
        case "press": Input.Press(words.Skip(1).Select(Enum.Parse<KeyCode>).ToArray()); break;
        case "use":
            // use needs a target word; without one, words[1] throws.
            player.m_hovering = world.Targets.GetValueOrDefault(words[1]);
            // The optional third word picks the first pack item whose drop prefab has that name.
            // With no match the item is null and the press is made with an empty hand.
            var item = words.Length > 2 ? player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == words[2]) : null;
            player.Interact(player.m_hovering, item);
            break;
        case "wheel": Wheel(world.Targets.GetValueOrDefault(rest)); break;
        // Only x and z are set, and y stays 0. The invariant culture makes "1.5" parse the same on
        // every machine.
        case "move": player.transform.position = new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), 0f, float.Parse(words[2], CultureInfo.InvariantCulture)); break;
        case "screen":
            var open = words[2] == "on";
            // A second word other than inventory or menu switches the console, and a third word
            // other than "on" closes the screen.
            if (words[1] == "inventory") InventoryGui.m_visible = open; else if (words[1] == "menu") Menu.m_visible = open; else Console.m_visible = open;
            break;
        case "click": Click(rest); break;
        case "drag": Drag(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture)); break;
        case "slider":
            // Sliders are looked up as the given word plus "Slider", inactive ones included. With
            // no open panel nothing happens.
            var slider = Panel()?.gameObject.GetComponentsInChildren<Slider>(true).FirstOrDefault(s => s.name == words[1] + "Slider");
            if (slider) slider!.value = float.Parse(words[2], CultureInfo.InvariantCulture);
            break;
        case "lang": Localization.instance.SetLanguage(rest); break;
        case "wait":
            // The wait is cut into frames of at most half a second: "wait 1.2" runs 0.5, 0.5 and
            // 0.2, and the shared frame after the switch adds one more.
            for (var left = float.Parse(rest, CultureInfo.InvariantCulture); left > 0f; left -= .5f) Engine.RunFrame(Math.Min(.5f, left));
            break;
        case "show": Show(); break;
        case "quit":
            // The plug-in object is destroyed and one frame is run so the destruction takes
            // effect. The method then returns without printing pending messages.
            UnityEngine.Object.Destroy(world.Plugin.gameObject);
            Engine.RunFrame();
            return;
        // continue skips the frame and the message printing.
        default: Terminal.WriteLine("unknown command: " + words[0]); continue;
    }
    Engine.RunFrame();
    // Messages are localized, printed, then cleared, so each one appears once.
    foreach (var message in player.m_messages) Terminal.WriteLine("  message: " + Localization.instance.Localize(message));
    player.m_messages.Clear();
}

Transform? Panel()
{
    // A missing canvas or an inactive panel gives null, so a closed window counts as absent
    // everywhere below.
    var panel = world.Plugin.transform.Find("ManualStationPull_Canvas")?.Find("SelectorPanel");
    return panel && panel!.gameObject.activeSelf ? panel : null;
}

// Joins the texts of active Text children with " | ", showing line breaks as "/".
string Label(Component c) => string.Join(" | ", c.gameObject.GetComponentsInChildren<Text>(false).Select(t => t.text.Replace('\n', '/')));

// Check marks and spaces are trimmed first, so an entry marked ✓ still matches its plain label.
bool Says(Component c, string label) => c.gameObject.GetComponentsInChildren<Text>(false).Any(t => t.text.Trim('✓', ' ') == label);

/// <summary>The button with that label or name, or the row of that name and its button with the remaining words.</summary>
void Click(string label)
{
    var buttons = Panel()?.gameObject.GetComponentsInChildren<Button>(false) ?? Array.Empty<Button>();
    var split = label.IndexOf(' ');
    // A button whose name or label is the whole argument wins. Otherwise, for "click A B C", the
    // button under a parent named A with the label "B C" is used.
    var button = buttons.FirstOrDefault(b => b.name == label || Says(b, label)) ?? (split < 0 ? null
        : buttons.FirstOrDefault(b => b.transform.parent.name == label[..split] && Says(b, label[(split + 1)..])));
    // The click goes straight to the button's handler with the current event system.
    if (button) button!.OnPointerClick(new PointerEventData(EventSystem.current));
    else Terminal.WriteLine("  no such button: " + label);
}

void Drag(float x, float y)
{
    // Without an open panel, the drag does nothing.
    var title = Panel()?.Find("Header").Find("Title");
    if (!title) return;
    var handler = title!.GetComponent<IDragHandler>();
    // The drag starts at the title's screen centre and moves once to (x, y).
    title.GetComponent<IBeginDragHandler>().OnBeginDrag(new PointerEventData(null) { position = RectTransformUtility.ScreenCenter((RectTransform)title) });
    handler.OnDrag(new PointerEventData(null) { position = new Vector2(x, y) });
}

void Show()
{
    var panel = Panel();
    if (panel)
    {
        var rect = (RectTransform)panel!;
        var title = panel.Find("Header").Find("Title");
        // Prints the title text, its font, the panel's screen centre and its x scale to at most
        // three decimals.
        Terminal.WriteLine($"  window: {Label(title)} [font {title.GetComponent<Text>().font.name}] at {RectTransformUtility.ScreenCenter(rect)} scale {rect.localScale.x:0.###}");
        // The header and the scroll area are left out here; the scroll's rows are listed next.
        foreach (Transform part in panel)
            if (part.gameObject.activeSelf && part.name != "Header" && part.name != "Scroll") Terminal.WriteLine("    " + Describe(part));
        foreach (Transform row in panel.Find("Scroll").Find("Viewport").Find("Content"))
            if (row.gameObject.activeSelf) Terminal.WriteLine("    row " + row.name + ": " + Describe(row));
    }
    // The hover text comes from the nearest Hoverable in the parents, and is empty when there is
    // none.
    if (player.m_hovering) Terminal.WriteLine("  hover: " + Localization.instance.Localize(player.m_hovering.GetComponentInParent<Hoverable>()?.GetHoverText() ?? "").Replace("\n", " / "));
    Terminal.WriteLine("  pack: " + Contents(player.GetInventory()));
    Terminal.WriteLine("  chest1: " + Contents(world.Chest1.GetInventory()) + "; chest2: " + Contents(world.Chest2.GetInventory()));
    foreach (var (name, station) in new (string, Component)[] { ("smelter", world.Smelter), ("kiln", world.Kiln), ("oven", world.Oven), ("fire", world.Fire), ("hatch", world.Hatch) })
    {
        var zdo = station.GetComponent<ZNetView>().GetZDO();
        // Only a Smelter with an ore switch prints a queue. That means the smelter and the kiln,
        // but not the hatch, which has only a wood switch.
        var queue = station is Smelter { m_addOreSwitch: not null } ? $"queue {zdo.GetInt(ZDOVars.s_queued)} [{zdo.GetString("queue")}], " : "";
        Terminal.WriteLine($"  {name}: {queue}fuel {zdo.GetFloat(ZDOVars.s_fuel)}");
    }
    // FindObjectsOfTypeAll also counts inactive objects, so this counts every coal drop by its
    // clone name.
    Terminal.WriteLine("  coal on the ground: " + Resources.FindObjectsOfTypeAll<ItemDrop>().Count(d => d.name == "Coal(Clone)"));
}

/// <summary>The game's item list for a hatch or a fire: shown only when the station says it may be used.</summary>
void Wheel(GameObject? target)
{
    var hatch = target ? target!.GetComponent<Switch>() : null;
    var smelter = hatch ? hatch!.GetComponentInParent<Smelter>() : null;
    var oven = hatch ? hatch!.GetComponentInParent<CookingStation>() : null;
    var fire = target ? target!.GetComponent<Fireplace>() : null;
    List<string>? items = null;
    // A fire is checked first, then the hatch's smelter, then its oven. TryGetItems runs only
    // after CanUseItems agrees, so items is read only when both succeed.
    var listed = fire ? fire!.CanUseItems(player, true) && fire.TryGetItems(player, out items)
        : smelter ? smelter!.CanUseItems(player, hatch!, true) && smelter.TryGetItems(player, hatch!, out items)
        : oven && oven!.CanUseItems(player, hatch!, true) && oven.TryGetItems(player, hatch!, out items);
    if (listed) Terminal.WriteLine("  wheel: " + string.Join(", ", items!.Select(Localization.instance.Localize)));
}

string Describe(Transform part)
{
    var button = part.GetComponent<Button>();
    if (button) return "[" + Label(button) + "]" + (button.interactable ? "" : " (not clickable)");
    // A part that is a button shows its label and "(not clickable)". Otherwise the part's own text
    // comes first, then its active children, with buttons in brackets and "(x)" when disabled.
    // Empty strings are dropped.
    return string.Join("  ", part.Cast<Transform>().Where(c => c.gameObject.activeSelf).Select(c => c.GetComponent<Button>() is { } b
        ? "[" + Label(b) + "]" + (b.interactable ? "" : "(x)") : Label(c)).Prepend(part.GetComponent<Text>()?.text).Where(s => !string.IsNullOrEmpty(s)));
}

// Lists each stack by prefab name and count, for example "CopperOre x5".
string Contents(Inventory inventory) => string.Join(", ", inventory.GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack));

/*
 * Stand-in for the survival game's own classes that the plug-in talks to (global namespace): the
 * network objects (ZNet, ZNetScene, ZNetView, ZDO) with owners and RPCs handed on at once, items
 * and inventories, the player with its custom data and messages, the screens whose visibility the
 * host sets, and the language table. A plain stand-in for the real game, with no server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
}

public class ZNet : MonoBehaviour
{
    /// <summary>The session ID of this machine's peer, owner of what it creates.</summary>
    public const long LocalPeer = 1L;
    public static ZNet instance;
    public long m_worldUID = 1;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public long GetWorldUID() => m_worldUID;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_queued = ZDO.Hash("queued");
    public static readonly int s_fuel = ZDO.Hash("fuel");
}

/// <summary>A networked object's data: values by name hash, a stable ID and an owner peer.</summary>
public class ZDO
{
    private static uint s_nextId;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly Vector3 m_position;
    private readonly int m_prefab;
    public ZDOID m_uid;
    public long m_owner;

    public ZDO(long owner, Vector3 position, int prefab)
    {
        m_uid = new ZDOID { UserID = owner, ID = ++s_nextId };
        m_owner = owner;
        m_position = position;
        m_prefab = prefab;
    }

    /// <summary>Counts every change, so that a reader can tell whether it has seen the latest data.</summary>
    public uint DataRevision { get; private set; }

    public static int Hash(string name)
    {
        unchecked
        {
            var hash = 5381;
            foreach (var c in name) hash = hash * 33 ^ c;
            return hash;
        }
    }

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var value) && value is T typed ? typed : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(Hash(name), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(Hash(name), defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(Hash(name), defaultValue);

    private void Put(int hash, object value)
    {
        m_values[hash] = value;
        DataRevision++;
    }

    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(string name, int value) => Put(Hash(name), value);
    public void Set(string name, bool value) => Put(Hash(name), value);
    public void Set(string name, string value) => Put(Hash(name), value);
    public Vector3 GetPosition() => m_position;
    public int GetPrefab() => m_prefab;
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Action<object[]>> m_rpcs = new Dictionary<string, Action<object[]>>();
    private ZDO m_zdo;

    /// <summary>
    /// Each view makes a new ZDO owned by this peer. The game instead attaches the ZDO it already
    /// holds for the object, so here no value carries over to a new view of the same object.
    /// </summary>
    private void Awake() => m_zdo = new ZDO(ZNet.LocalPeer, transform.position, ZDO.Hash(Utils.GetPrefabName(gameObject)));

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZNet.LocalPeer;
    public bool HasOwner() => m_zdo != null && m_zdo.m_owner != 0;
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.m_owner = ZNet.LocalPeer; }
    public ZDO GetZDO() => m_zdo;
    public void Register(string name, Action<object[]> handler) => m_rpcs[name] = handler;

    /// <summary>Handed at once to the handler the object registered; there is no other peer.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_rpcs.TryGetValue(method, out var handler)) handler(parameters);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        var clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public bool m_cheated;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();
    }

    public ItemData m_itemData = new ItemData();
    /// <summary>Set when this peer asked the owner to hand the drop over; the owner answers later.</summary>
    public bool m_ownRequested;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Save();
    }

    /// <summary>
    /// The autoPickupDelay argument is ignored here. The game uses it to refuse a drop that has
    /// only just been spawned.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true) => m_nview && m_nview.IsValid() && m_itemData.m_stack > 0;
    public void RequestOwn() => m_ownRequested = !m_nview.IsOwner();
    public void Load() => m_itemData.m_stack = m_nview.GetZDO().GetInt("stack", m_itemData.m_stack);
    private void Save() { if (m_nview) m_nview.GetZDO().Set("stack", m_itemData.m_stack); }

    /// <summary>The drop goes when its last unit is taken.</summary>
    public bool RemoveOne()
    {
        if (!CanPickup(false) || !m_nview.IsOwner()) return false;
        m_itemData.m_stack--;
        Save();
        if (m_itemData.m_stack <= 0) Destroy(gameObject);
        return true;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // This stub builds a bare object named after the prefab, with only these components. The
        // game instantiates m_dropPrefab itself, so a drop made here has none of that prefab's
        // model or other parts.
        var go = new GameObject(item.m_dropPrefab.name + "(Clone)");
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("item");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<Collider>();
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        go.SetActive(true);
        return drop;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(int slots) => m_slots = slots;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Fills stacks of the same item up to their maximum, then free slots; nothing when it all does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        var max = item.m_shared.m_maxStackSize;
        var stacks = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).ToList();
        if (stacks.Sum(i => max - i.m_stack) + (m_slots - m_inventory.Count) * max < item.m_stack) return false;
        var left = item.m_stack;
        foreach (var stack in stacks)
        {
            var moved = Math.Min(left, max - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        for (; left > 0; left -= max)
        {
            var part = item.Clone();
            part.m_stack = Math.Min(left, max);
            m_inventory.Add(part);
        }
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Humanoid : MonoBehaviour
{
    public Inventory m_inventory = new Inventory(32);
    /// <summary>What the player has been told, oldest first, for the host to show.</summary>
    public readonly List<string> m_messages = new List<string>();

    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// Only the text is kept, and type, amount and icon are dropped. The game's player shows all of
    /// them on its message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_messages.Add(msg);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public readonly HashSet<string> m_knownMaterials = new HashSet<string>();
    public long m_playerID = 1;
    public GameObject m_hovering;
    public bool m_dead, m_teleporting, m_intro;

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
    public long GetPlayerID() => m_playerID;
    public bool IsMaterialKnown(string name) => m_knownMaterials.Contains(name);
    public GameObject GetHoverObject() => m_hovering;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool InIntro() => m_intro;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !m_dead && !Menu.IsVisible() && !Console.IsVisible() && !(Chat.instance && Chat.instance.HasFocus());

    /// <summary>The host: the use key on an object, empty-handed or with an item from the pack.</summary>
    public bool Interact(GameObject go, ItemDrop.ItemData item = null)
    {
        var target = go && TakeInput() ? go.GetComponentInParent<Interactable>() : null;
        if (target == null) return false;
        return item == null ? target.Interact(this, false, false) : target.UseItem(this, item);
    }
}

public static class InventoryGui
{
    public static bool m_visible;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focus;
}

public static class ZInput
{
    private static readonly HashSet<string> s_buttons = new HashSet<string>();
    private static int s_frame = -1;

    /// <summary>The host: these buttons go down in the next frame.</summary>
    public static void Press(params string[] buttons)
    {
        s_buttons.Clear();
        s_buttons.UnionWith(buttons);
        s_frame = Time.frameCount + 1;
    }

    public static bool GetButtonDown(string name) => s_frame == Time.frameCount && s_buttons.Contains(name);
}

public class Localization
{
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance { get; private set; }
    public static event Action OnLanguageChange;

    /// <summary>The host: the game starts in this language.</summary>
    public static void Initialize(string language)
    {
        instance = new Localization();
        instance.SetupLanguage(language);
    }

    /// <summary>The host: the player picks another language.</summary>
    public void SetLanguage(string language)
    {
        SetupLanguage(language);
        OnLanguageChange?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupLanguage(string language) => m_language = language;

    public string GetSelectedLanguage() => m_language;

    /// <summary>Adds the texts of one language column by key; an absent column reads English.</summary>
    public bool LoadCSV(TextAsset file, string language)
    {
        var rows = ParseCsv(file.text);
        if (rows.Count == 0) return false;
        var column = rows[0].IndexOf(language);
        if (column < 1) column = rows[0].IndexOf("English");
        if (column < 1) return false;
        foreach (var row in rows.Skip(1))
            if (row.Count > column && row[0].Length > 0 && row[column].Length > 0) m_translations[row[0]] = row[column];
        return true;
    }

    private static List<List<string>> ParseCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted && c == '"' && i + 1 < text.Length && text[i + 1] == '"') cell.Append(text[++i]);
            else if (c == '"') quoted = !quoted;
            else if (quoted || c != ',' && c != '\n' && c != '\r') cell.Append(c);
            else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n') { row.Add(cell.ToString()); cell.Clear(); rows.Add(row); row = new List<string>(); }
        }
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    /// <summary>Replaces each $key it knows; unknown keys stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$([A-Za-z][A-Za-z0-9_]*)", m => m_translations.TryGetValue(m.Groups[1].Value, out var found) ? found : m.Value);

    /// <summary>Fills the placeholders $1, $2, … with the words.</summary>
    public string Localize(string text, params string[] words)
    {
        var result = Localize(text);
        for (var i = words.Length - 1; i >= 0; i--) result = result.Replace("$" + (i + 1), words[i]);
        return result;
    }
}

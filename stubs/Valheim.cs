// Stand-in for the game's own classes (Valheim, global namespace): a local game in one process,
// whose machine is the server or, with --client, a client; only the members that the plugin calls
// and that the host plays through.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The two ids are drawn at random on each Awake. The game instead takes the world id from the
/// loaded world.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>This machine's peer id: the owner of what it creates.</summary>
    internal static long Peer;
    internal bool server = true;
    private long world;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        Peer = Random.Shared.NextInt64(1, long.MaxValue);
        world = Random.Shared.NextInt64(1, long.MaxValue);
    }

    public bool IsServer() => server;
    public long GetWorldUID() => world;
    /// <summary>
    /// Time here is the engine frame count divided by ten, so it moves a tenth of a second per
    /// frame. The game's network time is kept by the server and sent to its clients.
    /// </summary>
    public double GetTimeSeconds() => Engine.Frames / 10.0;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private void Awake() => instance = this;

    public GameObject FindInstance(ZDOID id) =>
        Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).FirstOrDefault(v => v.IsValid() && v.GetZDO().m_uid == id)?.gameObject;
}

public readonly record struct ZDOID(long UserID, uint ID);

public class ZDO
{
    private static uint next;
    public ZDOID m_uid = new(ZNet.Peer, ++next);
    private readonly long owner = ZNet.Peer;
    private readonly Dictionary<string, string> strings = new();
    private readonly Dictionary<int, int> ints = new();

    public string GetString(string name, string defaultValue = "") => strings.TryGetValue(name, out string v) ? v : defaultValue;
    public void Set(string name, string value) => strings[name] = value;
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public void Set(int hash, int value) => ints[hash] = value;
    public long GetOwner() => owner;
}

public static class ZDOVars
{
    /// <summary>
    /// The hash comes from string.GetHashCode, which .NET randomizes per process. The game uses its
    /// stable hash here, so this key matches only within one run.
    /// </summary>
    public static readonly int s_inUse = "inUse".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    private ZDO zdo;
    private Dictionary<string, Delegate> handlers;

    private void Awake() { zdo = new ZDO(); handlers = new(); }
    private void OnDestroy() => zdo = null;

    /// <summary>True on live objects, false on prefabs.</summary>
    public bool IsValid() => zdo != null;
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => zdo != null && zdo.GetOwner() == ZNet.Peer;
    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = handler;

    public void InvokeRPC(string name, params object[] parameters)
    {
        // The handler runs at once in this process, with this peer as sender. The game instead
        // sends the call to the object's owner over the network.
        if (handlers != null && handlers.TryGetValue(name, out Delegate handler)) ZRoutedRpc.Deliver(handler, parameters);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> handlers = new();

    public ZRoutedRpc() => instance = this;

    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = handler;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only calls addressed to this peer are delivered, and calls to any other peer, broadcasts
        // included, are dropped. The game forwards those calls to the peers they name.
        if (targetPeerID == ZNet.Peer && handlers.TryGetValue(methodName, out Delegate handler)) Deliver(handler, parameters);
    }

    /// <summary>The calling peer is the sender; a package arrives as a copy read from its start.</summary>
    internal static void Deliver(Delegate handler, object[] parameters) =>
        handler.DynamicInvoke(parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p).Prepend(ZNet.Peer).ToArray());
}

public class ZPackage
{
    private readonly MemoryStream stream = new();

    public ZPackage() { }
    public ZPackage(byte[] data) { stream.Write(data); stream.Position = 0; }

    public void Write(string data) => new BinaryWriter(stream).Write(data);
    public void Write(int data) => new BinaryWriter(stream).Write(data);
    public string ReadString() => new BinaryReader(stream).ReadString();
    public int ReadInt() => new BinaryReader(stream).ReadInt32();
    public byte[] GetArray() => stream.ToArray();
}

/// <summary>The host says which keys are down (pressed this frame) and held; Use is E, GP (the forsaken power) is F.</summary>
public static class ZInput
{
    public static readonly HashSet<KeyCode> Down = new(), Held = new();

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Down.Contains(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Held.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Down.Contains(Button(name));

    public static bool GetButton(string name) => Held.Contains(Button(name));

    private static KeyCode Button(string name) => name == "Use" ? KeyCode.E : name == "GP" ? KeyCode.F : KeyCode.None;
}

public class Character : MonoBehaviour
{
    protected bool m_dead;

    /// <summary>
    /// The message is written to the console as text rather than shown on the game's HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[" + type + "] " + msg);
    public bool IsDead() => m_dead;
    public long GetOwner() => GetComponent<ZNetView>().GetZDO().GetOwner();
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public Dictionary<string, string> m_customData = new();
    public GameObject m_hovering;
    private readonly Inventory m_inventory = new("Inventory", null, 8, 4);
    private readonly long m_playerID = Random.Shared.NextInt64(1, long.MaxValue);

    private void Awake() => s_players.Add(this);
    private void OnDestroy() => s_players.Remove(this);

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public Inventory GetInventory() => m_inventory;
    public GameObject GetHoverObject() => m_hovering ? m_hovering : null;
    private bool TakeInput() => !m_dead;

    /// <summary>The game's input: Use interacts with the hovered object, held Use repeats it, GP uses the forsaken power.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Interactable target = GetHoverObject()?.GetComponentInParent<Interactable>();
        if (target != null && ZInput.GetButtonDown("Use")) target.Interact(this, false, false);
        else if (target != null && ZInput.GetButton("Use")) target.Interact(this, true, false);
        if (ZInput.GetButtonDown("GP")) Console.WriteLine("[Forsaken power] used");
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new();
    private readonly int width, height;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { width = w; height = h; }

    public int GetWidth() => width;
    public int GetHeight() => height;
    public List<ItemDrop.ItemData> GetAllItems() => items;

    /// <summary>Room left in stacks of the same item, plus empty slots; a slot holds one stack.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) =>
        (stack < 0 ? item.m_stack : stack) <= items.Where(i => Same(i, item)).Sum(i => item.m_shared.m_maxStackSize - i.m_stack) +
        (width * height - items.Count) * item.m_shared.m_maxStackSize;

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in items.Where(i => Same(i, item)))
        {
            int n = Math.Min(left, item.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += n;
            left -= n;
        }
        for (; left > 0; left -= items[^1].m_stack)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            items.Add(slot);
        }
        m_onChanged?.Invoke();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!items.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) items.Remove(item);
        m_onChanged?.Invoke();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in items.Where(i => i.m_shared.m_name == name).ToArray())
        {
            int n = Math.Min(amount, item.m_stack);
            RemoveItem(item, n);
            if ((amount -= n) == 0) return;
        }
    }

    /// <summary>
    /// quality and matchWorldLevel are ignored here, so every item with the name counts. The game
    /// filters on both.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void Save(ZPackage pkg)
    {
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData i in items) { pkg.Write(i.m_dropPrefab.name); pkg.Write(i.m_stack); pkg.Write(i.m_worldLevel); }
    }

    public void Load(ZPackage pkg)
    {
        items.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = pkg.ReadInt();
            item.m_worldLevel = pkg.ReadInt();
            items.Add(item);
        }
        m_onChanged?.Invoke();
    }

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_worldLevel == b.m_worldLevel;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    /// <summary>Lays the item on the ground as a live object.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // The rotation argument is never applied here, unlike the game, which places the drop with
        // it.
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.transform.position = position;
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1, m_worldLevel;
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
    }
}

public class Game
{
    public static int m_worldLevel;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> words = new();

    public Localization() => instance = this;

    public void AddWord(string key, string word) => words[key] = word;

    /// <summary>Each $token becomes its word; $KEY_Use is the use key.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);

    /// <summary>
    /// The language argument is ignored.
    /// </summary>
    public string TranslateSingleId(string token, string language) => words.TryGetValue(token.TrimStart('$'), out string w) ? w : "[" + token + "]";
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class WearNTear : MonoBehaviour
{
    public Action m_onDestroyed;

    /// <summary>The piece is removed: m_onDestroyed runs, its recoverable resources drop and the object goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        m_onDestroyed?.Invoke();
        foreach (Piece.Requirement r in GetComponent<Piece>()?.m_resources ?? [])
            if (r.m_recover && r.m_resItem) ItemDrop.DropItem(r.m_resItem.m_itemData, r.m_amount, transform.position, Quaternion.identity);
        Object.Destroy(gameObject);
    }
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = [];
    private long m_creator;

    public long GetCreator() => m_creator;
    public void SetCreator(long creator) => m_creator = creator;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

/// <summary>A ward: inside its radius, only its creator and the permitted players may act.</summary>
public class PrivateArea : MonoBehaviour
{
    private static List<PrivateArea> m_allAreas = new();
    public float m_radius = 32;
    private readonly List<long> m_permitted = new();
    private bool m_enabled = true;

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);
    private bool IsEnabled() => m_enabled;
    private bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
}

/// <summary>A chest: its inventory is saved to its ZDO whenever it changes, and loaded back from it.</summary>
public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public PrivacySetting m_privacy = PrivacySetting.Public;
    public Vagon m_wagon;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory("Chest", null, 5, 2) { m_onChanged = Save };
    }

    public bool IsInUse() => m_inUse;
    public Inventory GetInventory() => m_inventory;

    private void Load()
    {
        string data = m_nview.GetZDO().GetString("items", "");
        if (data.Length > 0) m_inventory.Load(new ZPackage(Convert.FromBase64String(data)));
    }

    private void Save()
    {
        ZPackage pkg = new();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", Convert.ToBase64String(pkg.GetArray()));
    }
}

public class Vagon : MonoBehaviour
{
    private bool m_attached;
    public bool InUse() => m_attached;
}

public class Switch : MonoBehaviour { }

// The host program: it plays the game's part around the plugin and no more. It starts the game
// stand-in, which loads the plugin through the Chainloader, then plays the player's commands from
// standard input, one a line, through the game's members, running frames in between.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Main reads the optional --config folder (BepInEx/config when absent) and the --client and
/// --valheimplus flags, starts the world with the loaded plugin assembly, then hands each
/// standard-input line to Commands.Run until input ends. Run trims the line, skips blanks and lines
/// starting with '#', echoes it, splits it on spaces and dispatches on the first word, printing
/// "Bad command" for format, missing-argument and enum-parse errors. The built bed sets Origin, the
/// point where chest and ward commands place their objects; before any build, Origin falls back to
/// the player. The put command needs an earlier chest command, since it fills LastChest. Only wait,
/// press and hold advance frames.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        int config = Array.IndexOf(args, "--config");
        World.Start(args.Contains("--client"), args.Contains("--valheimplus"),
            config >= 0 ? args[config + 1] : Path.Combine("BepInEx", "config"), Assembly.Load("EverlastingSeedBed"));
        for (string line; (line = Console.ReadLine()) != null;) Commands.Run(line);
    }
}

/// <summary>The player's commands, as HOST.md lists them.</summary>
public static class Commands
{
    private static GameObject bed;
    public static Container LastChest { get; private set; }
    private static Player Me => Player.m_localPlayer;
    private static Vector3 Origin => bed ? bed.transform.position : Me.transform.position;

    public static void Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return;
        Console.WriteLine("> " + line);
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (a[0])
            {
                case "give": Give(Me.GetInventory(), a[1], int.Parse(a[2])); break;
                case "inv": Print(Me.GetInventory()); break;
                case "build": Build(); break;
                case "chest": Chest(a); break;
                case "put": Give(LastChest.GetInventory(), a[1], int.Parse(a[2])); break;
                case "chests":
                    foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None)) { Console.WriteLine(c.gameObject.name + ":"); Print(c.GetInventory()); }
                    break;
                case "ward": Ward(); break;
                case "hover": Console.WriteLine(Me.GetHoverObject()?.GetComponentInParent<Hoverable>()?.GetHoverText() ?? "Nothing there."); break;
                case "look": if (Me.GetHoverObject()) Look(Me.GetHoverObject().transform, ""); else Console.WriteLine("Nothing there."); break;
                case "use": Use(a[1]); break;
                case "press": Keys(Enum.Parse<KeyCode>(a[1], true), a.Length > 2 && a[2] == "shift", 0); break;
                case "hold": Keys(Enum.Parse<KeyCode>(a[1], true), false, Number(a[2])); break;
                case "wait": Engine.Run(Number(a[1])); break;
                case "walk": Me.transform.position -= new Vector3(0, 0, (float)Number(a[1])); break;
                case "set": Set(line[3..]); break;
                case "sync":
                    if (ZNet.instance.IsServer()) Console.WriteLine("Only a client receives the server's settings.");
                    else SynchronizationManager.Synchronize(a[1]);
                    break;
                case "destroy": Destroy(); break;
                case "ground":
                    foreach (ItemDrop d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) Console.WriteLine(d.m_itemData.m_dropPrefab.name + " x" + d.m_itemData.m_stack);
                    break;
                default: Console.WriteLine("Unknown command."); break;
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException) { Console.WriteLine("Bad command: " + e.Message); }
    }

    private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    private static void Give(Inventory inv, string item, int amount)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        if (!prefab) { Console.WriteLine("No such item."); return; }
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_stack = amount;
        if (!inv.AddItem(data)) Console.WriteLine("No room.");
    }

    private static void Print(Inventory inv)
    {
        foreach (var g in inv.GetAllItems().GroupBy(i => i.m_dropPrefab.name)) Console.WriteLine(g.Key + " x" + g.Sum(i => i.m_stack));
    }

    /// <summary>Places the Hammer's piece 2 m ahead, paying its cost; the player then looks at it.</summary>
    private static void Build()
    {
        CustomPiece piece = PieceManager.Instance.PieceTables.TryGetValue("Hammer", out var table) ? table.LastOrDefault() : null;
        if (piece == null) { Console.WriteLine("The Hammer has no piece."); return; }
        Piece.Requirement[] cost = piece.PiecePrefab.GetComponent<Piece>().m_resources;
        Inventory inv = Me.GetInventory();
        foreach (Piece.Requirement r in cost)
            if (inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) { Console.WriteLine("Missing " + r.m_resItem.gameObject.name + " x" + r.m_amount + "."); return; }
        foreach (Piece.Requirement r in cost) inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        bed = Object.Instantiate(piece.PiecePrefab);
        bed.transform.position = Me.transform.position + new Vector3(0, 0, 2);
        bed.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
        Me.m_hovering = bed;
        Console.WriteLine($"Built {piece.PiecePrefab.name} ({piece.Config.PieceTable}, {piece.Config.Category}) for {string.Join(", ", cost.Select(r => r.m_resItem.gameObject.name + " x" + r.m_amount))}.");
    }

    private static void Chest(string[] a)
    {
        Container.PrivacySetting privacy = a.Length > 1 && Enum.TryParse(a[1], true, out Container.PrivacySetting p) ? p : Container.PrivacySetting.Public;
        double distance = a.Length > 1 && double.TryParse(a[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 3;
        GameObject chest = new("Chest " + (Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Length + 1));
        chest.transform.position = Origin + new Vector3((float)distance, 0, 0);
        chest.AddComponent<ZNetView>();
        chest.AddComponent<Piece>().SetCreator(Me.GetPlayerID());
        LastChest = chest.AddComponent<Container>();
        LastChest.m_privacy = privacy;
    }

    /// <summary>Another player's active ward over the bed, which does not permit this player.</summary>
    private static void Ward()
    {
        GameObject ward = new("Ward");
        ward.transform.position = Origin;
        ward.AddComponent<Piece>().SetCreator(Me.GetPlayerID() ^ 1);
        ward.AddComponent<PrivateArea>();
    }

    private static void Look(Transform t, string indent)
    {
        Console.WriteLine(indent + t.gameObject.name + ": " + (t.gameObject.activeSelf ? "shown" : "hidden") + ", scale " + t.localScale);
        for (int i = 0; i < t.childCount; i++) Look(t.GetChild(i), indent + "  ");
    }

    private static void Use(string item)
    {
        ItemDrop.ItemData data = Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == item);
        Interactable target = Me.GetHoverObject()?.GetComponentInParent<Interactable>();
        if (data == null) Console.WriteLine("No " + item + " in the inventory.");
        else if (target == null || !target.UseItem(Me, data)) Console.WriteLine("Nothing happens.");
    }

    /// <summary>The key is down in the first frame and held through the frames of that many seconds.</summary>
    private static void Keys(KeyCode key, bool shift, double seconds)
    {
        ZInput.Down.Add(key);
        for (int i = 0; i <= Math.Round(seconds * 10); i++)
        {
            ZInput.Held.Add(key);
            if (shift) ZInput.Held.Add(KeyCode.LeftShift);
            Engine.Frame();
            ZInput.Down.Clear();
        }
        ZInput.Held.Clear();
    }

    /// <summary>Changes a setting while the game runs, as a configuration manager does.</summary>
    private static void Set(string text)
    {
        int slash = text.IndexOf('/'), equals = text.IndexOf('=');
        string section = text[..slash].Trim(), key = text[(slash + 1)..equals].Trim();
        var entry = Chainloader.PluginInfos.Values.Select(p => p.Instance.Config[section, key]).FirstOrDefault(e => e != null);
        if (entry == null) { Console.WriteLine("No such setting."); return; }
        entry.SetSerializedValue(text[(equals + 1)..].Trim());
        Console.WriteLine(section + "/" + key + " = " + entry.GetSerializedValue());
    }

    private static void Destroy()
    {
        GameObject target = Me.GetHoverObject();
        WearNTear piece = target ? target.GetComponent<WearNTear>() : null;
        if (!piece) { Console.WriteLine("Nothing to remove."); return; }
        piece.Destroy();
        Console.WriteLine(target ? "It stays." : "Removed.");
    }
}

// The game's start, in one place for the host program and the tests: a new session of the game
// stand-in around the mod loader's plugins, which are loaded once per process, as the game does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public static class World
{
    /// <summary>The items of the plugin's default recipes and costs.</summary>
    private static readonly string[] Items =
    {
        "Wood", "FineWood", "YggdrasilWood", "Bronze", "BronzeNails", "Iron", "BlackMetal", "Barley", "CarrotSeeds", "Carrot",
        "Dandelion", "Fiddleheadfern", "Flax", "Mushroom", "MushroomMagecap", "MushroomYellow", "MushroomJotunPuffs", "OnionSeeds",
        "Onion", "TurnipSeeds", "Turnip", "MushroomSmokePuff", "Thistle", "Blueberries", "Cloudberry", "Raspberry", "Vineberry",
    };

    /// <summary>
    /// Ends the session before, if any, and starts the game as a server, or a client: the network,
    /// the items, Jotunn, SeedBed, ValheimPlus when asked and the plugin, the scene, the player.
    /// </summary>
    public static void Start(bool client, bool valheimPlus, string configPath, Assembly plugin)
    {
        foreach (GameObject root in Engine.roots.ToArray())
            if (root != Chainloader.ManagerObject) Object.Destroy(root);
        new GameObject("_NetScene").AddComponent<ZNet>().server = !client;
        ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        Localization words = new();
        words.AddWord("KEY_Use", KeyCode.E.ToString());
        foreach (string name in Items)
        {
            GameObject prefab = new(name, false);
            ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
            data.m_shared = new() { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = name.EndsWith("Seeds") ? 100 : 50 };
            data.m_dropPrefab = prefab;
            db.m_items.Add(prefab);
            words.AddWord("item_" + name.ToLowerInvariant(), Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " "));
        }
        new ZRoutedRpc();
        Paths.ConfigPath = configPath;
        List<Type> plugins = new() { typeof(Jotunn.Main), typeof(SeedBed.SeedBedPlugin) };
        if (valheimPlus) plugins.Add(typeof(ValheimPlus.ValheimPlusPlugin));
        Chainloader.Load(plugins.Concat(plugin.GetTypes()));
        PrefabManager.VanillaPrefabsAvailable();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        PrefabManager.PrefabsRegistered();
        GameObject player = new("Player");
        player.AddComponent<ZNetView>();
        Player.m_localPlayer = player.AddComponent<Player>();
    }
}

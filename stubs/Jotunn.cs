// Stand-in for Jotunn (the mod library): prefab cloning, piece registration on the Hammer and the
// config sync from the server, doing that work for real in one process.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

/// <summary>IsAdminOnly in a setting's tags puts it under the server's control.</summary>
public class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.30.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Extensions
{
    public static class GameObjectExtension { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public RequirementConfig[] Requirements = [];
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public bool Recover;
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig) { PiecePrefab = piecePrefab; Config = pieceConfig; }
        public GameObject PiecePrefab { get; }
        public PieceConfig Config { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        /// <summary>Raised once the ObjectDB holds the items.</summary>
        public static event Action OnVanillaPrefabsAvailable;
        /// <summary>Raised once the scene is ready.</summary>
        public static event Action OnPrefabsRegistered;

        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        internal static void PrefabsRegistered() => OnPrefabsRegistered?.Invoke();

        /// <summary>A copy of the source under the new name, kept as a prefab.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject) => baseObject.Copy(name, false);
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();
        /// <summary>The pieces of each piece table, by its name.</summary>
        public Dictionary<string, List<CustomPiece>> PieceTables { get; } = new();

        /// <summary>Adds the piece to its table with its requirements resolved to the ObjectDB's items.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (!customPiece.PiecePrefab || PieceTables.Values.Any(t => t.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))) return false;
            customPiece.PiecePrefab.GetComponent<Piece>().m_resources = customPiece.Config.Requirements
                .Select(r => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount, m_recover = r.Recover })
                .Where(r => r.m_resItem).ToArray();
            if (!PieceTables.TryGetValue(customPiece.Config.PieceTable, out List<CustomPiece> table)) PieceTables[customPiece.Config.PieceTable] = table = new();
            table.Add(customPiece);
            return true;
        }
    }

    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// The server's settings arrive: every admin-only entry of each plugin takes the server's
        /// value from its settings file, then the event names the plugins whose entries came.
        /// </summary>
        public static void Synchronize(string serverFile)
        {
            Dictionary<(string, string), string> values = ConfigFile.Read(serverFile);
            HashSet<string> updated = new();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                foreach (ConfigEntryBase entry in info.Instance.Config.Values)
                    if (entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly) &&
                        values.TryGetValue((entry.Section, entry.Key), out string value))
                    {
                        entry.SetSerializedValue(value);
                        updated.Add(info.Metadata.GUID);
                    }
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs(updated));
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(HashSet<string> updatedPluginGUIDs) => UpdatedPluginGUIDs = updatedPluginGUIDs;
        public HashSet<string> UpdatedPluginGUIDs { get; }
    }
}

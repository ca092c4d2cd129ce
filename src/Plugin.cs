/*
 * Plugin entry point for a seed bed addon that depends on another SeedBed plugin and on Jotunn.
 * Awake binds settings, subscribes to Jotunn events and applies Harmony patches. PrefabFactory
 * clones the dependency's bed model from its asset bundle, strips its germination and switch
 * components, adds this mod's behaviours and registers it as a hammer piece. Ready gates all
 * interaction until the piece is registered and the session is either the server or has received
 * this plugin's synced config. Settings binds admin-only synced entries plus local key bindings,
 * and parses Prefab:Amount cost strings used by both build and upgrade recipes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;
namespace EverlastingSeedBed
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("blacks7ar.SeedBed", "1.2.9")][BepInDependency(Jotunn.Main.ModGuid, "2.30.0")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "zalvotec.valheim.everlastingseedbed", Name = "Everlasting SeedBed", Version = "0.1.2";
        /// <summary>
        /// synced becomes true only after a configuration sync that lists this plugin's GUID.
        /// </summary>
        internal static ManualLogSource Log; static bool synced; readonly Harmony harmony = new Harmony(Guid);
        /// <summary>
        /// Clients stay not ready until their synced flag is set, while the server is ready as soon
        /// as the prefab is registered.
        /// </summary>
        internal static bool Ready => PrefabFactory.Registered && ZNet.instance && (ZNet.instance.IsServer() || synced);
        string lastStatus;
        void Awake()
        {
            Log = Logger; Settings.Init(Config);
            SynchronizationManager.OnConfigurationSynchronized += Synchronized;
            PrefabManager.OnVanillaPrefabsAvailable += PrefabFactory.Register;
            PrefabManager.OnPrefabsRegistered += PrefabFactory.SceneReady;
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo(Name + " " + Version + " loaded. SeedBed assets remain in the original dependency.");
        }
        void Start()
        {
            // Start is a fallback for plugin-load-order variations; duplicate events are intentionally idempotent.
            PrefabFactory.Register();
        }
        /// <summary>
        /// Transactions advances every frame. Its status is pushed to the center of the screen only
        /// when it changes and is not the waiting text, so a repeated status is not shown again.
        /// </summary>
        void Update()
        {
            Transactions.Update(); var s = Transactions.Status;
            if (s != lastStatus)
            {
                lastStatus = s;
                if (Player.m_localPlayer && !string.IsNullOrEmpty(s) && s != "Awaiting confirmation…")
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, s);
            }
        }
        /// <summary>
        /// RefreshRecipe runs on every sync, including syncs for other plugins. Only a sync naming
        /// this plugin marks the session synced.
        /// </summary>
        static void Synchronized(object sender, ConfigurationSynchronizationEventArgs args)
        {
            if (args.UpdatedPluginGUIDs.Contains(Guid)) synced = true;
            PrefabFactory.RefreshRecipe();
        }
        /// <summary>
        /// Resetting on each ZNet.Awake forces every new session to resync before Ready returns
        /// true.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake")] static class Session { static void Prefix() => synced = false; }
        [HarmonyPatch(typeof(Player), "Update")] static class PlayerInput { static void Prefix(Player __instance) { if (__instance == Player.m_localPlayer) HoverUI.UpdatePlayer(__instance); } }
        /// <summary>
        /// Returning false skips WearNTear.Destroy, so a bed whose removal Transactions blocks
        /// stays in the world.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "Destroy")] static class PendingRemoval { static bool Prefix(WearNTear __instance) => !Transactions.IsRemovalBlocked(__instance.gameObject); }
        /// <summary>
        /// Unsubscribes the same handlers added in Awake and removes only this plugin's patches.
        /// </summary>
        void OnDestroy()
        {
            SynchronizationManager.OnConfigurationSynchronized -= Synchronized;
            PrefabManager.OnVanillaPrefabsAvailable -= PrefabFactory.Register;
            PrefabManager.OnPrefabsRegistered -= PrefabFactory.SceneReady;
            harmony.UnpatchAll(harmony.Id);
        }
    }
    internal static class PrefabFactory
    {
        internal const string PrefabName = "ESB_EverlastingSeedBed";
        /// <summary>
        /// failed latches after any exception so registration is not retried. An unloaded bundle
        /// returns without setting it, so a later call can retry.
        /// </summary>
        internal static bool Registered; internal static GameObject Prefab; static bool failed;
        internal static void Register()
        {
            if (Registered || failed) return;
            if (!Chainloader.PluginInfos.TryGetValue("blacks7ar.SeedBed", out var seedBedPlugin)) return; // Required dependency handles missing/version cases.
            try
            {
                // SeedBed 1.2.9 keeps its bundle in a private field; resolve it lazily.
                var type = seedBedPlugin.Instance.GetType().Assembly.GetType("SeedBed.Functions.SetupPrefabs", true);
                // Read with a null target, so the field is expected to be static.
                var bundleField = AccessTools.Field(type, "_seedBundle");
                var bundle = bundleField.GetValue(null) as AssetBundle;
                if (!bundle) return; // Let early prefab requests run again after SeedBed initializes.

                var sourceObject = bundle.LoadAsset<GameObject>("BSB_SeedBed");
                if (!sourceObject) throw new InvalidOperationException("SeedBed 1.2.9 model BSB_SeedBed unavailable");
                Prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, sourceObject);
                if (!Prefab) throw new InvalidOperationException("Cannot clone SeedBed model");
                // Remove only cloned passive behaviour.  The original dependency remains untouched.
                foreach (var b in Prefab.GetComponentsInChildren<MonoBehaviour>(true))
                    if (b && (b.GetType().FullName == "SeedBed.Functions.Germination" || b is Switch)) Object.DestroyImmediate(b);
                // The component types added here are what HoverUI finds through
                // GetComponentInParent on the hovered object.
                Prefab.AddComponent<BedBehaviour>(); Prefab.AddComponent<Visuals>();
                // An invalid build cost throws here, which the catch turns into a permanent
                // registration failure.
                var cost = Settings.ParseCost(Settings.BuildCost.Value);
                var piece = new CustomPiece(Prefab, false, new PieceConfig { Name = "Everlasting SeedBed", Description = "Grow crops and replant from nearby chests.", PieceTable = "Hammer", Category = "CollectorSeries", CraftingStation = "piece_workbench", Requirements = cost.Select(c => new RequirementConfig { Item = c.Item, Amount = c.Amount, Recover = true }).ToArray() });
                if (!PieceManager.Instance.AddPiece(piece)) throw new InvalidOperationException("Jotunn rejected new seed bed");
                Registered = true;
                // Subscribed only once, since Registered stops any later Register call before this
                // point.
                Settings.BuildCost.SettingChanged += (_, __) => RefreshRecipe();
                Plugin.Log.LogInfo("Registered " + PrefabName + "; original SeedBed prefab unchanged.");
            }
            catch (Exception e) { failed = true; Plugin.Log.LogError("SeedBed addon registration failed: " + e); }
        }
        /// <summary>
        /// Register runs first so RefreshRecipe and Catalog.Refresh see the registered prefab.
        /// </summary>
        internal static void SceneReady() { Register(); RefreshRecipe(); Catalog.Refresh(); }
        /// <summary>
        /// Rebuilds the piece's resource list from ObjectDB items. It needs ObjectDB, so it does
        /// nothing before the game database exists.
        /// </summary>
        internal static void RefreshRecipe()
        {
            if (!Registered || !Prefab || !ObjectDB.instance) return;
            try
            {
                var costs = Settings.ParseCost(Settings.BuildCost.Value);
                // Every item is checked before assignment, so an unknown name leaves the previous
                // resources fully in place.
                if (costs.Any(c => !Catalog.Item(c.Item))) throw new InvalidOperationException("Unknown build material");
                Prefab.GetComponent<Piece>().m_resources = costs.Select(c => new Piece.Requirement { m_resItem = Catalog.Item(c.Item), m_amount = c.Amount, m_recover = true }).ToArray();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Build recipe not changed: " + e.Message); }
        }
    }
    public sealed class Cost { public string Item; public int Amount; public Cost() { } public Cost(string item, int amount) { Item = item; Amount = amount; } }
    internal static class Settings
    {
        internal static ConfigEntry<float> Duration, Window, Radius, UpgradeRadius;
        internal static ConfigEntry<bool> AutoCollect, UpgradeFromChests, InfiniteSeeds, AutoPlant;
        internal static ConfigEntry<string> Recipes, SustainableRecipes, BuildCost;
        internal static ConfigEntry<KeyCode> UpgradeKey, ClearKey, HarvestKey;
        /// <summary>
        /// Index 0 holds the upgrade to level 2, up to index 3 for level 5.
        /// </summary>
        static readonly ConfigEntry<string>[] UpgradeCosts = new ConfigEntry<string>[4];
        /// <summary>
        /// Index 0 holds level 1 capacity, up to index 4 for level 5.
        /// </summary>
        static readonly ConfigEntry<int>[] Capacities = new ConfigEntry<int>[5];
        internal static void Init(ConfigFile config)
        {
            Duration = Synced(config, "01. Growth", "Cycle seconds", 1419.105f, "Growth duration in seconds.", new AcceptableValueRange<float>(10, 86400));
            InfiniteSeeds = Synced(config, "01. Growth", "Infinite seeds", false, "Keep planted resources after harvest. Disabled by default: every completed crop consumes its planting resources. Changes apply to the next cycle.");
            AutoPlant = Synced(config, "02. Storage", "Auto plant", true, "In consuming mode, refill the selected crop from nearby accessible chests during the planting window. An empty assigned bed waits for resources. Uses Chest radius.");
            Window = Synced(config, "01. Growth", "Planting window seconds", 300f, "Additional planting window at the start of a cycle, limited to one quarter of the cycle.", new AcceptableValueRange<float>(0, 3600));
            AutoCollect = Synced(config, "02. Storage", "Auto collect", true, "Transfer harvest to nearby chests.");
            Radius = Synced(config, "02. Storage", "Chest radius", 10f, "Chest search radius in metres for automatic harvest and replanting.", new AcceptableValueRange<float>(1, 50));
            int[] defaults = { 10, 15, 20, 30, 50 };
            UpgradeFromChests = Synced(config, "02. Storage", "Upgrade from chests", true, "Use nearby chest materials for upgrades. ValheimPlus CraftFromChest settings take priority when installed.");
            UpgradeRadius = Synced(config, "02. Storage", "Upgrade chest radius", 10f, "Upgrade material search radius without ValheimPlus. Only accessible, closed, locally owned containers are used.", new AcceptableValueRange<float>(1, 50));
            for (int i = 0; i < 5; i++) Capacities[i] = Synced(config, "03. Levels", "Level " + (i + 1) + " capacity", defaults[i], "Seed capacity.", new AcceptableValueRange<int>(1, 200));
            string[] up = { "Wood:20,Bronze:4", "FineWood:20,Bronze:8", "FineWood:30,Iron:10", "YggdrasilWood:40,BlackMetal:15" };
            for (int i = 0; i < 4; i++) UpgradeCosts[i] = Synced(config, "03. Levels", "Upgrade to " + (i + 2), up[i], "Upgrade cost: comma-separated Prefab:Amount entries.");
            BuildCost = Synced(config, "03. Levels", "Build cost", "Wood:18,BronzeNails:8", "Construction cost for new beds.");
            Recipes = Synced(config, "04. Crops", "Recipes", Catalog.Defaults, "Supported crops: Seed:Output:YieldPerSeed entries separated by semicolons. Missing mod items are skipped.");
            SustainableRecipes = Synced(config, "04. Crops", "Consuming mode recipes", Catalog.ConsumingDefaults, "Recipes when Infinite seeds is disabled. Each planted input is consumed at maturity. Carrot, turnip and onion seeds yield one vegetable; a vegetable yields three seeds. Format: Input:Output:Yield separated by semicolons.");
            // The key bindings use a plain Bind, unlike the entries above, so each player keeps
            // their own keys.
            UpgradeKey = config.Bind("05. Local controls", "Upgrade", KeyCode.U, "Upgrade the hovered bed with Shift + this key.");
            ClearKey = config.Bind("05. Local controls", "Clear", KeyCode.G, "Hold two seconds to clear the bed.");
            HarvestKey = config.Bind("05. Local controls", "Harvest", KeyCode.F, "Collect the harvest.");
        }
        /// <summary>
        /// Marks each entry IsAdminOnly through Jotunn's configuration attributes, which ties it to
        /// Jotunn's config synchronization.
        /// </summary>
        internal static ConfigEntry<T> Synced<T>(ConfigFile config, string section, string key, T value, string description, AcceptableValueBase range = null) => config.Bind(section, key, value, new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        /// <summary>
        /// Takes the largest capacity of all levels up to the given one, so a higher level is never
        /// smaller. With capacities 10, 15, 12, level 3 yields 15. The level clamps to 1–5 and the
        /// result is capped at 200.
        /// </summary>
        internal static int Capacity(int level) { var c = 1; for (int i = 0; i < Mathf.Clamp(level, 1, 5); i++) c = Math.Max(c, Capacities[i].Value); return Mathf.Min(200, c); }
        /// <summary>
        /// Levels outside 2–5 return an empty list instead of throwing.
        /// </summary>
        internal static List<Cost> UpgradeCost(int nextLevel) { return nextLevel >= 2 && nextLevel <= 5 ? ParseCost(UpgradeCosts[nextLevel - 2].Value) : new List<Cost>(); }
        /// <summary>
        /// Throws FormatException on empty input, on any entry that is not Name:Amount, or on an
        /// amount outside 1–10000; a trailing comma therefore fails. Repeated names are summed, so
        /// "Wood:5,Wood:3" yields Wood 8, with overflow raised by checked arithmetic.
        /// </summary>
        internal static List<Cost> ParseCost(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new FormatException("A cost must contain at least one item.");
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var raw in value.Split(','))
            {
                var parts = raw.Trim().Split(':');
                if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || !int.TryParse(parts[1], out var amount) || amount < 1 || amount > 10000) throw new FormatException("Invalid cost: " + raw);
                var item = parts[0].Trim(); result[item] = checked((result.TryGetValue(item, out var old) ? old : 0) + amount);
            }
            return result.Select(p => new Cost(p.Key, p.Value)).ToList();
        }
    }
}

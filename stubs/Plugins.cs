// Tiny stand-ins for the two plugins that the code reaches by name: SeedBed (blacks7ar.SeedBed
// 1.2.9), whose asset bundle holds the model BSB_SeedBed without art, and ValheimPlus, whose
// CraftFromChest settings are bound in its own config file.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SeedBed
{
    /// <summary>
    /// One plugin loads a seed-bed model with its components and a Switch child into an asset
    /// bundle; the other binds a chest-crafting toggle (off) and range (20) in its config.
    /// </summary>
    [BepInPlugin("blacks7ar.SeedBed", "SeedBed", "1.2.9")]
    public class SeedBedPlugin : BaseUnityPlugin
    {
        private void Awake() => Functions.SetupPrefabs.Load();
    }
}

namespace SeedBed.Functions
{
    public static class SetupPrefabs
    {
        private static AssetBundle _seedBundle;

        internal static void Load()
        {
            GameObject model = new("BSB_SeedBed", false);
            model.AddComponent<ZNetView>();
            model.AddComponent<Piece>();
            model.AddComponent<WearNTear>();
            model.AddComponent<Germination>();
            new GameObject("Switch", false).AddComponent<Switch>().transform.SetParent(model.transform, false);
            _seedBundle = new AssetBundle(model);
        }
    }

    public class Germination : MonoBehaviour { }
}

namespace ValheimPlus
{
    [BepInPlugin("org.bepinex.plugins.valheim_plus", "Valheim Plus", "0.9.9")]
    public class ValheimPlusPlugin : BaseUnityPlugin
    {
        private void Awake() => Configurations.Configuration.Current = new() { CraftFromChest = new(Config) };
    }
}

namespace ValheimPlus.Configurations
{
    public class Configuration
    {
        public static Configuration Current { get; set; }
        public CraftFromChestConfiguration CraftFromChest { get; set; }
    }

    public class CraftFromChestConfiguration
    {
        private readonly ConfigEntry<bool> enabled;
        private readonly ConfigEntry<float> radius;

        public CraftFromChestConfiguration(ConfigFile config)
        {
            enabled = config.Bind("CraftFromChest", "enabled", false, "Craft and build with materials from nearby chests.");
            radius = config.Bind("CraftFromChest", "range", 20f, "Chest search range in metres.");
        }

        public bool IsEnabled => enabled.Value;
        public float range => radius.Value;
    }
}

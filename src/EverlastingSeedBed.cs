/*
 * Runs a persistent planting bed whose whole state is one JSON string stored on the networked
 * object under a fixed key. GrowthRules holds the pure arithmetic for capacity, planting window,
 * time left and yield. Catalog parses crop recipes from the settings against the item database.
 * BedBehaviour rereads and validates that JSON on every access, changes it through Apply or its
 * owner-side Tick, and writes it back with Save, which bumps the Revision that each request must
 * match. Access, ChestStorage and UpgradeStorage check reach and ward permission and move items
 * between the bed, nearby chests and the player, while Visuals only reads the state.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EverlastingSeedBed
{
    /// <summary>
    /// Pure functions with no game state. Non-finite or non-positive inputs give a conservative
    /// result: 0, false or infinity.
    /// </summary>
    public static class GrowthRules
    {
        /// <summary>
        /// Level 1 or below gives 10, 2 gives 15, 3 gives 20, 4 gives 30, and anything above 4
        /// gives 50, so a level of 0 still gets 10.
        /// </summary>
        public static int Capacity(int level) =>
            level <= 1 ? 10 : level == 2 ? 15 : level == 3 ? 20 : level == 4 ? 30 : 50;

        /// <summary>
        /// The time in which seeds may join a running cycle is capped at a quarter of the growth
        /// duration. For example, duration 600 with window 300 gives 150, and duration 2000 gives
        /// 300. Invalid input gives 0, which closes the window.
        /// </summary>
        public static double AddWindow(double duration, double configuredWindow)
        {
            if (!PositiveFinite(duration) || !PositiveFinite(configuredWindow))
                return 0;

            return Math.Min(configuredWindow, duration / 4.0);
        }

        public static bool CanAdd(int seeds, int capacity, int pending, double start, double now,
            double duration, double window)
        {
            // Adding is refused when the bed is full, while a harvest is pending, or when the
            // duration or clock is invalid.
            if (seeds < 0 || capacity <= 0 || seeds >= capacity || pending != 0 ||
                !PositiveFinite(duration) || !Finite(now))
                return false;
            // An empty bed accepts seeds whatever its start time, because planting begins a new
            // cycle.
            if (seeds == 0)
                return true;
            if (!Finite(start))
                return false;
            // Elapsed time is clamped at 0, so a start in the future counts as just started. With
            // start 100 and a window of 150, adding is allowed at now 200 but not at now 250,
            // since the test is strict.
            return Math.Max(0, now - start) < AddWindow(duration, window);
        }

        public static int Yield(int seeds, int perSeed)
        {
            if (seeds <= 0 || perSeed <= 0)
                return 0;

            // The product is computed in 64 bits so it cannot wrap. A result beyond int range
            // gives 0 rather than a truncated value.
            long amount = checked((long)seeds * perSeed);
            return amount <= int.MaxValue ? (int)amount : 0;
        }

        /// <summary>
        /// With start 100, duration 600 and now 400 this gives 300; now 900 gives 0; a now before
        /// start gives the full 600. Invalid input gives infinity, so code that waits for zero
        /// never treats a broken cycle as mature.
        /// </summary>
        public static double Remaining(double start, double now, double duration)
        {
            if (!PositiveFinite(duration) || !Finite(start) || !Finite(now))
                return double.PositiveInfinity;
            return Math.Max(0, duration - Math.Max(0, now - start));
        }

        /// <summary>
        /// A pending amount already set is returned unchanged, so maturing twice cannot double a
        /// harvest. Seeds times per-seed yield is computed only when nothing is pending and the
        /// cycle has fully run.
        /// </summary>
        public static int MatureYield(int seeds, int perSeed, int pending, double start, double now,
            double duration)
        {
            if (pending > 0)
                return pending;
            if (pending < 0 || Remaining(start, now, duration) != 0)
                return 0;
            return Yield(seeds, perSeed);
        }

        private static bool Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);

        private static bool PositiveFinite(double value) => Finite(value) && value > 0;
    }

    /// <summary>
    /// One recipe: the item planted, the item produced, and how many outputs each planted seed
    /// gives.
    /// </summary>
    public sealed class Crop
    {
        public string Seed, Output;
        public int Yield;

        public Crop(string seed, string output, int yield)
        {
            Seed = seed;
            Output = output;
            Yield = yield;
        }
    }

    static class Catalog
    {
        /// <summary>
        /// Entries are seed:output:yield joined by semicolons, which is the format Refresh parses.
        /// </summary>
        public const string Defaults =
            "Barley:Barley:3;CarrotSeeds:Carrot:3;Dandelion:Dandelion:3;Fiddleheadfern:Fiddleheadfern:3;Flax:Flax:3;" +
            "Mushroom:Mushroom:3;MushroomMagecap:MushroomMagecap:3;MushroomYellow:MushroomYellow:3;" +
            "MushroomJotunPuffs:MushroomJotunPuffs:3;OnionSeeds:Onion:3;Carrot:CarrotSeeds:3;Onion:OnionSeeds:3;" +
            "Turnip:TurnipSeeds:3;MushroomSmokePuff:MushroomSmokePuff:3;Thistle:Thistle:3;TurnipSeeds:Turnip:3;" +
            "Blueberries:Blueberries:3;Cloudberry:Cloudberry:3;Raspberry:Raspberry:3;Vineberry:Vineberry:3";

        /// <summary>
        /// Lowers the three seed-to-vegetable entries from 3 to 1 per seed and leaves the
        /// vegetable-to-seed entries at 3.
        /// </summary>
        internal static string ConsumingDefaults =>
            Defaults.Replace("CarrotSeeds:Carrot:3", "CarrotSeeds:Carrot:1")
                .Replace("TurnipSeeds:Turnip:3", "TurnipSeeds:Turnip:1")
                .Replace("OnionSeeds:Onion:3", "OnionSeeds:Onion:1");

        private static readonly List<Crop> crops = new();
        private static readonly Dictionary<string, string> EnglishNames = new();
        /// <summary>
        /// The recipe text, database instance and item count from the last parse; Refresh reparses
        /// only when one of them differs.
        /// </summary>
        private static string loaded;
        private static ObjectDB database;
        private static int itemCount;

        /// <summary>
        /// Each enumeration refreshes first, so a settings change or a new database is picked up
        /// the next time the list is used.
        /// </summary>
        internal static IEnumerable<Crop> All
        {
            get
            {
                Refresh();
                return crops;
            }
        }

        /// <summary>
        /// Gives null when there is no database, the name is empty, or no prefab has that name.
        /// </summary>
        internal static ItemDrop Item(string name)
        {
            if (!ObjectDB.instance || string.IsNullOrEmpty(name)) return null;
            GameObject go = ObjectDB.instance.GetItemPrefab(name);
            return go ? go.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Gets the English display name through the item's shared name token and caches it by that
        /// token. It falls back to the prefab name when the translation is blank or still looks
        /// like a token ($ or [).
        /// </summary>
        internal static string Name(string name)
        {
            ItemDrop drop = Item(name);
            if (!drop || Localization.instance == null) return name;
            string key = drop.m_itemData.m_shared.m_name;
            if (EnglishNames.TryGetValue(key, out string translated)) return translated;
            translated = key.StartsWith("$") ? Localization.instance.TranslateSingleId(key, "English") : key;
            if (string.IsNullOrWhiteSpace(translated) || translated.StartsWith("$") || translated.StartsWith("["))
                translated = name;
            EnglishNames[key] = translated;
            return translated;
        }

        internal static Crop Find(string seed) => All.FirstOrDefault(c => c.Seed == seed);

        /// <summary>
        /// Keeps the crops for which the player holds at least one seed, counted by the item's
        /// shared name. Without a player it gives an empty list.
        /// </summary>
        internal static List<Crop> Available(Player player)
        {
            return player
                ? All.Where(c => player.GetInventory().CountItems(
                    Item(c.Seed).m_itemData.m_shared.m_name, -1, true) > 0).ToList()
                : new List<Crop>();
        }

        internal static void Refresh()
        {
            // Nothing is parsed until the item database holds items, so early calls leave the list
            // as it was.
            if (!ObjectDB.instance || ObjectDB.instance.m_items.Count == 0) return;
            // The InfiniteSeeds toggle decides which recipe setting is parsed.
            string source = Settings.InfiniteSeeds.Value ? Settings.Recipes.Value : Settings.SustainableRecipes.Value;
            if (loaded == source && database == ObjectDB.instance && itemCount == ObjectDB.instance.m_items.Count) return;
            loaded = source;
            database = ObjectDB.instance;
            itemCount = database.m_items.Count;
            crops.Clear();
            HashSet<string> seen = new(StringComparer.Ordinal);
            // An entry needs exactly three colon-separated parts, an integer yield from 1 to 1000,
            // and a seed not seen before. For example, "Flax:Flax:0" is dropped, and so is a
            // second "Flax:..." entry. A well-formed seed is marked as seen before its items are
            // checked, so a repeat of it is dropped even when the first one is skipped.
            foreach (string entry in source.Split(';'))
            {
                string[] parts = entry.Trim().Split(':');
                if (parts.Length != 3 || !int.TryParse(parts[2], out int amount) ||
                    amount < 1 || amount > 1000 || !seen.Add(parts[0]))
                {
                    Plugin.Log.LogWarning($"Ignored invalid/duplicate crop recipe: {entry}");
                    continue;
                }
                // A recipe is kept only when both the seed and the output exist as item prefabs.
                if (Item(parts[0]) && Item(parts[1]))
                    crops.Add(new Crop(parts[0], parts[1], amount));
                else
                    Plugin.Log.LogWarning($"Crop item unavailable, skipped: {entry}");
            }
            Plugin.Log.LogInfo($"Crop recipes available: {crops.Count}");
        }
    }

    /// <summary>
    /// Holds no cached state. Each property rereads and validates the stored JSON, so every read is
    /// a fresh copy, and a change lasts only once it is passed to Save.
    /// </summary>
    public sealed class BedBehaviour : MonoBehaviour, Hoverable, Interactable
    {
        internal const string StateKey = "esb_state_v1";

        public ZNetView View { get; private set; }
        /// <summary>
        /// Needs a state that passes Read's checks, not just a live network view.
        /// </summary>
        public bool Valid => View && View.IsValid() && Read() != null;

        /// <summary>
        /// A record kept in State.Receipts under a long key. A Prepared receipt lapses once network
        /// time reaches Expires.
        /// </summary>
        internal sealed class Receipt
        {
            public long Sequence;
            public string Token, Binding;
            public bool Success, Acknowledged, Prepared;
            public double Expires;
        }

        /// <summary>
        /// The whole persisted bed. Its defaults describe an empty level-1 bed in infinite mode,
        /// which is what Read returns when nothing has been stored.
        /// </summary>
        internal sealed class State
        {
            /// <summary>
            /// Save increments Revision, and Apply rejects any request whose Revision differs.
            /// </summary>
            public int Version = 1, Level = 1, Seeds, Pending, Revision, Yield;
            public double Start, Duration, Window;
            public string Seed = "", Output = "";
            public bool InfiniteCycle = true;
            public long Planter;
            /// <summary>
            /// Destroyed stops Tick from acting. Consumed marks a matured cycle whose seeds are
            /// dropped by Finish once the harvest is gone.
            /// </summary>
            public bool Destroyed, Consumed;
            /// <summary>
            /// Upgrade materials paid in, which are dropped again when the bed is destroyed.
            /// </summary>
            public List<Cost> Ledger = new();
            public Dictionary<long, Receipt> Receipts = new();
        }

        internal State Read()
        {
            if (!View || !View.IsValid()) return null;
            try
            {
                string raw = View.GetZDO().GetString(StateKey, "");
                // An empty string means nothing has been saved yet and gives a fresh default
                // state.
                State s = raw.Length == 0 ? new State() : JsonConvert.DeserializeObject<State>(raw);
                // Any out-of-range field rejects the whole state: a level outside 1 to 5, more
                // than 200 seeds, pending above 200000, or non-finite or negative times. So does a
                // null ledger entry or receipt. A bed holding seeds must also have a positive
                // duration, a yield from 1 to 1000, and both item names. A rejected state makes
                // the bed read as invalid.
                return s != null && s.Version == 1 && s.Level >= 1 && s.Level <= 5 &&
                    s.Seeds >= 0 && s.Seeds <= 200 && s.Pending >= 0 && s.Pending <= 200000 &&
                    !double.IsNaN(s.Start) && !double.IsInfinity(s.Start) &&
                    !double.IsNaN(s.Duration) && !double.IsInfinity(s.Duration) &&
                    !double.IsNaN(s.Window) && !double.IsInfinity(s.Window) &&
                    s.Window >= 0 && s.Start >= 0 &&
                    (s.Seeds == 0 || (s.Duration > 0 && s.Yield > 0 && s.Yield <= 1000 &&
                        !string.IsNullOrEmpty(s.Seed) && !string.IsNullOrEmpty(s.Output))) &&
                    s.Ledger != null && s.Ledger.All(x => x != null && x.Amount > 0 &&
                        !string.IsNullOrEmpty(x.Item)) &&
                    s.Receipts != null && s.Receipts.Values.All(x => x != null)
                    ? s : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The caller's object gets the incremented Revision too, so a State reused after saving
        /// still matches what is stored.
        /// </summary>
        internal void Save(State s)
        {
            s.Revision++;
            View.GetZDO().Set(StateKey, JsonConvert.SerializeObject(s));
        }

        /// <summary>
        /// Prepared receipts at or past their expiry become unprepared and unsuccessful. The state
        /// is saved only if one changed, and that save also bumps Revision.
        /// </summary>
        internal void ExpirePreparations(State s)
        {
            bool changed = false;
            foreach (var receipt in s.Receipts.Values)
                if (receipt.Prepared && Now >= receipt.Expires)
                {
                    receipt.Prepared = false;
                    receipt.Success = false;
                    changed = true;
                }
            if (changed) Save(s);
        }

        /// <summary>
        /// Network time in seconds, or 0 when no network object exists.
        /// </summary>
        internal static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0;

        /// <summary>
        /// An unreadable state reports true, so anything waiting for acknowledgements keeps
        /// waiting.
        /// </summary>
        public bool HasUnacknowledged => Read()?.Receipts.Values.Any(x => !x.Acknowledged) ?? true;
        public int Level => Read()?.Level ?? 1;
        public int Seeds => Read()?.Seeds ?? 0;
        public int Pending => Read()?.Pending ?? 0;
        public string Seed => Read()?.Seed ?? "";
        /// <summary>
        /// Built from the stored fields, so a running cycle keeps its recipe even if the settings
        /// change.
        /// </summary>
        public Crop Crop
        {
            get
            {
                State s = Read();
                return s == null || string.IsNullOrEmpty(s.Seed) ? null
                    : new Crop(s.Seed, s.Output, s.Yield);
            }
        }
        public double Remaining
        {
            get
            {
                State s = Read();
                return s != null && s.Seeds != 0
                    ? GrowthRules.Remaining(s.Start, Now, s.Duration) : 0;
            }
        }

        /// <summary>
        /// Seconds left in the planting window, from the stored Start and Window. For example,
        /// start 100, window 150 and now 200 give 50. An empty bed gives 0.
        /// </summary>
        public double AddRemaining
        {
            get
            {
                State s = Read();
                return s != null && s.Seeds != 0
                    ? Math.Max(0, s.Start + s.Window - Now) : 0;
            }
        }

        public bool CanAdd
        {
            get
            {
                // For an empty bed the configured duration is checked, because no cycle has stored
                // one yet.
                State s = Read();
                return s != null && GrowthRules.CanAdd(s.Seeds, Settings.Capacity(s.Level), s.Pending, s.Start,
                    Now, s.Seeds == 0 ? Settings.Duration.Value : s.Duration, s.Window);
            }
        }

        /// <summary>
        /// Only a valid networked object registers with Transactions, hooks the destruction
        /// callback and starts Tick, first after 1 s and then every 1.5 s.
        /// </summary>
        void Awake()
        {
            View = GetComponent<ZNetView>();
            if (!View || !View.IsValid()) return;
            Transactions.Register(this);
            WearNTear wear = GetComponent<WearNTear>();
            if (wear) wear.m_onDestroyed += OnDestroyed;
            InvokeRepeating(nameof(Tick), 1f, 1.5f);
        }

        void OnDestroy() => CancelInvoke();

        void Tick()
        {
            // Only the owner of the object changes the state here.
            if (!Plugin.Ready || !Valid || !View.IsOwner()) return;
            State s = Read();
            ExpirePreparations(s);
            // Expiry runs first. While any receipt is still prepared, the tick changes nothing
            // else.
            if (s.Destroyed || s.Receipts.Values.Any(x => x.Prepared)) return;
            Crop crop = s.Seeds > 0 ? new Crop(s.Seed, s.Output, s.Yield) : null;
            // Once start plus duration has passed with nothing pending, the seeds' yield becomes
            // pending: 10 seeds of a 3-per-seed crop give 30. Consumed is set for cycles planted
            // outside infinite mode.
            if (s.Seeds > 0 && s.Pending == 0 && crop != null &&
                Now >= s.Start + s.Duration)
            {
                s.Pending = GrowthRules.MatureYield(s.Seeds, crop.Yield, s.Pending, s.Start, Now,
                    s.Duration);
                s.Consumed = !s.InfiniteCycle;
                Save(s);
            }
            // Pending output goes to nearby chests, and only what actually moved is subtracted.
            // Emptying pending calls Finish, which restarts or ends the cycle.
            if (s.Pending > 0 && crop != null && Settings.AutoCollect.Value)
            {
                int moved = ChestStorage.Deposit(this, s.Planter, crop.Output, s.Pending);
                if (moved > 0)
                {
                    s.Pending -= moved;
                    if (s.Pending == 0) Finish(s);
                    Save(s);
                }
            }
            // Auto-plant applies only to beds not in infinite mode: a running bed uses the mode it
            // stored, and an empty bed uses the current setting. It takes up to the free capacity
            // from chests, and the first seeds in an empty bed call Begin before they are counted.
            if (Settings.AutoPlant.Value && !string.IsNullOrEmpty(s.Seed) && s.Pending == 0)
            {
                bool infinite = s.Seeds > 0 ? s.InfiniteCycle : Settings.InfiniteSeeds.Value;
                if (!infinite && Catalog.Find(s.Seed) != null &&
                    GrowthRules.CanAdd(s.Seeds, Settings.Capacity(s.Level), s.Pending, s.Start, Now,
                    s.Seeds == 0 ? Settings.Duration.Value : s.Duration, s.Window))
                {
                    int moved = ChestStorage.Withdraw(this, s.Planter, s.Seed,
                        Settings.Capacity(s.Level) - s.Seeds);
                    if (moved > 0)
                    {
                        if (s.Seeds == 0) Begin(s);
                        s.Seeds += moved;
                        Save(s);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the last pending item leaves. A consumed cycle drops its seeds, leftover
        /// seeds restart growth at once, and otherwise Start returns to 0. Seed is kept, so the bed
        /// stays tied to that crop until it is cleared.
        /// </summary>
        internal static void Finish(State s)
        {
            if (s.Consumed) s.Seeds = 0;
            s.Consumed = false;
            if (s.Seeds > 0) Begin(s);
            else s.Start = 0;
        }

        /// <summary>
        /// Starts a cycle at Now. The configured duration is clamped to 1 to 86400 s, and a
        /// non-finite duration or window is replaced by a fixed fallback. AddWindow then limits the
        /// window, so duration 600 with window 300 stores 150. It also records the current infinite
        /// mode, and it copies output and yield from the catalog only if the recipe still exists.
        /// </summary>
        internal static void Begin(State s)
        {
            double duration = Settings.Duration.Value, window = Settings.Window.Value;
            if (double.IsNaN(duration) || double.IsInfinity(duration)) duration = 1419.105;
            if (double.IsNaN(window) || double.IsInfinity(window)) window = 300;
            s.Start = Now; s.Duration = Math.Max(1, Math.Min(86400, duration));
            s.Window = GrowthRules.AddWindow(s.Duration, Math.Max(0, window));
            s.InfiniteCycle = Settings.InfiniteSeeds.Value;
            s.Consumed = false;
            Crop crop = Catalog.Find(s.Seed);
            if (crop != null)
            {
                s.Output = crop.Output;
                s.Yield = crop.Yield;
            }
        }

        /// <summary>
        /// Checks a request against the state and changes s only when it returns true. Every false
        /// path returns before any field is touched, and nothing here saves.
        /// </summary>
        internal bool Apply(State s, Transactions.Request r, Player player)
        {
            // A destroyed bed, a stale revision, or a player out of reach or barred by a ward
            // fails every kind of request.
            if (s.Destroyed || r.Revision != s.Revision || !Access.CanUse(player, transform.position))
                return false;
            Crop crop = Catalog.Find(r.Seed);
            if (r.Kind == "add")
            {
                // An add needs a known crop, an amount that fits the free capacity, an open
                // window, the same seed if one is set, an input of exactly those seeds, and no
                // output.
                if (crop == null || r.Amount <= 0 ||
                    r.Amount > Settings.Capacity(s.Level) - s.Seeds ||
                    !GrowthRules.CanAdd(s.Seeds, Settings.Capacity(s.Level), s.Pending, s.Start, Now,
                    s.Seeds == 0 ? Settings.Duration.Value : s.Duration, s.Window) ||
                    (!string.IsNullOrEmpty(s.Seed) && s.Seed != r.Seed) ||
                    !Transactions.Same(r.Input,
                    new List<Cost> { new Cost { Item = r.Seed, Amount = r.Amount } }) || r.Output.Count != 0)
                    return false;
                // The first seeds fix the crop and the planter, then start the cycle.
                if (s.Seeds == 0)
                {
                    s.Seed = r.Seed; s.Output = crop.Output; s.Yield = crop.Yield;
                    s.Planter = r.User; Begin(s);
                }
                s.Seeds += r.Amount;
                return true;
            }
            if (r.Kind == "upgrade")
            {
                // The input must match the cost of the next level. Copies of the paid items go
                // into the ledger.
                if (s.Level >= 5 || !Transactions.Same(r.Input, Settings.UpgradeCost(s.Level + 1)) ||
                    r.Output.Count != 0) return false;
                s.Ledger.AddRange(r.Input.Select(x =>
                    new Cost { Item = x.Item, Amount = x.Amount }));
                s.Level++;
                return true;
            }
            // Harvest and clear must take nothing from the player.
            if (r.Input.Count != 0) return false;
            crop = s.Seeds > 0 ? new Crop(s.Seed, s.Output, s.Yield) : null;
            if (r.Kind == "harvest")
            {
                // A harvest may take part of what is pending. Taking the last of it calls Finish.
                if (crop == null || r.Amount <= 0 || r.Amount > s.Pending ||
                    !Transactions.Same(r.Output,
                        new List<Cost> { new Cost { Item = crop.Output, Amount = r.Amount } }))
                    return false;
                s.Pending -= r.Amount;
                if (s.Pending == 0) Finish(s);
                return true;
            }
            if (r.Kind == "clear")
            {
                // The output must equal what Refund computes. The crop, seeds, pending and planter
                // are reset, while the level and ledger stay.
                if (string.IsNullOrEmpty(s.Seed) || !Transactions.Same(r.Output, Refund(s))) return false;
                s.Seed = ""; s.Output = ""; s.Yield = 0; s.Seeds = 0; s.Pending = 0;
                s.Start = 0; s.Planter = 0; s.Consumed = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives back the seeds unless they are consumed, plus pending output. Pending is returned
        /// only while seeds remain, so 5 unconsumed CarrotSeeds with 15 pending Carrot give both
        /// entries.
        /// </summary>
        internal static List<Cost> Refund(State s)
        {
            List<Cost> refund = new();
            if (s.Seeds > 0 && !s.Consumed)
                refund.Add(new Cost { Item = s.Seed, Amount = s.Seeds });
            Crop crop = s.Seeds > 0 ? new Crop(s.Seed, s.Output, s.Yield) : null;
            if (s.Pending > 0 && crop != null)
                refund.Add(new Cost { Item = crop.Output, Amount = s.Pending });
            return Transactions.Merge(refund);
        }

        void OnDestroyed()
        {
            // Acts once, on the owner only.
            if (!Valid || !View.IsOwner()) return;
            State s = Read();
            if (s.Destroyed) return;
            List<Cost> items = Refund(s);
            items.AddRange(s.Ledger);
            // The state is marked destroyed and emptied, then saved, before anything is dropped.
            s.Destroyed = true; s.Seeds = s.Pending = 0; s.Ledger.Clear();
            Save(s);
            // Each item is dropped above the bed in stacks no larger than its maximum stack size,
            // so 130 items with a maximum of 50 drop as 50, 50 and 30. Items the database does not
            // know are skipped.
            foreach (Cost c in Transactions.Merge(items))
            {
                ItemDrop drop = Catalog.Item(c.Item);
                if (!drop) continue;
                int remaining = c.Amount;
                while (remaining > 0)
                {
                    ItemDrop.ItemData item = drop.m_itemData.Clone();
                    item.m_dropPrefab = drop.gameObject;
                    item.m_stack = Math.Min(remaining, item.m_shared.m_maxStackSize);
                    ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up,
                        Quaternion.identity);
                    remaining -= item.m_stack;
                }
            }
        }

        public void RequestAdd(Crop crop, int amount) =>
            Transactions.Start(this, "add", crop, amount);
        public void RequestUpgrade() => Transactions.Start(this, "upgrade", null, 0);
        /// <summary>
        /// A harvest request asks for everything pending.
        /// </summary>
        public void RequestHarvest() => Transactions.Start(this, "harvest", Crop, Pending);
        public void RequestClear() => Transactions.Start(this, "clear", Crop, 0);

        public string GetHoverText() => HoverUI.Text(this);
        public string GetHoverName() => "Everlasting SeedBed";
        public bool Interact(Humanoid user, bool hold, bool alt) => HoverUI.Interact(this, user, hold, alt);
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Only the local player's held items are considered, and the crop is looked up by the
            // item's prefab name.
            if (user != Player.m_localPlayer || item?.m_dropPrefab == null) return false;
            Crop crop = Catalog.Find(item.m_dropPrefab.name);
            if (crop == null) return false;
            string error = null;
            if (!Plugin.Ready || !Valid || Transactions.Busy) error = "Please wait…";
            else if (!string.IsNullOrEmpty(Seed) && Seed != crop.Seed)
                error = "Clear the bed before changing crops.";
            else if (Seeds >= Settings.Capacity(Level)) error = "The bed is full.";
            else if (!CanAdd) error = "The planting window has closed.";
            // Once the item is a known seed, the use is taken even when refused, and the first
            // failing check is shown. Each accepted use plants one seed.
            if (error != null)
            {
                user.Message(MessageHud.MessageType.Center, error);
                return true;
            }
            try { RequestAdd(crop, 1); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Planting rejected: " + e.Message);
                user.Message(MessageHud.MessageType.Center, "Unable to plant. Check the recipe settings.");
            }
            return true;
        }
        public float GetHoverOffset() => 1;
    }

    /// <summary>
    /// Shows the bed's crop on a placeholder child, "Crop", scaled with the cycle's progress and
    /// hidden while the bed is empty. It reads the bed and changes nothing.
    /// </summary>
    public sealed class Visuals : MonoBehaviour
    {
        private BedBehaviour bed;
        private GameObject crop;

        void Awake()
        {
            bed = GetComponent<BedBehaviour>();
            // No art ships with the project, so the crop is an empty object.
            crop = new GameObject("Crop");
            crop.transform.SetParent(transform, false);
            crop.SetActive(false);
            // Polls at the same pace as the bed's Tick.
            InvokeRepeating(nameof(Refresh), 1f, 1.5f);
        }

        void Refresh()
        {
            BedBehaviour.State s = bed ? bed.Read() : null;
            crop.SetActive(s != null && s.Seeds > 0);
            if (s == null || s.Seeds == 0) return;
            // Progress is the passed fraction of the stored duration, and 1 while a harvest waits.
            float progress = s.Pending > 0 ? 1f
                : Mathf.Clamp((float)(1 - GrowthRules.Remaining(s.Start, BedBehaviour.Now, s.Duration) / s.Duration), 0f, 1f);
            // For example, duration 600 with 150 s left gives a scale of 0.75.
            crop.transform.localScale = Vector3.one * progress;
        }
    }

    /// <summary>
    /// Reads private ward members through reflection.
    /// </summary>
    internal static class Access
    {
        private static readonly FieldInfo Areas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        private static readonly MethodInfo Enabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
        private static readonly MethodInfo Permitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted");

        internal static Player Resolve(long sender, long playerId)
        {
            // Matches a living player whose network owner is the sender and whose player id
            // matches.
            foreach (Player p in Player.GetAllPlayers())
                if (p && p.GetOwner() == sender && p.GetPlayerID() == playerId && !p.IsDead()) return p;
            return null;
        }

        internal static bool CanUse(Player player, Vector3 position)
        {
            // The player must be within 8 m (squared distance 64) and allowed by every ward there.
            return player && !player.IsDead() &&
                (player.transform.position - position).sqrMagnitude <= 64 &&
                Ward(player.GetPlayerID(), position);
        }

        internal static bool Ward(long user, Vector3 position)
        {
            // A user of 0 or a missing reflected member gives false.
            if (user == 0 || Areas == null || Enabled == null || Permitted == null) return false;
            try
            {
                // Each enabled ward whose radius covers the position on the horizontal plane must
                // be created by the user or permit them. A spot with no ward gives true, and any
                // reflection error gives false.
                foreach (PrivateArea area in (List<PrivateArea>)Areas.GetValue(null))
                {
                    if (!area || !(bool)Enabled.Invoke(area, null)) continue;
                    Vector3 delta = area.transform.position - position;
                    delta.y = 0;
                    if (delta.sqrMagnitude >= area.m_radius * area.m_radius) continue;
                    Piece piece = area.GetComponent<Piece>();
                    if (!piece || piece.GetCreator() != user)
                        if (!(bool)Permitted.Invoke(area, new object[] { user })) return false;
                }
                return true;
            }
            catch { return false; }
        }
    }

    static class ChestStorage
    {
        private static readonly FieldInfo ViewField = AccessTools.Field(typeof(Container), "m_nview");
        internal static readonly MethodInfo LoadMethod = AccessTools.Method(typeof(Container), "Load");
        internal static readonly MethodInfo SaveMethod = AccessTools.Method(typeof(Container), "Save");

        internal static int Deposit(BedBehaviour bed, long planter, string prefab, int amount) =>
            Transfer(bed, planter, prefab, amount, false);

        internal static int Withdraw(BedBehaviour bed, long planter, string prefab, int amount) =>
            Transfer(bed, planter, prefab, amount, true);

        private static int Transfer(BedBehaviour bed, long planter, string prefab, int amount, bool withdraw)
        {
            // Needs a planter, ownership of the bed and ward permission at the bed. Chests are
            // tried nearest first, within a radius clamped to 0 to 100.
            if (amount <= 0 || planter == 0 || !bed.View.IsOwner() || ViewField == null ||
                LoadMethod == null || SaveMethod == null ||
                !Access.Ward(planter, bed.transform.position)) return 0;
            float radius = Mathf.Clamp(Settings.Radius.Value, 0, 100);
            int remaining = amount;
            foreach (Container c in Near(bed.transform.position, radius))
            {
                // Stops once everything has moved or ownership is lost.
                if (remaining == 0 || !bed.View.IsOwner()) break;
                if (!Usable(c, planter)) continue;
                Inventory inv = null; int before = 0;
                try
                {
                    // Each chest is loaded before it is read and saved after it is changed.
                    LoadMethod.Invoke(c, null);
                    inv = c.GetInventory();
                    if (inv == null) continue;
                    before = Transactions.Count(inv, prefab);
                    if (withdraw) Take(inv, prefab, remaining);
                    else Transactions.Add(inv, prefab, remaining);
                    SaveMethod.Invoke(c, null);
                }
                catch (Exception e)
                {
                    // On an error, whatever changed is saved and no further chests are tried.
                    Plugin.Log.LogWarning("Seed bed chest transfer deferred: " + e.Message);
                    if (inv != null) { try { SaveMethod.Invoke(c, null); } catch { } }
                    break;
                }
                finally
                {
                    // Counts the real change in the inventory, so a partly filled chest counts
                    // only what went in. For example, asking to deposit 30 when the chest gains 12
                    // leaves 18 for the next chest.
                    if (inv != null)
                    {
                        int delta = Transactions.Count(inv, prefab) - before;
                        remaining -= Math.Min(remaining, Math.Max(0, withdraw ? -delta : delta));
                    }
                }
            }
            return amount - remaining;
        }

        /// <summary>
        /// Chests within the radius, nearest first.
        /// </summary>
        internal static Container[] Near(Vector3 position, float radius) =>
            UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => c && (c.transform.position - position).sqrMagnitude <= radius * radius)
                .OrderBy(c => (c.transform.position - position).sqrMagnitude).ToArray();

        /// <summary>
        /// The chest must be owned here and not open, its wagon must not be in use, the ward must
        /// allow the planter, and it must not use group privacy.
        /// </summary>
        internal static bool Usable(Container c, long planter)
        {
            if (ViewField == null || ViewField.GetValue(c) is not ZNetView view || !view || !view.IsValid() || !view.IsOwner() ||
                c.IsInUse() || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0 ||
                (c.m_wagon && c.m_wagon.InUse()) ||
                !Access.Ward(planter, c.transform.position) ||
                c.m_privacy == Container.PrivacySetting.Group) return false;
            Piece piece = c.GetComponent<Piece>();
            // A private chest is usable only by its creator.
            return c.m_privacy != Container.PrivacySetting.Private || (piece && piece.GetCreator() == planter);
        }

        internal static void Take(Inventory inv, string prefab, int limit)
        {
            // Removes up to the limit from stacks with the matching prefab name, in inventory
            // order. The array is copied so items can be removed while looping.
            foreach (var item in inv.GetAllItems()
                         .Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).ToArray())
            {
                int take = Math.Min(limit, item.m_stack);
                inv.RemoveItem(item, take); limit -= take;
                if (limit == 0) break;
            }
        }
    }

    static class UpgradeStorage
    {
        /// <summary>
        /// Container is null for the player's own inventory.
        /// </summary>
        internal sealed class Source
        {
            public Inventory Inventory;
            public Container Container;
        }

        /// <summary>
        /// The player's inventory first; for an upgrade also the usable chests around the player,
        /// nearest first, each loaded before it is counted.
        /// </summary>
        internal static List<Source> Sources(Player player, bool upgrade)
        {
            List<Source> sources = new() { new Source { Inventory = player.GetInventory() } };
            // Without an upgrade, or with chest use turned off, only the player's inventory is
            // used.
            if (!upgrade || ChestStorage.LoadMethod == null || !FromChests(out float radius)) return sources;
            foreach (Container c in ChestStorage.Near(player.transform.position, radius))
            {
                if (!ChestStorage.Usable(c, player.GetPlayerID())) continue;
                ChestStorage.LoadMethod.Invoke(c, null);
                if (c.GetInventory() != null) sources.Add(new Source { Inventory = c.GetInventory(), Container = c });
            }
            return sources;
        }

        /// <summary>
        /// ValheimPlus's CraftFromChest settings take priority over Upgrade from chests and Upgrade
        /// chest radius when it is loaded.
        /// </summary>
        private static bool FromChests(out float radius)
        {
            radius = Settings.UpgradeRadius.Value;
            if (!Chainloader.PluginInfos.TryGetValue("org.bepinex.plugins.valheim_plus", out var plus))
                return Settings.UpgradeFromChests.Value;
            // Passing true makes a missing configuration type throw instead of returning null.
            var type = plus.Instance.GetType().Assembly.GetType("ValheimPlus.Configurations.Configuration", true);
            Traverse craft = Traverse.Create(type).Property("Current").Property("CraftFromChest");
            radius = craft.Property("range").GetValue<float>();
            return craft.Property("IsEnabled").GetValue<bool>();
        }

        /// <summary>
        /// Totals each cost across all sources without removing anything.
        /// </summary>
        internal static bool CanPay(List<Source> sources, List<Cost> costs) =>
            costs.All(c => sources.Sum(s => Transactions.Count(s.Inventory, c.Item)) >= c.Amount);

        /// <summary>
        /// Takes each cost from the sources in order and appends exactly what left each source, so
        /// a partial debit shows. A chest is saved after it is debited.
        /// </summary>
        internal static void Debit(List<Source> sources, List<Cost> costs, List<Cost> debited)
        {
            foreach (Cost cost in costs)
            {
                int remaining = cost.Amount;
                foreach (Source source in sources)
                {
                    if (remaining == 0) break;
                    int before = Transactions.Count(source.Inventory, cost.Item);
                    try { ChestStorage.Take(source.Inventory, cost.Item, remaining); }
                    finally
                    {
                        // Measured in finally, so what was removed is recorded even if Take
                        // throws. For example, 20 wood from a player with 8 and a chest with 30
                        // records 8 and then 12.
                        int taken = before - Transactions.Count(source.Inventory, cost.Item);
                        if (taken > 0)
                        {
                            remaining -= taken; debited.Add(new Cost(cost.Item, taken));
                            if (source.Container) ChestStorage.SaveMethod.Invoke(source.Container, null);
                        }
                    }
                }
            }
        }
    }
}

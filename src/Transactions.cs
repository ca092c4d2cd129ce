/*
 * Runs a two-phase exchange between a player's client and the peer that owns a seed-bed object.
 * The client saves a pending request in the player's custom data, and the owner dry-runs it and
 * reserves a prepared receipt. The client then debits materials and sends commit or abort, and the
 * owner applies or drops the change. Update resends the pending request and queued
 * acknowledgements every half second until Result advances it. Result codes are 0 for rejected or
 * failed, 1 for applied, 2 for acknowledged and 3 for prepared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace EverlastingSeedBed;

// Owners check bed/world/requestor and freshness before dispatch.
// Requests, results and acknowledgements are routed towards the bed owner. Each bed confirms sequence
// and intent, then the client stores a delivery receipt to retry after crashes or unavailability.
internal static class Transactions
{
    /// <summary>
    /// Serves both as the saved receipt and as the wire message. Phase moves through request, pay,
    /// commit or abort, delivery and ack. Debited holds what was actually taken, Delivery what is
    /// still owed, and Owner the peer the last send went to.
    /// </summary>
    internal sealed class Request
    {
        public int Version = 1;
        public string Phase = "request";
        public string Token;
        public long World, User, ZdoUser, Sequence;
        public uint ZdoId;
        public string Kind, Seed;
        public int Amount, Revision;
        public List<Cost> Input = new(), Output = new(), Debited = new(), Delivery;
        public long Owner;
    }

    /// <summary>
    /// True whenever a pending receipt is saved, even one that fails to load; Start refuses new
    /// work until QueueAck removes it.
    /// </summary>
    public static bool Busy => Player.m_localPlayer && Player.m_localPlayer.m_customData.ContainsKey(PendingKey);
    public static string Status = "";
    private const string PendingKey = "EverlastingSeedBed.Transaction.v1", SequenceKey = "EverlastingSeedBed.Sequence.v1", AcksKey = "EverlastingSeedBed.Acknowledgements.v1";
    /// <summary>
    /// Remembers which routed-RPC instance has the result handler, so Update registers it once per
    /// instance.
    /// </summary>
    private static ZRoutedRpc registered;
    /// <summary>
    /// Earliest Time.time for the next Update pass; 0 makes the next Update run at once.
    /// </summary>
    private static float retryAt;

    internal static void Register(BedBehaviour bed)
    {
        bed.View.Register<ZPackage>("ESB_Request_v1", (sender, pkg) => Receive(bed, sender, pkg));
        bed.View.Register<ZPackage>("ESB_Ack_v1", (sender, pkg) => Ack(bed, sender, pkg));
    }

    /// <summary>
    /// Entries with the same item are summed, totals of zero or less are dropped, and the result is
    /// sorted ordinally, e.g. Wood 2, Stone 1, Wood 3 becomes Stone 1, Wood 5.
    /// </summary>
    internal static List<Cost> Merge(IEnumerable<Cost> costs) => [.. costs.GroupBy(x => x.Item, StringComparer.Ordinal).Select(g => new Cost { Item = g.Key, Amount = g.Sum(x => x.Amount) }).Where(x => x.Amount > 0).OrderBy(x => x.Item, StringComparer.Ordinal)];
    internal static bool Same(List<Cost> a, List<Cost> b)
    {
        // A null, unnamed or non-positive entry in the first list fails the comparison even where
        // merging would hide it.
        if (a == null || b == null || a.Any(x => x == null || x.Amount <= 0 || string.IsNullOrEmpty(x.Item))) return false;
        List<Cost> x = Merge(a), y = Merge(b);
        // Both merged lists are sorted, so comparing element by element ignores original order and
        // how entries were split.
        return x.Count == y.Count && x.Zip(y, (c, d) => c.Item == d.Item && c.Amount == d.Amount).All(v => v);
    }
    internal static int Count(Inventory inv, string prefab) => inv.GetAllItems().Where(x => x.m_dropPrefab && x.m_dropPrefab.name == prefab).Sum(x => x.m_stack);
    /// <summary>
    /// Adds in stacks no larger than the item's max stack size and returns the real change in total
    /// stack count; an unknown prefab or a non-positive amount adds nothing.
    /// </summary>
    internal static int Add(Inventory inv, string prefab, int amount)
    {
        ItemDrop prototype = Catalog.Item(prefab);
        if (!prototype || amount <= 0) return 0;
        int before = inv.GetAllItems().Sum(x => x.m_stack), remaining = amount;
        while (remaining > 0)
        {
            ItemDrop.ItemData item = prototype.m_itemData.Clone();
            item.m_dropPrefab = prototype.gameObject; item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_stack = Math.Min(remaining, item.m_shared.m_maxStackSize);
            int fits = 0, low = 1, high = item.m_stack;
            // Binary search for the largest count the inventory accepts, e.g. with 50 per stack
            // and room for 37 it narrows 1..50 to 37.
            while (low <= high) { int mid = (low + high) / 2; if (inv.CanAddItem(item, mid)) { fits = mid; low = mid + 1; } else high = mid - 1; }
            if (fits == 0) break;
            item.m_stack = fits;
            bool ok = inv.AddItem(item);
            remaining -= fits;
            if (!ok) break;
        }
        return Math.Max(0, inv.GetAllItems().Sum(x => x.m_stack) - before);
    }

    // Checked in a copy so a cluttered pack cannot reject an atomic request before acceptance.
    internal static Inventory Copy(Inventory source)
    {
        Inventory copy = new("ESB capacity check", null, source.GetWidth(), source.GetHeight());
        // Round-trips the contents through a ZPackage, so Add can run against the copy without
        // touching the real inventory.
        ZPackage pkg = new(); source.Save(pkg); copy.Load(new ZPackage(pkg.GetArray()));
        return copy;
    }

    private static bool Fits(Inventory inv, List<Cost> costs)
    {
        Inventory copy = Copy(inv);
        // Costs are added cumulatively to one copy, so this passes only if all of them fit
        // together.
        return costs.All(x => Add(copy, x.Item, x.Amount) == x.Amount);
    }

    internal static void Start(BedBehaviour bed, string kind, Crop crop, int amount)
    {
        Player player = Player.m_localPlayer;
        if (Busy || !Plugin.Ready || !bed.Valid || !Access.CanUse(player, bed.transform.position)) return;
        BedBehaviour.State state = bed.Read(); Inventory inv = player.GetInventory();
        var r = new Request { Kind = kind, Seed = crop?.Seed ?? "", Amount = amount, Revision = state.Revision, Token = Guid.NewGuid().ToString("N"), World = ZNet.instance.GetWorldUID(), User = player.GetPlayerID(), ZdoUser = bed.View.GetZDO().m_uid.UserID, ZdoId = bed.View.GetZDO().m_uid.ID };
        if (kind == "add")
        {
            if (crop == null || !bed.CanAdd) return;
            // Clamped to free capacity and seeds carried, e.g. capacity 20 with 15 planted, 10
            // asked and 3 carried gives min(min(10, 5), 3) = 3.
            r.Amount = Math.Min(Math.Min(amount, Settings.Capacity(state.Level) - state.Seeds), Count(inv, crop.Seed));
            if (r.Amount <= 0) return;
            r.Input.Add(new Cost { Item = crop.Seed, Amount = r.Amount });
        }
        else if (kind == "upgrade")
        {
            if (state.Level >= 5) return;
            r.Input = Merge(Settings.UpgradeCost(state.Level + 1));
        }
        else if (kind == "harvest")
        {
            if (crop == null || state.Pending <= 0) return;
            // Asks only for as much output as fits a copy of the inventory, so a partial harvest
            // is requested when space is short.
            r.Amount = Add(Copy(inv), crop.Output, state.Pending);
            if (r.Amount <= 0) { Status = "No room for the harvest."; return; }
            r.Output.Add(new Cost { Item = crop.Output, Amount = r.Amount });
        }
        else if (kind == "clear")
        {
            if (string.IsNullOrEmpty(state.Seed)) return;
            r.Output = BedBehaviour.Refund(state);
            if (!Fits(inv, r.Output)) { Status = "Make room for seeds and harvest."; return; }
        }
        else return;
        if (!UpgradeStorage.CanPay(UpgradeStorage.Sources(player, kind == "upgrade"), r.Input)) { Status = "Not enough materials."; return; }
        // The sequence is read from custom data, with 0 if it is missing or unparsable. It is
        // raised with overflow checking and saved before the receipt, so each request numbers
        // higher than the last.
        long sequence = 0; player.m_customData.TryGetValue(SequenceKey, out string saved); long.TryParse(saved, out sequence);
        r.Sequence = checked(sequence + 1); player.m_customData[SequenceKey] = r.Sequence.ToString();
        Store(player, r); Status = "Awaiting confirmation…"; retryAt = 0;
    }

    private static void Pay(Player player, Request r)
    {
        Inventory inv = player.GetInventory(); List<Cost> debited = [];
        // Availability is checked again because the inventory may have changed while waiting for
        // the owner. Whatever Debit took so far is recorded, so an exception turns the phase into
        // abort and only that partial amount is returned later.
        try
        {
            List<UpgradeStorage.Source> sources = UpgradeStorage.Sources(player, r.Kind == "upgrade");
            if (!UpgradeStorage.CanPay(sources, r.Input) || (r.Kind == "clear" && !Fits(inv, r.Output))) throw new InvalidOperationException("Inventory changed while preparing");
            UpgradeStorage.Debit(sources, r.Input, debited);
            // A debit that does not match the requested input exactly is rolled back through the
            // abort path.
            if (!Same(Merge(debited), r.Input)) throw new InvalidOperationException("Inventory debit was incomplete");
            r.Debited = Merge(debited); r.Phase = "commit";
        }
        catch (Exception error) { r.Phase = "abort"; r.Debited = Merge(debited); Status = "Payment interrupted; returning materials."; Plugin.Log.LogWarning("Seed bed debit rolled back: " + error.Message); }
        // Saved in both outcomes, so the same Update pass sends commit or abort with the recorded
        // debit.
        Store(player, r);
    }

    private static List<Request> Acks(Player player)
    {
        if (!player.m_customData.TryGetValue(AcksKey, out string json)) return [];
        try { return JsonConvert.DeserializeObject<List<Request>>(json) ?? []; } catch { return []; }
    }
    private static void StoreAcks(Player player, List<Request> acks) { player.m_customData[AcksKey] = JsonConvert.SerializeObject(acks); }
    /// <summary>
    /// The acknowledgement is stored, once per token, before the pending receipt is removed, so at
    /// every step the request is kept in at least one place.
    /// </summary>
    private static void QueueAck(Player player, Request r) { r.Phase = "ack"; List<Request> acks = Acks(player); if (!acks.Any(x => x.Token == r.Token)) acks.Add(r); StoreAcks(player, acks); player.m_customData.Remove(PendingKey); }

    private static BedBehaviour Find(Request r)
    {
        GameObject obj = ZNetScene.instance ? ZNetScene.instance.FindInstance(new ZDOID(r.ZdoUser, r.ZdoId)) : null;
        return obj ? obj.GetComponent<BedBehaviour>() : null;
    }

    private static void SendAcks(Player player)
    {
        // Iterates a snapshot; acknowledgements for another world or character, or for beds not
        // found or not valid, stay queued.
        foreach (Request ack in Acks(player).ToArray())
        {
            if (ack.World != ZNet.instance.GetWorldUID() || ack.User != player.GetPlayerID()) continue;
            BedBehaviour bed = Find(ack);
            if (!bed || !bed.Valid) continue;
            ack.Owner = bed.View.GetZDO().GetOwner();
            // Re-read so the owner is written into the stored copy; Result removes an
            // acknowledgement only when its recorded owner replies.
            List<Request> acks = Acks(player);
            Request latest = acks.FirstOrDefault(x => x.Token == ack.Token);
            if (latest == null) continue;
            latest.Owner = ack.Owner; StoreAcks(player, acks);
            ZPackage package = new(); package.Write(JsonConvert.SerializeObject(ack));
            bed.View.InvokeRPC("ESB_Ack_v1", package);
        }
    }

    private static void Store(Player player, Request request) { player.m_customData[PendingKey] = JsonConvert.SerializeObject(request); }
    /// <summary>
    /// On a parse failure the pending key stays, so Busy remains true and no new transaction can
    /// start.
    /// </summary>
    private static Request Load(Player player) { try { return JsonConvert.DeserializeObject<Request>(player.m_customData[PendingKey]); } catch { Status = "Invalid bed transaction receipt; retain your character save for diagnostics."; return null; } }
    public static bool IsRemovalBlocked(GameObject obj) { var bed = obj ? obj.GetComponent<BedBehaviour>() : null; return bed && bed.HasUnacknowledged; }

    public static void Update()
    {
        // Registered before the readiness checks, so replies can arrive as soon as the instance
        // exists.
        if (ZRoutedRpc.instance != null && registered != ZRoutedRpc.instance) { registered = ZRoutedRpc.instance; registered.Register<ZPackage>("ESB_Result_v1", Result); }
        if (!Player.m_localPlayer || !Plugin.Ready || !ZNet.instance || Time.time < retryAt) return;
        retryAt = Time.time + .5f;
        Player player = Player.m_localPlayer;
        SendAcks(player);
        if (!Busy) return;
        Request r = Load(player);
        if (r == null || r.Version != 1) return;
        if (r.World != ZNet.instance.GetWorldUID() || r.User != player.GetPlayerID()) { Status = "An unfinished transaction belongs to another world."; return; }
        if (r.Phase == "pay") Pay(player, r);
        if (r.Phase == "delivery")
        {
            // Each cost is reduced by what actually arrived, and the receipt is saved in finally
            // even if Add throws, so a crash mid-delivery cannot hand the same items out twice.
            // For example, 10 owed with room for 4 leaves 6 for the next pass.
            foreach (Cost cost in r.Delivery)
            {
                Inventory inv = player.GetInventory();
                int before = inv.GetAllItems().Sum(x => x.m_stack);
                try { Add(inv, cost.Item, cost.Amount); }
                catch (Exception error) { Plugin.Log.LogWarning("Seed bed delivery callback failed: " + error.Message); }
                finally { cost.Amount -= Math.Min(cost.Amount, Math.Max(0, inv.GetAllItems().Sum(x => x.m_stack) - before)); Store(player, r); }
            }
            if (r.Delivery.Any(x => x.Amount > 0)) { Status = "Make inventory space: your items are held in the transaction receipt."; return; }
            QueueAck(player, r); SendAcks(player);
            Status = ""; return;
        }
        BedBehaviour bed = Find(r);
        // Before payment nothing has been taken, so a missing bed ends the request. After payment
        // the receipt is kept until the bed can be reached.
        if (!bed || !bed.Valid) { if (r.Phase == "request") { QueueAck(player, r); Status = "The bed is unavailable. No materials were consumed."; } else Status = "Return to the bed to finish the transaction. The receipt is saved."; return; }
        // Recorded on every send; Result accepts replies only from this peer.
        r.Owner = bed.View.GetZDO().GetOwner();
        Store(player, r);
        ZPackage pkg = new(); pkg.Write(JsonConvert.SerializeObject(r));
        bed.View.InvokeRPC("ESB_Request_v1", pkg);
    }

    private static void Receive(BedBehaviour bed, long sender, ZPackage pkg)
    {
        if (!Plugin.Ready || !bed.Valid || !bed.View.IsOwner()) return;
        try
        {
            string json = pkg.ReadString(); if (json.Length > 16384) return;
            Request r = JsonConvert.DeserializeObject<Request>(json);
            // Rejects other versions or worlds, non-positive sequences, missing cost lists and
            // tokens that are not 32 hex digits.
            if (r == null || r.Version != 1 || r.World != ZNet.instance.GetWorldUID() || r.Sequence <= 0 || r.Input == null || r.Output == null || !Guid.TryParseExact(r.Token, "N", out _)) return;
            Player requestor = Access.Resolve(sender, r.User); if (!requestor) return;
            ZDOID id = bed.View.GetZDO().m_uid; if (r.ZdoUser != id.UserID || r.ZdoId != id.ID) return;
            BedBehaviour.State state = bed.Read();
            bed.ExpirePreparations(state);
            // A sequence no newer than the user's latest receipt is a retry or follow-up and must
            // match its sequence, token and binding exactly.
            if (state.Receipts.TryGetValue(r.User, out BedBehaviour.Receipt receipt) && receipt.Sequence >= r.Sequence)
            {
                if (receipt.Sequence != r.Sequence || receipt.Token != r.Token || receipt.Binding != Bind(r)) return;
                if (receipt.Prepared && (r.Phase == "commit" || r.Phase == "abort"))
                { r.Revision = state.Revision; receipt.Success = r.Phase == "commit" && bed.Apply(state, r, requestor); receipt.Prepared = false; bed.Save(state); }
                // Replies 3 while still prepared, otherwise 1 or 0 from the stored outcome, so
                // repeated messages get the same answer.
                Respond(sender, r.Token, receipt.Prepared ? 3 : receipt.Success ? 1 : 0); return;
            }
            // A newer sequence is ignored until the user's previous receipt has been acknowledged.
            if (receipt != null && !receipt.Acknowledged) return;
            if (r.Phase != "request") return;
            // A deep copy through JSON, so the dry run cannot change the saved state.
            BedBehaviour.State dry = JsonConvert.DeserializeObject<BedBehaviour.State>(JsonConvert.SerializeObject(state));
            // Only one preparation may be open on a bed across all users; otherwise the receipt is
            // stored unprepared and the reply is 0.
            bool prepared = !state.Receipts.Values.Any(x => x.Prepared) && bed.Apply(dry, r, requestor);
            // The preparation expires 30 seconds after BedBehaviour.Now. ExpirePreparations clears it.
            state.Receipts[r.User] = new() { Sequence = r.Sequence, Token = r.Token, Binding = Bind(r), Prepared = prepared, Expires = BedBehaviour.Now + 30 };
            bed.Save(state); Respond(sender, r.Token, prepared ? 3 : 0);
        }
        catch (Exception error) { Plugin.Log.LogWarning("Seed bed transaction rejected: " + error.Message); }
    }

    /// <summary>
    /// Covers the fields that define the request but not Phase, Debited, Delivery or Owner, so
    /// later commit and abort messages still match.
    /// </summary>
    private static string Bind(Request r) => JsonConvert.SerializeObject(new { r.Version, r.World, r.User, r.ZdoUser, r.ZdoId, r.Sequence, r.Token, r.Kind, r.Seed, r.Amount, r.Revision, r.Input, r.Output });

    private static void Ack(BedBehaviour bed, long sender, ZPackage pkg)
    {
        if (!bed.Valid || !bed.View.IsOwner()) return;
        try
        {
            Request r = JsonConvert.DeserializeObject<Request>(pkg.ReadString());
            if (r == null || r.World != ZNet.instance.GetWorldUID() || !Access.Resolve(sender, r.User)) return;
            BedBehaviour.State state = bed.Read();
            if (!state.Receipts.TryGetValue(r.User, out BedBehaviour.Receipt receipt) || receipt.Sequence != r.Sequence || receipt.Token != r.Token) return;
            // Clears any preparation and lets this user's next sequence through; repeats just get
            // the reply again.
            if (!receipt.Acknowledged) { receipt.Prepared = false; receipt.Acknowledged = true; bed.Save(state); }
            Respond(sender, r.Token, 2);
        }
        catch { }
    }

    private static void Respond(long sender, string token, int result) { ZPackage pkg = new(); pkg.Write(token); pkg.Write(result); ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ESB_Result_v1", pkg); }
    private static void Result(long sender, ZPackage pkg)
    {
        if (!Player.m_localPlayer || !ZNet.instance) return;
        try
        {
            Player player = Player.m_localPlayer;
            string token = pkg.ReadString(); int res = pkg.ReadInt();
            // Code 2 removes the matching queued acknowledgement, and only if it came from its
            // recorded owner for this world and character.
            if (res == 2) { List<Request> acks = Acks(player); acks.RemoveAll(x => x.Token == token && x.Owner == sender && x.World == ZNet.instance.GetWorldUID() && x.User == player.GetPlayerID()); StoreAcks(player, acks); return; }
            if (!Busy) return;
            Request r = Load(player);
            if (r == null || r.Token != token || r.World != ZNet.instance.GetWorldUID() || r.User != player.GetPlayerID() || sender != r.Owner) return;
            // Prepared: switch to paying and run Update immediately.
            if (res == 3 && r.Phase == "request") { r.Phase = "pay"; Store(player, r); retryAt = 0; return; }
            if (r.Phase != "request" && r.Phase != "commit" && r.Phase != "abort") return;
            if (res != 0 && res != 1) return;
            if (res == 1 && r.Phase != "commit") return;
            // Success pays out the output. A 0 returns what was debited, which before payment is
            // an empty list, so delivery finishes at once and the request is acknowledged.
            r.Delivery = Merge(res == 1 ? r.Output : r.Debited);
            // Persist the bed's *current* result before any inventory callback.
            r.Phase = "delivery"; Store(player, r);
            Status = res == 1 ? "Done." : "The bed state changed; returning payment.";
            retryAt = 0;
        }
        catch (Exception error) { Plugin.Log.LogWarning("Seed bed receipt deferred: " + error.Message); }
    }
}

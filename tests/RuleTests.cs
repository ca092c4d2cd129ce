/*
 * Checks the rules the plugin's jobs rest on. Growth and cost arithmetic is called directly with
 * no game running. Settings, the bed owner's request handling and access checks run inside a
 * Session: each test sets up state with Play, then calls the rule or sends a request straight to
 * the bed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EverlastingSeedBed;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The rules that the jobs rest on.</summary>
public class GrowthRuleTests
{
    /// <summary>
    /// The window is the smaller of the configured window and a quarter of the cycle. 800/4 = 200
    /// beats 300, and a zero cycle gives zero.
    /// </summary>
    [Theory]
    [InlineData(1200, 300, 300)]
    [InlineData(800, 300, 200)]
    [InlineData(0, 300, 0)]
    public void AddWindowIsCappedAtAQuarterOfTheCycle(double duration, double window, double expected) =>
        Assert.Equal(expected, GrowthRules.AddWindow(duration, window));

    /// <summary>
    /// Cycle 1200 and window 300 throughout. An empty bed accepts at any time, while a full bed or
    /// a pending count of 3 refuses. With start 100 the window is open at 399 and closed at 400,
    /// 300 after the start, and a now before the start is open.
    /// </summary>
    [Theory]
    [InlineData(0, 10, 0, 0, 5000, true)]
    [InlineData(10, 10, 0, 0, 1, false)]
    [InlineData(5, 10, 3, 0, 1, false)]
    [InlineData(5, 10, 0, 100, 399, true)]
    [InlineData(5, 10, 0, 100, 400, false)]
    [InlineData(5, 10, 0, 100, 50, true)]
    public void CanAddOnlyWithRoomNoHarvestAndInsideTheWindow(int seeds, int capacity, int pending, double start, double now, bool expected) =>
        Assert.Equal(expected, GrowthRules.CanAdd(seeds, capacity, pending, start, now, 1200, 300));

    /// <summary>
    /// 200 seeds at 1000 each give 200000. int.MaxValue times 2 overflows an int, so the yield is
    /// 0.
    /// </summary>
    [Theory]
    [InlineData(200, 1000, 200000)]
    [InlineData(int.MaxValue, 2, 0)]
    public void YieldIsZeroWhenItOverflows(int seeds, int perSeed, int expected) => Assert.Equal(expected, GrowthRules.Yield(seeds, perSeed));

    [Fact]
    public void RemainingIsInfiniteOnBadInputAndNeverNegative()
    {
        // Arguments read as start, now and duration. A NaN duration gives infinity. Start 100 with
        // duration 1000 ends at 1100, which is 400 after now 700, and a now past the end gives 0.
        Assert.Equal(double.PositiveInfinity, GrowthRules.Remaining(0, 10, double.NaN));
        Assert.Equal(400, GrowthRules.Remaining(100, 700, 1000));
        Assert.Equal(0, GrowthRules.Remaining(100, 5000, 1000));
    }
}

public class CostRuleTests
{
    /// <summary>
    /// Blank text, a missing amount, a zero amount and a trailing comma each throw; that throw is
    /// what stops registration in MalformedBuildCostLogsAnErrorAndAddsNoPiece.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("Wood")]
    [InlineData("Wood:0")]
    [InlineData("Wood:5,")]
    public void ParseCostThrowsOnEmptyBadAndTrailingEntries(string cost) => Assert.Throws<FormatException>(() => Settings.ParseCost(cost));

    [Fact]
    public void ParseCostSumsRepeats()
    {
        // Repeated items merge into one entry: 5 + 3 = 8 Wood.
        Cost cost = Assert.Single(Settings.ParseCost("Wood:5, Wood:3"));
        Assert.Equal(("Wood", 8), (cost.Item, cost.Amount));
    }

    [Fact]
    public void MergeSumsDropsEmptyTotalsAndSortsAndSameIgnoresOrder()
    {
        // Seed 3 + 2 = 5 stays, while Ash 1 − 1 = 0 and Wood 0 are dropped.
        List<Cost> merged = Transactions.Merge([new("Seed", 3), new("Ash", 1), new("Seed", 2), new("Ash", -1), new("Wood", 0)]);
        Assert.Equal(["Seed 5"], merged.Select(c => c.Item + " " + c.Amount));
        // Totals are compared regardless of order, so two Wood entries of 1 equal one of 2.
        Assert.True(Transactions.Same([new("Wood", 2), new("Bronze", 1)], [new("Bronze", 1), new("Wood", 1), new("Wood", 1), new("Iron", 0)]));
        Assert.False(Transactions.Same([new("Wood", 2), new("Iron", 0)], [new("Wood", 2)]));
        // A null list never equals an empty one.
        Assert.False(Transactions.Same(null, []));
    }
}

public class SettingRuleTests : Session
{
    [Fact]
    public void CapacityIsTheLargestOfLevelsOneToN()
    {
        // Level 1's default is 10. Capacity takes the largest of levels one to N, so level 3 gets
        // max(10, 30, 20) = 30 and level 0 falls back to level 1's 10.
        Play("set 03. Levels/Level 2 capacity = 30", "set 03. Levels/Level 3 capacity = 20");
        Assert.Equal((10, 30), (Settings.Capacity(0), Settings.Capacity(3)));
    }

    [Fact]
    public void CatalogSkipsInvalidDuplicateAndUnknownRecipes()
    {
        // Only the first recipe survives. A second recipe for CarrotSeeds counts as a duplicate,
        // Flax:Flax:0 and Bad are invalid, and Unknown names no item.
        Play("set 01. Growth/Infinite seeds = true", "set 04. Crops/Recipes = CarrotSeeds:Carrot:3;CarrotSeeds:Onion:3;Flax:Flax:0;Bad;Unknown:Carrot:3");
        Crop crop = Assert.Single(Catalog.All);
        Assert.Equal(("CarrotSeeds", "Carrot", 3), (crop.Seed, crop.Output, crop.Yield));
        Assert.Contains("Ignored invalid/duplicate crop recipe: CarrotSeeds:Onion:3", Printed);
        Assert.Contains("Ignored invalid/duplicate crop recipe: Flax:Flax:0", Printed);
        Assert.Contains("Ignored invalid/duplicate crop recipe: Bad", Printed);
        Assert.Contains("Crop item unavailable, skipped: Unknown:Carrot:3", Printed);
    }
}

/// <summary>The bed owner's answers to requests: 0 rejected, 3 prepared, none for a refusal.</summary>
public class OwnerRuleTests : Session
{
    /// <summary>
    /// Filled by the handler registered below: it skips each ESB_Result_v1 reply's leading string
    /// and keeps the status int.
    /// </summary>
    private readonly List<int> answers = new();

    public OwnerRuleTests()
    {
        Play([.. Built, "wait 0.1"]);
        ZRoutedRpc.instance.Register<ZPackage>("ESB_Result_v1", (_, pkg) => { pkg.ReadString(); answers.Add(pkg.ReadInt()); });
    }

    /// <summary>
    /// An add request for one CarrotSeeds, bound to this world, player and bed ZDO and to the bed's
    /// current revision, with a fresh token on each call.
    /// </summary>
    private static Transactions.Request Request(long sequence) => new()
    {
        Token = Guid.NewGuid().ToString("N"), World = ZNet.instance.GetWorldUID(), User = Player.m_localPlayer.GetPlayerID(),
        ZdoUser = Bed.View.GetZDO().m_uid.UserID, ZdoId = Bed.View.GetZDO().m_uid.ID, Sequence = sequence, Kind = "add",
        Seed = "CarrotSeeds", Amount = 1, Revision = Bed.Read().Revision, Input = [new("CarrotSeeds", 1)],
    };

    /// <summary>
    /// InvokeRPC and ZRoutedRpc deliver at once in this process, so any reply is already in answers
    /// when the call returns. Null means no reply, and Single fails on more than one.
    /// </summary>
    private int? Send(Transactions.Request r)
    {
        answers.Clear();
        ZPackage pkg = new();
        pkg.Write(JsonConvert.SerializeObject(r));
        Bed.View.InvokeRPC("ESB_Request_v1", pkg);
        return answers.Count == 0 ? null : answers.Single();
    }

    [Fact]
    public void AnOlderRevisionIsRejected()
    {
        Transactions.Request r = Request(1);
        // One revision behind the bed's current one is rejected with 0.
        r.Revision--;
        Assert.Equal(0, Send(r));
    }

    [Fact]
    public void AReplayUnderAnotherBindingIsIgnoredAndTheSameOneAnsweredAgain()
    {
        Transactions.Request r = Request(1);
        Assert.Equal(3, Send(r));
        // The same token with a changed amount gets no answer, while resending the original is
        // answered with 3 again.
        r.Amount = 2;
        Assert.Null(Send(r));
        r.Amount = 1;
        Assert.Equal(3, Send(r));
    }

    [Fact]
    public void ASecondRequestWaitsForTheFirstsAcknowledgement()
    {
        Assert.Equal(3, Send(Request(1)));
        // Sequence 2 gets no answer while sequence 1's preparation is unacknowledged.
        Assert.Null(Send(Request(2)));
    }

    [Fact]
    public void AnExpiredPreparationCannotCommit()
    {
        Transactions.Request r = Request(1);
        Assert.Equal(3, Send(r));
        // Time runs on before the commit, which is then rejected and plants nothing.
        Engine.Run(31);
        r.Phase = "commit";
        Assert.Equal(0, Send(r));
        Assert.Equal(0, Bed.Seeds);
    }
}

public class AccessRuleTests : Session
{
    [Fact]
    public void AnothersWardRefusesAndItsCreatorPasses()
    {
        Play("ward");
        PrivateArea ward = Assert.Single(Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None));
        Vector3 inside = ward.transform.position;
        // The local player is refused inside another creator's ward, while the creator passes. 40
        // units away lies beyond the default radius of 32, so no ward applies there.
        Assert.False(Access.Ward(Player.m_localPlayer.GetPlayerID(), inside));
        Assert.True(Access.Ward(ward.GetComponent<Piece>().GetCreator(), inside));
        Assert.True(Access.Ward(Player.m_localPlayer.GetPlayerID(), inside + new Vector3(40, 0, 0)));
    }

    [Fact]
    public void ChestsSkipAnothersPrivateAndGroupChestsAndFillTheNearestFirst()
    {
        Play([.. Built, "chest group 1", "chest private 2"]);
        // XOR with 1 flips the lowest bit, so the private chest's creator always differs from the
        // local player.
        Commands.LastChest.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID() ^ 1);
        Play("chest 4", "chest 3");
        // All 60 Carrot go to the fourth chest, made by "chest 3", ahead of the third, made by
        // "chest 4". The group chest and the other player's private chest are skipped.
        Assert.Equal(60, ChestStorage.Deposit(Bed, Player.m_localPlayer.GetPlayerID(), "Carrot", 60));
        Assert.EndsWith("> chests\nChest 1:\nChest 2:\nChest 3:\nChest 4:\nCarrot x60\n", Play("chests"));
    }
}

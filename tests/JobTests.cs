/*
 * Runs the plugin's player-facing jobs end to end and asserts on the text the host prints back.
 * Most tests give Play a script of host commands, often starting from the shared Built and Planted
 * steps. They then match the echoed "> command" lines and the inventory, chest, hover or message
 * lines that follow each one. Host starts a run from a fresh folder made by NewConfig, with flags
 * such as --valheimplus. Several Play calls in one test continue the same game, so later
 * assertions see the state that earlier steps left.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EverlastingSeedBed;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using SeedBed.Functions;
using UnityEngine;
using Xunit;

/// <summary>One test a job of JOBS.md, asserting what the player sees.</summary>
public class JobTests : Session
{
    [Fact]
    public void LoadWritesEverySettingWithItsDefaultAndPatches()
    {
        // The folder is new, so the config file read below is the one the plugin writes on load.
        string config = NewConfig();
        Assert.StartsWith("[Info   : Everlasting SeedBed] Everlasting SeedBed 0.1.2 loaded.", Host(config, ""));
        string file = File.ReadAllText(Path.Combine(config, "zalvotec.valheim.everlastingseedbed.cfg"));
        // Sections are compared in file order, so reordering or renaming one fails here.
        Assert.Equal(["01. Growth", "02. Storage", "03. Levels", "04. Crops", "05. Local controls"],
            Regex.Matches(file, @"^\[(.*)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value));
        MatchCollection entries = Regex.Matches(file, @"# Default value: (.*)\n(.*) = (.*)");
        // The pattern pairs each "# Default value:" comment with the "key = value" line right
        // after it. 23 therefore counts every setting, and adding or removing a setting means
        // changing this number.
        Assert.Equal(23, entries.Count);
        // Group 1 is the default and group 3 the value written. On a fresh config the two must
        // match for every setting.
        Assert.All(entries, e => Assert.Equal(e.Groups[1].Value, e.Groups[3].Value));
        // Each of these game methods must carry a Harmony patch owned by the plugin's Guid;
        // GetPatchInfo lists the owners of all patches on a method.
        Assert.All(new[] { AccessTools.Method(typeof(ZNet), "Awake"), AccessTools.Method(typeof(Player), "Update"),
            AccessTools.Method(typeof(WearNTear), "Destroy"), AccessTools.Method(typeof(ZInput), "GetButtonDown") },
            m => Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(m).Owners));
    }

    [Fact]
    public void RegisterClonesTheModelOntoTheHammer()
    {
        // Exactly one piece may sit on the Hammer table; a second registration fails
        // Assert.Single.
        CustomPiece piece = Assert.Single(PieceManager.Instance.PieceTables["Hammer"]);
        // The model is read from the private static _seedBundle field by reflection, so renaming
        // that field breaks this test.
        GameObject model = ((AssetBundle)AccessTools.Field(typeof(SetupPrefabs), "_seedBundle").GetValue(null)).LoadAsset<GameObject>("BSB_SeedBed");
        Assert.Equal(("ESB_EverlastingSeedBed", "CollectorSeries"), (piece.PiecePrefab.name, piece.Config.Category));
        // The list covers the prefab and its children, inactive ones included, in hierarchy order,
        // so adding or moving a component changes the expected list.
        Assert.Equal(["ZNetView", "Piece", "WearNTear", "BedBehaviour", "Visuals"],
            piece.PiecePrefab.GetComponentsInChildren<MonoBehaviour>(true).Select(b => b.GetType().Name));
        // The bundle model keeps Germination and one Switch, although neither is among the
        // registered prefab's behaviours above.
        Assert.NotNull(model.GetComponent<Germination>());
        Assert.Single(model.GetComponentsInChildren<Switch>(true));
        // The default build cost, each entry written as item then amount.
        Assert.Equal("Wood 18, BronzeNails 8", string.Join(", ", piece.PiecePrefab.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.gameObject.name + " " + r.m_amount)));
    }

    [Fact]
    public void MalformedBuildCostLogsAnErrorAndAddsNoPiece()
    {
        string config = NewConfig();
        // The trailing comma makes Build cost malformed. ParseCost rejects that with a
        // FormatException, so registration stops before any piece is added.
        File.WriteAllText(Path.Combine(config, "zalvotec.valheim.everlastingseedbed.cfg"), "[03. Levels]\nBuild cost = Wood:18,\n");
        string output = Host(config, "", "build");
        Assert.Contains("[Error  : Everlasting SeedBed] SeedBed addon registration failed: System.FormatException", output);
        Assert.Contains("The Hammer has no piece.", output);
    }

    [Fact]
    public void BuildPaysTheCostAndANewCostPricesLaterBeds()
    {
        // The first set is accepted. The second names an unknown material, is refused with a
        // warning and leaves Wood:5 in force. The first build then pays 5 Wood, and the last build
        // has only 2 Wood against that cost of 5.
        string output = Play([.. Built, "inv", "set 03. Levels/Build cost = Wood:5", "set 03. Levels/Build cost = Wood:5,Unobtainium:1",
            "give Wood 5", "build", "give Wood 2", "build"]);
        // Nothing is printed between "> inv" and the next command, so the first build spent
        // everything the player held.
        Assert.Contains("for Wood x18, BronzeNails x8.\n> inv\n> set", output);
        Assert.Contains("[Warning: Everlasting SeedBed] Build recipe not changed: Unknown build material", output);
        Assert.Contains("for Wood x5.", output);
        Assert.EndsWith("Missing Wood x5.\n", output);
    }

    [Fact]
    public void HoverShowsTheBedsStateAndKeys()
    {
        Play(Built);
        // Right after use, before any wait lets the exchange finish, the hover shows the pending
        // state.
        Assert.Contains("Awaiting confirmation…", Play("give CarrotSeeds 2", "use CarrotSeeds", "hover"));
        string growing = Play("wait 1", "hover");
        // Each part is checked on its own, so the order of lines in the hover text is free; the
        // key hints must show the configured keys with their shift and hold forms.
        foreach (string part in new[] { "Carrot · Lv. 1\nSeeds: 1/10 · Harvest in 0:1", "Planting open for 0:0", "[E]</color> +1 · <color=#EAC675>[Hold E]</color> Fill",
                     "[Shift + U]</color> Upgrade · 20 Wood, 4 Bronze", "[Hold G]</color> Clear" })
            Assert.Contains(part, growing);
        Assert.Contains("Ready: 1 items · <color=#EAC675>[F]</color> Harvest", Play("wait 12", "hover"));
    }

    [Fact]
    public void PlantAddsOneOrFillsUpToTheSeedsCarried()
    {
        // Use plants one seed, a press of E one more and holding E fills with the three left, so
        // all 5 carried seeds are planted and the inventory prints empty.
        string output = Play([.. Built, "set 01. Growth/Cycle seconds = 40", "give CarrotSeeds 5", "use CarrotSeeds", "wait 1", "press E", "wait 1", "hold E 1", "wait 1", "hover", "inv"]);
        Assert.Contains("Seeds: 5/10 · Harvest in 0:3", output);
        Assert.EndsWith("> inv\n", output);
    }

    [Fact]
    public void PlantRefusesABusyPlayerAnotherCropAClosedWindowAndAFullBed()
    {
        // Cycle seconds = 40 caps the planting window at a quarter of the cycle, 10, by
        // GrowthRules.AddWindow; the later wait 10 outlasts it.
        Play([.. Built, "set 01. Growth/Cycle seconds = 40", "give CarrotSeeds 20", "give Barley 1"]);
        // The second use comes before any wait, while the first exchange is still open, so it is
        // refused.
        Assert.Contains("[Center] Please wait…", Play("use CarrotSeeds", "use CarrotSeeds"));
        Assert.Contains("[Center] Clear the bed before changing crops.", Play("wait 1", "use Barley"));
        Assert.Contains("[Center] The planting window has closed.", Play("wait 10", "use CarrotSeeds"));
        // Capacity 1 is already taken by the one seed planted earlier, so the bed is full.
        Assert.Contains("[Center] The bed is full.", Play("set 03. Levels/Level 1 capacity = 1", "use CarrotSeeds"));
    }

    [Theory]
    [InlineData("false", "Carrot x2\n", "Waiting for Carrot Seeds")]
    [InlineData("true", "Carrot x6\n", "Seeds: 2/10 · Harvest in 0:1")]
    public void GrowYieldsSeedsTimesYieldAndKeepsOrSpendsTheSeeds(string infinite, string harvest, string after)
    {
        // With infinite seeds off, the harvest spends the seeds and the bed waits for more. With
        // it on, the bed keeps its two seeds and the hover shows them still planted.
        string output = Play([.. Built, "set 01. Growth/Infinite seeds = " + infinite, .. Planted, "wait 10", "press F", "wait 1", "inv", "hover"]);
        Assert.Contains("> inv\n" + harvest + "> hover", output);
        Assert.Contains(after, output);
    }

    [Theory]
    [InlineData(0, "[Center] Done.", "Carrot x2\n")]
    [InlineData(1600, "[Center] No room for the harvest.", "Wood x1600\n")]
    public void HarvestTakesWhatFitsWithoutTheForsakenPower(int wood, string message, string inventory)
    {
        // The player's inventory is 8 by 4 slots. With 1600 Wood there is no room for the carrots,
        // so the harvest stays in the bed and only the Wood is listed.
        string output = Play([.. Built, .. Planted, "wait 10", $"give Wood {wood}", "press F", "wait 1", "inv"]);
        Assert.Contains(message, output);
        Assert.EndsWith("> inv\n" + inventory, output);
        // F is both the harvest key and the game's forsaken power button, which Player.Update
        // reports on the console. The absence of that line shows the press went to the bed alone.
        Assert.DoesNotContain("[Forsaken power]", output);
    }

    [Fact]
    public void UpgradePaysFromTheInventoryAndANearbyChest()
    {
        // The upgrade costs 20 Wood and 4 Bronze. 10 Wood come from the inventory and 10 from the
        // chest, leaving both empty, and level 2 raises capacity to 15.
        string output = Play([.. Built, "give Wood 10", "give Bronze 4", "chest 3", "put Wood 10", "press U shift", "wait 1", "inv", "chests", "hover"]);
        Assert.Contains("> inv\n> chests\nChest 1:\n> hover\nEverlasting SeedBed · Lv. 2\nSeeds: 0/15", output);
    }

    [Theory]
    [InlineData("true", "chest group 3")]
    [InlineData("false", "chest 3")]
    public void UpgradeTakesNothingFromGroupChestsOrWhenChestsAreOff(string fromChests, string chest)
    {
        // A group chest, or any chest while Upgrade from chests is off, supplies nothing. The
        // inventory alone falls short, so nothing is taken from either place.
        string output = Play([.. Built, "set 02. Storage/Upgrade from chests = " + fromChests, "give Wood 10", "give Bronze 4", chest, "put Wood 10", "press U shift", "wait 1", "inv", "chests"]);
        Assert.Contains("[Center] Not enough materials.", output);
        Assert.EndsWith("> inv\nWood x10\nBronze x4\n> chests\nChest 1:\nWood x10\n", output);
    }

    [Fact]
    public void UpgradeTakesFromChestsByValheimPlusSettingsWhenItIsLoaded()
    {
        // With --valheimplus, chest use follows ValheimPlus's CraftFromChest setting. The first
        // upgrade fails while that setting is off; once it is enabled, the same chest pays all 20
        // Wood.
        string output = Host(NewConfig(), "--valheimplus", [.. Built, "give Bronze 4", "chest 3", "put Wood 20", "press U shift", "wait 1",
            "set CraftFromChest/enabled = true", "press U shift", "wait 1", "hover", "chests"]);
        Assert.Contains("[Center] Not enough materials.\n> set CraftFromChest/enabled = true", output);
        Assert.Contains("Lv. 2", output);
        Assert.EndsWith("> chests\nChest 1:\n", output);
    }

    [Theory]
    [InlineData(0, 0, "CarrotSeeds x2\n")]
    [InlineData(10, 0, "Carrot x2\n")]
    [InlineData(0, 1600, "Wood x1600\n")]
    public void ClearReturnsUnspentSeedsAndTheHarvestOrAsksForRoom(int wait, int wood, string inventory)
    {
        // Holding G clears the bed. Before growth it returns the 2 planted seeds and after the
        // cycle the Carrot harvest. With the inventory full of Wood it asks for room and returns
        // nothing.
        string output = Play([.. Built, .. Planted, $"wait {wait}", $"give Wood {wood}", "hold G 2", "wait 1", "inv"]);
        Assert.Contains(wood > 0 ? "[Center] Make room for seeds and harvest." : "[Center] Done.", output);
        Assert.EndsWith("> inv\n" + inventory, output);
    }

    [Fact]
    public void AutoCollectMovesARipeHarvestIntoANearbyChest()
    {
        // Auto plant is off, so after the chest receives the harvest the emptied bed stays empty
        // and waits for seeds.
        string output = Play([.. Built, "set 02. Storage/Auto plant = false", "chest 3", .. Planted, "wait 10", "chests", "hover"]);
        Assert.Contains("> chests\nChest 1:\nCarrot x2\n", output);
        Assert.Contains("Waiting for Carrot Seeds", output);
    }

    [Fact]
    public void AutoPlantRefillsAnEmptiedBedFromANearbyChest()
    {
        // The chest ends with 11 of its 30 seeds and 10 Carrot, and the bed is full again at
        // 10/10; the refill came from the chest.
        string output = Play([.. Built, "chest 3", "put CarrotSeeds 30", "give CarrotSeeds 1", "use CarrotSeeds", "wait 12", "chests", "hover"]);
        Assert.Contains("> chests\nChest 1:\nCarrotSeeds x11\nCarrot x10\n", output);
        Assert.Contains("Seeds: 10/10 · Harvest in", output);
    }

    [Fact]
    public void RemoveDropsSeedsAndUpgradesButWaitsForAcknowledgement()
    {
        // The level 2 upgrade spends 20 Wood and 4 Bronze, which come back when the bed is
        // removed.
        Play([.. Built, "give Wood 20", "give Bronze 4", "press U shift", "wait 1", "give CarrotSeeds 3"]);
        // Destroying while a seed exchange is still open leaves the piece standing.
        Assert.EndsWith("It stays.\n", Play("use CarrotSeeds", "wait 0.1", "destroy"));
        // Of the 3 seeds given, use and E plant 2, and removal drops those 2 along with the
        // upgrade's Wood and Bronze. Wood x18 and BronzeNails x8 are the build cost, which
        // WearNTear.Destroy drops as recoverable resources.
        Assert.EndsWith("Removed.\n> ground\nBronze x4\nCarrotSeeds x2\nWood x20\nWood x18\nBronzeNails x8\n", Play("wait 1", "press E", "wait 1", "destroy", "ground"));
    }

    [Fact]
    public void MessagesShowEachNewStatusOnce()
    {
        // The first two upgrades fail for lack of materials and the third succeeds. Printing the
        // same failure twice would fail Assert.Single.
        string output = Play([.. Built, "press U shift", "wait 1", "press U shift", "wait 1", "give Wood 20", "give Bronze 4", "press U shift", "wait 1"]);
        Assert.Single(Regex.Matches(output, @"\[Center\] Not enough materials\."));
        Assert.Single(Regex.Matches(output, @"\[Center\] Done\."));
        Assert.DoesNotContain("[Center] Awaiting", output);
    }

    [Fact]
    public void VisualsShowTheCropScaledWithTheCycle()
    {
        // Parses the two-decimal scale with the invariant culture, so the parse does not depend on
        // the machine's decimal separator.
        static float Scale(string look) => float.Parse(Regex.Match(look, @"Crop: shown, scale \((\d\.\d\d)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        Assert.Contains("Crop: hidden", Play([.. Built, "look"]));
        // The ranges follow growth through the cycle: small early, larger later, exactly 1 once
        // ripe. Clearing hides the crop again.
        Assert.InRange(Scale(Play("give CarrotSeeds 1", "use CarrotSeeds", "wait 2", "look")), 0.01f, 0.3f);
        Assert.InRange(Scale(Play("wait 3", "look")), 0.3f, 0.6f);
        Assert.Equal(1f, Scale(Play("wait 7", "look")));
        Assert.Contains("Crop: hidden", Play("hold G 2", "wait 2", "look"));
    }

    [Fact]
    public void EveryExchangeCompletesOnceAndARequestToAGoneBedIsDropped()
    {
        var data = Player.m_localPlayer.m_customData;
        Play([.. Built, "give CarrotSeeds 2", "use CarrotSeeds"]);
        // The Transaction key exists while an exchange is open and is gone once it completes.
        // Afterwards Sequence reads 1 and the acknowledgement list is empty.
        Assert.Contains("EverlastingSeedBed.Transaction.v1", data.Keys);
        Play("wait 1");
        Assert.DoesNotContain("EverlastingSeedBed.Transaction.v1", data.Keys);
        Assert.Equal(("1", "[]"), (data["EverlastingSeedBed.Sequence.v1"], data["EverlastingSeedBed.Acknowledgements.v1"]));
        // The bed holds one receipt, marked acknowledged, and the one seed planted.
        Assert.True(Assert.Single(Bed.Read().Receipts.Values).Acknowledged);
        Assert.Equal(1, Bed.Seeds);
        // Use and destroy in the same step remove the bed before the exchange can finish, so the
        // seed stays in the inventory.
        string gone = Play("use CarrotSeeds", "destroy", "wait 1", "inv");
        Assert.Contains("[Center] The bed is unavailable. No materials were consumed.", gone);
        Assert.EndsWith("> inv\nCarrotSeeds x1\n", gone);
    }
}

public class ClientJobTests : Session
{
    /// <summary>
    /// Runs the session as a client, whose settings come from the server.
    /// </summary>
    public ClientJobTests() : base(client: true) { }

    [Fact]
    public void ClientStaysIdleUntilTheServersSettingsArrive()
    {
        string server = Path.Combine(NewConfig(), "server.cfg");
        File.WriteAllText(server, "[03. Levels]\nBuild cost = Wood:5\n");
        // Before the sync the client refuses the use, and the hover shows only Synchronizing….
        string before = Play([.. Built, "give CarrotSeeds 1", "use CarrotSeeds", "wait 1", "hover"]);
        Assert.Contains("[Center] Please wait…", before);
        Assert.EndsWith("Everlasting SeedBed\nSynchronizing…\n", before);
        // Once the server file arrives, its Wood:5 cost prices the build and the bed shows empty
        // with capacity 10.
        string after = Play("sync " + server, "give Wood 5", "build", "hover");
        Assert.Contains("for Wood x5.", after);
        Assert.Contains("Seeds: 0/10", after);
    }
}

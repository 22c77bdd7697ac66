/*
 * Drives the conex features through Host.Run or Host.RunMultiplayer and checks the returned log.
 * Most tests start from Rig, a 20' flatbed as entity 2 with player 1 beside it. Crates placed by
 * "crate x y z" take no entity id and are addressed by their cell, so a playerLocal spawned after
 * them is still 3. Cut isolates one command's output so text printed elsewhere cannot satisfy a
 * check. RunJoined lets a test build the scene in single player before a client joins.
 */
using System.Text.RegularExpressions;
using Xunit;

// Conexes on the 20' and 40' flatbeds: set down, loaded back, crates packed and unpacked, doors, the block, the record.
public class ConexTests
{
    private static readonly string[] Rig = { "spawn vehicleSmartFifthFlatbed20 0 60 0", "player 4 60 -2", "frames 30" };
    // The same, the flatbed (and so its conex) being player 3's.
    private static readonly string[] TheirRig =
        { "spawn vehicleSmartFifthFlatbed20 0 60 0", "spawn playerLocal 20 60 20", "owner 2 3", "player 4 60 -2", "frames 30" };
    /// <summary>
    /// The aim at 9.5, 60, -1.5 is reported as block cell 9, 60, -2, the floor of each coordinate,
    /// and later commands look at and spawn on that cell.
    /// </summary>
    private static readonly string[] SetDown = { "activate 2 selrefen_conex_down", "aim 9.5 60 -1.5", "press activate", "frames 30" };

    private static string Run(params string[] commands) { return Host.Run(Rig.Concat(commands).ToArray()); }

    // The host runs these in single player, then the lines that follow (host, client or both), without the sides' prefixes.
    private static string RunJoined(IEnumerable<string> host, params string[] lines)
    {
        // The Multiline regex strips a leading "[host] " or "[client] " from every line, so a
        // check matches whichever side printed it. The echoed commands keep their "host " word,
        // which is why tests Cut on "host look ...".
        return Regex.Replace(Host.RunMultiplayer(host.Select(c => "host " + c).Concat(lines).ToArray()), @"^\[(host|client)\] ", "", RegexOptions.Multiline);
    }

    // What the nth "> <command>" printed, up to the next command (its last line ending).
    private static string Cut(string log, string command, int nth = 1)
    {
        // Starting at -1 makes the first search begin at index 0, and each later one begins just
        // past the previous hit, so the loop lands on the nth echo. The text returned runs from ">
        // command" through the newline before the next "> ", or to the end of the log. A command
        // that printed nothing gives only its echo line, as the Load test checks.
        int at = -1;
        for (int i = 0; i < nth; i++) at = log.IndexOf("> " + command + "\n", at + 1, StringComparison.Ordinal);
        Assert.True(at >= 0, "no " + command);
        int end = log.IndexOf("\n> ", at + 1, StringComparison.Ordinal);
        return end < 0 ? log.Substring(at) : log.Substring(at, end - at + 1);
    }

    [Fact]
    public void EachFlatbedGetsItsOwnConexAndAllComesBackAfterAReload()
    {
        // Entity 3 is the 40' flatbed, and both crates go into entity 2's conex. The unpack
        // started before the save leaves one crate out, and the reload puts it back. So the third
        // "frames 30", after Rig's and the 40' spawn's, shows 2 crates on trailer 2.
        string log = Run("spawn vehicleSmartFifthFlatbed40 0 60 20", "frames 30",
            "crate 4 60 3 resourceWood 10", "crate 5 60 3", "look 4 60 3", "pick selrefenConexPackAll",
            "activate 2 selrefen_conex_unpack", "frames 2", "save", "reload", "frames 30");
        Assert.Matches(@"Conex \w{12} \(20'\) comes with trailer 2, Local_player1's\.", log);
        Assert.Matches(@"Conex \w{12} \(40'\) comes with trailer 3, Local_player1's\.", log);
        Assert.Contains("Conex file read: 2 conex(es), 1 crate(s) packed, 1 crate(s) that were out put back in.", log);
        Assert.Contains("on trailer 2: the deck top at 1.50 m, the middle at z 0.00, 2 crates.", Cut(log, "frames 30", 3));
    }

    [Fact]
    public void SetDownFollowsTheAimTurnsCancelsAndTellsWhy()
    {
        // The first aim at 34.5 is refused as too far, and secondary gives the placement up. The
        // second try turns once with reload before setting down at cell 9, 60, -2. The trailer's
        // set-down entry is then disabled while its conex stands on the block.
        string log = Run("activate 2 selrefen_conex_down", "aim 34.5 60 0.5", "press activate", "frames 2",
            "press secondary", "frames 2", "activate 2 selrefen_conex_down", "aim 34.5 60 0.5", "frames 2",
            "aim 9.5 60 -1.5", "press reload", "frames 2", "press activate", "frames 2", "look 9 60 -2", "commands 2");
        Assert.Contains("TOOLTIP [Activate][PermanentActivate] sets it down, [Reload][PermanentReload] turns it, [Secondary] cancels.", log);
        Assert.Contains("TOOLTIP It can't go there: too far from the trailer (sound ui_denied)", log);
        Assert.Matches(@"Conex: placing conex \w{12} given up\.", log);
        Assert.Matches(@"set down off trailer 2 at 9, 60, -2, rotation 3, its floor \+0\.00 m on the block\.", log);
        Assert.Contains("selrefenConex20 at 9, 60, -2 rotation 3: [Activate] 20' conex: 0 of 20 crates", log);
        Assert.Contains("  selrefen_conex_down (disabled)", log);
        Assert.DoesNotContain("interacts with", log);
    }

    [Fact]
    public void LoadBackOntoAnEmptyFlatbedNearbyGreyedAndIdleWithNone()
    {
        // With the flatbed moved to x 40, the Load pick prints nothing and the second look shows
        // Load disabled. Moved back to the origin, Load succeeds, cell 9, 61, 0 reads as air, and
        // the trailer's set-down entry is offered again.
        string log = Run(SetDown.Concat(new[] { "look 9 60 -2", "move 2 40 60 0", "frames 30", "pick selrefenConexLoad",
            "look 9 60 -2", "move 2 0 60 0", "frames 30", "look 9 60 -2", "pick selrefenConexLoad", "look 9 61 0", "commands 2" }).ToArray());
        Assert.Equal("> pick selrefenConexLoad\n", Cut(log, "pick selrefenConexLoad"));
        Assert.Contains("  selrefenConexLoad (disabled)", Cut(log, "look 9 60 -2", 2));
        Assert.Matches(@"Conex \w{12} \(20', 0 crates\) loaded onto trailer 2\.", log);
        Assert.Contains("air at 9, 61, 0", log);
        Assert.Contains("  selrefen_conex_down\n", Cut(log, "commands 2"));
    }

    [Fact]
    public void SetDownIsRefusedOnATruckOrAnotherPlayerAndGoesDownOnClearGround()
    {
        // Truck 3 on the target cell, and then remote player 4 spawned there, each give one "in
        // the way" refusal. Rig's and SetDown's waits are the first two "frames 30", so the fourth
        // is the one after remove 4, where the set-down must appear.
        string log = Run(new[] { "spawn vehiclePlainTruck 9 60 -2" }.Concat(SetDown).Concat(new[] { "move 3 9 60 -10",
            "spawn playerRemote 9 60 -2", "press activate", "frames 30", "remove 4", "press activate", "frames 30" }).ToArray());
        Assert.Equal(2, Regex.Matches(log, @"TOOLTIP It can't go there: someone or something in the way \(sound ui_denied\)").Count);
        Assert.Contains("set down off trailer 2 at 9, 60, -2", Cut(log, "frames 30", 4));
    }

    [Fact]
    public void PackStoresACrateAndPackAllTheAllowedOnesNearestFirst()
    {
        // Player 3 exists so crates can be locked or used by someone else. The first crate, player
        // 1's with player 3 as a user, still packs, while the one locked by player 3 is kept. The
        // cell 3, 60, 4 is nearer than 6, 60, 4 both to player 1 at 4, -2 and to the flatbed at
        // the origin, so its line must come first; 1 + 2 gives the 3 of 20.
        string log = Run("spawn playerLocal 20 60 20", "crate 4 60 3 resourceWood 10 lock 1 user 3", "look 4 60 3",
            "pick selrefenConexPack", "look 4 60 3", "crate 6 60 4", "crate 3 60 4", "crate 5 60 4 lock 3", "look 6 60 4", "pick selrefenConexPackAll");
        Assert.Contains("  selrefenConexPack\n  selrefenConexPackAll", Cut(log, "look 4 60 3"));
        Assert.Matches(@"packed cntWoodWritableCrate from 4, 60, 3 \(1 slots in use, \d+ bytes, locked\), 1 of 20\.", log);
        Assert.Contains("TOOLTIP Packed: 1 of 20 crates in the conex.", log);
        Assert.Contains("air at 4, 60, 3", log);
        Assert.True(log.IndexOf("from 3, 60, 4 (") < log.IndexOf("from 6, 60, 4 ("));
        Assert.Contains("pack all by player 1: 2 packed, 1 kept (locked or open), 0 left (full); 3 of 20.", log);
        Assert.Contains("TOOLTIP Packed 2 crates; 3 in the conex.", log);
    }

    [Fact]
    public void PackRefusesALockedCrateOneInUseAndAFullConex()
    {
        // The 22 crates fill x 3 to 7 and z -3 to 1 row by row; for example i = 7 gives 5, 60, -2.
        // Two of those cells get a crate locked to player 3 and one in use by player 3, each
        // refused alone. Pack all sees 23 crates and keeps the 2. That leaves 21 for 20 places,
        // and the 1 left over is the far crate at 9, 60, 6, so the last single Pack on it finds no
        // room.
        string[] crates = Enumerable.Range(0, 22).Select(i => "crate " + (3 + i % 5) + " 60 " + (i / 5 - 3)).ToArray();
        string log = Run(crates.Concat(new[] { "spawn playerLocal 20 60 20", "crate 9 60 6",
            "look 3 60 -3", "crate 3 60 -3 lock 3", "pick selrefenConexPack",
            "look 4 60 -3", "crate 4 60 -3 open 3", "pick selrefenConexPack",
            "look 9 60 6", "pick selrefenConexPackAll", "pick selrefenConexPack" }).ToArray());
        Assert.Contains("TOOLTIP That crate is locked to you. (sound ui_denied)", log);
        Assert.Contains("TOOLTIP Someone is using that crate. (sound ui_denied)", log);
        Assert.Contains("20 packed, 2 kept (locked or open), 1 left (full); 20 of 20.", log);
        Assert.Contains("TOOLTIP No conex nearby has room. (sound ui_denied)", log);
    }

    // The host's player picks from a menu shown while the game was single-player, after a client joined.
    [Fact]
    public void PackIntoAnotherPlayersConexIsRefused()
    {
        // TheirRig makes the flatbed player 3's. The menu is read by the host's look before the
        // join and picked after it, and the host's second look, after the join, must no longer
        // offer Pack.
        string log = RunJoined(TheirRig.Concat(new[] { "crate 4 60 3", "look 4 60 3" }), "client join", "host pick selrefenConexPack", "host look 4 60 3");
        Assert.Contains("'s pack refused (the conex is Local_player3's;", log);
        Assert.Contains("TOOLTIP This conex isn't yours. (sound ui_denied)", log);
        Assert.DoesNotContain("selrefenConexPack", Cut(log, "host look 4 60 3", 2));
    }

    [Fact]
    public void UnpackOneComesOutRestoredOrGoesBackWhenCancelledOrTooFar()
    {
        string log = Run("spawn playerLocal 20 60 20", "crate 4 60 3", "crate 5 60 3 resourceWood 10 lock 1 user 3",
            "look 4 60 3", "pick selrefenConexPackAll",
            "activate 2 selrefen_conex_unpack", "frames 2", "press secondary", "frames 2",
            "activate 2 selrefen_conex_unpack", "frames 2", "player 70 60 0", "frames 2", "player 4 60 -2",
            "activate 2 selrefen_conex_unpack", "aim 6.5 60 -2.5", "press activate", "frames 30", "look 6 60 -3");
        Assert.Contains("TOOLTIP The crate went back into the conex.", log);
        Assert.Contains("TOOLTIP Too far from the conex: the crate went back in. (sound ui_denied)", log);
        Assert.Equal(2, Regex.Matches(log, @"ticket \w{12} \(cntWoodWritableCrate\) back in it\.").Count);
        Assert.Matches(@"cntWoodWritableCrate restored at 6, 60, -3 from ticket \w{12}\.", log);
        Assert.Contains("owner Local_player1, locked, users Local_player3, items 10 resourceWood", Cut(log, "look 6 60 -3"));
    }

    [Fact]
    public void UnpackAllLaysOutStacksTwoHighEachRestored()
    {
        // The aim at 3.5, 60, -5.5 becomes cell 3, 60, -6. The three crates land at 3, 60, -5,
        // then 3, 61, -5, then 3, 60, -6, so the column at z -5 is two high with the wood crate on
        // top.
        string log = Run(SetDown.Concat(new[] { "crate 4 60 3 resourceWood 5", "crate 5 60 3", "crate 4 60 4", "look 4 60 3",
            "pick selrefenConexPackAll", "look 9 60 -2", "pick selrefenConexUnpackAll", "aim 3.5 60 -5.5", "press activate", "frames 30",
            "look 3 61 -5" }).ToArray());
        Assert.Contains("unpacked all for player 1: 3 crates set out from 3, 60, -6, rotation 1; 0 left (locked to others).", log);
        Assert.Contains("TOOLTIP Set out 3 crates; 0 left in the conex.", log);
        foreach (string cell in new[] { "3, 60, -5", "3, 61, -5", "3, 60, -6" }) Assert.Contains("restored at " + cell + " from ticket", log);
        Assert.Contains("items 5 resourceWood", Cut(log, "look 3 61 -5"));
    }

    [Fact]
    public void DoorsSwingOpenForThreeAndAHalfSecondsOnTheCommandAndOnAPack()
    {
        // At 150 frames both doors stand at yaw 255 and 105, and 100 frames later they are shut,
        // so the 3.5 s open time falls between the two waits. Packing a crate opens them again
        // within 50 frames.
        string log = Run(SetDown.Concat(new[] { "look 9 60 -2", "pick selrefenConexDoors", "frames 150", "look 9 60 -2 DoorL DoorR",
            "frames 100", "look 9 60 -2 DoorL DoorR", "crate 6 60 2", "look 6 60 2", "pick selrefenConexPack", "frames 50",
            "look 9 60 -2 DoorL DoorR" }).ToArray());
        Assert.Contains("  DoorL yaw 255\n  DoorR yaw 105", Cut(log, "look 9 60 -2 DoorL DoorR", 1));
        Assert.Contains("  DoorL yaw 0\n  DoorR yaw 0", Cut(log, "look 9 60 -2 DoorL DoorR", 2));
        Assert.Contains("  DoorL yaw 255\n  DoorR yaw 105", Cut(log, "look 9 60 -2 DoorL DoorR", 3));
    }

    // As above; the client that joined asks for every conex and is offered only the doors.
    [Fact]
    public void TheBlocksPromptAndMenuFollowTheRulesAndAnotherPlayersConexIsNotTheirs()
    {
        // Before the join, the host's player 1 uses player 3's conex freely: the first look shows
        // the empty conex with unpacking disabled, and the second, after two crates are packed,
        // shows all enabled. After the join Unpack is refused, and both the host's third look and
        // the client's leave only the doors enabled.
        string log = RunJoined(TheirRig.Concat(SetDown).Concat(new[] { "look 9 60 -2", "crate 6 60 2", "crate 6 60 3", "look 6 60 2",
            "pick selrefenConexPackAll", "look 9 60 -2" }), "client join", "host pick selrefenConexUnpack", "host look 9 60 -2",
            "host pick selrefenConexDoors", "client player 8 60 -4", "both frames 30", "client look 9 60 -2");
        Assert.Contains("(20') comes with trailer 2, Local_player3's.", log);
        Assert.Contains(": [Activate] 20' conex: 0 of 20 crates\n  selrefenConexDoors\n  selrefenConexUnpack (disabled)\n"
            + "  selrefenConexUnpackAll (disabled)\n  selrefenConexLoad\n", Cut(log, "host look 9 60 -2", 1));
        Assert.Contains(": [Activate] 20' conex: 2 of 20 crates\n  selrefenConexDoors\n  selrefenConexUnpack\n"
            + "  selrefenConexUnpackAll\n  selrefenConexLoad\n", Cut(log, "host look 9 60 -2", 2));
        Assert.Contains("TOOLTIP This conex isn't yours. (sound ui_denied)", Cut(log, "host pick selrefenConexUnpack"));
        string others = "  selrefenConexDoors\n  selrefenConexUnpack (disabled)\n  selrefenConexUnpackAll (disabled)\n  selrefenConexLoad (disabled)";
        Assert.Contains(others, Cut(log, "host look 9 60 -2", 3));
        Assert.Contains(": [Activate] 20' conex: 2 of 20 crates\n" + others, Cut(log, "client look 9 60 -2"));
        Assert.DoesNotContain("not available", log);
    }

    [Fact]
    public void AConexFlatbedRefusesStorageTakesByTheConexRuleAndDropsItsEmptyConex()
    {
        // Wood given to entity 2 or dropped into its storage is refused, two tooltips in all. Take
        // is offered while the conex is empty and greyed once a crate is packed. Removing entity 2
        // keeps the conex record with its crate, while the new 40' flatbed, entity 3, is taken
        // along with its empty conex.
        string log = Run("give resourceWood 5 2", "give resourceWood 5", "storage 2", "frames 100", "drop 0 0", "storage close",
            "commands 2", "crate 4 60 3", "look 4 60 3", "pick selrefenConexPack", "commands 2", "remove 2",
            "spawn vehicleSmartFifthFlatbed40 30 60 0", "frames 30", "activate 3 take");
        Assert.Contains("not added", Cut(log, "give resourceWood 5 2"));
        Assert.Contains("refused", Cut(log, "drop 0 0"));
        Assert.Equal(2, Regex.Matches(log, "TOOLTIP A conex flatbed carries its conex and no storage.").Count);
        Assert.Contains("  take\n", Cut(log, "commands 2", 1));
        Assert.Contains("  take (disabled)", Cut(log, "commands 2", 2));
        Assert.Contains("its trailer 2 is gone (Despawned) with 1 crates in it; the record is kept.", log);
        Assert.Contains("Player 1 took vehicleSmartFifthFlatbed40 3", log);
        Assert.Matches(@"Conex \w{12} went with its trailer 3 \(Despawned\)\.", log);
    }
}

/*
 * Each test runs the example host with a client, where every command is prefixed host, client or
 * both, then searches the one merged output for lines tagged "[host]" or "[client]". Host.State
 * and Host.After cut one command's text out of that output, and their nth and side arguments pick
 * which repetition and which side is meant. Entity ids in the assertions follow creation order:
 * the first spawned vehicle is 2, and the joining client takes a later id.
 */
using System.Text.RegularExpressions;
using Xunit;

// A host and a client, each with its own world and its own copy of the mod, linked by the mod's packages.
public class MultiplayerTests
{
    [Fact]
    public void ClientWinchesOnAndOffAndALateClientSeesTheCarriedVehicle()
    {
        // Trailer 2 is the hauler, with trucks 3 and 4 behind it, and truck 4 is nearest the
        // player spot 3, 60, -8. The host winches before the client joins, so the client knows the
        // carried vehicle only from what it receives on joining.
        string log = Host.RunMultiplayer(
            "host spawn vehicleSmartFifthCarHauler 0 60 0", "host spawn vehiclePlainTruck 0 60 -11",
            "host spawn vehiclePlainTruck 3 60 -11", "host frames 2",
            "host player 3 60 -8", "host activate 2 selrefen_winch_vehicle", "host frames 210",
            "client join", "both frames 3", "client commands 3",
            "client player 3 60 -8", "both frames 2", "client activate 2 selrefen_winch_vehicle", "both frames 210",
            "client state 4", "client activate 2 selrefen_unload_vehicle", "both frames 210", "client state 4");
        // The client does no winching itself: its activation travels to the host as a cargo
        // package, and the winch shows in the host's log.
        Assert.Contains("[client] LOG NET sent NetPackageSelrefenRoadmasterCargo to the server", log);
        Assert.Contains("[host] LOG [SELREFEN Roadmaster] Trailer 2 winching vehicle 4 up onto bay 1.", log);
        // Joined after the first winch: its query brought the carried vehicle, which it may unload.
        Assert.Contains("[client]   selrefen_unload_off", log);
        // The client's first state of 4 puts the truck over the trailer at x 0 and z -3.25, raised
        // 1.5 above the spawn height 60.
        string up = Host.State(log, 4, 1, "client ");
        Assert.Contains("at (0.00, 61.50, -3.25)", up);
        // After the client's unload command the host winches 4 down, and the client's second state
        // shows it back at height 60 at z -10.5, behind the trailer.
        Assert.Contains("[host] LOG [SELREFEN Roadmaster] Trailer 2 winching vehicle 4 down off bay 1.", log);
        Assert.Contains("at (0.00, 60.00, -10.50)", Host.State(log, 4, 2, "client "));
    }

    [Fact]
    public void ClientTankCommandIsDoneByTheHostAndFillsTheClientsJars()
    {
        // Water is placed at two cells beside the tanker. The pump and jar commands run on the
        // host, and only their results come back to the client as tooltips.
        string log = Host.RunMultiplayer(
            "host spawn vehicleSmartFifthWaterTanker 0 60 0", "host water 0 60 -9 19500", "host water 1 60 -9 19500",
            "host frames 2", "client join", "client player 3 60 -8", "both frames 3",
            "client activate 2 selrefen_tank_pump_in", "both frames 30",
            "client give drinkJarEmpty 3", "client activate 2 selrefen_tank_fill_jars", "both frames 3", "client state me");
        Assert.Contains("[client] LOG NET sent NetPackageSelrefenRoadmasterTank to the server", log);
        Assert.Contains("[host] LOG [SELREFEN Roadmaster] Water tanker 2 pumped in 2000 L.", log);
        // The client's tooltip carries the host's numbers: the 2000 liters pumped fill the tank to
        // its 2000.
        Assert.Contains("[client] LOG TOOLTIP Pumped in 2000 liters; 2000 of 2000 liters in the tank.", log);
        // Three jars take one liter each, so 2000 - 3 leaves 1997.
        Assert.Contains("[client] LOG TOOLTIP Filled 3 jars; 1997 liters left.", log);
        // Searching only from the client's state command keeps earlier listings out, so the three
        // filled jars must be in its bag at the end.
        Assert.Contains("bag: drinkJarRiverWater x3", log.Substring(log.IndexOf("> client state me")));
    }

    [Fact]
    public void EveryMachinesVanDoorsFollowWhoHasTheStorageOpenAndALateClientAsks()
    {
        // The host opens van 2's storage before the client joins, so the client can see open doors
        // only from what it asks for on joining. Later the host closes the storage and the client
        // opens it, and the host's doors must follow.
        string log = Host.RunMultiplayer(
            "host spawn vehicleSmartFifthDryVan 0 60 0", "host player 5 60 0", "host frames 2", "host storage 2", "host frames 10",
            "client join", "both frames 80", "client state 2 SelrefenVanDoorHinge_L", "host storage close", "both frames 250",
            "client player 5 60 -1", "client storage 2", "both frames 80", "host state 2 SelrefenVanDoorHinge_L");
        Assert.Contains("[client] LOG NET sent NetPackageSelrefenRoadmasterDoors to the server", log);
        // This first client state comes after 80 shared frames with the host's storage still open,
        // so the left hinge must already have swung to 270.
        Assert.Contains("turned 270.0", Host.State(log, 2, 1, "client "));
        // When the client opens the storage, a doors package reaches the host from player 3, and
        // the host's own hinge then turns to 270 as well.
        Assert.Contains("[host] LOG NET received NetPackageSelrefenRoadmasterDoors from player 3", log);
        Assert.Contains("turned 270.0", Host.State(log, 2, 1, "host "));
    }

    // The client (player 4) backs its tractor 2 onto the host's trailer 3, drives the rig turning, leaves the seat
    // while coupled, takes it again and releases.
    [Fact]
    public void ClientCouplesStreamsTheTrailerHandsItBackAndReleases()
    {
        // Tractor 2 spawns 6.7 ahead of hauler 3. The client takes the seat, couples, drives,
        // brakes, leaves, takes the seat again and presses H to release. The states at the end
        // check both vehicles on both sides.
        string log = Host.RunMultiplayer(
            "host spawn vehicleSmartFifthTractor 0 60 6.7", "host spawn vehicleSmartFifthCarHauler 0 60 0", "host frames 2",
            "client join", "both frames 3", "client activate 2 drive", "both frames 206", "client drive 0.5 0.5", "both frames 100",
            "client state 3", "host state 3 Headboard", "host move 3 0 60 -20", "both frames 1", "client state 3",
            "client drive 0 0 brake", "both frames 60", "client exit", "both frames 3", "client activate 2 drive", "both frames 3",
            "client key H", "both frames 205", "client state 2", "client state 3", "host state 2", "host state 3");
        Assert.Contains("[client] LOG [SELREFEN Roadmaster] MP: claimed trailer 3 for tractor 2;", log);
        Assert.Contains("[host] LOG [SELREFEN Roadmaster] MP: player 4 claimed trailer 3 for tractor 2.", log);
        // The pair id is read from the client's capture line and must reappear in the host's
        // record, so both sides name the same pair.
        string guid = Regex.Match(log, @"\[client\] LOG \[SELREFEN Roadmaster\] Captured pair (\w+) \(tractor 2, trailer 3\)").Groups[1].Value;
        Assert.Contains("[host] LOG [SELREFEN Roadmaster] MP: player 4 coupled tractor 2 to trailer 3 (pair " + guid + "); recorded and relayed.", log);
        // About 20 Hz (every third 0.02 s step) for 2 s, each applied on the host, where the trailer is drawn with its
        // kingpin on the turning tractor.
        string driving = Host.After(log, "both frames 100");
        int sent = Regex.Matches(driving, @"\[client\] LOG NET sent NetPackageSelrefenRoadmasterPose").Count;
        Assert.InRange(sent, 30, 40);
        // A send of the step before arrives on the host's first step here.
        Assert.InRange(Regex.Matches(driving, @"\[host\] LOG NET received NetPackageSelrefenRoadmasterPose").Count, sent, sent + 1);
        Assert.Contains("[host] LOG [SELREFEN Roadmaster] MP: trailer 3 held to tractor 2 on this screen", log);
        // The client's trailer position is compared with where the host draws the Headboard. The
        // substring starts at "Headboard shown", so Position reads that part's coordinates and not
        // the entity's own.
        float[] trailer = Host.Position(Host.State(log, 3, 1, "client "));
        string host = Host.State(log, 3, 1, "host ");
        float[] drawn = Host.Position(host.Substring(host.IndexOf("Headboard shown")));
        // An x above 0.3 shows the trailer left the spawn line x 0 while turning. A summed x and z
        // gap under 0.3 shows the host draws it where the client has it.
        Assert.True(trailer[0] > 0.3f && Math.Abs(trailer[0] - drawn[0]) + Math.Abs(trailer[2] - drawn[2]) < 0.3f, string.Join(",", drawn));
        // The host's own move of the claimed trailer does not reach the claiming client.
        string kept = Host.State(log, 3, 2, "client ");
        // The host moved trailer 3 to z -20, yet the client's second reading must lie at a greater
        // z than its first, and the trailer must stay paired to tractor 2.
        Assert.True(Host.Position(kept)[2] > trailer[2], kept);
        Assert.Contains("SmartFifthPairedEntityId = 2", kept);
        Assert.Contains("[client] LOG [SELREFEN Roadmaster] MP: trailer 3 handed back to the host (still coupled).", log);
        Assert.Contains("[host] LOG [SELREFEN Roadmaster] MP: trailer 3 is the host's again (still coupled; the host holds the joint).", log);
        // There are two claims: one at coupling, and one when the client takes the seat again
        // after leaving it, since leaving handed the trailer back.
        Assert.Equal(2, Regex.Matches(log, @"\[host\] LOG \[SELREFEN Roadmaster\] MP: player 4 claimed trailer 3").Count);
        Assert.Contains("[host] LOG [SELREFEN Roadmaster] Pair released: released by player 4.", log);
        // The nth arguments count earlier states: client state 3 is its third, and host state 3 is
        // its second, after the Headboard one.
        Assert.Contains("SmartFifthPairedEntityId = -1", Host.State(log, 2, 1, "client "));
        Assert.Contains("SmartFifthPairedEntityId = -1", Host.State(log, 3, 3, "client "));
        Assert.Contains("SmartFifthPairedEntityId = -1", Host.State(log, 2, 1, "host "));
        Assert.Contains("SmartFifthPairedEntityId = -1", Host.State(log, 3, 2, "host "));
    }

    [Fact]
    public void ClientSetsAConexDownPacksUnpacksAndLoadsItBackAsTheHostDecides()
    {
        // The host gives trailer 2 to player 3, the client. The client aims at half cells, and the
        // host places at the cell below: 9.5, 60, -1.5 becomes 9, 60, -2, and 6.5, 60, -2.5
        // becomes 6, 60, -3.
        string log = Host.RunMultiplayer(
            "host spawn vehicleSmartFifthFlatbed20 0 60 0", "client join", "host owner 2 3", "client player 4 60 -2", "both frames 30",
            "client activate 2 selrefen_conex_down", "client aim 9.5 60 -1.5", "client press activate", "both frames 30",
            "host crate 4 60 3 resourceWood 10", "both frames 2", "client look 4 60 3", "client pick selrefenConexPack", "both frames 3",
            "client look 9 60 -2", "client pick selrefenConexUnpack", "both frames 3", "client aim 6.5 60 -2.5", "client press activate",
            "both frames 30", "client look 6 60 -3", "client look 9 60 -2", "client pick selrefenConexLoad", "both frames 3", "client look 9 60 -2");
        Assert.Matches(@"\[host\] .* set down off trailer 2 at 9, 60, -2, rotation 2", log);
        Assert.Contains("[client] selrefenConex20 at 9, 60, -2 rotation 2: [Activate] 20' conex: 0 of 20 crates", log);
        Assert.Matches(@"\[host\] .*: packed cntWoodWritableCrate from 4, 60, 3", log);
        // Packing runs on the host, yet the count shows as a client tooltip. The host prints no
        // tooltip at all, as the last check requires.
        Assert.Contains("[client] LOG TOOLTIP Packed: 1 of 20 crates in the conex.", log);
        // The first look at the conex comes after packing, and it lists the count and then its
        // commands in this order.
        Assert.Contains("1 of 20 crates\n[client]   selrefenConexDoors\n[client]   selrefenConexUnpack\n", Host.After(log, "client look 9 60 -2", 1));
        Assert.Matches(@"\[host\] .* set at 6, 60, -3 by player 3\.", log);
        // The crate unpacked at 6, 60, -3 holds the 10 wood that the host put in the crate that
        // was packed.
        Assert.Contains("[client]   owner none, unlocked, users none, items 10 resourceWood", Host.After(log, "client look 6 60 -3"));
        Assert.Matches(@"\[host\] .* loaded onto trailer 2\.", log);
        // The third look at 9, 60, -2, taken after loading, finds air: the conex has gone back
        // onto trailer 2.
        Assert.Contains("[client] air at 9, 60, -2", Host.After(log, "client look 9 60 -2", 3));
        Assert.DoesNotContain("[host] LOG TOOLTIP", log);
    }

    [Fact]
    public void EachRunIsANewWorldAndEachSideSavesUnderTheSaveFolder()
    {
        // Both runs share this save folder. The first pumps water into tanker 2 and saves, which
        // writes a tank file under the host's subfolder. The second spawns the same tanker and
        // must show no tank level, so a new run does not pick up the saved tank.
        string save = Directory.CreateTempSubdirectory("smartfifthsave").FullName;
        string[] tanker = { "host spawn vehicleSmartFifthWaterTanker 0 60 0", "host player 3 60 -8", "host frames 2" };
        try
        {
            Host.RunMultiplayerSaved(save, tanker.Concat(new[] { "host water 0 60 -9 19500", "host activate 2 selrefen_tank_pump_in", "host save" }).ToArray());
            Assert.True(File.Exists(Path.Combine(save, "host", "SELREFENRoadmasterTanks.txt")));
            string log = Host.RunMultiplayerSaved(save, tanker.Append("host state 2").ToArray());
            Assert.DoesNotContain("tank level", Host.State(log, 2, 1, "host "));
        }
        finally { Directory.Delete(save, true); }
    }
}

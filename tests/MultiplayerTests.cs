using Xunit;

// A host and a client, each with its own world and its own copy of the mod, linked by the mod's packages.
public class MultiplayerTests
{
    [Fact]
    public void ClientWinchesOnAndOffAndALateClientSeesTheCarriedVehicle()
    {
        string log = Host.RunMultiplayer(
            "host spawn vehicleSmartFifthCarHauler 0 60 0", "host spawn vehiclePlainTruck 0 60 -11",
            "host spawn vehiclePlainTruck 3 60 -11", "host frames 2",
            "host player 3 60 -8", "host activate 2 selrefen_winch_vehicle", "host frames 210",
            "client join", "both frames 3", "client commands 3",
            "client player 3 60 -8", "both frames 2", "client activate 2 selrefen_winch_vehicle", "both frames 210",
            "client state 4", "client activate 2 selrefen_unload_vehicle", "both frames 210", "client state 4");
        Assert.Contains("[client] LOG NET sent NetPackageSelrefenRoadmasterCargo to the server", log);
        Assert.Contains("[host] LOG [SELREFEN Roadmaster] Trailer 2 winching vehicle 4 up onto bay 1.", log);
        // Joined after the first winch: its query brought the carried vehicle, which it may unload.
        Assert.Contains("[client]   selrefen_unload_off", log);
        string up = Host.State(log, 4, 1, "client ");
        Assert.Contains("at (0.00, 61.50, -3.25)", up);
        Assert.Contains("[host] LOG [SELREFEN Roadmaster] Trailer 2 winching vehicle 4 down off bay 1.", log);
        Assert.Contains("at (0.00, 60.00, -10.50)", Host.State(log, 4, 2, "client "));
    }

    [Fact]
    public void ClientTankCommandIsDoneByTheHostAndFillsTheClientsJars()
    {
        string log = Host.RunMultiplayer(
            "host spawn vehicleSmartFifthWaterTanker 0 60 0", "host water 0 60 -9 19500", "host water 1 60 -9 19500",
            "host frames 2", "client join", "client player 3 60 -8", "both frames 3",
            "client activate 2 selrefen_tank_pump_in", "both frames 30",
            "client give drinkJarEmpty 3", "client activate 2 selrefen_tank_fill_jars", "both frames 3", "client state me");
        Assert.Contains("[client] LOG NET sent NetPackageSelrefenRoadmasterTank to the server", log);
        Assert.Contains("[host] LOG [SELREFEN Roadmaster] Water tanker 2 pumped in 2000 L.", log);
        Assert.Contains("[client] LOG TOOLTIP Pumped in 2000 liters; 2000 of 2000 liters in the tank.", log);
        Assert.Contains("[client] LOG TOOLTIP Filled 3 jars; 1997 liters left.", log);
        Assert.Contains("bag: drinkJarRiverWater x3", log.Substring(log.IndexOf("> client state me")));
    }

    [Fact]
    public void ClientSetsAConexDownPacksUnpacksAndLoadsItBackAsTheHostDecides()
    {
        string log = Host.RunMultiplayer(
            "host spawn vehicleSmartFifthFlatbed20 0 60 0", "client join", "host owner 2 3", "client player 4 60 -2", "both frames 30",
            "client activate 2 selrefen_conex_down", "client aim 9.5 60 -1.5", "client press activate", "both frames 30",
            "host crate 4 60 3 resourceWood 10", "both frames 2", "client look 4 60 3", "client pick selrefenConexPack", "both frames 3",
            "client look 9 60 -2", "client pick selrefenConexUnpack", "both frames 3", "client aim 6.5 60 -2.5", "client press activate",
            "both frames 30", "client look 6 60 -3", "client look 9 60 -2", "client pick selrefenConexLoad", "both frames 3", "client look 9 60 -2");
        Assert.Matches(@"\[host\] .* set down off trailer 2 at 9, 60, -2, rotation 2", log);
        Assert.Contains("[client] selrefenConex20 at 9, 60, -2 rotation 2: [Activate] 20' conex: 0 of 20 crates", log);
        Assert.Matches(@"\[host\] .*: packed cntWoodWritableCrate from 4, 60, 3", log);
        Assert.Contains("[client] LOG TOOLTIP Packed: 1 of 20 crates in the conex.", log);
        Assert.Contains("1 of 20 crates\n[client]   selrefenConexDoors\n[client]   selrefenConexUnpack\n", Host.After(log, "client look 9 60 -2", 1));
        Assert.Matches(@"\[host\] .* set at 6, 60, -3 by player 3\.", log);
        Assert.Contains("[client]   owner none, unlocked, users none, items 10 resourceWood", Host.After(log, "client look 6 60 -3"));
        Assert.Matches(@"\[host\] .* loaded onto trailer 2\.", log);
        Assert.Contains("[client] air at 9, 60, -2", Host.After(log, "client look 9 60 -2", 3));
        Assert.DoesNotContain("[host] LOG TOOLTIP", log);
    }
}

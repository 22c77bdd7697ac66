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
    public void EveryMachinesVanDoorsFollowWhoHasTheStorageOpenAndALateClientAsks()
    {
        string log = Host.RunMultiplayer(
            "host spawn vehicleSmartFifthDryVan 0 60 0", "host player 5 60 0", "host frames 2", "host storage 2", "host frames 10",
            "client join", "both frames 80", "client state 2 SelrefenVanDoorHinge_L", "host storage close", "both frames 250",
            "client player 5 60 -1", "client storage 2", "both frames 80", "host state 2 SelrefenVanDoorHinge_L");
        Assert.Contains("[client] LOG NET sent NetPackageSelrefenRoadmasterDoors to the server", log);
        Assert.Contains("turned 270.0", Host.State(log, 2, 1, "client "));
        Assert.Contains("[host] LOG NET received NetPackageSelrefenRoadmasterDoors from player 3", log);
        Assert.Contains("turned 270.0", Host.State(log, 2, 1, "host "));
    }
}

/*
 * Each test puts the rig's commands ahead of its own and runs them through Host.Run, then checks
 * the returned log. The rig makes the hauler entity 2, a plain truck 11 m behind it entity 3 and
 * the player 1, so the first test spawn is 4. Host.State(log, id, n) lines up with the n-th "state
 * id" in the list. The 210-frame waits let each winch cycle finish before the next step.
 */
using Xunit;

// Winching game vehicles onto a car hauler's deck (2 bays), from the trailer's menu and from the vehicle's own.
public class CargoTests
{
    private static readonly string[] Rig =
    {
        "spawn vehicleSmartFifthCarHauler 0 60 0",
        "spawn vehiclePlainTruck 0 60 -11",
        "player 3 60 -8",
        "frames 2",
    };

    private static string Run(params string[] commands) { return Host.Run(Rig.Concat(commands).ToArray()); }

    [Fact]
    public void WinchedVehicleRidesTheDeckRefusesDriveAndComesBackDown()
    {
        string log = Run(
            "activate 2 selrefen_winch_vehicle", "frames 210", "state 3",
            "move 2 8 60 0", "frames 2", "state 3",
            "activate 3 drive", "commands 2",
            "activate 2 selrefen_unload_vehicle", "frames 210", "state 3", "activate 3 drive");
        Assert.Contains("Trailer 2 winching vehicle 3 up onto bay 0.", log);
        Assert.Contains("at (0.00, 61.50, 3.25)", Host.State(log, 3, 1));
        Assert.Contains("kinematic True", Host.State(log, 3, 1));
        // The truck rides bay 0 at y 61.50 and z 3.25; after the trailer moves to x 8 it keeps
        // that deck spot with x shifted by the same 8 m, so the load follows the trailer.
        Assert.Contains("at (8.00, 61.50, 3.25)", Host.State(log, 3, 2));
        Assert.Contains("TOOLTIP Unload this vehicle from the trailer first. (sound ui_denied)", log);
        Assert.Contains("  take (disabled)", log);
        Assert.Contains("Trailer 2 winching vehicle 3 down off bay 0.", log);
        string down = Host.State(log, 3, 3);
        Assert.Contains("at (8.00, 60.00, -10.50)", down);
        Assert.Contains("kinematic False", down);
        Assert.Contains("Player 1 seated in vehiclePlainTruck 3", log);
    }

    [Fact]
    public void FullDeckTellsNoRoomAndTheModsOwnVehiclesAreNotWinched()
    {
        // Trucks 4 and 5 fill bays 0 and 1, so truck 5's own winch-onto finds no room. Mod tractor
        // 6 is then put 8 m from hauler 7, and hauler 7's winch must stay disabled for it.
        string log = Run(
            "spawn vehiclePlainTruck 3 60 -11", "spawn vehiclePlainTruck -3 60 -13",
            "activate 2 selrefen_winch_vehicle", "frames 210",
            "activate 2 selrefen_winch_vehicle", "frames 210",
            "activate 5 selrefen_winch_onto",
            "spawn vehicleSmartFifthTractor 0 60 30", "spawn vehicleSmartFifthCarHauler 0 60 40", "move 6 0 60 32",
            "frames 2", "commands 7");
        Assert.Contains("up onto bay 1.", log);
        Assert.Contains("TOOLTIP There is no room left on this trailer. (sound ui_denied)", log);
        Assert.DoesNotContain("up onto bay 2", log);
        Assert.Contains("  selrefen_winch_vehicle (disabled)", log.Substring(log.LastIndexOf("> commands 7")));
    }

    [Fact]
    public void FromTheVehiclesOwnMenu()
    {
        string log = Run(
            "commands 3", "activate 3 selrefen_winch_onto", "frames 210", "state 3",
            "activate 3 selrefen_unload_off", "frames 210", "state 3",
            "spawn vehicleSmartFifthGasTanker 6 60 -11", "give ammoGasCan 100 4", "frames 2",
            "activate 3 selrefen_tank_fill_up");
        Assert.Contains("  selrefen_winch_onto", log);
        Assert.Contains("kinematic True", Host.State(log, 3, 1));
        Assert.Contains("kinematic False", Host.State(log, 3, 2));
        Assert.Contains("Gas tanker 4 filled up vehicle 3 with 100 gas cans.", log);
        Assert.Contains("TOOLTIP Filled up with 100 gas cans; 0 cans left in the tanker.", log);
    }

    [Fact]
    public void TheTrailersWinchTakesNoVehicleLockedAgainstThePlayer()
    {
        // Truck 4 stands nearer the hauler than truck 3, is locked and is given to remote player
        // 5, yet the winch must still go for truck 3.
        string log = Run("spawn vehiclePlainTruck 3 60 -8", "spawn playerRemote 20 60 20", "activate 4 lock", "owner 4 5",
            "activate 2 selrefen_winch_vehicle");
        Assert.Contains("Trailer 2 winching vehicle 3 up onto bay 0.", log);
    }

    [Fact]
    public void UnloadedVehiclesAreSetDownClearOfWhatStandsBehind()
    {
        string log = Run(
            "spawn vehiclePlainTruck 3 60 -11", "activate 2 selrefen_winch_vehicle", "frames 210",
            "activate 2 selrefen_winch_vehicle", "frames 210", "spawn vehiclePlainTruck 0 60 -10.5",
            "activate 2 selrefen_unload_vehicle", "activate 2 selrefen_unload_vehicle", "frames 210", "state 4", "state 3");
        // Both unloads are queued before the wait. The first drop spot at z -10.5 is taken by the
        // truck spawned there, so the two unloaded trucks land at -18.5 and -26.5, each 8 m
        // further back.
        Assert.Contains("at (0.00, 60.00, -18.50)", Host.State(log, 4));
        Assert.Contains("at (0.00, 60.00, -26.50)", Host.State(log, 3));
    }
}

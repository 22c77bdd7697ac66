/*
 * Each test runs the host alone and checks its log and the states it prints for spawned vehicles,
 * including across a save and reload.
 */
using Xunit;

// The build-and-start jobs: the mod starts on the stand-in, registers what spawns, and survives a save and reload.
public class StartTests
{
    [Fact]
    public void ModStartsAndEveryPatchApplies()
    {
        // Two frames are enough for the mod to start. The version line must appear, and no failure
        // text may.
        string log = Host.Run("frames 2");
        Assert.Contains("[SELREFEN Roadmaster] v2.1.0 runtime loaded on Stand-in 1.0 (b1).", log);
        Assert.DoesNotContain("Feature off", log);
        Assert.DoesNotContain("Initialization failed", log);
        Assert.DoesNotContain("ERROR", log);
    }

    [Fact]
    public void SpawnedTractorAndTrailerRegisterWithTheController()
    {
        string log = Host.Run(
            "spawn vehicleSmartFifthTractor 0 60 20",
            "spawn vehicleSmartFifthCarHauler 0 60 0",
            "frames 2", "state 2", "state 3");
        Assert.Contains("Tractor 2 handling: ", log);
        Assert.Contains("listed in the controller's tractors", Host.State(log, 2));
        Assert.Contains("listed in the controller's trailers", Host.State(log, 3));
        Assert.DoesNotContain("Feature off", log);
    }

    [Fact]
    public void SaveAndReloadKeepsClassPlaceAndPair()
    {
        string log = Host.Run(
            "spawn vehicleSmartFifthTractor 0 60 20",
            "spawn vehicleSmartFifthCarHauler 0 60 0",
            "move 3 12 60 -4 90",
            "frames 2", "save", "reload", "frames 2", "state 2", "state 3");
        // The reload counts 3 entities, one more than the two spawned vehicles.
        Assert.Contains("World reloaded: 3 entities.", log);
        string trailer = Host.State(log, 3);
        // The move puts trailer 3 at 12, 60, -4 with yaw 90. That place must survive the reload,
        // with the trailer still unpaired and registered.
        Assert.Contains("vehicleSmartFifthCarHauler 3 at (12.00, 60.00, -4.00) yaw 90.0", trailer);
        Assert.Contains("SmartFifthPairedEntityId = -1", trailer);
        Assert.Contains("listed in the controller's trailers", trailer);
        Assert.Contains("listed in the controller's tractors", Host.State(log, 2));
    }
}

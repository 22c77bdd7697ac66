/*
 * Checks that the dry van's two rear door hinges, a handle carried by the left door and the dome
 * light follow the storage window, first in a single game and then on a host whose client opened
 * the storage and then left. Doors is the state query that both tests repeat, and the asserts read
 * the hinge angles and the light from the numbered state dumps.
 */
using Xunit;

// The dry van's back doors swing open with its storage window, and shut again a while after it closes.
public class VanDoorsTests
{
    /// <summary>
    /// Asks for the state of entity 2 with both hinges, one handle and the dome light, so that each
    /// dump shows all four.
    /// </summary>
    private const string Doors = "state 2 SelrefenVanDoorHinge_L SelrefenVanDoorHinge_R van_handle_L_1 SelrefenVanDomeLight";

    [Fact]
    public void DoorsSwingWithTheStorageWindowAndTheDomeLightFollows()
    {
        // Dumps come shut, then at 60 frames into opening, at 70, 145 frames after closing the
        // window, and at 205. The last dump is taken with the camera put inside the van.
        string log = Host.Run(
            "spawn vehicleSmartFifthDryVan 0 60 0", "player 5 60 0", "frames 2", Doors,
            "storage 2", "frames 60", Doors, "frames 10", Doors,
            "storage close", "frames 145", Doors, "frames 60", Doors, "camera 0 62 0", "frames 1", Doors);
        Assert.Contains("Van doors hung on trailer 2: 19 parts on two hinges at x 1.38, z 6.685; the dome light 7.8 m.", log);
        string shut = Host.State(log, 2, 1);
        Assert.Contains("SelrefenVanDoorHinge_L shown at (-1.38, 60.00, -6.68) turned 0.0", shut);
        Assert.Contains("van_handle_L_1 shown at (-0.40, 62.50, -6.78)", shut);
        Assert.Contains("SelrefenVanDomeLight shown at (-0.00, 63.83, -0.16) turned 0.0, light off", shut);
        // At 60 frames the left hinge is at 255 degrees, still on its way to 270.
        Assert.Contains("SelrefenVanDoorHinge_L shown at (-1.38, 60.00, -6.68) turned 255.0", Host.State(log, 2, 2));
        string open = Host.State(log, 2, 3);
        Assert.Contains("SelrefenVanDoorHinge_L shown at (-1.38, 60.00, -6.68) turned 270.0", open);
        Assert.Contains("SelrefenVanDoorHinge_R shown at (1.38, 60.00, -6.68) turned 90.0", open);
        // The handle moves from (-0.40, -6.78) to (-1.29, -5.70) in x and z because it swings with
        // the left door.
        Assert.Contains("van_handle_L_1 shown at (-1.29, 62.50, -5.70)", open);
        Assert.Contains("light on 1.20", open);
        // 145 frames after the window closes the doors are still fully open; by 205 they are shut
        // and the light is off.
        Assert.Contains("SelrefenVanDoorHinge_L shown at (-1.38, 60.00, -6.68) turned 270.0", Host.State(log, 2, 4));
        string closed = Host.State(log, 2, 5);
        Assert.Contains("SelrefenVanDoorHinge_L shown at (-1.38, 60.00, -6.68) turned 0.0", closed);
        Assert.Contains("light off", closed);
        // With the doors shut, the light is on again once the camera is inside the van.
        Assert.Contains("light on 1.20", Host.State(log, 2, 6));
    }

    [Fact]
    public void OnTheHostAGonePlayerNoLongerHoldsTheDoorsOpen()
    {
        // The client, player 3, opens the storage, so the host holds the doors open because of
        // that player. Removing player 3 on the host lets the doors close after the usual delay,
        // even though the client never closes the window.
        string log = Host.RunMultiplayer(
            "host spawn vehicleSmartFifthDryVan 0 60 0", "host frames 2", "client join", "client player 5 60 0", "both frames 3",
            "client storage 2", "both frames 250", "host state 2 SelrefenVanDoorHinge_L",
            "host remove 3", "both frames 30", "host state 2 SelrefenVanDoorHinge_L", "both frames 210", "host state 2 SelrefenVanDoorHinge_L");
        Assert.Contains("[host] LOG NET received NetPackageSelrefenRoadmasterDoors from player 3", log);
        Assert.Contains("turned 270.0", Host.State(log, 2, 1, "host "));
        // The doors message to player 3 must be the very first log line after the removal and the
        // 30 frames.
        Assert.Contains("> host remove 3\n> both frames 30\n[host] LOG NET sent NetPackageSelrefenRoadmasterDoors to player 3", log);
        Assert.Contains("turned 270.0", Host.State(log, 2, 2, "host "));
        // Only the third host dump, 240 frames after the removal, shows the doors shut.
        Assert.Contains("turned 0.0", Host.State(log, 2, 3, "host "));
    }
}

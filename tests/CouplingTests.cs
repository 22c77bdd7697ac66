/*
 * Drives a tractor and a car hauler through Host.Run and checks the returned log and the entities'
 * state printouts, reading z from Host.Position and radial output through Host.After. Coupled is a
 * rig already secured, and RunCoupled appends a test's commands to it. The helpers count exact
 * text, pull the pair's guid from the capture message and check that a state shows no partner.
 * Waits such as 205 frames let a secure or release cycle finish before the next state is read.
 */
using System.Text.RegularExpressions;
using Xunit;

// Coupling a tractor (entity 2) to a trailer (entity 3), releasing it, driving the rig and the tractor alone, and
// reloading a coupled rig.
public class CouplingTests
{
    // The fifth wheel 0.1 m in front of the kingpin: the automatic secure cycle starts once the driver sits.
    internal static readonly string[] Coupled =
    {
        "spawn vehicleSmartFifthTractor 0 60 6.7", "spawn vehicleSmartFifthCarHauler 0 60 0", "frames 2", "activate 2 drive", "frames 205",
    };

    private static string RunCoupled(params string[] commands) { return Host.Run(Coupled.Concat(commands).ToArray()); }

    /// <summary>
    /// Regex.Escape makes the text match literally, so dots and parentheses in a message count as
    /// themselves.
    /// </summary>
    private static int Count(string log, string text) { return Regex.Matches(log, Regex.Escape(text)).Count; }

    /// <summary>
    /// The guid comes from the capture message for tractor 2 and trailer 3; the reload test
    /// compares it with the later "Restored pair" lines.
    /// </summary>
    private static string PairGuid(string log) { return Regex.Match(log, @"Captured pair (\w+) \(tractor 2, trailer 3\)\.").Groups[1].Value; }

    private static void Unpaired(string state) { Assert.Contains("SmartFifthPairedEntityId = -1", state); }

    [Fact]
    public void BackingOntoTheKingpinCouplesAndTheRigHoldsTogether()
    {
        // Starting at z 8, 1.3 m further out than Coupled's 6.7, the first H finds nothing in the
        // capture envelope. Backing at -0.2 for 20 frames closes the gap, and the 260-frame wait
        // covers the secure cycle before the first printouts.
        string log = Host.Run(
            "spawn vehicleSmartFifthTractor 0 60 8", "spawn vehicleSmartFifthCarHauler 0 60 0", "frames 2", "activate 2 drive",
            "key H", "frames 1", "drive -0.2 0", "frames 20", "drive 0 0", "frames 260", "state 2", "state 3",
            "drive 0.5 0", "frames 60", "state 2", "state 3");
        Assert.Contains("WARN [SELREFEN Roadmaster] No trailer met the physical capture envelope.", log);
        Assert.Contains("PROGRESS open: SECURING FIFTH WHEEL / RAISING LANDING GEAR", log);
        Assert.Contains("[SELREFEN Roadmaster] Securing fifth wheel and raising landing gear.", log);
        string guid = PairGuid(log);
        Assert.Matches("^[0-9a-f]{32}$", guid);
        Assert.Contains("SmartFifthPairGuid = " + guid + "\n  SmartFifthPairedEntityId = 3", Host.State(log, 2));
        Assert.Contains("SmartFifthPairGuid = " + guid + "\n  SmartFifthPairedEntityId = 2", Host.State(log, 3));
        // The second printouts come after 60 frames at half throttle: the tractor must have gained
        // over 1 m in z and the trailer the same to two decimals.
        float[] tractor = Host.Position(Host.State(log, 2, 2)), trailer = Host.Position(Host.State(log, 3, 2));
        Assert.True(tractor[2] - Host.Position(Host.State(log, 2))[2] > 1f, "the rig did not move");
        Assert.Equal(tractor[2] - Host.Position(Host.State(log, 2))[2], trailer[2] - Host.Position(Host.State(log, 3))[2], 2);
    }

    [Fact]
    public void ShiftHQuickCouplesASkewedTrailerWithinThreeMeters()
    {
        // The hauler is spawned at yaw 20 with the tractor 8.5 m ahead. Shift+H still couples it,
        // shows the securing message exactly once and leaves the trailer at yaw 0.0.
        string log = Host.Run(
            "spawn vehicleSmartFifthTractor 0 60 8.5", "spawn vehicleSmartFifthCarHauler 0 60 0 20", "frames 2", "activate 2 drive",
            "frames 5", "hold LeftShift on", "key H", "frames 1", "hold LeftShift off", "frames 205", "state 3");
        Assert.Equal(1, Count(log, "Securing fifth wheel and raising landing gear."));
        Assert.Contains("Captured pair " + PairGuid(log), log);
        Assert.Contains(" yaw 0.0", Host.State(log, 3));
    }

    [Fact]
    public void ReleaseByHAndByDpadDownIsRefusedAboveOneMeterPerSecond()
    {
        // H after 40 frames of full throttle is denied, and after braking it releases. The pair is
        // then made again with Shift+H and released by dpad down, so the release message appears
        // twice and the trailer's second printout must also be unpaired.
        string log = RunCoupled(
            "drive 1 0", "frames 40", "key H", "frames 1", "drive 0 0 brake", "frames 30", "key H", "frames 205", "state 2", "state 3",
            "hold LeftShift on", "key H", "frames 1", "hold LeftShift off", "frames 205", "dpad down", "frames 205", "state 3");
        Assert.Contains("WARN [SELREFEN Roadmaster] Detach denied above 1 m/s.", log);
        Assert.Contains("[SELREFEN Roadmaster] Lowering landing gear and releasing fifth wheel.", log);
        Assert.Equal(2, Count(log, "[SELREFEN Roadmaster] Pair released: timed_operator_release."));
        Unpaired(Host.State(log, 2));
        Unpaired(Host.State(log, 3));
        Unpaired(Host.State(log, 3, 2));
    }

    [Fact]
    public void SeatedRadialOffersReleaseOnlyWhileAllowed()
    {
        // The first radial, taken while still moving, lists headlights but no entry 200. After
        // braking, the second lists Release trailer, and choosing 200 starts the timed release.
        string log = RunCoupled("drive 1 0", "frames 40", "radial", "drive 0 0 brake", "frames 30", "radial", "radial 200", "frames 205", "state 3");
        Assert.Contains("RADIAL 0 Headlights", Host.After(log, "radial"));
        Assert.DoesNotContain("RADIAL 200", Host.After(log, "radial"));
        Assert.Contains("RADIAL 200 Release trailer", Host.After(log, "radial", 2));
        Assert.Contains("Release requested from the seated menu for tractor 2", log);
        Assert.Contains("Pair released: timed_operator_release.", log);
        Unpaired(Host.State(log, 3));
    }

    [Fact]
    public void EntityMenuReleaseRunsItsCycleFromOutsideTheCab()
    {
        // The player leaves the cab first, so the release must be offered on the vehicle menu and
        // finish without a cancel.
        string log = RunCoupled("exit", "commands 2", "activate 2 selrefen_release_trailer", "frames 205", "state 2", "state 3");
        Assert.Contains("  drive\n  selrefen_release_trailer\n", Host.After(log, "commands 2"));
        Assert.Contains("Release requested from the vehicle menu for tractor 2", log);
        Assert.DoesNotContain("Hitch transition cancelled", log);
        Assert.Contains("Pair released: timed_operator_release.", log);
        Unpaired(Host.State(log, 2));
        Unpaired(Host.State(log, 3));
    }

    [Fact]
    public void CoupledRigDrivesAndBrakesTogetherAndBreaksAwayPastOneAndAHalfMeters()
    {
        // Half throttle shows appliedAccel 1.70, and braking shows a trailerBrake of 5400. After
        // 100 frames both vehicles have moved over 5 m, and by the same amount. With the tractor
        // well forward, putting the trailer back at z 0 opens the gap past 1.5 m and breaks the
        // pair away, and the trailer then stands still with wheel brake 6800.
        string log = RunCoupled(
            "state 2", "state 3", "drive 0.5 0", "frames 100", "state 2", "state 3", "drive 0 0 brake", "frames 51",
            "drive 0.5 0", "frames 5", "move 3 0 60 0", "frames 1", "drive 0 0", "frames 50", "state 3");
        Assert.Matches(@"Roadmaster Telemetry\] tractor=[1-9][\d.]* m/s, trailer=[1-9][\d.]* m/s, throttle=0.50, .*appliedAccel=1.70 m/s2", log);
        Assert.Matches(@"Roadmaster Telemetry\] .*serviceBrake=True, .*trailerBrake=5400.0", log);
        float moved = Host.Position(Host.State(log, 2, 2))[2] - Host.Position(Host.State(log, 2))[2];
        Assert.True(moved > 5f, "moved " + moved);
        Assert.Equal(moved, Host.Position(Host.State(log, 3, 2))[2] - Host.Position(Host.State(log, 3))[2], 2);
        Assert.Contains("wheel brake 0,", Host.State(log, 3, 2));
        Assert.Contains("Pair released: breakaway_distance.", log);
        string parked = Host.State(log, 3, 3);
        Assert.Contains("speed 0.00 m/s", parked);
        Assert.Contains("wheel brake 6800,", parked);
    }

    // The tractor alone, rolled 6 degrees, driven and steered: Config as shipped, then with no anti-roll and a
    // speed-steering table that does not rise.
    [Fact]
    public void BobtailProfileAntiRollAndSteeringBySpeed()
    {
        string[] drive = { "spawn vehicleSmartFifthTractor 0 60 20", "move 2 0 60 20 0 6", "activate 2 drive", "drive 1 0.5", "frames 15", "state 2", "frames 135", "state 2" };
        string log = Host.Run(drive);
        // The edit removes the anti-roll property and turns the table into one whose mph falls
        // from 30 to 10. Both runs print state after 15 frames and again after 150 more at full
        // throttle and half steer.
        string edited = Host.RunEdited(new[] { ("SmartFifth/Config/vehicles.xml", "\"bwRoadAntiRoll\" value=\"8000\" />\n    <property name=\"bwRoadSteerAtSpeed\" value=\"10:35,30:18,55:8\"",
            "\"bwRoadSteerAtSpeed\" value=\"30:18,10:35\"") }, drive);
        Assert.Contains("Tractor 2 handling: steer side 1.50, drive side 1.20, forward 1.50, COM y 0.60, substeps 5/12/15, anti-roll 8000 on 3 axles", log);
        Assert.Equal(1, Count(log, "Standalone Roadmaster profile armed"));
        Assert.Matches(@"Bobtail Telemetry\] profile=standalone, tractor=[1-9][\d.]* m/s, throttle=1.00", log);
        Assert.Contains("Steering by speed on tractor 2: 35 deg at 10 mph, 18 deg at 30 mph, 8 deg at 55 mph and beyond", log);
        // 12.0 lies between the 18 and 8 degrees the shipped table sets at 30 and 55 mph, while
        // the rejected table leaves the limit at 35.0. With no anti-roll, the edited run must also
        // lean over 1 degree more in its first printout.
        Assert.Contains("steer max 12.0", Host.State(log, 2, 2));
        Assert.Contains("WARN [SELREFEN Roadmaster] Feature off on tractor 2: steering by speed ('30:18,10:35' does not read as rising mph:degrees pairs).", edited);
        Assert.Contains("steer max 35.0", Host.State(edited, 2, 2));
        Assert.True(Roll(log) < Roll(edited) - 1f, Roll(log) + " vs " + Roll(edited));
    }

    /// <summary>
    /// Reads the roll from entity 2's first state printout.
    /// </summary>
    private static float Roll(string log) { return float.Parse(Regex.Match(Host.State(log, 2), @"roll (-?[\d.]+)").Groups[1].Value); }

    [Fact]
    public void LandingGearPostsStandBetweenTheFeetAndTheDeck()
    {
        string log = Host.Run("spawn vehicleSmartFifthCarHauler 0 60 0", "state 2 SelrefenLandingGearPostL SelrefenLandingGearPostR");
        // The printed y of 60.74 is the spawn height 60 plus 0.74, the midpoint of the 0.30 to
        // 1.18 m range listed for each post; the posts sit at x -0.90 and 0.90.
        Assert.Contains("Landing gear posts on vehicleSmartFifthCarHauler: SelrefenLandingGearPostL 0.30..1.18 m, SelrefenLandingGearPostR 0.30..1.18 m.", log);
        Assert.Contains("SelrefenLandingGearPostL shown at (-0.90, 60.74, 3.50)", log);
        Assert.Contains("SelrefenLandingGearPostR shown at (0.90, 60.74, 3.50)", log);
    }

    [Fact]
    public void ReloadRestoresTheRigClearsAFarPairAndAPartnerGoneFifteenSeconds()
    {
        // The trailer is removed after the save, and 760 frames pass the 15 s after which the
        // tractor drops the kept pairing; the reload brings both back paired. Two more rounds save
        // with the trailer moved to z -2 and then -5: the first is restored, and the second is
        // reported 4.9 m apart and cleared.
        string log = RunCoupled(
            "save", "remove 3", "frames 760", "state 2", "reload", "frames 2", "state 2", "state 3",
            "move 3 0 60 -2", "save", "reload", "frames 100", "state 3 SmartFifthKingpin",
            "move 3 0 60 -5", "save", "reload", "frames 2", "state 3");
        string guid = PairGuid(log);
        Assert.Contains("Pair released: trailer_destroyed (the pairing kept for its return).", log);
        Assert.Contains("Pairing cleared on 2: its partner has not come back in 15 s.", log);
        Unpaired(Host.State(log, 2));
        Assert.Contains("Restored pair " + guid + " (tractor 2, trailer 3).", log);
        Assert.Contains("SmartFifthPairedEntityId = 3", Host.State(log, 2, 2));
        Assert.Contains("SmartFifthPairGuid = " + guid, Host.State(log, 3, 1));
        // Back 2 m off the fifth wheel: restored with the kingpin drawn onto it, so no breakaway follows.
        Assert.Equal(2, Count(log, "Restored pair " + guid));
        Assert.Contains("SmartFifthKingpin shown at (0.00, 61.20, 4.90)", Host.State(log, 3, 2));
        Assert.DoesNotContain("breakaway", log);
        Assert.Contains("Saved pair not restored: tractor 2 and trailer 3 came back 4.9 m apart; the pairing is cleared.", log);
        Unpaired(Host.State(log, 3, 3));
    }

    // Refused by the physical envelope: 0.7 m away, 20 degrees skewed, and passing the kingpin above 1 m/s.
    [Fact]
    public void CaptureEnvelopeRefusesTooFarTooSkewedAndTooFast()
    {
        // Hauler 2 is met from 7.5 m, hauler 3 at yaw 20 from 31.71, 6.5, and hauler 4 by
        // reversing at half throttle from z 10. Only the two H presses print the envelope warning.
        // Ending below z 6 shows the tractor rolled past the kingpin, with no securing.
        string log = Host.Run(
            "spawn vehicleSmartFifthCarHauler 0 60 0", "spawn vehicleSmartFifthCarHauler 30 60 0 20", "spawn vehicleSmartFifthCarHauler 60 60 0",
            "spawn vehicleSmartFifthTractor 0 60 7.5", "frames 2", "activate 5 drive", "key H", "frames 1",
            "move 5 31.71 60 6.5", "frames 2", "key H", "frames 1", "move 5 60 60 10", "drive -0.5 0", "frames 100", "state 5");
        Assert.Equal(2, Count(log, "No trailer met the physical capture envelope."));
        Assert.DoesNotContain("Securing fifth wheel", log);
        Assert.True(Host.Position(Host.State(log, 5))[2] < 6f, "the tractor did not pass the kingpin");
    }
}

/*
 * Checks what the player sees on the rig by reading the named parts, materials, lights, particles
 * and camera in host state dumps: coupling parts and hose ends, lamp and gauge emission, exhaust
 * rates, the reverse flood, trailer damage parts, the cab camera, and livery kits loaded from
 * bundles. Most tests start from CouplingTests.Coupled, with the tractor as entity 2 and the
 * trailer as entity 3. Some runs go through Host.RunEdited, which first swaps text in named asset
 * or config files, so that a moved hose anchor or a second livery mod can be checked against the
 * same commands.
 */
using System.Text.RegularExpressions;
using Xunit;

// What the player sees: coupling parts and hoses, lamps, gauges and exhaust, trailer damage, the cab camera and
// liveries, read from the named parts, materials, lights and camera in the host's state.
public class VisualTests
{
    /// <summary>
    /// Puts the CouplingTests.Coupled commands before the test's own, so that each test starts with
    /// the pair coupled.
    /// </summary>
    private static string RunCoupled(params string[] commands) { return Host.Run(CouplingTests.Coupled.Concat(commands).ToArray()); }

    /// <summary>
    /// Takes the third scale value, along the hose, from the rot line that follows the air hose
    /// part in a state dump.
    /// </summary>
    private static float HoseStretch(string state) { return float.Parse(Regex.Match(state, @"rm_hoseconn_air_0 shown [^\n]*\n    rot [^\n]*, scale \([\d.]+, [\d.]+, ([\d.]+)\)").Groups[1].Value); }

    [Fact]
    public void CouplingPartsShowThePairAndHosesFollowTheTrailer()
    {
        const string Tractor = "state 2 FifthWheelJawClosed FifthWheelJawOpen AirLineConnected ElectricalConnected rm_hoseconn_air_0";
        const string Trailer = "state 3 LandingGearUp LandingGearDown LandingGearSupportCollider";
        // The tractor is dumped three times (coupled, while turning under throttle, after the
        // release) and the trailer twice (coupled, released); key H and 205 frames release the
        // pair.
        string log = RunCoupled(Tractor, Trailer, "drive 0.5 1", "frames 50", Tractor, "drive 0 0 brake", "frames 50", "key H", "frames 205", Tractor, Trailer);
        // coupled joins the first dumps of both units, and released joins the tractor's third dump
        // with the trailer's second.
        string coupled = Host.State(log, 2) + Host.State(log, 3), released = Host.State(log, 2, 3) + Host.State(log, 3, 2);
        foreach (string part in new[] { "FifthWheelJawClosed", "AirLineConnected", "ElectricalConnected", "LandingGearUp", "FifthWheelJawOpen", "LandingGearDown", "LandingGearSupportCollider" })
        {
            // The jaw-closed part, both line connections and the raised landing gear show only
            // while coupled; the other three show only when released.
            bool up = part == "FifthWheelJawClosed" || part == "AirLineConnected" || part == "ElectricalConnected" || part == "LandingGearUp";
            Assert.Contains(part + (up ? " shown" : " hidden"), coupled);
            Assert.Contains(part + (up ? " hidden" : " shown"), released);
        }
        Assert.Contains("Hoses follow trailer 3 on tractor 2: the three line ends moved 0.075, 0.075, 0.075 m from the fixed pose.", log);
        // The air hose must grow more than 0.25 in its stretched scale while the trailer swings,
        // compared with its coupled scale.
        Assert.True(HoseStretch(Host.State(log, 2, 2)) > HoseStretch(Host.State(log, 2)) + 0.25f, "the hose did not stretch as the trailer swung");

        // Moving the first gladhand 0.2 m in z inside the tractor bundle leaves the hose start 0.2
        // m away from it, so the hoses keep their fixed pose and the log reports the offset.
        string moved = Host.RunEdited(new[] { ("SmartFifth/Resources/SmartFifthTractor.unity3d", "rm_gladhand_0 pos=-0.5,0,0", "rm_gladhand_0 pos=-0.5,0,0.2") }, CouplingTests.Coupled);
        Assert.Contains("Hoses keep their fixed pose on tractor 2: rm_hoseconn_air_0 does not start at rm_gladhand_0 (off by 0.200 m along, 0.000 m across).", moved);
    }

    [Fact]
    public void LampsGaugesAndExhaustFollowTheRigAndThePoseProbeLogsOnce()
    {
        // The trailer is dumped while braking, then with lamps on after radial 0, then while
        // reversing; the tractor is dumped at idle with lamps on, while reversing, and after 100
        // frames at full throttle.
        string log = RunCoupled(
            "drive 0 0 brake", "frames 2", "state 3 van_lamplens_L_0 SmartFifthRearGlow",
            "radial", "radial 0", "drive 0 0", "frames 2", "state 3 van_lamplens_L_0 van_markers SmartFifthRearGlow", "state 2 rm_headlamps ri_dash SmartFifthExhaustL",
            "drive -0.5 0", "frames 20", "state 3 van_lamplens_L_2 SmartFifthReverseFlood", "state 2 rm_taillens_L_2",
            "drive 1 0", "frames 100", "state 2 ri_needle_speedo ri_needle_fuel SmartFifthExhaustL");
        string braking = Host.State(log, 3), running = Host.State(log, 3, 2), cab = Host.State(log, 2), reversing = Host.State(log, 3, 3);
        // Braking drives the red lens at full strength, and the rear glow light is lit as well.
        Assert.Contains("material BW_DryVan_Lamp: BW_DryVan_Lamp_tex, emission RGBA(1.000, 0.100, 0.055, 1.000) _EMISSION", braking);
        Assert.Contains("SmartFifthRearGlow shown at (0.00, 61.00, -6.90) turned 0.0, light on 2.20", braking);
        Assert.Contains("Tractor 2 headlights ON: white 1.00, red 0.68, amber 0.62", log);
        // Running lamps scale the red emission by the logged 0.68: (1.000, 0.100, 0.055) × 0.68
        // gives (0.680, 0.068, 0.037).
        Assert.Contains("emission RGBA(0.680, 0.068, 0.037, 0.680)", running);
        // Amber scales by 0.62, so 0.279 and 0.031 fit a base of 0.45 and 0.05 times 0.62.
        Assert.Contains("material BW_DryVan_Amber: BW_DryVan_Amber_tex, emission RGBA(0.620, 0.279, 0.031, 0.620)", running);
        Assert.Contains("light Point on, intensity 1.10", running);
        Assert.Contains("material BW_Road_LampWhite: BW_Road_LampWhite_tex, emission RGBA(0.950, 0.960, 1.000, 1.000)", cab);
        Assert.Contains("material BW_Int_Gauge: BW_Int_Gauge_tex, emission RGBA(0.620, 0.420, 0.120, 1.000)", cab);
        // Exhaust plays at 7 per second at idle and at 37 after 100 frames of full throttle.
        Assert.Contains("particles playing, rate 7.0", cab);
        Assert.Contains("material BW_DryVan_LampWhite: BW_DryVan_LampWhite_tex, emission RGBA(0.950, 0.960, 1.000, 1.000)", reversing);
        Assert.Contains("light Spot on", reversing);
        Assert.Contains("Tractor 2 reverse ON: lens 1.00, flood on", log);
        Assert.Contains("material BW_Road_LampReverse: BW_Road_LampReverse_tex, emission RGBA(0.950, 0.960, 1.000, 1.000)", Host.State(log, 2, 2));
        string moving = Host.State(log, 2, 3);
        Assert.Contains("ri_needle_speedo shown", moving);
        // The speed needle must have left that rotation once the tractor moves.
        Assert.DoesNotContain("rot (0.00, 0.00, 135.00)", moving);
        Assert.Contains("particles playing, rate 37.0", moving);
        // The driver pose line must appear exactly once in the whole run.
        Assert.Equal(1, Regex.Matches(log, Regex.Escape("Driver pose (tractor frame, m): model_root=(0.000,0.000,0.000) Head=(0.000,1.600,0.000)")).Count);
        Assert.Contains("steering_joint=(-0.420,1.700,2.400)", log);
    }

    [Fact]
    public void ReleasedTrailersReverseFloodGoesOut()
    {
        // The trailer is released while reversing, so its reverse flood must go out with the
        // release.
        string log = RunCoupled("drive -0.3 0", "frames 20", "key H", "frames 205", "state 3 SmartFifthReverseFlood");
        Assert.Contains("Pair released: timed_operator_release.", log);
        Assert.Contains("light Spot off", Host.State(log, 3));
    }

    [Fact]
    public void TractorLampsGaugesAndExhaustWorkAfterReload()
    {
        // A lone tractor is saved and reloaded before driving, to show that lamps, the speed
        // needle and exhaust still work after a reload.
        string log = Host.Run("spawn vehicleSmartFifthTractor 0 60 20", "frames 2", "save", "reload", "activate 2 drive", "radial", "radial 0", "drive 1 0", "frames 50",
            "state 2 rm_headlamps ri_needle_speedo SmartFifthExhaustL");
        string cab = Host.State(log, 2);
        Assert.Contains("material BW_Road_LampWhite: BW_Road_LampWhite_tex, emission RGBA(0.950, 0.960, 1.000, 1.000)", cab);
        Assert.DoesNotContain("rot (0.00, 0.00, 135.00)", cab);
        Assert.Contains("particles playing, rate 37.0", cab);
    }

    [Fact]
    public void DryVanAndLogTrailerHaveThePartsTheModFinds()
    {
        const string Parts = " LandingGearUp LandingGearDown LandingGearSupportCollider van_lamplens_L_0 van_lamplens_R_2 van_markers van_gladhand_0 van_gladhand_1 van_socket_body p_damaged p_broken";
        // The tractor, placed 6.7 m ahead of the van, couples with it after 205 frames of drive.
        // The log trailer, entity 4, stays uncoupled, and both trailers get the red livery before
        // the part dumps.
        string log = Host.Run("spawn vehicleSmartFifthTractor 0 60 6.7", "spawn vehicleSmartFifthDryVan 0 60 0", "spawn vehicleSmartFifthLogTrailer 10 60 0", "frames 2", "activate 2 drive", "frames 205",
            "install 3 modSelrefenLiveryRed", "install 4 modSelrefenLiveryRed", "frames 1", "state 3" + Parts, "state 4" + Parts);
        Assert.Contains("Trailer lamps bound for entity 3: red=True amber=True white=True", log);
        Assert.Contains("Landing gear posts on vehicleSmartFifthLogTrailer: SelrefenLandingGearPostL", log);
        foreach (int id in new[] { 3, 4 })
        {
            Assert.Contains("Livery 'red' applied on entity " + id + " (EntitySmartFifthTrailer): 2 material slots", log);
            // The state dump of each trailer must report none of the listed parts as missing.
            Assert.DoesNotContain("missing", Host.State(log, id));
        }
    }

    [Fact]
    public void TrailerDamagePartsShowByHealth()
    {
        // Damage of 750 leaves 25% health and a further 250 leaves 0%, which fits 1000 health.
        string log = Host.Run("spawn vehicleSmartFifthCarHauler 0 60 0", "frames 1", "damage 2 750", "frames 1", "state 2 p_damaged p_broken", "damage 2 250", "frames 1", "state 2 p_damaged p_broken");
        Assert.Contains("Trailer 2 damage state intact at 100% health", log);
        Assert.Contains("Trailer 2 damage state DAMAGED at 25% health", log);
        Assert.Contains("p_damaged shown", Host.State(log, 2));
        Assert.Contains("p_broken hidden", Host.State(log, 2));
        // At 0% the broken part shows, in the hauler's second dump.
        Assert.Contains("Trailer 2 damage state BROKEN at 0% health", log);
        Assert.Contains("p_broken shown", Host.State(log, 2, 2));
    }

    [Fact]
    public void ScrollingFullyInGivesTheCabViewAndLeavingRestoresIt()
    {
        const string Seats = "state 2 ri_seat_back_L ri_seat_headrest_L ri_seat_seal_L";
        // The first "state me" dump is taken in the cab view, the second after scroll 1, and the
        // third after scroll 0.3 and leaving the tractor; the seats are dumped before and after.
        string log = Host.Run(
            "spawn vehicleSmartFifthTractor 0 60 20", "activate 2 drive", "frames 1", "scroll 0.3", "frames 1", "state me", Seats,
            "scroll 1", "frames 1", "state me", "scroll 0.3", "frames 1", "exit", "state me", Seats);
        Assert.Contains("Cab view: driver seat back hidden (3 renderers)", log);
        Assert.Contains("Cab camera ON for tractor 2: eye point in vehicle space", log);
        // In the cab view the near clip drops to 0.22 and the driving position is raised 1.65 m
        // and moved 0.10 m forward of the tractor's origin, with the body hidden.
        Assert.Contains("near clip 0.22, driving position (0.00, 61.65, 20.10), body hidden", Host.After(log, "state me"));
        Assert.Equal(3, Regex.Matches(Host.State(log, 2), "    hidden material BW_Int_Seat").Count);
        // The cab camera goes off twice: after scroll 1 and again on exit.
        Assert.Equal(2, Regex.Matches(log, Regex.Escape("Cab camera OFF")).Count);
        Assert.Contains("near clip 0.30, driving position (0.00, 60.00, 20.00), body shown", Host.After(log, "state me", 2));
        Assert.Contains("near clip 0.30", Host.After(log, "state me", 3));
        Assert.Contains("body shown", Host.After(log, "state me", 3));
        // After leaving, no seat renderer keeps a hidden material.
        Assert.DoesNotContain("hidden material", Host.State(log, 2, 2));
    }

    [Fact]
    public void LiveryKitRepaintsNonLampSlotsAndComesOffAgain()
    {
        // Paint and frame take the red livery, while the tail-lamp lens keeps its own material;
        // "install 2 none" then removes the kit.
        string[] commands = { "spawn vehicleSmartFifthTractor 0 60 20", "spawn vehicleSmartFifthCarHauler 0 60 0", "frames 1", "install 2 modSelrefenLiveryRed",
            "install 3 modSelrefenLiveryRed", "frames 1", "state 2 Cab Chassis rm_taillens_L_0", "state 3 Deck", "install 2 none", "frames 1", "state 2 Cab" };
        string log = Host.Run(commands);
        Assert.Contains("Liveries bundle loaded: SmartFifth/SELREFENRoadmasterLiveries.unity3d, 5 textures.", log);
        Assert.Contains("Livery 'red' applied on entity 2 (EntitySmartFifthTractor): 2 material slots", log);
        Assert.Contains("Livery 'red' applied on entity 3 (EntitySmartFifthTrailer): 2 material slots", log);
        string tractor = Host.State(log, 2);
        Assert.Contains("material BW_Road_Paint (livery red): livery_red__BW_Road_Paint_tex, emission RGBA(0.000, 0.000, 0.000, 0.000), gloss 0.80", tractor);
        Assert.Contains("material BW_Road_Frame (livery red): livery_red__BW_Road_Frame_tex, emission RGBA(0.000, 0.000, 0.000, 0.000), gloss 0.00", tractor);
        Assert.Contains("material BW_Road_Lamp: BW_Road_Lamp_tex", tractor);
        Assert.Contains("material BW_DryVan_Panel (livery red): livery_red__BW_DryVan_Panel_tex", Host.State(log, 3));
        Assert.Contains("Livery removed, the unit's own look restored on entity 2", log);
        Assert.Contains("material BW_Road_Paint: BW_Road_Paint_tex", Host.State(log, 2, 2));

        // Reuses the same run with the two red installs at index 3 and 4 swapped for blue ones, so
        // these two entries must stay the install commands.
        commands[3] = "install 2 modOtherLiveryBlue";
        commands[4] = "install 3 modOtherLiveryBlue";
        // Then a kit that sets only the base: the frame, which the blue livery has no texture for, takes the base's.
        string other = Host.RunEdited(new (string, string, string)[]
        {
            ("SmartFifth/Resources/SELREFENRoadmasterLiveries.unity3d", "", null),
            ("OtherLiveries/ModInfo.xml", null, "<xml><Name value=\"OtherLiveries\" /></xml>"),
            ("OtherLiveries/Config/items.xml", null, "<items><item name=\"modOtherLiveryBlue\"><property name=\"BwLivery\" value=\"blue\" /></item>"
                + "<item name=\"modOtherLiveryBase\"><property name=\"BwLiveryBase\" value=\"green\" /></item></items>"),
            ("OtherLiveries/Resources/SELREFENRoadmasterLiveriesBlue.unity3d", null, "texture livery_blue__BW_Road_Paint_tex\ntexture livery_green__BW_Road_Frame_tex\n"),
        }, commands.Concat(new[] { "install 2 modOtherLiveryBlue", "frames 1", "install 2 modOtherLiveryBase", "frames 1", "state 2 Chassis" }).ToArray());
        // The own bundle is emptied, so its missing warning must show up once, and the blue bundle
        // with its two textures is loaded instead.
        Assert.Single(Regex.Matches(other, "WARN \\[SELREFEN Roadmaster\\] Liveries bundle missing at "));
        Assert.Contains("Liveries bundle loaded: OtherLiveries/SELREFENRoadmasterLiveriesBlue.unity3d, 2 textures.", other);
        Assert.Contains("material BW_Road_Paint (livery blue): livery_blue__BW_Road_Paint_tex", Host.State(other, 2));
        Assert.Contains("material BW_Road_Frame: BW_Road_Frame_tex", Host.State(other, 2));
        Assert.Contains("material BW_Road_Frame (livery blue): livery_green__BW_Road_Frame_tex", Host.State(other, 2, 3));
    }
}

/*
 * Each test spawns a trailer, hands items to the player or straight to the trailer with a trailing
 * entity id, and checks what the trailer refuses, gives back or shows. Items placed directly with
 * "put" get past the drop checks, so the trailer's later handling of them can be seen. The last
 * test writes a second mod through Host.RunEdited to combine several rules on one trailer.
 */
using Xunit;

// Trailer storage rules: a load-only log trailer and its load stages, a freight van, a no-storage lowboy, a tank-only
// supply tanker, and the order the rules are asked in.
public class StorageRulesTests
{
    [Fact]
    public void LogTrailerTakesOnlyWoodAndGivesBackWhatSlippedIn()
    {
        // The player holds 5 gas cans in slot 0 and 100 wood in slot 1, so the two drops test a
        // refusal and an accepted load. The jars put straight into slot 1 are sent back after the
        // next frame.
        string log = Host.Run(
            "spawn vehicleSmartFifthLogTrailer 0 60 0", "give ammoGasCan 5", "give resourceWood 100", "frames 2",
            "storage 2", "drop 0 0", "drop 0 1", "give ammoGasCan 5 2", "fits ammoGasCan 5 2", "fits resourceWood 5 2",
            "put 2 1 drinkJarEmpty 2", "give resourceWood 10 2", "frames 1", "state 2", "state me",
            "give resourceWood 45000", "put 2 2 plantedCornSeed 3", "give resourceWood 1 2", "frames 1", "state 2");
        Assert.Contains("> drop 0 0\nLOG TOOLTIP This trailer takes only wood. (sound ui_denied)", log);
        Assert.Contains("Load: refused ammoGasCan on trailer 2 (it takes only resourceWood:1).", log);
        Assert.Contains("> drop 0 1\ndropped", log);
        Assert.Contains("> give ammoGasCan 5 2\nnot added", log);
        Assert.Contains("can take False, can stack False, stacked (False, False)", log);
        Assert.Contains("can take True, can stack True, stacked (True, True)", log);
        Assert.Contains("Load: gave drinkJarEmpty back to the backpack.", log);
        Assert.Contains("bag: resourceWood x115", Host.State(log, 2, 1));
        // Searching from the player's own state shows the refused gas cans kept and the two
        // returned jars.
        Assert.Contains("bag: ammoGasCan x5, drinkJarEmpty x2\n", log.Substring(log.IndexOf("> state me")));
        // With 45000 more wood the backpack is full, so the seeds put into slot 2 are dropped at
        // the player's feet, at (0, 61, 0).
        Assert.Contains("Dropped 3 plantedCornSeed at (0.00, 61.00, 0.00)", log);
        Assert.Contains("Load: dropped plantedCornSeed at the player's feet (the backpack was full).", log);
        // One more wood is given straight to the trailer: 115 + 1 gives 116.
        Assert.Contains("bag: resourceWood x116", Host.State(log, 2, 2));
    }

    [Fact]
    public void LogStagesShowAsTheLoadGrowsAndTheBagFlagReplicates()
    {
        // Trailer 2 gets 1 wood, then 600 more, and then its storage slot is dropped back to the
        // player. Plain truck 3 is there only to compare replicated flags.
        string log = Host.Run(
            "spawn vehicleSmartFifthLogTrailer 0 60 0", "spawn vehiclePlainTruck 10 60 0", "frames 2",
            "state 2 Stage_1 SelrefenLoadBox_1",
            "give resourceWood 1 2", "frames 26", "state 2 Stage_1 SelrefenLoadBox_1",
            "give resourceWood 600 2", "frames 26", "state 2 Stage_1 SelrefenLoadBox_1 Stage_50 SelrefenLoadBox_50",
            "storage 2", "drop 0 0", "frames 26", "state 2 Stage_1 Stage_50 SelrefenLoadBox_50",
            "sync 2 12", "sync 3 12");
        Assert.Contains("Load bundle SmartFifthLogLoads.unity3d read from SmartFifth: 5 stages, the first log included", log);
        Assert.Contains("Stage_1 hidden at (0.00, 60.00, 0.00) turned 0.0", Host.State(log, 2, 1));
        Assert.Contains("SelrefenLoadBox_1 shown at (0.00, 60.00, 0.00) turned 0.0, collider off", Host.State(log, 2, 1));
        Assert.Contains("Load on trailer 2: 1 on board -> stage 1 (from 1).", log);
        // With 1 log on board, stage 1 shows and its load box collider turns on.
        Assert.Contains("Stage_1 shown at (0.00, 60.00, 0.00) turned 0.0", Host.State(log, 2, 2));
        Assert.Contains("SelrefenLoadBox_1 shown at (0.00, 60.00, 0.00) turned 0.0, collider on", Host.State(log, 2, 2));
        Assert.Contains("Load on trailer 2: 601 on board -> stage 50 (from 500).", log);
        // At 601 on board, the stage 1 piece hides and its box loses its collider, while the stage
        // 50 piece and box take over.
        string full = Host.State(log, 2, 3);
        Assert.Contains("Stage_1 hidden", full);
        Assert.Contains("SelrefenLoadBox_1 shown at (0.00, 60.00, 0.00) turned 0.0, collider off", full);
        Assert.Contains("Stage_50 shown", full);
        Assert.Contains("SelrefenLoadBox_50 shown at (0.00, 60.00, 0.00) turned 0.0, collider on", full);
        // Dropping slot 0 empties the trailer, which hides stage 50 and turns its collider off.
        Assert.Contains("Load on trailer 2: 0 on board -> empty.", log);
        string empty = Host.State(log, 2, 4);
        Assert.Contains("Stage_50 hidden", empty);
        Assert.Contains("collider off", empty);
        // Trailer 2 reports flags 12, while plain truck 3 reports only 4.
        Assert.Contains("> sync 2 12\nreplicates flags 12", log);
        Assert.Contains("> sync 3 12\nreplicates flags 4", log);
    }

    [Fact]
    public void FreightVanShowsSlicesBySlotsInUse()
    {
        // The trailer gets 64 jars and then 256 more, 320 in all. Freight builds in rows from the
        // nose, and the rows for stages 25 and 50 appear once the second give lifts the share of
        // used slots to 62%.
        string log = Host.Run(
            "spawn vehicleSmartFifthDryVan 0 60 0", "give drinkJarEmpty 64 2", "frames 26", "state 2 SelrefenFreight_1 SelrefenFreight_25",
            "give drinkJarEmpty 256 2", "frames 26", "state 2 SelrefenFreight_1 SelrefenFreight_25 SelrefenFreight_50 SelrefenFreight_75");
        Assert.Contains("Freight on vehicleSmartFifthDryVan 2: 12 rows of two stacks from the nose", log);
        Assert.Contains("Freight on trailer 2: the first stack built for stage 1 (3 pieces).", log);
        Assert.Contains("Load on trailer 2: 12% of its slots in use -> stage 1 (from 1).", log);
        // At 12% only stage 1 has been built, so the stage 25 part shows as missing rather than
        // hidden.
        Assert.Contains("SelrefenFreight_25 missing", Host.State(log, 2, 1));
        Assert.Contains("Freight on trailer 2: rows 1..3 built for stage 25 (14 pieces).", log);
        Assert.Contains("Freight on trailer 2: rows 4..6 built for stage 50 (18 pieces).", log);
        Assert.Contains("Load on trailer 2: 62% of its slots in use -> stage 50 (from 50).", log);
        string state = Host.State(log, 2, 2);
        Assert.Contains("SelrefenFreight_1 shown", state);
        Assert.Contains("SelrefenFreight_50 shown", state);
        Assert.Contains("SelrefenFreight_75 missing", state);
    }

    [Fact]
    public void LowboyRefusesEveryItemAndHidesItsStorageWhileEmpty()
    {
        string log = Host.Run(
            "spawn vehicleSmartFifthLowboy 0 60 0", "commands 2", "give ammoGasCan 5", "storage 2", "drop 0 0",
            "give ammoGasCan 5 2", "put 2 0 ammoGasCan 1", "commands 2");
        // Cutting the output at the first give keeps the later listing out of this check. Storage
        // is listed as disabled while the lowboy is empty.
        Assert.Contains("  storage (disabled)\n", log.Substring(0, log.IndexOf("> give")));
        Assert.Contains("> drop 0 0\nLOG TOOLTIP A lowboy carries vehicles; it has no storage. (sound ui_denied)\nrefused", log);
        Assert.Contains("> give ammoGasCan 5 2\nnot added", log);
        // LastIndexOf picks the second listing, taken after an ammo can was put straight into slot
        // 0, and storage is then listed plainly.
        Assert.Contains("  storage\n", log.Substring(log.LastIndexOf("> commands 2")));
    }

    [Fact]
    public void SupplyTankerTakesOnlyWhatItsRuleNames()
    {
        string log = Host.Run(
            "spawn vehicleSmartFifthSupplyTanker 0 60 0", "give ammoGasCan 5 2", "give drinkJarRiverWater 2 2",
            "give plantedCornSeed 3 2", "give resourceWood 5 2", "state 2");
        // Gas cans, river water jars and seeds go in, but wood is refused with the tanker's
        // tooltip.
        Assert.Contains("> give resourceWood 5 2\nLOG TOOLTIP The supply tanker takes only gas cans, jars and seeds. (sound ui_denied)\nnot added", log);
        Assert.Contains("bag: ammoGasCan x5, drinkJarRiverWater x2, plantedCornSeed x3", Host.State(log, 2));
    }

    // Two trailers of a second mod, each with several rules: no-storage, tank-only (gas cans), conex and a wood load.
    [Fact]
    public void RulesAreAskedInOrderNoStorageTankConexLoad()
    {
        // Both trailers share these rules, and only allRules adds selrefenNoStorage. Trailer 3
        // therefore shows which rule answers once no-storage is absent.
        string rules = "<property name=\"StorageSlots\" value=\"4\" /><property name=\"selrefenTankOnly\" value=\"ammoGasCan\" />"
            + "<property name=\"selrefenConexSize\" value=\"20\" /><property name=\"selrefenLoadBundle\" value=\"SmartFifthLogLoads\" />"
            + "<property name=\"selrefenLoadItems\" value=\"resourceWood:1\" /><property name=\"selrefenLoadStages\" value=\"25,50,75,100\" />"
            + "<property name=\"selrefenLoadOnly\" value=\"true\" />";
        string trailer = "<property name=\"Class\" value=\"SelriTo.SmartFifth.EntitySmartFifthTrailer, SmartFifth\" /></entity_class>";
        // Each edit has null text, so it writes a new file, and the second mod exists only in the
        // edited copy.
        string log = Host.RunEdited(new (string, string, string)[]
            {
                ("RuleOrder/ModInfo.xml", null, "<xml><Name value=\"RuleOrder\" /></xml>"),
                ("RuleOrder/Config/vehicles.xml", null, "<vehicles><vehicle name=\"allRules\"><property name=\"selrefenNoStorage\" value=\"true\" />"
                    + rules + "</vehicle><vehicle name=\"noNoStorage\">" + rules + "</vehicle></vehicles>"),
                ("RuleOrder/Config/entityclasses.xml", null, "<entity_classes><entity_class name=\"allRules\">" + trailer
                    + "<entity_class name=\"noNoStorage\">" + trailer + "</entity_classes>"),
            },
            "spawn allRules 0 60 0", "spawn noNoStorage 10 60 0", "give resourceWood 5", "give ammoGasCan 5", "frames 2",
            "storage 2", "drop 0 0", "storage 3", "drop 0 0", "drop 0 1");
        // Trailer 2 refuses even wood with the no-storage text, so that rule is asked first.
        Assert.Contains("> drop 0 0\nLOG TOOLTIP This trailer has no storage. (sound ui_denied)\nrefused", log);
        // On trailer 3 the wood in slot 0 is refused by the tank rule, which names only gas cans.
        Assert.Contains("> drop 0 0\nLOG TOOLTIP This tanker does not take that. (sound ui_denied)\nrefused", log);
        // The gas can passes the tank rule and is refused by the conex rule. No load-rule text
        // appears, so the load rule comes last.
        Assert.Contains("> drop 0 1\nLOG TOOLTIP A conex flatbed carries its conex and no storage. (sound ui_denied)\nrefused", log);
        Assert.DoesNotContain("takes only logs", log);
    }
}

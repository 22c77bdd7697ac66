/*
 * Runs scripted sessions with each tank-type trailer and checks the log for its job: a gas tanker
 * fuels trucks in reach and refills a truck from the radial, a water tanker pumps in, pours out
 * and fills jars, a dry-bulk trailer plants seeds, and a log trailer fells trees into its load.
 * Each test builds one command list through Run, sends it to Host.Run, and searches the returned
 * log, using Host.State to pick out a numbered state dump of an entity. The last test covers the
 * refusals when there is nothing to work with.
 */
using Xunit;

// The tank trailers' jobs: a gas tanker fuels and fills up, a water tanker pumps and fills jars, a dry-bulk
// trailer plants, a log trailer cuts trees; the player stands beside the trailer (entity 2) at the origin.
public class TankTests
{
    /// <summary>
    /// Spawns the trailer at the origin as entity 2, puts the player 3 m across and 8 m behind it,
    /// and runs two frames before the test's own commands, so every test starts from the same
    /// settled scene; the whole log text comes back for the asserts.
    /// </summary>
    private static string Run(string trailer, params string[] commands)
    {
        return Host.Run(new[] { "spawn " + trailer + " 0 60 0", "player 3 60 -8", "frames 2" }.Concat(commands).ToArray());
    }

    /// <summary>
    /// Splitting on text gives one more piece than there are matches, so "a x b x" split on " x"
    /// gives three pieces and a count of 2.
    /// </summary>
    private static int Count(string log, string text) { return log.Split(text).Length - 1; }

    [Fact]
    public void GasTankerFuelsEnginesInReachAndFillsUpFromTheRadial()
    {
        // The truck at (6, 60, -4) becomes entity 3, about 7 m from the tanker; the one at (0, 60,
        // 14), entity 4, is 14 m away. The gas cans go into the tanker only after "commands 2", so
        // that listing shows fueling disabled; the second fuel order finds no new work, and the
        // third finds nothing in reach, until truck 4 is driven next to the tanker and refuels
        // itself from radial entry 201.
        string log = Run("vehicleSmartFifthGasTanker",
            "spawn vehiclePlainTruck 6 60 -4", "spawn vehiclePlainTruck 0 60 14", "frames 2", "commands 2",
            "give ammoGasCan 3000 2", "activate 2 selrefen_tank_fuel", "activate 2 selrefen_tank_fuel",
            "state 3", "state 4", "commands 4", "frames 30", "activate 2 selrefen_tank_fuel",
            "move 4 -4 60 6", "activate 4 drive", "frames 30", "radial", "radial 201", "state 4");
        Assert.Contains("  selrefen_tank_fuel (disabled)", log);
        // Cans trace as 3000 - 1250 = 1750 after truck 3, then 1750 - 1250 = 500 after truck 4;
        // each truck goes from 50 to 100 fuel for 1250 cans.
        Assert.Contains("LOG [SELREFEN Roadmaster] Gas tanker 2 fueled 1 vehicle(s) with 1250 gas cans.", log);
        // Exactly one such tooltip proves that the repeated fuel order did not fuel again.
        Assert.Equal(1, Count(log, "TOOLTIP Fueled 1 vehicle(s) with 1250 gas cans; 1750 cans left."));
        Assert.Contains("fuel 100.00 of 100.00", Host.State(log, 3));
        // The first state dump of truck 4, taken before it came into reach, still shows half fuel.
        Assert.Contains("fuel 50.00 of 100.00", Host.State(log, 4, 1));
        Assert.Contains("  selrefen_tank_fill_up (disabled)", log);
        Assert.Contains("TOOLTIP No vehicle nearby needs fuel. (sound ui_denied)", log);
        Assert.Contains("RADIAL 201 Fill up from a tanker", log);
        Assert.Contains("Gas tanker 2 filled up vehicle 4 with 1250 gas cans.", log);
        Assert.Contains("TOOLTIP Filled up with 1250 gas cans; 500 cans left in the tanker.", log);
        Assert.Contains("fuel 100.00 of 100.00", Host.State(log, 4, 2));
    }

    [Fact]
    public void WaterTankerPumpsInPoursOutLowestFirstFillsJarsAndKeepsItsLevel()
    {
        // Three full water cells of 19500 are placed, two right behind the tanker and one 30 m
        // out. After the first pump-in, two of them are reset, and the cell under (0, 60, -9) is
        // cleared to air, so the later pour has a lower cell to fill first.
        string log = Run("vehicleSmartFifthWaterTanker",
            "water 0 60 -9 19500", "water 1 60 -9 19500", "water 0 60 -30 19500",
            "activate 2 selrefen_tank_pump_in", "water 1 60 -9", "water 0 60 -30", "frames 30",
            "activate 2 selrefen_tank_pump_in", "block 0 59 -9 air", "frames 30",
            "activate 2 selrefen_tank_pump_out", "water 0 59 -9", "water 0 60 -9",
            "give drinkJarEmpty 5", "frames 30", "activate 2 selrefen_tank_fill_jars", "state 1",
            "save", "reload", "give drinkJarEmpty 1", "frames 30", "activate 2 selrefen_tank_fill_jars", "state 2");
        Assert.Contains("Water tanker 2 pumped in 2000 L.", log);
        Assert.Contains("TOOLTIP Pumped in 2000 liters; 2000 of 2000 liters in the tank.", log);
        Assert.Contains("water 1, 60, -9: 0", log);
        // The far cell is left untouched because the tank is already full.
        Assert.Contains("water 0, 60, -30: 19500", log);
        Assert.Contains("TOOLTIP The tank is full (2000 liters). (sound ui_denied)", log);
        Assert.Contains("TOOLTIP Pumped out 500 liters; 1500 liters left.", log);
        // 500 L poured gives 9750 in the lower cell, half of a full 19500 cell, and the cell above
        // stays empty because the lowest cell fills first.
        Assert.Contains("water 0, 59, -9: 9750", log);
        Assert.Contains("water 0, 60, -9: 0", log);
        // Each jar takes one litre: 1500 - 5 = 1495, then 1494 after the reload.
        Assert.Contains("TOOLTIP Filled 5 jars; 1495 liters left.", log);
        Assert.Contains("bag: drinkJarRiverWater x5", Host.State(log, 1));
        Assert.Contains("TOOLTIP Filled 1 jars; 1494 liters left.", log);
        // The level survives save and reload because it is kept in the named file, not only in
        // memory.
        Assert.Contains("tank level 1494 L (SELREFENRoadmasterTanks.txt)", Host.State(log, 2));
    }

    [Fact]
    public void DryBulkPlantsFreeFertilePlotsOutsideTraderAreasAndOthersClaims()
    {
        // The trader area and another player's claim are placed next to the trailer so that they
        // cover ground inside the 10 m reach. Of 30 seeds, 21 go into free plots; four cells are
        // reset afterwards to see which ones were planted.
        string log = Run("vehicleSmartFifthDryBulkTrailer",
            "trader -20 0 -20 -1 255 20", "claim 21 60 0 other", "give plantedCornSeed 30 2",
            "activate 2 selrefen_tank_plant", "block 0 60 10", "block 0 60 -10", "block 1 60 0", "block -1 60 0",
            "frames 30", "activate 2 selrefen_tank_plant", "state 2");
        Assert.Contains("Dry bulk tanker 2 planted 21 seeds within 10 m.", log);
        Assert.Contains("TOOLTIP Planted 21 seeds; 9 left.", log);
        Assert.Contains("block 0, 60, 10: plantedCorn1", log);
        Assert.Contains("block 0, 60, -10: plantedCorn1", log);
        // The cells 1 m to either side of the trailer stay air even though they are in reach.
        Assert.Contains("block 1, 60, 0: air", log);
        Assert.Contains("block -1, 60, 0: air", log);
        Assert.Contains("TOOLTIP No free fertile ground nearby. (sound ui_denied)", log);
        // The second plant order finds no free ground, so the bag keeps the 9 seeds that are left.
        Assert.Contains("bag: plantedCornSeed x9", Host.State(log, 2));
    }

    [Fact]
    public void LoggerSawsTreesInReachOneAfterAnotherUntilNoneIsLeft()
    {
        // The trees lie about 7.1 m, 11.3 m and 20 m from the trailer; only the first two are
        // within 15 m. The second cut order arrives while the first is still running.
        string log = Run("vehicleSmartFifthLogTrailer",
            "block 5 60 5 treePlain", "block -8 60 -8 treePlain", "block 20 60 0 treePlain",
            "activate 2 selrefen_log_cut", "frames 30", "activate 2 selrefen_log_cut", "frames 300",
            "block 5 60 5", "block -8 60 -8", "block 20 60 0", "state 2");
        Assert.Contains("TOOLTIP Cutting 2 trees within 15 m.", log);
        Assert.Contains("TOOLTIP This trailer is already cutting. (sound ui_denied)", log);
        // The chainsaw starts at the nearer tree first, so the order of the two sound lines in the
        // log checks the nearest-first order.
        Assert.True(log.IndexOf("SOUND chainsaw_fire_start at (5.50, 61.00, 5.50)") < log.IndexOf("SOUND chainsaw_fire_start at (-7.50, 61.00, -7.50)"));
        // Each tree gives 30 wood, so 2 trees give 60.
        Assert.Contains("Log trailer 2 cut 2 trees for 60 wood (selrefenLogCut).", log);
        Assert.Contains("TOOLTIP Done: 2 trees felled, 60 wood loaded, 60 on board.", log);
        Assert.Contains("block 5, 60, 5: air", log);
        Assert.Contains("block -8, 60, -8: air", log);
        Assert.Contains("block 20, 60, 0: treePlain", log);
        Assert.Contains("bag: resourceWood x60", Host.State(log, 2));
    }

    [Fact]
    public void LoggerStopsWhenTheLoadIsFull()
    {
        // Starting at 950 of a 1000 load, the first tree adds 30 (980) and the second only 20
        // (1000), hence "50 wood loaded"; the third tree, also 11.3 m away, is never reached and
        // stays standing.
        string log = Run("vehicleSmartFifthLogTrailer",
            "give resourceWood 950 2", "block 5 60 5 treePlain", "block -8 60 -8 treePlain", "block 8 60 -8 treePlain",
            "activate 2 selrefen_log_cut", "frames 400", "block 8 60 -8", "frames 30", "activate 2 selrefen_log_cut");
        Assert.Contains("TOOLTIP The load is full: 2 trees felled, 50 wood loaded, 1000 on board.", log);
        Assert.Contains("block 8, 60, -8: treePlain", log);
        Assert.Contains("TOOLTIP The load is already full. (sound ui_denied)", log);
    }

    [Fact]
    public void LoggerStopsWhenTheTrailerMoves()
    {
        // The tractor, entity 3, is backed under the trailer until the pair is captured, then
        // braked and left. After the cut starts and one tree is down, driving off moves the
        // trailer and stops the job.
        string log = Run("vehicleSmartFifthLogTrailer",
            "spawn vehicleSmartFifthTractor 0 60 8", "player 0 60 8", "activate 3 drive", "drive -0.3 0", "frames 60",
            "drive 0 0 brake", "frames 250", "exit", "player 3 60 -8",
            "block 5 60 5 treePlain", "block -8 60 -8 treePlain", "frames 2",
            "activate 2 selrefen_log_cut", "frames 200", "activate 3 drive", "drive 0.5 0", "frames 150");
        Assert.Contains("Captured pair", log);
        Assert.Contains("TOOLTIP Stopped: the trailer moved. 1 trees felled, 30 wood loaded.", log);
    }

    [Fact]
    public void EmptyTankNoWaterAndNoTreesAreRefused()
    {
        // The water tanker has never been filled and there is no water behind it, so pump out,
        // pump in and fill jars are all refused. A log trailer spawned 30 m away, entity 3, with
        // no trees near it, is refused too.
        string log = Run("vehicleSmartFifthWaterTanker",
            "activate 2 selrefen_tank_pump_out", "frames 30", "activate 2 selrefen_tank_pump_in",
            "give drinkJarEmpty 2", "frames 30", "activate 2 selrefen_tank_fill_jars", "state 1",
            "spawn vehicleSmartFifthLogTrailer 0 60 30", "player 3 60 22", "frames 30", "activate 3 selrefen_log_cut");
        // One empty-tank refusal comes from pumping out and one from filling jars.
        Assert.Equal(2, Count(log, "TOOLTIP The tank is empty. (sound ui_denied)"));
        Assert.Contains("TOOLTIP There is no water behind the tanker. (sound ui_denied)", log);
        // The refused fill leaves both empty jars in the player's bag.
        Assert.Contains("bag: drinkJarEmpty x2", Host.State(log, 1));
        Assert.Contains("TOOLTIP No trees within 15 m. (sound ui_denied)", log);
    }
}

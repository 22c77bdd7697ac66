/*
 * Runs four trailer jobs, chosen by a job property in the trailer's class: a gas tanker fuels
 * engines nearby, a water tanker pumps water in and out and fills jars, a dry bulk tanker plants
 * seeds, and a log trailer fells trees into its bag. The Can checks gate the client's prompts. Ask
 * and AskFillUp throttle presses and then either run HostDo directly on a server or send a
 * package, which Receive on the server turns into HostDo and a reply. Show displays each reply and
 * swaps jars. Water levels live per trailer id in a text file, and cut runs are stepped by Tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    // Jobs for the trailers of this kind: a gas tanker fuels nearby vehicles from
    // its gas cans, a water tanker pumps water in and out and fills jars, a dry
    // bulk tanker plants seeds and a log trailer cuts trees. The server decides;
    // the water level is kept per trailer in a file in the save.
    internal static class SmartFifthTanks
    {
        /// <summary>
        /// Keys in the vehicle class properties: the job name, and the water capacity in liters
        /// that JobOf parses.
        /// </summary>
        internal const string PropJob = "selrefenTankJob", PropLiters = "selrefenTankLiters";
        internal const string FuelCommand = "selrefen_tank_fuel", PumpInCommand = "selrefen_tank_pump_in";
        internal const string PumpOutCommand = "selrefen_tank_pump_out", FillJarsCommand = "selrefen_tank_fill_jars";
        internal const string FillUpCommand = "selrefen_tank_fill_up", PlantCommand = "selrefen_tank_plant";
        internal const string CutCommand = "selrefen_log_cut";
        /// <summary>
        /// JobOf trims and lowercases the property before caching, so these lowercase names are
        /// what every job test compares against.
        /// </summary>
        internal const string JobGas = "gas", JobWater = "water", JobDryBulk = "drybulk", JobLogger = "logger";
        /// <summary>
        /// Radii in meters from the trailer's origin; HoseReach is added to the trailer's measured
        /// tail to size the water search.
        /// </summary>
        private const float PlantReach = 10f, FuelReach = 10f, HoseReach = 4f;
        /// <summary>
        /// 19.5 mass per liter makes one full voxel of 19500 mass exactly 1000 liters. PourShare
        /// caps one pump-out pass at a quarter of capacity.
        /// </summary>
        private const float MassPerLiter = 19.5f, LitersPerJar = 1f, PourShare = 0.25f;
        /// <summary>
        /// MinMass, 195, is 10 liters; a scoop or pour of that mass or less is not applied.
        /// </summary>
        private const int FullVoxel = 19500, MinMass = 195, OverfullVoxel = 58500;
        /// <summary>
        /// The level file sits in the current save directory; the gas can is looked up by this item
        /// name.
        /// </summary>
        private const string FileName = "SELREFENRoadmasterTanks.txt", GasCan = "ammoGasCan";
        private const string JarEmpty = "drinkJarEmpty", JarMurky = "drinkJarRiverWater";

        /// <summary>
        /// Caches keyed by entity class, filled on the first JobOf or TailOf call for a class and
        /// never cleared.
        /// </summary>
        private static readonly Dictionary<int, string> jobByClass = new Dictionary<int, string>();
        private static readonly Dictionary<int, float> litersByClass = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> tailByClass = new Dictionary<int, float>();
        /// <summary>
        /// Water level in liters per trailer entity id. EnsureLoaded fills it from the save file,
        /// and SetLevel writes it back.
        /// </summary>
        private static readonly Dictionary<int, float> liters = new Dictionary<int, float>();
        /// <summary>
        /// Scratch lists shared by every call and cleared before each use, so a call must finish
        /// with them before the next one starts.
        /// </summary>
        private static readonly List<Entity> nearby = new List<Entity>();
        private static readonly List<CollectWaterUtils.WaterPoint> points = new List<CollectWaterUtils.WaterPoint>();
        /// <summary>
        /// loadedWorld and loadedFor record which world and which file the liters table was read
        /// for. Once Disable sets disabled, every entry point returns early.
        /// </summary>
        private static World loadedWorld; private static string loadedFor; private static bool disabled;
        /// <summary>
        /// One throttle shared by Ask and AskFillUp: any press blocks both kinds of request for
        /// half a second.
        /// </summary>
        private static float nextAsk;
        /// <summary>
        /// Result of GasTankerFor, valid only for the frame and vehicle id stored beside it.
        /// </summary>
        private static EntitySmartFifthTrailer fillTanker;
        private static int fillFrame = -1;
        private static int fillVehicle = -1;

        // A log trailer's own sawing: the felled wood goes straight to the bag.
        // Each run keeps its candidate trees here and is stepped from Tick.
        private const float CutReach = 15f, CutEvery = 2.5f, SawTime = 1.2f;
        /// <summary>
        /// Both the drop name WoodOf sums and the item Fell puts in the bag.
        /// </summary>
        private const string WoodItem = "resourceWood";
        /// <summary>
        /// Running cuts keyed by trailer entity id, so a trailer has at most one run at a time.
        /// </summary>
        private static readonly Dictionary<int, CutRun> cutting = new Dictionary<int, CutRun>();

        /// <summary>
        /// Felled and Wood count the run's results for the log and the reply. Full is the load that
        /// ends the run, and Next is the time of the next step. Sawing marks that Current has been
        /// sawn but not yet felled, and Trees holds the candidates, nearest first.
        /// </summary>
        private sealed class CutRun
        {
            internal int TrailerId, PlayerId, Felled, Wood, Full;
            internal float Next;
            internal bool Sawing;
            internal Vector3i Current;
            internal readonly List<Vector3i> Trees = new List<Vector3i>();
        }

        /// <summary>
        /// Can be null; IsServer treats a missing manager as a server, so a game without one runs
        /// everything locally.
        /// </summary>
        private static ConnectionManager Net { get { return SingletonMonoBehaviour<ConnectionManager>.Instance; } }
        private static bool IsServer() { return Net == null || Net.IsServer; }

        /// <summary>
        /// The first call for a class reads the properties and caches both the job and the
        /// capacity. A missing, unparseable or non-positive capacity falls back to 30000 L, and a
        /// job of "  Water " is cached as "water". When properties are null, nothing is cached and
        /// the next call tries again.
        /// </summary>
        internal static string JobOf(EntityVehicle vehicle)
        {
            if (disabled || !(vehicle is EntitySmartFifthTrailer)) return null;
            string cached;
            if (jobByClass.TryGetValue(vehicle.entityClass, out cached)) return cached;
            DynamicProperties properties = vehicle.vehicle != null ? vehicle.vehicle.Properties : null;
            if (properties == null) return null;
            string job = properties != null ? properties.GetString(PropJob) : null;
            job = string.IsNullOrEmpty(job) ? null : job.Trim().ToLowerInvariant();
            float liter;
            litersByClass[vehicle.entityClass] = properties != null && float.TryParse(properties.GetString(PropLiters),
                NumberStyles.Float, CultureInfo.InvariantCulture, out liter) && liter > 0f ? liter : 30000f;
            jobByClass[vehicle.entityClass] = job;
            return job;
        }

        /// <summary>
        /// JobOf is called only for its side effect of filling litersByClass; the 30000 fallback
        /// covers a class whose properties were null.
        /// </summary>
        private static float CapacityOf(EntityVehicle vehicle)
        {
            JobOf(vehicle);
            float liter;
            return litersByClass.TryGetValue(vehicle.entityClass, out liter) ? liter : 30000f;
        }

        // How far the trailer reaches behind its own origin, measured from its
        // solid box colliders; cached per class.
        private static float TailOf(EntitySmartFifthTrailer trailer)
        {
            float cached;
            if (tailByClass.TryGetValue(trailer.entityClass, out cached)) return cached;
            // Six meters is used when there is no transform or body, or when no solid box reaches
            // more than a meter behind the origin.
            float tail = 6f;
            Transform tf = trailer.PhysicsTransform;
            if (tf != null && trailer.vehicleRB != null)
            {
                float rearmost = 0f;
                foreach (BoxCollider box in trailer.vehicleRB.GetComponentsInChildren<BoxCollider>(true))
                {
                    if (box == null || box.isTrigger) continue;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        // The corner index's bits pick the sign on each axis: bit 0 for x, bit 1
                        // for y and bit 2 for z, giving all eight corners of a unit box.
                        Vector3 local = new Vector3((corner & 1) == 0 ? -0.5f : 0.5f, (corner & 2) == 0 ? -0.5f : 0.5f,
                            (corner & 4) == 0 ? -0.5f : 0.5f);
                        // Each corner goes from the box's local space to world space and then into
                        // the trailer's local space. The most negative z is the rearmost point,
                        // and starting at 0 keeps only points behind the origin.
                        rearmost = Mathf.Min(rearmost, tf.InverseTransformPoint(box.transform.TransformPoint(
                            box.center + Vector3.Scale(box.size, local))).z);
                    }
                }
                // A rearmost corner at z = -7.2 gives a tail of 7.2 m; one at -0.8 leaves the 6 m
                // default.
                if (rearmost < -1f) tail = -rearmost;
            }
            tailByClass[trailer.entityClass] = tail;
            return tail;
        }

        private static bool OnFoot(EntityPlayerLocal player)
        {
            // On foot means not attached to any entity, so a seated player gets no tanker prompts.
            return player != null && player.AttachedToEntity == null;
        }

        private static bool Still(EntitySmartFifthTrailer trailer)
        {
            // Under 0.5 m/s counts as standing. A trailer without a rigidbody counts as moving
            // here, unlike VehicleStill.
            return trailer != null && trailer.vehicleRB != null && trailer.vehicleRB.velocity.magnitude < 0.5f;
        }

        // Who may take: anyone when the tanker is not locked for him, otherwise
        // only the members of the owner's party.
        internal static bool MayUse(EntitySmartFifthTrailer tanker, EntityPlayerLocal player)
        {
            if (tanker == null || player == null) return false;
            if (!tanker.IsLockedForLocalPlayer(player)) return true;

            // A locked tanker is open only when the owner's persistent data resolves to an entity
            // id of 0 or more that the player's party contains. With no owner id, no data or no
            // party, the answer is false.
            PlatformUserIdentifierAbs id = tanker.vehicle != null ? tanker.vehicle.OwnerId : null;
            PersistentPlayerData owner = id != null && GameManager.Instance.persistentPlayers != null
                ? GameManager.Instance.persistentPlayers.GetPlayerData(id) : null;
            return owner != null && owner.EntityId >= 0 && player.Party != null && player.Party.ContainsMember(owner.EntityId);
        }

        private static bool HasGas(EntitySmartFifthTrailer tanker)
        {
            // Counts gas cans across the whole bag; the item is looked up by name on each call.
            return tanker != null && tanker.bag != null
                   && tanker.bag.GetItemCount(ItemClass.GetItem(GasCan, false), -1, -1, true) > 0;
        }

        // Popup preview only; the server takes the true container and replies with the count.
        internal static bool CanFuel(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            // The server repeats the gas check in Fuel, so this only decides whether the prompt
            // shows.
            return !disabled && JobOf(trailer) == JobGas && OnFoot(player) && Still(trailer) && HasGas(trailer)
                   && MayUse(trailer, player);
        }

        internal static bool CanPump(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            return !disabled && JobOf(trailer) == JobWater && OnFoot(player) && Still(trailer) && MayUse(trailer, player);
        }

        internal static bool CanFillJars(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            // Unlike pumping, filling jars does not require the trailer to stand still, but the
            // player must carry at least one empty jar.
            return !disabled && JobOf(trailer) == JobWater && OnFoot(player) && EmptyJars(player) > 0 && MayUse(trailer, player);
        }

        private static Block SeedBlockOf(ItemStack stack)
        {
            // A seed here is any stack whose item places a growing-plant block; any other stack
            // yields null.
            ItemClassBlock itemBlock = stack != null && !stack.IsEmpty() && stack.itemValue != null
                ? stack.itemValue.ItemClass as ItemClassBlock : null;
            Block block = itemBlock != null ? itemBlock.GetBlock() : null;
            return block as BlockPlantGrowing;
        }

        private static int SeedCount(EntitySmartFifthTrailer trailer)
        {
            // Sums the counts of all seed stacks of every kind; an empty or missing bag gives 0.
            if (trailer == null || trailer.bag == null) return 0;
            int count = 0;
            foreach (ItemStack stack in trailer.bag.GetSlots())
                if (SeedBlockOf(stack) != null) count += stack.count;
            return count;
        }

        internal static bool CanPlant(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            return !disabled && JobOf(trailer) == JobDryBulk && OnFoot(player) && Still(trailer)
                   && SeedCount(trailer) > 0 && MayUse(trailer, player);
        }

        // A farmer's seed belt: every fertile plot of open ground within reach,
        // nearest first, while a seed is left in the tanker.
        private static NetPackageSelrefenRoadmasterTank Plant(EntitySmartFifthTrailer trailer, int playerId)
        {
            World world = GameManager.Instance.World;
            if (SeedCount(trailer) <= 0)
                return Answer(trailer.entityId, "selrefenTankNoSeedsDenied", 0, 0, 0, 0);

            // The planting player's persistent data, used for the land-claim test; null when it
            // can't be found.
            PersistentPlayerData owner = GameManager.Instance.persistentPlayers != null
                ? GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(playerId) : null;
            // While this is true, plots inside a trader area are skipped.
            bool respectClaims = true;
            Vector3i centre = World.worldToBlockPos(trailer.position);
            // A reach of 10 gives a 21 by 21 square of columns, trimmed to a circle by the
            // distance test below.
            int range = Mathf.CeilToInt(PlantReach);
            List<KeyValuePair<float, Vector3i>> plots = new List<KeyValuePair<float, Vector3i>>();
            for (int x = -range; x <= range; x++)
                for (int z = -range; z <= range; z++)
                {
                    float distanceSq = x * x + z * z;
                    if (distanceSq > PlantReach * PlantReach) continue;
                    // Each column is searched from four blocks below to three above the trailer's
                    // block height.
                    for (int dy = -4; dy <= 3; dy++)
                    {
                        Vector3i at = new Vector3i(centre.x + x, centre.y + dy, centre.z + z);
                        // A plot is an air cell whose block below is non-air ground with a fertile
                        // material.
                        if (!world.GetBlock(at).isair) continue;
                        BlockValue earth = world.GetBlock(at - Vector3i.up);
                        if (earth.isair || earth.Block == null || earth.Block.blockMaterial == null
                            || earth.Block.blockMaterial.FertileLevel <= 0) continue;
                        if (respectClaims && world.IsWithinTraderArea(at)) continue;
                        // Cells on land claimed by someone other than the planting player are
                        // skipped.
                        if (world.GetLandClaimOwner(at, owner) == EnumLandClaimOwner.Other) continue;
                        // Sort key is the squared distance including height. For example, x=3,
                        // z=4, dy=-1 gives 26.
                        plots.Add(new KeyValuePair<float, Vector3i>(distanceSq + dy * dy, at));
                    }
                }
            // Nearest first, so with too few seeds the closest plots get planted.
            plots.Sort((a, b) => a.Key.CompareTo(b.Key));

            int planted = 0;
            for (int i = 0; i < plots.Count; i++)
            {
                ItemStack seed = null;
                Block block = null;
                // The slots are rescanned for each plot because the previous seed may have emptied
                // its stack; the first seed stack in slot order is used.
                ItemStack[] slots = trailer.bag.GetSlots();
                for (int s = 0; s < slots.Length && seed == null; s++)
                {
                    ItemStack stack = slots[s];
                    block = SeedBlockOf(stack);
                    if (block != null) seed = stack;
                }
                if (seed == null) break;
                // The block value to place comes from the seed item's own value.
                BlockValue bv = ((ItemClassBlock)seed.itemValue.ItemClass).GetBlockValueFromItemValue(seed.itemValue);
                // The block's own say too.
                if (!block.CanPlaceBlockAt(world, 0, plots[i].Value, bv)) continue;
                ItemValue one = seed.itemValue.Clone();
                // One seed is taken before placing; if the bag gives back anything but exactly
                // one, planting stops.
                if (trailer.bag.DecItem(one, 1, false, null) != 1) break;
                world.SetBlockRPC(plots[i].Value, bv);
                planted++;
            }
            // The bag is marked modified only when something was planted. The reply carries the
            // count planted and the seeds left.
            if (planted > 0)
            {
                trailer.SetBagModified();
                Debug.Log("[SELREFEN Roadmaster] Dry bulk tanker " + trailer.entityId + " planted " + planted
                          + " seeds within " + PlantReach + " m.");
                return Answer(trailer.entityId, "selrefenTankPlanted", planted, SeedCount(trailer), 0, 0);
            }
            // Seeds were present, but no plot passed every test.
            return Answer(trailer.entityId, "selrefenTankNoPlotsDenied", 0, 0, 0, 0);
        }

        // What the block's wood drops on a fall pay ON AVERAGE: min..max times
        // the chance of the drop.
        private static int WoodOf(Block block)
        {
            // No drop table, or no entries for the Fall event, counts as no wood.
            if (block == null || block.itemsToDrop == null) return 0;
            List<Block.SItemDropProb> drops;
            if (!block.itemsToDrop.TryGetValue(EnumDropEvent.Fall, out drops) || drops == null) return 0;
            float wood = 0f;
            for (int i = 0; i < drops.Count; i++)
                if (drops[i].name == WoodItem)
                    wood += (drops[i].minCount + drops[i].maxCount) * 0.5f * (drops[i].prob > 0f ? Mathf.Min(1f, drops[i].prob) : 1f);
            return Mathf.RoundToInt(wood);
        }

        // A finished, standing tree of any species that yields wood.
        private static bool IsTree(BlockValue bv)
        {
            // Child cells of a multi-block model are rejected, so each tree is taken at its parent
            // block only.
            if (bv.isair || bv.ischild || !(bv.Block is BlockModelTree)) return false;
            BlockPlantGrowing plant = bv.Block as BlockPlantGrowing;
            if (plant != null && !plant.nextPlant.isair) return false; // a sapling, growing up
            // A tree counts only if it is not destroyed by damage and its fall drops yield at
            // least one wood on average.
            return bv.damage < bv.Block.MaxDamage && WoodOf(bv.Block) > 0;
        }

        private static int FullLoad(EntitySmartFifthTrailer trailer)
        {
            SmartFifthLoads.Spec spec = SmartFifthLoads.SpecOf(trailer);
            // The last stage of the trailer's load spec is a full load; without a spec, or with no
            // stages, 18000 is used.
            if (spec == null || spec.Stages == null || spec.Stages.Length == 0) return 18000;
            return spec.Stages[spec.Stages.Length - 1];
        }

        // The load as the trailer's own load spec counts it.
        private static int WoodOnBoard(EntitySmartFifthTrailer trailer)
        {
            SmartFifthLoads.Spec spec = SmartFifthLoads.SpecOf(trailer);
            if (spec == null) return 0;
            // With no load spec the trailer counts as holding no wood.
            return SmartFifthLoads.Count(trailer, spec);
        }

        internal static bool CanCut(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            // Same gates as the other jobs, with no bag check; a full bag is refused by StartCut
            // on the server.
            return !disabled && JobOf(trailer) == JobLogger && OnFoot(player) && Still(trailer) && MayUse(trailer, player);
        }

        private static NetPackageSelrefenRoadmasterTank StartCut(EntitySmartFifthTrailer trailer, int playerId)
        {
            // A second cut on a trailer already cutting is refused.
            if (cutting.ContainsKey(trailer.entityId))
                return Answer(trailer.entityId, "selrefenLogBusyDenied", 0, 0, 0, 0);
            int full = FullLoad(trailer);
            // A trailer already at its full load is refused before any search.
            if (WoodOnBoard(trailer) >= full)
                return Answer(trailer.entityId, "selrefenLogFullDenied", 0, 0, 0, 0);

            World world = GameManager.Instance.World;
            PersistentPlayerData owner = GameManager.Instance.persistentPlayers != null
                ? GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(playerId) : null;
            // While this is true, trees inside a trader area are skipped.
            bool respectClaims = true;
            Vector3i centre = World.worldToBlockPos(trailer.position);
            // The run works the stand tree by tree, nearest first, until the bag is full.
            int range = Mathf.CeilToInt(CutReach);
            List<KeyValuePair<float, Vector3i>> plots = new List<KeyValuePair<float, Vector3i>>();
            for (int x = -range; x <= range; x++)
                for (int z = -range; z <= range; z++)
                {
                    float distanceSq = x * x + z * z;
                    if (distanceSq > CutReach * CutReach) continue;
                    // The height band is taller than for planting: eight blocks below to ten above
                    // the trailer's block.
                    for (int dy = -8; dy <= 10; dy++)
                    {
                        Vector3i at = new Vector3i(centre.x + x, centre.y + dy, centre.z + z);
                        if (!IsTree(world.GetBlock(at))) continue;
                        if (respectClaims && world.IsWithinTraderArea(at)) continue;
                        // Trees on land claimed by someone other than the cutting player are
                        // skipped.
                        if (world.GetLandClaimOwner(at, owner) == EnumLandClaimOwner.Other) continue;
                        // The key is only the horizontal squared distance, so trees at equal
                        // distance keep no set order by height.
                        plots.Add(new KeyValuePair<float, Vector3i>(distanceSq, at));
                    }
                }
            if (plots.Count == 0)
                return Answer(trailer.entityId, "selrefenLogNoTreesDenied", Mathf.RoundToInt(CutReach), 0, 0, 0);
            plots.Sort((a, b) => a.Key.CompareTo(b.Key));

            // The first step comes half a second after the start. The run's trees are copied in
            // nearest-first order.
            CutRun run = new CutRun { TrailerId = trailer.entityId, PlayerId = playerId, Full = full,
                Next = Time.time + 0.5f };
            for (int i = 0; i < plots.Count; i++) run.Trees.Add(plots[i].Value);
            cutting[trailer.entityId] = run;
            Debug.Log("[SELREFEN Roadmaster] Log trailer " + trailer.entityId + " cutting " + plots.Count + " trees within " + CutReach + " m.");
            // The reply carries the number of candidate trees and the reach.
            return Answer(trailer.entityId, "selrefenLogCutting", plots.Count, Mathf.RoundToInt(CutReach), 0, 0);
        }

        // One step of every running cut: the next tree is sawn, then felled and
        // its wood put in the bag, until the stand or the bag says stop.
        internal static void Tick()
        {
            // Runs only on the server, and only while at least one cut is active.
            if (disabled || cutting.Count == 0 || !IsServer()) return;
            try
            {
                World world = GameManager.Instance != null ? GameManager.Instance.World : null;
                // With no world, every run is dropped without a message.
                if (world == null) { cutting.Clear(); return; }
                // Finished runs are collected and removed after the loop, since removing from the
                // dictionary inside the foreach would break the enumeration.
                List<int> closed = null;
                foreach (KeyValuePair<int, CutRun> pair in cutting)
                {
                    CutRun run = pair.Value;
                    if (Time.time < run.Next) continue;
                    // Two moments a tree: the saw starts, then - sawn - the fell
                    // and the bag.
                    run.Next = Time.time + CutEvery;
                    EntitySmartFifthTrailer trailer = world.GetEntity(run.TrailerId) as EntitySmartFifthTrailer;
                    string end = null;
                    // An empty end marks a trailer that is gone; the run is logged and closed, but
                    // no message is sent. The checks go in order: trailer gone, trailer moving,
                    // bag full, then fell the sawn tree or saw the next one.
                    if (trailer == null || trailer.IsDead() || trailer.bag == null) end = string.Empty;
                    else if (!Still(trailer)) end = "selrefenLogStopped";
                    else if (WoodOnBoard(trailer) >= run.Full) end = "selrefenLogFull";
                    else if (run.Sawing)
                    {
                        Fell(world, trailer, run);
                        // After a fell, the next saw comes 2.5 - 1.2 = 1.3 s later. A tree sawn at
                        // t falls at t+1.2, and the next saw starts at t+2.5.
                        run.Next = Time.time + CutEvery - SawTime;
                        // An empty queue after a fell ends the run, reported as full or done
                        // depending on the load.
                        if (run.Trees.Count == 0) end = WoodOnBoard(trailer) >= run.Full ? "selrefenLogFull" : "selrefenLogCut";
                    }
                    else if (!Saw(world, run)) end = WoodOnBoard(trailer) >= run.Full ? "selrefenLogFull" : "selrefenLogCut";
                    else run.Next = Time.time + SawTime;
                    if (end == null) continue;
                    (closed ?? (closed = new List<int>())).Add(pair.Key);
                    Debug.Log("[SELREFEN Roadmaster] Log trailer " + run.TrailerId + " cut " + run.Felled
                              + " trees for " + run.Wood + " wood (" + (end.Length > 0 ? end : "trailer gone") + ").");
                    // The player gets the trees felled, the wood gained and the current load.
                    if (end.Length > 0)
                        Tell(run.PlayerId, Answer(run.TrailerId, end, run.Felled, run.Wood,
                            trailer != null ? WoodOnBoard(trailer) : 0, 0));
                }
                for (int i = 0; closed != null && i < closed.Count; i++) cutting.Remove(closed[i]);
            }
            catch (Exception exception) { cutting.Clear(); Disable(exception); }
        }

        // The nearest tree still standing, with the chainsaw sound. False when
        // no tree is left.
        private static bool Saw(World world, CutRun run)
        {
            // Candidates are popped from the front, and any that is no longer a standing tree is
            // skipped, since it may have fallen or been cut since the search.
            while (run.Trees.Count > 0)
            {
                Vector3i at = run.Trees[0];
                run.Trees.RemoveAt(0);
                if (!IsTree(world.GetBlock(at))) continue;
                // The saw sounds are played one block above the tree's base cell, centred in the
                // column.
                Vector3 spot = new Vector3(at.x + 0.5f, at.y + 1f, at.z + 0.5f);
                Audio.Manager.BroadcastPlay(spot, "chainsaw_fire_start", 0f);
                Audio.Manager.BroadcastPlay(spot, "chainsaw_fire_rev", 0f);
                run.Current = at;
                run.Sawing = true;
                return true;
            }
            return false;
        }

        // Sawn: the tree's wood goes into the bag, as much as still fits, and
        // the tree falls.
        private static void Fell(World world, EntitySmartFifthTrailer trailer, CutRun run)
        {
            // Sawing is cleared first, so each early return still leaves the run ready to saw the
            // next tree.
            run.Sawing = false;
            Vector3i at = run.Current;
            BlockValue bv = world.GetBlock(at);
            if (!IsTree(bv)) return;
            // The wood is the tree's average yield, capped by the room left. With a yield of 3,
            // Full 18000 and 17999 on board, only 1 is added.
            int amount = Mathf.Min(WoodOf(bv.Block), run.Full - WoodOnBoard(trailer));
            if (amount <= 0) return;

            // Measured, not booked: the count IS the wood that fits, never the
            // block's full volume when only part of the stack got on.
            int boardBefore = WoodOnBoard(trailer);
            trailer.bag.AddItem(new ItemStack(ItemClass.GetItem(WoodItem, false), amount));
            // The gain is read back from the load count, so only the wood that actually got on is
            // counted.
            int got = WoodOnBoard(trailer) - boardBefore;
            // Clearing the queue makes Tick's empty-queue check end the run after this step.
            if (got <= 0) { run.Trees.Clear(); return; } // the bag is full - the end check says so

            trailer.SetBagModified();
            // If the tree can't start its fall, the block is simply set to air.
            if (!((BlockModelTree)bv.Block).startToFall(world, 0, at, bv, trailer.entityId))
                world.SetBlockRPC(at, BlockValue.Air);
            run.Felled++;
            run.Wood += got;
        }

        /// <summary>
        /// The host's own player gets the reply shown at once; any other player id of 0 or more is
        /// sent the package.
        /// </summary>
        private static void Tell(int playerId, NetPackageSelrefenRoadmasterTank reply)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal local = world != null ? world.GetPrimaryPlayer() : null;
            if (local != null && local.entityId == playerId) { Show(reply, local); return; }
            if (playerId >= 0 && Net != null)
                Net.SendPackage(reply, false, playerId, -1, -1, null, 192, false);
        }

        // A vehicle with an engine and room in its tank; never a trailer of this kind.
        private static bool NeedsGas(EntityVehicle vehicle)
        {
            // Dead vehicles and trailers of this kind never take gas, and a tank less than 0.02
            // short of full counts as full.
            Vehicle machine = vehicle != null && !vehicle.IsDead() ? vehicle.GetVehicle() : null;
            return machine != null && !(vehicle is EntitySmartFifthTrailer)
                && machine.HasEnginePart()
                && machine.GetMaxFuelLevel() - machine.GetFuelLevel() > 0.02f;
        }

        private static bool VehicleStill(EntityVehicle vehicle)
        {
            // Unlike Still, a vehicle without a rigidbody counts as standing.
            return vehicle != null && (vehicle.vehicleRB == null || vehicle.vehicleRB.velocity.magnitude < 0.5f);
        }

        // The nearest usable gas tanker with gas cans in it beside the vehicle.
        // Cached for the frame, so the prompt and the press agree.
        internal static EntitySmartFifthTrailer GasTankerFor(EntityVehicle vehicle, EntityPlayerLocal player)
        {
            if (vehicle == null) return null;
            // A second call in the same frame for the same vehicle returns the stored tanker, so
            // the prompt and the press see the same one.
            if (fillFrame == Time.frameCount && fillVehicle == vehicle.entityId) return fillTanker;
            fillFrame = Time.frameCount;
            fillVehicle = vehicle.entityId;
            fillTanker = null;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null) return null;
            nearby.Clear();
            world.GetEntitiesInBounds(typeof(EntitySmartFifthTrailer),
                new Bounds(vehicle.position, Vector3.one * (FuelReach * 2f)), nearby);
            float nearest = float.MaxValue;
            for (int i = 0; i < nearby.Count; i++)
            {
                EntitySmartFifthTrailer tanker = nearby[i] as EntitySmartFifthTrailer;
                if (tanker == null || tanker == vehicle || tanker.IsDead()) continue;
                if (JobOf(tanker) != JobGas || !HasGas(tanker) || !MayUse(tanker, player)) continue;
                float distance = (tanker.position - vehicle.position).magnitude;
                // Only a strictly nearer tanker replaces the current one, so on a tie the first
                // one found is kept.
                if (!(distance <= FuelReach) || distance >= nearest) continue;
                nearest = distance;
                fillTanker = tanker;
            }
            return fillTanker;
        }

        internal static bool CanFillUp(EntityVehicle vehicle, EntityPlayerLocal player)
        {
            // Needs a vehicle with room in its tank that is standing still, plus a usable gas
            // tanker in reach.
            return !disabled && player != null && NeedsGas(vehicle) && VehicleStill(vehicle)
                   && GasTankerFor(vehicle, player) != null;
        }

        // The vehicle the player sits in, if a gas tanker close by can fill it up.
        internal static EntityVehicle SeatedFillUpVehicle(EntityPlayerLocal player)
        {
            // Only the entity the player is attached to is considered, and only if it is a
            // vehicle.
            EntityVehicle vehicle = player != null ? player.AttachedToEntity as EntityVehicle : null;
            return vehicle != null && CanFillUp(vehicle, player) ? vehicle : null;
        }

        internal static void AskFillUp(EntityVehicle vehicle, EntityPlayerLocal player)
        {
            try
            {
                // The throttle is read before anything else, so a press within 0.5 s of any
                // earlier request does nothing.
                if (disabled || vehicle == null || player == null || Time.time < nextAsk) return;
                nextAsk = Time.time + 0.5f;
                EntitySmartFifthTrailer tanker = GasTankerFor(vehicle, player);
                if (tanker == null) return;
                // A server fills up at once and shows the reply; a client sends the tanker and
                // vehicle ids to the server.
                if (IsServer()) Show(FillUp(tanker, vehicle.entityId), player);
                else Net.SendToServer(NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterTank>()
                    .Setup(NetPackageSelrefenRoadmasterTank.OpFillUp, tanker.entityId, vehicle.entityId));
            }
            catch (Exception exception) { Disable(exception); }
        }

        // Gas cans out of the tanker into the one vehicle, as many as its tank
        // still takes.
        private static NetPackageSelrefenRoadmasterTank FillUp(EntitySmartFifthTrailer tanker, int vehicleId)
        {
            // The server checks everything again: gas in the bag, the vehicle within 11 m (one
            // meter of slack over the prompt's reach), and room in its tank.
            World world = GameManager.Instance.World;
            ItemValue gasCan = ItemClass.GetItem(GasCan, false);
            EntityVehicle vehicle = world.GetEntity(vehicleId) as EntityVehicle;
            if (!HasGas(tanker)) return Answer(tanker.entityId, "selrefenTankNoGasDenied", 0, 0, 0, 0);
            if (vehicle == null || (vehicle.position - tanker.position).magnitude > FuelReach + 1f)
                return Answer(tanker.entityId, "selrefenTankTooFarDenied", 0, 0, 0, 0);
            if (!NeedsGas(vehicle))
                return Answer(tanker.entityId, "selrefenTankAlreadyFullDenied", 0, 0, 0, 0);

            Vehicle machine = vehicle.GetVehicle();
            // A full unit of fuel level is 25 cans. A shortfall of 0.37 asks for ceil(9.25) = 10
            // cans, and the bag may give fewer.
            int want = Mathf.CeilToInt((machine.GetMaxFuelLevel() - machine.GetFuelLevel()) * 25f);
            int cans = tanker.bag.DecItem(gasCan, want, false, null);
            if (cans <= 0) return Answer(tanker.entityId, "selrefenTankNoGasDenied", 0, 0, 0, 0);

            // Fuel added is cans/25, so 10 cans add 0.4.
            machine.AddFuel(cans / 25f);
            vehicle.SendSyncData(4);
            tanker.SetBagModified();
            Debug.Log("[SELREFEN Roadmaster] Gas tanker " + tanker.entityId + " filled up vehicle " + vehicleId
                      + " with " + cans + " gas cans.");
            // The reply carries the cans used and the cans left in the tanker.
            return Answer(tanker.entityId, "selrefenTankFilledUp", cans,
                tanker.bag.GetItemCount(gasCan, -1, -1, true), 0, 0);
        }

        private static XUiM_PlayerInventory InventoryOf(EntityPlayerLocal player)
        {
            // The local player's inventory model, or null when the player has no UI.
            LocalPlayerUI ui = player != null ? LocalPlayerUI.GetUIForPlayer(player) : null;
            return ui != null && ui.xui != null ? ui.xui.PlayerInventory : null;
        }

        private static int EmptyJars(EntityPlayerLocal player)
        {
            XUiM_PlayerInventory inventory = InventoryOf(player);
            return inventory != null ? inventory.GetItemCount(ItemClass.GetItem(JarEmpty, false)) : 0;
        }

        internal static void Ask(EntitySmartFifthTrailer trailer, EntityPlayerLocal player, byte op)
        {
            try
            {
                if (disabled || trailer == null || player == null || Time.time < nextAsk) return;
                nextAsk = Time.time + 0.5f;
                // Only a fill-jars request counts empty jars; the server pours at most this many.
                int jars = op == NetPackageSelrefenRoadmasterTank.OpFillJars ? EmptyJars(player) : 0;
                if (IsServer())
                {
                    // HostDo returns null when the op doesn't match the trailer's job, and then
                    // nothing is shown.
                    NetPackageSelrefenRoadmasterTank done = HostDo(op, trailer, player.entityId, jars);
                    if (done != null) Show(done, player);
                }
                else Net.SendToServer(NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterTank>()
                    .Setup(op, trailer.entityId, jars));
            }
            catch (Exception exception) { Disable(exception); }
        }

        internal static void Receive(NetPackageSelrefenRoadmasterTank p, bool server, int senderId)
        {
            try
            {
                if (disabled) return;
                World world = GameManager.Instance != null ? GameManager.Instance.World : null;
                // On the server, any non-reply op is handled; on a client, only replies are. Every
                // other combination is dropped.
                if (server && p.Op != NetPackageSelrefenRoadmasterTank.OpReply)
                {
                    EntitySmartFifthTrailer trailer = world != null ? world.GetEntity(p.TrailerId) as EntitySmartFifthTrailer : null;
                    // The sender's id stands in as the player for claims and replies; a trailer
                    // that can't be found gets no reply.
                    NetPackageSelrefenRoadmasterTank done = trailer != null ? HostDo(p.Op, trailer, senderId, p.Count) : null;
                    // Replies go only to sender ids of 0 or more.
                    if (done != null && senderId >= 0)
                        Net.SendPackage(done, false, senderId, -1, -1, null, 192, false);
                }
                else if (!server && p.Op == NetPackageSelrefenRoadmasterTank.OpReply) Show(p, world != null ? world.GetPrimaryPlayer() : null);
            }
            catch (Exception exception) { Disable(exception); }
        }

        private static void Show(NetPackageSelrefenRoadmasterTank p, EntityPlayerLocal player)
        {
            if (player == null) return;
            // Jars granted by the server: empty ones out of the inventory, full ones in.
            XUiM_PlayerInventory inventory = p.Count > 0 ? InventoryOf(player) : null;
            if (inventory != null)
            {
                ItemValue empty = ItemClass.GetItem(JarEmpty, false);
                ItemValue full = ItemClass.GetItem(JarMurky, false);
                // The move is capped by the empty jars held now: a grant of 5 with only 3 empties
                // left moves 3.
                int moved = Mathf.Min(p.Count, inventory.GetItemCount(empty));
                if (moved > 0)
                {
                    // The empties are removed before the full jars are added, which can free the
                    // slots they need.
                    inventory.RemoveItems(new[] { new ItemStack(empty, moved) }, 1, null);
                    ItemStack stack = new ItemStack(full, moved);
                    // What the inventory can't take is dropped at the player's feet.
                    if (!inventory.AddItem(stack) && stack.count > 0)
                        GameManager.Instance.ItemDropServer(stack, player.GetPosition() + Vector3.up, Vector3.zero,
                            player.entityId, 60f, false);
                }
            }
            string text = Localization.Get(p.Key, false);
            // Arguments A, B and C fill the localized text; if the text's format is invalid, it is
            // shown as it is.
            try { text = string.Format(text, p.A, p.B, p.C); } catch (FormatException) { /* a key without holes */ }
            // Keys ending in Denied get the denied sound; all other keys get none.
            GameManager.ShowTooltip(player, text, string.Empty,
                p.Key.EndsWith("Denied", StringComparison.Ordinal) ? "ui_denied" : string.Empty);
        }

        /// <summary>
        /// Every reply is built here, carrying the trailer id, a localization key, three values and
        /// the jars granted.
        /// </summary>
        private static NetPackageSelrefenRoadmasterTank Answer(int trailerId, string key, int a, int b, int c, int granted)
        {
            return NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterTank>().Reply(trailerId, key, a, b, c, granted);
        }

        private static NetPackageSelrefenRoadmasterTank HostDo(byte op, EntitySmartFifthTrailer trailer,
                                                          int playerId, int count)
        {
            // The level table must match the current save before any water op reads or writes it.
            EnsureLoaded();
            string job = JobOf(trailer);
            // Each op runs only for its matching job. A mismatch falls through, and HostDo returns
            // null, so no reply is sent.
            if (op == NetPackageSelrefenRoadmasterTank.OpFuel && job == JobGas) return Fuel(trailer);
            // For fill-up, the count carries the vehicle id.
            if (op == NetPackageSelrefenRoadmasterTank.OpFillUp && job == JobGas) return FillUp(trailer, count);
            if (op == NetPackageSelrefenRoadmasterTank.OpPlant && job == JobDryBulk) return Plant(trailer, playerId);
            if (op == NetPackageSelrefenRoadmasterTank.OpCut && job == JobLogger) return StartCut(trailer, playerId);
            if (job != JobWater) return null;
            if (op == NetPackageSelrefenRoadmasterTank.OpPumpIn) return PumpIn(trailer);
            if (op == NetPackageSelrefenRoadmasterTank.OpPumpOut) return PumpOut(trailer, playerId);
            if (op == NetPackageSelrefenRoadmasterTank.OpFillJars)
            {
                float level = Level(trailer.entityId);
                // The pour is whole liters, one per jar, capped by the jars asked for. A level of
                // 3.6 with 5 jars pours 3 and leaves 0.6.
                int pour = Mathf.Min(count, Mathf.FloorToInt(level / LitersPerJar));
                if (pour <= 0) return Answer(trailer.entityId, "selrefenTankEmptyDenied", 0, 0, 0, 0);
                SetLevel(trailer.entityId, level - pour * LitersPerJar);
                // The last value grants the poured jars, which Show swaps in the player's
                // inventory.
                return Answer(trailer.entityId, "selrefenTankJarsFilled", pour,
                    Mathf.RoundToInt(Level(trailer.entityId)), 0, pour);
            }
            return null;
        }

        // Every vehicle with an engine in reach takes gas cans from the tanker
        // until its tank is full or the cans run out.
        private static NetPackageSelrefenRoadmasterTank Fuel(EntitySmartFifthTrailer trailer)
        {
            World world = GameManager.Instance.World;
            ItemValue gasCan = ItemClass.GetItem(GasCan, false);
            if (trailer.bag == null || trailer.bag.GetItemCount(gasCan, -1, -1, true) <= 0)
                return Answer(trailer.entityId, "selrefenTankNoGasDenied", 0, 0, 0, 0);

            nearby.Clear();
            // A 20 m cube is searched first; the 10 m radius and the engine test are applied per
            // vehicle.
            world.GetEntitiesInBounds(typeof(EntityVehicle),
                new Bounds(trailer.position, Vector3.one * 20f), nearby);
            int fueled = 0, poured = 0;
            bool fuelNeeded = false;
            for (int i = 0; i < nearby.Count; i++)
            {
                EntityVehicle vehicle = nearby[i] as EntityVehicle;
                if (vehicle == null || vehicle == trailer || vehicle.IsDead()) continue;
                if ((vehicle.position - trailer.position).magnitude > FuelReach) continue;
                Vehicle machine = vehicle.GetVehicle();
                if (machine == null || !machine.HasEnginePart()) continue;
                float need = machine.GetMaxFuelLevel() - machine.GetFuelLevel();
                if (need <= 0.02f) continue;
                // Set once any vehicle wanted gas, so a run that fueled nothing reports no gas
                // rather than nothing to fuel.
                fuelNeeded = true;

                // Cans go at 25 per unit of fuel level, as in FillUp, and vehicles are served in
                // the order found.
                int wanted = Mathf.CeilToInt(need * 25f);
                int cans = trailer.bag.DecItem(gasCan, wanted, false, null);
                // An empty bag stops the loop, leaving later vehicles unfueled.
                if (cans <= 0) break; // no gas cans left
                machine.AddFuel(cans / 25f);
                vehicle.SendSyncData(4);
                fueled++;
                poured += cans;
            }
            if (poured > 0) trailer.SetBagModified();
            if (fueled == 0)
                return Answer(trailer.entityId, fuelNeeded ? "selrefenTankNoGasDenied" : "selrefenTankNothingToFuelDenied",
                    0, 0, 0, 0);
            Debug.Log("[SELREFEN Roadmaster] Gas tanker " + trailer.entityId + " fueled " + fueled + " vehicle(s) with "
                      + poured + " gas cans.");
            // The reply carries the vehicles fueled, the cans poured and the cans left.
            return Answer(trailer.entityId, "selrefenTankFueled", fueled, poured,
                trailer.bag.GetItemCount(gasCan, -1, -1, true), 0);
        }

        private static NetPackageSelrefenRoadmasterTank PumpIn(EntitySmartFifthTrailer trailer)
        {
            float capacity = CapacityOf(trailer);
            float level = Level(trailer.entityId);
            // Within one liter of capacity counts as full.
            if (level >= capacity - LitersPerJar)
                return Answer(trailer.entityId, "selrefenTankFullDenied", Mathf.RoundToInt(capacity), 0, 0, 0);

            World world = GameManager.Instance.World;
            ChunkCluster cache = world.ChunkCache;
            // The mass still missing: capacity 30000 at level 29000 wants 1000 L, or 19500 mass.
            int want = Mathf.FloorToInt((capacity - level) * MassPerLiter);
            Vector3 centre = trailer.position;
            // The radius covers the trailer's tail plus the hose: a 7.2 m tail gives 11.2 m, which
            // becomes a loop range of 12.
            float searchRange = TailOf(trailer) + HoseReach;
            List<KeyValuePair<float, Vector3i>> water = new List<KeyValuePair<float, Vector3i>>();
            Vector3i centreBlock = World.worldToBlockPos(centre);
            int range = Mathf.CeilToInt(searchRange);
            for (int x = -range; x <= range; x++)
                for (int z = -range; z <= range; z++)
                {
                    float distanceSq = x * x + z * z;
                    if (distanceSq > searchRange * searchRange) continue;
                    // Water is looked for from four blocks below to one above the trailer's block.
                    for (int dy = -4; dy <= 1; dy++)
                    {
                        Vector3i at = new Vector3i(centreBlock.x + x, centreBlock.y + dy, centreBlock.z + z);
                        if (world.GetWater(at).HasMass()) water.Add(new KeyValuePair<float, Vector3i>(distanceSq + dy * dy, at));
                    }
                }
            if (water.Count == 0) return Answer(trailer.entityId, "selrefenTankNoWaterDenied", 0, 0, 0, 0);
            water.Sort((x, y) => x.Key.CompareTo(y.Key));

            int lifted = 0;
            // The loop stops when what is still wanted drops to MinMass or less, when the list
            // runs out, or after 400 cells.
            for (int i = 0; i < water.Count && want - lifted > MinMass && i < 400; i++)
            {
                // An earlier scoop may already have drained this cell.
                if (!world.GetWater(water[i].Value).HasMass()) continue; // the last scoop drained its cell
                points.Clear();
                // Collects up to the mass still wanted from the cube around this cell and fills
                // points with the changes; the return value is the mass taken.
                int got = CollectWaterUtils.CollectInCube(cache, want - lifted, water[i].Value, 2, points);
                // A scoop of MinMass or less is ignored, and its changes are not applied.
                if (got <= MinMass) continue;
                NetPackageWaterSet package = NetPackageManager.GetPackage<NetPackageWaterSet>();
                foreach (CollectWaterUtils.WaterPoint change in points)
                    if (change.massToTake > 0) package.AddChange(change.worldPos, new WaterValue(change.finalMass));
                GameManager.Instance.SetWaterRPC(package);
                lifted += got;
            }
            float gained = lifted / MassPerLiter;
            // The new level is capped at capacity.
            SetLevel(trailer.entityId, Mathf.Min(capacity, level + gained));
            Debug.Log("[SELREFEN Roadmaster] Water tanker " + trailer.entityId + " pumped in " + Mathf.RoundToInt(gained) + " L.");
            return Answer(trailer.entityId, "selrefenTankPumpedIn", Mathf.RoundToInt(gained),
                Mathf.RoundToInt(Level(trailer.entityId)), Mathf.RoundToInt(capacity), 0);
        }

        private static NetPackageSelrefenRoadmasterTank PumpOut(EntitySmartFifthTrailer trailer, int playerId)
        {
            float level = Level(trailer.entityId);
            // Less than one liter counts as empty.
            if (level < LitersPerJar)
                return Answer(trailer.entityId, "selrefenTankEmptyDenied", 0, 0, 0, 0);

            World world = GameManager.Instance.World;
            // The direction behind the trailer, flattened to the ground. It falls back to world
            // back when there is no transform or the trailer points nearly straight up or down.
            Vector3 behind = trailer.PhysicsTransform != null ? -trailer.PhysicsTransform.forward : Vector3.back;
            behind.y = 0f;
            behind = behind.sqrMagnitude > 0.01f ? behind.normalized : Vector3.back;
            // The behind direction turned a quarter turn in the horizontal plane, used to spread
            // samples sideways.
            Vector3 across = new Vector3(behind.z, 0f, -behind.x);
            PersistentPlayerData owner = GameManager.Instance.persistentPlayers != null
                ? GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(playerId) : null;
            bool respectClaims = true;
            // The pour starts at the block level just above the trailer's block.
            int floor = World.worldToBlockPos(trailer.position).y + 1;
            // Several sample points fall in the same block column; the set keeps only the first of
            // each.
            HashSet<Vector2i> columns = new HashSet<Vector2i>();
            List<KeyValuePair<float, Vector3i>> grounds = new List<KeyValuePair<float, Vector3i>>();
            float tail = TailOf(trailer);
            // The pour walks back behind the tail, and down from the floor (at most
            // eight blocks) to where the ground takes it.
            for (float distance = 0.5f; distance <= 4.01f; distance += 0.5f)
                for (float side = -1.5f; side <= 1.51f; side += 0.5f)
                {
                    // Samples run from 0.5 to 4 m past the tail and from 1.5 m left to 1.5 m
                    // right, in half-meter steps: 8 by 7, or 56 points.
                    Vector3i first = World.worldToBlockPos(trailer.position + behind * (tail + distance) + across * side);
                    if (!columns.Add(new Vector2i(first.x, first.z))) continue;
                    first.y = floor;
                    // A column whose starting cell blocks water is skipped entirely.
                    if (!WaterUtils.CanWaterFlowThrough(world.GetBlock(first))) continue;
                    Vector3i low = first;
                    // The pour drops through cells that let water pass, at most eight below the
                    // starting cell.
                    for (int drop = 0; drop < 8 && WaterUtils.CanWaterFlowThrough(world.GetBlock(low - Vector3i.up)); drop++)
                        low -= Vector3i.up;
                    // Every cell from the lowest reached up to the starting level becomes a
                    // target.
                    for (; low.y <= floor; low += Vector3i.up)
                    {
                        if (respectClaims && world.IsWithinTraderArea(low)) continue;
                        if (world.GetLandClaimOwner(low, owner) == EnumLandClaimOwner.Other) continue;
                        // Height sorts first and distance breaks ties: y 40 at 1.5 m gives 4001.5
                        // and comes before y 41 at 0.5 m, at 4100.5.
                        grounds.Add(new KeyValuePair<float, Vector3i>(low.y * 100f + distance, low));
                    }
                }
            if (grounds.Count == 0) return Answer(trailer.entityId, "selrefenTankNoPourDenied", 0, 0, 0, 0);
            grounds.Sort((x, y) => x.Key.CompareTo(y.Key));

            // One pass's share of what the tanker holds, so several passes empty
            // a full tank instead of one overflowing.
            int load = Mathf.FloorToInt(Mathf.Min(level, Mathf.Max(LitersPerJar, CapacityOf(trailer) * PourShare)) * MassPerLiter);
            int remaining = load;
            NetPackageWaterSet package = NetPackageManager.GetPackage<NetPackageWaterSet>();
            // Lowest cells first: each is topped up to a full voxel; a full one
            // takes no more.
            for (int i = 0; i < grounds.Count && remaining > 0; i++)
            {
                Vector3i low = grounds[i].Value;
                int currentMass = world.GetWater(low).GetMass();
                // A cell takes only what brings it to a full voxel of 19500 mass.
                int cellCapacity = FullVoxel - currentMass;
                if (cellCapacity <= 0) continue;
                int allowed = Mathf.Min(cellCapacity, remaining);
                package.AddChange(low, new WaterValue(currentMass + allowed));
                remaining -= allowed;
            }
            int poured = load - remaining;
            // If MinMass or less would be poured, nothing is changed and the level stays as it
            // was.
            if (poured <= MinMass) return Answer(trailer.entityId, "selrefenTankNoPourDenied", 0, 0, 0, 0);
            GameManager.Instance.SetWaterRPC(package);
            float given = poured / MassPerLiter;
            // The level falls by the liters actually poured, not by the pass's full share.
            SetLevel(trailer.entityId, Mathf.Max(0f, level - given));
            Debug.Log("[SELREFEN Roadmaster] Water tanker " + trailer.entityId + " pumped out " + Mathf.RoundToInt(given) + " L.");
            return Answer(trailer.entityId, "selrefenTankPumpedOut", Mathf.RoundToInt(given),
                Mathf.RoundToInt(Level(trailer.entityId)), 0, 0);
        }

        private static float Level(int trailerId)
        {
            float value;
            // A trailer with no entry holds 0 liters.
            return liters.TryGetValue(trailerId, out value) ? value : 0f;
        }

        private static void SetLevel(int trailerId, float value)
        {
            // Negative levels are stored as 0, and every change rewrites the whole file.
            liters[trailerId] = Mathf.Max(0f, value);
            Save();
        }

        private static string FilePath()
        {
            // Without a world or a save directory there is no file, and Save writes nothing.
            if (GameManager.Instance == null || GameManager.Instance.World == null) return null;
            string saveDir = GameIO.GetSaveGameDir();
            return !string.IsNullOrEmpty(saveDir) ? Path.Combine(saveDir, FileName) : null;
        }

        private static void EnsureLoaded()
        {
            World world = GameManager.Instance == null ? null : GameManager.Instance.World;
            // A new world object empties the table, so levels from another game never carry over.
            if (!ReferenceEquals(world, loadedWorld)) { loadedWorld = world; loadedFor = null; liters.Clear(); }
            string path = FilePath();
            // The file is read once per path; later calls return at once.
            if (path == null || path == loadedFor) return;
            loadedFor = path;
            liters.Clear();
            if (!File.Exists(path)) return;
            // Each line is an id and a level separated by a semicolon; lines that fail to parse
            // are skipped.
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split(';');
                int id; float value;
                if (parts.Length == 2 && int.TryParse(parts[0], out id)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    liters[id] = value;
            }
        }

        private static void Save()
        {
            string path = FilePath();
            if (path == null) return;
            List<string> lines = new List<string>();
            foreach (KeyValuePair<int, float> pair in liters)
                lines.Add(pair.Key + ";" + pair.Value.ToString("0.###", CultureInfo.InvariantCulture));
            File.WriteAllLines(path, lines.ToArray());
        }

        private static void Disable(Exception exception)
        {
            // Every entry point tests this flag first, so from here on the jobs do nothing; the
            // warning records why.
            disabled = true;
            Debug.LogWarning("[SELREFEN Roadmaster] Feature off: the tankers' jobs (" + exception.GetType().Name + ": " + exception.Message + ").");
        }
    }
}

/*
 * Keeps a record of shipping containers that ride on conex-sized flatbed trailers or sit on the
 * ground as multiblocks, and moves writable crates into and out of them along with their saved
 * contents. Menu actions start a local placement preview. Confirming it sends a request to the
 * host, whose *OnHost methods check range, locks and space, change the world, bump the conex
 * Version, save a text file and broadcast the new state. A crate taken out travels as a ticket
 * until its placed block's tile entity takes back the saved bytes. Tick drives previews and doors
 * every frame and runs the slower host, client and drawing passes every quarter second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using UnityEngine;

namespace SelriTo.SmartFifth
{
    /// <summary>
    /// All state is static and belongs to one loaded world. On a listen host the same records serve
    /// the host's own player and remote players; on a client they hold only what state packages
    /// sent.
    /// </summary>
    static class SmartFifthConex
    {
        /// <summary>
        /// Vehicle property read by SizeOf. Only the values 20 and 40 make a trailer a conex
        /// flatbed; any other value leaves it an ordinary trailer.
        /// </summary>
        internal const string PropSize = "selrefenConexSize";
        internal const string DownCommand = "selrefen_conex_down";
        internal const string DeckUnpackCommand = "selrefen_conex_unpack";
        /// <summary>
        /// PackCommand is appended to crate menus by WithPack. The other camelCase names make up
        /// the ground conex menu that GroundCommands builds and GroundActivated dispatches by exact
        /// string match.
        /// </summary>
        internal const string PackCommand = "selrefenConexPack";
        internal const string UnpackCommand = "selrefenConexUnpack";
        internal const string LoadCommand = "selrefenConexLoad";
        internal const string DoorsCommand = "selrefenConexDoors";
        internal const string UnpackAllCommand = "selrefenConexUnpackAll";
        internal const string DeckUnpackAllCommand = "selrefen_conex_unpack_all";
        /// <summary>
        /// Unpack-all layout: up to four stacks side by side in each row, each stack two crates
        /// high. Further stacks start a new row one block further ahead (see AllOffset).
        /// </summary>
        private const int AllAcross = 4;
        private const int AllHigh = 2;
        private const string FileName = "SELREFENRoadmasterConex.txt";
        private const string DeckColliderName = "DryVanCollider";
        private const string CratesName = "SelrefenConexCrates";
        /// <summary>
        /// Outer conex size in metres. Half of each (1.219 and 1.2955) is used as the box
        /// half-extents in DistanceTo and Pose and for the preview box in Show.
        /// </summary>
        private const float Width = 2.438f;
        private const float Height = 2.591f;
        /// <summary>
        /// Grid that Dress uses to draw crates inside a conex: columns at plus or minus StackX, the
        /// first layer FloorY above the floor, and rows starting FirstRow from one end and RowPitch
        /// apart.
        /// </summary>
        private const float StackX = 0.56f;
        private const float FloorY = 0.16f;
        private const float FirstRow = 0.56f;
        private const float RowPitch = 1f;
        /// <summary>
        /// Reach is how close a crate must be to a conex box to pack into it, and also the aim
        /// limit for unpack-all. AskRange is the host-side limit for pack, load and single unpack
        /// requests. LoadRange is the trailer search radius around a grounded conex.
        /// </summary>
        private const float Reach = 10f;
        private const float AskRange = 14f;
        private const float LoadRange = 25f;
        /// <summary>
        /// Horizontal speed in m/s at or below which a trailer counts as parked, both for its body
        /// velocity and for its tracked speed.
        /// </summary>
        private const float StillSpeed = 0.3f;
        /// <summary>
        /// Doors stay open for 3.5 s after a pack or unpack. At 260 degrees per second a full
        /// 255-degree swing takes about 0.98 s each way.
        /// </summary>
        private const float DoorsOpenSeconds = 3.5f;
        private const float DoorOpenDegrees = 255f;
        private const float DoorDegreesPerSecond = 260f;
        /// <summary>
        /// How long the host waits for a placed crate block's tile entity before it gives up and
        /// returns the ticket to its conex.
        /// </summary>
        private const float RestoreWaitSeconds = 10f;
        /// <summary>
        /// Largest height difference in metres allowed between the six support samples that
        /// Supports takes under a conex being set down.
        /// </summary>
        private const float MaxGap = 1f;
        /// <summary>
        /// ConexAimRange is the preview ray length and the largest player-to-trailer distance for a
        /// set-down. TrailerRange is the largest distance from the trailer to the chosen spot.
        /// CarryRange is how far a player carrying crates may stray from the conex. CrateReach is
        /// the single-crate placement reach.
        /// </summary>
        private const float ConexAimRange = 40f;
        private const float TrailerRange = 30f;
        private const float CarryRange = 60f;
        private const float CrateReach = 6f;
        /// <summary>
        /// Seconds between the slower passes in Tick.
        /// </summary>
        private const float SlowEvery = 0.25f;

        /// <summary>
        /// World whose records are in memory. When GameManager reports a different world,
        /// EnsureLoaded clears every collection.
        /// </summary>
        private static World loadedWorld;
        /// <summary>
        /// Save path that was read on the host. It stays null until then, and Save writes nothing
        /// while it is null, so an empty record can never overwrite the file before it has been
        /// read.
        /// </summary>
        private static string loadedFor;
        /// <summary>
        /// Set by Disable after any caught exception. Most entry points then return at once for the
        /// rest of the session.
        /// </summary>
        private static bool disabled;
        /// <summary>
        /// Records that a client has already asked the host for every conex state in this world.
        /// </summary>
        private static bool queried;
        /// <summary>
        /// Set when a conex model could not be loaded. Decks built afterwards get only their
        /// collider.
        /// </summary>
        private static bool visualsOff;
        /// <summary>
        /// Time.time at which Tick next runs its slower passes.
        /// </summary>
        private static float nextSlow;
        /// <summary>
        /// The one local placement preview in progress, or null. It is shared by the conex
        /// set-down, single-crate and unpack-all modes.
        /// </summary>
        private static Placing placing;
        /// <summary>
        /// Time before which the storage-denied tooltip is not shown again.
        /// </summary>
        private static float nextStorageTip;
        /// <summary>
        /// Set once straps fail to load, so that later decks skip the lookup.
        /// </summary>
        private static bool strapsOff;

        /// <summary>
        /// Writable crate blocks that may be packed. IsCrate matches block names exactly against
        /// this list.
        /// </summary>
        private static readonly string[] CrateBlocks = new string[]
        {
            "cntWoodWritableCrate", "cntWoodWritableCrateInsecure",
            "cntIronWritableCrate", "cntIronWritableCrateInsecure",
            "cntSteelWritableCrate", "cntSteelWritableCrateInsecure",
        };
        /// <summary>
        /// Paint colours. Dress picks one per conex from the hash of its Id, so a conex shows the
        /// same colour on every machine and after every reload.
        /// </summary>
        private static readonly Color[] Paints = new Color[]
        {
            new Color(0.1f, 0.22f, 0.42f),
            new Color(0.48f, 0.13f, 0.1f),
            new Color(0.16f, 0.33f, 0.22f),
            new Color(0.8f, 0.38f, 0.1f),
            new Color(0.45f, 0.47f, 0.48f),
            new Color(0.62f, 0.52f, 0.38f),
            new Color(0.8f, 0.8f, 0.78f),
            new Color(0.36f, 0.1f, 0.12f),
        };
        /// <summary>
        /// Every conex, by Id. On the host it is read from and written to the save file; on clients
        /// it is rebuilt from state packages, which carry only crate block names.
        /// </summary>
        private static readonly Dictionary<string, Conex> all = new Dictionary<string, Conex>(StringComparer.Ordinal);
        /// <summary>
        /// Crates that are out of their conex, by ticket id. A ticket ends when its tile entity is
        /// restored or when PutBack returns the crate.
        /// </summary>
        private static readonly Dictionary<string, Ticket> tickets = new Dictionary<string, Ticket>(StringComparer.Ordinal);
        /// <summary>
        /// Placed crate blocks whose tile entity has not yet received the saved bytes. Restores
        /// checks them and expires them.
        /// </summary>
        private static readonly List<Restore> restores = new List<Restore>();
        /// <summary>
        /// Registered conex-sized trailers by entity id. The tracks, seats and decks collections
        /// use the same keys and are trimmed together in TrackFlatbeds.
        /// </summary>
        private static readonly Dictionary<int, EntitySmartFifthTrailer> flatbeds = new Dictionary<int, EntitySmartFifthTrailer>();
        /// <summary>
        /// Conex size per entity class, including 0 for classes that are not conex flatbeds, so the
        /// property is parsed only once per class.
        /// </summary>
        private static readonly Dictionary<int, int> sizeByClass = new Dictionary<int, int>();
        /// <summary>
        /// Deck placement per trailer, measured once from its deck collider by SeatOf.
        /// </summary>
        private static readonly Dictionary<int, Seat> seats = new Dictionary<int, Seat>();
        /// <summary>
        /// Last sampled position and horizontal speed per trailer, updated every SlowEvery seconds
        /// and read by Parked.
        /// </summary>
        private static readonly Dictionary<int, Track> tracks = new Dictionary<int, Track>();
        /// <summary>
        /// Collider and drawn model of the conex riding on each trailer, kept in step with the
        /// records by Decks.
        /// </summary>
        private static readonly Dictionary<int, Deck> decks = new Dictionary<int, Deck>();
        /// <summary>
        /// Door and paint handles of each grounded conex model, keyed by its block position;
        /// GroundModel fills it and Grounds prunes it.
        /// </summary>
        private static readonly Dictionary<Vector3i, Look> grounds = new Dictionary<Vector3i, Look>();
        /// <summary>
        /// Time until which a conex's doors stay open, by conex id. It is set locally on every
        /// machine that hears of a pack or unpack.
        /// </summary>
        private static readonly Dictionary<string, float> doorsUntil = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch lists reused to avoid allocations: nearby for SomeoneIn, layout filled by
        /// AllLayout and read by UnpackAllOnHost, and goneIds and gonePos for keys to remove after
        /// a dictionary has been walked.
        /// </summary>
        private static readonly List<Entity> nearby = new List<Entity>();
        private static readonly List<Vector3i> layout = new List<Vector3i>();
        private static readonly List<int> goneIds = new List<int>();
        private static readonly List<Vector3i> gonePos = new List<Vector3i>();

        internal static bool IsPlacing
        {
            get { return placing != null; }
        }

        private static ConnectionManager Net
        {
            // The singleton may be null before networking starts; IsServer and the send helpers
            // guard against that.
            get { return SingletonMonoBehaviour<ConnectionManager>.Instance; }
        }

        private static bool IsServer
        {
            get { return Net != null && Net.IsServer; }
        }

        private static World TheWorld
        {
            get
            {
                // GameManager may be absent before a game has loaded, and so may its world;
                // callers treat a null world as "do nothing".
                if (GameManager.Instance == null)
                {
                    return null;
                }
                return GameManager.Instance.World;
            }
        }

        internal static bool IsCrate(string block)
        {
            // Null-tolerant, ordinal and case-sensitive match against CrateBlocks.
            return block != null && Array.IndexOf(CrateBlocks, block) >= 0;
        }

        private static string BlockName(int size)
        {
            // A size of 20 gives "selrefenConex20". The same name is used for the ground
            // multiblock, for Prefab's model lookup and for preview size checks.
            return "selrefenConex" + size.ToString();
        }

        private static string NewId()
        {
            // First 12 hex digits of a new GUID. Used both for conex ids and for crate tickets,
            // and both are also keys in the save file.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        private static uint Hash(string s)
        {
            // 32-bit FNV-1a over the string's UTF-16 code units; a null string returns the offset
            // basis. It only picks a paint colour, but it must give the same answer on every
            // machine, which string.GetHashCode does not promise.
            uint hash = 2166136261u;
            for (int i = 0; s != null && i < s.Length; i++)
            {
                hash = (hash ^ s[i]) * 16777619u;
            }
            return hash;
        }

        internal static int SizeOf(EntityVehicle vehicle)
        {
            if (vehicle == null)
            {
                return 0;
            }
            int size;
            // Cached per entity class. A result of 0 is cached too, so an ordinary trailer class
            // never has its properties parsed again.
            if (sizeByClass.TryGetValue(vehicle.entityClass, out size))
            {
                return size;
            }
            DynamicProperties props = vehicle.vehicle != null ? vehicle.vehicle.Properties : null;
            if (props == null)
            {
                return 0;
            }
            // Anything other than exactly 20 or 40, including a missing or unparsable property,
            // becomes 0, meaning "not a conex flatbed".
            if (!int.TryParse(props.GetString(PropSize), out size) || (size != 20 && size != 40))
            {
                size = 0;
            }
            sizeByClass[vehicle.entityClass] = size;
            return size;
        }

        internal static void Register(EntitySmartFifthTrailer trailer)
        {
            try
            {
                // Only conex-sized trailers are tracked; every other trailer is ignored by this
                // class.
                if (disabled || trailer == null || SizeOf(trailer) == 0)
                {
                    return;
                }
                flatbeds[trailer.entityId] = trailer;
                // Starts the speed track at once, so Parked has a sample before the first slow
                // tick.
                tracks[trailer.entityId] = new Track { Pos = trailer.position, At = Time.time };
            }
            catch (Exception e)
            {
                // A failure here turns the whole feature off instead of leaving the trailer half
                // registered.
                Disable("the flatbed's setup", e);
            }
        }

        private static Seat SeatOf(EntitySmartFifthTrailer trailer)
        {
            Seat seat;
            // The cached seat is reused while its deck collider still exists. Unity makes a
            // destroyed collider compare equal to null, which forces a fresh measurement.
            if (seats.TryGetValue(trailer.entityId, out seat) && seat.DeckBox != null)
            {
                return seat;
            }
            Transform physics = trailer.PhysicsTransform;
            if (physics == null || trailer.vehicleRB == null)
            {
                return null;
            }
            BoxCollider deckBox = null;
            // Takes the first non-trigger box collider, including inactive ones, whose name starts
            // with DeckColliderName.
            foreach (BoxCollider box in trailer.vehicleRB.GetComponentsInChildren<BoxCollider>(true))
            {
                if (box != null && !box.isTrigger && box.name.StartsWith(DeckColliderName, StringComparison.Ordinal))
                {
                    deckBox = box;
                    break;
                }
            }
            if (deckBox == null)
            {
                return null;
            }
            Vector3 min = Vector3.one * float.MaxValue;
            Vector3 max = Vector3.one * float.MinValue;
            // Each of the eight corners, chosen by the three low bits of corner, is carried from
            // the collider's space into the physics transform's space. The min and max then give
            // the deck's extent in trailer-local terms, even when the collider sits on a rotated
            // or scaled child.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new Vector3((corner & 1) == 0 ? -0.5f : 0.5f, (corner & 2) == 0 ? -0.5f : 0.5f, (corner & 4) == 0 ? -0.5f : 0.5f);
                Vector3 local = physics.InverseTransformPoint(deckBox.transform.TransformPoint(deckBox.center + Vector3.Scale(deckBox.size, sign)));
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }
            // Pos is the middle of the deck's top face, and the conex is turned half a turn about
            // up relative to the trailer. The seat is cached per trailer until TrackFlatbeds drops
            // it.
            seat = new Seat
            {
                DeckBox = deckBox,
                Pos = new Vector3((min.x + max.x) * 0.5f, max.y, (min.z + max.z) * 0.5f),
                Rot = Quaternion.Euler(0f, 180f, 0f),
                TailZ = min.z,
                HalfWidth = (max.x - min.x) * 0.5f,
            };
            seats[trailer.entityId] = seat;
            return seat;
        }

        /// <summary>
        /// Linear scan that returns the first conex riding on the trailer. NearestFlatbed and
        /// Inherent skip trailers that already carry one, which keeps the number per trailer at
        /// one.
        /// </summary>
        private static Conex OnDeck(int trailerId)
        {
            foreach (Conex conex in all.Values)
            {
                if (conex.Trailer == trailerId)
                {
                    return conex;
                }
            }
            return null;
        }

        /// <summary>
        /// First conex whose Home is the trailer, meaning the conex that Inherent created for it.
        /// </summary>
        private static Conex HomeOf(int trailerId)
        {
            foreach (Conex conex in all.Values)
            {
                if (conex.Home == trailerId)
                {
                    return conex;
                }
            }
            return null;
        }

        /// <summary>
        /// First conex lying on the ground whose multiblock parent is at pos.
        /// </summary>
        private static Conex AtGround(Vector3i pos)
        {
            foreach (Conex conex in all.Values)
            {
                if (conex.Grounded && conex.Ground == pos)
                {
                    return conex;
                }
            }
            return null;
        }

        /// <summary>
        /// Gives the world-space middle and rotation of a conex. On a trailer, the seat is carried
        /// through the physics transform, lifted by half the height, and shifted by Origin.position
        /// to turn render coordinates into world coordinates. On the ground, it uses the block's
        /// rotation and the block centre lifted by half the height. Returns false when the conex is
        /// in neither place or its trailer or seat cannot be found.
        /// </summary>
        private static bool Pose(Conex c, World world, out Vector3 middle, out Quaternion rotation)
        {
            middle = Vector3.zero;
            rotation = Quaternion.identity;
            if (c.Trailer >= 0)
            {
                EntitySmartFifthTrailer trailer = world.GetEntity(c.Trailer) as EntitySmartFifthTrailer;
                Seat seat = trailer != null ? SeatOf(trailer) : null;
                if (seat == null)
                {
                    return false;
                }
                Transform physics = trailer.PhysicsTransform;
                rotation = physics.rotation * seat.Rot;
                middle = physics.TransformPoint(seat.Pos) + rotation * new Vector3(0f, 1.2955f, 0f) + Origin.position;
                return true;
            }
            if (!c.Grounded)
            {
                return false;
            }
            Block block = Block.GetBlockByName(BlockName(c.Size), false);
            if (block != null)
            {
                rotation = block.shape.GetRotation(new BlockValue { type = block.blockID, rotation = c.Rotation });
            }
            // The ground pose ignores the rest offset that GroundModel applies to the drawn model,
            // so distances are measured from the block itself.
            middle = c.Ground.ToVector3() + new Vector3(0.5f, 1.2955f, 0.5f);
            return true;
        }

        /// <summary>
        /// Distance from a point to the conex's rotated box, zero inside it. For example, a point
        /// 3.219 m to the side of the middle and level with it gives local x 3.219 and outside (2,
        /// 0, 0), so the result is 2 m. A conex with no pose returns float.MaxValue, so it fails
        /// every range check.
        /// </summary>
        private static float DistanceTo(Conex c, World world, Vector3 point)
        {
            Vector3 middle;
            Quaternion rotation;
            if (!Pose(c, world, out middle, out rotation))
            {
                return float.MaxValue;
            }
            Vector3 local = Quaternion.Inverse(rotation) * (point - middle);
            Vector3 outside = new Vector3(
                Mathf.Max(0f, Mathf.Abs(local.x) - 1.219f),
                Mathf.Max(0f, Mathf.Abs(local.y) - 1.2955f),
                Mathf.Max(0f, Mathf.Abs(local.z) - c.Length * 0.5f));
            return outside.magnitude;
        }

        /// <summary>
        /// A trailer is parked when it exists, is alive and has a body, its body is kinematic or no
        /// faster than StillSpeed, and its tracked horizontal speed is also at most StillSpeed. A
        /// trailer with no track yet counts as still.
        /// </summary>
        private static bool Parked(EntitySmartFifthTrailer trailer)
        {
            if (trailer == null || trailer.IsDead() || trailer.vehicleRB == null)
            {
                return false;
            }
            // A kinematic body skips the velocity test, so the tracked speed alone decides for it.
            if (!trailer.vehicleRB.isKinematic && trailer.vehicleRB.velocity.magnitude > StillSpeed)
            {
                return false;
            }
            Track track;
            return !tracks.TryGetValue(trailer.entityId, out track) || track.Speed <= StillSpeed;
        }

        /// <summary>
        /// Finds the closest conex, within Reach of the point, that has a free slot and is either
        /// on the ground or on a parked trailer. Because the test is &lt;=, a later conex at
        /// exactly the same distance replaces an earlier one.
        /// </summary>
        private static Conex NearestWithRoom(World world, Vector3 point)
        {
            Conex best = null;
            float bestDistance = Reach;
            foreach (Conex conex in all.Values)
            {
                if (conex.Crates.Count >= conex.Capacity)
                {
                    continue;
                }
                // A conex that is neither grounded nor on a trailer has no pose and is skipped.
                if (!conex.Grounded && conex.Trailer < 0)
                {
                    continue;
                }
                if (conex.Trailer >= 0 && !Parked(world.GetEntity(conex.Trailer) as EntitySmartFifthTrailer))
                {
                    continue;
                }
                float distance = DistanceTo(conex, world, point);
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = conex;
                }
            }
            return best;
        }

        /// <summary>
        /// Finds the closest parked, living trailer of the same size as the conex, with an empty
        /// deck, within LoadRange of the conex middle. A null player skips the lock test; the host
        /// calls it that way in LoadOnHost.
        /// </summary>
        private static EntitySmartFifthTrailer NearestFlatbed(Conex c, World world, EntityPlayerLocal player)
        {
            Vector3 middle;
            Quaternion rotation;
            if (world == null || !Pose(c, world, out middle, out rotation))
            {
                return null;
            }
            EntitySmartFifthTrailer best = null;
            float bestDistance = LoadRange;
            foreach (EntitySmartFifthTrailer trailer in flatbeds.Values)
            {
                // OnDeck must be null, so a trailer already carrying a conex is never offered,
                // even if it is this conex's home.
                if (trailer == null || trailer.IsDead() || SizeOf(trailer) != c.Size || OnDeck(trailer.entityId) != null || !Parked(trailer))
                {
                    continue;
                }
                if (player != null && trailer.IsLockedForLocalPlayer(player))
                {
                    continue;
                }
                float distance = (trailer.GetPosition() - middle).magnitude;
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = trailer;
                }
            }
            return best;
        }

        /// <summary>
        /// Setting a conex down needs the feature on, a player on foot, a conex on the trailer, the
        /// trailer parked, and the trailer not locked for that player.
        /// </summary>
        internal static bool CanSetDown(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            return !disabled
                && player != null
                && player.AttachedToEntity == null
                && trailer != null
                && OnDeck(trailer.entityId) != null
                && Parked(trailer)
                && !trailer.IsLockedForLocalPlayer(player);
        }

        internal static bool CanUnpackDeck(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            Conex conex = trailer != null ? OnDeck(trailer.entityId) : null;
            // CanSetDown has already required a conex on the deck, and && stops at a false result,
            // so conex is never null where Crates is read.
            return CanSetDown(trailer, player) && conex.Crates.Count > 0;
        }

        /// <summary>
        /// When the feature is off, or the trailer is not conex-sized, this always returns true.
        /// Otherwise it is true when the trailer carries nothing and no conex calls it home, or
        /// when it carries its own home conex and that conex is empty; a trailer carrying another
        /// conex, or any loaded one, is refused.
        /// </summary>
        internal static bool CanTake(EntitySmartFifthTrailer trailer)
        {
            if (disabled || trailer == null || SizeOf(trailer) == 0)
            {
                return true;
            }
            Conex onDeck = OnDeck(trailer.entityId);
            Conex home = HomeOf(trailer.entityId);
            if (onDeck == null)
            {
                return home == null;
            }
            return onDeck == home && onDeck.Crates.Count == 0;
        }

        /// <summary>
        /// Starts only the local preview; the host checks everything again when the spot is
        /// confirmed.
        /// </summary>
        internal static void SetDown(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            if (!CanSetDown(trailer, player))
            {
                return;
            }
            Conex conex = OnDeck(trailer.entityId);
            Block block = Block.GetBlockByName(BlockName(conex.Size), false);
            Seat seat = SeatOf(trailer);
            if (block == null || !block.isMultiBlock || seat == null)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex: no " + BlockName(conex.Size) + " block (SELREFEN Quartermaster Flatbeds) or no deck on trailer " + trailer.entityId.ToString() + ".");
                ShowTip("selrefenConexCantPlace", 0, 0, "no conex block in this game");
                return;
            }
            // The starting rotation is the one whose forward best matches the conex's current
            // forward on the deck, so the preview begins lined up with the trailer.
            BeginPlacing(new Placing
            {
                IsConex = true,
                ConexId = conex.Id,
                TrailerId = trailer.entityId,
                Block = block,
                Rotation = RotationFacing(block, trailer.PhysicsTransform.rotation * seat.Rot * Vector3.forward),
            });
        }

        /// <summary>
        /// Both deck entry points use the same guard as the menu, so a stale click on an empty or
        /// moving trailer does nothing.
        /// </summary>
        internal static void UnpackAllDeck(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            if (CanUnpackDeck(trailer, player))
            {
                UnpackAll(OnDeck(trailer.entityId), player);
            }
        }

        internal static void UnpackDeck(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            if (CanUnpackDeck(trailer, player))
            {
                Unpack(OnDeck(trailer.entityId), player);
            }
        }

        /// <summary>
        /// Builds the activation prompt. The localized pattern gets "{0}" back in its first slot so
        /// that the caller can still fill it, followed by crate count, capacity and size. Any block
        /// other than the 20 block reads as size 40, and a pattern that cannot be formatted falls
        /// back to the bare placeholder.
        /// </summary>
        internal static string GroundPrompt(Vector3i pos, BlockValue bv)
        {
            Conex conex = AtGround(pos);
            string size = bv.Block != null && bv.Block.GetBlockName() == BlockName(20) ? "20" : "40";
            try
            {
                return string.Format(Localization.Get("selrefenConexPrompt", false, null), "{0}", conex != null ? conex.Crates.Count : 0, conex != null ? conex.Capacity : 0, size);
            }
            catch (FormatException)
            {
                return "{0}";
            }
        }

        internal static BlockActivationCommand[] GroundCommands(Vector3i pos, EntityAlive focusing)
        {
            EntityPlayerLocal player = focusing as EntityPlayerLocal;
            Conex conex = AtGround(pos);
            // One condition governs all four commands; conex.Crates is read only when enabled is
            // true, because && stops at a false enabled.
            bool enabled = !disabled && player != null && player.AttachedToEntity == null && conex != null && !IsPlacing;
            return new BlockActivationCommand[]
            {
                new BlockActivationCommand(DoorsCommand, "search", enabled, false, null),
                new BlockActivationCommand(UnpackCommand, "hand", enabled && conex.Crates.Count > 0, false, null),
                new BlockActivationCommand(UnpackAllCommand, "hand", enabled && conex.Crates.Count > 1, false, null),
                new BlockActivationCommand(LoadCommand, "hand", enabled && NearestFlatbed(conex, TheWorld, player) != null, false, null),
            };
        }

        /// <summary>
        /// Runs a ground menu command locally. The same conditions that enabled the menu are
        /// checked again, because the world may have changed since it was built.
        /// </summary>
        internal static void GroundActivated(string command, Vector3i pos, EntityPlayerLocal player)
        {
            Conex conex = AtGround(pos);
            if (disabled || conex == null || player == null || player.AttachedToEntity != null || IsPlacing)
            {
                return;
            }
            if (command == DoorsCommand)
            {
                OpenDoors(conex);
                return;
            }
            if (command == UnpackCommand && conex.Crates.Count > 0)
            {
                Unpack(conex, player);
                return;
            }
            if (command == UnpackAllCommand && conex.Crates.Count > 0)
            {
                UnpackAll(conex, player);
                return;
            }
            // The trailer search is repeated on the host in LoadOnHost; here it only decides
            // whether to ask at all.
            if (command == LoadCommand && NearestFlatbed(conex, TheWorld, player) != null)
            {
                if (!IsServer)
                {
                    // Op 5 asks the host to load this conex onto the nearest free flatbed.
                    NetPackageSelrefenRoadmasterConex package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(5);
                    package.Id = conex.Id;
                    Net.SendToServer(package, false);
                    return;
                }
                LoadOnHost(conex.Id, player.entityId);
            }
        }

        /// <summary>
        /// Adds the pack command to a writable crate's menu when the crate is a storage parent
        /// block, is not locked against the local user, and has a conex with room within Reach.
        /// Otherwise the menu is returned unchanged.
        /// </summary>
        internal static BlockActivationCommand[] WithPack(BlockActivationCommand[] commands, BlockValue bv, Vector3i pos, EntityAlive focusing)
        {
            try
            {
                EntityPlayerLocal player = focusing as EntityPlayerLocal;
                World world = TheWorld;
                if (disabled || commands == null || commands.Length == 0 || player == null || player.AttachedToEntity != null || world == null || all.Count == 0 || bv.ischild || bv.Block == null || !IsCrate(bv.Block.GetBlockName()))
                {
                    return commands;
                }
                TileEntityComposite te = world.GetTileEntity(pos) as TileEntityComposite;
                if (te == null || te.GetFeature<TEFeatureStorage>() == null)
                {
                    return commands;
                }
                TEFeatureLockable lockable = te.GetFeature<TEFeatureLockable>();
                // The local lock test uses the local user id; the host tests again with the
                // asker's own id in PackOnHost.
                if (lockable != null && lockable.IsLocked() && !lockable.IsUserAllowed(Platform.PlatformManager.InternalLocalUserIdentifier))
                {
                    return commands;
                }
                // The distance is measured from the crate block's centre.
                if (NearestWithRoom(world, pos.ToVector3() + new Vector3(0.5f, 0.5f, 0.5f)) == null)
                {
                    return commands;
                }
                BlockActivationCommand[] withPack = new BlockActivationCommand[commands.Length + 1];
                Array.Copy(commands, withPack, commands.Length);
                withPack[commands.Length] = new BlockActivationCommand(PackCommand, "hand", true, false, null);
                return withPack;
            }
            catch (Exception e)
            {
                // Any failure turns the feature off and leaves the original menu as it was.
                Disable("the crate's menu", e);
                return commands;
            }
        }

        internal static void Pack(Vector3i pos, EntityPlayerLocal player)
        {
            if (disabled || player == null)
            {
                return;
            }
            // Op 6 carries only the crate position; the host identifies the asker from the sender.
            if (!IsServer)
            {
                NetPackageSelrefenRoadmasterConex package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(6);
                package.Pos = pos;
                Net.SendToServer(package, false);
                return;
            }
            PackOnHost(pos, player.entityId);
        }

        /// <summary>
        /// Asks for a single crate out of the conex. The host later replies with a carry for the
        /// crate it chose.
        /// </summary>
        private static void Unpack(Conex c, EntityPlayerLocal player)
        {
            if (c == null || player == null)
            {
                return;
            }
            if (!IsServer)
            {
                // Op 7 carries the conex id.
                NetPackageSelrefenRoadmasterConex package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(7);
                package.Id = c.Id;
                Net.SendToServer(package, false);
                return;
            }
            UnpackOnHost(c.Id, player.entityId);
        }

        /// <summary>
        /// Starts the unpack-all preview. The host decides later which crates the player may take,
        /// so Count here may be larger than the number actually placed.
        /// </summary>
        private static void UnpackAll(Conex c, EntityPlayerLocal player)
        {
            if (c == null || player == null || c.Crates.Count == 0 || IsPlacing)
            {
                return;
            }
            // The preview shows the model of the last crate in the list, which is the most
            // recently packed one.
            Block block = Block.GetBlockByName(c.Crates[c.Crates.Count - 1].Block, false);
            Camera cam = player.playerCamera != null ? player.playerCamera : Camera.main;
            Vector3 forward = cam != null ? cam.transform.forward : Vector3.forward;
            BeginPlacing(new Placing
            {
                All = true,
                Count = c.Crates.Count,
                ConexId = c.Id,
                Block = block,
                Rotation = (byte)(Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360f) / 90f) & 3),
            });
        }

        /// <summary>
        /// Finds the platform identity of an entity. It prefers the persistent player record and
        /// otherwise uses the local user's id, but only when the entity is this machine's own
        /// player; anyone else yields null.
        /// </summary>
        private static PlatformUserIdentifierAbs UserOf(int entityId)
        {
            PersistentPlayerList players = GameManager.Instance != null ? GameManager.Instance.persistentPlayers : null;
            PersistentPlayerData data = players != null ? players.GetPlayerDataFromEntityID(entityId) : null;
            if (data != null && data.PrimaryId != null)
            {
                return data.PrimaryId;
            }
            EntityPlayerLocal local = TheWorld != null ? TheWorld.GetPrimaryPlayer() : null;
            if (local == null || local.entityId != entityId)
            {
                return null;
            }
            return Platform.PlatformManager.InternalLocalUserIdentifier;
        }

        /// <summary>
        /// An unlocked crate may be taken by anyone. A locked one may only be taken by a user whose
        /// combined id is in the '|'-joined list that PackOnHost recorded; an unknown user is
        /// refused.
        /// </summary>
        private static bool MayTake(Crate crate, PlatformUserIdentifierAbs who)
        {
            if (!crate.Locked)
            {
                return true;
            }
            if (who == null)
            {
                return false;
            }
            return Array.IndexOf(crate.Users.Split('|'), who.CombinedString) >= 0;
        }

        /// <summary>
        /// Host side of a conex set-down. It checks the request again, places the ground
        /// multiblock, moves the record from the trailer to the ground, then saves and broadcasts.
        /// Failures are logged or tipped back to the asker, and an exception turns the feature off.
        /// </summary>
        private static void SetDownOnHost(EntitySmartFifthTrailer trailer, int askerId, Vector3i spot, byte rotation)
        {
            try
            {
                World world = TheWorld;
                Conex conex = trailer != null ? OnDeck(trailer.entityId) : null;
                Entity asker = world != null ? world.GetEntity(askerId) : null;
                // The player-to-trailer limit matches the one UpdatePlacing uses, so a preview
                // that was valid locally is not refused for distance.
                if (conex == null || asker == null || !Parked(trailer) || (asker.GetPosition() - trailer.GetPosition()).magnitude > ConexAimRange)
                {
                    Debug.Log("[SELREFEN Roadmaster] Conex: player " + askerId.ToString() + "'s set-down on trailer " + (trailer != null ? trailer.entityId : -1).ToString() + " refused (no conex on it, the trailer not parked, or the player too far).");
                    return;
                }
                Block block = Block.GetBlockByName(BlockName(conex.Size), false);
                if (block == null || !block.isMultiBlock)
                {
                    Tip(askerId, "selrefenConexCantPlace", 0, 0, "no conex block in this game");
                    return;
                }
                PersistentPlayerList players = GameManager.Instance.persistentPlayers;
                PersistentPlayerData askerData = players != null ? players.GetPlayerDataFromEntityID(askerId) : null;
                // Only the low two bits are used, so any client-supplied value folds into 0 to 3.
                rotation &= 3;
                float rest;
                string why;
                // The spot is checked again on the host with the asker's own land-claim data; the
                // rest value is used only in the log line.
                if (!ConexSpot(world, block, rotation, spot, askerData, out rest, out why))
                {
                    Debug.Log("[SELREFEN Roadmaster] Conex " + conex.Id + ": the set-down at " + spot.ToString() + " refused on the host (" + why + ").");
                    Tip(askerId, "selrefenConexCantPlace", 0, 0, why);
                    return;
                }
                // Measured from the spot's block corner to the trailer position.
                if ((spot.ToVector3() - trailer.GetPosition()).magnitude > TrailerRange)
                {
                    Tip(askerId, "selrefenConexCantPlace", 0, 0, "too far from the trailer");
                    return;
                }
                // Sets only the multiblock parent; its footprint was checked cell by cell in
                // ConexSpot.
                world.SetBlockRPC(spot, new BlockValue { type = block.blockID, rotation = rotation }, MarchingCubes.DensityAir);
                conex.Trailer = -1;
                conex.Grounded = true;
                conex.Ground = spot;
                conex.Rotation = rotation;
                // The Version bump makes every Look redraw in Dress; the broadcast sends doors
                // closed, since nothing was packed or unpacked.
                conex.Version++;
                Save();
                Broadcast(conex, false);
                Debug.Log("[SELREFEN Roadmaster] Conex " + conex.Id + " (" + conex.Size.ToString() + "', " + conex.Crates.Count.ToString() + " crates) set down off trailer " + trailer.entityId.ToString() + " at " + spot.ToString() + ", rotation " + rotation.ToString() + ", its floor " + rest.ToString("+0.00;-0.00") + " m on the block.");
            }
            catch (Exception e)
            {
                Disable("setting the conex down", e);
            }
        }

        /// <summary>
        /// Picks which of the four block rotations points the block's forward most nearly along
        /// doors in the horizontal plane. For example, doors along +x pick the rotation whose
        /// forward is +x, with dot 1. A direction that is zero after flattening gives a dot of 0
        /// for every rotation, and rotation 0 wins because equal dots do not replace.
        /// </summary>
        private static byte RotationFacing(Block block, Vector3 doors)
        {
            doors.y = 0f;
            byte best = 0;
            float bestDot = float.MinValue;
            for (int rot = 0; rot < 4; rot++)
            {
                float dot = Vector3.Dot(block.shape.GetRotation(new BlockValue { type = block.blockID, rotation = (byte)rot }) * Vector3.forward, doors.normalized);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = (byte)rot;
                }
            }
            return best;
        }

        /// <summary>
        /// Localized name for the "in the way" reasons; a value with no block reads as "a block".
        /// </summary>
        private static string NameOf(BlockValue bv)
        {
            if (bv.Block == null)
            {
                return "a block";
            }
            return bv.Block.GetLocalizedBlockName();
        }

        /// <summary>
        /// Checks a set-down spot for a conex multiblock. Every cell of its rotated footprint must
        /// be loaded and hold only air or terrain decoration. Then the ground must support both
        /// ends within MaxGap, the parent must be outside others' land claims, and no living entity
        /// or vehicle may be inside the box. The first failing reason goes into why, and rest
        /// returns the height offset of the resting surface.
        /// </summary>
        private static bool ConexSpot(World world, Block block, byte rotation, Vector3i parent, PersistentPlayerData asker, out float rest, out string why)
        {
            rest = 0f;
            Block.MultiBlockArray cells = block.multiBlockPos;
            Vector3 min = Vector3.one * float.MaxValue;
            Vector3 max = Vector3.one * float.MinValue;
            for (int i = 0; i < cells.Length; i++)
            {
                // cells.Get returns the footprint offset of cell i already turned by the rotation.
                Vector3i cell = parent + cells.Get(i, block.blockID, rotation);
                if (world.GetChunkFromWorldPos(cell) == null)
                {
                    why = "the ground there is not loaded";
                    return false;
                }
                BlockValue there = world.GetBlock(cell);
                if (!there.isair && (there.Block == null || !there.Block.IsTerrainDecoration))
                {
                    why = NameOf(there) + " in the way";
                    return false;
                }
                min = Vector3.Min(min, cell.ToVector3());
                // Adding one to max makes the box cover whole cells, not just their corners.
                max = Vector3.Max(max, cell.ToVector3() + Vector3.one);
            }
            float gap;
            if (!Supports(world, block, rotation, parent, out rest, out gap))
            {
                why = "nothing under one end";
                return false;
            }
            if (gap > MaxGap)
            {
                why = "the ground is " + gap.ToString("0.0") + " m out of level";
                return false;
            }
            // The land claim is tested at the parent block only.
            if (asker != null && !world.CanPlaceBlockAt(parent, asker, false))
            {
                why = "someone else's land claim";
                return false;
            }
            // The box floor is raised to the conex floor plus 0.1 m, so entities standing on the
            // ground beneath that level are not counted.
            min.y += Mathf.Max(0f, rest) + 0.1f;
            if (SomeoneIn(world, min, max))
            {
                why = "someone or something in the way";
                return false;
            }
            why = null;
            return true;
        }

        /// <summary>
        /// Samples the ground at six points under the rotated footprint: the four corners and the
        /// middle of each long side. rest is the highest surface and gap the highest minus the
        /// lowest. For example, a footprint 3 by 6 gives halfX 1 and halfZ 3, so the points are
        /// (±1, ±3) and (±1, 0); surfaces of 0, 0, 0, 0, -0.4 and 0 give rest 0 and gap 0.4, which
        /// is within MaxGap.
        /// </summary>
        private static bool Supports(World world, Block block, byte rotation, Vector3i parent, out float rest, out float gap)
        {
            rest = float.MinValue;
            float lowest = float.MaxValue;
            Quaternion turn = block.shape.GetRotation(new BlockValue { type = block.blockID, rotation = rotation });
            Vector3i dim = block.multiBlockPos.dim;
            int halfX = dim.x / 2;
            int halfZ = dim.z / 2;
            int[] xs = new int[] { -halfX, halfX, -halfX, halfX, -halfX, halfX };
            int[] zs = new int[] { -halfZ, -halfZ, halfZ, halfZ, 0, 0 };
            for (int i = 0; i < xs.Length; i++)
            {
                Vector3 offset = turn * new Vector3(xs[i], 0f, zs[i]);
                float surface = SurfaceAt(world, parent.x + Mathf.RoundToInt(offset.x), parent.y, parent.z + Mathf.RoundToInt(offset.z));
                if (float.IsNaN(surface))
                {
                    // One point with nothing solid within two blocks below fails the whole support
                    // check.
                    rest = gap = 0f;
                    return false;
                }
                rest = Mathf.Max(rest, surface);
                lowest = Mathf.Min(lowest, surface);
            }
            gap = rest - lowest;
            return true;
        }

        /// <summary>
        /// Height of solid ground under a column, relative to y. A solid block one below gives 0
        /// and one two below gives -1, plus the terrain decoration offset of the cell above it when
        /// that block is terrain. Returns NaN when both blocks are air or decoration.
        /// </summary>
        private static float SurfaceAt(World world, int x, int y, int z)
        {
            for (int down = 1; down <= 2; down++)
            {
                BlockValue bv = world.GetBlock(new Vector3i(x, y - down, z));
                if (!bv.isair && bv.Block != null && !bv.Block.IsTerrainDecoration)
                {
                    float surface = 1 - down;
                    if (bv.Block.shape.IsTerrain())
                    {
                        surface += world.GetDecorationOffsetY(new Vector3i(x, y - down + 1, z));
                    }
                    return surface;
                }
            }
            return float.NaN;
        }

        /// <summary>
        /// Checks a single crate cell: loaded, empty or decoration only, a solid non-decoration
        /// block below, no foreign land claim, and no living entity or vehicle in the cell.
        /// </summary>
        private static bool CrateSpot(World world, Vector3i cell, PersistentPlayerData asker, out string why)
        {
            if (world.GetChunkFromWorldPos(cell) == null)
            {
                why = "the ground there is not loaded";
                return false;
            }
            BlockValue there = world.GetBlock(cell);
            if (!there.isair && (there.Block == null || !there.Block.IsTerrainDecoration))
            {
                why = NameOf(there) + " in the way";
                return false;
            }
            BlockValue below = world.GetBlock(cell - Vector3i.up);
            // A crate needs a solid block directly beneath it.
            if (below.isair || below.Block == null || below.Block.IsTerrainDecoration)
            {
                why = "it would float";
                return false;
            }
            if (asker != null && !world.CanPlaceBlockAt(cell, asker, false))
            {
                why = "someone else's land claim";
                return false;
            }
            // The inner box from 0.1 to 0.9 leaves out entities that only touch the cell's faces.
            if (SomeoneIn(world, cell.ToVector3() + new Vector3(0.1f, 0.1f, 0.1f), cell.ToVector3() + new Vector3(0.9f, 0.9f, 0.9f)))
            {
                why = "someone or something in the way";
                return false;
            }
            why = null;
            return true;
        }

        /// <summary>
        /// Offset of stack (across, deep) from the origin for a rotation. With AllAcross 4, across
        /// 0 to 3 gives side -1, 0, 1 and 2, so the row leans one block to one side. For example,
        /// across 3, deep 1 and rotation 1 give side 2 and ahead 1, so (1, 0, -2).
        /// </summary>
        private static Vector3i AllOffset(int across, int deep, byte rot)
        {
            int side = across - AllAcross / 2 + 1;
            int ahead = deep;
            switch (rot & 3)
            {
                case 0:
                    return new Vector3i(side, 0, ahead);
                case 1:
                    return new Vector3i(ahead, 0, -side);
                case 2:
                    return new Vector3i(-side, 0, -ahead);
                default:
                    return new Vector3i(-ahead, 0, side);
            }
        }

        /// <summary>
        /// Air or terrain decoration counts as clear.
        /// </summary>
        private static bool ClearAt(World world, Vector3i cell)
        {
            BlockValue bv = world.GetBlock(cell);
            return bv.isair || (bv.Block != null && bv.Block.IsTerrainDecoration);
        }

        /// <summary>
        /// Lays out count crates for unpack-all into cells, two to a stack and stacks placed by
        /// AllOffset. Each stack's column looks from one block up to two blocks down for a cell
        /// that is clear, has a clear cell above it and a solid cell below it. It fails with a
        /// reason when a column is unloaded or has no such cell, when the origin is in a foreign
        /// land claim, or when someone is in the overall box.
        /// </summary>
        private static bool AllLayout(World world, Vector3i origin, byte rot, int count, PersistentPlayerData asker, List<Vector3i> cells, out string why)
        {
            cells.Clear();
            // Rounds up: 5 crates make (5 + 1) / 2 = 3 stacks.
            int stacks = (count + AllHigh - 1) / AllHigh;
            Vector3 min = Vector3.one * float.MaxValue;
            Vector3 max = Vector3.one * float.MinValue;
            for (int stack = 0; stack < stacks; stack++)
            {
                Vector3i column = origin + AllOffset(stack % AllAcross, stack / AllAcross, rot);
                if (world.GetChunkFromWorldPos(column) == null)
                {
                    why = "the ground there is not loaded";
                    return false;
                }
                bool found = false;
                // The first height that fits wins, in the order dy 1, 0, -1, -2.
                for (int dy = 1; dy >= -2 && !found; dy--)
                {
                    Vector3i cell = column + new Vector3i(0, dy, 0);
                    if (ClearAt(world, cell) && ClearAt(world, cell + Vector3i.up) && !ClearAt(world, cell - Vector3i.up))
                    {
                        cells.Add(cell);
                        // With an odd count, the last stack gets only its bottom crate, so cells
                        // ends up holding exactly count entries.
                        if (cells.Count < count)
                        {
                            cells.Add(cell + Vector3i.up);
                        }
                        min = Vector3.Min(min, cell.ToVector3());
                        // Each stack's box is counted as two blocks high, even when it holds one
                        // crate.
                        max = Vector3.Max(max, cell.ToVector3() + new Vector3(1f, 2f, 1f));
                        found = true;
                    }
                }
                if (!found)
                {
                    why = "no clear, solid spot for stack " + (stack + 1).ToString() + " of " + stacks.ToString();
                    return false;
                }
            }
            // The land claim is tested at the origin only, not at each stack.
            if (asker != null && !world.CanPlaceBlockAt(origin, asker, false))
            {
                why = "someone else's land claim";
                return false;
            }
            if (SomeoneIn(world, min + new Vector3(0.1f, 0.1f, 0.1f), max - new Vector3(0.1f, 0.1f, 0.1f)))
            {
                why = "someone or something in the way";
                return false;
            }
            why = null;
            return true;
        }

        /// <summary>
        /// Host side of unpack-all. It takes every crate the asker may take, places them at the
        /// laid-out cells, and queues a restore for each; crates the asker may not take stay
        /// packed. The asker must be within CarryRange of the conex and AskRange of the origin, and
        /// a conex on a trailer needs the trailer parked.
        /// </summary>
        private static void UnpackAllOnHost(string id, int askerId, Vector3i origin, byte rotation)
        {
            try
            {
                World world = TheWorld;
                Conex conex;
                Entity asker = world != null ? world.GetEntity(askerId) : null;
                // An id of null is replaced with an empty string, because Dictionary rejects a
                // null key.
                if (!all.TryGetValue(id ?? string.Empty, out conex) || conex.Crates.Count == 0 || asker == null || DistanceTo(conex, world, asker.GetPosition()) > CarryRange || (asker.GetPosition() - origin.ToVector3()).magnitude > AskRange)
                {
                    return;
                }
                if (conex.Trailer >= 0 && !Parked(world.GetEntity(conex.Trailer) as EntitySmartFifthTrailer))
                {
                    return;
                }
                PlatformUserIdentifierAbs who = UserOf(askerId);
                List<int> takeable = new List<int>();
                // Indices are collected from the highest down, so takeable runs from newest to
                // oldest.
                for (int i = conex.Crates.Count - 1; i >= 0; i--)
                {
                    if (MayTake(conex.Crates[i], who))
                    {
                        takeable.Add(i);
                    }
                }
                if (takeable.Count == 0)
                {
                    Tip(askerId, "selrefenConexLocked", 0, 0, null);
                    return;
                }
                PersistentPlayerList players = GameManager.Instance.persistentPlayers;
                PersistentPlayerData askerData = players != null ? players.GetPlayerDataFromEntityID(askerId) : null;
                // The layout is computed again on the host for the number of crates the asker may
                // actually take, which can be fewer than the preview showed.
                rotation &= 3;
                string why;
                if (!AllLayout(world, origin, rotation, takeable.Count, askerData, layout, out why))
                {
                    Debug.Log("[SELREFEN Roadmaster] Conex " + conex.Id + ": unpacking all at " + origin.ToString() + " refused on the host (" + why + ").");
                    Tip(askerId, "selrefenConexCantPlace", 0, 0, why);
                    return;
                }
                List<Crate> taken = new List<Crate>();
                foreach (int index in takeable)
                {
                    taken.Add(conex.Crates[index]);
                }
                // Removing in descending order keeps the lower indices valid. For example,
                // takeable [5, 2] removes index 5, then index 2, both still pointing at their
                // original crates.
                foreach (int index in takeable)
                {
                    conex.Crates.RemoveAt(index);
                }
                int placed = 0;
                // taken[i] goes to layout[i], so the newest crate sits at the first stack's
                // bottom. A crate whose block no longer exists goes back to the end of the list,
                // and its cell stays empty.
                for (int i = 0; i < taken.Count; i++)
                {
                    Block block = Block.GetBlockByName(taken[i].Block, false);
                    if (block == null)
                    {
                        conex.Crates.Add(taken[i]);
                        continue;
                    }
                    string ticket = NewId();
                    // Each placed crate gets its own ticket held by the asker, plus a restore that
                    // fills its tile entity once the block appears.
                    tickets[ticket] = new Ticket { Crate = taken[i], Conex = conex.Id, Asker = askerId };
                    world.SetBlockRPC(layout[i], new BlockValue { type = block.blockID, rotation = rotation }, MarchingCubes.DensityAir, askerId);
                    restores.Add(new Restore { Ticket = ticket, Pos = layout[i], Asker = askerId, Since = Time.time });
                    placed++;
                }
                // One Version bump covers the whole batch, so looks redraw once.
                conex.Version++;
                OpenDoors(conex);
                Save();
                Broadcast(conex, true);
                // Reports how many crates were placed and how many are left in the conex.
                Tip(askerId, "selrefenConexUnpackedAll", placed, conex.Crates.Count, null);
                Debug.Log("[SELREFEN Roadmaster] Conex " + conex.Id + ": unpacked all for player " + askerId.ToString() + ": " + placed.ToString() + " crates set out from " + origin.ToString() + ", rotation " + rotation.ToString() + "; " + conex.Crates.Count.ToString() + " left (locked to others).");
            }
            catch (Exception e)
            {
                Disable("unpacking every crate", e);
            }
        }

        /// <summary>
        /// True when any living entity or vehicle overlaps the box from min to max. The shared
        /// nearby list is cleared first, so results from earlier calls never leak in.
        /// </summary>
        private static bool SomeoneIn(World world, Vector3 min, Vector3 max)
        {
            nearby.Clear();
            // Bounds takes a centre and a full size, so the corners are turned into those.
            world.GetEntitiesInBounds(typeof(Entity), new Bounds((min + max) * 0.5f, max - min), nearby);
            for (int i = 0; i < nearby.Count; i++)
            {
                Entity entity = nearby[i];
                if (entity != null && !entity.IsDead() && (entity is EntityAlive || entity is EntityVehicle))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Host side of loading a grounded conex onto the nearest free flatbed. The asker must be
        /// within AskRange of the conex box. The ground block is cleared, then the record is moved
        /// to the trailer, saved and broadcast.
        /// </summary>
        private static void LoadOnHost(string id, int askerId)
        {
            try
            {
                World world = TheWorld;
                Conex conex;
                Entity asker = world != null ? world.GetEntity(askerId) : null;
                if (!all.TryGetValue(id, out conex) || !conex.Grounded || asker == null || DistanceTo(conex, world, asker.GetPosition()) > AskRange)
                {
                    return;
                }
                // A null player skips the lock test, so the host does not apply the trailer's lock
                // for the asker.
                EntitySmartFifthTrailer trailer = NearestFlatbed(conex, world, null);
                if (trailer == null)
                {
                    Tip(askerId, "selrefenConexNoFlatbed", conex.Size, 0, null);
                    return;
                }
                BlockValue bv = world.GetBlock(conex.Ground);
                // The ground block is cleared only if it is still this conex's block, so anything
                // that has replaced it is left alone.
                if (bv.Block != null && bv.Block.GetBlockName() == BlockName(conex.Size))
                {
                    world.SetBlockRPC(conex.Ground, BlockValue.Air);
                }
                conex.Grounded = false;
                conex.Trailer = trailer.entityId;
                conex.Version++;
                Save();
                Broadcast(conex, false);
                Debug.Log("[SELREFEN Roadmaster] Conex " + conex.Id + " (" + conex.Size.ToString() + "', " + conex.Crates.Count.ToString() + " crates) loaded onto trailer " + trailer.entityId.ToString() + ".");
            }
            catch (Exception e)
            {
                Disable("loading the conex", e);
            }
        }

        /// <summary>
        /// Host side of packing a crate. It checks the crate, the asker's range and lock rights,
        /// and that the crate is not in use, then finds the nearest conex with room. It records the
        /// crate's block, rotation, lock state, allowed users and serialized tile entity, then
        /// empties and removes the block.
        /// </summary>
        private static void PackOnHost(Vector3i pos, int askerId)
        {
            try
            {
                World world = TheWorld;
                BlockValue bv = world.GetBlock(pos);
                string blockName = bv.Block != null ? bv.Block.GetBlockName() : null;
                TileEntityComposite te = world.GetTileEntity(pos) as TileEntityComposite;
                TEFeatureStorage storage = te != null ? te.GetFeature<TEFeatureStorage>() : null;
                Entity asker = world.GetEntity(askerId);
                Vector3 center = pos.ToVector3() + new Vector3(0.5f, 0.5f, 0.5f);
                // Only the parent block of a listed writable crate with storage may be packed, and
                // only by an asker within AskRange of its centre.
                if (!IsCrate(blockName) || bv.ischild || storage == null || asker == null || (asker.GetPosition() - center).magnitude > AskRange)
                {
                    Debug.Log("[SELREFEN Roadmaster] Conex: player " + askerId.ToString() + "'s pack at " + pos.ToString() + " refused (no writable crate there, or the player too far).");
                    return;
                }
                TEFeatureLockable lockable = te.GetFeature<TEFeatureLockable>();
                PlatformUserIdentifierAbs who = UserOf(askerId);
                // A locked crate needs the asker's own identity on its allowed list; an asker
                // whose identity cannot be found is refused.
                if (lockable != null && lockable.IsLocked() && (who == null || !lockable.IsUserAllowed(who)))
                {
                    Tip(askerId, "selrefenConexLocked", 0, 0, null);
                    return;
                }
                // A crate someone has open, or one held by a server-side lock, is not packed.
                if (te.IsUserAccessing() || LockManager.Instance.IsLockedServer(te, 0))
                {
                    Tip(askerId, "selrefenConexInUse", 0, 0, null);
                    return;
                }
                Conex conex = NearestWithRoom(world, center);
                if (conex == null)
                {
                    Tip(askerId, "selrefenConexFull", 0, 0, null);
                    return;
                }
                // The owner comes first, then every user on the lock list. MayTake later uses this
                // list to decide who may unpack the crate while it is locked.
                List<string> users = new List<string>();
                if (te.Owner != null)
                {
                    users.Add(te.Owner.CombinedString);
                }
                if (lockable != null)
                {
                    foreach (PlatformUserIdentifierAbs user in lockable.GetUsers())
                    {
                        if (user != null)
                        {
                            users.Add(user.CombinedString);
                        }
                    }
                }
                // Bytes are written before the storage is emptied, so they keep the crate's
                // contents.
                Crate crate = new Crate
                {
                    Block = blockName,
                    Rotation = bv.rotation,
                    Locked = lockable != null && lockable.IsLocked(),
                    Users = string.Join("|", users.ToArray()),
                    Bytes = Write(te),
                };
                // The count of filled slots is used only in the log line.
                int used = 0;
                for (int i = 0; i < storage.ItemGrid.Length; i++)
                {
                    if (!storage.ItemGrid[i].IsEmpty())
                    {
                        used++;
                    }
                }
                // Emptying the grid before clearing the block leaves the saved bytes as the record
                // of what was inside.
                storage.SetEmpty();
                world.SetBlockRPC(pos, BlockValue.Air);
                // New crates go at the end, so the list runs oldest to newest and UnpackOnHost
                // tries the newest first.
                conex.Crates.Add(crate);
                conex.Version++;
                OpenDoors(conex);
                Save();
                Broadcast(conex, true);
                Tip(askerId, "selrefenConexPacked", conex.Crates.Count, conex.Capacity, null);
                Debug.Log("[SELREFEN Roadmaster] Conex " + conex.Id + ": packed " + blockName + " from " + pos.ToString() + " (" + used.ToString() + " slots in use, " + crate.Bytes.Length.ToString() + " bytes, " + (crate.Locked ? "locked" : "unlocked") + "), " + conex.Crates.Count.ToString() + " of " + conex.Capacity.ToString() + ".");
            }
            catch (Exception e)
            {
                Disable("packing a crate", e);
            }
        }

        /// <summary>
        /// Host side of a single unpack. It takes the newest crate the asker may take, hands it out
        /// as a ticket, and tells the asker to start carrying it. Placing it later goes through
        /// PlaceCrateOnHost.
        /// </summary>
        private static void UnpackOnHost(string id, int askerId)
        {
            try
            {
                World world = TheWorld;
                Conex conex;
                Entity asker = world != null ? world.GetEntity(askerId) : null;
                if (!all.TryGetValue(id, out conex) || conex.Crates.Count == 0 || asker == null || DistanceTo(conex, world, asker.GetPosition()) > AskRange)
                {
                    return;
                }
                if (conex.Trailer >= 0 && !Parked(world.GetEntity(conex.Trailer) as EntitySmartFifthTrailer))
                {
                    return;
                }
                PlatformUserIdentifierAbs who = UserOf(askerId);
                int index = -1;
                // Scans from the end, so the most recently packed crate the asker may take is
                // chosen.
                for (int i = conex.Crates.Count - 1; i >= 0; i--)
                {
                    if (MayTake(conex.Crates[i], who))
                    {
                        index = i;
                        break;
                    }
                }
                if (index < 0)
                {
                    Tip(askerId, "selrefenConexLocked", 0, 0, null);
                    return;
                }
                Crate crate = conex.Crates[index];
                conex.Crates.RemoveAt(index);
                conex.Version++;
                // The ticket keeps the crate until it is restored into a placed block or put back.
                string ticket = NewId();
                tickets[ticket] = new Ticket { Crate = crate, Conex = conex.Id, Asker = askerId };
                OpenDoors(conex);
                Save();
                Broadcast(conex, true);
                Debug.Log("[SELREFEN Roadmaster] Conex " + conex.Id + ": " + crate.Block + " out for player " + askerId.ToString() + " to place (ticket " + ticket + "), " + conex.Crates.Count.ToString() + " of " + conex.Capacity.ToString() + " left.");
                // Carry is sent after the save, so the file already lists the crate under its
                // ticket.
                Carry(askerId, ticket, crate.Block, conex.Id);
            }
            catch (Exception e)
            {
                Disable("unpacking a crate", e);
            }
        }

        /// <summary>
        /// Starts carrying on the asker's machine: directly when the asker is this machine's own
        /// player, otherwise through op 8 to that player.
        /// </summary>
        private static void Carry(int askerId, string ticket, string block, string conexId)
        {
            EntityPlayerLocal local = TheWorld != null ? TheWorld.GetPrimaryPlayer() : null;
            if (local != null && local.entityId == askerId)
            {
                BeginCarry(ticket, block, conexId);
                return;
            }
            NetPackageSelrefenRoadmasterConex package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(8);
            package.Id = ticket;
            package.Text = block;
            package.Extra = conexId ?? string.Empty;
            SendTo(askerId, package);
        }

        /// <summary>
        /// Client side of a carry. It starts the single-crate preview for the ticket; if there is
        /// no local player or the crate block is unknown, it returns the ticket instead.
        /// </summary>
        private static void BeginCarry(string ticket, string block, string conexId)
        {
            World world = TheWorld;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            Block crateBlock = Block.GetBlockByName(block, false);
            if (player == null || crateBlock == null)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex: no " + block + " to place; ticket " + ticket + " goes back in its conex.");
                ReturnTicket(ticket);
                return;
            }
            Camera cam = player.playerCamera != null ? player.playerCamera : Camera.main;
            BeginPlacing(new Placing
            {
                IsConex = false,
                ConexId = conexId,
                Ticket = ticket,
                Block = crateBlock,
                Rotation = cam != null ? RotationFacing(crateBlock, -cam.transform.forward) : (byte)0,
            });
        }

        /// <summary>
        /// Host side of placing a carried crate. It checks that the ticket exists and belongs to
        /// the asker, and that the cell is within 9 m and fits. Then it places the block and queues
        /// the restore; the ticket stays open until Restores fills the tile entity.
        /// </summary>
        private static void PlaceCrateOnHost(string ticket, int askerId, Vector3i cell, byte rotation)
        {
            try
            {
                World world = TheWorld;
                Ticket held;
                // A ticket with Asker -1 is not tied to a player, so any sender passes this check.
                if (world == null || !tickets.TryGetValue(ticket ?? string.Empty, out held) || (held.Asker >= 0 && held.Asker != askerId))
                {
                    Debug.Log("[SELREFEN Roadmaster] Conex: player " + askerId.ToString() + "'s placing of ticket " + ticket + " refused (not theirs, or gone).");
                    return;
                }
                Entity asker = world.GetEntity(askerId);
                Block block = Block.GetBlockByName(held.Crate.Block, false);
                PersistentPlayerList players = GameManager.Instance.persistentPlayers;
                PersistentPlayerData askerData = players != null ? players.GetPlayerDataFromEntityID(askerId) : null;
                string why = null;
                bool fits = asker != null
                    && block != null
                    && (asker.GetPosition() - (cell.ToVector3() + Vector3.one * 0.5f)).magnitude <= 9f
                    && CrateSpot(world, cell, askerData, out why);
                if (!fits)
                {
                    Debug.Log("[SELREFEN Roadmaster] Conex: " + held.Crate.Block + " at " + cell.ToString() + " refused on the host (" + (why ?? "too far") + "); still carried.");
                    Tip(askerId, "selrefenConexCantPlace", 0, 0, why ?? "too far");
                    // Sending the carry again puts the player back into placement with the same
                    // ticket, so the crate is not lost.
                    Carry(askerId, ticket, held.Crate.Block, held.Conex);
                    return;
                }
                // Only the low two bits of the rotation are used.
                world.SetBlockRPC(cell, new BlockValue { type = block.blockID, rotation = (byte)(rotation & 3) }, MarchingCubes.DensityAir, askerId);
                restores.Add(new Restore { Ticket = ticket, Pos = cell, Asker = askerId, Since = Time.time });
                Debug.Log("[SELREFEN Roadmaster] Conex: " + held.Crate.Block + " (ticket " + ticket + ") set at " + cell.ToString() + " by player " + askerId.ToString() + ".");
            }
            catch (Exception e)
            {
                Disable("placing a crate", e);
            }
        }

        /// <summary>
        /// Returns a carried crate to its conex: a client sends op 10, and the host returns it
        /// directly.
        /// </summary>
        private static void ReturnTicket(string ticket)
        {
            if (!IsServer)
            {
                NetPackageSelrefenRoadmasterConex package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(10);
                package.Id = ticket;
                Net.SendToServer(package, false);
                return;
            }
            PutBack(ticket);
        }

        /// <summary>
        /// Adds a ticket's crate back to its conex and ends the ticket. If that conex no longer
        /// exists, the crate goes to the first conex found; if none exist, the ticket is kept so
        /// the crate is not lost.
        /// </summary>
        private static void PutBack(string ticket)
        {
            Ticket held;
            if (!tickets.TryGetValue(ticket, out held))
            {
                return;
            }
            // The ticket is removed first and restored only when there is no conex at all.
            tickets.Remove(ticket);
            Conex conex;
            if (!all.TryGetValue(held.Conex ?? string.Empty, out conex))
            {
                foreach (Conex any in all.Values)
                {
                    conex = any;
                    break;
                }
            }
            if (conex == null)
            {
                tickets[ticket] = held;
                return;
            }
            conex.Crates.Add(held.Crate);
            conex.Version++;
            Save();
            Broadcast(conex, false);
            Debug.Log("[SELREFEN Roadmaster] Conex " + conex.Id + ": ticket " + ticket + " (" + held.Crate.Block + ") back in it.");
        }

        /// <summary>
        /// Starts a placement preview, ending any current one first. It builds a ghost of the conex
        /// or crate model and a tinted box without a collider, then shows the help tip. A failure
        /// to build either is only logged, and placing still starts without visuals.
        /// </summary>
        private static void BeginPlacing(Placing p)
        {
            EndPlacing();
            try
            {
                GameObject model = null;
                if (p.IsConex)
                {
                    model = Prefab(p.Block.GetBlockName() == BlockName(20) ? 20 : 40);
                }
                else
                {
                    string path = CrateModel(p.Block.GetBlockName());
                    model = path != null ? SmartFifthLoads.GameModel(path) : null;
                }
                if (model != null)
                {
                    GameObject ghost = new GameObject("SelrefenConexPlacing");
                    // The holder is inactive while the clone is stripped, so removed colliders and
                    // behaviours never run on the ghost.
                    ghost.SetActive(false);
                    GameObject clone = UnityEngine.Object.Instantiate(model, ghost.transform, false);
                    clone.transform.localPosition = Vector3.zero;
                    clone.transform.localRotation = Quaternion.identity;
                    Strip(clone);
                    ghost.SetActive(true);
                    p.Ghost = ghost;
                }
                // The box has its collider removed, so Aim's raycasts never hit the preview
                // itself. Show colours its material to mark a valid or invalid spot.
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    box.name = "SelrefenConexPlacingBox";
                    UnityEngine.Object.DestroyImmediate(box.GetComponent<Collider>());
                    p.BoxMaterial = new Material(shader);
                    box.GetComponent<Renderer>().sharedMaterial = p.BoxMaterial;
                    p.Box = box;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex: no preview to place with (" + e.GetType().Name + ": " + e.Message + ").");
            }
            placing = p;
            ShowTip("selrefenConexPlaceHelp", 0, 0, null);
            string what = p.IsConex
                ? "conex " + p.ConexId + " off trailer " + p.TrailerId.ToString()
                : p.All
                    ? "every crate (" + p.Count.ToString() + ") of conex " + p.ConexId
                    : p.Block.GetBlockName() + " (ticket " + p.Ticket + ")";
            Debug.Log("[SELREFEN Roadmaster] Conex: placing " + what + (p.Ghost != null ? "" : ", no model to show") + ".");
        }

        /// <summary>
        /// Removes every collider and two named behaviour types from a cloned model, so the ghost
        /// neither blocks raycasts nor runs entity-specific scripts.
        /// </summary>
        private static void Strip(GameObject clone)
        {
            foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                string typeName = behaviour != null ? behaviour.GetType().Name : null;
                if (typeName == "EntityMeshCache" || typeName == "RootTransformRefParent")
                {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }
        }

        /// <summary>
        /// Destroys the preview objects. placing is cleared before anything is destroyed, so
        /// IsPlacing reads false at once.
        /// </summary>
        private static void EndPlacing()
        {
            Placing p = placing;
            placing = null;
            if (p == null)
            {
                return;
            }
            if (p.Ghost != null)
            {
                UnityEngine.Object.Destroy(p.Ghost);
            }
            if (p.Box != null)
            {
                UnityEngine.Object.Destroy(p.Box);
            }
            if (p.BoxMaterial != null)
            {
                UnityEngine.Object.Destroy(p.BoxMaterial);
            }
        }

        /// <summary>
        /// Ends the preview and, for a single carried crate, returns its ticket. The conex and
        /// unpack-all modes hold nothing taken out, so they have nothing to return. key, when
        /// given, is shown as a tip.
        /// </summary>
        private static void CancelPlacing(string key)
        {
            Placing p = placing;
            EndPlacing();
            if (p == null)
            {
                return;
            }
            if (!p.IsConex && !p.All && p.Ticket != null)
            {
                ReturnTicket(p.Ticket);
            }
            if (key != null)
            {
                ShowTip(key, 0, 0, null);
            }
            Debug.Log("[SELREFEN Roadmaster] Conex: placing " + (p.IsConex ? "conex " + p.ConexId : p.All ? "every crate" : p.Block.GetBlockName()) + " given up.");
        }

        /// <summary>
        /// Runs the local preview every frame. It cancels when the player dies, mounts a vehicle,
        /// loses the conex, leaves range or presses the secondary action. The reload key turns the
        /// preview a quarter turn, and the activate key confirms.
        /// </summary>
        private static void UpdatePlacing(World world)
        {
            Placing p = placing;
            if (p == null)
            {
                return;
            }
            EntityPlayerLocal player = world.GetPrimaryPlayer();
            Conex conex;
            // A missing conex cancels at once; conex and unpack-all previews cancel without a tip.
            if (player == null || player.IsDead() || player.AttachedToEntity != null || !all.TryGetValue(p.ConexId ?? string.Empty, out conex))
            {
                CancelPlacing(p.IsConex || p.All ? null : "selrefenConexPutBack");
                return;
            }
            EntitySmartFifthTrailer trailer = null;
            if (p.IsConex)
            {
                trailer = world.GetEntity(p.TrailerId) as EntitySmartFifthTrailer;
                // For a set-down, the trailer must still carry this same conex and the player must
                // stay within ConexAimRange of it.
                if (trailer == null || OnDeck(p.TrailerId) != conex || (player.GetPosition() - trailer.GetPosition()).magnitude > ConexAimRange)
                {
                    CancelPlacing(null);
                    return;
                }
            }
            else if (DistanceTo(conex, world, player.GetPosition()) > CarryRange)
            {
                CancelPlacing(p.All ? null : "selrefenConexTooFar");
                return;
            }
            GUIWindowManager windows = player.windowManager;
            // When a modal or cursor window is open, or text input is active, key presses are
            // ignored, so typing does not rotate or confirm.
            bool busy = windows != null && (windows.IsModalWindowOpen() || windows.IsCursorWindowOpen() || windows.IsInputActive());
            PlayerActionsLocal input = player.playerInput;
            if (!busy && input != null && input.Secondary.WasPressed)
            {
                CancelPlacing(p.IsConex || p.All ? null : "selrefenConexPutBack");
                return;
            }
            if (!busy && input != null && (input.Reload.WasPressed || input.PermanentActions.Reload.WasPressed))
            {
                // The rotation steps 0, 1, 2, 3 and back to 0.
                p.Rotation = (byte)((p.Rotation + 1) & 3);
            }
            // Aim runs before Show and Confirm, so the drawn preview and the confirmed spot come
            // from the same frame's check.
            Aim(world, player, p, trailer);
            Show(p);
            if (!busy && input != null && (input.Activate.WasPressed || input.PermanentActions.Activate.WasPressed))
            {
                Confirm(p, player, trailer);
            }
        }

        /// <summary>
        /// Casts a ray from the camera and works out where the preview sits and whether that spot
        /// is valid, filling Spot, Rest, Valid and Why. Each mode uses its own range and checks:
        /// ConexSpot for a conex, AllLayout for unpack-all and CrateSpot for a single crate.
        /// </summary>
        private static void Aim(World world, EntityPlayerLocal player, Placing p, EntitySmartFifthTrailer trailer)
        {
            p.Aimed = false;
            p.Valid = false;
            p.Why = "aim at the ground";
            Camera cam = player.playerCamera != null ? player.playerCamera : Camera.main;
            if (cam == null)
            {
                return;
            }
            // Rays reach 40 m for a conex, 12 m for unpack-all and 8 m for a single crate; trigger
            // colliders are ignored.
            RaycastHit[] hits = Physics.RaycastAll(
                new Ray(cam.transform.position, cam.transform.forward),
                p.IsConex ? ConexAimRange : CrateReach + (p.All ? 6f : 2f),
                -1,
                QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            RaycastHit hit = default(RaycastHit);
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                // Colliders on rigidbodies, such as vehicles and entities, and the player's own
                // colliders are skipped, so only static world geometry is aimed at.
                if (collider == null || collider.attachedRigidbody != null || collider.transform.IsChildOf(player.transform))
                {
                    continue;
                }
                if (hits[i].distance < nearest)
                {
                    nearest = hits[i].distance;
                    hit = hits[i];
                    found = true;
                }
            }
            if (!found)
            {
                return;
            }
            // Raycast hits are in render space; adding Origin.position gives world block
            // coordinates.
            Vector3 point = hit.point + Origin.position;
            PersistentPlayerData local = GameManager.Instance.GetPersistentLocalPlayer();
            if (p.IsConex)
            {
                // A conex needs a surface that faces mostly upward.
                if (hit.normal.y < 0.5f)
                {
                    return;
                }
                // The point is pushed slightly into the surface to find the block hit, and the
                // conex parent goes in the cell above it.
                Vector3i spot = World.worldToBlockPos(point - hit.normal * 0.05f) + Vector3i.up;
                p.Aimed = true;
                p.Spot = spot;
                string firstWhy = null;
                // Tries the aimed height, then one higher, then one lower. The reason shown on
                // failure comes from the aimed height.
                foreach (int dy in new int[] { 0, 1, -1 })
                {
                    float rest;
                    string why;
                    Vector3i candidate = spot + new Vector3i(0, dy, 0);
                    bool fits = ConexSpot(world, p.Block, p.Rotation, candidate, local, out rest, out why);
                    if (dy == 0)
                    {
                        firstWhy = why;
                        p.Rest = rest;
                    }
                    if (fits)
                    {
                        p.Spot = candidate;
                        p.Rest = rest;
                        p.Valid = true;
                        break;
                    }
                }
                p.Why = p.Valid ? null : firstWhy;
                // A valid spot further than TrailerRange from the trailer is still refused,
                // matching the host check.
                if (p.Valid && trailer != null && (p.Spot.ToVector3() - trailer.GetPosition()).magnitude > TrailerRange)
                {
                    p.Valid = false;
                    p.Why = "too far from the trailer";
                }
                return;
            }
            // The point is pushed slightly out of the surface, so the crate goes into the empty
            // cell in front of the face that was hit.
            Vector3i cell = World.worldToBlockPos(point + hit.normal * 0.05f);
            p.Aimed = true;
            p.Spot = cell;
            p.Rest = 0f;
            string reason;
            if (p.All)
            {
                // Unpack-all uses the larger Reach for its origin cell.
                if ((cell.ToVector3() + Vector3.one * 0.5f - player.GetPosition()).magnitude > Reach)
                {
                    p.Why = "too far";
                    return;
                }
                if (AllLayout(world, cell, p.Rotation, p.Count, local, layout, out reason))
                {
                    p.Valid = true;
                    p.Why = null;
                    return;
                }
                p.Why = reason;
                return;
            }
            if ((cell.ToVector3() + Vector3.one * 0.5f - player.GetPosition()).magnitude > CrateReach)
            {
                p.Why = "too far";
                return;
            }
            if (CrateSpot(world, cell, local, out reason))
            {
                p.Valid = true;
                p.Why = null;
                return;
            }
            p.Why = reason;
        }

        /// <summary>
        /// Moves and tints the preview for the current aim, and hides both parts while nothing is
        /// aimed at.
        /// </summary>
        private static void Show(Placing p)
        {
            bool aimed = p.Aimed;
            if (p.Ghost != null && p.Ghost.activeSelf != aimed)
            {
                p.Ghost.SetActive(aimed);
            }
            if (p.Box != null && p.Box.activeSelf != aimed)
            {
                p.Box.SetActive(aimed);
            }
            if (!aimed)
            {
                return;
            }
            Quaternion turn = p.Block.shape.GetRotation(new BlockValue { type = p.Block.blockID, rotation = p.Rotation });
            // Bottom centre of the spot cell in render coordinates.
            Vector3 foot = p.Spot.ToVector3() + new Vector3(0.5f, 0f, 0.5f) - Origin.position;
            Color valid = new Color(0.2f, 1f, 0.3f, 0.22f);
            Color invalid = new Color(1f, 0.2f, 0.15f, 0.3f);
            // Unpack-all shows one crate model at the origin and a box around every stack column
            // the count needs.
            if (p.All)
            {
                int stacks = (p.Count + AllHigh - 1) / AllHigh;
                Vector3 min = Vector3.one * float.MaxValue;
                Vector3 max = Vector3.one * float.MinValue;
                for (int stack = 0; stack < stacks; stack++)
                {
                    Vector3 cell = (p.Spot + AllOffset(stack % AllAcross, stack / AllAcross, p.Rotation)).ToVector3();
                    min = Vector3.Min(min, cell);
                    max = Vector3.Max(max, cell + new Vector3(1f, 2f, 1f));
                }
                if (p.Ghost != null)
                {
                    p.Ghost.transform.SetPositionAndRotation(foot + new Vector3(0f, 0.5f, 0f), turn);
                }
                if (p.Box != null)
                {
                    p.Box.transform.SetPositionAndRotation((min + max) * 0.5f - Origin.position, Quaternion.identity);
                    // Scaling by 1.01 keeps the box faces just outside the blocks they cover, so
                    // they stay visible.
                    p.Box.transform.localScale = (max - min) * 1.01f;
                    p.BoxMaterial.color = p.Valid ? valid : invalid;
                }
                return;
            }
            Vector3 size;
            Vector3 center;
            if (p.IsConex)
            {
                // Length follows the block name; any block other than the 20 block counts as 40.
                float length = p.Block.GetBlockName() == BlockName(20) ? 6.058f : 12.192f;
                size = new Vector3(Width, Height, length);
                // The box is lifted by the resting offset and half the height, so it sits where
                // the drawn conex will rest.
                center = foot + new Vector3(0f, p.Rest + 1.2955f, 0f);
                if (p.Ghost != null)
                {
                    p.Ghost.transform.SetPositionAndRotation(foot + new Vector3(0f, p.Rest, 0f), turn);
                }
            }
            else
            {
                size = Vector3.one;
                center = foot + new Vector3(0f, 0.5f, 0f);
                if (p.Ghost != null)
                {
                    p.Ghost.transform.SetPositionAndRotation(center, turn);
                }
            }
            if (p.Box != null)
            {
                p.Box.transform.SetPositionAndRotation(center, turn);
                p.Box.transform.localScale = size * 1.02f;
                p.BoxMaterial.color = p.Valid ? valid : invalid;
            }
        }

        /// <summary>
        /// Sends the confirmed spot: a client sends op 4, 12 or 9 by mode, and the host runs the
        /// *OnHost method directly. An invalid aim only shows why.
        /// </summary>
        private static void Confirm(Placing p, EntityPlayerLocal player, EntitySmartFifthTrailer trailer)
        {
            if (!p.Aimed || !p.Valid)
            {
                ShowTip("selrefenConexCantPlace", 0, 0, p.Why);
                return;
            }
            // EndPlacing is used rather than CancelPlacing, so a single crate's ticket stays out
            // for the host to place or return.
            EndPlacing();
            NetPackageSelrefenRoadmasterConex package;
            if (p.IsConex)
            {
                if (!IsServer)
                {
                    package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(4);
                    package.A = p.TrailerId;
                    package.Pos = p.Spot;
                    package.Rotation = p.Rotation;
                    Net.SendToServer(package, false);
                    return;
                }
                SetDownOnHost(trailer, player.entityId, p.Spot, p.Rotation);
                return;
            }
            if (p.All)
            {
                if (!IsServer)
                {
                    package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(12);
                    package.Id = p.ConexId;
                    package.Pos = p.Spot;
                    package.Rotation = p.Rotation;
                    Net.SendToServer(package, false);
                    return;
                }
                UnpackAllOnHost(p.ConexId, player.entityId, p.Spot, p.Rotation);
                return;
            }
            if (!IsServer)
            {
                package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(9);
                package.Id = p.Ticket;
                package.Pos = p.Spot;
                package.Rotation = p.Rotation;
                Net.SendToServer(package, false);
                return;
            }
            PlaceCrateOnHost(p.Ticket, player.entityId, p.Spot, p.Rotation);
        }

        /// <summary>
        /// Host pass that returns tickets whose asker has left the world. A ticket with a pending
        /// restore is skipped, because its block may still be filled.
        /// </summary>
        private static void Carriers(World world)
        {
            List<string> lost = null;
            foreach (KeyValuePair<string, Ticket> pair in tickets)
            {
                bool restoring = false;
                foreach (Restore restore in restores)
                {
                    // Scans every restore for each ticket; both lists are small.
                    restoring |= restore.Ticket == pair.Key;
                }
                if (restoring)
                {
                    continue;
                }
                // Tickets with no asker (-1) are put back too.
                if (pair.Value.Asker < 0 || world.GetEntity(pair.Value.Asker) == null)
                {
                    if (lost == null)
                    {
                        lost = new List<string>();
                    }
                    lost.Add(pair.Key);
                }
            }
            if (lost != null)
            {
                foreach (string ticket in lost)
                {
                    PutBack(ticket);
                }
            }
        }

        /// <summary>
        /// Host pass over placed crates waiting for their tile entity. When the right block and
        /// tile entity are there, it writes the saved bytes into them. A failed read puts the crate
        /// back in its conex, and so does a block that has not shown up within RestoreWaitSeconds.
        /// </summary>
        private static void Restores(World world)
        {
            // Walks backwards, so RemoveAt does not shift entries still to be visited.
            for (int i = restores.Count - 1; i >= 0; i--)
            {
                Restore restore = restores[i];
                Ticket held;
                if (!tickets.TryGetValue(restore.Ticket, out held))
                {
                    Debug.LogWarning("[SELREFEN Roadmaster] Conex: ticket " + restore.Ticket + " is not known on the host; nothing restored at " + restore.Pos.ToString() + ".");
                    restores.RemoveAt(i);
                    continue;
                }
                BlockValue bv = world.GetBlock(restore.Pos);
                TileEntityComposite te = world.GetTileEntity(restore.Pos) as TileEntityComposite;
                // The tile entity must belong to a parent block of the same crate type as the
                // ticket's crate.
                if (te != null && !bv.ischild && bv.Block != null && bv.Block.GetBlockName() == held.Crate.Block)
                {
                    restores.RemoveAt(i);
                    if (Read(te, bv, held.Crate.Bytes))
                    {
                        // Only a successful read ends the ticket and saves.
                        tickets.Remove(restore.Ticket);
                        Save();
                        Debug.Log("[SELREFEN Roadmaster] Conex: " + held.Crate.Block + " restored at " + restore.Pos.ToString() + " from ticket " + restore.Ticket + ".");
                    }
                    else
                    {
                        PutBack(restore.Ticket);
                        Tip(restore.Asker, "selrefenConexPutBack", 0, 0, null);
                    }
                }
                else if (Time.time - restore.Since > RestoreWaitSeconds)
                {
                    restores.RemoveAt(i);
                    Debug.LogWarning("[SELREFEN Roadmaster] Conex: no " + held.Crate.Block + " at " + restore.Pos.ToString() + " after " + RestoreWaitSeconds.ToString() + " s; ticket " + restore.Ticket + " goes back in its conex.");
                    PutBack(restore.Ticket);
                    Tip(restore.Asker, "selrefenConexPutBack", 0, 0, null);
                }
            }
        }

        /// <summary>
        /// Serializes a tile entity in persistency mode into a new byte array, using a pooled
        /// writer over a memory stream.
        /// </summary>
        private static byte[] Write(TileEntity te)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (PooledBinaryWriter writer = MemoryPools.poolBinaryWriter.AllocSync(false))
                {
                    writer.SetBaseStream(stream);
                    te.write(writer, StreamModeWrite.Persistency);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Loads saved bytes into a freshly placed crate's tile entity. The stored array is cloned
        /// so that a failed read leaves it intact for PutBack. When the bytes start with the
        /// expected two header values at offsets 0 and 22, the three int32 position fields at bytes
        /// 2 to 13 are overwritten with the new local chunk position, and bytes 28 to 31 with the
        /// new block type; otherwise the bytes are read as they are.
        /// </summary>
        private static bool Read(TileEntityComposite te, BlockValue bv, byte[] saved)
        {
            Vector3i localPos = te.localChunkPos;
            byte[] bytes = (byte[])saved.Clone();
            if (bytes.Length >= 32 && BitConverter.ToUInt16(bytes, 0) == 19 && BitConverter.ToUInt16(bytes, 22) == 18)
            {
                Array.Copy(BitConverter.GetBytes(localPos.x), 0, bytes, 2, 4);
                Array.Copy(BitConverter.GetBytes(localPos.y), 0, bytes, 6, 4);
                Array.Copy(BitConverter.GetBytes(localPos.z), 0, bytes, 10, 4);
                Array.Copy(BitConverter.GetBytes(bv.type), 0, bytes, 28, 4);
            }
            else
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex: a packed crate's bytes do not start the way b18 writes them; read as they are.");
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    using (PooledBinaryReader reader = MemoryPools.poolBinaryReader.AllocSync(false))
                    {
                        reader.SetBaseStream(stream);
                        te.read(reader, StreamModeRead.Persistency);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex: restoring a crate failed (" + e.GetType().Name + ": " + e.Message + ").");
                return false;
            }
            // The local chunk position is set again after reading, and the entity is marked
            // modified so the chunk saves it.
            te.localChunkPos = localPos;
            te.SetModified();
            return true;
        }

        /// <summary>
        /// Host reaction to a registered flatbed leaving the world. Unloading does nothing, so the
        /// record survives chunk unloads. Otherwise the trailer is forgotten, and an empty conex
        /// riding on it is deleted.
        /// </summary>
        internal static void Removing(int entityId, EnumRemoveEntityReason reason)
        {
            if (disabled || !IsServer || reason == EnumRemoveEntityReason.Unloaded || !flatbeds.ContainsKey(entityId))
            {
                return;
            }
            flatbeds.Remove(entityId);
            Conex conex = OnDeck(entityId);
            if (conex == null)
            {
                return;
            }
            // A conex that still holds crates keeps its record with the trailer id it rode on.
            if (conex.Crates.Count > 0)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex " + conex.Id + ": its trailer " + entityId.ToString() + " is gone (" + reason.ToString() + ") with " + conex.Crates.Count.ToString() + " crates in it; the record is kept.");
                return;
            }
            all.Remove(conex.Id);
            Save();
            BroadcastGone(conex.Id);
            Debug.Log("[SELREFEN Roadmaster] Conex " + conex.Id + " went with its trailer " + entityId.ToString() + " (" + reason.ToString() + ").");
        }

        /// <summary>
        /// Refuses item transfers into the bag of any registered flatbed and shows the denied
        /// tooltip.
        /// </summary>
        internal static bool RefusesInto(Bag bag)
        {
            if (disabled || bag == null || flatbeds.Count == 0)
            {
                return false;
            }
            foreach (EntitySmartFifthTrailer trailer in flatbeds.Values)
            {
                if (trailer != null && trailer.bag == bag)
                {
                    DenyStorage();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shows at most one storage-denied tooltip every 1.5 s for the local player.
        /// </summary>
        internal static void DenyStorage()
        {
            EntityPlayerLocal player = TheWorld != null ? TheWorld.GetPrimaryPlayer() : null;
            if (player != null && Time.time >= nextStorageTip)
            {
                nextStorageTip = Time.time + 1.5f;
                GameManager.ShowTooltip(player, Localization.Get("selrefenConexNoStorage", false, null), string.Empty, "ui_denied", null, false, false, 0f);
            }
        }

        /// <summary>
        /// True for conex-sized trailers whose bag holds no items, so their storage can be hidden.
        /// A bag that holds items keeps its storage visible.
        /// </summary>
        internal static bool HidesStorage(EntitySmartFifthTrailer trailer)
        {
            if (disabled || SizeOf(trailer) == 0)
            {
                return false;
            }
            ItemStack[] slots = SmartFifthLoads.Slots(trailer.bag);
            for (int i = 0; slots != null && i < slots.Length; i++)
            {
                if (slots[i] != null && !slots[i].IsEmpty())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds an op 2 state package for a conex. Only crate block names are sent, so clients
        /// never hold lock lists or saved bytes.
        /// </summary>
        private static NetPackageSelrefenRoadmasterConex State(Conex c, bool doors)
        {
            NetPackageSelrefenRoadmasterConex package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(2);
            package.Id = c.Id;
            package.Size = c.Size;
            package.Home = c.Home;
            package.Trailer = c.Trailer;
            package.Grounded = c.Grounded;
            package.Pos = c.Ground;
            package.Rotation = c.Rotation;
            package.Doors = doors;
            foreach (Crate crate in c.Crates)
            {
                package.Names.Add(crate.Block ?? string.Empty);
            }
            return package;
        }

        /// <summary>
        /// Sends a state to every client. It is skipped in single player and on clients.
        /// </summary>
        private static void Broadcast(Conex c, bool doors)
        {
            if (Net == null || !Net.IsServer || Net.IsSinglePlayer)
            {
                return;
            }
            Net.SendPackage(State(c, doors), false, -1, -1, -1, null, 192, false);
        }

        /// <summary>
        /// Op 3 tells clients to forget a conex.
        /// </summary>
        private static void BroadcastGone(string id)
        {
            if (Net == null || !Net.IsServer || Net.IsSinglePlayer)
            {
                return;
            }
            NetPackageSelrefenRoadmasterConex package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(3);
            package.Id = id;
            Net.SendPackage(package, false, -1, -1, -1, null, 192, false);
        }

        /// <summary>
        /// Sends a package to one player's connection; a negative id is dropped.
        /// </summary>
        private static void SendTo(int playerEntityId, NetPackage package)
        {
            if (Net == null || !Net.IsServer || Net.IsSinglePlayer || playerEntityId < 0)
            {
                return;
            }
            Net.SendPackage(package, false, playerEntityId, -1, -1, null, 192, false);
        }

        /// <summary>
        /// Shows a tip on the asker's screen: directly when the asker is this machine's own player,
        /// otherwise through op 11.
        /// </summary>
        private static void Tip(int askerId, string key, int a, int b, string extra)
        {
            EntityPlayerLocal local = TheWorld != null ? TheWorld.GetPrimaryPlayer() : null;
            if (local != null && local.entityId == askerId)
            {
                ShowTip(key, a, b, extra);
                return;
            }
            NetPackageSelrefenRoadmasterConex package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(11);
            package.Text = key;
            package.A = a;
            package.B = b;
            package.Extra = extra ?? string.Empty;
            SendTo(askerId, package);
        }

        /// <summary>
        /// Shows a localized tooltip. The placement help gets the bindings for activate, reload and
        /// the secondary action filled in; other keys get a and b. Text that fails to format is
        /// shown as it is, extra is appended after a colon, and only the four good keys play no
        /// denied sound.
        /// </summary>
        private static void ShowTip(string key, int a, int b, string extra)
        {
            EntityPlayerLocal player = TheWorld != null ? TheWorld.GetPrimaryPlayer() : null;
            if (player == null)
            {
                return;
            }
            string text = Localization.Get(key, false, null);
            try
            {
                PlayerActionsLocal input = player.playerInput;
                if (key == "selrefenConexPlaceHelp" && input != null)
                {
                    text = string.Format(text,
                        XUiUtils.GetBindingXuiMarkupString(input.Activate, XUiUtils.EmptyBindingStyle.EmptyString, XUiUtils.DisplayStyle.Plain, null)
                            + XUiUtils.GetBindingXuiMarkupString(input.PermanentActions.Activate, XUiUtils.EmptyBindingStyle.EmptyString, XUiUtils.DisplayStyle.Plain, null),
                        XUiUtils.GetBindingXuiMarkupString(input.Reload, XUiUtils.EmptyBindingStyle.EmptyString, XUiUtils.DisplayStyle.Plain, null)
                            + XUiUtils.GetBindingXuiMarkupString(input.PermanentActions.Reload, XUiUtils.EmptyBindingStyle.EmptyString, XUiUtils.DisplayStyle.Plain, null),
                        XUiUtils.GetBindingXuiMarkupString(input.Secondary, XUiUtils.EmptyBindingStyle.EmptyString, XUiUtils.DisplayStyle.Plain, null));
                }
                else
                {
                    text = string.Format(text, a, b);
                }
            }
            catch (FormatException)
            {
            }
            if (!string.IsNullOrEmpty(extra))
            {
                text = text + ": " + extra;
            }
            bool good = key == "selrefenConexPacked" || key == "selrefenConexPlaceHelp" || key == "selrefenConexPutBack" || key == "selrefenConexUnpackedAll";
            GameManager.ShowTooltip(player, text, string.Empty, good ? null : "ui_denied", null, false, false, 0f);
        }

        /// <summary>
        /// Dispatches a package by Op. The host handles requests (1 query, 4 set down, 5 load, 6
        /// pack, 7 unpack, 9 place crate, 10 return ticket, 12 unpack all) using the sender as
        /// asker. Clients handle 2 state, 3 gone, 8 carry and 11 tip. Any exception turns the
        /// feature off.
        /// </summary>
        internal static void Receive(NetPackageSelrefenRoadmasterConex p, bool server, int senderId)
        {
            try
            {
                World world = TheWorld;
                if (disabled || world == null)
                {
                    return;
                }
                // On a client this also resets the records when the world changes.
                EnsureLoaded(world);
                if (server)
                {
                    switch (p.Op)
                    {
                        // Op 1 answers a client's first query with one state package per conex.
                        case 1:
                            foreach (Conex conex in all.Values)
                            {
                                SendTo(senderId, State(conex, false));
                            }
                            break;
                        case 4:
                            SetDownOnHost(world.GetEntity(p.A) as EntitySmartFifthTrailer, senderId, p.Pos, p.Rotation);
                            break;
                        case 5:
                            LoadOnHost(p.Id, senderId);
                            break;
                        case 6:
                            PackOnHost(p.Pos, senderId);
                            break;
                        case 7:
                            UnpackOnHost(p.Id, senderId);
                            break;
                        case 9:
                            PlaceCrateOnHost(p.Id, senderId, p.Pos, p.Rotation);
                            break;
                        case 12:
                            UnpackAllOnHost(p.Id, senderId, p.Pos, p.Rotation);
                            break;
                        case 10:
                            {
                                Ticket held;
                                // A ticket may be returned only by its asker, or by anyone when it
                                // has no asker.
                                if (tickets.TryGetValue(p.Id ?? string.Empty, out held) && (held.Asker < 0 || held.Asker == senderId))
                                {
                                    PutBack(p.Id);
                                }
                                break;
                            }
                    }
                    return;
                }
                switch (p.Op)
                {
                    // A state package creates the conex if it is unknown and overwrites every
                    // field. Crates come back with names only.
                    case 2:
                        {
                            Conex conex;
                            if (!all.TryGetValue(p.Id, out conex))
                            {
                                conex = new Conex { Id = p.Id };
                                all[p.Id] = conex;
                            }
                            conex.Size = p.Size;
                            conex.Home = p.Home;
                            conex.Trailer = p.Trailer;
                            conex.Grounded = p.Grounded;
                            conex.Ground = p.Pos;
                            conex.Rotation = p.Rotation;
                            conex.Crates.Clear();
                            foreach (string name in p.Names)
                            {
                                conex.Crates.Add(new Crate { Block = name });
                            }
                            // The Version bump makes Dress redraw from the new state.
                            conex.Version++;
                            if (p.Doors)
                            {
                                OpenDoors(conex);
                            }
                            break;
                        }
                    case 3:
                        all.Remove(p.Id);
                        break;
                    case 8:
                        BeginCarry(p.Id, p.Text, p.Extra);
                        break;
                    case 11:
                        ShowTip(p.Text, p.A, p.B, p.Extra);
                        break;
                }
            }
            catch (Exception e)
            {
                Disable("the conex over the network", e);
            }
        }

        /// <summary>
        /// Save file in the current save-game folder, or null when no folder is known.
        /// </summary>
        private static string FilePath()
        {
            string dir = GameIO.GetSaveGameDir();
            if (!string.IsNullOrEmpty(dir))
            {
                return Path.Combine(dir, FileName);
            }
            return null;
        }

        /// <summary>
        /// Resets every record when the world changes. On the host, it reads the save file once per
        /// save path. Crates that were out as tickets when the file was written are put back in
        /// their conexes.
        /// </summary>
        private static void EnsureLoaded(World world)
        {
            if (world != loadedWorld)
            {
                loadedWorld = world;
                loadedFor = null;
                queried = false;
                all.Clear();
                tickets.Clear();
                restores.Clear();
                seats.Clear();
                foreach (Deck deck in decks.Values)
                {
                    DropDeck(deck);
                }
                decks.Clear();
                grounds.Clear();
            }
            // Clients never read the file; they wait for state packages.
            if (!IsServer || loadedFor != null)
            {
                return;
            }
            string path = FilePath();
            if (path == null)
            {
                return;
            }
            // The path is recorded before checking whether the file exists, so a new world is not
            // checked again every tick and Save can create the file.
            loadedFor = path;
            if (!File.Exists(path))
            {
                Debug.Log("[SELREFEN Roadmaster] Conex file: none yet in this world (" + FileName + ").");
                return;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            int conexCount = 0;
            int crateCount = 0;
            foreach (string line in File.ReadAllLines(path))
            {
                // Fields are split on ';'. Crate user lists use '|', and Base64 never contains
                // ';', so each line keeps its field count.
                string[] f = line.Split(';');
                try
                {
                    if (f[0] == "C" && f.Length == 10)
                    {
                        Conex conex = new Conex
                        {
                            Id = f[1],
                            Size = int.Parse(f[2], inv),
                            Home = int.Parse(f[3], inv),
                            Trailer = int.Parse(f[4], inv),
                            Grounded = f[5] == "1",
                            Ground = new Vector3i(int.Parse(f[6], inv), int.Parse(f[7], inv), int.Parse(f[8], inv)),
                            Rotation = byte.Parse(f[9], inv),
                        };
                        all[conex.Id] = conex;
                        conexCount++;
                    }
                    else if (f[0] == "K" && f.Length == 7)
                    {
                        Conex conex;
                        if (all.TryGetValue(f[1], out conex))
                        {
                            conex.Crates.Add(ParseCrate(f, 2));
                            crateCount++;
                        }
                    }
                    else if (f[0] == "T" && f.Length == 8)
                    {
                        // T lines have no asker, so PutBack below can return them to any conex.
                        tickets[f[1]] = new Ticket { Conex = f[2], Crate = ParseCrate(f, 3) };
                    }
                }
                catch (Exception e)
                {
                    // A bad line is logged, and only its first 60 characters are shown; the rest
                    // of the file still loads.
                    Debug.LogWarning("[SELREFEN Roadmaster] Conex file: a line did not read (" + e.GetType().Name + "): " + (line.Length > 60 ? line.Substring(0, 60) : line));
                }
            }
            int outCount = tickets.Count;
            // The keys are copied first, because PutBack removes entries from tickets.
            foreach (string ticket in new List<string>(tickets.Keys))
            {
                PutBack(ticket);
            }
            Debug.Log("[SELREFEN Roadmaster] Conex file read: " + conexCount.ToString() + " conex(es), " + crateCount.ToString() + " crate(s) packed" + (outCount > 0 ? ", " + outCount.ToString() + " crate(s) that were out put back in" : "") + ".");
        }

        /// <summary>
        /// Reads the five crate fields starting at index at: block, rotation, lock flag, users and
        /// Base64 bytes. A bad number or Base64 string throws, and the caller skips that line.
        /// </summary>
        private static Crate ParseCrate(string[] f, int at)
        {
            return new Crate
            {
                Block = f[at],
                Rotation = byte.Parse(f[at + 1], CultureInfo.InvariantCulture),
                Locked = f[at + 2] == "1",
                Users = f[at + 3],
                Bytes = Convert.FromBase64String(f[at + 4]),
            };
        }

        /// <summary>
        /// Writes the five crate fields in the order ParseCrate reads them; null users or bytes
        /// become empty.
        /// </summary>
        private static string CrateText(Crate k)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            return k.Block + ";" + k.Rotation.ToString(inv) + ";" + (k.Locked ? "1" : "0") + ";" + (k.Users ?? string.Empty) + ";" + Convert.ToBase64String(k.Bytes ?? new byte[0]);
        }

        /// <summary>
        /// Writes every conex, its crates and any open tickets on the host. The file is written to
        /// a temp file, the old file is deleted, and the temp file is moved into place, so a failed
        /// write leaves the previous file. A failure is only logged.
        /// </summary>
        private static void Save()
        {
            string path = loadedFor;
            if (path == null || !IsServer)
            {
                return;
            }
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                List<string> lines = new List<string>();
                foreach (Conex conex in all.Values)
                {
                    lines.Add("C;" + conex.Id + ";" + conex.Size.ToString(inv) + ";" + conex.Home.ToString(inv) + ";" + conex.Trailer.ToString(inv) + ";" + (conex.Grounded ? "1" : "0") + ";" + conex.Ground.x.ToString(inv) + ";" + conex.Ground.y.ToString(inv) + ";" + conex.Ground.z.ToString(inv) + ";" + conex.Rotation.ToString(inv));
                    foreach (Crate crate in conex.Crates)
                    {
                        lines.Add("K;" + conex.Id + ";" + CrateText(crate));
                    }
                }
                foreach (KeyValuePair<string, Ticket> pair in tickets)
                {
                    lines.Add("T;" + pair.Key + ";" + (pair.Value.Conex ?? string.Empty) + ";" + CrateText(pair.Value.Crate));
                }
                string temp = path + ".tmp";
                File.WriteAllLines(temp, lines);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(temp, path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex file not written (" + e.GetType().Name + ": " + e.Message + ").");
            }
        }

        /// <summary>
        /// Per-frame entry point. The preview and door animation run every frame; tracking, host
        /// upkeep, the client's first query and deck and ground drawing run every SlowEvery
        /// seconds.
        /// </summary>
        internal static void Tick()
        {
            if (disabled)
            {
                return;
            }
            try
            {
                World world = TheWorld;
                if (world == null)
                {
                    return;
                }
                EnsureLoaded(world);
                // The preview reads input, so it must run every frame, not on the slow pass.
                UpdatePlacing(world);
                AnimateDoors();
                float now = Time.time;
                if (now < nextSlow)
                {
                    return;
                }
                // Time-based rather than frame-based, so the pace is the same at any frame rate.
                nextSlow = now + SlowEvery;
                TrackFlatbeds(now);
                if (IsServer)
                {
                    // Host upkeep waits until the file has been read, so new conexes and put-back
                    // crates are never saved over unread records.
                    if (loadedFor != null)
                    {
                        Inherent();
                        Restores(world);
                        Carriers(world);
                    }
                }
                else if (!queried && Net != null && Net.IsClient && world.GetPrimaryPlayer() != null)
                {
                    queried = true;
                    Net.SendToServer(NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(1), false);
                }
                // Drawing runs on both host and clients and works from the local records.
                Decks();
                Grounds();
            }
            catch (Exception e)
            {
                Disable("the conex tick", e);
            }
        }

        /// <summary>
        /// Updates each flatbed's horizontal speed from its movement since the last sample. Dead or
        /// destroyed trailers are dropped along with their track and seat. For example, moving 0.1
        /// m in 0.25 s gives 0.4 m/s, which is over StillSpeed, so the trailer is not parked.
        /// </summary>
        private static void TrackFlatbeds(float now)
        {
            goneIds.Clear();
            foreach (KeyValuePair<int, EntitySmartFifthTrailer> pair in flatbeds)
            {
                EntitySmartFifthTrailer trailer = pair.Value;
                if (trailer == null || trailer.IsDead())
                {
                    goneIds.Add(pair.Key);
                    continue;
                }
                Track track;
                if (!tracks.TryGetValue(pair.Key, out track))
                {
                    tracks[pair.Key] = new Track { Pos = trailer.position, At = now };
                    continue;
                }
                float elapsed = now - track.At;
                // A zero or negative interval would divide by zero, so that sample is skipped.
                if (elapsed <= 0f)
                {
                    continue;
                }
                Vector3 pos = trailer.position;
                track.Speed = new Vector2(pos.x - track.Pos.x, pos.z - track.Pos.z).magnitude / elapsed;
                track.Pos = pos;
                track.At = now;
            }
            foreach (int id in goneIds)
            {
                flatbeds.Remove(id);
                tracks.Remove(id);
                seats.Remove(id);
            }
        }

        /// <summary>
        /// Gives every registered flatbed that has no home conex and carries none a new empty conex
        /// of its size, whose Home and Trailer are that trailer. Each one is saved and broadcast.
        /// </summary>
        private static void Inherent()
        {
            foreach (EntitySmartFifthTrailer trailer in flatbeds.Values)
            {
                if (trailer == null || trailer.IsDead() || HomeOf(trailer.entityId) != null || OnDeck(trailer.entityId) != null)
                {
                    continue;
                }
                Conex conex = new Conex { Id = NewId(), Size = SizeOf(trailer), Home = trailer.entityId, Trailer = trailer.entityId };
                all[conex.Id] = conex;
                Save();
                Broadcast(conex, false);
                Debug.Log("[SELREFEN Roadmaster] Conex " + conex.Id + " (" + conex.Size.ToString() + "') comes with trailer " + trailer.entityId.ToString() + ".");
            }
        }

        /// <summary>
        /// Keeps the drawn and solid conexes on trailers in step with the records. A deck whose
        /// trailer died, whose conex left or changed, or whose collider was destroyed is removed. A
        /// missing deck is built, and every look is redressed.
        /// </summary>
        private static void Decks()
        {
            goneIds.Clear();
            foreach (KeyValuePair<int, Deck> pair in decks)
            {
                Deck deck = pair.Value;
                Conex conex = deck.Trailer != null && !deck.Trailer.IsDead() ? OnDeck(pair.Key) : null;
                if (conex == null || conex.Id != deck.ConexId || deck.Box == null)
                {
                    goneIds.Add(pair.Key);
                }
            }
            foreach (int id in goneIds)
            {
                DropDeck(decks[id]);
                decks.Remove(id);
            }
            foreach (EntitySmartFifthTrailer trailer in flatbeds.Values)
            {
                if (trailer == null || trailer.IsDead())
                {
                    continue;
                }
                Conex conex = OnDeck(trailer.entityId);
                if (conex == null)
                {
                    continue;
                }
                Deck deck;
                if (!decks.TryGetValue(trailer.entityId, out deck))
                {
                    deck = BuildDeck(trailer, conex);
                    if (deck == null)
                    {
                        continue;
                    }
                    decks[trailer.entityId] = deck;
                }
                if (deck.Look != null)
                {
                    Dress(deck.Look, conex);
                }
            }
        }

        /// <summary>
        /// Builds the deck objects for a conex on a trailer. A collider box is parented to the
        /// physics body at the seat so it moves with the trailer; its layer, tag and physics
        /// material are copied from the deck collider. On machines that draw, a collider-free model
        /// with straps is also parented to the visual model.
        /// </summary>
        private static Deck BuildDeck(EntitySmartFifthTrailer trailer, Conex c)
        {
            Seat seat = SeatOf(trailer);
            Transform body = trailer.vehicleRB != null ? trailer.vehicleRB.transform : null;
            if (seat == null || body == null)
            {
                return null;
            }
            Deck deck = new Deck { Trailer = trailer, ConexId = c.Id };
            GameObject boxObject = new GameObject("SelrefenConexBox");
            boxObject.layer = seat.DeckBox.gameObject.layer;
            boxObject.tag = seat.DeckBox.gameObject.tag;
            boxObject.transform.SetParent(body, false);
            boxObject.transform.localPosition = seat.Pos;
            boxObject.transform.localRotation = seat.Rot;
            BoxCollider collider = boxObject.AddComponent<BoxCollider>();
            // Half the height plus 0.01 m, so the box floor sits a centimetre above the deck top.
            collider.center = new Vector3(0f, 1.3055f, 0f);
            collider.size = new Vector3(Width, Height, c.Length);
            collider.sharedMaterial = seat.DeckBox.sharedMaterial;
            deck.Box = boxObject;
            // A dedicated server draws nothing; earlier model failures also stop drawing.
            if (!GameManager.IsDedicatedServer && !visualsOff && trailer.ModelTransform != null)
            {
                GameObject prefab = Prefab(c.Size);
                if (prefab != null)
                {
                    GameObject model = UnityEngine.Object.Instantiate(prefab);
                    model.name = "SelrefenConex" + c.Size.ToString();
                    foreach (Collider part in model.GetComponentsInChildren<Collider>(true))
                    {
                        UnityEngine.Object.DestroyImmediate(part);
                    }
                    model.transform.SetParent(trailer.ModelTransform, false);
                    model.transform.localPosition = seat.Pos;
                    model.transform.localRotation = seat.Rot;
                    deck.Model = model;
                    deck.Look = LookOf(model.transform, c.Size);
                    AddStraps(model.transform, c.Size);
                }
            }
            Debug.Log("[SELREFEN Roadmaster] Conex " + c.Id + " (" + c.Size.ToString() + "') on trailer " + trailer.entityId.ToString() + ": the deck top at " + seat.Pos.y.ToString("0.00") + " m, the middle at z " + seat.Pos.z.ToString("0.00") + ", " + c.Crates.Count.ToString() + " crates" + (deck.Model != null ? "" : " (no model drawn here)") + ".");
            return deck;
        }

        /// <summary>
        /// Adds the strap model under a conex model. Its asset path comes from the conex block's
        /// model path with everything after the last '?' replaced, so "a?b" becomes
        /// "a?SelrefenConexStraps20" for size 20. Any failure turns straps off for the session.
        /// </summary>
        private static void AddStraps(Transform model, int size)
        {
            if (strapsOff)
            {
                return;
            }
            try
            {
                Block block = Block.GetBlockByName(BlockName(size), false);
                string path;
                if (block == null || !block.Properties.Values.TryGetValue("Model", out path) || string.IsNullOrEmpty(path) || path.LastIndexOf('?') < 0)
                {
                    return;
                }
                path = path.Substring(0, path.LastIndexOf('?') + 1) + "SelrefenConexStraps" + size.ToString();
                GameObject straps;
                try
                {
                    straps = SmartFifthLoads.GameModel(path);
                }
                catch (Exception)
                {
                    straps = null;
                }
                if (straps == null)
                {
                    strapsOff = true;
                    Debug.LogWarning("[SELREFEN Roadmaster] Conex: no straps in the bundle (" + path + "); the conex rides without them.");
                    return;
                }
                GameObject clone = UnityEngine.Object.Instantiate(straps, model, false);
                clone.name = "SelrefenConexStraps";
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;
                foreach (Collider part in clone.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(part);
                }
            }
            catch (Exception e)
            {
                strapsOff = true;
                Debug.LogWarning("[SELREFEN Roadmaster] Conex: the straps off (" + e.GetType().Name + ": " + e.Message + ").");
            }
        }

        /// <summary>
        /// Destroys a deck's collider and model; either may already be gone.
        /// </summary>
        private static void DropDeck(Deck d)
        {
            if (d.Box != null)
            {
                UnityEngine.Object.Destroy(d.Box);
            }
            if (d.Model != null)
            {
                UnityEngine.Object.Destroy(d.Model);
            }
        }

        /// <summary>
        /// Hooks a grounded conex model when its block entity appears. The model is lifted by the
        /// resting offset, so it sits on the ground sampled by Supports, and its look is registered
        /// under the block position and dressed. Skipped on dedicated servers.
        /// </summary>
        internal static void GroundModel(Vector3i pos, BlockEntityData data)
        {
            if (disabled || data == null || data.transform == null || GameManager.IsDedicatedServer)
            {
                return;
            }
            try
            {
                Block block = data.blockValue.Block;
                float rest;
                float gap;
                if (block != null && block.isMultiBlock && Supports(TheWorld, block, data.blockValue.rotation, pos, out rest, out gap))
                {
                    data.transform.position += Vector3.up * rest;
                }
                Look look = LookOf(data.transform, block != null && block.GetBlockName() == BlockName(20) ? 20 : 40);
                gonePos.Clear();
                // A model transform reused for another position must not stay listed under its old
                // key, or two keys would drive the same doors.
                foreach (KeyValuePair<Vector3i, Look> pair in grounds)
                {
                    if (pair.Value.Root == data.transform && pair.Key != pos)
                    {
                        gonePos.Add(pair.Key);
                    }
                }
                foreach (Vector3i old in gonePos)
                {
                    grounds.Remove(old);
                }
                grounds[pos] = look;
                Conex conex = AtGround(pos);
                if (conex != null)
                {
                    Dress(look, conex);
                }
            }
            catch (Exception e)
            {
                Disable("the conex on the ground", e);
            }
        }

        /// <summary>
        /// Drops looks whose model is gone or inactive and redresses the rest. Dress returns early
        /// when nothing has changed.
        /// </summary>
        private static void Grounds()
        {
            gonePos.Clear();
            foreach (KeyValuePair<Vector3i, Look> pair in grounds)
            {
                Look look = pair.Value;
                if (look.Root == null || !look.Root.gameObject.activeInHierarchy)
                {
                    gonePos.Add(pair.Key);
                    continue;
                }
                Conex conex = AtGround(pair.Key);
                if (conex != null)
                {
                    Dress(look, conex);
                }
            }
            foreach (Vector3i pos in gonePos)
            {
                grounds.Remove(pos);
            }
        }

        /// <summary>
        /// Loads the conex model for a size from the block's Model property. Missing properties
        /// give null; a loading exception also turns off deck models.
        /// </summary>
        private static GameObject Prefab(int size)
        {
            Block block = Block.GetBlockByName(BlockName(size), false);
            string path;
            if (block == null || !block.Properties.Values.TryGetValue("Model", out path) || string.IsNullOrEmpty(path))
            {
                return null;
            }
            try
            {
                return SmartFifthLoads.GameModel(path);
            }
            catch (Exception e)
            {
                visualsOff = true;
                Debug.LogWarning("[SELREFEN Roadmaster] Feature off: the conex on a deck (" + e.GetType().Name + ": " + e.Message + ").");
                return null;
            }
        }

        /// <summary>
        /// Collects the door transforms of a conex model. The closed rotations come from the prefab
        /// rather than the instance, which may already be swung open; the instance's own rotation,
        /// or identity, is the fallback.
        /// </summary>
        private static Look LookOf(Transform root, int size)
        {
            Look look = new Look { Root = root, DoorL = root.Find("DoorL"), DoorR = root.Find("DoorR") };
            GameObject prefab = Prefab(size);
            Transform restL = prefab != null ? prefab.transform.Find("DoorL") : null;
            Transform restR = prefab != null ? prefab.transform.Find("DoorR") : null;
            look.RestL = restL != null ? restL.localRotation : look.DoorL != null ? look.DoorL.localRotation : Quaternion.identity;
            look.RestR = restR != null ? restR.localRotation : look.DoorR != null ? look.DoorR.localRotation : Quaternion.identity;
            return look;
        }

        private static string CrateModel(string block)
        {
            Block crateBlock = Block.GetBlockByName(block, false);
            string path;
            if (crateBlock == null || !crateBlock.Properties.Values.TryGetValue("Model", out path))
            {
                return null;
            }
            return path;
        }

        /// <summary>
        /// Brings a look up to date with a conex's Version. A new conex repaints it and resets the
        /// doors; every change rebuilds the crate models inside.
        /// </summary>
        private static void Dress(Look look, Conex c)
        {
            if (look.Root == null || (look.ConexId == c.Id && look.Shown == c.Version))
            {
                return;
            }
            bool newConex = look.ConexId != c.Id;
            look.ConexId = c.Id;
            look.Shown = c.Version;
            if (newConex)
            {
                // The paint index is the id's hash modulo the eight colours.
                Color paint = Paints[(int)(Hash(c.Id) % (uint)Paints.Length)];
                foreach (Renderer renderer in look.Root.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (materials[i] != null && materials[i].name.StartsWith("SELREFEN_ConexPaint", StringComparison.Ordinal))
                        {
                            // A property block per material slot changes this renderer's colour
                            // without altering the shared material.
                            MaterialPropertyBlock block = new MaterialPropertyBlock();
                            renderer.GetPropertyBlock(block, i);
                            block.SetColor("_Color", paint);
                            renderer.SetPropertyBlock(block, i);
                        }
                    }
                }
                // An angle of -1 makes Swing snap the doors to closed on the next frame.
                look.Angle = -1f;
            }
            // The old crate models are destroyed immediately, so the new container with the same
            // name is the only one found later.
            Transform old = look.Root.Find(CratesName);
            if (old != null)
            {
                UnityEngine.Object.DestroyImmediate(old.gameObject);
            }
            if (c.Crates.Count == 0)
            {
                return;
            }
            GameObject crates = new GameObject(CratesName);
            crates.SetActive(false);
            crates.transform.SetParent(look.Root, false);
            int layer = look.Root.gameObject.layer;
            int drawn = 0;
            for (int i = 0; i < c.Crates.Count; i++)
            {
                string model = CrateModel(c.Crates[i].Block);
                if (model == null)
                {
                    continue;
                }
                // Four crates per row: two columns and two layers. For example, i = 5 gives row 1
                // and slot 1, so x = +0.56, y = 0.16 + 0 + 0.5 = 0.66 and, for a 20-foot box, z =
                // -3.029 + 0.56 + 1 = -1.469.
                int row = i / 4;
                int slot = i % 4;
                float x = ((slot & 1) == 0 ? -1f : 1f) * StackX;
                float y = FloorY + (slot >> 1) * 1f + 0.5f;
                float z = -c.Length * 0.5f + FirstRow + row * RowPitch;
                try
                {
                    SmartFifthLoads.Place(crates.transform, model, new Vector3(x, y, z), 0f, layer);
                    drawn++;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[SELREFEN Roadmaster] Conex: no crate model for " + c.Crates[i].Block + " (" + e.Message + ").");
                    // The first model that fails to place stops the drawing; the count warning
                    // below reports how many were shown.
                    break;
                }
            }
            crates.SetActive(true);
            if (drawn != c.Crates.Count)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex " + c.Id + ": " + drawn.ToString() + " of " + c.Crates.Count.ToString() + " crates drawn.");
            }
        }

        /// <summary>
        /// The doors' open time is local to each machine, so host and clients each swing their own
        /// copy.
        /// </summary>
        private static void OpenDoors(Conex c)
        {
            doorsUntil[c.Id] = Time.time + DoorsOpenSeconds;
        }

        private static void AnimateDoors()
        {
            float now = Time.time;
            foreach (Deck deck in decks.Values)
            {
                if (deck.Look != null)
                {
                    Swing(deck.Look, now);
                }
            }
            foreach (Look look in grounds.Values)
            {
                Swing(look, now);
            }
        }

        /// <summary>
        /// Moves both doors toward open or closed at DoorDegreesPerSecond, mirrored left and right,
        /// on top of their closed rotations. For example, opening from 0 at 60 frames per second
        /// moves about 4.3 degrees a frame and reaches 255 in about 0.98 s.
        /// </summary>
        private static void Swing(Look look, float now)
        {
            if (look.Root == null || look.ConexId == null)
            {
                return;
            }
            float until;
            float target = doorsUntil.TryGetValue(look.ConexId, out until) && now < until ? DoorOpenDegrees : 0f;
            if (look.Angle == target)
            {
                return;
            }
            // An unset angle (-1) snaps to 0 first, so a newly dressed look starts closed.
            look.Angle = look.Angle < 0f ? 0f : Mathf.MoveTowards(look.Angle, target, DoorDegreesPerSecond * Time.deltaTime);
            if (look.DoorL != null)
            {
                look.DoorL.localRotation = Quaternion.AngleAxis(look.Angle, Vector3.up) * look.RestL;
            }
            if (look.DoorR != null)
            {
                look.DoorR.localRotation = Quaternion.AngleAxis(-look.Angle, Vector3.up) * look.RestR;
            }
        }

        /// <summary>
        /// Turns the whole feature off and logs where it failed; nothing turns it back on.
        /// </summary>
        private static void Disable(string what, Exception exception)
        {
            disabled = true;
            Debug.LogWarning("[SELREFEN Roadmaster] Feature off: the conex, at " + what + " (" + exception.GetType().Name + ": " + exception.Message + ").");
        }

        /// <summary>
        /// A packed crate: block name, rotation, lock flag, '|'-joined allowed users, and its
        /// serialized tile entity. On clients only Block is filled.
        /// </summary>
        internal sealed class Crate
        {
            internal string Block;
            internal byte Rotation;
            internal bool Locked;
            internal byte[] Bytes;
            internal string Users = string.Empty;
        }

        /// <summary>
        /// A container record. Trailer is the entity it rides on, or -1; Grounded and Ground give
        /// its multiblock parent when it is on the ground. Home is the trailer it was created for.
        /// Version counts changes so looks know when to redraw.
        /// </summary>
        internal sealed class Conex
        {
            internal string Id;
            internal int Size;
            internal bool Grounded;
            internal Vector3i Ground;
            internal byte Rotation;
            internal int Version;
            internal int Home = -1;
            internal int Trailer = -1;
            internal readonly List<Crate> Crates = new List<Crate>();

            /// <summary>
            /// 20 crates for a 20-foot box (five rows of four) and 44 for a 40-foot box (eleven
            /// rows). Any size other than 40 reads as 20.
            /// </summary>
            internal int Capacity
            {
                get
                {
                    if (this.Size != 40)
                    {
                        return 20;
                    }
                    return 44;
                }
            }

            /// <summary>
            /// Outer length in metres; any size other than 40 reads as 20.
            /// </summary>
            internal float Length
            {
                get
                {
                    if (this.Size != 40)
                    {
                        return 6.058f;
                    }
                    return 12.192f;
                }
            }
        }

        /// <summary>
        /// A crate taken out of a conex, the conex it came from, and the player allowed to place
        /// it, or -1 for no one in particular.
        /// </summary>
        private sealed class Ticket
        {
            internal Crate Crate;
            internal string Conex;
            internal int Asker = -1;
        }

        /// <summary>
        /// A placed crate block waiting for its tile entity, with the time it was placed and the
        /// player to tip.
        /// </summary>
        private sealed class Restore
        {
            internal string Ticket;
            internal Vector3i Pos;
            internal int Asker;
            internal float Since;
        }

        /// <summary>
        /// Handles on a drawn conex model: door transforms and their closed rotations, the conex
        /// and Version last drawn, and the current door angle, where -1 means unset.
        /// </summary>
        private sealed class Look
        {
            internal Transform Root;
            internal Transform DoorL;
            internal Transform DoorR;
            internal string ConexId;
            internal Quaternion RestL = Quaternion.identity;
            internal Quaternion RestR = Quaternion.identity;
            internal float Angle = -1f;
            internal int Shown = -1;
        }

        /// <summary>
        /// Objects for a conex riding a trailer: the solid box, the optional model and its look.
        /// </summary>
        private sealed class Deck
        {
            internal EntitySmartFifthTrailer Trailer;
            internal string ConexId;
            internal GameObject Box;
            internal GameObject Model;
            internal Look Look;
        }

        /// <summary>
        /// Where a conex sits on a trailer, in the physics transform's local space, and the deck
        /// collider it was measured from.
        /// </summary>
        private sealed class Seat
        {
            internal Vector3 Pos;
            internal Quaternion Rot;
            internal float TailZ;
            internal float HalfWidth;
            internal BoxCollider DeckBox;
        }

        /// <summary>
        /// Last sampled position and time of a trailer, and the horizontal speed between the last
        /// two samples.
        /// </summary>
        private sealed class Track
        {
            internal Vector3 Pos;
            internal float At;
            internal float Speed;
        }

        /// <summary>
        /// The local preview's mode, its target (conex, ticket or count), its visuals, and the last
        /// aim result: Spot, Rest, whether it is Valid, and Why not.
        /// </summary>
        private sealed class Placing
        {
            internal bool IsConex;
            internal string ConexId;
            internal string Ticket;
            internal bool All;
            internal int Count;
            internal Block Block;
            internal byte Rotation;
            internal GameObject Ghost;
            internal GameObject Box;
            internal Material BoxMaterial;
            internal bool Aimed;
            internal bool Valid;
            internal string Why;
            internal Vector3i Spot;
            internal float Rest;
            internal int TrailerId = -1;
        }
    }
}

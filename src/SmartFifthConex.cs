/*
 * Keeps the record of every conex that rides on, or has been set down from, a conex-sized flatbed,
 * and runs its life on the host: one box per flatbed, set down as a multi-block, loaded back,
 * crates packed in as saved tile-entity bytes and unpacked through tickets. Clients send requests
 * as NetPackageSelrefenRoadmasterConex operations; the host checks range, ownership, locks and
 * placement again, saves every conex to a text file and broadcasts the changed one. Tick drives
 * loading, the local placement preview, doors and, every quarter second, speeds, housekeeping and
 * drawing. Any caught exception calls Disable, which turns the whole feature off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    // Conexes for the "+" flatbeds: a trailer whose class names a conex size carries a
    // 20- or 40-foot box. The box is set down as a block, loaded back onto an empty
    // flatbed of its size, and the writable crates near it are packed in and unpacked
    // out again, with their contents, lock and users. The host decides and saves; every
    // client draws the box on its deck or on the ground.
    internal static class SmartFifthConex
    {
        // what a "+" transporter entity class says its deck is, in feet (Properties)
        internal const string PropSize = "selrefenConexSize";

        // commands between the conex and the game, which owns how they are shown
        internal const string DownCommand = "selrefen_conex_down";
        /// <summary>
        /// Menu command names, compared by string in GroundActivated; the snake_case pair and the
        /// camelCase set are separate names and must match whatever registers them.
        /// </summary>
        internal const string DeckUnpackCommand = "selrefen_conex_unpack";

        internal const string PackCommand = "selrefenConexPack";
        internal const string PackAllCommand = "selrefenConexPackAll";
        internal const string UnpackCommand = "selrefenConexUnpack";
        internal const string LoadCommand = "selrefenConexLoad";
        internal const string DoorsCommand = "selrefenConexDoors";
        internal const string UnpackAllCommand = "selrefenConexUnpackAll";
        /// <summary>
        /// The deck variant of unpack-all; UnpackAllDeck routes it into the same UnpackAll
        /// placement as the ground command.
        /// </summary>
        internal const string DeckUnpackAllCommand = "selrefen_conex_unpack_all";

        // every crate that may be packed is an ordinary game block with its own menu
        // options; packing one is added to that menu
        private static readonly string[] CrateBlocks =
        {
            "cntWoodWritableCrate",
            "cntWoodWritableCrateInsecure",
            "cntIronWritableCrate",
            "cntIronWritableCrateInsecure",
            "cntSteelWritableCrate",
            "cntSteelWritableCrateInsecure"
        };

        // eight colours for the boxes, one picked by each conex's id
        private static readonly Color[] Paints = new Color[]
        {
            new Color(0.10f, 0.22f, 0.42f),  // blue
            new Color(0.48f, 0.13f, 0.10f),  // rust
            new Color(0.16f, 0.33f, 0.22f),  // green
            new Color(0.80f, 0.38f, 0.10f),  // high-vis
            new Color(0.45f, 0.47f, 0.48f),  // galvanized
            new Color(0.62f, 0.52f, 0.38f),  // ply
            new Color(0.80f, 0.80f, 0.78f),  // white
            new Color(0.36f, 0.10f, 0.12f),  // maroon
        };

        // the unpack-all layout: stacks four across, two crates high
        private const int AllAcross = 4;
        /// <summary>
        /// Stacks needed are count/AllHigh rounded up, laid AllAcross wide: 9 crates give 5 stacks,
        /// four in the first row and one in a second row behind it.
        /// </summary>
        private const int AllHigh = 2;

        /// <summary>
        /// Written into the save-game folder by Save and read once per world by EnsureLoaded.
        /// </summary>
        private const string FileName = "SELREFENRoadmasterConex.txt";
        /// <summary>
        /// SeatOf takes the first non-trigger BoxCollider whose name starts with this as the deck
        /// the conex sits on.
        /// </summary>
        private const string DeckColliderName = "DryVanCollider";
        /// <summary>
        /// The child under a drawn conex that holds its crate models; Dress finds it by this name,
        /// destroys it and builds a new one.
        /// </summary>
        private const string CratesName = "SelrefenConexCrates";

        /// <summary>
        /// Also the collider and preview width; DistanceTo uses half of it, 1.219, as the box's
        /// half width.
        /// </summary>
        private const float Width = 2.438f;     // eight feet, both boxes
        /// <summary>
        /// Half of it, 1.2955, is the offset from the deck top or block foot to the conex's middle
        /// in Pose, Show and BuildDeck.
        /// </summary>
        private const float Height = 2.591f;    // an 8'6" conex

        // the two crates in a row, either side of the box's middle
        private const float StackX = 0.56f;

        // where the first crate of a column rests: on the box's floor
        private const float FloorY = 0.16f;

        // where the first row rests inside the conex, from its end, and the row spacing
        private const float FirstRow = 0.56f;
        /// <summary>
        /// Both the distance between rows along the box and the height of the upper crate in each
        /// stack, in Dress.
        /// </summary>
        private const float RowPitch = 1.0f;

        // how close the persons involved must be: near enough to pack, to ask from,
        // and how near an empty flatbed must be to take a box up
        private const float Reach = 10f;
        /// <summary>
        /// The host's limit for a request, from the asker to a crate, to the conex's outside, or to
        /// the unpack-all origin.
        /// </summary>
        private const float AskRange = 14f;
        /// <summary>
        /// Measured from the conex's middle to a flatbed's position; NearestFlatbed shrinks it to
        /// the best distance found so far.
        /// </summary>
        private const float LoadRange = 25f;

        // how still the trailer must be before a box is set down off it
        private const float StillSpeed = 0.3f;

        // the doors: open for a while, then shut again
        private const float DoorsOpenSeconds = 3.5f;
        /// <summary>
        /// At DoorDegreesPerSecond a full swing of 255 degrees takes about 0.98 s, so the doors
        /// stay fully open for roughly 1.5 s of the 3.5.
        /// </summary>
        private const float DoorOpenDegrees = 255f;
        private const float DoorDegreesPerSecond = 260f;

        // how long a crate is kept under its ticket while its new block is waited
        // for, before it goes back in the conex
        private const float RestoreWaitSeconds = 10f;

        // a ground more out of level than this under a new conex is refused
        private const float MaxGap = 1f;

        /// <summary>
        /// The aim ray's length while placing a conex, and the most the player may be from its
        /// trailer while asking or aiming.
        /// </summary>
        private const float ConexAimRange = 40f;
        /// <summary>
        /// The most a set-down spot may be from its trailer's position, checked both in Aim and on
        /// the host.
        /// </summary>
        private const float TrailerRange = 30f;
        /// <summary>
        /// Past this distance from the conex a crate or unpack-all placement is cancelled, and the
        /// host refuses unpack-all.
        /// </summary>
        private const float CarryRange = 60f;
        /// <summary>
        /// A single crate's aim length is CrateReach plus 2 m, unpack-all's plus 6 m; the aimed
        /// cell itself must lie within CrateReach.
        /// </summary>
        private const float CrateReach = 6f;

        /// <summary>
        /// The period of Tick's slow half: tracking, host housekeeping and drawing run four times a
        /// second, not every frame.
        /// </summary>
        private const float SlowEvery = 0.25f;

        /// <summary>
        /// One packed crate; Block and Bytes are what a new block is restored from, Locked and
        /// Users decide who may take it out.
        /// </summary>
        internal sealed class Crate
        {
            internal string Block;       // "cntWoodWritableCrate", ...
            internal byte Rotation;      // the way it faced: 0..3
            internal bool Locked;
            // who may take it out while it is locked: its owner and the lock's users,
            // '|'-separated
            internal string Users = string.Empty;
            /// <summary>
            /// Written by Write before the crate's storage is emptied; on clients it stays null,
            /// since State only sends the block names.
            /// </summary>
            internal byte[] Bytes;       // its tile entity, as b18 writes it
        }

        /// <summary>
        /// Shared between host and clients; clients rebuild theirs wholly from each state package,
        /// so only the host's copy is authoritative.
        /// </summary>
        internal sealed class Conex
        {
            internal string Id;          // twelve hex digits, unique
            internal int Size;           // 20 or 40, feet
            /// <summary>
            /// How many crates NearestWithRoom and the packing loops let in: 44 for a 40-foot box,
            /// 20 otherwise.
            /// </summary>
            internal int Capacity
            {
                get { return Size == 40 ? 44 : 20; }
            }
            /// <summary>
            /// The outside length in metres: 12.192 for 40 feet, 6.058 otherwise; used for the
            /// collider, the preview and DistanceTo.
            /// </summary>
            internal float Length
            {
                get { return Size == 40 ? 12.192f : 6.058f; }
            }

            /// <summary>
            /// Set once when Inherent creates the box; HomeOf, CanTake, ClaimOwner and MayUse's
            /// allowed-users check go by it.
            /// </summary>
            internal int Home = -1;      // the flatbed it came with
            internal int Trailer = -1;   // the entity carrying it now, or -1 on the ground
            /// <summary>
            /// A box is either on a trailer (Trailer &gt;= 0) or grounded; with neither,
            /// NearestWithRoom and Pose skip it.
            /// </summary>
            internal bool Grounded;
            internal Vector3i Ground;    // where the block is, once set down
            internal byte Rotation;      // the block's own rotation then

            // the home flatbed's owner, as a combined id; empty while it has none
            internal string Owner = string.Empty;

            // what is packed, in the order it went in
            internal readonly List<Crate> Crates = new List<Crate>();

            internal int Version; // bumped on every change, for the drawing to check
        }

        // a crate out of its conex while its new block is placed
        private sealed class Ticket
        {
            /// <summary>
            /// While a ticket exists its crate is in no conex's list; Save writes it as a "T" line
            /// so it survives a restart.
            /// </summary>
            internal Crate Crate;
            internal string Conex; // the box it came out of
            /// <summary>
            /// The entity id allowed to place or return the crate; -1 for tickets read from the
            /// file, which any player may return.
            /// </summary>
            internal int Asker = -1;
        }

        // a block whose restoration is waited for, and by whom the failure is told
        private sealed class Restore
        {
            /// <summary>
            /// One placed crate block waited for; Restores matches Pos against Ticket's crate name
            /// and gives up after RestoreWaitSeconds from Since.
            /// </summary>
            internal string Ticket;
            internal Vector3i Pos;
            internal int Asker;
            internal float Since;
        }

        // what one client draws a conex with: its colour, crates and doors
        private sealed class Look
        {
            internal Transform Root;     // the conex object
            internal Transform DoorL;
            internal Transform DoorR;
            internal string ConexId;     // whose contents are drawn right now
            internal Quaternion RestL = Quaternion.identity;
            internal Quaternion RestR = Quaternion.identity;
            internal float Angle = -1f;  // how far the doors are swung, right now
            /// <summary>
            /// Dress compares this and ConexId with the conex's Version and skips the rebuild while
            /// both still match.
            /// </summary>
            internal int Shown = -1;     // the version those contents were drawn at
        }

        // one deck's drawn conex and collision, by the trailer's entity id
        private sealed class Deck
        {
            /// <summary>
            /// A deck is kept only while this trailer lives and still carries ConexId; Decks drops
            /// it otherwise.
            /// </summary>
            internal EntitySmartFifthTrailer Trailer;
            internal string ConexId;     // whose contents the model shows right now
            internal GameObject Box;     // the invisible collider, a child of the deck
            internal GameObject Model;   // the drawn conex, null on a dedicated server
            internal Look Look;          // its markings, colour and doors, null without one
        }

        // where to put a conex on a trailer, from its own physics
        private sealed class Seat
        {
            /// <summary>
            /// Cached per trailer in seats; derived from the deck collider in the trailer's physics
            /// space, so it does not move with the model.
            /// </summary>
            internal Vector3 Pos;        // on the trailer's PHYSICS transform
            internal Quaternion Rot;
            internal float TailZ;        // the deck's rear edge
            internal float HalfWidth;    // half its body's own width
            internal BoxCollider DeckBox; // the game's own collider for the same deck
        }

        // how fast a trailer is going, from where it was
        private sealed class Track
        {
            /// <summary>
            /// Last slow-tick position and time; Speed is horizontal metres per second between the
            /// two slow ticks.
            /// </summary>
            internal Vector3 Pos;
            internal float At;
            internal float Speed;
        }

        // a conex or a crate being aimed at the ground by the local player
        private sealed class Placing
        {
            internal bool IsConex;
            internal string ConexId;
            internal string Ticket;
            /// <summary>
            /// All means unpack-all: Count crates laid out by AllLayout; with neither IsConex nor
            /// All a single ticketed crate is placed.
            /// </summary>
            internal bool All;
            internal int Count;
            internal Block Block;
            internal byte Rotation;
            internal GameObject Ghost;
            internal GameObject Box;
            internal Material BoxMaterial;
            /// <summary>
            /// Aimed says a cell was hit and the preview is shown; Valid says that cell passed the
            /// placement checks; Why holds the refusal text.
            /// </summary>
            internal bool Aimed;
            internal bool Valid;
            internal string Why;
            internal Vector3i Spot;
            /// <summary>
            /// How high the conex's floor rests above Spot's block, from Supports; the preview is
            /// lifted by it.
            /// </summary>
            internal float Rest;
            /// <summary>
            /// Only set for a conex placement; UpdatePlacing cancels when this trailer is gone, too
            /// far, or carries another box.
            /// </summary>
            internal int TrailerId = -1;
        }

        /// <summary>
        /// EnsureLoaded compares the current world with this and clears every record when it
        /// changes.
        /// </summary>
        private static World loadedWorld;
        /// <summary>
        /// The host's save file path once read for this world; Save writes nothing and Tick creates
        /// nothing until it is set.
        /// </summary>
        private static string loadedFor;
        /// <summary>
        /// Set only by Disable and never cleared here, so one caught exception leaves the conex off
        /// for the session.
        /// </summary>
        private static bool disabled;
        /// <summary>
        /// The client's one sync request (op 1) per world; reset by EnsureLoaded when the world
        /// changes.
        /// </summary>
        private static bool queried;
        /// <summary>
        /// Set when a conex model fails to load; BuildDeck then makes only the invisible collider.
        /// </summary>
        private static bool visualsOff;
        /// <summary>
        /// The time at or after which Tick's slow half runs again.
        /// </summary>
        private static float nextSlow;
        /// <summary>
        /// The local player's one placement in progress; BeginPlacing ends any earlier one first.
        /// </summary>
        private static Placing placing;
        /// <summary>
        /// Set once the straps fail to load, so AddStraps stops trying for the session.
        /// </summary>
        private static bool strapsOff;

        /// <summary>
        /// Every conex by its id; the OnDeck, HomeOf and AtGround lookups scan it linearly.
        /// </summary>
        private static readonly Dictionary<string, Conex> all =
            new Dictionary<string, Conex>(StringComparer.Ordinal);
        /// <summary>
        /// Crates out of their conex, by ticket id, until restored into a new block or put back.
        /// </summary>
        private static readonly Dictionary<string, Ticket> tickets =
            new Dictionary<string, Ticket>(StringComparer.Ordinal);
        /// <summary>
        /// Placed crate blocks whose tile entity has yet to be filled; Restores walks it on the
        /// host.
        /// </summary>
        private static readonly List<Restore> restores = new List<Restore>();
        /// <summary>
        /// Every registered conex-sized trailer by entity id; trailers of size 0 are never added.
        /// </summary>
        private static readonly Dictionary<int, EntitySmartFifthTrailer> flatbeds =
            new Dictionary<int, EntitySmartFifthTrailer>();
        /// <summary>
        /// SizeOf's cache by entity class, zero included, so properties are parsed once per class.
        /// </summary>
        private static readonly Dictionary<int, int> sizeByClass =
            new Dictionary<int, int>();
        /// <summary>
        /// SeatOf's cache; an entry whose DeckBox was destroyed is computed again.
        /// </summary>
        private static readonly Dictionary<int, Seat> seats =
            new Dictionary<int, Seat>();
        /// <summary>
        /// Parked reads these speeds; TrackFlatbeds updates them and drops those of gone trailers.
        /// </summary>
        private static readonly Dictionary<int, Track> tracks =
            new Dictionary<int, Track>();
        /// <summary>
        /// The drawn conex and collider on each carrying trailer, by its entity id; built and
        /// dropped by Decks.
        /// </summary>
        private static readonly Dictionary<int, Deck> decks =
            new Dictionary<int, Deck>();
        private static readonly Dictionary<Vector3i, Look> grounds =
            new Dictionary<Vector3i, Look>(); // a placed block's position on the map
        /// <summary>
        /// When each conex's doors shut again; Swing aims at DoorOpenDegrees until then and back to
        /// zero after.
        /// </summary>
        private static readonly Dictionary<string, float> doorsUntil =
            new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch lists reused on every call to spare allocations; layout is filled by AllLayout
        /// and read right after by UnpackAllOnHost and Aim.
        /// </summary>
        private static readonly List<Entity> nearby = new List<Entity>();
        private static readonly List<Vector3i> layout = new List<Vector3i>();
        private static readonly List<int> goneIds = new List<int>();
        private static readonly List<Vector3i> gonePos = new List<Vector3i>();

        /// <summary>
        /// Lets GroundCommands and outside code hold back other actions while a preview is up.
        /// </summary>
        internal static bool IsPlacing
        {
            get { return placing != null; }
        }

        /// <summary>
        /// May be null before the game's connection manager exists, so every use checks it.
        /// </summary>
        private static ConnectionManager Net
        {
            get { return SingletonMonoBehaviour<ConnectionManager>.Instance; }
        }

        /// <summary>
        /// Only the six writable crate blocks in CrateBlocks may be packed; null gives false.
        /// </summary>
        internal static bool IsCrate(string block)
        {
            return block != null && Array.IndexOf(CrateBlocks, block) >= 0;
        }

        /// <summary>
        /// The multi-block name for a size, e.g. 20 gives "selrefenConex20".
        /// </summary>
        private static string BlockName(int size)
        {
            return "selrefenConex" + size.ToString();
        }

        /// <summary>
        /// The first 12 of a GUID's 32 hex digits, used both for conex ids and for tickets.
        /// </summary>
        private static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        // ---- flatbeds and where their conex is ---------------------------

        // the conex size a vehicle's class says it carries, 0 for none
        internal static int SizeOf(EntityVehicle vehicle)
        {
            // Returns 20, 40 or 0; any other or unparsable property value counts as 0, i.e. no
            // conex.
            if (vehicle == null)
            {
                return 0;
            }
            int size;
            if (sizeByClass.TryGetValue(vehicle.entityClass, out size))
            {
                return size;
            }
            DynamicProperties properties = vehicle.vehicle != null
                ? vehicle.vehicle.Properties : null;
            if (properties == null)
            {
                return 0;
            }
            if (!int.TryParse(properties.GetString(PropSize), out size)
                || (size != 20 && size != 40))
            {
                size = 0;
            }
            // Zero is cached too, so vehicles of other classes are not parsed again each call.
            sizeByClass[vehicle.entityClass] = size;
            return size;
        }

        internal static void Register(EntitySmartFifthTrailer trailer)
        {
            // Called for every trailer; only those whose class names a conex size are tracked.
            try
            {
                if (disabled || trailer == null || SizeOf(trailer) == 0)
                {
                    return;
                }
                flatbeds[trailer.entityId] = trailer;
                // A fresh track has speed 0, so a newly registered trailer counts as parked until
                // two slow ticks measure it.
                tracks[trailer.entityId] = new Track { Pos = trailer.position, At = Time.time };
            }
            catch (Exception ex)
            {
                Disable("the flatbed's setup", ex);
            }
        }

        /// <summary>
        /// Where a conex sits on a trailer, computed once from its deck collider in physics space.
        /// </summary>
        private static Seat SeatOf(EntitySmartFifthTrailer trailer)
        {
            Seat seat;
            // The DeckBox test uses Unity's destroyed-object check, so a rebuilt vehicle body gets
            // a new seat.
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
            // Searches inactive children too; the first matching non-trigger box wins.
            foreach (BoxCollider box in trailer.vehicleRB.GetComponentsInChildren<BoxCollider>(true))
            {
                if (box != null && !box.isTrigger
                    && box.name.StartsWith(DeckColliderName, StringComparison.Ordinal))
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
            // The eight corners of the deck box, each axis at plus or minus half its size, brought
            // into physics space to get its bounds there.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new Vector3((corner & 1) == 0 ? -0.5f : 0.5f,
                    (corner & 2) == 0 ? -0.5f : 0.5f, (corner & 4) == 0 ? -0.5f : 0.5f);
                Vector3 local = physics.InverseTransformPoint(deckBox.transform.TransformPoint(
                    deckBox.center + Vector3.Scale(deckBox.size, sign)));
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }
            // The seat is the top middle of the deck, turned 180 degrees about y; TailZ and
            // HalfWidth are the rear edge and half width in that space.
            seat = new Seat
            {
                DeckBox = deckBox,
                Pos = new Vector3((min.x + max.x) * 0.5f, max.y, (min.z + max.z) * 0.5f),
                Rot = Quaternion.Euler(0f, 180f, 0f),
                TailZ = min.z,
                HalfWidth = (max.x - min.x) * 0.5f
            };
            seats[trailer.entityId] = seat;
            return seat;
        }

        /// <summary>
        /// Each conex has at most one trailer, but the scan returns the first in dictionary order
        /// if two ever claimed one.
        /// </summary>
        private static Conex OnDeck(int trailerId)
        {
            foreach (Conex c in all.Values)
            {
                if (c.Trailer == trailerId)
                {
                    return c;
                }
            }
            return null;
        }

        private static Conex HomeOf(int trailerId)
        {
            foreach (Conex c in all.Values)
            {
                if (c.Home == trailerId)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Only grounded boxes match, by their parent block position.
        /// </summary>
        private static Conex AtGround(Vector3i pos)
        {
            foreach (Conex c in all.Values)
            {
                if (c.Grounded && c.Ground == pos)
                {
                    return c;
                }
            }
            return null;
        }

        // the middle of a conex in the world, and how it is turned
        private static bool Pose(Conex c, World world, out Vector3 middle, out Quaternion rotation)
        {
            // Defaults stay when false is returned, so callers must check the result.
            middle = Vector3.zero;
            rotation = Quaternion.identity;
            // On a trailer: the seat in world space, raised by half the box height, with
            // Origin.position added to turn the Unity position into a world one.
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
                middle = physics.TransformPoint(seat.Pos) + rotation * new Vector3(0f, 1.2955f, 0f)
                    + Origin.position;
                return true;
            }
            if (!c.Grounded)
            {
                return false;
            }
            // On the ground the block's own rotation is used; without the block the rotation stays
            // identity.
            Block block = Block.GetBlockByName(BlockName(c.Size), false);
            if (block != null)
            {
                rotation = block.shape.GetRotation(new BlockValue { type = block.blockID, rotation = c.Rotation });
            }
            // A grounded box's middle is its parent block's centre raised by half the box height;
            // Supports' rest is not added here.
            middle = c.Ground.ToVector3() + new Vector3(0.5f, 1.2955f, 0.5f);
            return true;
        }

        // how far a point is from the outside of a conex
        private static float DistanceTo(Conex c, World world, Vector3 point)
        {
            Vector3 middle;
            Quaternion rotation;
            if (!Pose(c, world, out middle, out rotation))
            {
                return float.MaxValue;
            }
            // The point in the box's own frame; each axis keeps only how far it lies past the half
            // size, so any point inside gives 0, and one 2 m beyond a side gives local x 3.219 and
            // a distance of 2.
            Vector3 local = Quaternion.Inverse(rotation) * (point - middle);
            Vector3 outside = new Vector3(
                Mathf.Max(0f, Mathf.Abs(local.x) - 1.219f),
                Mathf.Max(0f, Mathf.Abs(local.y) - 1.2955f),
                Mathf.Max(0f, Mathf.Abs(local.z) - c.Length * 0.5f));
            return outside.magnitude;
        }

        /// <summary>
        /// Parked needs both the rigidbody's own velocity (unless kinematic) and the slow-tick
        /// ground speed to be at or under StillSpeed.
        /// </summary>
        private static bool Parked(EntitySmartFifthTrailer trailer)
        {
            if (trailer == null || trailer.IsDead() || trailer.vehicleRB == null)
            {
                return false;
            }
            if (!trailer.vehicleRB.isKinematic
                && trailer.vehicleRB.velocity.magnitude > StillSpeed)
            {
                return false;
            }
            Track track;
            // A trailer with no track yet counts as parked.
            return !tracks.TryGetValue(trailer.entityId, out track) || track.Speed <= StillSpeed;
        }

        // ---- a conex down by hand -----------------------------------------

        // may the local player set the deck's conex down: no preview up, the trailer
        // parked, not locked against him, and the conex his to use
        internal static bool CanSetDown(EntitySmartFifthTrailer trailer,
            EntityPlayerLocal player)
        {
            // OnDeck runs twice; the first result being non-null keeps MayUse from getting a null
            // box.
            return !disabled && player != null && player.AttachedToEntity == null && !IsPlacing
                && trailer != null && OnDeck(trailer.entityId) != null
                && Parked(trailer) && !trailer.IsLockedForLocalPlayer(player)
                && MayUse(OnDeck(trailer.entityId), Local);
        }

        // the same, with something in the conex to unpack
        internal static bool CanUnpackDeck(EntitySmartFifthTrailer trailer,
            EntityPlayerLocal player)
        {
            // The null conex is never dereferenced: CanSetDown already fails when there is no box
            // on the deck.
            Conex c = trailer != null ? OnDeck(trailer.entityId) : null;
            return CanSetDown(trailer, player) && c.Crates.Count > 0;
        }

        // a conex flatbed may be taken up only with no conex of its own at all, or
        // with its own conex aboard and empty
        internal static bool CanTake(EntitySmartFifthTrailer trailer)
        {
            // Vehicles that are not conex flatbeds, and everything while disabled, may always be
            // taken.
            if (disabled || trailer == null || SizeOf(trailer) == 0)
            {
                return true;
            }
            Conex aboard = OnDeck(trailer.entityId);
            Conex home = HomeOf(trailer.entityId);
            // With no box aboard the flatbed may go only if no box calls it home; with one aboard
            // it must be its own and empty, so one carrying another's box is kept.
            return aboard == null ? home == null
                : aboard == home && aboard.Crates.Count == 0;
        }

        // the local player starts placing the deck's conex, turned the way it
        // stands on the deck
        internal static void SetDown(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            // Only starts the local preview; the host checks everything again in SetDownOnHost
            // when the player confirms.
            if (!CanSetDown(trailer, player))
            {
                return;
            }
            Conex aboard = OnDeck(trailer.entityId);
            Block block = Block.GetBlockByName(BlockName(aboard.Size), false);
            Seat seat = SeatOf(trailer);
            if (block == null || !block.isMultiBlock || seat == null)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex: no " + BlockName(aboard.Size)
                    + " block (SELREFEN Quartermaster Flatbeds) or no deck on trailer "
                    + trailer.entityId + ".");
                ShowTip("selrefenConexCantPlace", 0, 0, "no conex block in this game");
                return;
            }
            // The preview starts turned the way the box stands on the deck: the block rotation
            // whose front best matches the seat's forward.
            BeginPlacing(new Placing
            {
                IsConex = true, ConexId = aboard.Id, TrailerId = trailer.entityId,
                Block = block,
                Rotation = RotationFacing(block,
                    trailer.PhysicsTransform.rotation * seat.Rot * Vector3.forward)
            });
        }

        // unpacking the conex on a deck: every crate, or the last that may be taken
        internal static void UnpackAllDeck(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            if (CanUnpackDeck(trailer, player))
            {
                UnpackAll(OnDeck(trailer.entityId), player);
            }
        }

        /// <summary>
        /// Unpacks the deck's conex the same way as a grounded one; CanUnpackDeck also needs the
        /// trailer parked.
        /// </summary>
        internal static void UnpackDeck(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            if (CanUnpackDeck(trailer, player))
            {
                Unpack(OnDeck(trailer.entityId), player);
            }
        }

        // ---- a conex on the ground -----------------------------------------

        internal static string GroundPrompt(Vector3i pos, BlockValue bv)
        {
            // The size shown follows the block itself; any block other than the 20 says 40.
            Conex c = AtGround(pos);
            string size = bv.Block != null && bv.Block.GetBlockName() == BlockName(20)
                ? "20" : "40";
            try
            {
                // "{0}" is passed as the first argument, so the returned text keeps a {0}
                // placeholder for the caller; a broken template also returns "{0}".
                return string.Format(Localization.Get(
                    "selrefenConexPrompt", false, null), "{0}",
                    c != null ? c.Crates.Count : 0, c != null ? c.Capacity : 0, size);
            }
            catch (FormatException)
            {
                return "{0}";
            }
        }

        // the menu of a conex on the ground: the doors for anyone, the rest for
        // those who may use it
        internal static BlockActivationCommand[] GroundCommands(
            Vector3i pos, EntityAlive focusing)
        {
            EntityPlayerLocal player = focusing as EntityPlayerLocal;
            Conex c = AtGround(pos);
            // "here": the feature on, a local player on foot, a conex at this block and no preview
            // up.
            bool here = !disabled && player != null
                && player.AttachedToEntity == null && c != null && !IsPlacing;
            bool mine = here && MayUse(c, Local);
            // The doors are open to anyone here; unpack needs a crate, unpack-all two or more,
            // load an empty parked flatbed nearby, all only for a player who may use the box.
            return new[]
            {
                new BlockActivationCommand(DoorsCommand, "search", here, false, null),
                new BlockActivationCommand(UnpackCommand, "hand",
                    mine && c.Crates.Count > 0, false, null),
                new BlockActivationCommand(UnpackAllCommand, "hand",
                    mine && c.Crates.Count > 1, false, null),
                new BlockActivationCommand(LoadCommand, "hand",
                    mine && NearestFlatbed(c, TheWorld, player) != null, false, null)
            };
        }

        internal static void GroundActivated(string command, Vector3i pos,
            EntityPlayerLocal player)
        {
            // The same gate as GroundCommands is checked again, since the menu can be stale by the
            // time a command comes in.
            Conex c = AtGround(pos);
            if (disabled || c == null || player == null
                || player.AttachedToEntity != null || IsPlacing)
            {
                return;
            }
            // OpenDoors only sets this client's timer; no package is sent, so the swing is not
            // told to others from here.
            if (command == DoorsCommand)
            {
                OpenDoors(c); // just a look, no lock -- anyone may open the box
                return;
            }
            // the rest only for those who may use the conex
            if (!MayUse(c, Local))
            {
                ShowTip("selrefenConexNotYours", 0, 0, null);
                return;
            }
            // UnpackAll is also taken with one crate, though the menu shows it only from two.
            if (command == UnpackCommand && c.Crates.Count > 0)
            {
                Unpack(c, player);
                return;
            }
            if (command == UnpackAllCommand && c.Crates.Count > 0)
            {
                UnpackAll(c, player);
                return;
            }
            if (command != LoadCommand
                || NearestFlatbed(c, TheWorld, player) == null)
            {
                return;
            }
            // A client sends op 5 with the box id; the host's own player goes straight to
            // LoadOnHost.
            if (!IsServer)
            {
                NetPackageSelrefenRoadmasterConex p = NetPackageManager
                    .GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(NetPackageSelrefenRoadmasterConex.OpLoad);
                p.Id = c.Id;
                Net.SendToServer(p);
            }
            else
            {
                LoadOnHost(c.Id, player.entityId);
            }
        }

        // ---- packing a crate up --------------------------------------------

        // two more commands on a writable crate's menu, packing it or every crate
        // around it, while a conex with room is near enough; they go after the
        // game's own
        internal static BlockActivationCommand[] WithPack(
            BlockActivationCommand[] commands, BlockValue bv, Vector3i pos,
            EntityAlive focusing)
        {
            // Any exception here disables the whole feature but still returns the game's own menu
            // unchanged.
            try
            {
                EntityPlayerLocal player = focusing as EntityPlayerLocal;
                World world = TheWorld;
                // Bails out early and returns the game's commands for anything but an
                // unlocked-to-the-player crate parent block while some conex exists.
                if (disabled || commands == null || commands.Length == 0 || player == null
                    || player.AttachedToEntity != null || world == null || all.Count == 0
                    || bv.ischild || bv.Block == null
                    || !IsCrate(bv.Block.GetBlockName()))
                {
                    return commands;
                }
                TileEntityComposite te = world.GetTileEntity(pos) as TileEntityComposite;
                if (te == null || te.GetFeature<TEFeatureStorage>() == null)
                {
                    return commands;
                }
                // A locked crate is offered only to a user its lock allows, by the local platform
                // identifier.
                TEFeatureLockable keyed = te.GetFeature<TEFeatureLockable>();
                if (keyed != null && keyed.IsLocked()
                    && !keyed.IsUserAllowed(Platform.PlatformManager
                        .InternalLocalUserIdentifier))
                {
                    return commands; // not the player's to pack
                }
                Vector3 middle = pos.ToVector3() + new Vector3(0.5f, 0.5f, 0.5f);
                // The two commands show only when a conex the local player may use has room within
                // Reach of the crate's middle.
                if (NearestWithRoom(world, middle, Local,
                        true) == null)
                {
                    return commands;
                }
                // The game's commands keep their indices; the pack pair is appended after them.
                BlockActivationCommand[] extended = new BlockActivationCommand[commands.Length + 2];
                Array.Copy(commands, extended, commands.Length);
                extended[commands.Length] = new BlockActivationCommand(
                    PackCommand, "hand", true, false, null);
                extended[commands.Length + 1] = new BlockActivationCommand(
                    PackAllCommand, "hand", true, false, null);
                return extended;
            }
            catch (Exception ex)
            {
                Disable("the crate's menu", ex);
                return commands;
            }
        }

        // stow every writable crate near the conex into it, closest first, until
        // it is full
        internal static void PackAll(Vector3i pos, EntityPlayerLocal player)
        {
            if (disabled || player == null)
            {
                return;
            }
            // A client sends op 13 with the aimed crate's position; the host searches and packs
            // around the conex near it.
            if (!IsServer)
            {
                NetPackageSelrefenRoadmasterConex p = NetPackageManager
                    .GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(13);
                p.Pos = pos;
                Net.SendToServer(p);
            }
            else
            {
                PackAllOnHost(pos, player.entityId);
            }
        }

        /// <summary>
        /// A client sends op 6 with the crate's position; the host's own player packs it directly.
        /// </summary>
        internal static void Pack(Vector3i pos, EntityPlayerLocal player)
        {
            if (disabled || player == null)
            {
                return;
            }
            if (!IsServer)
            {
                NetPackageSelrefenRoadmasterConex p = NetPackageManager
                    .GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(NetPackageSelrefenRoadmasterConex.OpPack);
                p.Pos = pos;
                Net.SendToServer(p);
            }
            else
            {
                PackOnHost(pos, player.entityId);
            }
        }

        /// <summary>
        /// A client sends op 7 with the conex id; the crate comes back to the asker as a ticket to
        /// place.
        /// </summary>
        private static void Unpack(Conex c, EntityPlayerLocal player)
        {
            if (c == null || player == null)
            {
                return;
            }
            if (!IsServer)
            {
                NetPackageSelrefenRoadmasterConex p = NetPackageManager
                    .GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(NetPackageSelrefenRoadmasterConex.OpUnpack);
                p.Id = c.Id;
                Net.SendToServer(p);
            }
            else
            {
                UnpackOnHost(c.Id, player.entityId);
            }
        }

        // every crate at once, set out in stacks two high, turned the way the player
        // looks; the host checks the layout again
        private static void UnpackAll(Conex c, EntityPlayerLocal player)
        {
            // Starts a local unpack-all preview; Count is every crate, though the host lays out
            // only those the player may take.
            if (c == null || player == null || c.Crates.Count == 0 || IsPlacing)
            {
                return;
            }
            // The preview shows the last crate's block, the one the host would take out first.
            Block block = Block.GetBlockByName(c.Crates[c.Crates.Count - 1].Block, false);
            Camera camera = player.playerCamera != null ? player.playerCamera : Camera.main;
            Vector3 forward = camera != null ? camera.transform.forward : Vector3.forward;
            // The camera's heading in quarter turns: 0 looks along +z, 1 along +x; 350 degrees
            // gives 3.89, rounds to 4, and & 3 wraps it to 0.
            byte rotation = (byte)(Mathf.RoundToInt(
                Mathf.Repeat(Mathf.Atan2(forward.x, forward.z)
                    * Mathf.Rad2Deg, 360f) / 90f) & 3);
            BeginPlacing(new Placing
            {
                All = true, Count = c.Crates.Count, ConexId = c.Id,
                Block = block, Rotation = rotation
            });
        }

        /// <summary>
        /// The platform identifier for an entity: from its persistent data, or the local one when
        /// the entity is the host's own player; null otherwise.
        /// </summary>
        private static PlatformUserIdentifierAbs UserOf(int entityId)
        {
            PersistentPlayerList list = GameManager.Instance != null
                ? GameManager.Instance.persistentPlayers : null;
            PersistentPlayerData data = list != null
                ? list.GetPlayerDataFromEntityID(entityId) : null;
            if (data != null && data.PrimaryId != null)
            {
                return data.PrimaryId;
            }
            EntityPlayerLocal player = TheWorld != null
                ? TheWorld.GetPrimaryPlayer() : null;
            return player != null && player.entityId == entityId
                ? Platform.PlatformManager.InternalLocalUserIdentifier : null;
        }

        /// <summary>
        /// An unlocked crate goes to anyone; a locked one only to an identifier in its
        /// '|'-separated Users, which PackInto filled with the owner and the lock's users.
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

        // ---- who may use a conex -----------------------------------------

        private static bool IsServer
        {
            // False while there is no connection manager, so the host-side paths are not taken
            // then.
            get { return Net != null && Net.IsServer; }
        }

        // A conex belongs to the owner of the flatbed it came with. Its owner, his
        // allies and the users let into that flatbed may set it down, load it, pack
        // and unpack it; while it has no owner, anyone may.

        private static World TheWorld
        {
            get { return GameManager.Instance != null ? GameManager.Instance.World : null; }
        }

        /// <summary>
        /// The local player's platform identifier; the client passes it to MayUse, while the host
        /// asks with UserOf of the sender.
        /// </summary>
        private static PlatformUserIdentifierAbs Local
        {
            get { return Platform.PlatformManager.InternalLocalUserIdentifier; }
        }

        // may this player use a conex: its owner, an ally of his, or a user let into
        // its home flatbed
        private static bool MayUse(Conex c, PlatformUserIdentifierAbs who)
        {
            // a box with no owner, or a single-player game: anyone
            if (c == null || string.IsNullOrEmpty(c.Owner)
                || (Net != null && Net.IsSinglePlayer))
            {
                return true;
            }
            // With an owner set and no identifier to test, nobody is let in.
            if (who == null)
            {
                return false;
            }
            if (who.CombinedString == c.Owner)
            {
                return true;
            }
            // The owner's stored combined id is parsed back to ask the owner's persistent data
            // whether the player is an ally.
            PersistentPlayerList list = GameManager.Instance != null
                ? GameManager.Instance.persistentPlayers : null;
            PlatformUserIdentifierAbs owner;
            if (list != null
                && PlatformUserIdentifierAbs.TryFromCombinedString(c.Owner, out owner))
            {
                PersistentPlayerData data = list.GetPlayerData(owner);
                if (data != null && data.IsAlly(who))
                {
                    return true;
                }
            }
            // a user let into its home flatbed
            EntityVehicle home = TheWorld != null
                ? TheWorld.GetEntity(c.Home) as EntityVehicle : null;
            // Last, the players allowed into the box's home flatbed may use it; a gone home
            // flatbed lets no one in this way.
            return home != null && home.vehicle != null
                && home.vehicle.AllowedUsers != null
                && home.vehicle.AllowedUsers.Contains(who);
        }

        // is a vehicle locked against a player: locked, not his, and he is not one
        // of its users
        private static bool LockedFor(EntityVehicle v, PlatformUserIdentifierAbs who)
        {
            // Unlocked vehicles, and locked ones with no owner, are open to everyone.
            if (v == null || !v.IsLocked())
            {
                return false;
            }
            PlatformUserIdentifierAbs owner = v.GetOwner();
            if (owner == null || (who != null && owner.Equals(who)))
            {
                return false;
            }
            // A locked, owned vehicle is closed to an unknown player and to anyone not in its
            // allowed users.
            return who == null || v.vehicle == null || v.vehicle.AllowedUsers == null
                || !v.vehicle.AllowedUsers.Contains(who);
        }

        // the conex takes the owner of its home flatbed, once, while it has none
        private static bool ClaimOwner(Conex c, EntitySmartFifthTrailer home)
        {
            // Only the box's home flatbed can give it an owner, and only while it has none, so
            // ownership never changes once set.
            if (c == null || !string.IsNullOrEmpty(c.Owner) || home == null
                || home.entityId != c.Home)
            {
                return false;
            }
            PlatformUserIdentifierAbs owner = home.GetOwner();
            if (owner == null)
            {
                return false;
            }
            c.Owner = owner.CombinedString;
            return true;
        }

        // a refusal, logged with whose conex it is, and told to the player
        private static void NotYours(Conex c, int askerId, string what)
        {
            // Logs the refusal on the host and sends the asker the not-yours tip.
            Debug.Log("[SELREFEN Roadmaster] Conex " + (c != null ? c.Id : "?") + ": player "
                + askerId + "'s " + what + " refused (the conex is "
                + (c != null ? c.Owner : "?")
                + "'s; the player is not its owner, an ally or let in by its flatbed's password).");
            Tip(askerId, "selrefenConexNotYours", 0, 0, null);
        }

        // ---- searching around ----------------------------------------------

        // the conex with room nearest to a point, within reach, on the ground or on
        // a parked trailer
        private static Conex NearestWithRoom(World world, Vector3 point,
            PlatformUserIdentifierAbs who, bool onlyTheirs)
        {
            // Starting at Reach makes it also the cutoff: a box whose outside is more than 10 m
            // away is never chosen.
            Conex best = null;
            float bestRange = Reach;
            foreach (Conex c in all.Values)
            {
                // Full boxes and those neither grounded nor on a trailer are passed over.
                if (c.Crates.Count >= c.Capacity || (!c.Grounded && c.Trailer < 0))
                {
                    continue;
                }
                if (onlyTheirs && !MayUse(c, who))
                {
                    continue; // another player's box does not take your crates
                }
                EntitySmartFifthTrailer trailer = c.Trailer >= 0
                    ? world.GetEntity(c.Trailer) as EntitySmartFifthTrailer : null;
                // A box on a moving or missing trailer takes no crates.
                if (c.Trailer >= 0 && !Parked(trailer))
                {
                    continue;
                }
                // Distance to the box's outside, so a crate 2 m from its side beats one 3 m from
                // its end regardless of where the middles are.
                float d = DistanceTo(c, world, point);
                if (d <= bestRange)
                {
                    bestRange = d;
                    best = c;
                }
            }
            return best;
        }

        // the nearest empty, parked flatbed of the conex's size within reach, not
        // locked against the player
        private static EntitySmartFifthTrailer NearestFlatbed(Conex c, World world,
            EntityPlayerLocal player, PlatformUserIdentifierAbs who = null)
        {
            // The box's middle is the reference point, whether it is on the ground or, for the
            // menu, wherever Pose puts it.
            Vector3 middle;
            Quaternion rotation;
            if (world == null || !Pose(c, world, out middle, out rotation))
            {
                return null;
            }
            EntitySmartFifthTrailer best = null;
            float range = LoadRange;
            foreach (EntitySmartFifthTrailer candidate in flatbeds.Values)
            {
                // A candidate must be alive, sized like the box, empty and parked.
                if (candidate == null || candidate.IsDead() || SizeOf(candidate) != c.Size
                    || OnDeck(candidate.entityId) != null || !Parked(candidate))
                {
                    continue;
                }
                // The client asks the game whether the trailer is locked for its own player; the
                // host passes who and uses LockedFor instead.
                if (player != null && candidate.IsLockedForLocalPlayer(player))
                {
                    continue;
                }
                if (who != null && LockedFor(candidate, who))
                {
                    continue;
                }
                // Compares to the trailer entity's position, not its deck, and keeps the closest
                // within LoadRange.
                float d = (candidate.GetPosition() - middle).magnitude;
                if (d <= range)
                {
                    range = d;
                    best = candidate;
                }
            }
            return best;
        }

        // ---- setting a conex down, on the host ---------------------------

        private static void SetDownOnHost(EntitySmartFifthTrailer trailer, int askerId,
            Vector3i spot, byte rotation)
        {
            // The host's side of a conex set-down; any exception disables the feature.
            try
            {
                World world = TheWorld;
                Conex c = trailer != null ? OnDeck(trailer.entityId) : null;
                Entity asker = world != null ? world.GetEntity(askerId) : null;
                // Refused silently (log only) when the deck is empty, the trailer moves, or the
                // asker is over 40 m from it.
                if (c == null || asker == null || !Parked(trailer)
                    || (asker.GetPosition() - trailer.GetPosition()).magnitude > ConexAimRange)
                {
                    Debug.Log("[SELREFEN Roadmaster] Conex: player " + askerId
                        + "'s set-down on trailer " + (trailer != null ? trailer.entityId : -1)
                        + " refused (no conex on it, the trailer not parked, or the player too far).");
                    return;
                }
                // Ownership is checked against the asker's own identifier, not the host's.
                if (!MayUse(c, UserOf(askerId)))
                {
                    NotYours(c, askerId, "set-down");
                    return;
                }
                Block block = Block.GetBlockByName(BlockName(c.Size), false);
                if (block == null || !block.isMultiBlock)
                {
                    Tip(askerId, "selrefenConexCantPlace", 0, 0, "no conex block in this game");
                    return;
                }
                // The asker's persistent data lets ConexSpot test land claims for that player.
                PersistentPlayerList list = GameManager.Instance.persistentPlayers;
                PersistentPlayerData data = list != null ? list.GetPlayerDataFromEntityID(askerId) : null;
                // Only the low two bits are kept, so any sent rotation is one of the four turns.
                rotation &= 3;
                float rest;
                string why;
                // The spot is checked on the host again, since the client's aim ran on its own
                // view of the world.
                if (!ConexSpot(world, block, rotation, spot, data, out rest, out why))
                {
                    Debug.Log("[SELREFEN Roadmaster] Conex " + c.Id + ": the set-down at " + spot
                        + " refused on the host (" + why + ").");
                    Tip(askerId, "selrefenConexCantPlace", 0, 0, why);
                    return;
                }
                if ((spot.ToVector3() - trailer.GetPosition()).magnitude > TrailerRange)
                {
                    Tip(askerId, "selrefenConexCantPlace", 0, 0, "too far from the trailer");
                    return;
                }
                // The block goes first, then the record; Version tells clients to redraw and Save
                // keeps the new place.
                world.SetBlockRPC(spot, new BlockValue { type = block.blockID, rotation = rotation },
                    MarchingCubes.DensityAir);
                // The box leaves its trailer here, so OnDeck no longer finds it and Decks drops
                // the deck's drawing on its next pass.
                c.Trailer = -1;
                c.Grounded = true;
                c.Ground = spot;
                c.Rotation = rotation;
                c.Version++;
                Save();
                Broadcast(c, false);
                Debug.Log("[SELREFEN Roadmaster] Conex " + c.Id + " (" + c.Size + "', "
                    + c.Crates.Count + " crates) set down off trailer " + trailer.entityId
                    + " at " + spot + ", rotation " + rotation + ", its floor "
                    + rest.ToString("+0.00;-0.00") + " m on the block.");
            }
            catch (Exception ex)
            {
                Disable("setting the conex down", ex);
            }
        }

        // the block rotation whose front looks most along the given direction
        private static byte RotationFacing(Block block, Vector3 direction)
        {
            // Only the horizontal heading counts; the four turns are compared by how well their
            // front matches it.
            direction.y = 0f;
            byte best = 0;
            float bestDot = float.MinValue;
            for (int turn = 0; turn < 4; turn++)
            {
                float dot = Vector3.Dot(block.shape.GetRotation(
                    new BlockValue { type = block.blockID, rotation = (byte)turn })
                    * Vector3.forward, direction.normalized);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = (byte)turn;
                }
            }
            return best;
        }

        /// <summary>
        /// A block's shown name for refusal texts; "a block" when the value has no block.
        /// </summary>
        private static string NameOf(BlockValue bv)
        {
            if (bv.Block == null)
            {
                return "a block";
            }
            return bv.Block.GetLocalizedBlockName();
        }

        // may a conex block go here: every cell free, the ground under it level
        // enough, no one else's land claim and no one in the way
        private static bool ConexSpot(World world, Block block, byte rotation, Vector3i parent,
            PersistentPlayerData asker, out float rest, out string why)
        {
            // rest stays 0 on every early refusal; only Supports sets it.
            rest = 0f;
            Block.MultiBlockArray cells = block.multiBlockPos;
            Vector3 min = Vector3.one * float.MaxValue;
            Vector3 max = Vector3.one * float.MinValue;
            // Each cell of the multi-block, turned with the rotation, must be loaded and hold only
            // air or terrain decoration.
            for (int i = 0; i < cells.Length; i++)
            {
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
                max = Vector3.Max(max, cell.ToVector3() + Vector3.one);
            }
            // Supports fails when a sample point has nothing solid one or two blocks down.
            float gap;
            if (!Supports(world, block, rotation, parent, out rest, out gap))
            {
                why = "nothing under one end";
                return false;
            }
            // gap is the highest sample minus the lowest; 1 m is still allowed, anything more is
            // refused.
            if (gap > MaxGap)
            {
                why = "the ground is " + gap.ToString("0.0") + " m out of level";
                return false;
            }
            // The land claim is tested at the parent block only, not at every cell.
            if (asker != null && !world.CanPlaceBlockAt(parent, asker, false))
            {
                why = "someone else's land claim";
                return false;
            }
            // The entity test's floor is raised above where the box rests, so something lying on
            // the ground right under it does not count.
            min.y += Mathf.Max(0f, rest) + 0.1f;
            if (SomeoneIn(world, min, max))
            {
                why = "someone or something in the way";
                return false;
            }
            why = null;
            return true;
        }

        // the ground under a conex's corners and the middles of its ends: how high
        // the box rests, and how far the lowest lies below that
        private static bool Supports(World world, Block block, byte rotation, Vector3i parent,
            out float rest, out float gap)
        {
            // rest starts at the smallest float so the highest sample wins; lowest tracks the
            // other end.
            rest = float.MinValue;
            float lowest = float.MaxValue;
            Quaternion turn = block.shape.GetRotation(new BlockValue { type = block.blockID, rotation = rotation });
            Vector3i dim = block.multiBlockPos.dim;
            // Half sizes by integer division: a dimension of 7 gives 3, so the samples sit 3
            // blocks out from the parent.
            int halfX = dim.x / 2;
            int halfZ = dim.z / 2;
            // Six samples: the four corners (±halfX, ±halfZ) and the two points (±halfX, 0), in
            // the block's own frame.
            int[] xs = { -halfX, halfX, -halfX, halfX, -halfX, halfX };
            int[] zs = { -halfZ, -halfZ, halfZ, halfZ, 0, 0 };
            for (int i = 0; i < xs.Length; i++)
            {
                // Each sample is turned with the block and rounded to a whole block before the
                // ground under it is read.
                Vector3 offset = turn * new Vector3(xs[i], 0f, zs[i]);
                float surface = SurfaceAt(world, parent.x + Mathf.RoundToInt(offset.x), parent.y,
                    parent.z + Mathf.RoundToInt(offset.z));
                if (float.IsNaN(surface))
                {
                    rest = gap = 0f;
                    return false;
                }
                rest = Mathf.Max(rest, surface);
                lowest = Mathf.Min(lowest, surface);
            }
            // Example: samples at 0 and -1 give rest 0 and gap 1, which ConexSpot still accepts.
            gap = rest - lowest;
            return true;
        }

        // the height of the solid ground one or two blocks down, against y; NaN if none
        private static float SurfaceAt(World world, int x, int y, int z)
        {
            // Looks one block down, then two; the first solid block that is not decoration gives
            // the surface.
            for (int down = 1; down <= 2; down++)
            {
                BlockValue below = world.GetBlock(new Vector3i(x, y - down, z));
                if (!below.isair && below.Block != null && !below.Block.IsTerrainDecoration)
                {
                    // A solid block one down gives 0, two down gives -1, both relative to y;
                    // terrain adds the game's decoration offset for the cell above it.
                    float surface = 1 - down;
                    if (below.Block.shape.IsTerrain())
                    {
                        surface += world.GetDecorationOffsetY(new Vector3i(x, y - down + 1, z));
                    }
                    return surface;
                }
            }
            return float.NaN;
        }

        // may one crate go into a cell
        private static bool CrateSpot(World world, Vector3i cell, PersistentPlayerData asker, out string why)
        {
            // One crate cell: loaded, free, on something solid, not on another's claim, and with
            // nobody in it.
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
            // Air or decoration below means the crate would not rest on anything.
            BlockValue below = world.GetBlock(cell - Vector3i.up);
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
            // The test box is shrunk by 0.1 on each side so bodies touching the cell's faces do
            // not count.
            if (SomeoneIn(world, cell.ToVector3() + new Vector3(0.1f, 0.1f, 0.1f),
                cell.ToVector3() + new Vector3(0.9f, 0.9f, 0.9f)))
            {
                why = "someone or something in the way";
                return false;
            }
            why = null;
            return true;
        }

        // a stack's place in the unpack-all layout, turned with it
        private static Vector3i AllOffset(int across, int deep, byte rot)
        {
            // The four columns sit at -1, 0, 1 and 2 blocks sideways of the aimed cell, rows going
            // ahead of it.
            int side = across - AllAcross / 2 + 1;
            int ahead = deep;
            // Turned a quarter at a time: stack 5 (across 1, deep 1) is at side 0, ahead 1, i.e.
            // (0,0,1) at rotation 0 and (1,0,0) at rotation 1.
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
        /// Air and terrain decoration count as clear, anything else as occupied.
        /// </summary>
        private static bool ClearAt(World world, Vector3i cell)
        {
            BlockValue there = world.GetBlock(cell);
            return there.isair || (there.Block != null && there.Block.IsTerrainDecoration);
        }

        // the cells for unpacking every crate, each stack on the first solid ground
        // near the aimed height
        private static bool AllLayout(World world, Vector3i origin, byte rot, int count,
            PersistentPlayerData asker, List<Vector3i> cells, out string why)
        {
            // Fills cells in crate order: two per stack, bottom first, with the last stack holding
            // one when the count is odd.
            cells.Clear();
            // Example: 5 crates give 3 stacks and cells 2 + 2 + 1.
            int stacks = (count + AllHigh - 1) / AllHigh;
            Vector3 min = Vector3.one * float.MaxValue;
            Vector3 max = Vector3.one * float.MinValue;
            for (int i = 0; i < stacks; i++)
            {
                Vector3i column = origin + AllOffset(i % AllAcross, i / AllAcross, rot);
                if (world.GetChunkFromWorldPos(column) == null)
                {
                    why = "the ground there is not loaded";
                    return false;
                }
                bool found = false;
                // Each stack tries one block above the aimed height, then level, then one and two
                // below, taking the first two-high clear spot on solid ground.
                for (int dy = 1; dy >= -2 && !found; dy--)
                {
                    Vector3i cell = column + new Vector3i(0, dy, 0);
                    // Both cells are required clear even when the stack gets only one crate.
                    if (ClearAt(world, cell) && ClearAt(world, cell + Vector3i.up)
                        && !ClearAt(world, cell - Vector3i.up))
                    {
                        cells.Add(cell);
                        if (cells.Count < count)
                        {
                            cells.Add(cell + Vector3i.up);
                        }
                        min = Vector3.Min(min, cell.ToVector3());
                        // The bounds grow by every stack's two-block column and feed the single
                        // entity test below.
                        max = Vector3.Max(max, cell.ToVector3() + new Vector3(1f, 2f, 1f));
                        found = true;
                    }
                }
                if (!found)
                {
                    why = "no clear, solid spot for stack " + (i + 1) + " of " + stacks;
                    return false;
                }
            }
            // As with the conex, the land claim is tested only at the origin cell.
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
        /// The host's unpack-all: every crate the asker may take goes out at once into the layout
        /// at origin.
        /// </summary>
        private static void UnpackAllOnHost(string id, int askerId, Vector3i origin, byte rotation)
        {
            try
            {
                World world = TheWorld;
                Conex c;
                Entity asker = world != null ? world.GetEntity(askerId) : null;
                // Silent refusals for a missing or empty box, or an asker beyond CarryRange of the
                // box or AskRange of the origin.
                if (!all.TryGetValue(id ?? string.Empty, out c) || c.Crates.Count == 0
                    || asker == null || DistanceTo(c, world, asker.GetPosition()) > CarryRange
                    || (asker.GetPosition() - origin.ToVector3()).magnitude > AskRange)
                {
                    return;
                }
                // A box on a trailer that is not parked gives nothing out.
                if (c.Trailer >= 0 && !Parked(world.GetEntity(c.Trailer) as EntitySmartFifthTrailer))
                {
                    return;
                }
                PlatformUserIdentifierAbs who = UserOf(askerId);
                if (!MayUse(c, who))
                {
                    NotYours(c, askerId, "unpack-all");
                    return;
                }
                List<int> free = new List<int>();
                // Indices are gathered from the end down, so the newest crates come out first and
                // removing them in this order never shifts an index still to be removed.
                for (int i = c.Crates.Count - 1; i >= 0; i--)
                {
                    if (MayTake(c.Crates[i], who))
                    {
                        free.Add(i);
                    }
                }
                if (free.Count == 0)
                {
                    Tip(askerId, "selrefenConexLocked", 0, 0, null);
                    return;
                }
                PersistentPlayerList list = GameManager.Instance.persistentPlayers;
                PersistentPlayerData data = list != null ? list.GetPlayerDataFromEntityID(askerId) : null;
                rotation &= 3;
                string why;
                // Laid out for the takeable count only; the result lands in the shared layout list
                // that the loop below indexes.
                if (!AllLayout(world, origin, rotation, free.Count, data, layout, out why))
                {
                    Debug.Log("[SELREFEN Roadmaster] Conex " + c.Id + ": unpacking all at " + origin
                        + " refused on the host (" + why + ").");
                    Tip(askerId, "selrefenConexCantPlace", 0, 0, why);
                    return;
                }
                // taken[i] goes to layout[i]: the newest crate to the first stack's bottom cell.
                List<Crate> taken = new List<Crate>();
                foreach (int i in free)
                {
                    taken.Add(c.Crates[i]);
                }
                foreach (int i in free)
                {
                    c.Crates.RemoveAt(i);
                }
                // A crate whose block no longer exists goes back in the box and its cell is left
                // empty; set counts only the placed ones.
                int set = 0;
                for (int i = 0; i < taken.Count; i++)
                {
                    Block block = Block.GetBlockByName(taken[i].Block, false);
                    if (block == null)
                    {
                        c.Crates.Add(taken[i]);
                        continue;
                    }
                    // Each crate gets its own ticket and a restore entry, so Restores fills every
                    // new block from the bytes once it appears.
                    string ticket = NewId();
                    tickets[ticket] = new Ticket { Crate = taken[i], Conex = c.Id, Asker = askerId };
                    world.SetBlockRPC(layout[i], new BlockValue { type = block.blockID, rotation = rotation },
                        MarchingCubes.DensityAir, askerId);
                    restores.Add(new Restore { Ticket = ticket, Pos = layout[i], Asker = askerId, Since = Time.time });
                    set++;
                }
                // Taking the crates out is the change; the restored blocks are tracked by tickets,
                // which Save writes as well.
                c.Version++;
                OpenDoors(c);
                Save();
                Broadcast(c, true);
                Tip(askerId, "selrefenConexUnpackedAll", set, c.Crates.Count, null);
                Debug.Log("[SELREFEN Roadmaster] Conex " + c.Id + ": unpacked all for player " + askerId
                    + ": " + set + " crates set out from " + origin + ", rotation " + rotation
                    + "; " + c.Crates.Count + " left (locked to others).");
            }
            catch (Exception ex)
            {
                Disable("unpacking every crate", ex);
            }
        }

        /// <summary>
        /// True if any living creature or vehicle overlaps the box; dead entities and other entity
        /// kinds are ignored.
        /// </summary>
        private static bool SomeoneIn(World world, Vector3 min, Vector3 max)
        {
            nearby.Clear();
            // Bounds takes a centre and a size, so the min/max corners are converted here.
            world.GetEntitiesInBounds(typeof(Entity), new Bounds((min + max) * 0.5f, max - min), nearby);
            for (int i = 0; i < nearby.Count; i++)
            {
                Entity e = nearby[i];
                if (e != null && !e.IsDead() && (e is EntityAlive || e is EntityVehicle))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The host's load: the grounded box nearest an empty parked flatbed of its size goes onto
        /// it.
        /// </summary>
        private static void LoadOnHost(string id, int askerId)
        {
            try
            {
                World world = TheWorld;
                Conex c;
                Entity asker = world != null ? world.GetEntity(askerId) : null;
                // The asker must be within AskRange of the box's outside.
                if (!all.TryGetValue(id, out c) || !c.Grounded || asker == null
                    || DistanceTo(c, world, asker.GetPosition()) > AskRange)
                {
                    return;
                }
                PlatformUserIdentifierAbs who = UserOf(askerId);
                if (!MayUse(c, who))
                {
                    NotYours(c, askerId, "load");
                    return;
                }
                // No local player here: the flatbed is tested with LockedFor against the asker's
                // identifier.
                EntitySmartFifthTrailer flatbed = NearestFlatbed(c, world, null, who);
                if (flatbed == null)
                {
                    Tip(askerId, "selrefenConexNoFlatbed", c.Size, 0, null);
                    return;
                }
                // The block is cleared only if it is still this size's conex; otherwise whatever
                // now stands there is left alone.
                BlockValue there = world.GetBlock(c.Ground);
                if (there.Block != null && there.Block.GetBlockName() == BlockName(c.Size))
                {
                    world.SetBlockRPC(c.Ground, BlockValue.Air);
                }
                // The record moves before Save and Broadcast, so clients redraw it on the trailer.
                c.Grounded = false;
                c.Trailer = flatbed.entityId;
                c.Version++;
                Save();
                Broadcast(c, false);
                Debug.Log("[SELREFEN Roadmaster] Conex " + c.Id + " (" + c.Size + "', " + c.Crates.Count
                    + " crates) loaded onto trailer " + flatbed.entityId + ".");
            }
            catch (Exception ex)
            {
                Disable("loading the conex", ex);
            }
        }

        // ---- packing and unpacking, on the host ----------------------------

        // why a crate may not be packed: empty when there is no writable crate, a
        // tip's key when it is locked or in use, null when it may
        private static string CrateRefusal(World world, Vector3i pos, PlatformUserIdentifierAbs who,
            out TileEntityComposite te)
        {
            // Three answers: string.Empty for no writable crate at pos, a tip key when it is
            // locked or in use, and null when it may be packed.
            BlockValue bv = world.GetBlock(pos);
            string name = bv.Block != null ? bv.Block.GetBlockName() : null;
            te = world.GetTileEntity(pos) as TileEntityComposite;
            // Child cells of a multi-block and blocks without storage count as no crate.
            if (!IsCrate(name) || bv.ischild || te == null || te.GetFeature<TEFeatureStorage>() == null)
            {
                return string.Empty;
            }
            TEFeatureLockable lockable = te.GetFeature<TEFeatureLockable>();
            // A locked crate is refused unless the asker is one of its lock's users; an unknown
            // asker always is.
            if (lockable != null && lockable.IsLocked() && (who == null || !lockable.IsUserAllowed(who)))
            {
                return "selrefenConexLocked";
            }
            // A crate open in someone's window, or held by the game's server lock, is refused as
            // in use.
            if (te.IsUserAccessing() || LockManager.Instance.IsLockedServer(te, 0))
            {
                return "selrefenConexInUse";
            }
            return null;
        }

        /// <summary>
        /// The host's single pack: the asker's crate into the nearest box they may use with room.
        /// </summary>
        private static void PackOnHost(Vector3i pos, int askerId)
        {
            try
            {
                World world = TheWorld;
                Entity asker = world.GetEntity(askerId);
                Vector3 middle = pos.ToVector3() + new Vector3(0.5f, 0.5f, 0.5f);
                PlatformUserIdentifierAbs who = UserOf(askerId);
                TileEntityComposite te;
                string refusal = CrateRefusal(world, pos, who, out te);
                // Not a crate or too far is only logged; a crate that is locked or in use is told
                // to the asker.
                if (refusal == string.Empty || asker == null
                    || (asker.GetPosition() - middle).magnitude > AskRange)
                {
                    Debug.Log("[SELREFEN Roadmaster] Conex: player " + askerId + "'s pack at " + pos
                        + " refused (no writable crate there, or the player too far).");
                    return;
                }
                if (refusal != null)
                {
                    Tip(askerId, refusal, 0, 0, null);
                    return;
                }
                // Two searches tell the refusals apart: a box in reach that belongs to someone
                // else gives not-yours, no box with room at all gives full.
                Conex c = NearestWithRoom(world, middle, who, true);
                if (c == null)
                {
                    Conex other = NearestWithRoom(world, middle, who, false);
                    if (other != null)
                    {
                        NotYours(other, askerId, "pack");
                        return;
                    }
                    Tip(askerId, "selrefenConexFull", 0, 0, null);
                    return;
                }
                // Version, doors, Save and Broadcast follow the pack, so clients draw the new
                // crate inside.
                PackInto(world, c, pos, te);
                c.Version++;
                OpenDoors(c);
                Save();
                Broadcast(c, true);
                Tip(askerId, "selrefenConexPacked", c.Crates.Count, c.Capacity, null);
            }
            catch (Exception ex)
            {
                Disable("packing a crate", ex);
            }
        }

        /// <summary>
        /// The host's pack-all: the aimed crate only locates the conex; every crate near that conex
        /// is then packed, closest first.
        /// </summary>
        private static void PackAllOnHost(Vector3i pos, int askerId)
        {
            try
            {
                World world = TheWorld;
                Entity asker = world.GetEntity(askerId);
                Vector3 middle = pos.ToVector3() + new Vector3(0.5f, 0.5f, 0.5f);
                PlatformUserIdentifierAbs who = UserOf(askerId);
                TileEntityComposite aimed;
                // Unlike PackOnHost, only the empty answer stops here; a locked or open aimed
                // crate still lets the others be packed.
                if (CrateRefusal(world, pos, who, out aimed) == string.Empty || asker == null
                    || (asker.GetPosition() - middle).magnitude > AskRange)
                {
                    Debug.Log("[SELREFEN Roadmaster] Conex: player " + askerId + "'s pack all at " + pos
                        + " refused (no writable crate there, or the player too far).");
                    return;
                }
                Conex c = NearestWithRoom(world, middle, who, true);
                if (c == null)
                {
                    Conex other = NearestWithRoom(world, middle, who, false);
                    if (other != null)
                    {
                        NotYours(other, askerId, "pack");
                        return;
                    }
                    Tip(askerId, "selrefenConexFull", 0, 0, null);
                    return;
                }
                Vector3 conexMiddle;
                Quaternion conexRotation;
                // The search is centred on the box's middle, so a box on a trailer without a seat
                // gives nothing.
                if (!Pose(c, world, out conexMiddle, out conexRotation))
                {
                    return;
                }
                Vector3i centre = World.worldToBlockPos(conexMiddle);
                // The scan cube reaches 17 blocks sideways (10 plus 7, covering a 40-foot box's
                // half length) and 10 up and down: 35 by 35 by 21 cells.
                int across = Mathf.CeilToInt(Reach) + 7;
                int high = Mathf.CeilToInt(Reach);
                List<KeyValuePair<float, Vector3i>> found = new List<KeyValuePair<float, Vector3i>>();
                for (int dx = -across; dx <= across; dx++)
                {
                    for (int dz = -across; dz <= across; dz++)
                    {
                        for (int dy = -high; dy <= high; dy++)
                        {
                            Vector3i cell = new Vector3i(centre.x + dx, centre.y + dy, centre.z + dz);
                            BlockValue bv = world.GetBlock(cell);
                            if (bv.isair || bv.ischild || bv.Block == null || !IsCrate(bv.Block.GetBlockName()))
                            {
                                continue;
                            }
                            // The true test is the distance from the crate's middle to the box's
                            // outside, at most Reach.
                            float d = DistanceTo(c, world, cell.ToVector3() + new Vector3(0.5f, 0.5f, 0.5f));
                            if (d <= Reach)
                            {
                                found.Add(new KeyValuePair<float, Vector3i>(d, cell));
                            }
                        }
                    }
                }
                // Nearest first, so when the box fills the far crates are the ones left out.
                found.Sort((first, second) => first.Key.CompareTo(second.Key));
                int packed = 0;
                int kept = 0;
                int left = 0;
                foreach (KeyValuePair<float, Vector3i> pair in found)
                {
                    // A full box still walks the rest only to count them as left.
                    if (c.Crates.Count >= c.Capacity)
                    {
                        left++;
                        continue;
                    }
                    TileEntityComposite te;
                    // Each crate is checked again; refused ones are counted as kept.
                    if (CrateRefusal(world, pair.Value, who, out te) != null)
                    {
                        kept++;
                        continue;
                    }
                    PackInto(world, c, pair.Value, te);
                    packed++;
                }
                // Nothing changed when none were packed, so no save or broadcast then.
                if (packed > 0)
                {
                    c.Version++;
                    OpenDoors(c);
                    Save();
                    Broadcast(c, true);
                    Tip(askerId, "selrefenConexPackedAll", packed, c.Crates.Count, null);
                }
                else
                {
                    Tip(askerId, "selrefenConexPackedNone", 0, 0, null);
                }
                Debug.Log("[SELREFEN Roadmaster] Conex " + c.Id + ": pack all by player " + askerId + ": "
                    + packed + " packed, " + kept + " kept (locked or open), " + left + " left (full); "
                    + c.Crates.Count + " of " + c.Capacity + ".");
            }
            catch (Exception ex)
            {
                Disable("packing every crate", ex);
            }
        }

        // a crate, its contents, lock and users, into the conex; its block goes
        private static void PackInto(World world, Conex c, Vector3i pos, TileEntityComposite te)
        {
            // The crate's name, rotation, lock and users are read before the block is removed.
            BlockValue bv = world.GetBlock(pos);
            string name = bv.Block.GetBlockName();
            TEFeatureStorage storage = te.GetFeature<TEFeatureStorage>();
            TEFeatureLockable lockable = te.GetFeature<TEFeatureLockable>();
            // The owner comes first, then every lock user, joined with '|' for MayTake.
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
            // Write runs in this initializer, before SetEmpty below, so the bytes hold the full
            // contents; swapping the order would pack an empty crate.
            Crate crate = new Crate
            {
                Block = name,
                Rotation = bv.rotation,
                Locked = lockable != null && lockable.IsLocked(),
                Users = string.Join("|", users.ToArray()),
                Bytes = Write(te)
            };
            // Only counted for the log line.
            int used = 0;
            for (int i = 0; i < storage.ItemGrid.Length; i++)
            {
                if (!storage.ItemGrid[i].IsEmpty())
                {
                    used++;
                }
            }
            // The items now live only in the saved bytes; the storage is emptied before the block
            // is turned to air.
            storage.SetEmpty();
            world.SetBlockRPC(pos, BlockValue.Air);
            c.Crates.Add(crate);
            Debug.Log("[SELREFEN Roadmaster] Conex " + c.Id + ": packed " + name + " from " + pos + " ("
                + used + " slots in use, " + crate.Bytes.Length + " bytes, "
                + (crate.Locked ? "locked" : "unlocked") + "), " + c.Crates.Count + " of "
                + c.Capacity + ".");
        }

        /// <summary>
        /// The host's single unpack: the newest crate the asker may take leaves the box as a
        /// ticket.
        /// </summary>
        private static void UnpackOnHost(string id, int askerId)
        {
            try
            {
                World world = TheWorld;
                Conex c;
                Entity asker = world != null ? world.GetEntity(askerId) : null;
                // The asker must be within AskRange of the box's outside, and the box must hold
                // something.
                if (!all.TryGetValue(id, out c) || c.Crates.Count == 0 || asker == null
                    || DistanceTo(c, world, asker.GetPosition()) > AskRange)
                {
                    return;
                }
                if (c.Trailer >= 0 && !Parked(world.GetEntity(c.Trailer) as EntitySmartFifthTrailer))
                {
                    return;
                }
                PlatformUserIdentifierAbs who = UserOf(askerId);
                if (!MayUse(c, who))
                {
                    NotYours(c, askerId, "unpack");
                    return;
                }
                // Scans from the newest crate back, skipping locked crates the asker is not let
                // into.
                int index = -1;
                for (int i = c.Crates.Count - 1; i >= 0; i--)
                {
                    if (MayTake(c.Crates[i], who))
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
                // From here the crate is only in tickets; Save writes it as a "T" line, so a
                // restart puts it back in its box.
                Crate crate = c.Crates[index];
                c.Crates.RemoveAt(index);
                c.Version++;
                string ticket = NewId();
                tickets[ticket] = new Ticket { Crate = crate, Conex = c.Id, Asker = askerId };
                OpenDoors(c);
                Save();
                Broadcast(c, true);
                Debug.Log("[SELREFEN Roadmaster] Conex " + c.Id + ": " + crate.Block + " out for player "
                    + askerId + " to place (ticket " + ticket + "), " + c.Crates.Count + " of "
                    + c.Capacity + " left.");
                // The asker now has to place it; if that never happens Carriers or Restores
                // returns it.
                Carry(askerId, ticket, crate.Block, c.Id);
            }
            catch (Exception ex)
            {
                Disable("unpacking a crate", ex);
            }
        }

        // the asker places the crate: here for the host's player, else by a package
        private static void Carry(int askerId, string ticket, string block, string conexId)
        {
            // The host's own player starts placing directly; any other asker gets op 8 with
            // ticket, block and conex id.
            EntityPlayerLocal me = TheWorld != null ? TheWorld.GetPrimaryPlayer() : null;
            if (me != null && me.entityId == askerId)
            {
                BeginCarry(ticket, block, conexId);
                return;
            }
            NetPackageSelrefenRoadmasterConex p = NetPackageManager
                .GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(NetPackageSelrefenRoadmasterConex.OpCarry);
            p.Id = ticket;
            p.Text = block;
            p.Extra = conexId ?? string.Empty;
            SendTo(askerId, p);
        }

        /// <summary>
        /// On the placing client: starts the crate preview, or returns the ticket when the block or
        /// the player is missing here.
        /// </summary>
        private static void BeginCarry(string ticket, string block, string conexId)
        {
            World world = TheWorld;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            Block crateBlock = Block.GetBlockByName(block, false);
            if (player == null || crateBlock == null)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex: no " + block + " to place; ticket "
                    + ticket + " goes back in its conex.");
                ReturnTicket(ticket);
                return;
            }
            Camera camera = player.playerCamera != null ? player.playerCamera : Camera.main;
            // The crate starts turned to face back toward the camera, hence the reversed forward.
            BeginPlacing(new Placing
            {
                IsConex = false, ConexId = conexId, Ticket = ticket, Block = crateBlock,
                Rotation = camera != null ? RotationFacing(crateBlock, -camera.transform.forward) : (byte)0
            });
        }

        /// <summary>
        /// The host places a ticketed crate at the cell the client chose.
        /// </summary>
        private static void PlaceCrateOnHost(string ticket, int askerId, Vector3i cell, byte rotation)
        {
            try
            {
                World world = TheWorld;
                Ticket t;
                // A ticket from another player is refused; one with Asker -1 may be placed by
                // anyone.
                if (world == null || !tickets.TryGetValue(ticket ?? string.Empty, out t)
                    || (t.Asker >= 0 && t.Asker != askerId))
                {
                    Debug.Log("[SELREFEN Roadmaster] Conex: player " + askerId + "'s placing of ticket "
                        + ticket + " refused (not theirs, or gone).");
                    return;
                }
                Entity asker = world.GetEntity(askerId);
                Block block = Block.GetBlockByName(t.Crate.Block, false);
                PersistentPlayerList list = GameManager.Instance.persistentPlayers;
                PersistentPlayerData data = list != null ? list.GetPlayerDataFromEntityID(askerId) : null;
                string why = null;
                // The cell's middle must be within 9 m of the asker and pass CrateSpot for them.
                if (asker == null || block == null
                    || (asker.GetPosition() - (cell.ToVector3() + Vector3.one * 0.5f)).magnitude > 9f
                    || !CrateSpot(world, cell, data, out why))
                {
                    Debug.Log("[SELREFEN Roadmaster] Conex: " + t.Crate.Block + " at " + cell
                        + " refused on the host (" + (why ?? "too far") + "); still carried.");
                    Tip(askerId, "selrefenConexCantPlace", 0, 0, why ?? "too far");
                    // On refusal the asker is sent the ticket again, so their placement starts
                    // over rather than the crate being lost.
                    Carry(askerId, ticket, t.Crate.Block, t.Conex);
                    return;
                }
                // The ticket stays until Restores finds this block and fills it from the saved
                // bytes.
                world.SetBlockRPC(cell, new BlockValue { type = block.blockID, rotation = (byte)(rotation & 3) },
                    MarchingCubes.DensityAir, askerId);
                restores.Add(new Restore { Ticket = ticket, Pos = cell, Asker = askerId, Since = Time.time });
                Debug.Log("[SELREFEN Roadmaster] Conex: " + t.Crate.Block + " (ticket " + ticket + ") set at "
                    + cell + " by player " + askerId + ".");
            }
            catch (Exception ex)
            {
                Disable("placing a crate", ex);
            }
        }

        /// <summary>
        /// A client asks the host with op 10; on the host the ticket is put back directly.
        /// </summary>
        private static void ReturnTicket(string ticket)
        {
            if (!IsServer)
            {
                NetPackageSelrefenRoadmasterConex p = NetPackageManager
                    .GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(NetPackageSelrefenRoadmasterConex.OpReturn);
                p.Id = ticket;
                Net.SendToServer(p);
                return;
            }
            PutBack(ticket);
        }

        // a ticket's crate back into its conex, or any conex if that one is gone
        private static void PutBack(string ticket)
        {
            // Unknown tickets are ignored, so returning the same one twice is harmless.
            Ticket t;
            if (!tickets.TryGetValue(ticket, out t))
            {
                return;
            }
            tickets.Remove(ticket);
            Conex c;
            // If the crate's own box is gone it goes into whichever box the dictionary yields
            // first.
            if (!all.TryGetValue(t.Conex ?? string.Empty, out c))
            {
                foreach (Conex any in all.Values)
                {
                    c = any;
                    break;
                }
            }
            // With no box at all the ticket is kept, so the crate is not lost.
            if (c == null)
            {
                tickets[ticket] = t;
                return;
            }
            // The crate is appended, so it becomes the next one out.
            c.Crates.Add(t.Crate);
            c.Version++;
            Save();
            Broadcast(c, false);
            Debug.Log("[SELREFEN Roadmaster] Conex " + c.Id + ": ticket " + ticket + " ("
                + t.Crate.Block + ") back in it.");
        }

        // ---- placing on the ground, client side -----------------------------

        private static void BeginPlacing(Placing p)
        {
            // Any earlier preview is ended first, without returning its ticket.
            EndPlacing();
            try
            {
                GameObject model = null;
                // The conex ghost uses the conex prefab; a crate uses its block's Model path; a
                // missing model just means no ghost.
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
                    // The ghost is built inactive and shown only after Strip has removed colliders
                    // and scripts.
                    ghost.SetActive(false);
                    GameObject copy = UnityEngine.Object.Instantiate(model, ghost.transform, false);
                    copy.transform.localPosition = Vector3.zero;
                    copy.transform.localRotation = Quaternion.identity;
                    Strip(copy);
                    ghost.SetActive(true);
                    p.Ghost = ghost;
                }
                // The outline box needs the Sprites/Default shader; without it there is no box,
                // but placing still works.
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    box.name = "SelrefenConexPlacingBox";
                    // The box's own collider goes at once so the aim ray never hits the outline.
                    UnityEngine.Object.DestroyImmediate(box.GetComponent<Collider>());
                    p.BoxMaterial = new Material(shader);
                    box.GetComponent<Renderer>().sharedMaterial = p.BoxMaterial;
                    p.Box = box;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex: no preview to place with ("
                    + ex.GetType().Name + ": " + ex.Message + ").");
            }
            // Set even when the preview failed, so the player can still place blind.
            placing = p;
            ShowTip("selrefenConexPlaceHelp", 0, 0, null);
            Debug.Log("[SELREFEN Roadmaster] Conex: placing "
                + (p.IsConex ? "conex " + p.ConexId + " off trailer " + p.TrailerId
                    : p.All ? "every crate (" + p.Count + ") of conex " + p.ConexId
                    : p.Block.GetBlockName() + " (ticket " + p.Ticket + ")")
                + (p.Ghost != null ? "" : ", no model to show") + ".");
        }

        // a preview copy keeps no colliders and none of the entity's own scripts
        private static void Strip(GameObject clone)
        {
            // Removed at once with DestroyImmediate so the ghost never collides or runs those two
            // scripts.
            foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                string name = behaviour != null ? behaviour.GetType().Name : null;
                if (name == "EntityMeshCache" || name == "RootTransformRefParent")
                {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }
        }

        /// <summary>
        /// Clears placing before destroying anything, so nothing sees a half-torn-down preview.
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
        /// Ends the preview; only a single ticketed crate has something to return.
        /// </summary>
        private static void CancelPlacing(string key)
        {
            Placing p = placing;
            EndPlacing();
            if (p == null)
            {
                return;
            }
            // A conex or unpack-all placement took nothing out yet, so there is no ticket to
            // return.
            if (!p.IsConex && !p.All && p.Ticket != null)
            {
                ReturnTicket(p.Ticket);
            }
            if (key != null)
            {
                ShowTip(key, 0, 0, null);
            }
            Debug.Log("[SELREFEN Roadmaster] Conex: placing "
                + (p.IsConex ? "conex " + p.ConexId : p.All ? "every crate" : p.Block.GetBlockName())
                + " given up.");
        }

        /// <summary>
        /// Runs every frame while a preview is up: cancels on a lost player or box, reads the keys,
        /// aims, draws and confirms.
        /// </summary>
        private static void UpdatePlacing(World world)
        {
            Placing p = placing;
            if (p == null)
            {
                return;
            }
            EntityPlayerLocal player = world.GetPrimaryPlayer();
            Conex c;
            // A dead or riding player, or a box this client no longer knows, cancels; only a
            // single crate's cancel tells the player it went back.
            if (player == null || player.IsDead() || player.AttachedToEntity != null
                || !all.TryGetValue(p.ConexId ?? string.Empty, out c))
            {
                CancelPlacing(p.IsConex || p.All ? null : "selrefenConexPutBack");
                return;
            }
            EntitySmartFifthTrailer trailer = null;
            // A conex placement also ends if its trailer is gone, no longer carries this box, or
            // the player is over 40 m from it.
            if (p.IsConex)
            {
                trailer = world.GetEntity(p.TrailerId) as EntitySmartFifthTrailer;
                if (trailer == null || OnDeck(p.TrailerId) != c
                    || (player.GetPosition() - trailer.GetPosition()).magnitude > ConexAimRange)
                {
                    CancelPlacing(null);
                    return;
                }
            }
            else if (DistanceTo(c, world, player.GetPosition()) > CarryRange)
            {
                CancelPlacing(p.All ? null : "selrefenConexTooFar");
                return;
            }
            GUIWindowManager windows = player.windowManager;
            // While a modal, cursor window or text input is open no key acts on the preview.
            bool busy = windows != null
                && (windows.IsModalWindowOpen() || windows.IsCursorWindowOpen() || windows.IsInputActive());
            PlayerActionsLocal input = player.playerInput;
            // Secondary cancels, Reload turns by a quarter, Activate confirms.
            if (!busy && input != null && input.Secondary.WasPressed)
            {
                CancelPlacing(p.IsConex || p.All ? null : "selrefenConexPutBack");
                return;
            }
            if (!busy && input != null
                && (input.Reload.WasPressed || input.PermanentActions.Reload.WasPressed))
            {
                p.Rotation = (byte)((p.Rotation + 1) & 3);
            }
            // Aim runs before Show so the preview follows this frame's spot.
            Aim(world, player, p, trailer);
            Show(p);
            if (!busy && input != null
                && (input.Activate.WasPressed || input.PermanentActions.Activate.WasPressed))
            {
                Confirm(p, player, trailer);
            }
        }

        // where the player looks, and whether the conex or crates may go there
        private static void Aim(World world, EntityPlayerLocal player, Placing p,
            EntitySmartFifthTrailer trailer)
        {
            // Reset each frame, so the preview hides whenever nothing is hit.
            p.Aimed = false;
            p.Valid = false;
            p.Why = "aim at the ground";
            Camera camera = player.playerCamera != null ? player.playerCamera : Camera.main;
            if (camera == null)
            {
                return;
            }
            // All hits are gathered, then filtered, rather than taking the first hit the ray
            // meets.
            RaycastHit[] hits = Physics.RaycastAll(
                new Ray(camera.transform.position, camera.transform.forward),
                p.IsConex ? ConexAimRange : CrateReach + (p.All ? 6f : 2f), -1,
                QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            RaycastHit hit = default(RaycastHit);
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                // Colliders on rigidbodies, which includes trailer decks and the conex box there,
                // and the player's own are skipped; the nearest remaining hit wins.
                if (collider == null || collider.attachedRigidbody != null
                    || collider.transform.IsChildOf(player.transform) || hits[i].distance >= nearest)
                {
                    continue;
                }
                nearest = hits[i].distance;
                hit = hits[i];
                found = true;
            }
            if (!found)
            {
                return;
            }
            // The hit point in world coordinates: Unity's position plus Origin.position.
            Vector3 point = hit.point + Origin.position;
            PersistentPlayerData me = GameManager.Instance.GetPersistentLocalPlayer();
            if (p.IsConex)
            {
                // A conex needs an upward-facing surface; walls and slopes steeper than 60 degrees
                // are not aimed.
                if (hit.normal.y < 0.5f)
                {
                    return;
                }
                // The cell just above the one hit, found by stepping 5 cm into the surface first.
                Vector3i above = World.worldToBlockPos(point - hit.normal * 0.05f) + Vector3i.up;
                p.Aimed = true;
                p.Spot = above;
                string firstWhy = null;
                // Level first, then one up, then one down; the refusal shown is always the level
                // one's.
                foreach (int dy in new[] { 0, 1, -1 })
                {
                    float rest;
                    string why;
                    Vector3i spot = above + new Vector3i(0, dy, 0);
                    bool ok = ConexSpot(world, p.Block, p.Rotation, spot, me, out rest, out why);
                    if (dy == 0)
                    {
                        firstWhy = why;
                        p.Rest = rest;
                    }
                    if (ok)
                    {
                        p.Spot = spot;
                        p.Rest = rest;
                        p.Valid = true;
                        break;
                    }
                }
                p.Why = p.Valid ? null : firstWhy;
                // A valid spot over 30 m from the trailer is still refused, as the host would.
                if (p.Valid && trailer != null
                    && (p.Spot.ToVector3() - trailer.GetPosition()).magnitude > TrailerRange)
                {
                    p.Valid = false;
                    p.Why = "too far from the trailer";
                }
                return;
            }
            // Crates go in the cell on the near side of the surface hit, 5 cm out along its
            // normal.
            Vector3i cell = World.worldToBlockPos(point + hit.normal * 0.05f);
            p.Aimed = true;
            p.Spot = cell;
            p.Rest = 0f;
            string reason;
            if (p.All)
            {
                // Unpack-all's origin must be within 10 m of the player.
                if ((cell.ToVector3() + Vector3.one * 0.5f - player.GetPosition()).magnitude > 10f)
                {
                    p.Why = "too far";
                    return;
                }
                if (AllLayout(world, cell, p.Rotation, p.Count, me, layout, out reason))
                {
                    p.Valid = true;
                    p.Why = null;
                    return;
                }
                p.Why = reason;
                return;
            }
            // A single crate must be within CrateReach of the player.
            if ((cell.ToVector3() + Vector3.one * 0.5f - player.GetPosition()).magnitude > CrateReach)
            {
                p.Why = "too far";
                return;
            }
            if (CrateSpot(world, cell, me, out reason))
            {
                p.Valid = true;
                p.Why = null;
                return;
            }
            p.Why = reason;
        }

        // the preview: the model where it would go, and a green or red box around it
        private static void Show(Placing p)
        {
            // The ghost and the box are hidden while nothing is aimed, and shown again on the next
            // hit.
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
            // The bottom middle of the spot's block, back in Unity coordinates.
            Vector3 foot = p.Spot.ToVector3() + new Vector3(0.5f, 0f, 0.5f) - Origin.position;
            // For unpack-all the outline spans every stack's two-block column, and the ghost shows
            // one crate at the origin.
            if (p.All)
            {
                int stacks = (p.Count + AllHigh - 1) / AllHigh;
                Vector3 min = Vector3.one * float.MaxValue;
                Vector3 max = Vector3.one * float.MinValue;
                for (int i = 0; i < stacks; i++)
                {
                    Vector3 cell = (p.Spot + AllOffset(i % AllAcross, i / AllAcross, p.Rotation)).ToVector3();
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
                    p.Box.transform.localScale = (max - min) * 1.01f;
                    p.BoxMaterial.color = p.Valid
                        ? new Color(0.2f, 1f, 0.3f, 0.22f) : new Color(1f, 0.2f, 0.15f, 0.3f);
                }
                return;
            }
            Vector3 size;
            Vector3 centre;
            if (p.IsConex)
            {
                // The conex outline is the full box, lifted by Rest so its floor sits where
                // Supports says it would.
                float length = p.Block.GetBlockName() == BlockName(20) ? 6.058f : 12.192f;
                size = new Vector3(Width, Height, length);
                centre = foot + new Vector3(0f, p.Rest + 1.2955f, 0f);
                if (p.Ghost != null)
                {
                    p.Ghost.transform.SetPositionAndRotation(foot + new Vector3(0f, p.Rest, 0f), turn);
                }
            }
            else
            {
                size = Vector3.one;
                centre = foot + new Vector3(0f, 0.5f, 0f);
                if (p.Ghost != null)
                {
                    p.Ghost.transform.SetPositionAndRotation(centre, turn);
                }
            }
            if (p.Box != null)
            {
                p.Box.transform.SetPositionAndRotation(centre, turn);
                p.Box.transform.localScale = size * 1.02f;
                p.BoxMaterial.color = p.Valid
                    ? new Color(0.2f, 1f, 0.3f, 0.22f) : new Color(1f, 0.2f, 0.15f, 0.3f);
            }
        }

        private static void Confirm(Placing p, EntityPlayerLocal player, EntitySmartFifthTrailer trailer)
        {
            // An unaimed or refused spot only tells why and keeps the preview up.
            if (!p.Aimed || !p.Valid)
            {
                ShowTip("selrefenConexCantPlace", 0, 0, p.Why);
                return;
            }
            // The preview ends before the request is sent; any host refusal comes back as a tip,
            // and for a crate as a fresh carry.
            EndPlacing();
            NetPackageSelrefenRoadmasterConex package;
            // Op 4 carries trailer id, spot and rotation, op 12 the box id, and op 9 the ticket,
            // each with the spot and the turn.
            if (p.IsConex)
            {
                if (!IsServer)
                {
                    package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(NetPackageSelrefenRoadmasterConex.OpSetDown);
                    package.A = p.TrailerId;
                    package.Pos = p.Spot;
                    package.Rotation = p.Rotation;
                    Net.SendToServer(package);
                    return;
                }
                SetDownOnHost(trailer, player.entityId, p.Spot, p.Rotation);
                return;
            }
            if (p.All)
            {
                if (!IsServer)
                {
                    package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(NetPackageSelrefenRoadmasterConex.OpUnpackAll);
                    package.Id = p.ConexId;
                    package.Pos = p.Spot;
                    package.Rotation = p.Rotation;
                    Net.SendToServer(package);
                    return;
                }
                UnpackAllOnHost(p.ConexId, player.entityId, p.Spot, p.Rotation);
                return;
            }
            if (!IsServer)
            {
                package = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(NetPackageSelrefenRoadmasterConex.OpPlaceCrate);
                package.Id = p.Ticket;
                package.Pos = p.Spot;
                package.Rotation = p.Rotation;
                Net.SendToServer(package);
                return;
            }
            PlaceCrateOnHost(p.Ticket, player.entityId, p.Spot, p.Rotation);
        }

        // ---- crates out of their conex ---------------------------------------

        // a ticket whose carrier is gone, and whose block is not awaited, goes back
        private static void Carriers(World world)
        {
            // Returns tickets whose asker entity is gone or unknown, unless a restore for them is
            // still pending.
            List<string> lost = null;
            foreach (KeyValuePair<string, Ticket> pair in tickets)
            {
                bool restoring = false;
                foreach (Restore r in restores)
                {
                    // A ticket with a pending restore is left to Restores.
                    restoring |= r.Ticket == pair.Key;
                }
                if (restoring)
                {
                    continue;
                }
                if (pair.Value.Asker < 0 || world.GetEntity(pair.Value.Asker) == null)
                {
                    if (lost == null)
                    {
                        lost = new List<string>();
                    }
                    lost.Add(pair.Key);
                }
            }
            // Put back after the walk, since PutBack changes the dictionary being walked.
            if (lost != null)
            {
                foreach (string ticket in lost)
                {
                    PutBack(ticket);
                }
            }
        }

        // a placed crate's block, once it is there, gets its packed contents back
        private static void Restores(World world)
        {
            // Walked from the end so RemoveAt leaves the unvisited entries in place.
            for (int i = restores.Count - 1; i >= 0; i--)
            {
                Restore r = restores[i];
                Ticket t;
                // A restore whose ticket is gone is dropped with a warning.
                if (!tickets.TryGetValue(r.Ticket, out t))
                {
                    Debug.LogWarning("[SELREFEN Roadmaster] Conex: ticket " + r.Ticket
                        + " is not known on the host; nothing restored at " + r.Pos + ".");
                    restores.RemoveAt(i);
                    continue;
                }
                BlockValue bv = world.GetBlock(r.Pos);
                TileEntityComposite te = world.GetTileEntity(r.Pos) as TileEntityComposite;
                // The block must be the crate's own block, its parent cell, with a composite tile
                // entity before the bytes are read in.
                if (te != null && !bv.ischild && bv.Block != null && bv.Block.GetBlockName() == t.Crate.Block)
                {
                    restores.RemoveAt(i);
                    // On success the ticket ends and the save drops it; a failed read returns the
                    // crate to its box.
                    if (Read(te, bv, t.Crate.Bytes))
                    {
                        tickets.Remove(r.Ticket);
                        Save();
                        Debug.Log("[SELREFEN Roadmaster] Conex: " + t.Crate.Block + " restored at " + r.Pos
                            + " from ticket " + r.Ticket + ".");
                    }
                    else
                    {
                        PutBack(r.Ticket);
                        Tip(r.Asker, "selrefenConexPutBack", 0, 0, null);
                    }
                }
                else if (Time.time - r.Since > RestoreWaitSeconds)
                {
                    // After 10 s without the block the crate goes back and the asker is told.
                    restores.RemoveAt(i);
                    Debug.LogWarning("[SELREFEN Roadmaster] Conex: no " + t.Crate.Block + " at " + r.Pos
                        + " after " + RestoreWaitSeconds + " s; ticket " + r.Ticket
                        + " goes back in its conex.");
                    PutBack(r.Ticket);
                    Tip(r.Asker, "selrefenConexPutBack", 0, 0, null);
                }
            }
        }

        /// <summary>
        /// The tile entity in the game's save format; Read is its counterpart.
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

        // a packed crate into a new block's tile entity: the header gets the new
        // block's chunk position and type first, where b18 wrote them
        private static bool Read(TileEntityComposite te, BlockValue bv, byte[] saved)
        {
            // The new block's chunk position, kept to be set again after the read.
            Vector3i chunkPos = te.localChunkPos;
            // The stored bytes are copied, so the packed record is not changed.
            byte[] bytes = (byte[])saved.Clone();
            // Only when the first 32 bytes carry the two 16-bit values checked here are offsets 2,
            // 6 and 10 overwritten with the new chunk position and 28 with the new block type.
            if (bytes.Length >= 32 && BitConverter.ToUInt16(bytes, 0) == 19
                && BitConverter.ToUInt16(bytes, 22) == 18)
            {
                Array.Copy(BitConverter.GetBytes(chunkPos.x), 0, bytes, 2, 4);
                Array.Copy(BitConverter.GetBytes(chunkPos.y), 0, bytes, 6, 4);
                Array.Copy(BitConverter.GetBytes(chunkPos.z), 0, bytes, 10, 4);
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
            catch (Exception ex)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex: restoring a crate failed ("
                    + ex.GetType().Name + ": " + ex.Message + ").");
                return false;
            }
            // Set again after read, so the tile entity keeps its new place whatever the bytes
            // held.
            te.localChunkPos = chunkPos;
            // Marks the restored tile entity changed so the game keeps its new contents.
            te.SetModified();
            return true;
        }

        // a trailer gone for good: its empty conex goes with it, a loaded one is kept
        internal static void Removing(int entityId, EnumRemoveEntityReason reason)
        {
            // Only on the host, only for a registered flatbed, and never when it is merely
            // unloaded.
            if (disabled || !IsServer || reason == EnumRemoveEntityReason.Unloaded
                || !flatbeds.ContainsKey(entityId))
            {
                return;
            }
            flatbeds.Remove(entityId);
            Conex c = OnDeck(entityId);
            if (c == null)
            {
                return;
            }
            // A box with crates keeps its record even though its trailer id now points at nothing.
            if (c.Crates.Count > 0)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex " + c.Id + ": its trailer "
                    + entityId + " is gone (" + reason + ") with " + c.Crates.Count
                    + " crates in it; the record is kept.");
                return;
            }
            // an empty box follows its trailer
            all.Remove(c.Id);
            // The record is removed, saved, and clients are told to forget it with op 3.
            Save();
            BroadcastGone(c.Id);
            Debug.Log("[SELREFEN Roadmaster] Conex " + c.Id + " went with its trailer "
                + entityId + " (" + reason + ").");
        }

        // a conex flatbed's own storage takes nothing in
        internal static bool RefusesInto(Bag bag)
        {
            // The bag is matched by reference against every flatbed's bag.
            if (disabled || bag == null || flatbeds.Count == 0)
            {
                return false;
            }
            foreach (EntitySmartFifthTrailer t in flatbeds.Values)
            {
                if (t != null && t.bag == bag)
                {
                    DenyStorage();
                    return true;
                }
            }
            return false;
        }

        internal static void DenyStorage()
        {
            // The denial tip is shown at most once every 1.5 s.
            EntityPlayerLocal me = TheWorld != null
                ? TheWorld.GetPrimaryPlayer() : null;
            if (me != null && Time.time >= nextStorageTip)
            {
                nextStorageTip = Time.time + 1.5f;
                GameManager.ShowTooltip(me, Localization.Get("selrefenConexNoStorage", false, null),
                    string.Empty, "ui_denied", null, false, false, 0f);
            }
        }
        private static float nextStorageTip;

        // a conex flatbed's storage is not shown while it holds nothing
        internal static bool HidesStorage(EntitySmartFifthTrailer trailer)
        {
            // Hidden only while every stack in the trailer's bag is empty; any item keeps it
            // shown.
            if (disabled || SizeOf(trailer) == 0)
            {
                return false;
            }
            ItemStack[] stacks = SmartFifthLoads.Slots(trailer.bag);
            for (int i = 0; stacks != null && i < stacks.Length; i++)
            {
                if (stacks[i] != null && !stacks[i].IsEmpty())
                {
                    return false;
                }
            }
            return true;
        }

        // ---- the network face ----------------------------------

        private static NetPackageSelrefenRoadmasterConex State(Conex c, bool doors)
        {
            // Op 2 carries everything a client needs to draw a box, its crates by block name only.
            NetPackageSelrefenRoadmasterConex p = NetPackageManager
                .GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(NetPackageSelrefenRoadmasterConex.OpState);
            p.Id = c.Id;
            p.Size = c.Size;
            p.Home = c.Home;
            p.Trailer = c.Trailer;
            p.Grounded = c.Grounded;
            p.Pos = c.Ground;
            p.Rotation = c.Rotation;
            p.Doors = doors;
            p.Extra = c.Owner ?? string.Empty;
            foreach (Crate k in c.Crates)
            {
                p.Names.Add(k.Block ?? string.Empty);
            }
            return p;
        }

        private static void Broadcast(Conex c, bool doors)
        {
            // No broadcast in single-player or on a client; clients learn of changes only from
            // this.
            if (Net == null || !Net.IsServer || Net.IsSinglePlayer)
            {
                return;
            }
            Net.SendPackage(State(c, doors));
        }

        private static void BroadcastGone(string id)
        {
            if (Net == null || !Net.IsServer || Net.IsSinglePlayer)
            {
                return;
            }
            NetPackageSelrefenRoadmasterConex p = NetPackageManager
                .GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(NetPackageSelrefenRoadmasterConex.OpGone);
            p.Id = id;
            Net.SendPackage(p);
        }

        // a package to one player only
        private static void SendTo(int playerEntityId, NetPackage package)
        {
            // Skips single-player, clients and negative entity ids.
            if (Net == null || !Net.IsServer || Net.IsSinglePlayer || playerEntityId < 0)
            {
                return;
            }
            Net.SendPackage(package, false, playerEntityId, -1, -1, null, 192, false);
        }

        private static void Tip(int askerId, string key, int a, int b, string extra)
        {
            // the host's own player is told here, anyone else by a package
            EntityPlayerLocal me = TheWorld != null ? TheWorld.GetPrimaryPlayer() : null;
            // The host's own player is shown the tip at once; anyone else gets op 11.
            if (me != null && me.entityId == askerId)
            {
                ShowTip(key, a, b, extra);
                return;
            }
            NetPackageSelrefenRoadmasterConex p = NetPackageManager
                .GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(NetPackageSelrefenRoadmasterConex.OpTip);
            p.Text = key;
            p.A = a;
            p.B = b;
            p.Extra = extra ?? string.Empty;
            SendTo(askerId, p);
        }

        // "Rotate"/"Cancel"/"Set it down" bindings for the help line -- the
        // local player's own, so a remapped control is said the way it works
        private static void ShowTip(string key, int a, int b, string extra)
        {
            // Does nothing without a local player, e.g. on a dedicated server.
            EntityPlayerLocal me = TheWorld != null ? TheWorld.GetPrimaryPlayer() : null;
            if (me == null)
            {
                return;
            }
            string text = Localization.Get(key, false, null);

            // the help line names the bindings for setting down, turning and
            // cancelling; any other tip takes its two numbers
            try
            {
                PlayerActionsLocal actions = me.playerInput;
                // The place-help line gets the player's own three bindings; every other tip gets
                // its two numbers; a broken template is shown unformatted.
                text = key == "selrefenConexPlaceHelp" && actions != null
                    ? string.Format(text,
                        XUiUtils.GetBindingXuiMarkupString(actions.Activate)
                            + XUiUtils.GetBindingXuiMarkupString(
                                actions.PermanentActions.Activate),
                        XUiUtils.GetBindingXuiMarkupString(actions.Reload)
                            + XUiUtils.GetBindingXuiMarkupString(
                                actions.PermanentActions.Reload),
                        XUiUtils.GetBindingXuiMarkupString(actions.Secondary))
                    : string.Format(text, a, b);
            }
            catch (FormatException)
            {
            }
            // Extra text such as a refusal reason is appended after a colon.
            if (!string.IsNullOrEmpty(extra))
            {
                text += ": " + extra;
            }
            // good news goes without the denied sound
            bool goodNews = key == "selrefenConexPacked" || key == "selrefenConexPlaceHelp"
                || key == "selrefenConexPutBack" || key == "selrefenConexUnpackedAll"
                || key == "selrefenConexPackedAll";
            GameManager.ShowTooltip(me, text, string.Empty,
                goodNews ? null : "ui_denied", null, false, false, 0f);
        }

        // ---- receiving -------------------------------------------------------

        internal static void Receive(NetPackageSelrefenRoadmasterConex p, bool server, int senderId)
        {
            // Handles every package both ways; any exception disables the feature.
            try
            {
                World world = TheWorld;
                if (disabled || world == null)
                {
                    return;
                }
                // Loads or clears state for the current world first, so a package never lands in a
                // stale world's records.
                EnsureLoaded(world);
                if (server)
                {
                    switch (p.Op)
                    {
                        // A joiner gets one state package per box, all with doors shut.
                        case NetPackageSelrefenRoadmasterConex.OpQueryAll: // sync, for a joiner
                            foreach (Conex c in all.Values)
                            {
                                SendTo(senderId, State(c, false));
                            }
                            break;
                        case NetPackageSelrefenRoadmasterConex.OpSetDown: // set down a conex off its trailer
                            SetDownOnHost(world.GetEntity(p.A) as EntitySmartFifthTrailer,
                                senderId, p.Pos, p.Rotation);
                            break;
                        case NetPackageSelrefenRoadmasterConex.OpLoad: // load it back onto a flatbed
                            LoadOnHost(p.Id, senderId);
                            break;
                        case NetPackageSelrefenRoadmasterConex.OpPack: // pack a crate into one
                            PackOnHost(p.Pos, senderId);
                            break;
                        case 13: // pack every crate in range into a conex
                            PackAllOnHost(p.Pos, senderId);
                            break;
                        case NetPackageSelrefenRoadmasterConex.OpUnpack: // pack one out
                            UnpackOnHost(p.Id, senderId);
                            break;
                        case NetPackageSelrefenRoadmasterConex.OpPlaceCrate: // the client set it down
                            PlaceCrateOnHost(p.Id, senderId, p.Pos, p.Rotation);
                            break;
                        case NetPackageSelrefenRoadmasterConex.OpUnpackAll: // the client set them all down
                            UnpackAllOnHost(p.Id, senderId, p.Pos, p.Rotation);
                            break;
                        case NetPackageSelrefenRoadmasterConex.OpReturn: // put it back
                            // A ticket is returned only by its own asker, or by anyone when it has
                            // none.
                            Ticket lost;
                            if (tickets.TryGetValue(p.Id ?? string.Empty, out lost)
                                && (lost.Asker < 0 || lost.Asker == senderId))
                            {
                                PutBack(p.Id);
                            }
                            break;
                    }
                    return;
                }
                // Client side: state, gone, carry and tip; other ops are ignored.
                switch (p.Op)
                {
                    case NetPackageSelrefenRoadmasterConex.OpState: // state
                        Conex c;
                        // An unknown id creates a new record; every field is then overwritten by
                        // the package.
                        if (!all.TryGetValue(p.Id, out c))
                        {
                            c = new Conex { Id = p.Id };
                            all[p.Id] = c;
                        }
                        c.Size = p.Size;
                        c.Home = p.Home;
                        c.Trailer = p.Trailer;
                        c.Grounded = p.Grounded;
                        c.Ground = p.Pos;
                        c.Rotation = p.Rotation;
                        c.Owner = p.Extra ?? string.Empty;
                        // Crates are rebuilt from names alone, so clients never hold crate bytes
                        // or locks.
                        c.Crates.Clear();
                        for (int i = 0; i < p.Names.Count; i++)
                        {
                            c.Crates.Add(new Crate { Block = p.Names[i] });
                        }
                        // Bumping Version makes Dress redraw the contents on the next slow tick.
                        c.Version++;
                        if (p.Doors)
                        {
                            OpenDoors(c);
                        }
                        break;
                    case NetPackageSelrefenRoadmasterConex.OpGone: // gone
                        all.Remove(p.Id);
                        break;
                    case NetPackageSelrefenRoadmasterConex.OpCarry: // carry this one
                        BeginCarry(p.Id, p.Text, p.Extra);
                        break;
                    case NetPackageSelrefenRoadmasterConex.OpTip: // a refusal to say
                        ShowTip(p.Text, p.A, p.B, p.Extra);
                        break;
                }
            }
            catch (Exception x)
            {
                Disable("the conex over the network", x);
            }
        }

        // ---- persistence ------------------------------------------------------

        private static string FilePath()
        {
            // Null when the game has no save folder, which keeps loading and saving off.
            string dir = GameIO.GetSaveGameDir();
            if (!string.IsNullOrEmpty(dir))
            {
                return Path.Combine(dir, FileName);
            }
            return null;
        }

        // a new world forgets the old one; the host then reads this world's file once,
        // and any crate that was out goes back in its conex
        private static void EnsureLoaded(World world)
        {
            // A new world drops every record, ticket, seat, deck and ground look, and allows a new
            // sync request.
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
            // Clients never read the file; the host reads it once per world.
            if (!IsServer || loadedFor != null)
            {
                return;
            }
            string path = FilePath();
            if (path == null)
            {
                return;
            }
            // Set before the file is checked, so a world without a file still counts as loaded and
            // Save can create it.
            loadedFor = path;
            if (!File.Exists(path))
            {
                Debug.Log("[SELREFEN Roadmaster] Conex file: none yet in this world (" + FileName + ").");
                return;
            }
            CultureInfo invariant = CultureInfo.InvariantCulture;
            int conexes = 0;
            int crates = 0;
            // Lines split on ';'; crate users use '|' and Base64 uses no ';', so neither breaks
            // the fields.
            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split(';');
                try
                {
                    // A conex line has 10 fields, or 11 with an owner.
                    if (fields[0] == "C" && (fields.Length == 10 || fields.Length == 11))
                    {
                        Conex c = new Conex
                        {
                            Id = fields[1],
                            Size = int.Parse(fields[2], invariant),
                            Home = int.Parse(fields[3], invariant),
                            Trailer = int.Parse(fields[4], invariant),
                            Grounded = fields[5] == "1",
                            Ground = new Vector3i(int.Parse(fields[6], invariant),
                                int.Parse(fields[7], invariant), int.Parse(fields[8], invariant)),
                            Rotation = byte.Parse(fields[9], invariant),
                            Owner = fields.Length == 11 ? fields[10] : string.Empty
                        };
                        all[c.Id] = c;
                        conexes++;
                    }
                    else if (fields[0] == "K" && fields.Length == 7)
                    {
                        Conex c;
                        if (all.TryGetValue(fields[1], out c))
                        {
                            c.Crates.Add(ParseCrate(fields, 2));
                            crates++;
                        }
                    }
                    else if (fields[0] == "T" && fields.Length == 8)
                    {
                        // Ticket lines come back with Asker -1 and are all returned right below.
                        tickets[fields[1]] = new Ticket { Conex = fields[2], Crate = ParseCrate(fields, 3) };
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[SELREFEN Roadmaster] Conex file: a line did not read ("
                        + ex.GetType().Name + "): " + (line.Length > 60 ? line.Substring(0, 60) : line));
                }
            }
            // Any crate out when the file was written goes back into its box, since the placing
            // that was under way is gone.
            int outside = tickets.Count;
            foreach (string ticket in new List<string>(tickets.Keys))
            {
                PutBack(ticket);
            }
            Debug.Log("[SELREFEN Roadmaster] Conex file read: " + conexes + " conex(es), " + crates
                + " crate(s) packed"
                + (outside > 0 ? ", " + outside + " crate(s) that were out put back in" : "") + ".");
        }

        /// <summary>
        /// Reads five crate fields from at: block, rotation, locked flag, users, Base64 bytes.
        /// </summary>
        private static Crate ParseCrate(string[] fields, int at)
        {
            return new Crate
            {
                Block = fields[at],
                Rotation = byte.Parse(fields[at + 1], CultureInfo.InvariantCulture),
                Locked = fields[at + 2] == "1",
                Users = fields[at + 3],
                Bytes = Convert.FromBase64String(fields[at + 4])
            };
        }

        /// <summary>
        /// The same five fields ParseCrate reads, in that order.
        /// </summary>
        private static string CrateText(Crate k)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            return k.Block + ";" + k.Rotation.ToString(invariant) + ";" + (k.Locked ? "1" : "0") + ";"
                + (k.Users ?? string.Empty) + ";" + Convert.ToBase64String(k.Bytes ?? new byte[0]);
        }

        // every conex, its crates and the crates out, written to a new file that
        // then takes the old one's place
        private static void Save()
        {
            // Only the host writes, and only once the world's file path is known.
            string path = loadedFor;
            if (path == null || !IsServer)
            {
                return;
            }
            try
            {
                CultureInfo invariant = CultureInfo.InvariantCulture;
                // C lines come first, each followed by its K lines, then T lines, so a K line
                // always finds its box when read back.
                List<string> lines = new List<string>();
                foreach (Conex c in all.Values)
                {
                    lines.Add("C;" + c.Id + ";" + c.Size.ToString(invariant) + ";"
                        + c.Home.ToString(invariant) + ";" + c.Trailer.ToString(invariant) + ";"
                        + (c.Grounded ? "1" : "0") + ";" + c.Ground.x.ToString(invariant) + ";"
                        + c.Ground.y.ToString(invariant) + ";" + c.Ground.z.ToString(invariant) + ";"
                        + c.Rotation.ToString(invariant) + ";" + (c.Owner ?? string.Empty));
                    foreach (Crate k in c.Crates)
                    {
                        lines.Add("K;" + c.Id + ";" + CrateText(k));
                    }
                }
                foreach (KeyValuePair<string, Ticket> pair in tickets)
                {
                    lines.Add("T;" + pair.Key + ";" + (pair.Value.Conex ?? string.Empty) + ";"
                        + CrateText(pair.Value.Crate));
                }
                // The full text goes to a temporary file first, which then replaces the old one.
                string temporary = path + ".tmp";
                File.WriteAllLines(temporary, lines);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(temporary, path);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex file not written ("
                    + ex.GetType().Name + ": " + ex.Message + ").");
            }
        }

        // ---- the two ends of a pack -------------------------------------------

        private static uint Hash(string s)
        {
            uint h = 2166136261; // FNV-1a
            // A fixed hash, so every client computes the same paint for the same id; a null string
            // gives the starting value.
            for (int i = 0; s != null && i < s.Length; i++)
            {
                h = (h ^ s[i]) * 16777619;
            }
            return h;
        }

        // ---- every frame ---------------------------------------------

        internal static void Tick()
        {
            // Stops completely once disabled.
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
                // Every frame: world check, placement preview and door swings; the rest below runs
                // only every SlowEvery.
                EnsureLoaded(world);
                UpdatePlacing(world);
                AnimateDoors();
                float now = Time.time;
                if (now < nextSlow)
                {
                    return;
                }
                nextSlow = now + SlowEvery;

                // Speeds are measured on host and client alike, since Parked is used by both.
                TrackFlatbeds(now);
                if (IsServer)
                {
                    // nothing is created or restored until the file is read
                    if (loadedFor != null)
                    {
                        // The host creates boxes, fills restored crates and returns lost tickets
                        // only after the file is read, so no duplicate box is made for a saved
                        // flatbed.
                        Inherent();
                        Restores(world);
                        Carriers(world);
                    }
                }
                else if (!queried && Net != null && Net.IsClient
                    && world.GetPrimaryPlayer() != null)
                {
                    // A client asks once per world, after its player exists, for every box's
                    // state.
                    queried = true;
                    Net.SendToServer(NetPackageManager
                        .GetPackage<NetPackageSelrefenRoadmasterConex>().Setup(NetPackageSelrefenRoadmasterConex.OpQueryAll));
                }

                Decks();
                Grounds();
            }
            catch (Exception x)
            {
                Disable("the conex tick", x);
            }
        }

        // each flatbed's speed over the ground since the last slow tick; the gone
        // ones are forgotten
        private static void TrackFlatbeds(float now)
        {
            // Dead or destroyed trailers are collected first and removed after the walk.
            goneIds.Clear();
            foreach (KeyValuePair<int, EntitySmartFifthTrailer> pair in flatbeds)
            {
                EntitySmartFifthTrailer t = pair.Value;
                if (t == null || t.IsDead())
                {
                    goneIds.Add(pair.Key);
                    continue;
                }
                Track track;
                if (!tracks.TryGetValue(pair.Key, out track))
                {
                    tracks[pair.Key] = new Track { Pos = t.position, At = now };
                    continue;
                }
                // A zero span would divide by zero, so that tick is skipped.
                float span = now - track.At;
                if (span <= 0f)
                {
                    continue;
                }
                Vector3 pos = t.position;
                // Horizontal speed only: 0.5 m covered in 0.25 s reads 2 m/s, well above
                // StillSpeed.
                track.Speed = new Vector2(pos.x - track.Pos.x, pos.z - track.Pos.z).magnitude / span;
                track.Pos = pos;
                track.At = now;
            }
            // A gone trailer's track and seat go with it.
            foreach (int id in goneIds)
            {
                flatbeds.Remove(id);
                tracks.Remove(id);
                seats.Remove(id);
            }
        }

        // every flatbed comes with a conex of its own, owned by the flatbed's owner
        private static void Inherent()
        {
            // Each flatbed gets one box of its own, once; its home box keeps it from getting
            // another.
            foreach (EntitySmartFifthTrailer trailer in flatbeds.Values)
            {
                if (trailer == null || trailer.IsDead())
                {
                    continue;
                }
                Conex home = HomeOf(trailer.entityId);
                if (home != null)
                {
                    // A home box created before its flatbed had an owner takes the owner once one
                    // appears.
                    if (ClaimOwner(home, trailer))
                    {
                        Save();
                        Broadcast(home, false);
                        Debug.Log("[SELREFEN Roadmaster] Conex " + home.Id + " belongs to " + home.Owner
                            + ", the owner of its flatbed " + trailer.entityId + ".");
                    }
                }
                else if (OnDeck(trailer.entityId) == null)
                {
                    // A new box starts on its own deck; a flatbed carrying another's box gets none
                    // here.
                    Conex c = new Conex
                    {
                        Id = NewId(), Size = SizeOf(trailer),
                        Home = trailer.entityId, Trailer = trailer.entityId
                    };
                    ClaimOwner(c, trailer);
                    all[c.Id] = c;
                    Save();
                    Broadcast(c, false);
                    Debug.Log("[SELREFEN Roadmaster] Conex " + c.Id + " (" + c.Size + "') comes with trailer "
                        + trailer.entityId
                        + (string.IsNullOrEmpty(c.Owner) ? " (no owner: open to anyone)." : ", " + c.Owner + "'s."));
                }
            }
        }

        // ---- drawing, client side ---------------------------------------------

        private static void Decks()
        {
            // First drop decks whose trailer died, whose box left the deck, or whose collider was
            // destroyed.
            goneIds.Clear();
            foreach (KeyValuePair<int, Deck> pair in decks)
            {
                Deck deck = pair.Value;
                Conex c = deck.Trailer != null && !deck.Trailer.IsDead() ? OnDeck(pair.Key) : null;
                if (c == null || c.Id != deck.ConexId || deck.Box == null)
                {
                    goneIds.Add(pair.Key);
                }
            }
            foreach (int id in goneIds)
            {
                DropDeck(decks[id]);
                decks.Remove(id);
            }
            // Then build a deck for every carrying flatbed without one and redraw its contents.
            foreach (EntitySmartFifthTrailer trailer in flatbeds.Values)
            {
                if (trailer == null || trailer.IsDead())
                {
                    continue;
                }
                Conex c = OnDeck(trailer.entityId);
                if (c == null)
                {
                    continue;
                }
                Deck deck;
                if (!decks.TryGetValue(trailer.entityId, out deck))
                {
                    deck = BuildDeck(trailer, c);
                    if (deck == null)
                    {
                        continue;
                    }
                    decks[trailer.entityId] = deck;
                }
                if (deck.Look != null)
                {
                    Dress(deck.Look, c);
                }
            }
        }

        // the conex on a deck: a collider on the trailer's body, and the model
        // where anything is drawn
        private static Deck BuildDeck(EntitySmartFifthTrailer trailer, Conex c)
        {
            // No seat or no rigidbody means no deck this tick; Decks tries again next time.
            Seat seat = SeatOf(trailer);
            Transform body = trailer.vehicleRB != null ? trailer.vehicleRB.transform : null;
            if (seat == null || body == null)
            {
                return null;
            }
            Deck deck = new Deck { Trailer = trailer, ConexId = c.Id };
            GameObject box = new GameObject("SelrefenConexBox");
            // The collider copies the deck's layer, tag and physics material and rides the
            // rigidbody's body.
            box.layer = seat.DeckBox.gameObject.layer;
            box.tag = seat.DeckBox.gameObject.tag;
            box.transform.SetParent(body, false);
            box.transform.localPosition = seat.Pos;
            box.transform.localRotation = seat.Rot;
            BoxCollider collider = box.AddComponent<BoxCollider>();
            // Its centre is 1.3055 up, 1 cm above half the box height.
            collider.center = new Vector3(0f, 1.3055f, 0f);
            collider.size = new Vector3(Width, Height, c.Length);
            collider.sharedMaterial = seat.DeckBox.sharedMaterial;
            deck.Box = box;
            // The drawn model goes under the model transform, and not on a dedicated server or
            // once visuals are off.
            if (!GameManager.IsDedicatedServer && !visualsOff && trailer.ModelTransform != null)
            {
                GameObject prefab = Prefab(c.Size);
                if (prefab != null)
                {
                    GameObject model = UnityEngine.Object.Instantiate(prefab);
                    model.name = "SelrefenConex" + c.Size;
                    // The drawn copy keeps no colliders; collision is the invisible box above.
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
            Debug.Log("[SELREFEN Roadmaster] Conex " + c.Id + " (" + c.Size + "') on trailer " + trailer.entityId
                + ": the deck top at " + seat.Pos.y.ToString("0.00") + " m, the middle at z "
                + seat.Pos.z.ToString("0.00") + ", " + c.Crates.Count + " crates"
                + (deck.Model != null ? "" : " (no model drawn here)") + ".");
            return deck;
        }

        // the straps from the conex's own bundle; without them the conex rides bare
        private static void AddStraps(Transform model, int size)
        {
            // Once off, straps are not tried again for the session.
            if (strapsOff)
            {
                return;
            }
            try
            {
                Block block = Block.GetBlockByName(BlockName(size), false);
                string path;
                // Needs the block's Model path to contain '?'; the straps prefab is looked up in
                // the same bundle.
                if (block == null || !block.Properties.Values.TryGetValue("Model", out path)
                    || string.IsNullOrEmpty(path) || path.LastIndexOf('?') < 0)
                {
                    return;
                }
                // Everything after the last '?' is replaced by the straps name, e.g. "bundle?X"
                // becomes "bundle?SelrefenConexStraps20" for a 20.
                path = path.Substring(0, path.LastIndexOf('?') + 1) + "SelrefenConexStraps" + size;
                GameObject prefab;
                try
                {
                    prefab = SmartFifthLoads.GameModel(path);
                }
                catch (Exception)
                {
                    prefab = null;
                }
                // A missing prefab turns straps off and logs once.
                if (prefab == null)
                {
                    strapsOff = true;
                    Debug.LogWarning("[SELREFEN Roadmaster] Conex: no straps in the bundle (" + path
                        + "); the conex rides without them.");
                    return;
                }
                GameObject straps = UnityEngine.Object.Instantiate(prefab, model, false);
                straps.name = "SelrefenConexStraps";
                straps.transform.localPosition = Vector3.zero;
                straps.transform.localRotation = Quaternion.identity;
                foreach (Collider part in straps.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(part);
                }
            }
            catch (Exception ex)
            {
                strapsOff = true;
                Debug.LogWarning("[SELREFEN Roadmaster] Conex: the straps off (" + ex.GetType().Name
                    + ": " + ex.Message + ").");
            }
        }

        /// <summary>
        /// Destroys both the collider and the model; a null model, as on a dedicated server, is
        /// skipped.
        /// </summary>
        private static void DropDeck(Deck deck)
        {
            if (deck.Box != null)
            {
                UnityEngine.Object.Destroy(deck.Box);
            }
            if (deck.Model != null)
            {
                UnityEngine.Object.Destroy(deck.Model);
            }
        }

        // a conex block's model on the ground: raised onto the ground and dressed
        internal static void GroundModel(Vector3i pos, BlockEntityData data)
        {
            // Called with a conex block's drawn object; only clients draw.
            if (disabled || data == null || data.transform == null || GameManager.IsDedicatedServer)
            {
                return;
            }
            try
            {
                Block block = data.blockValue.Block;
                float rest;
                float gap;
                // The model is lifted by Supports' rest so it sits on the highest ground under it.
                if (block != null && block.isMultiBlock
                    && Supports(TheWorld, block, data.blockValue.rotation, pos, out rest, out gap))
                {
                    data.transform.position += Vector3.up * rest;
                }
                Look look = LookOf(data.transform,
                    block != null && block.GetBlockName() == BlockName(20) ? 20 : 40);
                // A transform already listed at another position is dropped from there first, so
                // one object is never dressed for two boxes.
                gonePos.Clear();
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
                // Dressed at once when the record is known; otherwise Grounds dresses it once the
                // state arrives.
                grounds[pos] = look;
                Conex c = AtGround(pos);
                if (c != null)
                {
                    Dress(look, c);
                }
            }
            catch (Exception ex)
            {
                Disable("the conex on the ground", ex);
            }
        }

        /// <summary>
        /// Forgets looks whose object is destroyed or inactive, and redraws the rest when their box
        /// changed.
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
                Conex c = AtGround(pair.Key);
                if (c != null)
                {
                    Dress(look, c);
                }
            }
            foreach (Vector3i pos in gonePos)
            {
                grounds.Remove(pos);
            }
        }

        /// <summary>
        /// The conex prefab for a size, from its block's Model path.
        /// </summary>
        private static GameObject Prefab(int size)
        {
            Block block = Block.GetBlockByName(BlockName(size), false);
            string path;
            if (block == null || !block.Properties.Values.TryGetValue("Model", out path)
                || string.IsNullOrEmpty(path))
            {
                return null;
            }
            try
            {
                return SmartFifthLoads.GameModel(path);
            }
            catch (Exception ex)
            {
                // A load failure turns deck models off for the session.
                visualsOff = true;
                Debug.LogWarning("[SELREFEN Roadmaster] Feature off: the conex on a deck ("
                    + ex.GetType().Name + ": " + ex.Message + ").");
                return null;
            }
        }

        // the doors of a drawn conex, and how they stand shut in the prefab
        private static Look LookOf(Transform root, int size)
        {
            // The doors are found by name; either may be missing and is then not swung.
            Look look = new Look { Root = root, DoorL = root.Find("DoorL"), DoorR = root.Find("DoorR") };
            // The shut rotations come from the prefab, so a model already swung still gets its
            // true rest; without the prefab the current rotation is taken.
            GameObject prefab = Prefab(size);
            Transform restL = prefab != null ? prefab.transform.Find("DoorL") : null;
            Transform restR = prefab != null ? prefab.transform.Find("DoorR") : null;
            look.RestL = restL != null ? restL.localRotation
                : look.DoorL != null ? look.DoorL.localRotation : Quaternion.identity;
            look.RestR = restR != null ? restR.localRotation
                : look.DoorR != null ? look.DoorR.localRotation : Quaternion.identity;
            return look;
        }

        /// <summary>
        /// Null when the block is unknown or has no Model property.
        /// </summary>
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

        // the conex's paint, and its crates drawn inside, two across and two high,
        // row by row from its end
        private static void Dress(Look look, Conex c)
        {
            // Skipped while this look already shows this box at its current Version.
            if (look.Root == null || (look.ConexId == c.Id && look.Shown == c.Version))
            {
                return;
            }
            // A look showing another box, or none yet, is repainted and its doors snapped shut.
            bool another = look.ConexId != c.Id;
            look.ConexId = c.Id;
            look.Shown = c.Version;
            if (another)
            {
                // One of eight paints chosen from the id's hash, so every client paints a box the
                // same.
                Color paint = Paints[(int)(Hash(c.Id) % (uint)Paints.Length)];
                foreach (Renderer renderer in look.Root.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (materials[i] != null
                            && materials[i].name.StartsWith("SELREFEN_ConexPaint", StringComparison.Ordinal))
                        {
                            // The colour is set per material slot through a property block, so the
                            // shared materials stay unchanged.
                            MaterialPropertyBlock properties = new MaterialPropertyBlock();
                            renderer.GetPropertyBlock(properties, i);
                            properties.SetColor("_Color", paint);
                            renderer.SetPropertyBlock(properties, i);
                        }
                    }
                }
                // -1 makes Swing snap to closed on its next call instead of swinging.
                look.Angle = -1f;
            }
            // Removed at once, so Find cannot see the old crates on a later call in the same
            // frame.
            Transform old = look.Root.Find(CratesName);
            if (old != null)
            {
                UnityEngine.Object.DestroyImmediate(old.gameObject);
            }
            // An empty box gets no crates child.
            if (c.Crates.Count == 0)
            {
                return;
            }
            // The crates child stays inactive while it is filled and is shown in one step.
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
                // Four crates per row, two across and two high; the 6th crate (i 5) is row 1,
                // place 1: x +0.56, y 0.66, z 1.469 in from a 20's far end.
                int row = i / 4;
                int place = i % 4;
                float x = ((place & 1) == 0 ? -1f : 1f) * StackX;
                float y = FloorY + (place >> 1) * RowPitch + 0.5f;
                // A 20 holds 5 rows up to z 1.531; a 40 holds 11 up to z 4.464.
                float z = -c.Length * 0.5f + FirstRow + row * RowPitch;
                try
                {
                    SmartFifthLoads.Place(crates.transform, model, new Vector3(x, y, z), 0f, layer);
                    drawn++;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[SELREFEN Roadmaster] Conex: no crate model for " + c.Crates[i].Block
                        + " (" + ex.Message + ").");
                    // The first model failure stops the drawing, and the count below logs how many
                    // made it.
                    break;
                }
            }
            crates.SetActive(true);
            if (drawn != c.Crates.Count)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Conex " + c.Id + ": " + drawn + " of "
                    + c.Crates.Count + " crates drawn.");
            }
        }

        // ---- the doors' animation, client side ----

        private static void OpenDoors(Conex c)
        {
            // Sets or extends the open time; the host calls it for its own view and clients for
            // state packages sent with doors.
            doorsUntil[c.Id] = Time.time + DoorsOpenSeconds;
        }

        /// <summary>
        /// Runs every frame for every drawn deck and ground look.
        /// </summary>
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

        private static void Swing(Look look, float now)
        {
            if (look.Root == null || look.ConexId == null)
            {
                return;
            }
            float until;
            // Open while the timer runs, shut after it or when a box has none.
            float target = doorsUntil.TryGetValue(look.ConexId, out until) && now < until
                ? DoorOpenDegrees : 0f;
            if (look.Angle == target)
            {
                return;
            }
            // A look at -1 snaps to 0 first, then moves toward the target at 260 degrees a second.
            look.Angle = look.Angle < 0f ? 0f
                : Mathf.MoveTowards(look.Angle, target, DoorDegreesPerSecond * Time.deltaTime);
            if (look.DoorL != null)
            {
                // The left door turns by +Angle about its up axis and the right by -Angle, each on
                // top of its shut rotation.
                look.DoorL.localRotation = Quaternion.AngleAxis(look.Angle, Vector3.up) * look.RestL;
            }
            if (look.DoorR != null)
            {
                look.DoorR.localRotation = Quaternion.AngleAxis(-look.Angle, Vector3.up) * look.RestR;
            }
        }

        private static void Disable(string what, Exception exception)
        {
            // Checked at every entry point, so after this the conex does nothing more in this
            // session.
            disabled = true;
            Debug.LogWarning("[SELREFEN Roadmaster] Feature off: the conex, at " + what + " ("
                + exception.GetType().Name + ": " + exception.Message + ").");
        }
    }
}

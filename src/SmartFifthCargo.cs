using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    // Holds carried cargo kinematic at the pose SmartFifthCargo dictates,
    // skipping the vanilla physics step while it does.
    [HarmonyPatch(typeof(EntityVehicle), "PhysicsFixedUpdate")]
    internal static class CargoPhysicsHoldPatch
    {
        static bool Prefix(EntityVehicle __instance)
        {
            Vector3 position;
            Quaternion rotation;
            if (!SmartFifthCargo.TryHold(__instance, out position, out rotation)) return true;
            Rigidbody body = __instance.vehicleRB;
            body.isKinematic = true;
            if ((body.position - position).sqrMagnitude > 1f)
            {
                body.position = position;
                body.rotation = rotation;
                __instance.PhysicsTransform.position = position;
                __instance.PhysicsTransform.rotation = rotation;
            }
            else
            {
                body.MovePosition(position);
                body.MoveRotation(rotation);
            }
            __instance.SetPosition(position + Origin.position, false);
            __instance.SetRotation(rotation.eulerAngles);
            return false;
        }
    }

    // Handles the added winch-onto, unload-off and fill-up commands and
    // refuses drive and take on carried cargo until it is unloaded.
    [HarmonyPatch(typeof(EntityVehicle), "OnEntityActivated", new Type[] { typeof(EntityActivationCommand), typeof(EntityPlayerLocal) })]
    internal static class CargoActivationBlockPatch
    {
        static bool Prefix(EntityVehicle __instance, EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
        {
            if (__instance is EntitySmartFifthTrailer) return true;
            string id = _command.commandId;
            if (id == "selrefen_winch_onto") SmartFifthCargo.WinchOnto(__instance, _playerFocusing);
            else if (id == "selrefen_unload_off") SmartFifthCargo.UnloadOff(__instance, _playerFocusing);
            else if (id == "selrefen_tank_fill_up")
            {
                if (_playerFocusing != null && SmartFifthTanks.CanFillUp(__instance, _playerFocusing)) SmartFifthTanks.AskFillUp(__instance, _playerFocusing);
            }
            else if ((id == "drive" || id == "take") && SmartFifthCargo.IsCargo(__instance))
            {
                if (_playerFocusing != null)
                    GameManager.ShowTooltip(_playerFocusing, Localization.Get("selrefenCargoUnloadFirst"), string.Empty, "ui_denied", null, false, false, 0.0f);
            }
            else return true;
            return false;
        }
    }

    // A locally claimed entity ignores pose and rotation updates from the network.
    [HarmonyPatch(typeof(Entity), "SetPosAndRotFromNetwork")]
    internal static class EntitySetPosAndRotFromNetworkPatch
    {
        private static bool Prefix(Entity __instance)
        {
            return !SmartFifthController.IsLocallyClaimed(__instance);
        }
    }

    [HarmonyPatch(typeof(Entity), "SetPosAndQRotFromNetwork")]
    internal static class EntitySetPosAndQRotFromNetworkPatch
    {
        private static bool Prefix(Entity __instance)
        {
            return !SmartFifthController.IsLocallyClaimed(__instance);
        }
    }

    [HarmonyPatch(typeof(Entity), "SetRotFromNetwork")]
    internal static class EntitySetRotFromNetworkPatch
    {
        private static bool Prefix(Entity __instance)
        {
            return !SmartFifthController.IsLocallyClaimed(__instance);
        }
    }

    [HarmonyPatch(typeof(Entity), "SetQRotFromNetwork")]
    internal static class EntitySetQRotFromNetworkPatch
    {
        private static bool Prefix(Entity __instance)
        {
            return !SmartFifthController.IsLocallyClaimed(__instance);
        }
    }

    // Vehicles winched onto the deck of a trailer that carries them: a game
    // vehicle standing behind the trailer goes up onto a free bay, rides there
    // held at its slot, and goes back down behind the trailer when unloaded.
    // The host decides; a client asks by package and follows the host's moves.
    internal static class SmartFifthCargo
    {
        internal const string PropBays = "selrefenCargoBays";
        private const string NoRoomKey = "selrefenCargoNoRoom";
        private const float WinchSeconds = 4f, Reach = 8f, Lift = 1.5f, UnloadGap = 4f;
        // Big enough to hold any trailer whose rear is within reach of a vehicle.
        private const float SearchSize = 64f;

        private static readonly Dictionary<int, int> baysByClass = new Dictionary<int, int>();
        // The deck as (rear z, top y, front z) in the trailer's PhysicsTransform frame.
        private static readonly Dictionary<int, Vector3> deckByClass = new Dictionary<int, Vector3>();
        // Every vehicle on a deck or on its way up or down, by its entity id.
        private static readonly Dictionary<int, Carry> carries = new Dictionary<int, Carry>();
        private static readonly List<Entity> nearby = new List<Entity>();
        private static readonly List<Carry> gone = new List<Carry>();
        private static int seq;
        private static bool disabled;

        private sealed class Carry
        {
            internal int TrailerId, CargoId, Bay, Seq;
            // 0 on the way up (held once the move is over), 1 on the way down.
            internal byte Phase;
            internal float Elapsed;
            // From and To in the game's world frame, so a shifted origin or
            // another machine reads them the same; Slot in the trailer's frame.
            internal Vector3 From, To, Slot;
            internal Quaternion FromRot = Quaternion.identity, ToRot = Quaternion.identity, SlotRot = Quaternion.identity;
            // The host's note of how far above the trailer's origin the vehicle
            // stood, so it is set down at the same height wherever the trailer went.
            internal float Rise;
        }

        private static ConnectionManager Net { get { return SingletonMonoBehaviour<ConnectionManager>.Instance; } }
        private static bool Server { get { return Net == null || Net.IsServer; } }

        private static EntityVehicle VehicleOf(int entityId)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            return world != null ? world.GetEntity(entityId) as EntityVehicle : null;
        }

        // How many vehicles the trailer's class carries; 0 for none.
        private static int Bays(EntityVehicle vehicle)
        {
            if (!(vehicle is EntitySmartFifthTrailer)) return 0;
            int bays;
            if (baysByClass.TryGetValue(vehicle.entityClass, out bays)) return bays;
            DynamicProperties properties = vehicle.vehicle != null ? vehicle.vehicle.Properties : null;
            if (properties == null) return 0;
            if (!int.TryParse(properties.GetString(PropBays), out bays)) bays = 0;
            bays = Mathf.Max(0, Mathf.Min(bays, 255));
            baysByClass[vehicle.entityClass] = bays;
            return bays;
        }

        // Measured from the trailer's solid box colliders, as SmartFifthTanks.TailOf
        // does; cached per class.
        private static Vector3 DeckOf(EntitySmartFifthTrailer trailer)
        {
            Vector3 deck;
            if (deckByClass.TryGetValue(trailer.entityClass, out deck)) return deck;
            deck = new Vector3(float.MaxValue, float.MinValue, float.MinValue);
            Transform tf = trailer.PhysicsTransform;
            foreach (BoxCollider box in trailer.vehicleRB.GetComponentsInChildren<BoxCollider>(true))
            {
                if (box == null || box.isTrigger) continue;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = new Vector3((corner & 1) == 0 ? -0.5f : 0.5f, (corner & 2) == 0 ? -0.5f : 0.5f,
                        (corner & 4) == 0 ? -0.5f : 0.5f);
                    Vector3 at = tf.InverseTransformPoint(box.transform.TransformPoint(box.center + Vector3.Scale(box.size, local)));
                    deck = new Vector3(Mathf.Min(deck.x, at.z), Mathf.Max(deck.y, at.y), Mathf.Max(deck.z, at.z));
                }
            }
            // Nothing to measure: a plain flatbed's deck.
            if (deck.x >= deck.z) deck = new Vector3(-6f, 1.2f, 6f);
            deckByClass[trailer.entityClass] = deck;
            return deck;
        }

        // The middle of the deck's rear end, in the game's world frame.
        private static Vector3 RearOf(EntitySmartFifthTrailer trailer)
        {
            return trailer.PhysicsTransform.TransformPoint(new Vector3(0f, 0f, DeckOf(trailer).x)) + Origin.position;
        }

        private static bool OnFoot(EntityPlayerLocal player)
        {
            return player != null && player.AttachedToEntity == null;
        }

        // A trailer that carries vehicles, standing still, ready to winch.
        private static bool Carrier(EntitySmartFifthTrailer trailer)
        {
            return trailer != null && !trailer.IsDead() && Bays(trailer) > 0 && trailer.vehicleRB != null
                && trailer.PhysicsTransform != null && trailer.vehicleRB.velocity.magnitude < 0.5f;
        }

        // A vehicle that may go on a deck: a game vehicle (none of this mod's),
        // still, empty, not cargo yet and not locked against the player. The
        // host, asked by a client, can't tell a remote player's lock: the
        // client checked that before asking.
        private static bool Candidate(EntityVehicle vehicle, EntityPlayerLocal player)
        {
            return vehicle != null && !(vehicle is EntitySmartFifthVehicle) && !vehicle.IsDead() && vehicle.vehicleRB != null
                && vehicle.vehicleRB.velocity.magnitude < 0.5f && vehicle.GetFirstAttached() == null
                && !carries.ContainsKey(vehicle.entityId) && (player == null || !vehicle.IsLockedForLocalPlayer(player));
        }

        private static bool Held(Carry c)
        {
            return c.Phase == 0 && c.Elapsed >= WinchSeconds;
        }

        // The nearest vehicle within reach of the trailer's rear that may go on.
        private static EntityVehicle Nearest(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            Vector3 rear = RearOf(trailer);
            nearby.Clear();
            GameManager.Instance.World.GetEntitiesInBounds(typeof(EntityVehicle), new Bounds(rear, Vector3.one * (Reach * 2f)), nearby);
            EntityVehicle best = null;
            float nearest = Reach;
            for (int i = 0; i < nearby.Count; i++)
            {
                EntityVehicle vehicle = nearby[i] as EntityVehicle;
                if (!Candidate(vehicle, player)) continue;
                float distance = (vehicle.position - rear).magnitude;
                if (distance > nearest) continue;
                nearest = distance;
                best = vehicle;
            }
            return best;
        }

        // The nearest carrying trailer whose rear is within reach of the vehicle;
        // one with a free bay before one without, which answers that it has no room.
        private static EntitySmartFifthTrailer TrailerFor(EntityVehicle vehicle, EntityPlayerLocal player)
        {
            nearby.Clear();
            GameManager.Instance.World.GetEntitiesInBounds(typeof(EntitySmartFifthTrailer),
                new Bounds(vehicle.position, Vector3.one * SearchSize), nearby);
            EntitySmartFifthTrailer best = null;
            float score = float.MaxValue;
            for (int i = 0; i < nearby.Count; i++)
            {
                EntitySmartFifthTrailer trailer = nearby[i] as EntitySmartFifthTrailer;
                if (!Carrier(trailer) || !SmartFifthTanks.MayUse(trailer, player)) continue;
                float distance = (vehicle.position - RearOf(trailer)).magnitude;
                if (distance > Reach) continue;
                if (FreeBay(trailer) < 0) distance += 1000f;
                if (distance >= score) continue;
                score = distance;
                best = trailer;
            }
            return best;
        }

        // The frontmost bay nothing is on or on its way to; -1 when full.
        private static int FreeBay(EntitySmartFifthTrailer trailer)
        {
            for (int bay = 0; bay < Bays(trailer); bay++)
            {
                bool taken = false;
                foreach (Carry c in carries.Values)
                    if (c.TrailerId == trailer.entityId && c.Bay == bay) taken = true;
                if (!taken) return bay;
            }
            return -1;
        }

        // The vehicle loaded last among those resting on the deck.
        private static Carry LastHeld(EntitySmartFifthTrailer trailer)
        {
            Carry last = null;
            foreach (Carry c in carries.Values)
                if (c.TrailerId == trailer.entityId && Held(c) && (last == null || c.Seq > last.Seq)) last = c;
            return last;
        }

        internal static bool HasCargo(EntitySmartFifthTrailer trailer)
        {
            if (trailer == null) return false;
            foreach (Carry c in carries.Values)
                if (c.TrailerId == trailer.entityId) return true;
            return false;
        }

        internal static bool IsCargo(EntityVehicle vehicle)
        {
            return vehicle != null && carries.ContainsKey(vehicle.entityId);
        }

        internal static bool CanWinch(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            try { return !disabled && OnFoot(player) && Carrier(trailer) && SmartFifthTanks.MayUse(trailer, player)
                && Nearest(trailer, player) != null; }
            catch (Exception e) { Disable("looking for a vehicle to winch", e); return false; }
        }

        internal static bool CanUnload(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            try { return !disabled && OnFoot(player) && Carrier(trailer) && SmartFifthTanks.MayUse(trailer, player)
                && LastHeld(trailer) != null; }
            catch (Exception e) { Disable("looking for a vehicle to unload", e); return false; }
        }

        internal static bool CanWinchOnto(EntityVehicle vehicle, EntityPlayerLocal player)
        {
            try { return !disabled && OnFoot(player) && Candidate(vehicle, player) && TrailerFor(vehicle, player) != null; }
            catch (Exception e) { Disable("looking for a trailer", e); return false; }
        }

        internal static bool CanUnloadOff(EntityVehicle vehicle, EntityPlayerLocal player)
        {
            try
            {
                Carry c;
                EntitySmartFifthTrailer trailer = !disabled && OnFoot(player) && vehicle != null
                    && carries.TryGetValue(vehicle.entityId, out c) && Held(c) ? VehicleOf(c.TrailerId) as EntitySmartFifthTrailer : null;
                return Carrier(trailer) && SmartFifthTanks.MayUse(trailer, player);
            }
            catch (Exception e) { Disable("looking at a carried vehicle", e); return false; }
        }

        internal static void Winch(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            if (CanWinch(trailer, player)) Ask(NetPackageSelrefenRoadmasterCargo.OpWinch, trailer, Nearest(trailer, player).entityId, player);
        }

        internal static void Unload(EntitySmartFifthTrailer trailer, EntityPlayerLocal player)
        {
            if (CanUnload(trailer, player)) Ask(NetPackageSelrefenRoadmasterCargo.OpUnload, trailer, LastHeld(trailer).CargoId, player);
        }

        // From the vehicle's own menu: onto the nearest trailer with room.
        internal static void WinchOnto(EntityVehicle vehicle, EntityPlayerLocal player)
        {
            if (CanWinchOnto(vehicle, player))
                Ask(NetPackageSelrefenRoadmasterCargo.OpWinch, TrailerFor(vehicle, player), vehicle.entityId, player);
        }

        internal static void UnloadOff(EntityVehicle vehicle, EntityPlayerLocal player)
        {
            if (CanUnloadOff(vehicle, player))
                Ask(NetPackageSelrefenRoadmasterCargo.OpUnload, VehicleOf(carries[vehicle.entityId].TrailerId) as EntitySmartFifthTrailer,
                    vehicle.entityId, player);
        }

        // The host acts at once; a client asks the host.
        private static void Ask(byte op, EntitySmartFifthTrailer trailer, int cargoId, EntityPlayerLocal player)
        {
            try
            {
                if (Server) HostDo(op, trailer, cargoId, player.entityId);
                else Net.SendToServer(NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterCargo>().Setup(op, trailer.entityId, cargoId));
            }
            catch (Exception e) { Disable("winching", e); }
        }

        // The host checks the rules again (a client's view may be behind) and
        // starts the move; cargoId -1 means the nearest vehicle.
        private static void HostDo(byte op, EntitySmartFifthTrailer trailer, int cargoId, int askerId)
        {
            if (!Carrier(trailer)) return;
            Transform deck = trailer.PhysicsTransform;
            Carry c;
            if (op == NetPackageSelrefenRoadmasterCargo.OpUnload)
            {
                if (!carries.TryGetValue(cargoId, out c) || c.TrailerId != trailer.entityId || !Held(c)) return;
                Vector3 ahead = deck.forward;
                ahead.y = 0f;
                Vector3 end = deck.TransformPoint(new Vector3(0f, 0f, DeckOf(trailer).x - UnloadGap));
                // Further back while another vehicle stands there or is on its way down there.
                while (Taken(end + Origin.position)) end -= deck.forward * (UnloadGap * 2f);
                end.y = deck.position.y + c.Rise;
                c.From = deck.TransformPoint(c.Slot) + Origin.position;
                c.FromRot = deck.rotation * c.SlotRot;
                c.To = end + Origin.position;
                c.ToRot = Quaternion.LookRotation(ahead, Vector3.up);
                c.Phase = 1;
                c.Elapsed = 0f;
            }
            else if (op == NetPackageSelrefenRoadmasterCargo.OpWinch)
            {
                EntityVehicle cargo = cargoId < 0 ? Nearest(trailer, null) : VehicleOf(cargoId);
                if (!Candidate(cargo, null) || (cargo.position - RearOf(trailer)).magnitude > Reach + 1f) return;
                int bay = FreeBay(trailer);
                if (bay < 0)
                {
                    TellNoRoom(askerId, trailer.entityId);
                    return;
                }
                Vector3 d = DeckOf(trailer);
                float spacing = (d.z - d.x) / Bays(trailer);
                c = new Carry { TrailerId = trailer.entityId, CargoId = cargo.entityId, Bay = bay, Seq = ++seq,
                    From = cargo.vehicleRB.position + Origin.position, FromRot = cargo.vehicleRB.rotation,
                    Slot = new Vector3(0f, d.y, d.z - spacing * (bay + 0.5f)),
                    Rise = cargo.vehicleRB.position.y - deck.position.y };
                carries[cargo.entityId] = c;
            }
            else return;
            Debug.Log("[SELREFEN Roadmaster] Trailer " + trailer.entityId + " winching vehicle " + c.CargoId
                + (c.Phase == 0 ? " up onto bay " : " down off bay ") + c.Bay + ".");
            Broadcast(NetPackageSelrefenRoadmasterCargo.OpStart, c, -1);
        }

        // Whether a vehicle stands in the box UnloadGap across at the place (game's world frame) or is on its way down near it.
        private static bool Taken(Vector3 at)
        {
            nearby.Clear();
            GameManager.Instance.World.GetEntitiesInBounds(typeof(EntityVehicle), new Bounds(at, Vector3.one * UnloadGap), nearby);
            foreach (Carry c in carries.Values)
                if (c.Phase == 1 && (c.To - at).magnitude < UnloadGap) return true;
            return nearby.Count > 0;
        }

        private static void TellNoRoom(int askerId, int trailerId)
        {
            EntityPlayerLocal local = GameManager.Instance.World != null ? GameManager.Instance.World.GetPrimaryPlayer() : null;
            if (local != null && local.entityId == askerId) ShowNoRoom(local);
            else if (askerId >= 0 && Net != null)
                Net.SendPackage(NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterCargo>()
                    .Setup(NetPackageSelrefenRoadmasterCargo.OpNoRoom, trailerId, -1), false, askerId);
        }

        private static void ShowNoRoom(EntityPlayerLocal player)
        {
            if (player != null) GameManager.ShowTooltip(player, Localization.Get(NoRoomKey), string.Empty, "ui_denied", null, false, false, 0f);
        }

        // From the host to every client, or to one (toId) answering its query.
        private static void Broadcast(byte op, Carry c, int toId)
        {
            if (Net == null || !Net.IsServer || Net.IsSinglePlayer) return;
            NetPackageSelrefenRoadmasterCargo p = NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterCargo>()
                .Setup(op, c.TrailerId, c.CargoId);
            p.Phase = c.Phase;
            p.Elapsed = c.Elapsed;
            p.From = c.From; p.FromRot = c.FromRot;
            p.To = c.To; p.ToRot = c.ToRot;
            p.Slot = c.Slot; p.SlotRot = c.SlotRot;
            p.Bay = (byte)c.Bay;
            p.Seq = c.Seq;
            if (toId >= 0) Net.SendPackage(p, false, toId);
            else Net.SendPackage(p, false);
        }

        internal static void Register(EntitySmartFifthTrailer trailer)
        {
            try
            {
                // A client joining a game asks what the trailer already carries.
                if (!disabled && Bays(trailer) > 0 && Net != null && !Net.IsServer && Net.IsClient)
                    Net.SendToServer(NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterCargo>()
                        .Setup(NetPackageSelrefenRoadmasterCargo.OpQuery, trailer.entityId, -1));
            }
            catch (Exception e) { Disable("asking for the cargo", e); }
        }

        internal static void Receive(NetPackageSelrefenRoadmasterCargo p, bool server, int senderEntityId)
        {
            try
            {
                if (disabled) return;
                if (server)
                {
                    if (p.Op == NetPackageSelrefenRoadmasterCargo.OpQuery && senderEntityId >= 0)
                    {
                        foreach (Carry c in carries.Values)
                            if (c.TrailerId == p.TrailerId) Broadcast(NetPackageSelrefenRoadmasterCargo.OpState, c, senderEntityId);
                    }
                    else if (p.Op == NetPackageSelrefenRoadmasterCargo.OpWinch || p.Op == NetPackageSelrefenRoadmasterCargo.OpUnload)
                        HostDo(p.Op, VehicleOf(p.TrailerId) as EntitySmartFifthTrailer, p.CargoId, senderEntityId);
                    return;
                }
                Carry known;
                if (p.Op == NetPackageSelrefenRoadmasterCargo.OpStart || p.Op == NetPackageSelrefenRoadmasterCargo.OpState)
                    carries[p.CargoId] = new Carry { TrailerId = p.TrailerId, CargoId = p.CargoId, Bay = p.Bay, Seq = p.Seq,
                        Phase = p.Phase, Elapsed = p.Elapsed, From = p.From, FromRot = p.FromRot, To = p.To, ToRot = p.ToRot,
                        Slot = p.Slot, SlotRot = p.SlotRot };
                else if (p.Op == NetPackageSelrefenRoadmasterCargo.OpReleased && carries.TryGetValue(p.CargoId, out known))
                    LetGo(known);
                else if (p.Op == NetPackageSelrefenRoadmasterCargo.OpNoRoom && GameManager.Instance.World != null)
                    ShowNoRoom(GameManager.Instance.World.GetPrimaryPlayer());
            }
            catch (Exception e) { Disable("the cargo over the network", e); }
        }

        // Where the vehicle is now, in the physics frame: on its way up from
        // where it stood to its slot, on the slot, or on its way down.
        private static bool Pose(Carry c, out Vector3 position, out Quaternion rotation)
        {
            EntityVehicle trailer = VehicleOf(c.TrailerId);
            Transform deck = trailer != null ? trailer.PhysicsTransform : null;
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (deck == null) return false;
            Vector3 slot = deck.TransformPoint(c.Slot);
            Quaternion slotRot = deck.rotation * c.SlotRot;
            bool up = c.Phase == 0;
            Vector3 a = up ? c.From - Origin.position : slot, b = up ? slot : c.To - Origin.position;
            float s = Mathf.Clamp01(c.Elapsed / WinchSeconds);
            // Eased so the winch starts and stops gently, and arched over the deck's edge.
            s = s * s * (3f - 2f * s);
            position = a + (b - a) * s + Vector3.up * (Lift * 4f * s * (1f - s));
            rotation = Quaternion.Slerp(up ? c.FromRot : slotRot, up ? slotRot : c.ToRot, s);
            return true;
        }

        internal static bool TryHold(EntityVehicle vehicle, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            try
            {
                Carry c;
                return !disabled && vehicle != null && carries.TryGetValue(vehicle.entityId, out c) && Pose(c, out position, out rotation);
            }
            catch (Exception e) { Disable("holding the cargo", e); return false; }
        }

        // Forgets the vehicle and lets it go as a normal vehicle; the host tells the clients.
        private static void LetGo(Carry c)
        {
            carries.Remove(c.CargoId);
            EntityVehicle cargo = VehicleOf(c.CargoId);
            if (cargo != null && cargo.vehicleRB != null)
            {
                cargo.vehicleRB.isKinematic = false;
                cargo.vehicleRB.velocity = Vector3.zero;
                cargo.vehicleRB.angularVelocity = Vector3.zero;
            }
            if (Server) Broadcast(NetPackageSelrefenRoadmasterCargo.OpReleased, c, -1);
        }

        // Each fixed step: moves go on; a vehicle set down is let go by the host
        // (a client waits for the host's word); a carry whose trailer or
        // vehicle is gone ends.
        internal static void Tick()
        {
            if (disabled || carries.Count == 0) return;
            try
            {
                gone.Clear();
                foreach (Carry c in carries.Values)
                {
                    c.Elapsed = Mathf.Min(c.Elapsed + Time.fixedDeltaTime, WinchSeconds);
                    EntityVehicle trailer = VehicleOf(c.TrailerId), cargo = VehicleOf(c.CargoId);
                    if (trailer == null || trailer.IsDead() || cargo == null || cargo.IsDead()
                        || (c.Phase == 1 && c.Elapsed >= WinchSeconds && Server)) gone.Add(c);
                }
                for (int i = 0; i < gone.Count; i++) LetGo(gone[i]);
            }
            catch (Exception e) { Disable("winching the cargo", e); }
        }

        // The drawn model sits on the held pose, so it does not lag the deck.
        internal static void UpdateVisuals()
        {
            if (disabled || carries.Count == 0) return;
            try
            {
                foreach (Carry c in carries.Values)
                {
                    EntityVehicle cargo = VehicleOf(c.CargoId);
                    Vector3 position;
                    Quaternion rotation;
                    if (cargo != null && cargo.ModelTransform != null && Pose(c, out position, out rotation))
                        cargo.ModelTransform.SetPositionAndRotation(position, rotation);
                }
            }
            catch (Exception e) { Disable("drawing the cargo", e); }
        }

        private static void Disable(string what, Exception exception)
        {
            disabled = true;
            Debug.LogWarning("[SELREFEN Roadmaster] Feature off: the vehicle winch (" + what
                + ": " + exception.GetType().Name + ": " + exception.Message + ").");
        }
    }
}

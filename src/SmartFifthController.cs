/*
 * Harmony patches and network packages around the tractor–trailer rig. The physics patch saves a
 * coupled trailer's velocities and the tractor's motor torques before the vanilla step, lets
 * SmartFifthController prepare the pair, then puts those values back afterwards. The radial patch
 * adds release and fill-up entries and routes their selection, while the cab patch moves the
 * driver's camera to the head at the closest zoom and hides body and seat back until the view is
 * left or the player detaches. The rig and pose packages carry rig actions and poses, and the
 * server checks the tractor id against the sender before handing them on.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    /// <summary>
    /// Once vanilla has set the wheel forces, the coupled trailer's rolling state is released. The
    /// physics postfix makes the same call.
    /// </summary>
    [HarmonyPatch(typeof(EntityVehicle), "SetWheelsForces")]
    internal static class EntityVehicleSetWheelsForcesPatch
    {
        static void Postfix(EntityVehicle __instance)
        {
            SmartFifthController.ReleaseCoupledTrailerRollingState(__instance);
        }
    }

    /// <summary>
    /// Prefix and Postfix share one RigPhysicsState through Harmony's __state, so whatever Prefix
    /// captures, Postfix restores after the vanilla step.
    /// </summary>
    [HarmonyPatch(typeof(EntityVehicle), "PhysicsFixedUpdate")]
    internal static class EntityVehiclePhysicsFixedUpdatePatch
    {
        /// <summary>
        /// Two independent groups, each with its own flag. Postfix restores a group only when
        /// Prefix set that flag.
        /// </summary>
        private struct RigPhysicsState
        {
            internal bool TrailerCaptured;
            internal Rigidbody TrailerBody;
            internal Vector3 TrailerVelocity;
            internal Vector3 TrailerAngularVelocity;
            internal bool TractorPowerCaptured;
            internal Vehicle TractorVehicle;
            internal float MotorTorqueForward;
            internal float MotorTorqueBackward;
            internal float MotorTorqueTurboForward;
            internal float MotorTorqueTurboBackward;
        }

        /// <summary>
        /// Runs for every vehicle, but only tractors and trailers in a paired rig capture anything.
        /// </summary>
        static void Prefix(EntityVehicle __instance, out RigPhysicsState __state)
        {
            __state = new RigPhysicsState();
            EntitySmartFifthTractor physicsTractor = __instance as EntitySmartFifthTractor;
            // Steering is adjusted only on the machine that simulates this tractor, not on a
            // remote copy.
            if (physicsTractor != null && !physicsTractor.isEntityRemote)
            {
                SmartFifthController.ApplySpeedSteering(physicsTractor);
            }

            EntitySmartFifthTrailer physicsTrailer = __instance as EntitySmartFifthTrailer;
            // Trailer velocities are saved only when the trailer is paired, in the rig, has a body
            // and is simulated here.
            if (physicsTrailer != null && physicsTrailer.HasSmartFifthPair && SmartFifthController.InRig(physicsTrailer)
                && physicsTrailer.vehicleRB != null && !physicsTrailer.isEntityRemote)
            {
                __state.TrailerCaptured = true;
                __state.TrailerBody = physicsTrailer.vehicleRB;
                __state.TrailerVelocity = physicsTrailer.vehicleRB.velocity;
                __state.TrailerAngularVelocity = physicsTrailer.vehicleRB.angularVelocity;
            }

            // The four torques are read before PrepareCoupledTractorForVanillaPhysics runs.
            // Postfix therefore restores the values from before this step, whatever Prepare
            // changes for it.
            if (physicsTractor != null && physicsTractor.HasSmartFifthPair && SmartFifthController.InRig(physicsTractor)
                && physicsTractor.vehicle != null)
            {
                __state.TractorPowerCaptured = true;
                __state.TractorVehicle = physicsTractor.vehicle;
                __state.MotorTorqueForward = physicsTractor.vehicle.MotorTorqueForward;
                __state.MotorTorqueBackward = physicsTractor.vehicle.MotorTorqueBackward;
                __state.MotorTorqueTurboForward = physicsTractor.vehicle.MotorTorqueTurboForward;
                __state.MotorTorqueTurboBackward = physicsTractor.vehicle.MotorTorqueTurboBackward;
                SmartFifthController.PrepareCoupledTractorForVanillaPhysics(physicsTractor);
            }
            // Called for every instance; the controller decides whether the vehicle is a coupled
            // trailer.
            SmartFifthController.PrepareCoupledTrailerForVanillaPhysics(__instance);
        }

        static void Postfix(EntityVehicle __instance, RigPhysicsState __state)
        {
            // Rolling state is released first, and then the saved trailer velocities are handed
            // back to the controller.
            SmartFifthController.ReleaseCoupledTrailerRollingState(__instance);
            if (__state.TrailerCaptured)
            {
                SmartFifthController.RestoreCoupledTrailerPassiveVelocity(__instance, __state.TrailerBody, __state.TrailerVelocity, __state.TrailerAngularVelocity);
            }
            // The Vehicle reference is checked again because it is a different object from the
            // entity captured in Prefix.
            if (__state.TractorPowerCaptured && __state.TractorVehicle != null)
            {
                __state.TractorVehicle.MotorTorqueForward = __state.MotorTorqueForward;
                __state.TractorVehicle.MotorTorqueBackward = __state.MotorTorqueBackward;
                __state.TractorVehicle.MotorTorqueTurboForward = __state.MotorTorqueTurboForward;
                __state.TractorVehicle.MotorTorqueTurboBackward = __state.MotorTorqueTurboBackward;
            }
        }
    }

    // Local release and fill-up actions in the seated player's radial.
    [HarmonyPatch(typeof(XUiC_Radial), "SetupMenuData")]
    internal static class XUiCRadialSetupMenuDataPatch
    {
        /// <summary>
        /// Command indices for the added entries. HandleMenuCommand compares against them to tell
        /// these entries from vanilla ones.
        /// </summary>
        private const int ReleaseCommandIndex = 200;
        private const int FillUpCommandIndex = 201;

        static void Postfix(XUiC_Radial __instance)
        {
            try
            {
            EntitySmartFifthTractor menuTractor;
            // The release entry appears only for a locally driven releasable tractor. The fill-up
            // entry appears only when SeatedFillUpVehicle finds a vehicle for this player.
            bool releaseMenu = SmartFifthController.TryGetLocallyDrivenReleasableTractor(out menuTractor);
            bool fillMenu = SmartFifthTanks.SeatedFillUpVehicle(
                __instance.xui == null || __instance.xui.playerUI == null ? null : __instance.xui.playerUI.entityPlayer) != null;
            if (!releaseMenu && !fillMenu)
            {
                return;
            }
            // Counting enabled entries before and after detects when CreateRadialEntry added
            // nothing. In that case the radial's common data is left as vanilla set it.
            int menuEntriesBefore = __instance.currentEnabledEntriesCount();
            if (releaseMenu)
            {
                __instance.CreateRadialEntry(ReleaseCommandIndex, "ui_game_symbol_hand", "UIAtlas", string.Empty, Localization.Get("entitycommand_selrefen_release_trailer"), false);
            }
            if (fillMenu)
            {
                __instance.CreateRadialEntry(FillUpCommandIndex, "ui_game_symbol_gas", "UIAtlas", string.Empty, Localization.Get("entitycommand_selrefen_tank_fill_up"), false);
            }
            if (__instance.currentEnabledEntriesCount() == menuEntriesBefore)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Menu radial has no free slot for our entries.");
                return;
            }
            // Points the radial's selection at HandleMenuCommand; indices it does not own are
            // passed back to the radial's own handler.
            __instance.SetCommonData(GUI_2.UIUtils.GetButtonIconForAction(__instance.xui.playerUI.playerInput.Inventory), HandleMenuCommand, null, -1, false);
            __instance.updateRadialButtonPositions();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Menu radial entry skipped after " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Conditions are checked again at selection time, because the seat or tractor may have
        /// changed since the menu opened.
        /// </summary>
        private static void HandleMenuCommand(XUiC_Radial sender, int commandIndex, XUiC_Radial.RadialContextAbs context)
        {
            if (commandIndex == FillUpCommandIndex)
            {
                EntityPlayerLocal holder = sender.xui != null && sender.xui.playerUI != null ? sender.xui.playerUI.entityPlayer : null;
                EntityVehicle vehicle = SmartFifthTanks.SeatedFillUpVehicle(holder);
                if (vehicle != null) SmartFifthTanks.AskFillUp(vehicle, holder);
                return;
            }
            if (commandIndex == ReleaseCommandIndex)
            {
                EntitySmartFifthTractor menuTractor;
                if (SmartFifthController.TryGetLocallyDrivenReleasableTractor(out menuTractor))
                {
                    Debug.Log("[SELREFEN Roadmaster] Release requested from the seated menu for tractor " + menuTractor.entityId);
                    SmartFifthController.ReleaseFromMenu(menuTractor);
                }
                return;
            }
            // Any other index goes to the radial's own handler, so vanilla entries keep working.
            sender.handleMenuCommand(sender, commandIndex, context);
        }
    }

    // Driver cab view. At the closest camera distance the first-person camera
    // sits at the driver's head, and the driver's body and seat back are hidden.
    // Leaving that distance, the seat or the vehicle restores everything.
    [HarmonyPatch(typeof(EntityVehicle), "GetCameraOffset")]
    internal static class EntityVehicleGetCameraOffsetPatch
    {
        /// <summary>
        /// Cab view is on when cameraDistScale is at or below this value: 0.30 turns it on, 0.32
        /// leaves it off.
        /// </summary>
        const float CabScaleThreshold = 0.31f;

        const float CabNearClip = 0.22f;
        const float CabOrbitOffset = 0.02f;
        const float CabEyeForward = 0.10f;

        /// <summary>
        /// Static state allows one cab view at a time. It records whom it hid, the near clip to
        /// restore (-1 when none was saved) and which tractor's seat renderers are hidden.
        /// </summary>
        static bool cabActive;
        static EntityPlayerLocal hiddenPlayer;
        static float restoreNearClip = -1f;
        static int lastLoggedEntity = -1;
        private static readonly string[] DriverSeatHiddenInCab = new string[] { "ri_seat_back_L", "ri_seat_headrest_L", "ri_seat_seal_L" };
        private static readonly List<Renderer> hiddenSeatRenderers = new List<Renderer>();
        private static int hiddenSeatEntity = -1;

        /// <summary>
        /// True only while the cab view is on and was entered for this same player object.
        /// </summary>
        internal static bool IsActiveFor(EntityPlayerLocal player)
        {
            return cabActive && player != null && ReferenceEquals(hiddenPlayer, player);
        }

        internal static void Leave(EntityPlayerLocal player)
        {
            if (cabActive) Restore(player);
        }

        private static void HideBody(EntityPlayerLocal player)
        {
            if (player.emodel != null && player.emodel.visible)
            {
                player.emodel.SetVisible(false, true);
            }
        }

        /// <summary>
        /// Seat renderers are collected once per tractor, and switching tractor first shows the old
        /// set again. Every call disables them again in case something re-enabled them.
        /// </summary>
        private static void HideDriverSeat(EntitySmartFifthTractor tractor)
        {
            if (hiddenSeatEntity != tractor.entityId)
            {
                ShowDriverSeat();
                hiddenSeatEntity = tractor.entityId;
                foreach (Renderer seatRenderer in tractor.GetComponentsInChildren<Renderer>(true))
                {
                    if (Array.IndexOf(DriverSeatHiddenInCab, seatRenderer.gameObject.name) >= 0)
                    {
                        hiddenSeatRenderers.Add(seatRenderer);
                    }
                }
                Debug.Log("[SELREFEN Roadmaster] Cab view: driver seat back hidden (" + hiddenSeatRenderers.Count + " renderers)");
            }
            for (int i = 0; i < hiddenSeatRenderers.Count; i++)
            {
                Renderer seatRenderer = hiddenSeatRenderers[i];
                if (seatRenderer != null && seatRenderer.enabled)
                {
                    seatRenderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Re-enables whatever was hidden and forgets the set, so the next HideDriverSeat collects
        /// afresh.
        /// </summary>
        private static void ShowDriverSeat()
        {
            for (int i = 0; i < hiddenSeatRenderers.Count; i++)
            {
                if (hiddenSeatRenderers[i] != null)
                {
                    hiddenSeatRenderers[i].enabled = true;
                }
            }
            hiddenSeatRenderers.Clear();
            hiddenSeatEntity = -1;
        }

        /// <summary>
        /// Leaves the offset alone for anything but a tractor. With no local driver or camera, a
        /// running cab view is ended. Entering saves the camera's near clip before lowering it to
        /// 0.22, and leaving restores it.
        /// </summary>
        static void Postfix(EntityVehicle __instance, ref Vector3 __result)
        {
            try
            {
                EntitySmartFifthTractor tractor = __instance as EntitySmartFifthTractor;
                if (tractor == null) return;
                EntityPlayerLocal driver = tractor.GetAttachedPlayerLocal();
                if (driver == null || driver.vp_FPCamera == null)
                {
                    if (cabActive) Restore(null);
                    return;
                }
                bool wantCab = EntityVehicle.cameraDistScale <= CabScaleThreshold;
                if (wantCab != cabActive)
                {
                    cabActive = wantCab;
                    if (cabActive)
                    {
                        hiddenPlayer = driver;
                        if (driver.playerCamera != null)
                        {
                            restoreNearClip = driver.playerCamera.nearClipPlane;
                            driver.playerCamera.nearClipPlane = CabNearClip;
                        }
                    }
                    else
                    {
                        Restore(driver);
                    }
                }
                if (!cabActive) return;
                Transform head = driver.emodel != null ? driver.emodel.GetHeadTransform() : null;
                // Without a head transform the cab view stays flagged on, but this frame the
                // camera is not moved.
                if (head == null) return;
                HideBody(driver);
                HideDriverSeat(tractor);
                Vector3 forward = tractor.ModelTransform != null ? tractor.ModelTransform.forward : driver.transform.forward;
                // The eye sits 0.05 above the head and 0.10 ahead along the tractor model. For
                // example, head (0, 1.6, 0) facing +z gives eye (0, 1.65, 0.10).
                Vector3 eye = head.position + Vector3.up * 0.05f + forward * CabEyeForward;
                driver.vp_FPCamera.DrivingPosition = eye;
                __result = new Vector3(0f, 0f, CabOrbitOffset);
                // Logged once per entry into the cab view for a tractor; Restore resets the
                // marker.
                if (lastLoggedEntity != tractor.entityId && tractor.ModelTransform != null)
                {
                    lastLoggedEntity = tractor.entityId;
                    Vector3 local = tractor.ModelTransform.InverseTransformPoint(eye);
                    Debug.Log("[SELREFEN Roadmaster] Cab camera ON for tractor " + tractor.entityId
                        + ": eye point in vehicle space x " + local.x.ToString("F3")
                        + " y " + local.y.ToString("F3")
                        + " z " + local.z.ToString("F3")
                        + " (seat0 is -0.42, 1.07, 1.90); near clip " + CabNearClip.ToString("F2"));
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Cab camera skipped after " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// A null argument falls back to the player who was hidden. The near clip is restored only
        /// when a positive value was saved, and the saved value is then cleared to -1.
        /// </summary>
        private static void Restore(EntityPlayerLocal player)
        {
            cabActive = false;
            lastLoggedEntity = -1;
            if (player == null) player = hiddenPlayer;
            hiddenPlayer = null;
            if (player != null && player.playerCamera != null && restoreNearClip > 0f)
            {
                player.playerCamera.nearClipPlane = restoreNearClip;
            }
            if (player != null && player.emodel != null && !player.emodel.visible)
            {
                player.emodel.SetVisible(true, true);
            }
            ShowDriverSeat();
            restoreNearClip = -1f;
            Debug.Log("[SELREFEN Roadmaster] Cab camera OFF");
        }
    }

    // Leaving the seat must give the player back: a player detached while the
    // cab view is up would otherwise stay hidden.
    [HarmonyPatch(typeof(EntityPlayerLocal), "Detach")]
    internal static class EntityPlayerLocalDetachPatch
    {
        /// <summary>
        /// Runs before vanilla Detach, so the body, seat back and near clip come back while the
        /// player is still in the seat.
        /// </summary>
        static void Prefix(EntityPlayerLocal __instance)
        {
            try
            {
                EntityVehicleGetCameraOffsetPatch.Leave(__instance);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Cab camera leave skipped after " + e.GetType().Name + ": " + e.Message);
            }
        }
    }

    // ============================================================================================
    // networking

    public sealed class NetPackageSelrefenRoadmasterRig : NetPackage
    {
        /// <summary>
        /// Rig action codes; SmartFifthController.ReceiveRigPackage interprets them.
        /// </summary>
        public const byte OpClaim = 1;
        public const byte OpCouple = 2;
        public const byte OpRelease = 3;
        public const byte OpHandback = 4;

        public byte Op;
        public int TractorId;
        public int TrailerId;

        /// <summary>
        /// A null pairGuid is stored as empty, so write always has a string to send.
        /// </summary>
        public NetPackageSelrefenRoadmasterRig Setup(byte op, int tractorId, int trailerId, string pairGuid)
        {
            Op = op;
            TractorId = tractorId;
            TrailerId = trailerId;
            PairGuid = pairGuid ?? string.Empty;
            return this;
        }

        /// <summary>
        /// Field order matches write after the base header.
        /// </summary>
        public override void read(PooledBinaryReader _reader)
        {
            Op = _reader.ReadByte();
            TractorId = _reader.ReadInt32();
            TrailerId = _reader.ReadInt32();
            PairGuid = _reader.ReadString();
        }

        public override void write(PooledBinaryWriter _writer)
        {
            base.write(_writer);
            _writer.Write(Op);
            _writer.Write(TractorId);
            _writer.Write(TrailerId);
            _writer.Write(PairGuid ?? string.Empty);
        }

        /// <summary>
        /// On the server the package is dropped unless ValidEntityIdForSender accepts the tractor
        /// id for this sender. Clients pass packages on without that check.
        /// </summary>
        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null) return;
            bool server = ConnectionManager.Instance.IsServer;
            if (server && !ValidEntityIdForSender(TractorId, true)) return;
            SmartFifthController.ReceiveRigPackage(this, server, Sender == null ? -1 : Sender.entityId);
        }

        public override int GetLength() { return 8 + 8 + 8 + 24; }
        public string PairGuid = string.Empty;
    }

    public sealed class NetPackageSelrefenRoadmasterPose : NetPackage
    {
        public int TractorId;
        public int TrailerId;
        public Vector3 Pos;
        public Quaternion Rot;

        /// <summary>
        /// Sent unreliably: a lost pose is not resent.
        /// </summary>
        public override bool ReliableDelivery { get { return false; } }

        public NetPackageSelrefenRoadmasterPose Setup(int tractorId, int trailerId, Vector3 pos, Quaternion rot)
        {
            TractorId = tractorId;
            TrailerId = trailerId;
            Pos = pos;
            Rot = rot;
            return this;
        }

        public override void read(PooledBinaryReader _reader)
        {
            TractorId = _reader.ReadInt32();
            TrailerId = _reader.ReadInt32();
            Pos = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
            Rot = new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
        }

        public override void write(PooledBinaryWriter _writer)
        {
            base.write(_writer);
            _writer.Write(TractorId);
            _writer.Write(TrailerId);
            _writer.Write(Pos.x);
            _writer.Write(Pos.y);
            _writer.Write(Pos.z);
            _writer.Write(Rot.x);
            _writer.Write(Rot.y);
            _writer.Write(Rot.z);
            _writer.Write(Rot.w);
        }

        /// <summary>
        /// Only the server acts on poses, and only when the tractor id passes the sender check.
        /// </summary>
        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null || !ConnectionManager.Instance.IsServer || !ValidEntityIdForSender(TractorId, true)) return;
            SmartFifthController.ReceivePose(this);
        }

        public override int GetLength() { return 8 + 16 + 12; }
    }
}

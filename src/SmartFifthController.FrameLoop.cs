using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    internal sealed partial class SmartFifthController : MonoBehaviour
    {
        // MP: reconcile isEntityRemote and the tractor owner's rigid body with the
        // stated authority, from live state every frame rather than at a transition,
        // a join or a map entry. A host with no players releases nothing.
        private void ReconcileOwnership()
        {
            if (Net == null) return;
            if (IsHost)
            {
                if (clientClaims.Count > 0)
                {
                    foreach (KeyValuePair<int, int> kv in new List<KeyValuePair<int, int>>(clientClaims))
                    {
                        EntitySmartFifthTrailer trailer =
                            GameManager.Instance.World.GetEntity(kv.Key) as EntitySmartFifthTrailer;
                        EntitySmartFifthTractor tractor =
                            GameManager.Instance.World.GetEntity(kv.Value) as EntitySmartFifthTractor;
                        if (trailer == null)
                        {
                            clientClaims.Remove(kv.Key);
                        }
                        else if (tractor == null || !tractor.isEntityRemote)
                        {
                            ReturnToHost(trailer);
                        }
                        else
                        {
                            trailer.isEntityRemote = true;
                        }
                    }
                }
            }
            else
            {
                foreach (KeyValuePair<int, int> kv in new List<KeyValuePair<int, int>>(localClaims))
                {
                    EntitySmartFifthTrailer trailer =
                        GameManager.Instance.World.GetEntity(kv.Key) as EntitySmartFifthTrailer;
                    EntitySmartFifthTractor tractor =
                        GameManager.Instance.World.GetEntity(kv.Value) as EntitySmartFifthTractor;
                    bool driving = tractor != null && !tractor.isEntityRemote && tractor.HasDriver;
                    bool intact = trailer != null && tractor != null
                        && trailer.HasSmartFifthPair
                        && trailer.SmartFifthPairedEntityId == tractor.entityId;
                    // A local capture completes several frames before the host
                    // echoes the pair back to us. Do not release that mirror in
                    // the gap; otherwise the new trailer can fall until the
                    // handoff succeeds.
                    bool provisionalCapture = transition == HitchTransition.Securing
                        && transitionTrailer == trailer;
                    if (trailer == null || !driving || (!intact && !provisionalCapture && transition != HitchTransition.Releasing))
                    {
                        localClaims.Remove(kv.Key);
                        if (trailer != null)
                        {
                            trailer.isEntityRemote = true;
                            // The host's pair table still counts this trailer as
                            // ours. Clear it BEFORE the power-down, or the host's
                            // teardown echo would despawn the trailer on its own
                            // machine.
                            SendToHost(ReclaimOp,
                                kv.Value, kv.Key, trailer.SmartFifthPairGuid);
                            Debug.Log("[SELREFEN Roadmaster] MP: trailer " + kv.Key
                                + " handed back to the host"
                                + (intact ? " (still coupled)." : "."));
                        }
                    }
                    else if (trailer != null)
                    {
                        trailer.isEntityRemote = false;
                    }
                }

                foreach (CoupledRig rig in rigs.Values)
                {
                    if (!rig.AuthorityOwned && rig.Tractor != null && rig.Trailer != null
                        && !rig.Tractor.isEntityRemote && rig.Tractor.HasDriver
                        && !localClaims.ContainsKey(rig.Trailer.entityId))
                    {
                        pendingClaims.Add(rig);
                    }
                }
                for (int i = 0; i < pendingClaims.Count; i++)
                {
                    ClaimLocally(pendingClaims[i].Tractor, pendingClaims[i].Trailer);
                }
                pendingClaims.Clear();
            }

            foreach (CoupledRig rig in rigs.Values)
            {
                if (rig.Tractor == null || rig.Trailer == null) continue;
                bool authority = !rig.Tractor.isEntityRemote && !rig.Trailer.isEntityRemote;
                if (authority != rig.AuthorityOwned) pendingRebuilds.Add(rig);
            }
            for (int i = 0; i < pendingRebuilds.Count; i++) RebuildRig(pendingRebuilds[i]);
            pendingRebuilds.Clear();
        }

        // The joint is handed over by rebuilding it here, never by patching its
        // ends: Configure's lock loops guard a null reference, so a half-patched
        // joint sheds every lock it was never given.
        private void RebuildRig(CoupledRig rig)
        {
            RestoreCoupledSolverTuning(rig);
            RestoreWheelTuning(rig);
            if (rig.Joint != null) Destroy(rig.Joint);
            rigs.Remove(rig.TractorEntityId);
            Debug.Log("[SELREFEN Roadmaster] MP: rig " + rig.TractorEntityId + "/"
                + rig.TrailerEntityId + " moves its joint "
                + (rig.AuthorityOwned ? "off this machine." : "onto this machine."));
        }

        // Owner-authored trailer path: the pose of the trailer's rigid body is
        // shipped to the host ~20 Hz.
        private void StreamClaimedPoses()
        {
            if (IsHost || localClaims.Count == 0) return;
            if (Time.realtimeSinceStartup < nextPoseSendAt) return;
            nextPoseSendAt = Time.realtimeSinceStartup + PoseSendInterval; // 20 Hz
            foreach (KeyValuePair<int, int> kv in localClaims)
            {
                EntitySmartFifthTrailer trailer =
                    GameManager.Instance.World.GetEntity(kv.Key) as EntitySmartFifthTrailer;
                if (trailer == null || trailer.vehicleRB == null) continue;
                Transform t = trailer.vehicleRB.transform;
                Net.SendToServer(
                    NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterPose>().Setup(
                        kv.Value, kv.Key, t.position + Origin.position, t.rotation),
                    false);
            }
        }

        internal static void EnsureCreated()
        {
            if (instance != null) return;
            GameObject existing = GameObject.Find(ControllerName);
            if (existing != null)
            {
                instance = existing.GetComponent<SmartFifthController>();
                if (instance != null) return;
            }
            GameObject go = new GameObject(ControllerName);
            DontDestroyOnLoad(go);
            instance = go.AddComponent<SmartFifthController>();
        }

        // Crafted units can appear during the inventory Start() pass. Trigger one
        // extra scan then, but keep the rate-limited registry scan elsewhere.
        internal static void RequestImmediateScan()
        {
            immediateScanRequested = true;
        }

        internal static void Register(EntitySmartFifthVehicle unit)
        {
            EntitySmartFifthTractor tractor = unit as EntitySmartFifthTractor;
            if (tractor != null && !registeredTractors.Contains(tractor))
                registeredTractors.Add(tractor);

            EntitySmartFifthTrailer trailer = unit as EntitySmartFifthTrailer;
            if (trailer != null && !registeredTrailers.Contains(trailer))
                registeredTrailers.Add(trailer);

            immediateScanRequested = true;
        }

        // Compact and prune in one pass. Returning the previous array while its
        // membership is unchanged keeps the dominant per-frame path allocation-free.
        private static T[] LiveUnits<T>(List<T> registered, T[] current)
            where T : EntitySmartFifthVehicle
        {
            int liveCount = 0;
            for (int i = registered.Count - 1; i >= 0; i--)
            {
                T unit = registered[i];
                if (unit == null) { registered.RemoveAt(i); continue; }
                if (unit.gameObject.activeInHierarchy) liveCount++;
            }

            bool changed = current == null || current.Length != liveCount;
            if (!changed)
            {
                int index = 0;
                for (int i = 0; i < registered.Count; i++)
                {
                    T unit = registered[i];
                    if (!unit.gameObject.activeInHierarchy) continue;
                    if (!ReferenceEquals(current[index], unit)) { changed = true; break; }
                    index++;
                }
            }
            if (!changed) return current;

            T[] live = new T[liveCount];
            int next = 0;
            for (int i = 0; i < registered.Count; i++)
            {
                T unit = registered[i];
                if (unit.gameObject.activeInHierarchy) live[next++] = unit;
            }
            return live;
        }

        private void FixedUpdate()
        {
            if (immediateScanRequested || Time.realtimeSinceStartup >= nextScanAt)
            {
                ScanEntities();
                nextScanAt = Time.realtimeSinceStartup + 0.25f;
                immediateScanRequested = false;
            }
            // MP: every machine converges on the same coupling intentions here.
            ReconcileOwnership();
            UpdateHitchTransition();
            RestorePersistedPairs();
            ClearStalePairs();
            UpdateRigs();
            // A trailer loaded on a truck's own slot is a standalone truck.
            UpdateStandaloneRoadmasters();
            ApplyDetachedParkingBrakes();
            ApplyAntiRoll();
            // MP: owner-only, before vehicleRB goes remote this frame so the
            // body placed here is what gets sent.
            StreamClaimedPoses();
            // The trailer's own contents simulate on a fixed tick and a
            // falling crate collides with the real walls.
            SmartFifthCargo.Tick();
            SmartFifthTanks.Tick();
        }

        // Runs once after all FixedUpdates and after the game's Update: followers
        // here sample the SETTLED physics pose, so they cannot flicker against an
        // un-synced solve.
        private void LateUpdate()
        {
            // The hitch key is read on every rendered frame: a frame may run no fixed step, and
            // its key-down would be missed there.
            HandleLocalCouplingInput();
            // The coupled trailer seats itself by transform (the crafted
            // hardpoint rule). Its RENDER is still eased at rigidbody rate by a
            // game Update interpolator, so on an owned rig the model root is
            // placed exactly where the body just settled - same reference frame
            // the coupled parent was placed in this same LateUpdate.
            UpdateCoupledTrailerVisualFollowers();
            UpdateRemoteTrailerFollowers();
            UpdateHoseRigs();
            SmartFifthCargo.UpdateVisuals();
            SmartFifthLoads.Tick();
            SmartFifthConex.Tick();
            UpdateTrailerLamps();
            UpdateTrailerDamageStates();
            UpdateLiveries();
            UpdateDriverPoseProbe();
            SmartFifthDoors.Update();
        }

        // One diagnostic: where the driver's mesh and the named bones
        // sit in the tractor frame. Logs once per vehicle, one and a half seconds
        // after the driver gets in, and never again.
        private void UpdateDriverPoseProbe()
        {
            if (poseProbeDisabled) return;
            try
            {
                EntityPlayerLocal player = GameManager.Instance != null
                    && GameManager.Instance.World != null
                        ? GameManager.Instance.World.GetPrimaryPlayer() : null;
                EntitySmartFifthTractor tractor = player == null ? null
                    : player.AttachedToEntity as EntitySmartFifthTractor;
                if (tractor == null || tractor.FindAttachSlot(player) != 0)
                {
                    poseProbeEntity = -1;
                    return;
                }
                float now = Time.realtimeSinceStartup;
                if (poseProbeEntity != tractor.entityId)
                {
                    poseProbeEntity = tractor.entityId;
                    poseProbeAt = now + 1.5f;
                    return;
                }
                if (poseProbeAt <= 0f || now < poseProbeAt) return;
                poseProbeAt = 0f;

                Transform root = tractor.transform;
                StringBuilder line = new StringBuilder(
                    "[SELREFEN Roadmaster] Driver pose (tractor frame, m):");
                Transform model = player.emodel != null ? player.emodel.GetModelTransform() : null;
                if (model != null)
                {
                    line.Append(" model_root=").Append(Local(root, model.position));
                }
                if (model != null)
                {
                    for (int i = 0; i < PoseBones.Length; i++)
                    {
                        Transform bone = FindDeep(model, PoseBones[i]);
                        line.Append(' ').Append(PoseBones[i]).Append('=')
                            .Append(bone == null ? "none" : Local(root, bone.position));
                    }
                }
                Transform wheel = FindDeep(root, "SteeringWheel");
                if (wheel != null)
                {
                    // Local Euler angles of the steering joint.
                    Vector3 euler = wheel.localEulerAngles;
                    line.Append(" steering_joint=").Append(Local(root, wheel.position))
                        .Append(" steering_euler=(")
                        .Append(euler.x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                        .Append(euler.y.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                        .Append(euler.z.ToString("F1", CultureInfo.InvariantCulture)).Append(')');
                }
                if (tractor.ModelTransform != null)
                {
                    line.Append(" vehicle_model_origin=")
                        .Append(Local(root, tractor.ModelTransform.position));
                }
                List<IKController.Target> targets = tractor.vehicle != null
                    ? tractor.vehicle.GetIKTargets(0) : null;
                if (targets != null)
                {
                    for (int i = 0; i < targets.Count; i++)
                    {
                        Transform target = targets[i].transform;
                        line.Append(" target_").Append(targets[i].avatarGoal).Append('=')
                            .Append(target == null ? "none" : Local(root, target.position));
                    }
                }
                Debug.Log(line.ToString());
            }
            catch (Exception e)
            {
                poseProbeDisabled = true;
                Debug.Log("[SELREFEN Roadmaster] Driver pose probe off: "
                    + e.GetType().Name + ": " + e.Message);
            }
        }

        private static Transform FindDeep(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name) return child;
                Transform found = FindDeep(child, name);
                if (found != null) return found;
            }
            return null;
        }

        private static string Local(Transform root, Vector3 world)
        {
            Vector3 p = root.InverseTransformPoint(world);
            return "(" + p.x.ToString("F3", CultureInfo.InvariantCulture)
                + "," + p.y.ToString("F3", CultureInfo.InvariantCulture)
                + "," + p.z.ToString("F3", CultureInfo.InvariantCulture) + ")";
        }

        // Livery enforcement. A one-second sweep, not a frame tick.
        // A staged request (a paint just arriving) triggers the sweep at once.
        private void UpdateLiveries()
        {
            float now = Time.realtimeSinceStartup;
            if (!RoadmasterLiveries.Pending && now < nextLiveryAt) return;
            RoadmasterLiveries.Pending = false;
            nextLiveryAt = now + 1f;
            for (int i = 0; i < tractors.Length; i++)
            {
                RoadmasterLiveries.Apply(tractors[i]);
            }
            for (int i = 0; i < trailers.Length; i++)
            {
                RoadmasterLiveries.Apply(trailers[i]);
            }
            RoadmasterLiveries.Prune();
        }
        private void UpdateCoupledTrailerVisualFollowers()
        {
            if (rigs.Count == 0) return;
            foreach (CoupledRig rig in rigs.Values)
            {
                rig.LastVisualFollowerActive = false;
                rig.LastVisualFollowerError = 0f;
                var trailer = rig.Trailer;
                if (!rig.AuthorityOwned || trailer == null || trailer.isEntityRemote
                    || !trailer.HasSmartFifthPair || trailer.vehicleRB == null
                    || trailer.vehicleRB.interpolation == RigidbodyInterpolation.None
                    || trailer.PhysicsTransform == null || trailer.ModelTransform == null)
                {
                    continue;
                }

                Transform root = trailer.PhysicsTransform;
                Transform model = trailer.ModelTransform;
                rig.LastVisualFollowerError =
                    Vector3.Distance(model.position, root.position);
                model.SetPositionAndRotation(root.position, root.rotation);
                rig.LastVisualFollowerActive = true;
            }
        }

        // A follower client has no solver impulse to move the remote trailer.
        // Each rendered frame, the trailer model is placed with its kingpin on
        // the tractor's fifth wheel, its angle to the tractor eased toward the
        // networked one. A sudden large residual means the pose and the drawn
        // model disagree (respawn, teleport or origin rebasing); that frame is
        // skipped.
        private void UpdateRemoteTrailerFollowers()
        {
            if (rigs.Count == 0) return;
            float t = 1f - Mathf.Exp(-RemoteFollowerEase * Time.deltaTime);
            foreach (CoupledRig rig in rigs.Values)
            {
                var tractor = rig.Tractor;
                var trailer = rig.Trailer;
                if (rig.AuthorityOwned || tractor == null || trailer == null
                    || !trailer.isEntityRemote || !trailer.HasSmartFifthPair
                    || rig.FifthWheel == null || rig.Kingpin == null
                    || tractor.ModelTransform == null || trailer.ModelTransform == null
                    || tractor.PhysicsTransform == null || trailer.PhysicsTransform == null)
                {
                    rig.RemoteFollowerReady = false;
                    continue;
                }
                Transform tractorModel = tractor.ModelTransform;
                Transform trailerModel = trailer.ModelTransform;
                Quaternion target = Quaternion.Inverse(tractor.qrotation) * trailer.qrotation;
                if (!rig.RemoteFollowerReady)
                {
                    Transform tractorRoot = tractor.PhysicsTransform;
                    Transform trailerRoot = trailer.PhysicsTransform;
                    rig.FifthWheelLocal = Quaternion.Inverse(tractorRoot.rotation)
                        * (rig.FifthWheel.position - tractorRoot.position);
                    rig.KingpinLocal = Quaternion.Inverse(trailerRoot.rotation)
                        * (rig.Kingpin.position - trailerRoot.position);
                    rig.RemoteRel = target;
                    rig.RemoteFollowerReady = true;
                    if (!rig.RemoteFollowerLogged)
                    {
                        rig.RemoteFollowerLogged = true;
                        Debug.Log("[SELREFEN Roadmaster] MP: trailer " + trailer.entityId
                            + " held to tractor " + tractor.entityId
                            + " on this screen: the kingpin on the fifth wheel,"
                            + " its angle eased from the network.");
                    }
                }

                rig.RemoteRel = Quaternion.Slerp(rig.RemoteRel, target, t);
                Quaternion trailerModelRotation =
                    tractorModel.rotation * rig.RemoteRel;
                // Anchor the trailer's kingpin onto the tractor's fifth wheel.
                Vector3 trailerModelPosition = tractorModel.position
                    + (tractorModel.rotation * rig.FifthWheelLocal)
                    - (trailerModelRotation * rig.KingpinLocal);
                // Both ModelTransforms are in the same floating-origin view: do
                // not add or subtract Origin.position here.
                float residual = Vector3.Distance(trailerModelPosition, trailerModel.position);
                if (residual > RemoteFollowerMaxJump)
                {
                    if (!rig.RemoteFollowerSkipLogged)
                    {
                        rig.RemoteFollowerSkipLogged = true;
                        Debug.Log("[SELREFEN Roadmaster] MP: trailer " + trailer.entityId
                            + " not held this frame: " + residual.ToString("0.00")
                            + " m from where the game draws it.");
                    }
                    continue;
                }
                trailerModel.SetPositionAndRotation(
                    trailerModelPosition, trailerModelRotation);
            }
        }
        private void ScanEntities()
        {
            tractors = LiveUnits(registeredTractors, tractors);
            trailers = LiveUnits(registeredTrailers, trailers);
            PruneMarkerCache();
        }

        private void HandleLocalCouplingInput()
        {
            // The timed "driving-into" sequence owns input until it closes. A
            // second click mid-window must not start another transition.
            if (transition != HitchTransition.None) return;
            EntitySmartFifthTractor localTractor = FindLocallyDrivenTractor();
            if (localTractor == null) return;
            bool gamepadDetach  = GamepadPressed(false);
            // Two shapes share the H binding, decided by the state of the rig
            // beneath this tractor. Attached -> an ordinary release. Unattached
            // -> a capture, the quick capture when SHIFT is held.

            CoupledRig coupledRig;
            if (rigs.TryGetValue(localTractor.entityId, out coupledRig))
            {
                if (!Input.GetKeyDown(KeyCode.H) && !gamepadDetach) return;
                if (HorizontalSpeed(localTractor.vehicleRB) > DetachMaximumSpeed)
                {
                    Debug.LogWarning("[SELREFEN Roadmaster] Detach denied above 1 m/s.");
                    return;
                }
                // Keyboard and manual gamepad actions share the same timed
                // operator transaction.
                BeginHitchTransition(HitchTransition.Releasing, localTractor,
                    coupledRig.Trailer);
                return;
            }

            bool quick = Input.GetKeyDown(KeyCode.H)
                && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            EntitySmartFifthTrailer trailer = FindCaptureCandidate(localTractor, quick);
            if (trailer == null)
            {
                if (Input.GetKeyDown(KeyCode.H))
                {
                    Debug.LogWarning("[SELREFEN Roadmaster] No trailer met the "
                        + (quick ? "quick" : "physical") + " capture envelope.");
                }
                return;
            }
            if (quick) AlignQuickCouple(localTractor, trailer);

            // A capture runs through the same 4-second operator window used
            // for release.
            BeginHitchTransition(HitchTransition.Securing,
                localTractor, trailer);
        }

        private void BeginHitchTransition(HitchTransition next,
            EntitySmartFifthTractor tractor, EntitySmartFifthTrailer trailer)
        {
            if (next == HitchTransition.None || tractor == null || trailer == null
                || tractor.vehicleRB == null)
            {
                return;
            }
            transition = next;
            transitionTractor = tractor;
            transitionTrailer = trailer;
            transitionCompletesAt = Time.realtimeSinceStartup + HitchTransitionSeconds;
            // MP: a capture claims the trailer for this screen now, so it can be
            // driven during a host's tick-lag window and owns its rigid body at
            // the handoff.
            if (next == HitchTransition.Securing) ClaimLocally(tractor, trailer);

            transitionTrailerWasKinematic = trailer.vehicleRB != null
                && trailer.vehicleRB.isKinematic;
            if (next == HitchTransition.Securing && trailer.vehicleRB != null)
            {
                trailer.RBActive = true;
                if (!trailer.vehicleRB.isKinematic)
                {
                    trailer.vehicleRB.velocity = Vector3.zero;
                    trailer.vehicleRB.angularVelocity = Vector3.zero;
                }
                // The 4 s approach reads like the tractor reversing into an
                // unmoved trailer, so hold the trailer body still until the
                // final waypoint seats it at the fifth wheel.
                trailer.vehicleRB.isKinematic = true;
            }
            transitionPlayerUi = LocalPlayerUI.GetUIForPrimaryPlayer();
            if (transitionPlayerUi != null)
            {
                XUiC_ProgressWindow.Open(transitionPlayerUi,
                    TransitionText(HitchTransitionSeconds),
                    null, true, true, true, false);
            }
            ApplyTransitionBrake(tractor);
            Debug.Log("[SELREFEN Roadmaster] " + (next == HitchTransition.Securing
                ? "Securing fifth wheel and raising landing gear."
                : "Lowering landing gear and releasing fifth wheel."));
        }

        private void UpdateHitchTransition()
        {
            if (transition == HitchTransition.None) return;
            if (transitionTractor == null || transitionTrailer == null
                || transitionTractor.IsDead() || transitionTrailer.IsDead()
                || (transition == HitchTransition.Securing && !transitionTractor.HasDriver))
            {
                CancelHitchTransition("driver_or_entity_lost");
                return;
            }
            ApplyTransitionBrake(transitionTractor);
            if (transition == HitchTransition.Securing)
            {
                GuideSecureAlignment(transitionTractor, transitionTrailer);
            }
            float remaining = Mathf.Max(0f,
                transitionCompletesAt - Time.realtimeSinceStartup);
            if (transitionPlayerUi != null)
            {
                XUiC_ProgressWindow.SetText(transitionPlayerUi,
                    TransitionText(remaining), false);
            }
            if (remaining > 0f) return;

            HitchTransition completed = transition;
            EntitySmartFifthTractor tractor = transitionTractor;
            EntitySmartFifthTrailer trailer = transitionTrailer;
            if (completed == HitchTransition.Securing
                && !SeatTrailerForJoint(tractor, trailer))
            {
                CancelHitchTransition("final_seat_failed");
                return;
            }
            CloseTransitionWindow();
            ClearTransitionState();

            if (completed == HitchTransition.Securing)
            {
                if (FindMarker(tractor, "SmartFifthFifthWheel") == null
                    || FindMarker(trailer, "SmartFifthKingpin") == null)
                {
                    Debug.LogWarning(
                        "[SELREFEN Roadmaster] Secure cycle cancelled: capture markers were lost.");
                    return;
                }
                string pairGuid = Guid.NewGuid().ToString("N");
                tractor.SetSmartFifthPair(pairGuid, trailer.entityId);
                trailer.SetSmartFifthPair(pairGuid, tractor.entityId);
                Attach(tractor, trailer, false);
                // MP: tell the server to own + raise the rig here and clients to
                // mirror it.
                SendToHost(CoupleOp,
                    tractor.entityId, trailer.entityId, pairGuid);
                BroadcastFromHost(CoupleOp,
                    tractor.entityId, trailer.entityId, pairGuid, -1);
                return;
            }

            CoupledRig rig;
            if (rigs.TryGetValue(tractor.entityId, out rig))
            {
                Detach(rig, true,
                    "timed_operator_release");
            }
        }

        private string TransitionText(float remaining)
        {
            return (transition == HitchTransition.Securing
                ? "SECURING FIFTH WHEEL / RAISING LANDING GEAR"
                : "LOWERING LANDING GEAR / RELEASING FIFTH WHEEL")
                + "\n" + remaining.ToString("0.0") + " s";
        }

        private void CancelHitchTransition(string reason)
        {
            if (transition == HitchTransition.Securing && transitionTrailer != null)
            {
                BlockAutomaticCapture(transitionTrailer, reason);
            }
            RestoreTransitionTrailerPhysics();
            CloseTransitionWindow();
            ClearTransitionState();
            Debug.LogWarning("[SELREFEN Roadmaster] Hitch transition cancelled: " + reason + ".");
        }

        private void CloseTransitionWindow()
        {
            if (transitionPlayerUi != null) XUiC_ProgressWindow.Close(transitionPlayerUi);
        }

        private void ClearTransitionState()
        {
            transition = HitchTransition.None;
            transitionTractor = null;
            transitionTrailer = null;
            transitionCompletesAt = 0f;
            transitionPlayerUi = null;
            transitionTrailerWasKinematic = false;
        }

        private void RestoreTransitionTrailerPhysics()
        {
            if (transition == HitchTransition.Securing && transitionTrailer != null
                && transitionTrailer.vehicleRB != null)
            {
                transitionTrailer.vehicleRB.isKinematic = transitionTrailerWasKinematic;
                if (!transitionTrailerWasKinematic)
                {
                    transitionTrailer.vehicleRB.velocity = Vector3.zero;
                    transitionTrailer.vehicleRB.angularVelocity = Vector3.zero;
                    transitionTrailer.vehicleRB.WakeUp();
                }
            }
        }

        // Turns the trailer about its alignment root toward the tractor's
        // heading and eases the kingpin marker onto the fifth wheel marker.
        private static void GuideSecureAlignment(EntitySmartFifthTractor tractor,
            EntitySmartFifthTrailer trailer)
        {
            if (tractor == null || trailer == null || tractor.vehicleRB == null
                || trailer.vehicleRB == null)
            {
                return;
            }
            Transform tractorMarker = FindMarker(tractor, "SmartFifthFifthWheel");
            Transform trailerMarker = FindMarker(trailer, "SmartFifthKingpin");
            if (tractorMarker == null || trailerMarker == null) return;

            Transform trailerRoot = AlignmentRoot(trailer, trailerMarker);
            float t = Mathf.Clamp01(Time.fixedDeltaTime * 2.5f);
            Quaternion target = Quaternion.AngleAxis(
                SignedPlanarYaw(trailerRoot.forward,
                    tractor.vehicleRB.transform.forward),
                Vector3.up) * trailerRoot.rotation;
            trailerRoot.rotation = Quaternion.Slerp(trailerRoot.rotation, target, t);
            Physics.SyncTransforms();

            Vector3 error = tractorMarker.position - trailerMarker.position;
            trailerRoot.position += error * t;
            Physics.SyncTransforms();
        }
    }
}

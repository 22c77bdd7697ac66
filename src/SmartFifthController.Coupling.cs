/*
 * Couples a tractor to a trailer and keeps the pair running. FindCaptureCandidate picks the
 * nearest unpaired trailer whose kingpin marker is close to the tractor's fifth-wheel marker.
 * SeatTrailerForJoint or AlignQuickCouple then brings the trailer into place, and Attach joins the
 * two rigidbodies with a ConfigurableJoint and records a CoupledRig in `rigs`, keyed by the
 * tractor's entityId. UpdateRigs runs each locally owned rig's per-tick work and detaches rigs
 * whose vehicles, markers or joint are lost or whose hitch points drift apart. Saved pairings are
 * matched by SmartFifthPairGuid: RestorePersistedPairs reattaches them, ClearStalePairs clears
 * partnerless ones on the server, and tractors with no pairing get the standalone profile.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    internal sealed partial class SmartFifthController : MonoBehaviour
    {
        /// <summary>
        /// Turns the trailer about world up to the tractor's planar heading, then moves it so the
        /// kingpin sits on the fifth wheel. Returns false when a vehicle, rigidbody or marker is
        /// missing, or when the gap left after the turn exceeds MaximumFinalSeatCorrection; in that
        /// case the turn stays applied but no translation is made. Returns true only when the final
        /// gap is within MaximumAcceptedFinalSeatResidual.
        /// </summary>
        private static bool SeatTrailerForJoint(EntitySmartFifthTractor tractor, EntitySmartFifthTrailer trailer)
        {
            if (tractor == null || trailer == null || tractor.vehicleRB == null || trailer.vehicleRB == null) return false;

            Transform fifthWheel = FindMarker(tractor, "SmartFifthFifthWheel");
            Transform kingpin = FindMarker(trailer, "SmartFifthKingpin");
            if (fifthWheel == null || kingpin == null) return false;

            // The transform moved here must carry the kingpin with it, or the corrections below
            // would never close the gap.
            Transform root = AlignmentRoot(trailer, kingpin);
            float yaw = SignedPlanarYaw(root.forward, tractor.vehicleRB.transform.forward);
            // Pre-multiplying by a rotation about Vector3.up turns the root in world space by the
            // planar yaw between the two forwards, leaving its pitch and roll unchanged.
            root.rotation = Quaternion.AngleAxis(yaw, Vector3.up) * root.rotation;
            // Pushes the changed transform into the physics scene now instead of at the next
            // simulation step.
            Physics.SyncTransforms();

            Vector3 offset = fifthWheel.position - kingpin.position;
            // The gap is measured after the turn, so the yaw correction alone cannot push the
            // trailer over this limit; only the remaining positional error is tested.
            if (offset.magnitude > MaximumFinalSeatCorrection)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Final seat denied at " + offset.magnitude.ToString("0.000") + " m residual error.");
                return false;
            }

            // Each pass measures the gap again and moves the root by it. If the kingpin moves
            // rigidly with the root, the first pass closes the gap and the later passes add almost
            // nothing.
            for (int i = 0; i < 3; i++)
            {
                offset = fifthWheel.position - kingpin.position;
                root.position += offset;
                Physics.SyncTransforms();
            }

            float residual = Vector3.Distance(fifthWheel.position, kingpin.position);
            Debug.Log("[SELREFEN Roadmaster] Final seat residual: " + residual.ToString("0.0000") + " m.");
            return residual <= MaximumAcceptedFinalSeatResidual;
        }

        /// <summary>
        /// Returns the rigidbody's transform when the kingpin is that transform or one of its
        /// descendants. Otherwise it returns the entity's transform.
        /// </summary>
        private static Transform AlignmentRoot(EntitySmartFifthTrailer trailer, Transform kingpin)
        {
            Transform bodyTransform = trailer.vehicleRB.transform;
            if (kingpin == bodyTransform || kingpin.IsChildOf(bodyTransform)) return bodyTransform;
            return trailer.transform;
        }

        /// <summary>
        /// Cuts motor torque and applies TransitionBrakeTorque on every wheel collider. It then
        /// removes all horizontal motion and spin from the body.
        /// </summary>
        private static void ApplyTransitionBrake(EntitySmartFifthTractor tractor)
        {
            if (tractor == null) return;

            if (tractor.wheels != null)
            {
                for (int i = 0; i < tractor.wheels.Length; i++)
                {
                    EntityVehicle.Wheel wheel = tractor.wheels[i];
                    if (wheel != null && wheel.wheelC != null)
                    {
                        wheel.wheelC.motorTorque = 0f;
                        wheel.wheelC.brakeTorque = TransitionBrakeTorque;
                    }
                }
            }

            if (tractor.vehicleRB != null)
            {
                // Keeps only the vertical part of the velocity, so falling or settling continues:
                // (3, -1, 4) becomes (0, -1, 0).
                tractor.vehicleRB.velocity = Vector3.Project(tractor.vehicleRB.velocity, Vector3.up);
                tractor.vehicleRB.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Returns the first tractor in array order that has a driver and is not remote, or null if
        /// there is none.
        /// </summary>
        private EntitySmartFifthTractor FindLocallyDrivenTractor()
        {
            for (int i = 0; i < tractors.Length; i++)
            {
                EntitySmartFifthTractor tractor = tractors[i];
                if (tractor != null && tractor.HasDriver && !tractor.isEntityRemote) return tractor;
            }
            return null;
        }

        /// <summary>
        /// Chooses the closest trailer that has no pairing and lies within the distance, yaw and
        /// relative-speed limits. Quick coupling uses the wider quick limits; automatic coupling
        /// uses the strict ones. This method is not static because it can clear
        /// automaticCaptureBlockedTrailerId.
        /// </summary>
        private EntitySmartFifthTrailer FindCaptureCandidate(EntitySmartFifthTractor tractor, bool quickCouple)
        {
            Transform fifthWheel = FindMarker(tractor, "SmartFifthFifthWheel");
            if (fifthWheel == null) return null;

            float maxDistance = quickCouple ? QuickCaptureDistance : StrictCaptureDistance;
            float maxYaw = quickCouple ? QuickYawDegrees : StrictYawDegrees;
            EntitySmartFifthTrailer best = null;
            float bestDistance = float.MaxValue;

            for (int i = 0; i < trailers.Length; i++)
            {
                EntitySmartFifthTrailer trailer = trailers[i];
                if (trailer == null || trailer.HasSmartFifthPair) continue;

                Transform kingpin = FindMarker(trailer, "SmartFifthKingpin");
                if (kingpin == null) continue;

                float distance = Vector3.Distance(fifthWheel.position, kingpin.position);
                // Only automatic capture honours the block. The blocked trailer is skipped until
                // its kingpin is at least AutomaticCaptureRearmDistance away. The block is then
                // lifted and the trailer is evaluated normally in this same pass.
                if (!quickCouple && trailer.entityId == automaticCaptureBlockedTrailerId)
                {
                    if (distance < AutomaticCaptureRearmDistance) continue;
                    automaticCaptureBlockedTrailerId = -1;
                    Debug.Log("[SELREFEN Roadmaster] Automatic capture re-armed after the trailer exited the capture envelope.");
                }

                // The absolute value makes a misalignment to either side count the same. Heading
                // is taken from the entity transforms here, not from the rigidbodies.
                float yaw = Mathf.Abs(SignedPlanarYaw(tractor.transform.forward, trailer.transform.forward));
                float relativeSpeed = RelativeSpeed(tractor.vehicleRB, trailer.vehicleRB);
                // The strict less-than keeps the earlier trailer when two are at exactly the same
                // distance.
                if (distance <= maxDistance && yaw <= maxYaw && relativeSpeed <= CaptureRelativeSpeed && distance < bestDistance)
                {
                    best = trailer;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Moves the trailer rigidbody by the marker gap and makes it dynamic. Unlike
        /// SeatTrailerForJoint it applies no yaw correction and no residual check, and it does
        /// nothing if a marker or the rigidbody is missing.
        /// </summary>
        private static void AlignQuickCouple(EntitySmartFifthTractor tractor, EntitySmartFifthTrailer trailer)
        {
            Transform fifthWheel = FindMarker(tractor, "SmartFifthFifthWheel");
            Transform kingpin = FindMarker(trailer, "SmartFifthKingpin");
            if (fifthWheel == null || kingpin == null || trailer.vehicleRB == null) return;

            trailer.RBActive = true;
            trailer.vehicleRB.isKinematic = false;
            trailer.vehicleRB.position += fifthWheel.position - kingpin.position;
            trailer.vehicleRB.WakeUp();
        }

        /// <summary>
        /// Returns false when no controller instance exists.
        /// </summary>
        internal static bool InRig(EntitySmartFifthVehicle vehicle)
        {
            SmartFifthController controller = instance;
            if (controller == null || vehicle == null) return false;

            // A tractor is found directly by its key, because `rigs` is keyed by tractor entityId.
            // A trailer must be searched for among the rig values.
            if (vehicle is EntitySmartFifthTractor) return controller.rigs.ContainsKey(vehicle.entityId);

            foreach (CoupledRig rig in controller.rigs.Values)
            {
                if (rig.Trailer == vehicle) return true;
            }
            return false;
        }

        /// <summary>
        /// Treats a vehicle as placed when its rigidbody lies within 3 m (squared distance 9) of
        /// the entity position minus Origin.position. An offset of (2, 0, 2) gives 8 and counts as
        /// placed; (3, 0, 1) gives 10 and does not.
        /// </summary>
        private static bool Placed(EntityVehicle vehicle)
        {
            if (vehicle != null && vehicle.vehicleRB != null)
            {
                return (vehicle.vehicleRB.position - (vehicle.position - Origin.position)).sqrMagnitude <= 9f;
            }
            return false;
        }

        /// <summary>
        /// Runs only on the server. In the first pass tractors look for a trailer partner, and in
        /// the second pass trailers look for a tractor partner. A local vehicle that has a pairing,
        /// is not in a rig and finds no vehicle on the other side with the same pair guid is timed.
        /// Its pairing is cleared once it has stayed partnerless for more than StalePairSeconds.
        /// </summary>
        private void ClearStalePairs()
        {
            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connection == null || !connection.IsServer) return;

            // Reuses the staleSeen set on each call instead of allocating a new one.
            HashSet<int> seen = staleSeen;
            seen.Clear();

            for (int pass = 0; pass < 2; pass++)
            {
                EntitySmartFifthVehicle[] vehicles;
                if (pass == 0) vehicles = tractors;
                else vehicles = trailers;

                foreach (EntitySmartFifthVehicle vehicle in vehicles)
                {
                    // Remote vehicles and vehicles already in a rig are left alone, so their
                    // timers are never started here.
                    if (vehicle == null || !vehicle.HasSmartFifthPair || vehicle.isEntityRemote || InRig(vehicle)) continue;

                    EntitySmartFifthVehicle[] partners;
                    if (pass == 0) partners = trailers;
                    else partners = tractors;

                    bool partnerFound = false;
                    for (int i = 0; i < partners.Length && !partnerFound; i++)
                    {
                        // The guids are compared ordinally, so they must match exactly. The loop
                        // stops at the first match.
                        partnerFound = partners[i] != null && string.Equals(partners[i].SmartFifthPairGuid, vehicle.SmartFifthPairGuid, StringComparison.Ordinal);
                    }
                    if (partnerFound) continue;

                    // Records that this vehicle is still waiting, so the pruning step below keeps
                    // its timer.
                    seen.Add(vehicle.entityId);
                    float since;
                    // On the first sighting the time is only recorded. If the vehicle is first
                    // seen at Time.time 100, its pairing is cleared on the first call after 100 +
                    // StalePairSeconds, and its timer is then removed.
                    if (!unpartneredSince.TryGetValue(vehicle.entityId, out since))
                    {
                        unpartneredSince[vehicle.entityId] = Time.time;
                    }
                    else if (Time.time - since > StalePairSeconds)
                    {
                        vehicle.ClearSmartFifthPair();
                        unpartneredSince.Remove(vehicle.entityId);
                        Debug.Log("[SELREFEN Roadmaster] Pairing cleared on " + vehicle.entityId.ToString() + ": its partner has not come back in " + StalePairSeconds.ToString("0") + " s.");
                    }
                }
            }

            // Timers for vehicles not seen waiting on this call are dropped, so a vehicle that
            // loses its partner again starts from zero. The keys are copied to a list first
            // because removing entries while enumerating the dictionary's keys would throw.
            if (unpartneredSince.Count > seen.Count)
            {
                foreach (int entityId in new List<int>(unpartneredSince.Keys))
                {
                    if (!seen.Contains(entityId)) unpartneredSince.Remove(entityId);
                }
            }
        }

        /// <summary>
        /// For each paired tractor that is not already in a rig, it takes the first trailer with
        /// the same guid and handles only that one, because every branch below ends in break. Pairs
        /// whose vehicles are not yet placed are left for a later call.
        /// </summary>
        private void RestorePersistedPairs()
        {
            for (int i = 0; i < tractors.Length; i++)
            {
                EntitySmartFifthTractor tractor = tractors[i];
                if (tractor == null || !tractor.HasSmartFifthPair || rigs.ContainsKey(tractor.entityId)) continue;

                for (int j = 0; j < trailers.Length; j++)
                {
                    EntitySmartFifthTrailer trailer = trailers[j];
                    if (trailer == null || !string.Equals(tractor.SmartFifthPairGuid, trailer.SmartFifthPairGuid, StringComparison.Ordinal)) continue;

                    // Stops without attaching. The tractor keeps its pairing, so a later call
                    // tries again.
                    if (!Placed(tractor) || !Placed(trailer)) break;

                    Transform fifthWheel = FindMarker(tractor, "SmartFifthFifthWheel");
                    Transform kingpin = FindMarker(trailer, "SmartFifthKingpin");
                    // The gap counts as 0 when a marker is missing. The pair then goes on to
                    // Attach, which returns without building a rig, but the paired ids are already
                    // written.
                    float gap = fifthWheel != null && kingpin != null ? Vector3.Distance(fifthWheel.position, kingpin.position) : 0f;
                    // A pair that is too far apart is cleared only on the server; a client simply
                    // skips it.
                    if (gap > RestoreMaximumGap)
                    {
                        ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
                        if (connection == null || !connection.IsServer) break;

                        tractor.ClearSmartFifthPair();
                        trailer.ClearSmartFifthPair();
                        Debug.Log("[SELREFEN Roadmaster] Saved pair not restored: tractor " + tractor.entityId.ToString() + " and trailer " + trailer.entityId.ToString() + " came back " + gap.ToString("0.0") + " m apart; the pairing is cleared.");
                        break;
                    }

                    tractor.SmartFifthPairedEntityId = trailer.entityId;
                    trailer.SmartFifthPairedEntityId = tractor.entityId;
                    Attach(tractor, trailer, true);
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a rig unless a vehicle or rigidbody is missing, a marker is missing, or the
        /// tractor already has a rig. A physics joint exists only when both vehicles are local.
        /// Other rigs are kept without a joint and with AuthorityOwned false, so UpdateRigs skips
        /// their breakaway checks and forces.
        /// </summary>
        private void Attach(EntitySmartFifthTractor tractor, EntitySmartFifthTrailer trailer, bool restored)
        {
            if (tractor == null || trailer == null || tractor.vehicleRB == null || trailer.vehicleRB == null || rigs.ContainsKey(tractor.entityId)) return;

            Transform fifthWheel = FindMarker(tractor, "SmartFifthFifthWheel");
            Transform kingpin = FindMarker(trailer, "SmartFifthKingpin");
            if (fifthWheel == null || kingpin == null) return;

            bool authorityOwned = !tractor.isEntityRemote && !trailer.isEntityRemote;
            ConfigurableJoint joint = null;
            if (authorityOwned)
            {
                trailer.RBActive = true;
                joint = CreateJoint(tractor.vehicleRB, trailer.vehicleRB, fifthWheel, kingpin);
                trailer.vehicleRB.isKinematic = false;
                // The trailer starts coupled with no linear or angular velocity of its own.
                trailer.vehicleRB.velocity = Vector3.zero;
                trailer.vehicleRB.angularVelocity = Vector3.zero;
                trailer.vehicleRB.WakeUp();
            }

            // BreakawayArmedAt gives a grace period on unscaled real time before a missing joint
            // or a wide marker gap counts as breakaway.
            CoupledRig rig = new CoupledRig
            {
                TractorEntityId = tractor.entityId,
                TrailerEntityId = trailer.entityId,
                Tractor = tractor,
                Trailer = trailer,
                Joint = joint,
                AuthorityOwned = authorityOwned,
                FifthWheel = fifthWheel,
                Kingpin = kingpin,
                BreakawayArmedAt = Time.realtimeSinceStartup + JointBreakawayGraceSeconds,
                LoadFactor = CalculateLoadFactor(tractor.vehicleRB, trailer.vehicleRB),
                NextTelemetryAt = Time.realtimeSinceStartup + RigTelemetryIntervalSeconds
            };
            // The rig is stored before the tuning calls below run. A capture does not go through
            // this line when the tractor already has a rig, because the guard above returns first.
            rigs[tractor.entityId] = rig;

            ApplyCoupledSolverTuning(rig);
            ApplyCoupledWheelTuning(rig);
            // Clears a pending automatic-capture block for this trailer, since it is now coupled.
            if (automaticCaptureBlockedTrailerId == trailer.entityId) automaticCaptureBlockedTrailerId = -1;

            SetVisualState(tractor, trailer, true);
            ReleaseCoupledTrailerRollingState(trailer);
            SilencePassiveTrailerPowertrain(trailer);
            LogCoupledRollingState(trailer);

            Debug.Log("[SELREFEN Roadmaster] Loaded Roadmaster controller armed: combined mass " + (tractor.vehicleRB.mass + trailer.vehicleRB.mass).ToString("0") + " kg, load factor " + rig.LoadFactor.ToString("0.00") + ", " + rig.DrivenWheelCount.ToString() + " driven wheels at traction stiffness " + CoupledDriveForwardStiffness.ToString("0.00") + ", " + rig.TrailerWheelCount.ToString() + " passive trailer wheels at damping " + CoupledTrailerWheelDampingRate.ToString("0.00") + "; turbo torque remains strictly above normal.");
            Debug.Log("[SELREFEN Roadmaster] Coupled solver stability armed: joint projection disabled, tractor/trailer solver minimum 12/8, Rigidbody interpolation enabled, and pre-vanilla trailer angular stability restored.");
            Debug.Log("[SELREFEN Roadmaster] " + (restored ? "Restored" : "Captured") + " pair " + tractor.SmartFifthPairGuid + " (tractor " + tractor.entityId.ToString() + ", trailer " + trailer.entityId.ToString() + ").");
        }

        /// <summary>
        /// Adds the joint to the tractor's body and sets the anchors from the markers' current
        /// positions in each body's local space. The locked linear motion then holds the
        /// fifth-wheel point and the kingpin point together. The primary axis is the tractor's
        /// local up, so angular X is articulation within ±75°. Angular Y, about local right, is
        /// held within ±18°. Angular Z, about the remaining fore-aft axis, is held within ±12°.
        /// </summary>
        private static ConfigurableJoint CreateJoint(Rigidbody tractorBody, Rigidbody trailerBody, Transform fifthWheel, Transform kingpin)
        {
            ConfigurableJoint joint = tractorBody.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = trailerBody;
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = tractorBody.transform.InverseTransformPoint(fifthWheel.position);
            joint.connectedAnchor = trailerBody.transform.InverseTransformPoint(kingpin.position);
            joint.axis = Vector3.up;
            joint.secondaryAxis = Vector3.right;
            joint.xMotion = ConfigurableJointMotion.Locked;
            joint.yMotion = ConfigurableJointMotion.Locked;
            joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularXMotion = ConfigurableJointMotion.Limited;
            joint.angularYMotion = ConfigurableJointMotion.Limited;
            joint.angularZMotion = ConfigurableJointMotion.Limited;
            joint.lowAngularXLimit = Limit(-75f);
            joint.highAngularXLimit = Limit(75f);
            joint.angularYLimit = Limit(18f);
            joint.angularZLimit = Limit(12f);
            joint.projectionMode = JointProjectionMode.None;
            // The tractor and trailer colliders do not collide with each other. Infinite break
            // force and torque mean physics never breaks the joint under load.
            joint.enableCollision = false;
            joint.enablePreprocessing = true;
            joint.massScale = 1f;
            joint.connectedMassScale = 1f;
            joint.breakForce = float.PositiveInfinity;
            joint.breakTorque = float.PositiveInfinity;
            return joint;
        }

        /// <summary>
        /// Builds a hard limit with zero bounciness. The solver starts enforcing it within 2
        /// degrees of the limit angle.
        /// </summary>
        private static SoftJointLimit Limit(float value)
        {
            return new SoftJointLimit { limit = value, bounciness = 0f, contactDistance = 2f };
        }

        /// <summary>
        /// Checks each rig in a fixed order and takes only the first failing condition as the
        /// reason. Detaches are collected first and run after the loop, so `rigs` is not changed
        /// while it is being enumerated.
        /// </summary>
        private void UpdateRigs()
        {
            if (rigs.Count == 0) return;

            List<CoupledRig> detaching = new List<CoupledRig>();
            List<string> reasons = new List<string>();

            foreach (CoupledRig rig in rigs.Values)
            {
                // ReferenceEquals catches a reference that was never set. The overloaded Unity ==
                // below also catches an object that has been destroyed but still has a live C#
                // reference.
                if (ReferenceEquals(rig.Tractor, null))
                {
                    detaching.Add(rig);
                    reasons.Add("tractor_reference_lost");
                }
                else if (rig.Tractor == null)
                {
                    detaching.Add(rig);
                    reasons.Add("tractor_destroyed");
                }
                else if (rig.Tractor.IsDead())
                {
                    detaching.Add(rig);
                    reasons.Add("tractor_killed");
                }
                else if (ReferenceEquals(rig.Trailer, null))
                {
                    detaching.Add(rig);
                    reasons.Add("trailer_reference_lost");
                }
                else if (rig.Trailer == null)
                {
                    detaching.Add(rig);
                    reasons.Add("trailer_destroyed");
                }
                else if (rig.Trailer.IsDead())
                {
                    detaching.Add(rig);
                    reasons.Add("trailer_killed");
                }
                else if (rig.FifthWheel == null)
                {
                    detaching.Add(rig);
                    reasons.Add("fifth_wheel_marker_lost");
                }
                else if (rig.Kingpin == null)
                {
                    detaching.Add(rig);
                    reasons.Add("kingpin_marker_lost");
                }
                else
                {
                    // Breakaway is tested only on locally owned rigs and only after the grace time
                    // set in Attach.
                    bool breakawayArmed = Time.realtimeSinceStartup >= rig.BreakawayArmedAt;
                    if (breakawayArmed && rig.AuthorityOwned && rig.Joint == null)
                    {
                        detaching.Add(rig);
                        reasons.Add("joint_breakaway");
                    }
                    else if (breakawayArmed && rig.AuthorityOwned && Vector3.Distance(rig.FifthWheel.position, rig.Kingpin.position) > BreakawayDistance)
                    {
                        detaching.Add(rig);
                        reasons.Add("breakaway_distance");
                    }
                    else if (rig.AuthorityOwned)
                    {
                        ReleaseCoupledTrailerRollingState(rig.Trailer);
                        ApplyBrakeRelayAndStability(rig);
                        ApplyCoupledRigPropulsion(rig);
                        ApplyLoadedHitchForceTransfer(rig);
                        ApplyCoupledRollCentering(rig);
                        LogRigTelemetry(rig);
                    }
                }
            }

            for (int i = 0; i < detaching.Count; i++)
            {
                // When a vehicle was destroyed, Detach gets false as its second argument and the
                // reason notes that the pairing is kept. Every other reason passes true.
                bool destroyed = reasons[i] == "tractor_destroyed" || reasons[i] == "trailer_destroyed";
                Detach(detaching[i], !destroyed, reasons[i] + (destroyed ? " (the pairing kept for its return)" : ""));
            }
        }

        /// <summary>
        /// Runs the standalone profile for each local, living tractor with a rigidbody that has no
        /// pairing, is not in a rig and is not the tractor of an ongoing hitch transition. State is
        /// created on first sight. It is removed on any tick the tractor no longer qualifies, so
        /// the tuning log fires again if the tractor later qualifies.
        /// </summary>
        private void UpdateStandaloneRoadmasters()
        {
            HashSet<int> active = new HashSet<int>();

            for (int i = 0; i < tractors.Length; i++)
            {
                EntitySmartFifthTractor tractor = tractors[i];
                if (tractor == null || tractor.IsDead() || tractor.isEntityRemote || tractor.vehicleRB == null || tractor.HasSmartFifthPair || rigs.ContainsKey(tractor.entityId)) continue;
                if (transition != HitchTransition.None && tractor == transitionTractor) continue;

                active.Add(tractor.entityId);
                StandaloneRoadmasterState state;
                if (!standaloneRoadmasters.TryGetValue(tractor.entityId, out state))
                {
                    state = new StandaloneRoadmasterState { EntityId = tractor.entityId, Tractor = tractor };
                    standaloneRoadmasters.Add(tractor.entityId, state);
                }
                state.Tractor = tractor;

                ApplyStandaloneRoadmasterTuning(state);
                ApplyStandaloneRoadmasterPropulsion(state);
                ApplyStandaloneRoadmasterRollCentering(state);
                LogStandaloneRoadmasterTelemetry(state);
            }

            List<int> stale = new List<int>();
            foreach (int entityId in standaloneRoadmasters.Keys)
            {
                if (!active.Contains(entityId)) stale.Add(entityId);
            }
            for (int i = 0; i < stale.Count; i++)
            {
                standaloneRoadmasters.Remove(stale[i]);
            }
        }

        /// <summary>
        /// Raises the solver iteration counts to at least 12 and 8, and raises the wheel friction
        /// stiffness to at least the coupled values; none of these is lowered. Wheels from index 2
        /// on are treated as driven, and indexes 0 and 1 as steering. DrivenWheelCount counts only
        /// driven entries that have a collider.
        /// </summary>
        private static void ApplyStandaloneRoadmasterTuning(StandaloneRoadmasterState state)
        {
            EntitySmartFifthTractor tractor = state.Tractor;
            Rigidbody body = tractor == null ? null : tractor.vehicleRB;
            if (body == null) return;

            body.solverIterations = Mathf.Max(body.solverIterations, 12);
            body.solverVelocityIterations = Mathf.Max(body.solverVelocityIterations, 8);
            body.interpolation = RigidbodyInterpolation.Interpolate;

            int drivenWheels = 0;
            if (tractor.wheels != null)
            {
                for (int i = 2; i < tractor.wheels.Length; i++)
                {
                    EntityVehicle.Wheel wheel = tractor.wheels[i];
                    if (wheel == null || wheel.wheelC == null) continue;

                    WheelCollider collider = wheel.wheelC;
                    WheelFrictionCurve forward = collider.forwardFriction;
                    forward.stiffness = Mathf.Max(forward.stiffness, CoupledDriveForwardStiffness);
                    collider.forwardFriction = forward;
                    WheelFrictionCurve sideways = collider.sidewaysFriction;
                    sideways.stiffness = Mathf.Max(sideways.stiffness, CoupledDriveSidewaysStiffness);
                    collider.sidewaysFriction = sideways;
                    drivenWheels++;
                }
            }

            if (tractor != null && tractor.wheels != null)
            {
                for (int i = 0; i < 2 && i < tractor.wheels.Length; i++)
                {
                    EntityVehicle.Wheel wheel = tractor.wheels[i];
                    if (wheel == null || wheel.wheelC == null) continue;

                    WheelCollider collider = wheel.wheelC;
                    WheelFrictionCurve forward = collider.forwardFriction;
                    forward.stiffness = Mathf.Max(forward.stiffness, CoupledSteerForwardStiffness);
                    collider.forwardFriction = forward;
                    WheelFrictionCurve sideways = collider.sidewaysFriction;
                    sideways.stiffness = Mathf.Max(sideways.stiffness, CoupledSteerSidewaysStiffness);
                    collider.sidewaysFriction = sideways;
                }
            }

            state.DrivenWheelCount = drivenWheels;
            // The tuning is applied again on every tick, but the log is written once per state, on
            // the first tick with at least one driven wheel.
            if (!state.TuningApplied && drivenWheels > 0)
            {
                state.TuningApplied = true;
                Debug.Log("[SELREFEN Roadmaster] Standalone Roadmaster profile armed: coupled-reference acceleration ceilings, " + drivenWheels.ToString() + " driven wheels at traction stiffness " + CoupledDriveForwardStiffness.ToString("0.00") + "/" + CoupledDriveSidewaysStiffness.ToString("0.00") + ", tractor roll recovery " + TractorRollSpring.ToString("0.0") + "/" + TractorRollDamper.ToString("0.0") + "; coupled controller remains mutually exclusive.");
            }
        }

        /// <summary>
        /// Adds a velocity step along the tractor's planar heading. The telemetry fields are reset
        /// before every early return, so they always describe the current tick.
        /// </summary>
        private static void ApplyStandaloneRoadmasterPropulsion(StandaloneRoadmasterState state)
        {
            EntitySmartFifthTractor tractor = state.Tractor;
            Rigidbody body = tractor == null ? null : tractor.vehicleRB;
            if (body == null) return;

            Vector3 forward = Vector3.ProjectOnPlane(body.transform.forward, Vector3.up).normalized;
            // A heading that points almost straight up or down projects to nearly zero. Its
            // normalized length falls below 1, so no push is applied.
            if (forward.sqrMagnitude < 0.99f) return;

            Vector3 planarVelocity = Vector3.ProjectOnPlane(body.velocity, Vector3.up);
            float forwardSpeed = Vector3.Dot(planarVelocity, forward);
            float planarSpeed = planarVelocity.magnitude;
            float throttle = tractor.movementInput == null ? 0f : tractor.movementInput.moveForward;
            bool turbo = tractor.movementInput != null && tractor.movementInput.running;
            // The service brake is on when planar speed is above 0.75 m/s and the throttle opposes
            // the motion beyond its 0.05 deadband, or when jump is held. With forwardSpeed 5 and
            // throttle -0.6 it is braking, and nothing is pushed.
            bool serviceBrake = (planarSpeed > 0.75f && ((forwardSpeed > 0.5f && throttle < -0.05f) || (forwardSpeed < -0.5f && throttle > 0.05f)))
                || (tractor.movementInput != null && tractor.movementInput.jump);

            state.LastThrottle = throttle;
            state.LastTurbo = turbo;
            state.LastServiceBrake = serviceBrake;
            state.LastRequestedAcceleration = 0f;
            state.LastAppliedAcceleration = 0f;
            state.LastLaunchVelocityCorrection = 0f;
            state.LastTractionLimited = false;
            state.LastGroundedDrivenWheels = CountGroundedStandaloneDrivenWheels(tractor);

            // Throttle inside the deadband, or braking, clears the intent, so the launch ramp
            // restarts the next time the driver presses a direction.
            if (Mathf.Abs(throttle) <= 0.05f || serviceBrake)
            {
                state.PropulsionIntentSign = 0;
                state.PropulsionIntentStartedAt = 0f;
                return;
            }

            bool reversing = throttle < 0f;
            int intentSign = reversing ? -1 : 1;
            // The time is recorded when the direction changes, so switching from forward to
            // reverse restarts the launch ramp.
            if (intentSign != state.PropulsionIntentSign)
            {
                state.PropulsionIntentSign = intentSign;
                state.PropulsionIntentStartedAt = Time.realtimeSinceStartup;
            }

            float accelerationCeiling = reversing ? (turbo ? LoadedTurboReverseAcceleration : LoadedNormalReverseAcceleration) : (turbo ? LoadedTurboForwardAcceleration : LoadedNormalForwardAcceleration);
            float speedCeiling = reversing ? (turbo ? LoadedTurboReverseSpeed : LoadedNormalReverseSpeed) : (turbo ? LoadedTurboForwardSpeed : LoadedNormalForwardSpeed);
            float directionalSpeed = reversing ? -forwardSpeed : forwardSpeed;
            // Headroom falls linearly to zero over the last PropulsionSpeedTaperRange below the
            // speed ceiling. With a ceiling of 20, a speed of 18 and a range of 4, headroom is
            // 0.5. Moving the opposite way makes directionalSpeed negative, which clamps headroom
            // to 1.
            float headroom = Mathf.Clamp01((speedCeiling - directionalSpeed) / PropulsionSpeedTaperRange);
            float requested = Mathf.Abs(throttle) * accelerationCeiling * headroom;

            float traction;
            if (state.DrivenWheelCount <= 0 || state.LastGroundedDrivenWheels <= 0)
            {
                traction = UngroundedFallbackTractionFactor;
            }
            else
            {
                // Scales linearly with the share of driven wheels on the ground. With 2 of 4
                // grounded, the factor lies halfway between MinimumGroundedTractionFactor and 1.
                // The fallback factor is used when there are no driven wheels or none is grounded.
                traction = Mathf.Lerp(MinimumGroundedTractionFactor, 1f, (float)state.LastGroundedDrivenWheels / state.DrivenWheelCount);
            }
            state.LastTractionLimited = traction < 0.999f;

            float applied = requested * traction;
            // The lower bound on the timestep keeps the velocity step from becoming zero.
            float deltaTime = Mathf.Max(Time.fixedDeltaTime, 0.001f);
            float velocityDelta = applied * deltaTime;

            float launchCorrection = 0f;
            // Below 2 m/s, the target speed ramps from 0 up to the engagement speed over
            // LaunchEngagementSeconds. The correction is the target minus the current speed,
            // clamped between 0 and the per-tick maximum. Halfway through the ramp the target is
            // half the engagement speed.
            if (directionalSpeed < 2f)
            {
                float intentAge = Mathf.Max(Time.realtimeSinceStartup - state.PropulsionIntentStartedAt, 0f);
                launchCorrection = Mathf.Clamp((reversing ? ReverseLaunchEngagementSpeed : ForwardLaunchEngagementSpeed) * Mathf.Clamp01(intentAge / LaunchEngagementSeconds) - directionalSpeed, 0f, MaximumLaunchVelocityCorrectionPerTick);
            }

            // The launch correction replaces the normal acceleration step instead of adding to it;
            // the larger of the two is used.
            float correction = Mathf.Max(velocityDelta, launchCorrection);
            Vector3 direction = reversing ? -forward : forward;
            // The velocity is changed directly, so the push does not depend on the tractor's mass.
            body.velocity += direction * correction;
            body.WakeUp();

            state.LastRequestedAcceleration = requested;
            state.LastAppliedAcceleration = applied;
            state.LastLaunchVelocityCorrection = launchCorrection;
        }

        /// <summary>
        /// Counts grounded wheel colliders from index 2 on, the same wheels the tuning treats as
        /// driven.
        /// </summary>
        private static int CountGroundedStandaloneDrivenWheels(EntitySmartFifthTractor tractor)
        {
            int grounded = 0;
            if (tractor == null || tractor.wheels == null) return grounded;

            for (int i = 2; i < tractor.wheels.Length; i++)
            {
                EntityVehicle.Wheel wheel = tractor.wheels[i];
                if (wheel != null && wheel.wheelC != null && wheel.wheelC.isGrounded) grounded++;
            }
            return grounded;
        }

        private static void ApplyStandaloneRoadmasterRollCentering(StandaloneRoadmasterState state)
        {
            EntitySmartFifthTractor tractor = state.Tractor;
            Rigidbody body = tractor == null ? null : tractor.vehicleRB;
            if (body == null) return;

            // The grounded share is 0 when there are no driven wheels. The roll angle and rate
            // found by ApplyBodyRollCentering are written back into the state for telemetry.
            float groundedShare = state.DrivenWheelCount <= 0 ? 0f : Mathf.Clamp01((float)CountGroundedStandaloneDrivenWheels(tractor) / state.DrivenWheelCount);
            ApplyBodyRollCentering(body, TractorRollSpring, TractorRollDamper, TractorMaximumRollAcceleration, groundedShare, out state.LastRollDegrees, out state.LastRollRate);
        }
    }
}

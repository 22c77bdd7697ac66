/*
 * Releases coupled tractor-trailer pairs, keeps loose trailers parked, centres body roll, logs rig
 * telemetry, poses air-line hose meshes toward the trailer, and adds landing-gear post colliders.
 * Detach undoes a rig in a fixed order: tuning restored, joint destroyed, rig dropped from the
 * rigs table, peers told, pair data cleared, then the trailer is latched against auto-capture,
 * parked and shown uncoupled. Every named-part lookup goes through FindDescendant, which caches
 * results per root in partCache; PruneMarkerCache drops entries for roots that have been
 * destroyed. Hose rigs are built once per tractor into hoseRigs, and failed builds are remembered
 * in hoseRigRefused. The hose and landing-gear features each switch themselves off for the session
 * after their first exception.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    internal sealed partial class SmartFifthController : MonoBehaviour
    {
        /// <summary>
        /// Measures roll about the level heading and, when grounded, pushes the body back upright
        /// with a spring-damper acceleration. Both out values are filled before any early exit that
        /// follows the angle check, so telemetry sees the roll even when no torque is applied.
        /// </summary>
        private static void ApplyBodyRollCentering(
            Rigidbody body,
            float spring,
            float damper,
            float maximumAcceleration,
            float groundedFactor,
            out float rollDegrees,
            out float rollRate)
        {
            Vector3 bodyForward = Vector3.ProjectOnPlane(body.transform.forward, Vector3.up).normalized;
            // A normalized vector is either about unit length or zero. If the body points straight
            // up or down, the projection collapses to zero, roll is undefined, and it is reported
            // as 0.
            if (bodyForward.sqrMagnitude < 0.99f)
            {
                rollDegrees = 0f;
                rollRate = 0f;
                return;
            }

            // The component of world-up × body-up along the heading is the sine of the roll. The
            // clamp keeps Asin defined when float drift pushes the value just past ±1. A 30° lean
            // gives a sine of magnitude 0.5, so rollDegrees is ±30.
            float sinRoll = Mathf.Clamp(
                Vector3.Dot(Vector3.Cross(Vector3.up, body.transform.up), bodyForward),
                -1f,
                1f);
            rollDegrees = Mathf.Asin(sinRoll) * Mathf.Rad2Deg;
            // Roll rate in rad/s is the part of the angular velocity about the level heading.
            rollRate = Vector3.Dot(body.angularVelocity, bodyForward);
            // With no grounded wheels the roll is only measured; no torque is applied while
            // airborne.
            if (groundedFactor <= 0f)
            {
                return;
            }

            // The torque is skipped only when both the angle and the rate are inside their
            // deadbands. Either one outside is enough to apply correction.
            if (Mathf.Abs(rollDegrees) <= RollCenteringAngleDeadband && Mathf.Abs(rollRate) <= RollCenteringRateDeadband)
            {
                return;
            }

            // body-up × world-up is the negative of the measured term, so the spring part opposes
            // the lean and the damper part opposes the rate. Example: sine 0.1 with spring 20
            // gives -2, and rate 0.5 with damper 4 gives -2. The sum -4, clamped to a maximum of
            // 3, becomes -3, then -1.5 at groundedFactor 0.5.
            float torque = Mathf.Clamp(
                Vector3.Dot(Vector3.Cross(body.transform.up, Vector3.up), bodyForward) * spring
                    - rollRate * damper,
                -maximumAcceleration,
                maximumAcceleration) * groundedFactor;
            body.AddTorque(bodyForward * torque, ForceMode.Acceleration);
            // The body is woken so the torque added this step is simulated rather than held by a
            // sleeping body.
            body.WakeUp();
        }

        /// <summary>
        /// Counts wheels whose collider reports ground contact. A null vehicle, a null wheel array,
        /// null entries and wheels without colliders all count as not grounded.
        /// </summary>
        private static int CountGroundedWheels(EntityVehicle vehicle)
        {
            int grounded = 0;
            if (vehicle == null || vehicle.wheels == null)
            {
                return grounded;
            }

            for (int index = 0; index < vehicle.wheels.Length; index++)
            {
                EntityVehicle.Wheel wheel = vehicle.wheels[index];
                if (wheel != null && wheel.wheelC != null && wheel.wheelC.isGrounded)
                {
                    grounded++;
                }
            }
            return grounded;
        }

        /// <summary>
        /// Treats the first two wheel slots as the steering pair and averages their collider steer
        /// angles in degrees. Example: 10 and 14 give 12. With one collider missing, the other's
        /// angle is returned alone; with none, 0.
        /// </summary>
        private static float AverageFrontSteerAngle(EntityVehicle vehicle)
        {
            if (vehicle == null || vehicle.wheels == null)
            {
                return 0f;
            }

            float total = 0f;
            int count = 0;
            int wheelCount = Mathf.Min(2, vehicle.wheels.Length);
            for (int index = 0; index < wheelCount; index++)
            {
                EntityVehicle.Wheel wheel = vehicle.wheels[index];
                if (wheel == null || wheel.wheelC == null)
                {
                    continue;
                }

                total += wheel.wheelC.steerAngle;
                count++;
            }

            return count == 0 ? 0f : total / count;
        }

        /// <summary>
        /// Rate-limited by rig.NextTelemetryAt in real time. A moving or working rig reports at the
        /// active interval, and a rig at rest at the idle interval.
        /// </summary>
        private static void LogRigTelemetry(CoupledRig rig)
        {
            if (Time.realtimeSinceStartup < rig.NextTelemetryAt)
            {
                return;
            }

            float tractorSpeed = HorizontalSpeed(rig.Tractor.vehicleRB);
            float trailerSpeed = HorizontalSpeed(rig.Trailer.vehicleRB);
            // The rig counts as active above 0.25 m/s on either body, above 0.05 throttle, with
            // the service brake on, or with more than 0.02 m of hitch error.
            bool rigActive = tractorSpeed > 0.25f
                || trailerSpeed > 0.25f
                || Mathf.Abs(rig.LastThrottle) > 0.05f
                || rig.LastServiceBrake
                || rig.LastHitchError > 0.02f;
            // The next report time is set before the log is built, so the interval holds even if
            // the log call throws.
            rig.NextTelemetryAt = Time.realtimeSinceStartup + (rigActive ? RigTelemetryIntervalSeconds : RigIdleTelemetryIntervalSeconds);
            Debug.Log(
                "[SELREFEN Roadmaster Telemetry] tractor=" + tractorSpeed.ToString("0.00")
                + " m/s, trailer=" + trailerSpeed.ToString("0.00")
                + " m/s, throttle=" + rig.LastThrottle.ToString("0.00")
                + ", turbo=" + rig.LastTurbo
                + ", serviceBrake=" + rig.LastServiceBrake
                + ", hitchError=" + rig.LastHitchError.ToString("0.000")
                + " m, trailerBrake=" + MaximumTrailerBrakeTorque(rig.Trailer).ToString("0.0")
                + ", transfer=" + rig.LastTransferBlend.ToString("0.00")
                + ", deadband=" + rig.LastTransferDeadband.ToString("0.00")
                + ", requestedAccel=" + rig.LastRequestedAcceleration.ToString("0.00")
                + " m/s2, appliedAccel=" + rig.LastAppliedAcceleration.ToString("0.00")
                + " m/s2, measuredAccel=" + rig.LastMeasuredAcceleration.ToString("0.00")
                + " m/s2, drawbarForce=" + rig.LastPropulsionForce.ToString("0")
                + " N, groundedDrive=" + rig.LastGroundedDrivenWheels + "/" + rig.DrivenWheelCount
                + ", tractionLimited=" + rig.LastTractionLimited
                + ", launchCorrection=" + rig.LastLaunchVelocityCorrection.ToString("0.000")
                + " m/s, tractorRoll=" + rig.LastTractorRollDegrees.ToString("0.0")
                + " deg, trailerRoll=" + rig.LastTrailerRollDegrees.ToString("0.0")
                + " deg, tractorRollRate=" + rig.LastTractorRollRate.ToString("0.00")
                + " rad/s, trailerRollRate=" + rig.LastTrailerRollRate.ToString("0.00")
                + " rad/s, hitchCorrection=" + rig.LastHitchCorrectionApplied
                + ", relativeYawRate=" + rig.LastRelativeYawRate.ToString("0.00")
                + " rad/s, steeringInput=" + rig.LastSteeringInput.ToString("0.00")
                + ", frontSteerAngle=" + AverageFrontSteerAngle(rig.Tractor).ToString("0.0")
                + " deg, intentionalSteering=" + rig.LastIntentionalSteering
                + ", yawDiverging=" + rig.LastYawDiverging
                + ", yawDamping=" + rig.LastYawDampingApplied
                + ", visualFollowerActive=" + rig.LastVisualFollowerActive
                + ", visualFollowerError=" + rig.LastVisualFollowerError.ToString("0.000")
                + " m.");
        }

        /// <summary>
        /// Reports the largest brake torque on any trailer wheel, not the sum. Returns 0 when there
        /// are no wheels or colliders.
        /// </summary>
        private static float MaximumTrailerBrakeTorque(EntitySmartFifthTrailer trailer)
        {
            float maximum = 0f;
            if (trailer == null || trailer.wheels == null)
            {
                return maximum;
            }

            for (int index = 0; index < trailer.wheels.Length; index++)
            {
                EntityVehicle.Wheel wheel = trailer.wheels[index];
                if (wheel != null && wheel.wheelC != null)
                {
                    maximum = Mathf.Max(maximum, wheel.wheelC.brakeTorque);
                }
            }
            return maximum;
        }

        /// <summary>
        /// Each call parks every trailer that no rig holds. The membership check is a linear scan
        /// of rigs per trailer.
        /// </summary>
        private void ApplyDetachedParkingBrakes()
        {
            for (int index = 0; index < trailers.Length; index++)
            {
                EntitySmartFifthTrailer trailer = trailers[index];
                if (trailer == null)
                {
                    continue;
                }

                bool coupled = false;
                foreach (CoupledRig candidate in rigs.Values)
                {
                    if (candidate.Trailer == trailer)
                    {
                        coupled = true;
                        break;
                    }
                }
                // Remote trailers are skipped because their wheel colliders belong to the
                // simulating machine. Coupled trailers keep whatever brake the rig logic set.
                if (!coupled && !trailer.isEntityRemote)
                {
                    SetTrailerBrakeTorque(trailer, ParkingBrakeTorque);
                    SetVisualState(null, trailer, false);
                }
            }
        }

        /// <summary>
        /// Motor torque is zeroed together with the brake so no drive torque is left fighting it.
        /// Null wheels or colliders are skipped.
        /// </summary>
        private static void SetTrailerBrakeTorque(EntitySmartFifthTrailer trailer, float torque)
        {
            if (trailer == null || trailer.wheels == null)
            {
                return;
            }

            for (int index = 0; index < trailer.wheels.Length; index++)
            {
                EntityVehicle.Wheel wheel = trailer.wheels[index];
                if (wheel != null && wheel.wheelC != null)
                {
                    wheel.wheelC.motorTorque = 0f;
                    wheel.wheelC.brakeTorque = torque;
                }
            }
        }

        /// <summary>
        /// Tuning is restored while the joint still exists. The rig is then removed by tractor id,
        /// so later frame steps no longer see it. With clearPair false, the pair data and network
        /// messages are left alone, but the trailer is still parked and shown uncoupled.
        /// </summary>
        private void Detach(CoupledRig rig, bool clearPair, string reason)
        {
            if (rig == null)
            {
                return;
            }

            RestoreCoupledSolverTuning(rig);
            RestoreWheelTuning(rig);
            if (rig.Joint != null)
            {
                UnityEngine.Object.Destroy(rig.Joint);
            }
            rigs.Remove(rig.TractorEntityId);

            // Only the machine that owns the rig's authority sends the detach op, and only when
            // both vehicles still exist.
            if (clearPair && rig.AuthorityOwned && rig.Tractor != null && rig.Trailer != null)
            {
                // The guid is read here, before ClearSmartFifthPair below wipes it.
                string guid = rig.Tractor.SmartFifthPairGuid;
                SendToHost(DetachOp, rig.TractorEntityId, rig.TrailerEntityId, guid);
                BroadcastFromHost(
                    DetachOp,
                    rig.TractorEntityId,
                    rig.TrailerEntityId,
                    guid,
                    -1);
            }
            if (clearPair)
            {
                if (rig.Tractor != null)
                {
                    rig.Tractor.ClearSmartFifthPair();
                }
                if (rig.Trailer != null)
                {
                    rig.Trailer.ClearSmartFifthPair();
                }
            }

            // A released trailer is latched off automatic capture so it is not re-coupled at once
            // while still under the fifth wheel.
            if (rig.Trailer != null)
            {
                BlockAutomaticCapture(rig.Trailer, reason);
                SetTrailerBrakeTorque(rig.Trailer, ParkingBrakeTorque);
            }
            SetVisualState(rig.Tractor, rig.Trailer, false);
            Debug.Log("[SELREFEN Roadmaster] Pair released: " + reason + ".");
        }

        /// <summary>
        /// A single field holds the latched trailer id, so latching a new trailer replaces the
        /// previous one.
        /// </summary>
        private void BlockAutomaticCapture(EntitySmartFifthTrailer trailer, string reason)
        {
            if (trailer == null)
            {
                return;
            }

            automaticCaptureBlockedTrailerId = trailer.entityId;
            Debug.Log(
                "[SELREFEN Roadmaster] Automatic capture latched off for trailer "
                + trailer.entityId
                + " after " + reason + "; pull clear before another automatic secure cycle.");
        }
        /// <summary>
        /// Hoses are posed only for paired tractors in an active rig whose connected air line is
        /// active in the hierarchy. Any exception sets hoseRigsDisabled, which this code never
        /// clears, so the hoses stay in their fixed pose afterwards.
        /// </summary>
        private void UpdateHoseRigs()
        {
            if (hoseRigsDisabled || tractors.Length == 0)
            {
                return;
            }

            try
            {
                World world = GameManager.Instance == null ? null : GameManager.Instance.World;
                if (world == null)
                {
                    return;
                }

                for (int index = 0; index < tractors.Length; index++)
                {
                    EntitySmartFifthTractor tractor = tractors[index];
                    if (tractor == null || !tractor.HasSmartFifthPair || !InRig(tractor) || tractor.ModelTransform == null)
                    {
                        continue;
                    }
                    Transform coupling = FindDescendant(tractor.ModelTransform, "AirLineConnected");
                    if (coupling == null || !coupling.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    HoseLine[] lines = HoseRigFor(tractor);
                    if (lines == null)
                    {
                        continue;
                    }

                    // If the paired entity is missing or not a trailer, the cast yields null and
                    // PoseHoses returns every hose to its fixed pose.
                    Entity paired = world.GetEntity(tractor.SmartFifthPairedEntityId);
                    PoseHoses(tractor, paired as EntitySmartFifthTrailer, lines);
                }
            }
            catch (Exception ex)
            {
                hoseRigsDisabled = true;
                Debug.LogWarning(
                    "[SELREFEN Roadmaster] Feature off: the hoses following the trailer (" + ex.GetType().Name
                    + ": " + ex.Message + "); the lines keep their fixed pose.");
            }
        }

        /// <summary>
        /// A cached rig is reused only while every line's hose and pivot still exist and the hose
        /// still sits under the tractor's model. Otherwise the cache entry is dropped and the rig
        /// is rebuilt.
        /// </summary>
        private HoseLine[] HoseRigFor(EntitySmartFifthTractor tractor)
        {
            HoseLine[] lines;
            if (hoseRigs.TryGetValue(tractor.entityId, out lines))
            {
                bool current = true;
                for (int index = 0; index < lines.Length; index++)
                {
                    if (lines[index].Hose == null || lines[index].Pivot == null || !lines[index].Hose.IsChildOf(tractor.ModelTransform))
                    {
                        current = false;
                    }
                }
                if (current)
                {
                    return lines;
                }
                hoseRigs.Remove(tractor.entityId);
            }
            // A failed build is remembered by entity id, so it is neither retried nor logged again
            // every frame.
            if (hoseRigRefused.Contains(tractor.entityId))
            {
                return null;
            }

            string why;
            lines = BuildHoseRig(tractor.ModelTransform, out why);
            if (lines == null)
            {
                hoseRigRefused.Add(tractor.entityId);
                Debug.Log("[SELREFEN Roadmaster] Hoses keep their fixed pose on tractor " + tractor.entityId + ": " + why + ".");
                return null;
            }
            hoseRigs[tractor.entityId] = lines;
            return lines;
        }

        // Each hose must start at its tractor hand. It goes under a pivot at that start
        // and a chord toward its authored end, keeping its world pose.
        private static HoseLine[] BuildHoseRig(Transform root, out string why)
        {
            HoseLine[] lines = new HoseLine[HoseNames.Length];
            for (int h = 0; h < HoseNames.Length; h++)
            {
                Transform hose = FindDescendant(root, HoseNames[h]);
                Transform hand = FindDescendant(root, TractorHands[h]);
                MeshFilter mesh = hose == null ? null : hose.GetComponent<MeshFilter>();
                Transform axis = hose == null ? null : hose.parent;
                Transform frame = axis == null ? null : axis.parent;
                // The rig is all or nothing: the first hose missing any piece aborts the build.
                // why names the hose, the hand, or the mesh or frame that was absent.
                if (hose == null || hand == null || mesh == null || mesh.sharedMesh == null || frame == null)
                {
                    why = "no " + (hose == null ? HoseNames[h] : hand == null ? TractorHands[h] : HoseNames[h] + " mesh or frame");
                    return null;
                }

                // The hose runs the full span of its mesh.
                Bounds b = mesh.sharedMesh.bounds;
                // min starts at +MaxValue and max at -MaxValue, so the first corner sets both.
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = -min;
                // All eight corners of the mesh bounds go from hose space to frame space, giving a
                // box aligned with the frame that bounds the hose as the frame sees it.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 signed = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                    Vector3 point = frame.InverseTransformPoint(hose.TransformPoint(b.center + Vector3.Scale(b.extents, signed)));
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                }
                // The expected start is the tractor hand moved back along the frame's z by
                // HoseStartBehindHand.
                Vector3 handPoint = frame.InverseTransformPoint(hand.position) - new Vector3(0f, 0f, HoseStartBehindHand);
                // The box side nearer the hand in x is the fixed start. Example: min.x -0.1, max.x
                // 0.5 and hand x 0.45 make endAtMin true, so the start is at max.x minus the
                // radius.
                bool endAtMin = Mathf.Abs(min.x - handPoint.x) > Mathf.Abs(max.x - handPoint.x);
                float fixedX = endAtMin ? max.x - HoseRadius : min.x + HoseRadius;
                // HoseRadius insets the box faces to the tube's centre line. The start is taken at
                // the high-z face.
                float fixedZ = max.z - HoseRadius;
                // The build is refused when the measured start misses the hand by more than the
                // tolerance along z or across x.
                if (Mathf.Abs(fixedZ - handPoint.z) > HoseCheckTolerance || Mathf.Abs(fixedX - handPoint.x) > HoseCheckTolerance)
                {
                    why = HoseNames[h] + " does not start at " + TractorHands[h]
                        + " (off by " + Mathf.Abs(fixedZ - handPoint.z).ToString("0.000") + " m along, "
                        + Mathf.Abs(fixedX - handPoint.x).ToString("0.000") + " m across)";
                    return null;
                }
                // The far end sits at the opposite x side, the top of the box and the low-z face,
                // each inset by the radius.
                Vector3 straightEnd = new Vector3(endAtMin ? min.x + HoseRadius : max.x - HoseRadius, max.y - HoseRadius, min.z + HoseRadius);
                // Both ends are re-expressed in the hose's parent space, because the pivot is
                // parented there.
                Vector3 start = axis.InverseTransformPoint(frame.TransformPoint(handPoint));
                Vector3 authoredEnd = axis.InverseTransformPoint(frame.TransformPoint(straightEnd));
                Vector3 chord = authoredEnd - start;
                // A near-zero chord has no direction for LookRotation and would make
                // AuthoredLength zero, which PoseHoses divides by.
                if (chord.sqrMagnitude < 1e-6f)
                {
                    why = HoseNames[h] + " has no length";
                    return null;
                }
                lines[h] = new HoseLine
                {
                    Hose = hose,
                    Holder = axis,
                    Start = start,
                    AuthoredEnd = authoredEnd,
                    ChordRest = Quaternion.LookRotation(chord.normalized, Vector3.up),
                    AuthoredLength = chord.magnitude,
                    TrailerHand = TrailerHands[h],
                };
            }

            // Objects are created only after every hose has passed its checks, so a refused build
            // leaves the model hierarchy untouched.
            for (int h = 0; h < lines.Length; h++)
            {
                HoseLine line = lines[h];
                line.Pivot = new GameObject("SelrefenHosePivot" + h).transform;
                line.Pivot.SetParent(line.Holder, false);
                line.Pivot.localPosition = line.Start;
                line.Pivot.localRotation = Quaternion.identity;
                line.Pivot.localScale = Vector3.one;
                line.Chord = new GameObject("SelrefenHoseChord" + h).transform;
                line.Chord.SetParent(line.Pivot, false);
                line.Chord.localPosition = Vector3.zero;
                line.Chord.localRotation = line.ChordRest;
                line.Chord.localScale = Vector3.one;
                // worldPositionStays keeps the hose's world pose. With the pivot at identity and
                // the chord at its rest rotation, nothing moves until PoseHoses turns them.
                line.Hose.SetParent(line.Chord, true);
            }
            why = null;
            return lines;
        }

        // Each hose end is held just ahead of the hand of the trailer it is attached to: the
        // pivot turns the hose toward that hand and the chord stretches from the fixed start
        // to it, clamped between 0.25x and 3x the authored length. Trailer hand missing: the
        // hose returns to its fixed pose.
        private void PoseHoses(EntitySmartFifthTractor tractor, EntitySmartFifthTrailer trailer, HoseLine[] lines)
        {
            Transform model = trailer == null ? null : trailer.ModelTransform;
            int trailerId = trailer == null ? -1 : trailer.entityId;
            int rigTrailer;
            // first is true when this tractor has no recorded trailer or a different one. It
            // triggers a single log of how far each hose end moved.
            bool first = trailer != null && (!hoseRigTrailer.TryGetValue(tractor.entityId, out rigTrailer) || rigTrailer != trailerId);
            string moved = "";
            for (int h = 0; h < lines.Length; h++)
            {
                HoseLine line = lines[h];
                Transform hand = model == null ? null : FindDescendant(model, line.TrailerHand);
                if (hand == null)
                {
                    // Identity on the pivot and unit scale on the chord restore the authored pose.
                    line.Pivot.localRotation = Quaternion.identity;
                    line.Chord.localScale = Vector3.one;
                    moved += (h == 0 ? "" : ", ") + "no " + line.TrailerHand;
                    continue;
                }
                Vector3 target = hand.position + model.forward * HoseEndAheadOfHand;
                Vector3 toEnd = line.Holder.InverseTransformPoint(target) - line.Start;
                float length = toEnd.magnitude;
                // A target at the start point leaves the previous pose in place, avoiding a
                // division by zero.
                if (length < 0.0001f)
                {
                    continue;
                }
                // Pivot rotation times ChordRest equals the look rotation toward the target, so
                // the chord's forward axis points at the target.
                line.Pivot.localRotation = Quaternion.LookRotation(toEnd / length, Vector3.up) * Quaternion.Inverse(line.ChordRest);
                // The chord's local z is the hose direction, so z-scale stretches the hose.
                // Example: 1.5 m to the target over 1.2 m authored gives 1.25.
                line.Chord.localScale = new Vector3(1f, 1f, Mathf.Clamp(length / line.AuthoredLength, 0.25f, 3f));
                if (first)
                {
                    // Logs how far the new end lies from the authored end, in metres.
                    moved += (h == 0 ? "" : ", ") + Vector3.Distance(target, line.Holder.TransformPoint(line.AuthoredEnd)).ToString("0.000");
                }
            }
            if (first)
            {
                // Recording the trailer stops the log repeating. A null trailer never sets first,
                // so nothing is recorded for it.
                hoseRigTrailer[tractor.entityId] = trailerId;
                Debug.Log("[SELREFEN Roadmaster] Hoses follow trailer " + trailerId + " on tractor " + tractor.entityId + ": the three line ends moved " + moved + " m from the fixed pose.");
            }
        }

        // One collider from the bundle says where a leg footpad is; the other says where
        // the dry van floor is. The post runs between them.
        internal static void AddLandingGearPosts(EntitySmartFifthTrailer trailer)
        {
            if (landingGearPostsDisabled || trailer == null || trailer.vehicleRB == null)
            {
                return;
            }

            try
            {
                Transform frame = trailer.vehicleRB.transform;
                Transform support = FindDescendant(frame, "LandingGearSupportCollider");
                // Existing posts mean this trailer was already processed, so repeat calls add
                // nothing.
                if (support == null || support.Find("SelrefenLandingGearPostL") != null || support.Find("SelrefenLandingGearPostR") != null)
                {
                    return;
                }

                // Includes inactive colliders, so floors are found even while parts of the model
                // are hidden.
                BoxCollider[] floors = frame.GetComponentsInChildren<BoxCollider>(true);
                string made = "";
                foreach (BoxCollider foot in support.GetComponentsInChildren<BoxCollider>(true))
                {
                    // Feet are found by the ordinal substring FootCollider in their names.
                    if (foot == null || foot.name.IndexOf("FootCollider", StringComparison.Ordinal) < 0)
                    {
                        continue;
                    }
                    // The foot's centre is expressed in the rigidbody frame. Its top is that
                    // centre plus half the box height.
                    Vector3 footAt = frame.InverseTransformPoint(foot.transform.TransformPoint(foot.center));
                    float top = footAt.y + foot.size.y * 0.5f;
                    float bottom = float.MaxValue;
                    for (int index = 0; index < floors.Length; index++)
                    {
                        BoxCollider floor = floors[index];
                        if (floor == null || floor.isTrigger || !floor.name.StartsWith("DryVanCollider", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        Vector3 at = frame.InverseTransformPoint(floor.transform.TransformPoint(floor.center));
                        // A floor piece counts when the foot's z lies within that piece's length.
                        // x is not tested. The lowest underside among matches becomes the post's
                        // upper end.
                        if (Mathf.Abs(footAt.z - at.z) <= floor.size.z * 0.5f)
                        {
                            bottom = Mathf.Min(bottom, at.y - floor.size.y * 0.5f);
                        }
                    }
                    // No floor found, or a gap shorter than the minimum post height after the 2 cm
                    // clearance, means no post for that foot.
                    if (bottom == float.MaxValue || bottom - 0.02f - top < LandingGearPostMinHeight)
                    {
                        continue;
                    }

                    // The 2 cm clearance keeps the post's top just below the floor collider.
                    bottom -= 0.02f;
                    // Feet with negative frame x get the L name, the others R.
                    GameObject post = new GameObject(footAt.x < 0f ? "SelrefenLandingGearPostL" : "SelrefenLandingGearPostR");
                    post.layer = foot.gameObject.layer;
                    post.transform.SetParent(support, false);
                    post.transform.SetPositionAndRotation(
                        frame.TransformPoint(new Vector3(footAt.x, (top + bottom) * 0.5f, footAt.z)),
                        frame.rotation);
                    BoxCollider box = post.AddComponent<BoxCollider>();
                    // The footprint is fixed and the height fills the gap. Example: top 0.30 and
                    // bottom 1.12 give a 0.82 m post centred at 0.71.
                    box.size = new Vector3(0.2f, bottom - top, 0.28f);
                    box.sharedMaterial = foot.sharedMaterial;
                    made += (made.Length == 0 ? "" : ", ") + post.name + " " + top.ToString("0.00") + ".." + bottom.ToString("0.00") + " m";
                }

                EntityClass klass;
                // The entity class name, or trailer when it is unknown, keys a set whose Add
                // returns false on repeats. The log appears once per class.
                string kind = EntityClass.list.TryGetValue(trailer.entityClass, out klass) && klass != null ? klass.entityClassName : "trailer";
                if (made.Length > 0 && landingGearPostsLogged.Add(kind))
                {
                    Debug.Log("[SELREFEN Roadmaster] Landing gear posts on " + kind + ": " + made + ".");
                }
            }
            catch (Exception ex)
            {
                // The flag is static, so one failure turns the posts off for every trailer.
                landingGearPostsDisabled = true;
                Debug.LogWarning(
                    "[SELREFEN Roadmaster] Feature off: the landing gear posts (" + ex.GetType().Name
                    + ": " + ex.Message + "); the legs stay drawn only.");
            }
        }

        /// <summary>
        /// The landing-gear support collider group is active only while uncoupled. The drawn gear
        /// up and down parts swap with the jaw and line parts.
        /// </summary>
        private static void SetVisualState(EntitySmartFifthTractor tractor, EntitySmartFifthTrailer trailer, bool coupled)
        {
            if (tractor != null)
            {
                SetNamedObject(tractor.ModelTransform, "FifthWheelJawClosed", coupled);
                SetNamedObject(tractor.ModelTransform, "FifthWheelJawOpen", !coupled);
                SetNamedObject(tractor.ModelTransform, "AirLineConnected", coupled);
                SetNamedObject(tractor.ModelTransform, "ElectricalConnected", coupled);
            }
            if (trailer != null)
            {
                SetNamedObject(trailer.ModelTransform, "LandingGearUp", coupled);
                SetNamedObject(trailer.ModelTransform, "LandingGearDown", !coupled);
                if (trailer.vehicleRB != null)
                {
                    SetNamedObject(trailer.vehicleRB.transform, "LandingGearSupportCollider", !coupled);
                }
            }
        }

        private static void SetNamedObject(Transform root, string name, bool active)
        {
            Transform target = FindDescendant(root, name);
            // SetActive is called only on a real change. This matters because
            // ApplyDetachedParkingBrakes calls this path every fixed step.
            if (target != null && target.gameObject.activeSelf != active)
            {
                target.gameObject.SetActive(active);
            }
        }

        // Named markers hang off the vehicle rigidbody's transform.
        private static Transform FindMarker(EntitySmartFifthVehicle entity, string name)
        {
            if (entity == null || entity.vehicleRB == null)
            {
                return null;
            }
            return FindDescendant(entity.vehicleRB.transform, name);
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so their keys are gathered into a reused
        /// list and removed after enumeration, which cannot change the dictionary mid-loop.
        /// </summary>
        private static void PruneMarkerCache()
        {
            partCacheGone.Clear();
            foreach (Transform root in partCache.Keys)
            {
                if (root == null)
                {
                    partCacheGone.Add(root);
                }
            }
            for (int index = 0; index < partCacheGone.Count; index++)
            {
                partCache.Remove(partCacheGone[index]);
            }
        }

        /// <summary>
        /// A name cache is created per root on first use.
        /// </summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            Dictionary<string, Transform> cache;
            if (!partCache.TryGetValue(root, out cache))
            {
                cache = new Dictionary<string, Transform>(StringComparer.Ordinal);
                partCache[root] = cache;
            }
            Transform found;
            // A cached hit is trusted only while it is alive and still under this root. Objects
            // reparented elsewhere fall through to a fresh walk.
            if (cache.TryGetValue(name, out found) && found != null && found.IsChildOf(root))
            {
                return found;
            }
            found = WalkForDescendant(root, name);
            if (found != null)
            {
                cache[name] = found;
            }
            else
            {
                // Misses are not cached, so a name that is absent is searched for again on every
                // call.
                cache.Remove(name);
            }
            return found;
        }

        /// <summary>
        /// Searches the whole subtree, including inactive objects and the root itself, and returns
        /// the first ordinal name match. Each call allocates the full transform array.
        /// </summary>
        private static Transform WalkForDescendant(Transform root, string name)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < all.Length; index++)
            {
                if (string.Equals(all[index].name, name, StringComparison.Ordinal))
                {
                    return all[index];
                }
            }
            return null;
        }

        /// <summary>
        /// Vertical velocity is ignored. A null body reads 0.
        /// </summary>
        private static float HorizontalSpeed(Rigidbody body)
        {
            if (body == null)
            {
                return 0f;
            }
            return Vector3.ProjectOnPlane(body.velocity, Vector3.up).magnitude;
        }

        /// <summary>
        /// Full 3D relative speed. A missing body returns MaxValue, so any slower-than test fails.
        /// </summary>
        private static float RelativeSpeed(Rigidbody first, Rigidbody second)
        {
            if (first == null || second == null)
            {
                return float.MaxValue;
            }
            return (first.velocity - second.velocity).magnitude;
        }

        /// <summary>
        /// Signed yaw in degrees about world up, in -180..180. Example: from (0,0,1) to (1,0,0)
        /// gives +90. A near-vertical input gives 0.
        /// </summary>
        private static float SignedPlanarYaw(Vector3 from, Vector3 to)
        {
            Vector3 fromPlanar = Vector3.ProjectOnPlane(from, Vector3.up);
            Vector3 toPlanar = Vector3.ProjectOnPlane(to, Vector3.up);
            if (fromPlanar.sqrMagnitude < 0.001f || toPlanar.sqrMagnitude < 0.001f)
            {
                return 0f;
            }
            return Vector3.SignedAngle(fromPlanar, toPlanar, Vector3.up);
        }
    }
}

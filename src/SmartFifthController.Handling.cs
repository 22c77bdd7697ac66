/*
 * Tunes tractor handling from the vehicle's bwRoad* properties, caps steering by speed, adds
 * anti-roll forces, answers release-from-menu queries, and drives trailer damage models and
 * tractor and trailer lamp levels. The static helpers reach per-frame state through the single
 * static instance: the rigs dictionary, the hitch transition fields, and the handling, speedSteer,
 * trailerDamage, trailerLamps and tractorLamps caches. ApplyTractorHandling fills the handling map
 * that ApplyAntiRoll later walks, and ReadSpeedSteer fills the speedSteer cache on the first
 * ApplySpeedSteering call for each tractor. UpdateTrailerLamps clears every pending level, refills
 * it from rigs and tractors, and only then pushes the levels out. Each optional feature catches
 * its own exceptions, and most set a disabled flag so that one failure stops later attempts
 * instead of throwing every tick.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using InControl;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    [DefaultExecutionOrder(10000)]
    internal sealed partial class SmartFifthController : MonoBehaviour
    {
        private const string ControllerName = "SelriToSmartFifthController";
        private const float StrictCaptureDistance = 0.6f;
        private const float QuickCaptureDistance = 3.0f;
        private const float StrictYawDegrees = 15.0f;
        private const float QuickYawDegrees = 30.0f;
        private const float CaptureRelativeSpeed = 1.0f;
        private const float DetachMaximumSpeed = 1.0f;
        private const float ServiceBrakeTorque = 5400.0f;
        private const float ParkingBrakeTorque = 6800.0f;
        private const float JackknifeBrakeTorque = 6200.0f;
        private const float JackknifeStartDegrees = 65.0f;
        private const float BreakawayDistance = 1.5f;
        private const float HitchTransitionSeconds = 4.0f;
        private const float TransitionBrakeTorque = 12000.0f;
        private const float JointBreakawayGraceSeconds = 1.5f;
        private const float MaximumFinalSeatCorrection = 0.75f;
        private const float MaximumAcceptedFinalSeatResidual = 0.05f;
        private const float AutomaticCaptureRearmDistance = 1.25f;
        private const float LoadedTurboTorqueMultiplier = 1.15f;
        private const float HitchVelocityCorrectionBlend = 0.30f;
        private const float HitchLaunchCorrectionBlend = 0.75f;
        private const float HitchVelocityDeadband = 0.12f;
        private const float HitchLaunchVelocityDeadband = 0.02f;
        private const float HitchLaunchFullStrengthUntilSpeed = 2f;
        private const float HitchSteadyStrengthBySpeed = 4f;
        private const float HitchManualCorrectionCutoffSpeed = 3f;
        private const float HitchManualRecoveryError = 0.03f;
        private const float HitchPositionDeadband = 0.02f;
        private const float MaximumHitchRecoveryVelocity = 0.75f;
        private const float LoadedForwardLaunchMultiplier = 1.30f;
        private const float LoadedReverseLaunchMultiplier = 1.45f;
        private const float LoadedPowerFullBlendSpeed = 4.5f;
        private const float LoadedTorqueRampSeconds = 0.75f;
        private const float CoupledDriveForwardStiffness = 2.20f;
        private const float CoupledDriveSidewaysStiffness = 1.40f;
        private const float CoupledSteerSidewaysStiffness = 1.70f;
        private const float CoupledSteerForwardStiffness = 1.60f;
        private const float CoupledTrailerWheelDampingRate = 0.05f;
        private const float LoadedNormalForwardAcceleration = 3.4f;
        private const float LoadedTurboForwardAcceleration = 4.6f;
        private const float LoadedNormalReverseAcceleration = 2.4f;
        private const float LoadedTurboReverseAcceleration = 3.0f;
        private const float LoadedNormalForwardSpeed = 20.0f;
        private const float LoadedTurboForwardSpeed = 29.06f;
        private const float LoadedNormalReverseSpeed = 6.0f;
        private const float LoadedTurboReverseSpeed = 8.0f;
        private const float PropulsionSpeedTaperRange = 3.0f;
        private const float ForwardLaunchEngagementSpeed = 1.5f;
        private const float ReverseLaunchEngagementSpeed = 1.0f;
        private const float LaunchEngagementSeconds = 0.65f;
        private const float MaximumLaunchVelocityCorrectionPerTick = 0.18f;
        private const float MinimumGroundedTractionFactor = 0.55f;
        private const float UngroundedFallbackTractionFactor = 0.15f;
        private const float SteeringIntentDeadband = 0.08f;
        private const float YawDampingMinimumArticulation = 2f;
        private const float YawDampingDeadband = 0.12f;
        private const float YawDampingLowSpeed = 600f;
        private const float YawDampingHighSpeed = 1800f;
        private const float RollCenteringAngleDeadband = 0.5f;
        private const float RollCenteringRateDeadband = 0.03f;
        private const float TractorRollSpring = 14f;
        private const float TractorRollDamper = 6.5f;
        private const float TractorMaximumRollAcceleration = 8f;
        private const float TrailerRollSpring = 8f;
        private const float TrailerRollDamper = 4.5f;
        private const float TrailerMaximumRollAcceleration = 5f;
        private const float RigTelemetryIntervalSeconds = 1.0f;
        private const float RigIdleTelemetryIntervalSeconds = 10.0f;
        private const float CoupledTrailerVelocityCeiling = 75.0f;
        /// <summary>
        /// The single live controller; static entry points read it, and when it is null every query
        /// below returns false and ReleaseFromMenu does nothing.
        /// </summary>
        private static SmartFifthController instance;
        private static bool immediateScanRequested;
        private float nextScanAt;
        /// <summary>
        /// While transition is anything but None, transitionTractor is treated as busy by
        /// InRigOrHitching, and CanReleaseFromMenu refuses every tractor, not just this one.
        /// </summary>
        private HitchTransition transition;
        private EntitySmartFifthTractor transitionTractor;
        private EntitySmartFifthTrailer transitionTrailer;
        private float transitionCompletesAt;
        private LocalPlayerUI transitionPlayerUi;
        private bool transitionTrailerWasKinematic;
        /// <summary>
        /// LampMaterialPrefix is a prefix of WhiteMaterialPrefix, so a plain StartsWith test
        /// against the shorter string also matches white lamp materials.
        /// </summary>
        private const string WhiteMaterialPrefix = "BW_DryVan_LampWhite";
        private const string LampMaterialPrefix = "BW_DryVan_Lamp";
        private const string AmberMaterialPrefix = "BW_DryVan_Amber";
        /// <summary>
        /// TractorReversePrefix and TractorWhitePrefix both begin with TractorRedPrefix, so the
        /// same overlap applies to tractor materials.
        /// </summary>
        private const string TractorReversePrefix = "BW_Road_LampReverse";
        private const string TractorWhitePrefix = "BW_Road_LampWhite";
        private const string TractorRedPrefix = "BW_Road_Lamp";
        private const string TractorAmberPrefix = "BW_Road_Amber";
        /// <summary>
        /// Lamp levels lie between 0 and 1; braking raises the red lamps from the running level of
        /// 0.68 to 1.0.
        /// </summary>
        private const float HeadlampLevel = 1.0f;
        private const float LampRunningLevel = 0.68f;
        private const float LampBrakeLevel = 1.0f;
        private const float AmberRunningLevel = 0.62f;
        private const float ReverseLampLevel = 1.0f;
        private const float ReverseLampSpeed = 0.35f;
        /// <summary>
        /// Caps the tractor's steering angle by its current speed, using the curve parsed once per
        /// entity and cached in speedSteer.
        /// </summary>
        internal static void ApplySpeedSteering(EntitySmartFifthTractor tractor)
        {
            // speedSteerOff is static, so one exception on any tractor turns the feature off for
            // every tractor.
            if (speedSteerOff || tractor == null || tractor.vehicle == null || tractor.vehicleRB == null)
                return;
            try
            {
                SpeedSteer curve;
                // A null result is cached too, so tractors without a usable bwRoadSteerAtSpeed
                // string are not parsed again on later calls.
                if (!speedSteer.TryGetValue(tractor.entityId, out curve))
                {
                    curve = ReadSpeedSteer(tractor);
                    speedSteer[tractor.entityId] = curve;
                }
                if (curve == null)
                    return;
                // Horizontal speed in metres per second times 2.23694 gives miles per hour, the
                // unit of the configured curve.
                float mph = HorizontalSpeed(tractor.vehicleRB) * 2.23694f;
                // Starts at the last point's angle so that speeds beyond the final mph entry keep
                // that angle when the loop finds no bracket.
                float angle = curve.Deg[curve.Deg.Length - 1];
                // At or below the first mph point the first angle applies unchanged, with no
                // extrapolation.
                if (mph <= curve.Mph[0])
                {
                    angle = curve.Deg[0];
                }
                else
                {
                    // Finds the first point whose mph is at or above the current speed and
                    // interpolates from the point before it.
                    for (int i = 1; i < curve.Mph.Length; i++)
                    {
                        if (mph <= curve.Mph[i])
                        {
                            // ReadSpeedSteer only accepts strictly rising mph values, so this
                            // denominator is never zero. Example with points 0:35 and 30:20 at 15
                            // mph: fraction is 0.5 and the angle is 27.5.
                            float fraction = (mph - curve.Mph[i - 1]) / (curve.Mph[i] - curve.Mph[i - 1]);
                            angle = Mathf.Lerp(curve.Deg[i - 1], curve.Deg[i], fraction);
                            break;
                        }
                    }
                }
                // Base is the steerAngleMax read when the curve was built and is kept in the
                // cache, so the curve can only lower the limit. Repeated calls do not ratchet it
                // down, because each call compares against that stored value rather than the value
                // this line last wrote.
                tractor.vehicle.steerAngleMax = Mathf.Min(curve.Base, angle);
            }
            catch (Exception ex)
            {
                speedSteerOff = true;
                Debug.LogWarning("[SELREFEN Roadmaster] Feature off: steering by speed (" + ex.GetType().Name + ": " + ex.Message + ").");
            }
        }
        /// <summary>
        /// Parses "mph:degrees" pairs separated by commas, for example "0:35, 25:20, 50:10", with
        /// invariant culture so a decimal point works in every locale.
        /// </summary>
        private static SpeedSteer ReadSpeedSteer(EntitySmartFifthTractor tractor)
        {
            string configured = tractor.vehicle.Properties == null ? null : tractor.vehicle.Properties.GetString(PropSteerAtSpeed);
            // A missing or empty property returns null without a warning, which leaves stock
            // steering in place.
            if (string.IsNullOrEmpty(configured))
                return null;
            var mph = new List<float>();
            var deg = new List<float>();
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            foreach (string pair in configured.Split(new char[] { ',' }))
            {
                string[] pieces = pair.Trim().Split(new char[] { ':' });
                float m;
                float d;
                // One malformed pair, or an mph value that is not greater than the previous one,
                // rejects the whole string rather than keeping the valid pairs.
                if (pieces.Length != 2 || !float.TryParse(pieces[0], System.Globalization.NumberStyles.Float, culture, out m) || !float.TryParse(pieces[1], System.Globalization.NumberStyles.Float, culture, out d) || (mph.Count > 0 && m <= mph[mph.Count - 1]))
                {
                    Debug.LogWarning("[SELREFEN Roadmaster] Feature off on tractor " + tractor.entityId + ": steering by speed ('" + configured + "' does not read as rising mph:degrees pairs).");
                    return null;
                }
                mph.Add(m);
                deg.Add(d);
            }
            // A single pair gives no range to interpolate over, so it silently counts as no curve.
            if (mph.Count < 2)
                return null;
            // Base records the block's own maximum before any override, which ApplySpeedSteering
            // uses as the upper cap.
            var curve = new SpeedSteer { Mph = mph.ToArray(), Deg = deg.ToArray(), Base = tractor.vehicle.steerAngleMax };
            var readout = new List<string>();
            // The logged angles already include the Base cap, so the log shows the limits that
            // will actually apply.
            for (int i = 0; i < curve.Mph.Length; i++)
                readout.Add(Mathf.Min(curve.Base, curve.Deg[i]).ToString("0.#", culture) + " deg at " + curve.Mph[i].ToString("0", culture) + " mph");
            Debug.Log("[SELREFEN Roadmaster] Steering by speed on tractor " + tractor.entityId + ": " + string.Join(", ", readout.ToArray()) + " and beyond (the block's own most " + curve.Base.ToString("0.#", culture) + " deg).");
            return curve;
        }
        /// <summary>
        /// Reads a float property using invariant culture; it returns false and leaves value at 0
        /// when the properties are null, the entry is empty or the text does not parse.
        /// </summary>
        private static bool TryProp(DynamicProperties props, string name, out float value)
        {
            value = 0f;
            if (props == null)
                return false;
            string raw = props.GetString(name);
            return !string.IsNullOrEmpty(raw) && float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }
        /// <summary>
        /// Applies the optional bwRoad* overrides once per tractor and records a HandlingState so
        /// ApplyAntiRoll can act on it each physics tick.
        /// </summary>
        internal static void ApplyTractorHandling(EntitySmartFifthTractor tractor)
        {
            try
            {
                if (tractor == null || tractor.vehicle == null || tractor.vehicleRB == null || tractor.wheels == null)
                    return;
                DynamicProperties props = tractor.vehicle.Properties;
                var changes = new List<string>();
                float vehicleSteerSide;
                float vehicleDriveSide;
                float vehicleForward;
                // Each property is optional; a missing one leaves that stock value untouched.
                bool hasSteerSide = TryProp(props, PropSteerSide, out vehicleSteerSide);
                bool hasDriveSide = TryProp(props, PropDriveSide, out vehicleDriveSide);
                bool hasForward = TryProp(props, PropForward, out vehicleForward);
                for (int i = 0; i < tractor.wheels.Length; i++)
                {
                    EntityVehicle.Wheel wheel = tractor.wheels[i];
                    if (wheel == null || wheel.wheelC == null)
                        continue;
                    // A wheel counts as steering when it has a steer transform, and it takes the
                    // steer side stiffness; every other wheel takes the drive side value.
                    bool isSteering = wheel.steerT != null;
                    if ((isSteering && hasSteerSide) || (!isSteering && hasDriveSide))
                    {
                        float value = isSteering ? vehicleSteerSide : vehicleDriveSide;
                        wheel.sideStiffnessBase = value;
                        // WheelFrictionCurve is a struct, so it is copied, changed and assigned
                        // back; the copy is also stored on the wheel together with the base
                        // stiffness.
                        WheelFrictionCurve curve = wheel.wheelC.sidewaysFriction;
                        curve.stiffness = value;
                        wheel.wheelC.sidewaysFriction = curve;
                        wheel.sideFriction = curve;
                    }
                    // Forward stiffness, unlike side stiffness, is applied to steering and driven
                    // wheels alike.
                    if (hasForward)
                    {
                        wheel.forwardStiffnessBase = vehicleForward;
                        WheelFrictionCurve curve = wheel.wheelC.forwardFriction;
                        curve.stiffness = vehicleForward;
                        wheel.wheelC.forwardFriction = curve;
                        wheel.forwardFriction = curve;
                    }
                }
                if (hasSteerSide)
                    changes.Add("steer side " + vehicleSteerSide.ToString("0.00"));
                if (hasDriveSide)
                    changes.Add("drive side " + vehicleDriveSide.ToString("0.00"));
                if (hasForward)
                    changes.Add("forward " + vehicleForward.ToString("0.00"));
                float comY;
                if (TryProp(props, PropComY, out comY))
                {
                    // Only the vertical component of the centre of mass is replaced; x and z keep
                    // their current values.
                    Vector3 com = tractor.vehicleRB.centerOfMass;
                    tractor.vehicleRB.centerOfMass = new Vector3(com.x, comY, com.z);
                    changes.Add("COM y " + comY.ToString("0.00"));
                }
                // The expected format is "speedThreshold,stepsBelow,stepsAbove", for example
                // "5,12,15"; any other shape is ignored.
                string substeps = props == null ? null : props.GetString(PropSubsteps);
                if (!string.IsNullOrEmpty(substeps) && tractor.wheels.Length > 0 && tractor.wheels[0].wheelC != null)
                {
                    string[] parts = substeps.Split(new char[] { ',' });
                    float threshold;
                    int speedSteps;
                    int fixedSteps;
                    if (parts.Length == 3 && float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out threshold) && int.TryParse(parts[1], out speedSteps) && int.TryParse(parts[2], out fixedSteps))
                    {
                        // Unity's vehicle substep setting acts on the whole vehicle body, so
                        // calling it on the first wheel collider covers every wheel.
                        tractor.wheels[0].wheelC.ConfigureVehicleSubsteps(threshold, speedSteps, fixedSteps);
                        changes.Add("substeps " + threshold.ToString("0.#") + "/" + speedSteps + "/" + fixedSteps);
                    }
                }
                // A state is stored even when anti-roll is off; AntiRoll 0 makes ApplyAntiRoll
                // skip it, and calling this again replaces the earlier entry.
                var state = new HandlingState { Tractor = tractor, AntiRoll = 0f };
                float antiRoll;
                // Zero or negative anti-roll values count as off, so no axles are paired.
                if (TryProp(props, PropAntiRoll, out antiRoll) && antiRoll > 0f)
                {
                    state.AntiRoll = antiRoll;
                    state.Axles = PairAxles(tractor);
                    changes.Add("anti-roll " + antiRoll.ToString("0") + " on " + state.Axles.Length + " axles");
                }
                handling[tractor.entityId] = state;
                Debug.Log("[SELREFEN Roadmaster] Tractor " + tractor.entityId + " handling: " + (changes.Count == 0 ? "vehicles.xml carries no bwRoad* properties, stock values kept" : string.Join(", ", changes.ToArray())));
            }
            catch (Exception ex)
            {
                // Failures here are only logged; no flag is set, so a later call for another
                // tractor still tries.
                Debug.LogWarning("[SELREFEN Roadmaster] Handling tune skipped after " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        /// <summary>
        /// Groups the body's wheel colliders, inactive ones included, into left and right pairs by
        /// their position in the body's local space.
        /// </summary>
        private static WheelCollider[][] PairAxles(EntitySmartFifthTractor tractor)
        {
            var pairs = new List<WheelCollider[]>();
            var used = new HashSet<WheelCollider>();
            WheelCollider[] colliders = tractor.vehicleRB.GetComponentsInChildren<WheelCollider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (used.Contains(colliders[i]))
                    continue;
                Vector3 posA = tractor.vehicleRB.transform.InverseTransformPoint(colliders[i].transform.position);
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    if (used.Contains(colliders[j]))
                        continue;
                    Vector3 posB = tractor.vehicleRB.transform.InverseTransformPoint(colliders[j].transform.position);
                    // Two wheels pair only when their local z positions differ by less than 0.05
                    // and their x positions lie on opposite sides. Mathf.Sign returns 1 for zero,
                    // so a wheel exactly on the centre line counts as right hand.
                    if (Mathf.Abs(posA.z - posB.z) >= 0.05f || Mathf.Sign(posA.x) == Mathf.Sign(posB.x))
                        continue;
                    // The wheel with the smaller local x is stored first, which ApplyAntiRoll
                    // reads as the left wheel.
                    pairs.Add(posA.x < posB.x ? new WheelCollider[] { colliders[i], colliders[j] } : new WheelCollider[] { colliders[j], colliders[i] });
                    used.Add(colliders[i]);
                    used.Add(colliders[j]);
                    // Each wheel joins at most one pair, taking the first unused match; a wheel
                    // with no match is left out of every axle.
                    break;
                }
            }
            return pairs.ToArray();
        }
        /// <summary>
        /// Per physics step, pushes the two ends of each paired axle in opposite directions
        /// according to their difference in suspension travel, as an anti-roll bar would.
        /// </summary>
        private void ApplyAntiRoll()
        {
            if (handling.Count == 0)
                return;
            foreach (HandlingState state in handling.Values)
            {
                EntitySmartFifthTractor tractor = state.Tractor;
                if (tractor == null || state.AntiRoll <= 0f || state.Axles == null || tractor.vehicleRB == null)
                    continue;
                Rigidbody body = tractor.vehicleRB;
                // Kinematic bodies ignore forces, so they are skipped.
                if (body.isKinematic)
                    continue;
                for (int a = 0; a < state.Axles.Length; a++)
                {
                    WheelCollider left = state.Axles[a][0];
                    WheelCollider right = state.Axles[a][1];
                    if (left == null || right == null)
                        continue;
                    float leftTravel = SuspensionTravel(left);
                    float rightTravel = SuspensionTravel(right);
                    // Example with anti-roll 8000, left travel 0.2 and right 0.6: force is -3200,
                    // so the left wheel is pushed 3200 along its up axis and the right wheel 3200
                    // against it.
                    float force = (leftTravel - rightTravel) * state.AntiRoll;
                    // Differences giving less than one unit of force are skipped to avoid
                    // pointless tiny pushes.
                    if (Mathf.Abs(force) < 1f)
                        continue;
                    // A travel of 1 means no ground contact or full travel, and that side gets no
                    // force.
                    if (leftTravel < 1f)
                        body.AddForceAtPosition(left.transform.up * -force, left.transform.position);
                    if (rightTravel < 1f)
                        body.AddForceAtPosition(right.transform.up * force, right.transform.position);
                }
            }
        }
        /// <summary>
        /// Measures how far the ground contact lies below the wheel collider's origin beyond the
        /// wheel radius, as a fraction of suspension distance clamped to the range 0 to 1; with no
        /// ground hit it returns 1.
        /// </summary>
        private static float SuspensionTravel(WheelCollider wheel)
        {
            WheelHit hit;
            if (!wheel.GetGroundHit(out hit))
                return 1f;
            float compression = -wheel.transform.InverseTransformPoint(hit.point).y - wheel.radius;
            // The 0.001 floor keeps a zero suspension distance from causing a division by zero.
            return Mathf.Clamp01(compression / Mathf.Max(wheel.suspensionDistance, 0.001f));
        }
        /// <summary>
        /// Reports whether D-pad down went down this frame on InControl's active device; after any
        /// exception it stays off for the rest of the session.
        /// </summary>
        private static bool GamepadPressed(bool unusedUp)
        {
            if (gamepadDisabled)
                return false;
            try
            {
                InputDevice device = InputManager.ActiveDevice;
                return device != null && device.DPadDown.WasPressed;
            }
            catch (Exception ex)
            {
                gamepadDisabled = true;
                Debug.LogWarning("[SELREFEN Roadmaster] Gamepad coupling input disabled after " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Finds the tractor the local player is driving, and succeeds only when that tractor also
        /// passes every CanReleaseFromMenu check.
        /// </summary>
        internal static bool TryGetLocallyDrivenReleasableTractor(out EntitySmartFifthTractor tractor)
        {
            tractor = null;
            SmartFifthController controller = instance;
            if (controller == null)
                return false;
            EntitySmartFifthTractor candidate = controller.FindLocallyDrivenTractor();
            if (candidate == null || !CanReleaseFromMenu(candidate))
                return false;
            tractor = candidate;
            return true;
        }
        /// <summary>
        /// True when the tractor is coupled in a rig or is the tractor of the hitch transition now
        /// running.
        /// </summary>
        internal static bool InRigOrHitching(EntitySmartFifthTractor tractor)
        {
            SmartFifthController controller = instance;
            return controller != null && tractor != null && (controller.rigs.ContainsKey(tractor.entityId) || (controller.transition != HitchTransition.None && controller.transitionTractor == tractor));
        }
        internal static bool CanReleaseFromEntityMenu(EntitySmartFifthTractor tractor, Entity player)
        {
            if (tractor == null || player == null)
                return false;

            // The player may release the rig only when nobody is driving the tractor or when the
            // player is its driver.
            Entity attachedDriver = tractor.AttachedMainEntity;
            return (attachedDriver == null || attachedDriver == player) && CanReleaseFromMenu(tractor);
        }
        /// <summary>
        /// Release needs no transition running anywhere, a rig this side has authority over, and
        /// horizontal speed of at most 1.0.
        /// </summary>
        internal static bool CanReleaseFromMenu(EntitySmartFifthTractor tractor)
        {
            SmartFifthController controller = instance;
            if (controller == null || tractor == null || controller.transition != HitchTransition.None)
                return false;
            CoupledRig rig;
            // A tractor with no rig entry, or whose rig is not owned by this side, cannot be
            // released from here.
            if (!controller.rigs.TryGetValue(tractor.entityId, out rig) || !rig.AuthorityOwned)
                return false;
            return tractor.vehicleRB != null && HorizontalSpeed(tractor.vehicleRB) <= DetachMaximumSpeed;
        }
        internal static void ReleaseFromMenu(EntitySmartFifthTractor tractor)
        {
            SmartFifthController controller = instance;
            // Rechecks the conditions because the menu action can run after they have changed.
            if (controller == null || !CanReleaseFromMenu(tractor))
                return;
            CoupledRig rig;
            if (!controller.rigs.TryGetValue(tractor.entityId, out rig))
                return;
            Debug.Log("[SELREFEN Roadmaster] Release requested from the vehicle menu for tractor " + tractor.entityId);
            // Starts the timed releasing transition for the tractor and the rig's trailer rather
            // than uncoupling on the spot.
            controller.BeginHitchTransition(HitchTransition.Releasing, tractor, rig.Trailer);
        }
        /// <summary>
        /// Depth-first search that checks the root first, then each child in order, and returns the
        /// first transform whose name matches exactly.
        /// </summary>
        private static Transform FindTransformNamed(Transform root, string name)
        {
            if (root == null)
                return null;
            if (root.name == name)
                return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindTransformNamed(root.GetChild(i), name);
                if (found != null)
                    return found;
            }
            return null;
        }
        /// <summary>
        /// Switches each trailer's damaged and broken child models on or off from its health,
        /// changing objects only when the state changes.
        /// </summary>
        private void UpdateTrailerDamageStates()
        {
            if (trailerDamageDisabled || trailers == null)
                return;
            try
            {
                for (int i = 0; i < trailers.Length; i++)
                {
                    EntitySmartFifthTrailer candidate = trailers[i];
                    if (candidate == null || candidate.vehicle == null)
                        continue;
                    DamageStateSet slot;
                    // The cached slot is rebuilt when a different entity object now holds the same
                    // entity id.
                    if (!trailerDamage.TryGetValue(candidate.entityId, out slot) || slot.Trailer != candidate)
                    {
                        Transform modelRoot = candidate.ModelTransform;
                        if (modelRoot == null)
                            continue;
                        Transform damagedTransform = FindTransformNamed(modelRoot, "p_damaged");
                        Transform brokenTransform = FindTransformNamed(modelRoot, "p_broken");
                        slot = new DamageStateSet { Trailer = candidate, Damaged = damagedTransform == null ? null : damagedTransform.gameObject, Broken = brokenTransform == null ? null : brokenTransform.gameObject };
                        trailerDamage[candidate.entityId] = slot;
                    }
                    // Trailers without both the p_damaged and p_broken children are left alone.
                    if (slot.Damaged == null || slot.Broken == null)
                        continue;
                    float health = candidate.vehicle.GetHealthPercent();
                    // Health at or below 0 gives broken (2), at or below 0.25 gives damaged (1),
                    // and anything else intact (0). Example: 20% health gives state 1, so the
                    // damaged model shows and the broken model stays hidden.
                    int state = health <= 0f ? 2 : health <= 0.25f ? 1 : 0;
                    if (state == slot.LastState)
                        continue;
                    slot.LastState = state;
                    // The damaged model also stays visible in the broken state, with the broken
                    // model shown on top of it.
                    slot.Damaged.SetActive(state >= 1);
                    slot.Broken.SetActive(state == 2);
                    Debug.Log("[SELREFEN Roadmaster] Trailer " + candidate.entityId + " damage state " + (state == 2 ? "BROKEN" : state == 1 ? "DAMAGED" : "intact") + " at " + (health * 100f).ToString("F0") + "% health");
                }
            }
            catch (Exception ex)
            {
                trailerDamageDisabled = true;
                Debug.LogWarning("[SELREFEN Roadmaster] Trailer damage states disabled after " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        /// <summary>
        /// Each tick, works out lamp levels for coupled trailers and for every tractor, updates
        /// gauges, needles and exhaust, then pushes all levels to materials and lights.
        /// </summary>
        private void UpdateTrailerLamps()
        {
            if (trailerLampsDisabled)
                return;
            try
            {
                // Every trailer set is reset to dark first, so a trailer that has left its rig
                // goes dark instead of keeping its last levels.
                foreach (TrailerLampSet slot in trailerLamps.Values)
                {
                    slot.PendingRed = 0f;
                    slot.PendingAmber = 0f;
                    slot.PendingWhite = 0f;
                    slot.PendingBraking = false;
                    slot.PendingReversing = false;
                }
                foreach (CoupledRig rig in rigs.Values)
                {
                    EntitySmartFifthTrailer trailer = rig.Trailer;
                    // Only rigs whose trailer reports HasSmartFifthPair drive trailer lamps.
                    if (trailer == null || !trailer.HasSmartFifthPair)
                        continue;
                    TrailerLampSet set = ResolveTrailerLamps(trailer);
                    if (set == null)
                        continue;
                    bool running = rig.Tractor != null && rig.Tractor.IsHeadlightOn;
                    bool braking;
                    bool reversing;
                    EvaluateLampIntent(rig.Tractor, out braking, out reversing);
                    // Braking overrides running lights and sets the red lamps to 1.0; with lights
                    // on and no braking they sit at 0.68.
                    set.PendingRed = braking ? LampBrakeLevel : (running ? LampRunningLevel : 0f);
                    set.PendingAmber = running ? AmberRunningLevel : 0f;
                    // On trailers the white lamps only serve as reverse lamps, unlike on tractors
                    // where they follow the headlights.
                    set.PendingWhite = reversing ? ReverseLampLevel : 0f;
                    set.PendingBraking = braking;
                    set.PendingReversing = reversing;
                }
                foreach (TrailerLampSet tractorSet in tractorLamps.Values)
                {
                    tractorSet.PendingRed = 0f;
                    tractorSet.PendingAmber = 0f;
                    tractorSet.PendingWhite = 0f;
                }
                if (tractors != null)
                for (int i = 0; i < tractors.Length; i++)
                {
                    EntitySmartFifthTractor tractor = tractors[i];
                    if (tractor == null)
                        continue;
                    TrailerLampSet set = ResolveTractorLamps(tractor);
                    if (set == null)
                        continue;
                    bool running = tractor.IsHeadlightOn;
                    int state = running ? 1 : 0;
                    // LastHeadlightState limits the log line to headlight changes rather than
                    // every tick.
                    if (state != set.LastHeadlightState)
                    {
                        set.LastHeadlightState = state;
                        Debug.Log("[SELREFEN Roadmaster] Tractor " + tractor.entityId + " headlights " + (running ? "ON" : "OFF") + ": white " + (running ? HeadlampLevel : 0f).ToString("F2") + ", red " + (running ? LampRunningLevel : 0f).ToString("F2") + ", amber " + (running ? AmberRunningLevel : 0f).ToString("F2"));
                    }
                    bool braking;
                    bool reversing;
                    EvaluateLampIntent(tractor, out braking, out reversing);
                    set.PendingGauge = running ? 1f : 0f;
                    UpdateNeedles(tractor, set, braking);
                    set.PendingRed = braking ? LampBrakeLevel : (running ? LampRunningLevel : 0f);
                    set.PendingAmber = running ? AmberRunningLevel : 0f;
                    set.PendingWhite = running ? HeadlampLevel : 0f;
                    set.PendingReverse = reversing ? ReverseLampLevel : 0f;
                    set.PendingBraking = braking;
                    if (reversing != set.PendingReversing)
                        Debug.Log("[SELREFEN Roadmaster] Tractor " + tractor.entityId + " reverse " + (reversing ? "ON" : "OFF") + ": lens " + set.PendingReverse.ToString("F2") + ", flood " + (reversing ? "on" : "off"));
                    set.PendingReversing = reversing;
                    UpdateExhaust(tractor, set);
                }
                // Levels are applied only after every pending value is set, so no set shows a
                // half-updated mix.
                ApplyTrailerLampLevels();
                ApplyLampLevels(tractorLamps);
                ApplyRearLights(trailerLamps);
                ApplyRearLights(tractorLamps);
            }
            catch (Exception ex)
            {
                trailerLampsDisabled = true;
                Debug.LogWarning("[SELREFEN Roadmaster] Trailer lamp driving disabled after " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        /// <summary>
        /// Works out brake and reverse lamp states from throttle, brake input and horizontal
        /// velocity along the tractor's forward axis.
        /// </summary>
        private static void EvaluateLampIntent(EntitySmartFifthTractor tractor, out bool braking, out bool reversing)
        {
            braking = false;
            reversing = false;
            if (tractor == null || tractor.movementInput == null)
                return;
            float moveForward = tractor.movementInput.moveForward;
            float speed = 0f;
            float forward = 0f;
            Rigidbody body = tractor.vehicleRB;
            if (body != null)
            {
                Vector3 velocity = Vector3.ProjectOnPlane(body.velocity, Vector3.up);
                speed = velocity.magnitude;
                forward = Vector3.Dot(velocity, body.transform.forward);
            }
            // Reverse shows when the throttle is pulled back and forward speed is under 0.5, which
            // covers standing still and rolling backwards.
            reversing = moveForward < -0.05f && forward < 0.5f;
            bool brakeInput = tractor.movementInput.jump;
            // Throttle against the direction of travel at more than 0.75 speed also counts as
            // braking. Example: rolling forward at 3 with full reverse throttle lights the brake
            // lamps but not reverse; once forward speed drops below 0.5 the reverse lamps light
            // instead, and the brake lamps go dark once speed is also at or below 0.75.
            bool reverseBraking = speed > 0.75f && ((forward > 0.5f && moveForward < -0.05f) || (forward < -0.5f && moveForward > 0.05f));
            braking = brakeInput || reverseBraking;
        }
        private const string GaugeMaterialPrefix = "BW_Int_Gauge";
        private const float NeedleSlew = 3.5f;
        private const float SpeedoMaxMph = 100f;
        private const float TachMaxRpm = 2500f;
        private bool trailerLampsDisabled;
        /// <summary>
        /// Property names read from the vehicle's DynamicProperties by TryProp and ReadSpeedSteer;
        /// the log line about no bwRoad* properties refers to this group.
        /// </summary>
        private const string PropSteerSide = "bwRoadSteerSideStiffness";
        private const string PropDriveSide = "bwRoadDriveSideStiffness";
        private const string PropForward = "bwRoadForwardStiffness";
        private const string PropComY = "bwRoadCenterOfMassY";
        private const string PropSubsteps = "bwRoadSubsteps";
        private const string PropAntiRoll = "bwRoadAntiRoll";
        private const string PropSteerAtSpeed = "bwRoadSteerAtSpeed";
        /// <summary>
        /// These static flags are set to true on a feature's first exception, so each affects every
        /// tractor.
        /// </summary>
        private static bool speedSteerOff;
        private static bool gamepadDisabled;
        private const float PoseSendInterval = 0.05f;
        private float nextPoseSendAt;
        private float poseProbeAt;
        private bool poseProbeDisabled;
        private float nextLiveryAt;
        private const float RemoteFollowerEase = 8f;
        private const float RemoteFollowerMaxJump = 3f;
        private const float StalePairSeconds = 15f;
        private const float RestoreMaximumGap = 3f;
        private const float HoseRadius = 0.014f;
        private const float HoseStartBehindHand = 0.035f;
        private const float HoseEndAheadOfHand = 0.065f;
        private const float HoseCheckTolerance = 0.04f;
        private const float LandingGearPostMinHeight = 0.30f;
        private bool hoseRigsDisabled;
        private static bool landingGearPostsDisabled;
        private bool trailerDamageDisabled;
    }
}

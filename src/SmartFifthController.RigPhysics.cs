/*
 * Steers the physics of a coupled tractor and trailer pair, called a rig, and of a standalone
 * tractor. Per-tick methods read player input, set trailer brakes, damp trailer yaw, transfer
 * velocity at the hitch, add propulsion and centre roll. They share state through CoupledRig
 * fields: ApplyBrakeRelayAndStability stores LastThrottle, LastTurbo and LastServiceBrake, and
 * ApplyCoupledRigPropulsion reads them back, so it should run after the brake relay in the same
 * tick. Solver and wheel tuning save the original values on the rig when they are applied, and the
 * restore methods write those values back. The Prepare and Restore helpers adjust each vehicle
 * around the vanilla vehicle physics pass.
 */
using UnityEngine;

namespace SelriTo.SmartFifth
{
    internal sealed partial class SmartFifthController : MonoBehaviour
    {
        /// <summary>
        /// Logs at most once per interval, timed with real time. The interval is
        /// RigTelemetryIntervalSeconds while the tractor moves, is throttled or is braking, and
        /// RigIdleTelemetryIntervalSeconds otherwise.
        /// </summary>
        private static void LogStandaloneRoadmasterTelemetry(StandaloneRoadmasterState state)
        {
            if (Time.realtimeSinceStartup < state.NextTelemetryAt)
            {
                return;
            }

            EntitySmartFifthTractor tractor = state.Tractor;
            float speed = HorizontalSpeed(tractor.vehicleRB);
            // Counts as moving above 0.25 m/s of planar speed, above 5% throttle either way, or
            // while the service brake is on, so a stopped rig with throttle held still logs at the
            // fast rate.
            bool moving = speed > 0.25f || Mathf.Abs(state.LastThrottle) > 0.05f || state.LastServiceBrake;
            // The next log time is set before the message is built, so a throw while formatting
            // does not cause a retry on every later call.
            state.NextTelemetryAt = Time.realtimeSinceStartup + (moving ? RigTelemetryIntervalSeconds : RigIdleTelemetryIntervalSeconds);

            // With no movement input, zero steering is reported rather than the log being skipped.
            float steeringInput = tractor.movementInput == null ? 0f : tractor.movementInput.moveStrafe;
            Debug.Log("[SELREFEN Roadmaster Bobtail Telemetry] profile=standalone, tractor=" + speed.ToString("0.00") +
                " m/s, throttle=" + state.LastThrottle.ToString("0.00") +
                ", turbo=" + state.LastTurbo +
                ", serviceBrake=" + state.LastServiceBrake +
                ", requestedAccel=" + state.LastRequestedAcceleration.ToString("0.00") + " m/s2" +
                ", appliedAccel=" + state.LastAppliedAcceleration.ToString("0.00") + " m/s2" +
                ", groundedDrive=" + state.LastGroundedDrivenWheels + "/" + state.DrivenWheelCount +
                ", tractionLimited=" + state.LastTractionLimited +
                ", launchCorrection=" + state.LastLaunchVelocityCorrection.ToString("0.000") + " m/s" +
                ", steeringInput=" + steeringInput.ToString("0.00") +
                ", frontSteerAngle=" + AverageFrontSteerAngle(tractor).ToString("0.0") + " deg" +
                ", tractorRoll=" + state.LastRollDegrees.ToString("0.0") + " deg" +
                ", tractorRollRate=" + state.LastRollRate.ToString("0.00") + " rad/s.");
        }

        /// <summary>
        /// Runs only for a local, paired trailer that is in a rig and has a rigidbody. It makes the
        /// body dynamic, releases the brakes, drops the landing-gear support and wakes the body so
        /// the trailer can roll behind the tractor.
        /// </summary>
        internal static void ReleaseCoupledTrailerRollingState(EntityVehicle vehicle)
        {
            EntitySmartFifthTrailer trailer = vehicle as EntitySmartFifthTrailer;
            if (trailer == null || !trailer.HasSmartFifthPair || !InRig(trailer) ||
                trailer.vehicleRB == null || trailer.isEntityRemote)
            {
                return;
            }

            trailer.RBActive = true;
            trailer.vehicleRB.isKinematic = false;
            // The brakes go to zero through the shared helper so all trailer wheels are released
            // together.
            SetTrailerBrakeTorque(trailer, 0f);

            // Disable the landing gear support collider while the trailer rolls on its wheels.
            SetNamedObject(trailer.vehicleRB.transform, "LandingGearSupportCollider", false);
            // WakeUp is called so a sleeping body starts simulating on the next step instead of
            // staying parked with its new settings.
            trailer.vehicleRB.WakeUp();
        }

        /// <summary>
        /// The same local, paired, in-rig filter as the rolling release applies, but the rigidbody
        /// is not checked because only vehicle fields are written here.
        /// </summary>
        internal static void PrepareCoupledTrailerForVanillaPhysics(EntityVehicle vehicle)
        {
            EntitySmartFifthTrailer trailer = vehicle as EntitySmartFifthTrailer;
            if (trailer == null || !trailer.HasSmartFifthPair || !InRig(trailer) ||
                trailer.isEntityRemote)
            {
                return;
            }

            // Raise the trailer's velocity caps and clear brake, motor and no-driver idle timers
            // before the vanilla physics pass.
            if (trailer.vehicle != null)
            {
                // All four caps are set to the same ceiling, so forward, reverse and turbo limits
                // cannot hold the trailer below the tractor's speed.
                trailer.vehicle.VelocityMaxForward = CoupledTrailerVelocityCeiling;
                trailer.vehicle.VelocityMaxBackward = CoupledTrailerVelocityCeiling;
                trailer.vehicle.VelocityMaxTurboForward = CoupledTrailerVelocityCeiling;
                trailer.vehicle.VelocityMaxTurboBackward = CoupledTrailerVelocityCeiling;
            }
            trailer.velocityMax = CoupledTrailerVelocityCeiling;
            trailer.wheelBrakes = 0f;
            trailer.brakeTorque = 0f;
            trailer.motorTorque = 0f;
            trailer.wheelMotor = 0f;
            // Clearing both no-driver timers keeps the vanilla no-driver logic from treating the
            // towed trailer as an abandoned vehicle that is due to settle.
            trailer.RBNoDriverGndTime = 0f;
            trailer.RBNoDriverSleepTime = 0f;
            trailer.IsEngineRunning = false;
        }

        /// <summary>
        /// Scales the tractor's four motor torques for a loaded rig. Speed and the time the
        /// throttle has been held in one direction both move the multiplier from the launch value
        /// toward the rig's load factor. It returns without changes when no rig is registered under
        /// the tractor's entityId.
        /// </summary>
        internal static void PrepareCoupledTractorForVanillaPhysics(EntitySmartFifthTractor tractor)
        {
            if (tractor == null || tractor.vehicle == null || instance == null)
            {
                return;
            }

            CoupledRig rig;
            if (!instance.rigs.TryGetValue(tractor.entityId, out rig))
            {
                return;
            }

            // The load factor is floored at 1 so a rig lighter than expected never reduces torque
            // below the launch-to-normal blend.
            float factor = Mathf.Max(rig.LoadFactor, 1f);
            float speed = HorizontalSpeed(tractor.vehicleRB);
            // For example, speed at or below 0.5 m/s gives 0, and speed at
            // LoadedPowerFullBlendSpeed or above gives 1.
            float launchWeight = Mathf.InverseLerp(0.5f, LoadedPowerFullBlendSpeed, speed);
            float throttle = tractor.movementInput == null ? 0f : tractor.movementInput.moveForward;
            // Throttle inside plus or minus 0.05 counts as no intent, which filters stick noise.
            int directionSign = throttle > 0.05f ? 1 : (throttle < -0.05f ? -1 : 0);
            // Releasing the throttle resets the intent timer, and reversing direction restarts it,
            // so each new launch ramps from the launch multiplier again.
            if (directionSign == 0)
            {
                rig.DriveIntentSign = 0;
                rig.DriveIntentStartedAt = 0f;
            }
            else if (directionSign != rig.DriveIntentSign)
            {
                rig.DriveIntentSign = directionSign;
                rig.DriveIntentStartedAt = Time.realtimeSinceStartup;
            }

            // This is the fraction, from 0 to 1, of LoadedTorqueRampSeconds spent holding the
            // current direction. For example, half the ramp time gives 0.5.
            float intentAge = directionSign == 0
                ? 0f
                : Mathf.InverseLerp(0f, LoadedTorqueRampSeconds, Time.realtimeSinceStartup - rig.DriveIntentStartedAt);

            // Engage the loaded-rig torque gain from a committed launch-intent timer as well as
            // from speed.
            float launchDemand = Mathf.Max(launchWeight, intentAge);
            // Example: with factor 2 and launchDemand 0.5, forward gives halfway between
            // LoadedForwardLaunchMultiplier and 2. Reverse uses LoadedReverseLaunchMultiplier as
            // the start point.
            float onsetMultiplier = Mathf.Lerp(
                directionSign < 0 ? LoadedReverseLaunchMultiplier : LoadedForwardLaunchMultiplier,
                factor,
                launchDemand);
            // The bases are floored at 1 so a zero configured torque still produces a usable value
            // after scaling.
            float forwardBase = Mathf.Max(tractor.vehicle.MotorTorqueForward, 1f);
            float backwardBase = Mathf.Max(tractor.vehicle.MotorTorqueBackward, 1f);
            // Turbo torque is at least the normal torque times LoadedTurboTorqueMultiplier, so
            // turbo never ends up weaker than the scaled normal drive.
            float turboForwardBase = Mathf.Max(
                tractor.vehicle.MotorTorqueTurboForward,
                forwardBase * LoadedTurboTorqueMultiplier);
            float turboBackwardBase = Mathf.Max(
                tractor.vehicle.MotorTorqueTurboBackward,
                backwardBase * LoadedTurboTorqueMultiplier);
            tractor.vehicle.MotorTorqueForward = forwardBase * onsetMultiplier;
            tractor.vehicle.MotorTorqueBackward = backwardBase * onsetMultiplier;
            tractor.vehicle.MotorTorqueTurboForward = turboForwardBase * onsetMultiplier;
            tractor.vehicle.MotorTorqueTurboBackward = turboBackwardBase * onsetMultiplier;
        }

        /// <summary>
        /// Writes a velocity and spin captured by the caller back onto the trailer body. This
        /// happens only when the trailer still owns that same rigidbody, so the values are never
        /// applied to a replaced body.
        /// </summary>
        internal static void RestoreCoupledTrailerPassiveVelocity(EntityVehicle vehicle,
            Rigidbody capturedBody, Vector3 velocity, Vector3 angularVelocity)
        {
            EntitySmartFifthTrailer trailer = vehicle as EntitySmartFifthTrailer;
            if (trailer == null || !trailer.HasSmartFifthPair || !InRig(trailer) ||
                trailer.vehicleRB == null || trailer.vehicleRB != capturedBody || trailer.isEntityRemote)
            {
                return;
            }

            // The body is reactivated, the no-driver timers are cleared and kinematic mode is
            // turned off before the velocity is assigned, because a kinematic body would not keep
            // it.
            trailer.RBActive = true;
            trailer.RBNoDriverGndTime = 0f;
            trailer.RBNoDriverSleepTime = 0f;
            trailer.vehicleRB.isKinematic = false;
            trailer.vehicleRB.velocity = velocity;
            trailer.vehicleRB.angularVelocity = angularVelocity;
            trailer.vehicleRB.WakeUp();
        }

        /// <summary>
        /// Stops the trailer's own powertrain: the engine flag, both torque fields, and the running
        /// state and sounds of each motor engine. A null trailer or null motors array simply ends
        /// early.
        /// </summary>
        private static void SilencePassiveTrailerPowertrain(EntitySmartFifthTrailer trailer)
        {
            if (trailer == null)
            {
                return;
            }
            trailer.IsEngineRunning = false;
            trailer.motorTorque = 0f;
            trailer.wheelMotor = 0f;
            if (trailer.motors == null)
            {
                return;
            }
            for (int i = 0; i < trailer.motors.Length; i++)
            {
                EntityVehicle.Motor motor = trailer.motors[i];
                if (motor != null && motor.engine != null)
                {
                    motor.engine.isRunning = false;
                    motor.engine.stopEngineSounds();
                }
            }
        }

        /// <summary>
        /// Writes three diagnostic lines: how many trailer wheels have colliders, the highest brake
        /// torque among them, and whether the landing support object is active in the hierarchy.
        /// The count and brake stay 0 when the trailer or its wheels are missing.
        /// </summary>
        private static void LogCoupledRollingState(EntitySmartFifthTrailer trailer)
        {
            int count = 0;
            float brake = 0f;
            if (trailer != null && trailer.wheels != null)
            {
                for (int i = 0; i < trailer.wheels.Length; i++)
                {
                    EntityVehicle.Wheel wheel = trailer.wheels[i];
                    if (wheel == null || wheel.wheelC == null)
                    {
                        continue;
                    }
                    count++;
                    brake = Mathf.Max(brake, wheel.wheelC.brakeTorque);
                }
            }
            Transform support = trailer == null || trailer.vehicleRB == null
                ? null : FindDescendant(trailer.vehicleRB.transform, "LandingGearSupportCollider");
            Debug.Log("[SELREFEN Roadmaster] Coupled rolling state armed: " + count +
                " wheels, max brake torque " + brake.ToString("0.0") +
                ", landing support active " + (support != null && support.gameObject.activeInHierarchy) + ".");

            Debug.Log("[SELREFEN Roadmaster] Coupled tow velocity controller armed at " +
                CoupledTrailerVelocityCeiling.ToString("0.0") +
                " m/s; trailer motor torque remains zero.");
            Debug.Log("[SELREFEN Roadmaster] Passive trailer physics armed: vanilla wheel/model synchronization retained, artificial no-driver damping restored after each physics pass, and trailer engine loops silenced.");
        }

        /// <summary>
        /// Turns driver input into trailer brake torque and yaw stabilisation, and records the
        /// input on the rig for propulsion and telemetry. It returns before recording anything if
        /// either body is missing.
        /// </summary>
        private static void ApplyBrakeRelayAndStability(CoupledRig rig)
        {
            EntitySmartFifthTractor tractor = rig.Tractor;
            EntitySmartFifthTrailer trailer = rig.Trailer;
            Rigidbody tractorBody = tractor.vehicleRB;
            Rigidbody trailerBody = trailer.vehicleRB;
            if (tractorBody == null || trailerBody == null)
            {
                return;
            }

            Vector3 motion = Vector3.ProjectOnPlane(tractorBody.velocity, Vector3.up);
            float speed = motion.magnitude;
            float forwardVelocity = Vector3.Dot(motion, tractorBody.transform.forward);
            float throttle = tractor.movementInput == null ? 0f : tractor.movementInput.moveForward;
            bool turbo = tractor.movementInput != null && tractor.movementInput.running;
            // Throttle opposite the direction of travel brakes instead of driving. For example,
            // moving forward at 5 m/s with throttle -1 brakes, but below 0.75 m/s of planar speed
            // the same input is treated as a reverse request.
            bool commandedReverseBrake =
                speed > 0.75f && ((forwardVelocity > 0.5f && throttle < -0.05f) ||
                                  (forwardVelocity < -0.5f && throttle > 0.05f));
            bool brake = commandedReverseBrake || (tractor.movementInput != null && tractor.movementInput.jump);
            float angle = SignedPlanarYaw(tractorBody.transform.forward, trailerBody.transform.forward);
            float absoluteAngle = Mathf.Abs(angle);
            // Only the brake input sets ServiceBrakeTorque. Otherwise the trailer brake is zero,
            // unless the jackknife floor below applies.
            float serviceBrake = brake ? ServiceBrakeTorque : 0f;
            bool reverseRequested = throttle < -0.05f;

            // Hold a non-zero brake floor above the jackknife angle, unless the player is reversing.
            if (absoluteAngle >= JackknifeStartDegrees && !reverseRequested)
            {
                serviceBrake = Mathf.Max(serviceBrake, JackknifeBrakeTorque);
            }

            SetTrailerBrakeTorque(trailer, serviceBrake);
            rig.LastServiceBrake = brake;
            rig.LastThrottle = throttle;
            rig.LastTurbo = turbo;

            // Normalised against LoadedTurboForwardSpeed and clamped, so top turbo speed and above
            // get the full high-speed damping.
            float speedNormal = Mathf.Clamp01(speed / LoadedTurboForwardSpeed);

            Vector3 angularDelta = trailerBody.angularVelocity - tractorBody.angularVelocity;
            float relativeYawRate = Vector3.Dot(angularDelta, Vector3.up);
            rig.LastRelativeYawRate = relativeYawRate;
            rig.LastYawDampingApplied = false;

            float steeringInput = tractor.movementInput == null ? 0f : tractor.movementInput.moveStrafe;
            bool intentionalSteering = Mathf.Abs(steeringInput) > SteeringIntentDeadband;
            // Yaw counts as divergent when the articulation angle and the relative yaw rate share
            // a sign, meaning the angle is growing, and the angle is above
            // YawDampingMinimumArticulation.
            bool divergentYaw = absoluteAngle > YawDampingMinimumArticulation && angle * relativeYawRate > 0f;
            rig.LastSteeringInput = steeringInput;
            rig.LastIntentionalSteering = intentionalSteering;
            rig.LastYawDiverging = divergentYaw;

            // Keep dampening deliberately modest.
            float dampingTorque = Mathf.Lerp(YawDampingLowSpeed, YawDampingHighSpeed, speedNormal) *
                (reverseRequested ? 0.45f : 1f);
            // Damping applies only when the driver is not steering, to avoid resisting intended
            // turns. Only the yaw rate above the deadband is damped: with a 0.2 rad/s deadband, a
            // 0.5 rad/s rate damps 0.3 rad/s times dampingTorque.
            if (!intentionalSteering && divergentYaw && Mathf.Abs(relativeYawRate) > YawDampingDeadband)
            {
                float yawOverSoftLimit = Mathf.Sign(relativeYawRate) * (Mathf.Abs(relativeYawRate) - YawDampingDeadband);
                Vector3 correction = -Vector3.up * yawOverSoftLimit * dampingTorque;
                // Equal and opposite torques keep the total angular momentum of the pair unchanged
                // while reducing their relative spin.
                trailerBody.AddTorque(correction, ForceMode.Force);
                tractorBody.AddTorque(-correction, ForceMode.Force);
                rig.LastYawDampingApplied = true;
            }

            // Above the jackknife angle, a restoring torque proportional to the angle turns the
            // trailer back toward the tractor's heading. It uses gain 420, or one fifth of that
            // while reversing, and applies whatever the steering input is.
            if (absoluteAngle >= JackknifeStartDegrees)
            {
                trailerBody.AddTorque(Vector3.up * (-angle * (reverseRequested ? 84f : 420f)), ForceMode.Force);
            }
        }

        /// <summary>
        /// Returns (tractor mass + trailer mass) / tractor mass, clamped to the range 1 to 2.5. For
        /// example, 5000 kg plus 2500 kg gives 1.5, and 5000 kg plus 10000 kg gives 3, clamped to
        /// 2.5. It returns 1 when either body is missing.
        /// </summary>
        private static float CalculateLoadFactor(Rigidbody tractorBody, Rigidbody trailerBody)
        {
            if (tractorBody == null || trailerBody == null)
            {
                return 1f;
            }

            // The tractor mass is floored at 1 kg so the division cannot blow up, and a negative
            // trailer mass is treated as 0.
            float tractorMass = Mathf.Max(tractorBody.mass, 1f);
            return Mathf.Clamp((tractorMass + Mathf.Max(trailerBody.mass, 0f)) / tractorMass,
                1f, 2.5f);
        }

        /// <summary>
        /// Stores each body's solver iterations, velocity iterations and interpolation on the rig,
        /// then raises the iterations to at least 12 and 8 and turns interpolation on for both
        /// bodies. The stored values are whatever the bodies hold at this call.
        /// </summary>
        private static void ApplyCoupledSolverTuning(CoupledRig rig)
        {
            if (rig == null || rig.Tractor == null || rig.Trailer == null ||
                rig.Tractor.vehicleRB == null || rig.Trailer.vehicleRB == null)
            {
                return;
            }
            Rigidbody tractorBody = rig.Tractor.vehicleRB;
            Rigidbody trailerBody = rig.Trailer.vehicleRB;
            rig.TractorSolverIterations = tractorBody.solverIterations;
            rig.TractorSolverVelocityIterations = tractorBody.solverVelocityIterations;
            rig.TractorInterpolation = tractorBody.interpolation;
            rig.TrailerSolverIterations = trailerBody.solverIterations;
            rig.TrailerSolverVelocityIterations = trailerBody.solverVelocityIterations;
            rig.TrailerInterpolation = trailerBody.interpolation;
            // This flag lets RestoreCoupledSolverTuning tell whether there is anything to write
            // back.
            rig.SolverTuningCaptured = true;
            tractorBody.solverIterations = Mathf.Max(tractorBody.solverIterations, 12);
            tractorBody.solverVelocityIterations = Mathf.Max(tractorBody.solverVelocityIterations, 8);
            trailerBody.solverIterations = Mathf.Max(trailerBody.solverIterations, 12);
            trailerBody.solverVelocityIterations = Mathf.Max(trailerBody.solverVelocityIterations, 8);
            tractorBody.interpolation = RigidbodyInterpolation.Interpolate;
            trailerBody.interpolation = RigidbodyInterpolation.Interpolate;
        }

        /// <summary>
        /// Writes back the captured solver settings for each body that still exists and clears the
        /// flag, so a second call does nothing.
        /// </summary>
        private static void RestoreCoupledSolverTuning(CoupledRig rig)
        {
            if (rig == null || !rig.SolverTuningCaptured)
            {
                return;
            }
            if (rig.Tractor != null && rig.Tractor.vehicleRB != null)
            {
                rig.Tractor.vehicleRB.solverIterations = rig.TractorSolverIterations;
                rig.Tractor.vehicleRB.solverVelocityIterations = rig.TractorSolverVelocityIterations;
                rig.Tractor.vehicleRB.interpolation = rig.TractorInterpolation;
            }
            if (rig.Trailer != null && rig.Trailer.vehicleRB != null)
            {
                rig.Trailer.vehicleRB.solverIterations = rig.TrailerSolverIterations;
                rig.Trailer.vehicleRB.solverVelocityIterations = rig.TrailerSolverVelocityIterations;
                rig.Trailer.vehicleRB.interpolation = rig.TrailerInterpolation;
            }
            rig.SolverTuningCaptured = false;
        }

        /// <summary>
        /// Raises the friction stiffness on the tractor's wheels and caps the damping on the
        /// trailer's wheels. Each collider is snapshotted before it is changed so
        /// RestoreWheelTuning can undo the change. Stiffness is only ever raised and damping only
        /// ever lowered, so wheels already past a threshold keep their own value.
        /// </summary>
        private static void ApplyCoupledWheelTuning(CoupledRig rig)
        {
            if (rig == null)
            {
                return;
            }
            if (rig.Tractor != null && rig.Tractor.wheels != null)
            {
                // Wheels from index 2 onward are treated as driven wheels, the same rule
                // CountGroundedDrivenWheels uses. Each one adds to rig.DrivenWheelCount.
                for (int i = 2; i < rig.Tractor.wheels.Length; i++)
                {
                    EntityVehicle.Wheel wheel = rig.Tractor.wheels[i];
                    if (wheel == null || wheel.wheelC == null)
                    {
                        continue;
                    }
                    WheelCollider collider = wheel.wheelC;
                    SaveWheelTuning(rig, collider);
                    // WheelFrictionCurve is a struct, so the curve is copied, changed and assigned
                    // back. Changing the copy alone would have no effect.
                    WheelFrictionCurve forward = collider.forwardFriction;
                    forward.stiffness = Mathf.Max(forward.stiffness, CoupledDriveForwardStiffness);
                    collider.forwardFriction = forward;
                    WheelFrictionCurve sideways = collider.sidewaysFriction;
                    sideways.stiffness = Mathf.Max(sideways.stiffness, CoupledDriveSidewaysStiffness);
                    collider.sidewaysFriction = sideways;
                    rig.DrivenWheelCount++;
                }
            }
            if (rig.Tractor != null && rig.Tractor.wheels != null)
            {
                // Indices 0 and 1 are treated as the steering axle and get their own stiffness
                // floors. They are not counted as driven.
                for (int i = 0; i < 2 && i < rig.Tractor.wheels.Length; i++)
                {
                    EntityVehicle.Wheel wheel = rig.Tractor.wheels[i];
                    if (wheel == null || wheel.wheelC == null)
                    {
                        continue;
                    }
                    WheelCollider collider = wheel.wheelC;
                    SaveWheelTuning(rig, collider);
                    WheelFrictionCurve forward = collider.forwardFriction;
                    forward.stiffness = Mathf.Max(forward.stiffness, CoupledSteerForwardStiffness);
                    collider.forwardFriction = forward;
                    WheelFrictionCurve sideways = collider.sidewaysFriction;
                    sideways.stiffness = Mathf.Max(sideways.stiffness, CoupledSteerSidewaysStiffness);
                    collider.sidewaysFriction = sideways;
                }
            }
            if (rig.Trailer != null && rig.Trailer.wheels != null)
            {
                for (int i = 0; i < rig.Trailer.wheels.Length; i++)
                {
                    EntityVehicle.Wheel wheel = rig.Trailer.wheels[i];
                    if (wheel == null || wheel.wheelC == null)
                    {
                        continue;
                    }
                    WheelCollider collider = wheel.wheelC;
                    SaveWheelTuning(rig, collider);

                    // Cap trailer wheel damping at a small rate so the trailer rolls freely.
                    collider.wheelDampingRate = Mathf.Min(collider.wheelDampingRate, CoupledTrailerWheelDampingRate);
                    // This counts trailer wheels that have a collider. Roll centering later
                    // divides the grounded trailer wheels by this count.
                    rig.TrailerWheelCount++;
                }
            }
        }

        /// <summary>
        /// Appends the collider's current forward friction, sideways friction and damping to the
        /// rig's list. It must be called before any of them are changed.
        /// </summary>
        private static void SaveWheelTuning(CoupledRig rig, WheelCollider wheel)
        {
            rig.WheelTuning.Add(new WheelTuningSnapshot
            {
                Wheel = wheel,
                Forward = wheel.forwardFriction,
                Sideways = wheel.sidewaysFriction,
                DampingRate = wheel.wheelDampingRate
            });
        }

        /// <summary>
        /// Writes each snapshot back in list order, skips entries whose collider has been
        /// destroyed, and empties the list so a later apply starts fresh.
        /// </summary>
        private static void RestoreWheelTuning(CoupledRig rig)
        {
            if (rig == null)
            {
                return;
            }
            for (int i = 0; i < rig.WheelTuning.Count; i++)
            {
                WheelTuningSnapshot snapshot = rig.WheelTuning[i];
                if (snapshot == null || snapshot.Wheel == null)
                {
                    continue;
                }
                snapshot.Wheel.forwardFriction = snapshot.Forward;
                snapshot.Wheel.sidewaysFriction = snapshot.Sideways;
                snapshot.Wheel.wheelDampingRate = snapshot.DampingRate;
            }
            rig.WheelTuning.Clear();
        }

        /// <summary>
        /// Pulls the tractor's fifth wheel and the trailer's kingpin toward the same planar
        /// velocity with equal and opposite velocity changes. Any horizontal gap between the two
        /// points adds to the velocity error, which closes the gap. It returns early without
        /// touching the diagnostics if a body or either hitch transform is missing.
        /// </summary>
        private static void ApplyLoadedHitchForceTransfer(CoupledRig rig)
        {
            Rigidbody tractorBody = rig.Tractor.vehicleRB;
            Rigidbody trailerBody = rig.Trailer.vehicleRB;
            if (tractorBody == null || trailerBody == null || rig.FifthWheel == null || rig.Kingpin == null)
            {
                return;
            }

            Vector3 hitchOffset = rig.FifthWheel.position - rig.Kingpin.position;
            rig.LastHitchError = hitchOffset.magnitude;

            Vector3 tractorHitchVelocity =
                tractorBody.GetPointVelocity(rig.FifthWheel.position);
            Vector3 trailerHitchVelocity =
                trailerBody.GetPointVelocity(rig.Kingpin.position);
            // Vertical relative motion is removed, so suspension travel at the hitch does not
            // trigger corrections.
            Vector3 hitchVelocityError = Vector3.ProjectOnPlane(
                tractorHitchVelocity - trailerHitchVelocity, Vector3.up);

            // Add a capped velocity term for any planar hitch separation.
            Vector3 separationError = Vector3.ProjectOnPlane(hitchOffset, Vector3.up);
            const float separationCorrectionFullScale = 2f;
            float separationLength = separationError.magnitude;
            // Only the gap beyond the deadband is corrected, at twice its length in m/s and capped
            // at MaximumHitchRecoveryVelocity. For example, with a 0.1 m deadband, a 0.3 m gap
            // adds 0.4 m/s toward the fifth wheel.
            if (separationLength > HitchPositionDeadband)
            {
                float correctedSeparation = Mathf.Min(
                    (separationLength - HitchPositionDeadband) *
                    separationCorrectionFullScale,
                    MaximumHitchRecoveryVelocity);
                hitchVelocityError += separationError.normalized * correctedSeparation;
            }

            float throttle = rig.Tractor.movementInput == null
                ? 0f
                : rig.Tractor.movementInput.moveForward;

            float combinedSpeed = Mathf.Max(
                HorizontalSpeed(tractorBody), HorizontalSpeed(trailerBody));
            // With throttle applied, blend and deadband move from the launch values toward the
            // steady values as speed goes from HitchLaunchFullStrengthUntilSpeed to
            // HitchSteadyStrengthBySpeed. With no throttle, the steady values apply at once.
            float throttleRestoration =
                Mathf.Abs(throttle) > 0.05f
                    ? Mathf.InverseLerp(HitchLaunchFullStrengthUntilSpeed, HitchSteadyStrengthBySpeed,
                        combinedSpeed)
                    : 1f;
            float transferBlend = Mathf.Lerp(
                HitchLaunchCorrectionBlend, HitchVelocityCorrectionBlend, throttleRestoration);
            float transferDeadband = Mathf.Lerp(
                HitchLaunchVelocityDeadband, HitchVelocityDeadband, throttleRestoration);
            // At or above HitchManualCorrectionCutoffSpeed, with the gap inside
            // HitchManualRecoveryError, no correction is applied at all and the joint is left to
            // hold the hitch.
            bool springNeutral = combinedSpeed >= HitchManualCorrectionCutoffSpeed &&
                separationLength <= HitchManualRecoveryError;
            rig.LastTransferBlend = springNeutral ? 0f : transferBlend;
            rig.LastTransferDeadband = transferDeadband;
            rig.LastHitchCorrectionApplied = false;
            if (springNeutral)
            {
                trailerBody.WakeUp();
                return;
            }

            float velocityErrorLength = hitchVelocityError.magnitude;
            // Errors inside the deadband are ignored, and larger errors have the deadband
            // subtracted, so the correction starts from zero rather than jumping.
            if (velocityErrorLength <= transferDeadband)
            {
                trailerBody.WakeUp();
                return;
            }

            hitchVelocityError = hitchVelocityError.normalized *
                (velocityErrorLength - transferDeadband);

            float tractorMass = Mathf.Max(tractorBody.mass, 1f);
            float trailerMass = Mathf.Max(trailerBody.mass, 1f);
            // Dividing by the sum of inverse masses makes the impulse remove exactly transferBlend
            // of the excess relative velocity. For example, with 5000 kg and 10000 kg, a 1 m/s
            // error and blend 0.5, the impulse is about 1667: the tractor loses 0.333 m/s and the
            // trailer gains 0.167 m/s, 0.5 m/s less relative speed.
            float inverseMass = 1f / tractorMass + 1f / trailerMass;
            Vector3 linearImpulse =
                hitchVelocityError * (transferBlend / inverseMass);

            // Conserve the coupled pair momentum with equal and opposite impulses.
            tractorBody.velocity -= linearImpulse / tractorMass;
            trailerBody.velocity += linearImpulse / trailerMass;
            rig.LastHitchCorrectionApplied = true;

            trailerBody.WakeUp();
        }

        /// <summary>
        /// Drives the rig as one mass along the tractor's planar heading. Both bodies get the same
        /// velocity change, so propulsion never stretches or compresses the hitch. It relies on
        /// LastThrottle, LastTurbo and LastServiceBrake set earlier in the tick by
        /// ApplyBrakeRelayAndStability.
        /// </summary>
        private static void ApplyCoupledRigPropulsion(CoupledRig rig)
        {
            Rigidbody tractorBody = rig.Tractor.vehicleRB;
            Rigidbody trailerBody = rig.Trailer.vehicleRB;
            if (tractorBody == null || trailerBody == null)
            {
                return;
            }

            Vector3 forwardAxis = Vector3.ProjectOnPlane(tractorBody.transform.forward, Vector3.up).normalized;
            // If the tractor points nearly straight up or down, the projected axis is near zero
            // and normalizes to a zero vector, so no direction exists to push along.
            if (forwardAxis.sqrMagnitude < 0.99f)
            {
                return;
            }

            // Model the rig as one point mass and add an identical velocity change to both bodies.
            float tractorMass = Mathf.Max(tractorBody.mass, 1f);
            float trailerMass = Mathf.Max(trailerBody.mass, 1f);
            float combinedMass = tractorMass + trailerMass;
            float tractorLongitudinalSpeed = Vector3.Dot(tractorBody.velocity, forwardAxis);
            float trailerLongitudinalSpeed = Vector3.Dot(trailerBody.velocity, forwardAxis);
            // This is the mass-weighted speed along the heading, the speed of the pair's centre of
            // mass.
            float coupledLongitudinalSpeed =
                (tractorLongitudinalSpeed * tractorMass + trailerLongitudinalSpeed * trailerMass) /
                combinedMass;
            // The 1 ms floor keeps the acceleration estimate and the per-step velocity increments
            // finite if the fixed step is zero.
            float stepTime = Mathf.Max(Time.fixedDeltaTime, 0.001f);

            // Diagnostic only.
            rig.LastMeasuredAcceleration = rig.HasRigLongitudinalSample
                ? (coupledLongitudinalSpeed - rig.LastRigLongitudinalSpeed) / stepTime
                : 0f;
            rig.LastRigLongitudinalSpeed = coupledLongitudinalSpeed;
            rig.HasRigLongitudinalSample = true;

            // The diagnostics are cleared before the early return, so telemetry shows zero drive
            // while the rig coasts or brakes.
            float throttle = rig.LastThrottle;
            rig.LastRequestedAcceleration = 0f;
            rig.LastAppliedAcceleration = 0f;
            rig.LastPropulsionForce = 0f;
            rig.LastLaunchVelocityCorrection = 0f;
            rig.LastTractionLimited = false;
            rig.LastGroundedDrivenWheels = CountGroundedDrivenWheels(rig);
            if (Mathf.Abs(throttle) <= 0.05f || rig.LastServiceBrake)
            {
                rig.PropulsionIntentSign = 0;
                rig.PropulsionIntentStartedAt = 0f;
                return;
            }

            bool reverse = throttle < 0f;
            int intentSign = reverse ? -1 : 1;
            if (intentSign != rig.PropulsionIntentSign)
            {
                rig.PropulsionIntentSign = intentSign;
                rig.PropulsionIntentStartedAt = Time.realtimeSinceStartup;
            }

            // Nested conditional expressions choose between reverse and forward, then between
            // turbo and normal.
            float available = reverse
                ? rig.LastTurbo ? LoadedTurboReverseAcceleration : LoadedNormalReverseAcceleration
                : rig.LastTurbo ? LoadedTurboForwardAcceleration : LoadedNormalForwardAcceleration;
            float target = reverse
                ? rig.LastTurbo ? LoadedTurboReverseSpeed : LoadedNormalReverseSpeed
                : rig.LastTurbo ? LoadedTurboForwardSpeed : LoadedNormalForwardSpeed;
            float directionalSpeed = reverse ? -coupledLongitudinalSpeed : coupledLongitudinalSpeed;
            // Drive fades linearly as the rig nears its target speed. For example, with target 20,
            // speed 18 and a taper range of 5, headroom is 0.4. At or above the target, headroom
            // is 0.
            float headroom = Mathf.Clamp01((target - directionalSpeed) / PropulsionSpeedTaperRange);
            float baseAcceleration = Mathf.Abs(throttle) * available * headroom;
            float tractionFactor;
            // With no driven wheels recorded, or none grounded, a fallback factor is used.
            // Otherwise it scales from MinimumGroundedTractionFactor up to 1 with the grounded
            // share: 2 of 4 grounded gives halfway.
            if (rig.DrivenWheelCount <= 0)
            {
                tractionFactor = UngroundedFallbackTractionFactor;
            }
            else if (rig.LastGroundedDrivenWheels <= 0)
            {
                tractionFactor = UngroundedFallbackTractionFactor;
            }
            else
            {
                tractionFactor = Mathf.Lerp(MinimumGroundedTractionFactor, 1f,
                    (float)rig.LastGroundedDrivenWheels / rig.DrivenWheelCount);
            }
            rig.LastTractionLimited = tractionFactor < 0.999f;
            float acceleration = baseAcceleration * tractionFactor;

            Vector3 coupledDirection = reverse ? -forwardAxis : forwardAxis;
            float incrementalSpeed = acceleration * stepTime;
            float launchCorrection = 0f;
            float intentAge;
            // Below 2 m/s, a launch correction ramps the target speed from 0 to the engagement
            // speed over LaunchEngagementSeconds. It adds only the shortfall, capped at
            // MaximumLaunchVelocityCorrectionPerTick, which gives a start from rest that does not
            // depend on wheel grip.
            if (directionalSpeed < 2f)
            {
                intentAge = Mathf.Max(
                    Time.realtimeSinceStartup - rig.PropulsionIntentStartedAt, 0f);
                float launchTarget = reverse ? ReverseLaunchEngagementSpeed : ForwardLaunchEngagementSpeed;
                launchCorrection = Mathf.Clamp(
                    launchTarget *
                        Mathf.Clamp01(intentAge / LaunchEngagementSeconds) - directionalSpeed,
                    0f, MaximumLaunchVelocityCorrectionPerTick);
            }

            // The larger of the normal increment and the launch correction is used, not their sum,
            // so the launch correction replaces normal acceleration rather than adding to it.
            float velocityDelta = Mathf.Max(incrementalSpeed, launchCorrection);

            // Apply the same velocity change to both bodies.
            Vector3 coupledDelta = coupledDirection * velocityDelta;
            tractorBody.velocity += coupledDelta;
            trailerBody.velocity += coupledDelta;
            tractorBody.WakeUp();
            trailerBody.WakeUp();

            rig.LastRequestedAcceleration = baseAcceleration;
            rig.LastAppliedAcceleration = acceleration;
            // This records acceleration times combined mass. Any launch correction is kept
            // separately in LastLaunchVelocityCorrection.
            rig.LastPropulsionForce = acceleration * combinedMass;
            rig.LastLaunchVelocityCorrection = launchCorrection;
        }

        /// <summary>
        /// Counts grounded tractor wheels from index 2 onward, the same set ApplyCoupledWheelTuning
        /// counts as driven. A missing tractor or wheel array gives 0.
        /// </summary>
        private static int CountGroundedDrivenWheels(CoupledRig rig)
        {
            int count = 0;
            if (rig.Tractor == null || rig.Tractor.wheels == null)
            {
                return count;
            }
            for (int i = 2; i < rig.Tractor.wheels.Length; i++)
            {
                EntityVehicle.Wheel wheel = rig.Tractor.wheels[i];
                if (wheel != null && wheel.wheelC != null && wheel.wheelC.isGrounded)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Finds what fraction of wheels are grounded on each body and passes it to the
        /// roll-centering helper with that body's spring, damper and acceleration limit. The
        /// resulting roll angle and rate are stored on the rig.
        /// </summary>
        private static void ApplyCoupledRollCentering(CoupledRig rig)
        {
            Rigidbody tractorBody = rig.Tractor.vehicleRB;
            Rigidbody trailerBody = rig.Trailer.vehicleRB;
            if (tractorBody == null || trailerBody == null)
            {
                return;
            }

            // A zero recorded wheel count gives a grounded fraction of 0 instead of dividing by
            // zero, and clamping keeps the fraction at 1 or below if the counts disagree.
            float tractorTraction = rig.DrivenWheelCount <= 0
                ? 0f
                : Mathf.Clamp01((float)CountGroundedDrivenWheels(rig) / rig.DrivenWheelCount);
            int trailerGroundedWheels = CountGroundedWheels(rig.Trailer);
            float trailerTraction = rig.TrailerWheelCount <= 0
                ? 0f
                : Mathf.Clamp01((float)trailerGroundedWheels / rig.TrailerWheelCount);

            ApplyBodyRollCentering(tractorBody, TractorRollSpring, TractorRollDamper,
                TractorMaximumRollAcceleration,
                tractorTraction,
                out rig.LastTractorRollDegrees, out rig.LastTractorRollRate);
            ApplyBodyRollCentering(trailerBody, TrailerRollSpring, TrailerRollDamper, TrailerMaximumRollAcceleration, trailerTraction,
                out rig.LastTrailerRollDegrees, out rig.LastTrailerRollRate);
        }
    }
}

/*
 * Holds the per-object state and fixed lookup tables that the rest of the partial
 * SmartFifthController class reads and writes. Instance dictionaries keyed by integer ids map to
 * small mutable record classes: coupled tractor–trailer pairs, lone tractors, lamp and gauge
 * materials, damage visuals, hose lines and claims. Static dictionaries, lists and name tables are
 * shared by every controller instance, while the instance fields belong to one component. The
 * record classes carry no behaviour of their own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace SelriTo.SmartFifth
{
    internal sealed partial class SmartFifthController : MonoBehaviour
    {
        private readonly Dictionary<int, CoupledRig> rigs = new Dictionary<int, CoupledRig>();
        private readonly Dictionary<int, StandaloneRoadmasterState> standaloneRoadmasters = new Dictionary<int, StandaloneRoadmasterState>();
        /// <summary>
        /// Both arrays start empty rather than null, so loops over them run zero times before they
        /// are filled.
        /// </summary>
        private EntitySmartFifthTractor[] tractors = new EntitySmartFifthTractor[0];
        private EntitySmartFifthTrailer[] trailers = new EntitySmartFifthTrailer[0];
        /// <summary>
        /// Starts at -1 instead of the int default of 0.
        /// </summary>
        private int automaticCaptureBlockedTrailerId = -1;

        /// <summary>
        /// One type serves both the trailerLamps and tractorLamps maps, so it carries both a
        /// Trailer and a Tractor reference.
        /// </summary>
        private sealed class TrailerLampSet
        {
            internal EntitySmartFifthTrailer Trailer;
            internal EntitySmartFifthTractor Tractor;
            internal Material Red, Amber, White, Reverse;
            internal float PendingRed, PendingAmber, PendingWhite, PendingReverse;
            /// <summary>
            /// The Last values start at -1, unlike the Pending values, which default to 0, so a
            /// Last value and its Pending partner differ on first use.
            /// </summary>
            internal float LastRed = -1f, LastAmber = -1f, LastWhite = -1f, LastReverse = -1f;
            internal int LastHeadlightState = -1;
            internal Light RedGlow, ReverseFlood;
            internal bool PendingBraking;
            internal bool PendingReversing;
            internal ParticleSystem[] Exhaust;
            internal Material Gauge;
            internal float PendingGauge;
            internal float LastGauge = -1f;
            internal Transform[] Needles;
            internal Quaternion[] NeedleRest;
            internal float[] NeedleShown;
            /// <summary>
            /// These two start at fixed nonzero values, while NeedleShown and the other floats
            /// start at 0 or null.
            /// </summary>
            internal float AirShown = 0.8f;
            internal float TempShown = 0.18f;
        }

        private readonly Dictionary<int, TrailerLampSet> trailerLamps = new Dictionary<int, TrailerLampSet>();
        private readonly Dictionary<int, TrailerLampSet> tractorLamps = new Dictionary<int, TrailerLampSet>();
        private readonly List<int> trailerLampRemovals = new List<int>();
        private readonly Dictionary<int, DamageStateSet> trailerDamage = new Dictionary<int, DamageStateSet>();
        private readonly Dictionary<int, int> clientClaims = new Dictionary<int, int>();
        private readonly Dictionary<int, int> localClaims = new Dictionary<int, int>();
        /// <summary>
        /// Each list holds CoupledRig references, not ids, so the same rig object can also sit in
        /// the rigs map.
        /// </summary>
        private readonly List<CoupledRig> pendingClaims = new List<CoupledRig>();
        private readonly List<CoupledRig> pendingRebuilds = new List<CoupledRig>();
        private static readonly Color LampRedEmissive = new Color(1f, 0.10f, 0.055f);
        private static readonly Color LampAmberEmissive = new Color(1f, 0.45f, 0.05f);
        private static readonly Color LampWhiteEmissive = new Color(0.95f, 0.96f, 1f);
        private int poseProbeEntity = -1;
        private readonly Dictionary<int, float> unpartneredSince = new Dictionary<int, float>();
        private readonly HashSet<int> staleSeen = new HashSet<int>();
        private readonly Dictionary<int, HoseLine[]> hoseRigs = new Dictionary<int, HoseLine[]>();
        private readonly HashSet<int> hoseRigRefused = new HashSet<int>();
        private readonly Dictionary<int, int> hoseRigTrailer = new Dictionary<int, int>();
        private static readonly Color GaugeGlowEmissive = new Color(0.62f, 0.42f, 0.12f);
        /// <summary>
        /// NeedleNames and NeedleSweep each have eight entries in matching order, so index i of one
        /// pairs with index i of the other. The first two entries get 270 and the other six get
        /// 240. Adding a name needs a sweep value at the same index.
        /// </summary>
        private static readonly string[] NeedleNames =
            { "speedo", "tach", "fuel", "air", "oil", "temp", "volts", "turbo" };
        private static readonly float[] NeedleSweep =
            { 270f, 270f, 240f, 240f, 240f, 240f, 240f, 240f };

        /// <summary>
        /// Axles is jagged, so each inner array holds the wheel colliders of one axle and may
        /// differ in length.
        /// </summary>
        private sealed class HandlingState
        {
            public EntitySmartFifthTractor Tractor;
            public float AntiRoll;
            public WheelCollider[][] Axles;
        }

        private sealed class SpeedSteer
        {
            internal float[] Mph, Deg;
            internal float Base;
        }

        /// <summary>
        /// Unlike the instance maps above, these two are static, so one table is shared by every
        /// SmartFifthController in the process.
        /// </summary>
        private static readonly Dictionary<int, HandlingState> handling =
            new Dictionary<int, HandlingState>();
        private static readonly Dictionary<int, SpeedSteer> speedSteer =
            new Dictionary<int, SpeedSteer>();

        /// <summary>
        /// The idle colour is lighter and more transparent (alpha 0.28) than the load colour (alpha
        /// 0.55).
        /// </summary>
        private static readonly Color ExhaustIdleColor = new Color(0.42f, 0.42f, 0.43f, 0.28f);
        private static readonly Color ExhaustLoadColor = new Color(0.18f, 0.18f, 0.19f, 0.55f);

        private sealed class DamageStateSet
        {
            public EntitySmartFifthTrailer Trailer;
            public GameObject Damaged, Broken;
            /// <summary>
            /// Starts at -1 so that it differs from the zero default of an int state.
            /// </summary>
            public int LastState = -1;
        }

        /// <summary>
        /// These static lists outlive any single controller instance.
        /// </summary>
        private static readonly List<EntitySmartFifthTractor> registeredTractors =
            new List<EntitySmartFifthTractor>();
        private static readonly List<EntitySmartFifthTrailer> registeredTrailers =
            new List<EntitySmartFifthTrailer>();
        /// <summary>
        /// Holds fifteen bone names.
        /// </summary>
        private static readonly string[] PoseBones =
        {
            "Head", "Spine2", "Hips", "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg",
            "RightLeg", "RightFoot", "LeftArm", "LeftForeArm", "LeftHand", "RightArm",
            "RightForeArm", "RightHand"
        };

        /// <summary>
        /// HoseNames, TractorHands and TrailerHands each have three entries.
        /// </summary>
        private static readonly string[] HoseNames =
        {
            "rm_hoseconn_air_0", "rm_hoseconn_air_1", "rm_hoseconn_elec_2"
        };

        private static readonly string[] TractorHands =
        {
            "rm_gladhand_0", "rm_gladhand_1", "rm_gladhand_2"
        };
        private static readonly string[] TrailerHands = { "van_gladhand_0", "van_gladhand_1", "van_socket_body" };
        private sealed class HoseLine
        {
            internal Transform Hose, Holder, Pivot, Chord;
            internal Vector3 Start, AuthoredEnd;
            internal Quaternion ChordRest;
            internal float AuthoredLength;
            internal string TrailerHand;
        }

        /// <summary>
        /// None is the first member and so the default value, which means an unset field of this
        /// type reads as None.
        /// </summary>
        private enum HitchTransition
        {
            None,
            Securing,
            Releasing
        }

        /// <summary>
        /// Ties a tractor and trailer to the ConfigurableJoint between them and keeps a record of
        /// the last values seen for throttle, braking, roll, yaw and telemetry. It also keeps each
        /// body's solver iteration counts and interpolation mode, with SolverTuningCaptured marking
        /// whether that copy has been taken.
        /// </summary>
        private sealed class CoupledRig
        {
            internal int TractorEntityId, TrailerEntityId;
            internal EntitySmartFifthTractor Tractor;
            internal EntitySmartFifthTrailer Trailer;
            internal ConfigurableJoint Joint;
            internal bool AuthorityOwned;
            internal Transform FifthWheel, Kingpin;
            internal float BreakawayArmedAt, LoadFactor, NextTelemetryAt;
            internal bool LastServiceBrake;
            internal float LastThrottle;
            internal bool LastTurbo;
            internal float LastHitchError;
            internal float DriveIntentStartedAt;
            internal int DriveIntentSign;
            internal float LastTransferBlend, LastTransferDeadband;
            internal float LastRequestedAcceleration, LastAppliedAcceleration, LastMeasuredAcceleration;
            internal float LastPropulsionForce, LastRigLongitudinalSpeed;
            internal bool HasRigLongitudinalSample, LastTractionLimited;
            internal int LastGroundedDrivenWheels;
            internal int PropulsionIntentSign;
            internal float PropulsionIntentStartedAt;
            internal float LastLaunchVelocityCorrection;
            internal float LastTractorRollDegrees, LastTrailerRollDegrees;
            internal float LastTractorRollRate, LastTrailerRollRate;
            internal bool LastHitchCorrectionApplied, LastYawDampingApplied;
            internal float LastRelativeYawRate, LastSteeringInput;
            internal bool LastIntentionalSteering, LastYawDiverging;
            internal bool LastVisualFollowerActive;
            internal float LastVisualFollowerError;
            internal bool RemoteFollowerReady, RemoteFollowerLogged, RemoteFollowerSkipLogged;
            /// <summary>
            /// A default Quaternion is all zeros, which is not a valid rotation, so this field
            /// starts at identity.
            /// </summary>
            internal Quaternion RemoteRel = Quaternion.identity;
            internal Vector3 FifthWheelLocal, KingpinLocal;
            internal bool SolverTuningCaptured;
            internal int TractorSolverIterations, TractorSolverVelocityIterations;
            internal RigidbodyInterpolation TractorInterpolation;
            internal int TrailerSolverIterations, TrailerSolverVelocityIterations;
            internal RigidbodyInterpolation TrailerInterpolation;
            internal int DrivenWheelCount, TrailerWheelCount;
            /// <summary>
            /// The list reference is readonly but its contents can still be added to and cleared.
            /// </summary>
            internal readonly List<WheelTuningSnapshot> WheelTuning = new List<WheelTuningSnapshot>();
        }
        /// <summary>
        /// WheelFrictionCurve is a struct, so Forward and Sideways hold copies of the curve values
        /// as they were when stored, not live links to the wheel.
        /// </summary>
        private sealed class WheelTuningSnapshot
        {
            internal WheelCollider Wheel;
            internal WheelFrictionCurve Forward, Sideways;
            internal float DampingRate;
        }
        /// <summary>
        /// Holds a tractor with no trailer, joint or hitch fields. It repeats the subset of
        /// CoupledRig's propulsion, roll and telemetry fields that apply to one vehicle.
        /// </summary>
        private sealed class StandaloneRoadmasterState
        {
            internal int EntityId;
            internal EntitySmartFifthTractor Tractor;
            internal bool TuningApplied;
            internal int DrivenWheelCount;
            internal int PropulsionIntentSign;
            internal float PropulsionIntentStartedAt;
            internal float NextTelemetryAt;
            internal float LastThrottle;
            internal bool LastTurbo, LastServiceBrake;
            internal float LastRequestedAcceleration, LastAppliedAcceleration, LastLaunchVelocityCorrection;
            internal int LastGroundedDrivenWheels;
            internal bool LastTractionLimited;
            internal float LastRollDegrees, LastRollRate;
        }

        /// <summary>
        /// The ordinal comparer matches strings by exact character codes, so names that differ only
        /// in case count as separate entries.
        /// </summary>
        private static readonly HashSet<string> landingGearPostsLogged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a Transform to a name-to-Transform table, one inner dictionary per root.
        /// </summary>
        private static readonly Dictionary<Transform, Dictionary<string, Transform>> partCache =
            new Dictionary<Transform, Dictionary<string, Transform>>();
        private static readonly List<Transform> partCacheGone = new List<Transform>();
    }
}

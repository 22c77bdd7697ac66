// Stand-in for Unity's physics (rigidbodies, colliders, wheels, joints, raycasts), written for this mod's callers:
// bodies move by their velocity, locked joints pull the connected body along, wheels touch a flat ground, no collisions.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore }
    public enum ForceMode { Force, Acceleration }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None }

    public struct RaycastHit
    {
        internal RaycastHit(Collider collider, float distance, Vector3 point, Vector3 normal)
        {
            this.collider = collider;
            this.distance = distance;
            this.point = point;
            this.normal = normal;
        }
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public static class Physics
    {
        // Stand-in hooks: the ground height under a point (for wheels), and the world's own hits (blocks) for a ray.
        public static Func<Vector3, float> GroundHeight = p => 0f;
        public static Func<Ray, float, List<RaycastHit>> WorldRaycast;

        /// <summary>
        /// Empty here, since this stub's physics reads transforms directly; in Unity it pushes
        /// pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>
        /// Only enabled BoxColliders and the WorldRaycast hook give hits here, so other collider
        /// types are never hit; the result is also sorted nearest first, whereas Unity returns
        /// RaycastAll hits in no set order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (GameObject g in Engine.Scene)
            {
                if (g.destroyed || (layerMask & (1 << g.layer)) == 0 || !g.activeInHierarchy) continue;
                foreach (Component c in g.components)
                    if (c is BoxCollider b && !b.destroyed && b.enabled && !(b.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                        && b.Hit(ray, maxDistance, out RaycastHit h))
                        hits.Add(h);
            }
            List<RaycastHit> world = WorldRaycast?.Invoke(ray, maxDistance);
            if (world != null) foreach (RaycastHit h in world) if (h.distance <= maxDistance) hits.Add(h);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        internal static float Ground(Vector3 p) => GroundHeight != null ? GroundHeight(p) : 0f;

        internal static void Step(float dt)
        {
            var bodies = new List<Rigidbody>();
            var joints = new List<ConfigurableJoint>();
            foreach (GameObject g in Engine.Scene)
            {
                if (g.destroyed || !g.activeInHierarchy) continue;
                foreach (Component c in g.components)
                {
                    if (c is Rigidbody r) bodies.Add(r);
                    else if (c is ConfigurableJoint j) joints.Add(j);
                }
            }
            foreach (Rigidbody r in bodies) r.Step(dt);
            foreach (ConfigurableJoint j in joints) j.Solve();
        }
    }

    public class PhysicMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Callers cannot set isTrigger in this stub, unlike Unity, where it is a public setter.
        /// </summary>
        public bool isTrigger { get; internal set; }
        public PhysicMaterial sharedMaterial { get; set; }
        // The nearest Rigidbody on this object or a parent.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; (object)t != null; t = t.parentT)
                {
                    Rigidbody r = t.go.GetComponent<Rigidbody>();
                    if ((object)r != null) return r;
                }
                return null;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // The ray against the box in its own space (through position, rotation and scale); a ray starting inside misses.
        internal bool Hit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(ray.origin), d = t.InverseTransformPoint(ray.origin + ray.direction) - o;
            Vector3 lo = Vector3.Min(center - size * 0.5f, center + size * 0.5f), hi = Vector3.Max(center - size * 0.5f, center + size * 0.5f);
            float tIn = float.NegativeInfinity, tOut = float.PositiveInfinity, sign = 0f;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i], s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tIn) { tIn = t1; axis = i; sign = s; }
                if (t2 < tOut) tOut = t2;
            }
            if (axis < 0 || tIn > tOut || tIn < 0f || tIn > maxDistance) return false;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            hit = new RaycastHit(this, tIn, ray.GetPoint(tIn), (t.rotation * n).normalized);
            return true;
        }
    }

    public struct WheelFrictionCurve
    {
        public float stiffness { get; set; }
    }

    public struct WheelHit
    {
        public Vector3 point { get; internal set; }
    }

    public class WheelCollider : Collider
    {
        public WheelFrictionCurve forwardFriction { get; set; } = new WheelFrictionCurve { stiffness = 1f };
        public WheelFrictionCurve sidewaysFriction { get; set; } = new WheelFrictionCurve { stiffness = 1f };
        /// <summary>
        /// motorTorque and brakeTorque are only stored in this stub and never drive or brake
        /// anything, unlike Unity's WheelCollider, which applies them to the wheel.
        /// </summary>
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }
        /// <summary>
        /// steerAngle, radius and suspensionDistance can be set only internally here, while Unity
        /// lets callers set them.
        /// </summary>
        public float steerAngle { get; internal set; }
        public float wheelDampingRate { get; set; } = 0.25f;
        public float radius { get; internal set; } = 0.5f;
        public float suspensionDistance { get; internal set; } = 0.3f;
        // Stand-in: the values last given to ConfigureVehicleSubsteps.
        public float SubstepSpeedThreshold { get; private set; }
        public int SubstepsBelowThreshold { get; private set; }
        public int SubstepsAboveThreshold { get; private set; }

        public bool isGrounded => GetGroundHit(out _);

        // On the flat ground when the wheel's reach (radius plus suspension) meets it.
        public bool GetGroundHit(out WheelHit hit)
        {
            hit = default;
            if (!enabled || destroyed || !gameObject.activeInHierarchy) return false;
            Vector3 p = transform.position;
            float ground = Physics.Ground(p);
            if (p.y - radius - suspensionDistance > ground + 0.05f) return false;
            // Only the point is filled in this stub; Unity's WheelHit also carries the collider,
            // normal, force and slip values.
            hit.point = new Vector3(p.x, ground, p.z);
            return true;
        }

        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold)
        {
            SubstepSpeedThreshold = speedThreshold;
            SubstepsBelowThreshold = stepsBelowThreshold;
            SubstepsAboveThreshold = stepsAboveThreshold;
        }
    }

    public class Rigidbody : Component
    {
        private Vector3 force, torque, angularAcceleration;
        private Vector3? movePosition;
        private Quaternion? moveRotation;

        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        /// <summary>
        /// Callers cannot set mass in this stub, unlike Unity, where it is a public setter.
        /// </summary>
        public float mass { get; internal set; } = 1f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        // Taken at the next physics step.
        public void MovePosition(Vector3 position) { movePosition = position; }
        public void MoveRotation(Quaternion rot) { moveRotation = rot; }
        /// <summary>
        /// Does nothing, as this stub has no sleeping bodies; in Unity it wakes a sleeping
        /// rigidbody.
        /// </summary>
        public void WakeUp() { }
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (mode == ForceMode.Acceleration) angularAcceleration += torque;
            else this.torque += torque;
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position)
        {
            this.force += force;
            torque += Vector3.Cross(position - worldCenterOfMass, force);
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        // Forces change the velocities by mass (plain inertia mass * 2 for turning), then the body moves and turns
        // about its centre of mass.
        internal void Step(float dt)
        {
            Transform t = transform;
            // No gravity or drag is applied to a non-kinematic body here, where Unity by default
            // pulls such bodies down by gravity.
            if (!isKinematic)
            {
                float m = MathF.Max(mass, 1e-6f);
                velocity += force * (dt / m);
                angularVelocity += torque * (dt / (m * 2f)) + angularAcceleration * dt;
            }
            force = torque = angularAcceleration = Vector3.zero;
            if (movePosition.HasValue) t.position = movePosition.Value;
            if (moveRotation.HasValue) t.rotation = moveRotation.Value;
            if (!isKinematic)
            {
                float w = angularVelocity.magnitude;
                if (!moveRotation.HasValue && w > 0f)
                {
                    Vector3 com = worldCenterOfMass;
                    Quaternion dq = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w);
                    t.rotation = dq * t.rotation;
                    if (!movePosition.HasValue) t.position = com + dq * (t.position - com);
                }
                if (!movePosition.HasValue) t.position += velocity * dt;
            }
            movePosition = null;
            moveRotation = null;
        }

        internal override void OnCloned()
        {
            force = torque = angularAcceleration = Vector3.zero;
            movePosition = null;
            moveRotation = null;
        }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
        public float bounciness { get; set; }
        public float contactDistance { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
    }

    public sealed class ConfigurableJoint : Joint
    {
        private Rigidbody configuredFor;
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public JointProjectionMode projectionMode { get; set; }

        // Linear motion locked on all three axes: the connected body turns about the vertical through its centre of
        // mass to face the pull and is moved so the two anchors meet, and its velocity at the anchor becomes this
        // body's (turning it as that anchor moves sideways). A kinematic connected body pulls this body instead.
        // Nothing else (angular limits, breaking) is solved.
        internal void Solve()
        {
            Rigidbody b = connectedBody;
            if (b == null || !b.gameObject.activeInHierarchy || xMotion != ConfigurableJointMotion.Locked
                || yMotion != ConfigurableJointMotion.Locked || zMotion != ConfigurableJointMotion.Locked)
                return;
            Rigidbody a = GetComponent<Rigidbody>();
            Vector3 pa = transform.TransformPoint(anchor);
            if (autoConfigureConnectedAnchor && configuredFor != b)
            {
                connectedAnchor = b.transform.InverseTransformPoint(pa);
                configuredFor = b;
            }
            Vector3 pb = b.transform.TransformPoint(connectedAnchor);
            if (!b.isKinematic)
            {
                Vector3 com = b.worldCenterOfMass, from = Vector3.ProjectOnPlane(pb - com, Vector3.up), to = Vector3.ProjectOnPlane(pa - com, Vector3.up);
                if (from.sqrMagnitude > 1e-4f && to.sqrMagnitude > 1e-4f)
                {
                    Quaternion turn = Quaternion.AngleAxis(Vector3.SignedAngle(from, to, Vector3.up), Vector3.up);
                    b.transform.rotation = turn * b.transform.rotation;
                    b.transform.position = com + turn * (b.transform.position - com);
                    pb = b.transform.TransformPoint(connectedAnchor);
                }
                b.transform.position += pa - pb;
                // The anchor's sideways speed turns the body about that vertical; the rest carries it along.
                Vector3 va = a != null ? a.GetPointVelocity(pa) : Vector3.zero, w = b.angularVelocity;
                Vector3 side = to.sqrMagnitude > 1e-4f ? Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(va, Vector3.up), to.normalized) : Vector3.zero;
                b.angularVelocity = to.sqrMagnitude > 1e-4f ? w - Vector3.up * w.y + Vector3.Cross(to, side) / to.sqrMagnitude : w;
                b.velocity = va - side;
            }
            else if (a != null && !a.isKinematic)
            {
                a.transform.position += pb - pa;
            }
        }
    }
}

// Stand-in for UnityEngine: Rigidbody (gravity, forces, velocity, resting on the floor; no body-body contacts) and joints.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation, PositionOnly }

    public class Rigidbody : Component
    {
        private Vector3 _force, _torque;
        private Vector3? _inertia;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        /// <summary>
        /// Until a value is set, this stub gives every axis mass / 6, the tensor of a unit cube.
        /// Unity instead works the tensor out from the attached colliders unless it has been set.
        /// </summary>
        public Vector3 inertiaTensor { get => _inertia ?? Vector3.one * (mass / 6f); set => _inertia = value; }
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;
        /// <summary>
        /// This stub moves the transform at once. Unity carries a body moved this way to the new
        /// pose during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public Vector3 GetPointVelocity(Vector3 p) => velocity + Vector3.Cross(angularVelocity, p - worldCenterOfMass);

        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: _force += f; break;
                case ForceMode.Acceleration: _force += f * mass; break;
                case ForceMode.Impulse: velocity += f / mass; break;
                default: velocity += f; break;
            }
        }

        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: _torque += t; break;
                case ForceMode.Acceleration: angularVelocity += t * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: angularVelocity += InvInertia(t); break;
                default: angularVelocity += t; break;
            }
        }

        public void AddForceAtPosition(Vector3 f, Vector3 p, ForceMode mode = ForceMode.Force)
        {
            AddForce(f, mode);
            AddTorque(Vector3.Cross(p - worldCenterOfMass, f), mode);
        }

        public void AddExplosionForce(float force, Vector3 at, float radius, float upwards = 0f, ForceMode mode = ForceMode.Force)
        {
            var c = worldCenterOfMass;
            var d = c - (at - Vector3.up * upwards);
            float dist = (c - at).magnitude;
            if (radius > 0f && dist > radius) return;
            float k = radius > 0f ? 1f - dist / radius : 1f;
            AddForce((d.sqrMagnitude > 1e-8f ? d.normalized : Vector3.up) * (force * k), mode);
        }

        // Angular acceleration for a torque: the torque in the inertia frame divided by the principal moments.
        private Vector3 InvInertia(Vector3 t)
        {
            var q = transform.rotation * inertiaTensorRotation;
            var l = Quaternion.Inverse(q) * t;
            var i = inertiaTensor;
            return q * new Vector3(i.x > 0f ? l.x / i.x : 0f, i.y > 0f ? l.y / i.y : 0f, i.z > 0f ? l.z / i.z : 0f);
        }

        // One fixed step of a free body: gravity, forces, drag, motion, then the floor.
        internal void Step(float dt)
        {
            var v = velocity + (useGravity ? Physics.gravity * dt : Vector3.zero) + _force / mass * dt;
            var w = angularVelocity + InvInertia(_torque) * dt;
            _force = _torque = Vector3.zero;
            v *= MathF.Max(0f, 1f - drag * dt);
            w *= MathF.Max(0f, 1f - angularDrag * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            var t = transform;
            t.position += v * dt;
            if (w.sqrMagnitude > 1e-12f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
            float low = float.PositiveInfinity;
            foreach (var c in gameObject.GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger && c.attachedRigidbody == this) low = MathF.Min(low, c.bounds.min.y);
            if (float.IsPositiveInfinity(low)) low = t.position.y;
            if (low <= 0.001f)
            {
                if (low < 0f) t.position += new Vector3(0f, -low, 0f);
                if (v.y < 0f) v.y = 0f;
                var h = new Vector3(v.x, 0f, v.z);
                float hs = h.magnitude, drop = 0.6f * -Physics.gravity.y * dt;
                v = hs > drop ? v - h / hs * drop : new Vector3(0f, v.y, 0f);
                w *= MathF.Max(0f, 1f - 5f * dt);
            }
            velocity = v;
            angularVelocity = w;
        }

        // The fixed step for every body: free bodies first, then those held by a joint to another body.
        internal static void StepAll(float dt)
        {
            var held = new List<Rigidbody>();
            foreach (var go in GameObject.live.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go.components.ToArray())
                        if (c is Rigidbody rb && !rb.isKinematic)
                        {
                            var j = go.GetComponent<Joint>();
                            if (j != null && j.connectedBody) held.Add(rb);
                            else if (j == null || j is ConfigurableJoint) rb.Step(dt);
                        }
            foreach (var rb in held) rb.GetComponent<Joint>().Hold(rb, dt);
        }
    }

    public struct SoftJointLimit
    {
        public float limit, bounciness, contactDistance;
    }

    public struct JointDrive
    {
        public float positionSpring, positionDamper, maximumForce;
    }

    public class Joint : Component
    {
        private Rigidbody _heldTo;
        private Vector3 _relPos;
        private Quaternion _relRot;
        public Rigidbody connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;

        // A fixed joint carries the body rigidly with the connected one (the pose between them taken the first time).
        internal virtual void Hold(Rigidbody rb, float dt)
        {
            Transform t = rb.transform, ct = connectedBody.transform;
            if (_heldTo != connectedBody)
            {
                _heldTo = connectedBody;
                _relPos = Quaternion.Inverse(ct.rotation) * (t.position - ct.position);
                _relRot = Quaternion.Inverse(ct.rotation) * t.rotation;
            }
            t.SetPositionAndRotation(ct.position + ct.rotation * _relPos, ct.rotation * _relRot);
            rb.velocity = connectedBody.GetPointVelocity(t.position);
            rb.angularVelocity = connectedBody.angularVelocity;
        }
    }

    public class FixedJoint : Joint { }

    public class ConfigurableJoint : Joint
    {
        private bool _anchored;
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
        /// <summary>
        /// This stub stores the drives and projection settings but never reads them, so they have
        /// no effect. Unity's ConfigurableJoint applies them.
        /// </summary>
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionAngle { get; set; } = 5f;
        public float projectionDistance { get; set; } = 0.1f;

        // Locked linear motion pins the anchor to the connected body's anchor; the body turns freely (limits are not
        // enforced), or rigidly with the connected body when every angular motion is locked.
        internal override void Hold(Rigidbody rb, float dt)
        {
            bool pinned = xMotion == ConfigurableJointMotion.Locked && yMotion == ConfigurableJointMotion.Locked && zMotion == ConfigurableJointMotion.Locked;
            bool rigid = angularXMotion == ConfigurableJointMotion.Locked && angularYMotion == ConfigurableJointMotion.Locked && angularZMotion == ConfigurableJointMotion.Locked;
            if (pinned && rigid) { base.Hold(rb, dt); return; }
            Transform t = rb.transform, ct = connectedBody.transform;
            if (autoConfigureConnectedAnchor && !_anchored) connectedAnchor = ct.InverseTransformPoint(t.TransformPoint(anchor));
            _anchored = true;
            rb.Step(dt);
            if (!pinned) return;
            var target = ct.TransformPoint(connectedAnchor);
            t.position += target - t.TransformPoint(anchor);
            rb.velocity = connectedBody.GetPointVelocity(target);
        }
    }
}

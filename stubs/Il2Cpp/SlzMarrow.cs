// Stand-in for the game's Il2CppSLZ.Marrow core (rig, controllers, hands, seats, guns) and Il2CppSLZ.VRMK.
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public Il2CppSLZ.VRMK.Avatar avatar;

        // The rig's root stands at the feet.
        public void Teleport(Vector3 feetPosition, Vector3 forward, bool zeroVelocity)
        {
            // The zeroVelocity argument is ignored here and in the overload below, so the stub
            // only sets the transform; the game's Teleport also stops the rig's motion when it is
            // true.
            transform.position = feetPosition;
            var flat = new Vector3(forward.x, 0f, forward.z);
            if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
        }

        public void Teleport(Vector3 feetPosition, bool zeroVelocity) => transform.position = feetPosition;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public GameObject feet;
    }

    public class RemapRig : MonoBehaviour
    {
        public bool jumpEnabled = true;
        public float maxVelocity = 2.5f;
    }

    public class ControllerRig : MonoBehaviour
    {
        public bool IsMenuTapDisabled { get; set; }
    }

    // Holds what the host sets; A and B have a down edge that counts in the next frame only.
    public class BaseController : MonoBehaviour
    {
        private bool _a, _b;
        private int _aDown = -1, _bDown = -1;

        public float Trigger { get; set; }
        public float Grip { get; set; }
        public Vector2 Stick { get; set; }
        public bool Menu { get; set; }
        public bool A { get => _a; set { if (value && !_a) _aDown = Time.frameCount + 1; _a = value; } }
        public bool B { get => _b; set { if (value && !_b) _bDown = Time.frameCount + 1; _b = value; } }
        public (float delay, float duration, float frequency, float amplitude) LastHaptic { get; private set; }
        public int Haptics { get; private set; }

        public float GetPrimaryInteractionButtonAxis() => Trigger;
        public float GetSecondaryInteractionButtonAxis() => Grip;
        public Vector2 GetThumbStickAxis() => Stick;
        public bool GetAButtonDown() => _aDown == Time.frameCount;
        public bool GetBButtonDown() => _bDown == Time.frameCount;

        public void HapticAction(float delay, float duration, float frequency, float amplitude)
        {
            // This only records the call and counts it; the game's controller makes the device
            // vibrate.
            LastHaptic = (delay, duration, frequency, amplitude);
            Haptics++;
        }
    }

    public class Hand : MonoBehaviour
    {
        public BaseController Controller { get; set; }
        public GameObject AttachedObject { get; set; }

        public float GetIndexTriggerAxis() => Controller != null ? Controller.Trigger : 0f;
    }

    public class Seat : MonoBehaviour
    {
        public enum AxisAssignment { None, Throttle, Brake, Steering, Pitch }

        public Rigidbody seatRb;
        public Transform footLf, footRt;
        public Vector3 minSeatBounds, maxSeatBounds;
        public bool frontIngress, leftIngress, rightIngress, blockUnseatAction;
        public Vector4 spineRom;
        public AxisAssignment primaryUpDown, primaryLeftRight, secondaryUpDown, secondaryLeftRight;
        public float _ingressSmoothTime = 0.3f;
        public RigManager _rig;

        /// <summary>
        /// This only remembers the rig; the game's seat also moves the player into the seat.
        /// </summary>
        public void IngressRig(RigManager rig) => _rig = rig;
        public void EgressRig(bool immediate) => _rig = null;
    }

    public class Gun : MonoBehaviour
    {
        public Transform firePointTransform;
    }

    public class ObjectDestructible : MonoBehaviour
    {
        public float health = 100f;

        /// <summary>
        /// This only lowers health and ignores the other arguments, so the object is never broken
        /// at zero health, unlike the game's.
        /// </summary>
        public void TakeDamage(Vector3 normal, float damage, bool crit, AttackType attackType) => health -= damage;
    }

    public class GenericAttackReceiver : MonoBehaviour
    {
        public Attack lastAttack;

        public void ReceiveAttack(Attack attack) => lastAttack = attack;
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour { }
}

using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace RadioStrike;

/// <summary>
/// Pilot seats. The go-kart crate is spawned once out of sight, hidden and frozen, and its seat's settings
/// are copied: seat bounds, which sides allow entry, spine range of motion, axis assignments, ingress smoothing
/// and the layer of its trigger. The crate is then thrown away, and new seats are built from those settings
/// on a rigidbody of our own.
/// </summary>
internal static class SeatKit
{
    private const string KartBarcode = "fa534c5a83ee4ec6bd641fec424c4142.Spawnable.VehicleGokart";

    private struct Config
    {
        public Vector3 MinBounds, MaxBounds;
        public bool Front, Left, Right, BlockUnseat;
        public Vector4 SpineRom;
        public Seat.AxisAssignment PrimaryUpDown, PrimaryLeftRight, SecondaryUpDown, SecondaryLeftRight;
        public float IngressSmooth;
        public int Layer;   // the layer of the go-kart seat's trigger
    }

    private static Config _cfg;
    private static bool _have;

    /// <summary>The go-kart's seat settings have been copied, so seats can be made.</summary>
    public static bool Ready => _have;
    private static bool _asked;
    private static float _askedAt;
    private static int _tries;

    private static GameObject _kart;
    private static float _kartAt;

    public static void Request()
    {
        // There are at most 3 attempts, at least 20 s apart, and none once settings are copied.
        // Take sets _tries to 99 to stop retries for good.
        if (_have || _tries >= 3 || (_asked && Time.time - _askedAt < 20f)) return;
        _asked = true;
        _askedAt = Time.time;
        _tries++;
        try
        {
            // Spawned far below the player, so it stays out of sight and out of reach.
            var head = Player.Head;
            // With no head, the spawn goes 500 m below the world origin.
            var far = (head != null ? head.position : Vector3.zero) + Vector3.down * 500f;
            HelperMethods.SpawnCrate(KartBarcode, far, Quaternion.identity, Vector3.one, true, (System.Action<GameObject>)((go) => { Take(go); }), null);
        }
        catch (Exception e) { Main.Log.Warning("Seats: couldn't spawn the go-kart to copy its seat: " + e.Message); }
    }

    private static void Take(GameObject go)
    {
        if (go == null) return;
        _kart = go;
        _kartAt = Time.time;
        // Hide it and freeze it: renderers and sounds off, every rigidbody kinematic so nothing gets pushed around.
        try
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
            // It stays kinematic so it can't fall or collide while waiting to be thrown away by
            // Tick.
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = true;
        }
        catch { }
        try
        {
            var s = go.GetComponentInChildren<Seat>(true);
            if (s == null)
            {
                Main.Log.Warning("Seats: the go-kart has no seat in this game version, using plain seats.");
                // A kart without a seat won't change on retry, so this pushes the try count past
                // the limit.
                _tries = 99;
                return;
            }
            _cfg.MinBounds = s.minSeatBounds;
            _cfg.MaxBounds = s.maxSeatBounds;
            _cfg.Front = s.frontIngress;
            _cfg.Left = s.leftIngress;
            _cfg.Right = s.rightIngress;
            _cfg.BlockUnseat = s.blockUnseatAction;
            _cfg.SpineRom = s.spineRom;
            _cfg.PrimaryUpDown = s.primaryUpDown;
            _cfg.PrimaryLeftRight = s.primaryLeftRight;
            _cfg.SecondaryUpDown = s.secondaryUpDown;
            _cfg.SecondaryLeftRight = s.secondaryLeftRight;
            // -1 marks the value as unreadable. Make only applies positive values.
            try { _cfg.IngressSmooth = s._ingressSmoothTime; } catch { _cfg.IngressSmooth = -1f; }
            // Stays 0 when the seat has no trigger collider. With several triggers, the last one
            // read wins.
            _cfg.Layer = 0;
            var cols = "";
            foreach (var c in s.gameObject.GetComponents<Collider>())
            {
                if (c == null) continue;
                cols += " " + c.GetIl2CppType().Name + (c.isTrigger ? "(trigger)" : "") + " " + c.bounds.size.ToString("F2");
                if (c.isTrigger) _cfg.Layer = c.gameObject.layer;
            }
            // Ready becomes true before the feet and logging code, so a failure there doesn't lose
            // the copied settings.
            _have = true;
            var feet = "";
            try { if (s.footLf != null) feet = " feet L " + s.transform.InverseTransformPoint(s.footLf.position).ToString("F2"); if (s.footRt != null) feet += " R " + s.transform.InverseTransformPoint(s.footRt.position).ToString("F2"); } catch { }
            Main.Log.Msg("Seats: copied the go-kart seat (bounds " + _cfg.MinBounds.ToString("F2") + ".." + _cfg.MaxBounds.ToString("F2") + ", spine " + _cfg.SpineRom.ToString("F2") + ", layer " + _cfg.Layer + feet + ", colliders:" + cols + ")");
        }
        catch (Exception e) { Main.Log.Warning("Seats: couldn't read the go-kart seat: " + e.Message); }
    }

    /// <summary>Called per frame: throws the spawned go-kart away once it's active or three seconds have passed.</summary>
    public static void Tick()
    {
        if (_kart == null) return;
        // The kart is kept until it turns active, or 3 s pass if it never does.
        if (!_kart.activeInHierarchy && Time.time - _kartAt < 3f) return;
        var go = _kart;
        // Cleared first, so a failing despawn isn't retried every frame.
        _kart = null;
        try
        {
            var p = go.GetComponentInParent<Poolee>();
            // A pooled object goes back to its pool. Destroy is only the fallback.
            if (p != null) { p.Despawn(); return; }
        }
        catch { }
        try { UnityEngine.Object.Destroy(go); } catch { }
    }

    /// <summary>
    /// Builds one seat, parented under <paramref name="parent"/> and attached to <paramref name="rb"/>, in local
    /// space, facing <paramref name="facing"/> degrees around Y: left and right foot anchors, a trigger box for
    /// entering, and a Seat set up from the copied go-kart settings.
    /// </summary>
    public static Seat Make(Transform parent, Rigidbody rb, Vector3 pos, float facing, float width, float depth, float heightAboveFloor)
    {
        if (!_have || parent == null || rb == null) return null;
        var go = new GameObject("RS_Seat");
        // The object stays inactive until everything is set. Unity holds off Awake and OnEnable on
        // added components until it's activated, so Seat starts with its references filled in.
        go.SetActive(false);
        try
        {
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(0f, facing, 0f);
            // Uses the go-kart trigger's layer so the entry box sits on the same layer as a stock
            // seat.
            go.layer = _cfg.Layer;

            var footL = new GameObject("FootL").transform;
            footL.SetParent(go.transform, false);
            // Feet sit 0.11 m either side of center, 0.04 m above the floor and 0.2 m past the
            // front edge of the seat.
            footL.localPosition = new Vector3(-0.11f, -heightAboveFloor + 0.04f, depth * 0.5f + 0.2f);
            var footR = new GameObject("FootR").transform;
            footR.SetParent(go.transform, false);
            footR.localPosition = new Vector3(0.11f, -heightAboveFloor + 0.04f, depth * 0.5f + 0.2f);

            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // from just above the floor to above the seat, a little narrower than the seat and a little deeper
            var bottom = -heightAboveFloor + 0.02f;
            var top = 0.35f;
            // With heightAboveFloor 0.4: bottom = -0.38, the height is 0.73 and the center y is -0.015.
            box.center = new Vector3(0f, (bottom + top) * 0.5f, 0.06f);
            box.size = new Vector3(width * 0.85f, top - bottom, depth + 0.12f);

            var seat = go.AddComponent<Seat>();
            seat.seatRb = rb;
            seat.footLf = footL;
            seat.footRt = footR;
            // The go-kart's values, except that entering from the front is always allowed and unseating is never blocked.
            seat.minSeatBounds = _cfg.MinBounds;
            seat.maxSeatBounds = _cfg.MaxBounds;
            seat.frontIngress = true;
            seat.leftIngress = _cfg.Left;
            seat.rightIngress = _cfg.Right;
            seat.blockUnseatAction = false;
            seat.spineRom = _cfg.SpineRom;
            seat.primaryUpDown = _cfg.PrimaryUpDown;
            seat.primaryLeftRight = _cfg.PrimaryLeftRight;
            seat.secondaryUpDown = _cfg.SecondaryUpDown;
            seat.secondaryLeftRight = _cfg.SecondaryLeftRight;
            // Only set when the go-kart's value could be read.
            if (_cfg.IngressSmooth > 0f) { try { seat._ingressSmoothTime = _cfg.IngressSmooth; } catch { } }
            go.SetActive(true);
            return seat;
        }
        catch (Exception e)
        {
            Main.Log.Warning("Seats: couldn't make a seat: " + e.Message);
            // Nothing half-built is left attached to the parent.
            try { UnityEngine.Object.Destroy(go); } catch { }
            return null;
        }
    }

    /// <summary>True while it's the local player rig that's in <paramref name="s"/>.</summary>
    public static bool HasMe(Seat s)
    {
        try
        {
            var me = Player.RigManager;
            // Compares native pointers, since two wrapper objects can refer to the same rig.
            return s != null && me != null && s._rig != null && s._rig.Pointer == me.Pointer;
        }
        catch { return false; }
    }

    public static void Leave(Seat s, bool immediate)
    {
        // Only calls egress when someone is seated.
        try { if (s != null && s._rig != null) s.EgressRig(immediate); }
        catch (Exception e) { Main.Log.Warning("Seats: couldn't get out of the seat: " + e.Message); }
    }
}

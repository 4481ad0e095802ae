using UnityEngine;

namespace RadioStrike;

// Chase camera for the bomb: rides just behind and above the bomb until impact, then
// holds the last frame with a decaying shake.
internal static class BombCam
{
    private static GameObject _go;
    private static Camera _cam;
    private static Transform _bomb;
    private static Vector3 _launch, _impact, _ground, _side;
    private static float _launchTime, _impactTime, _endTime;
    private static bool _cut;
    private static Vector3 _lastCamPos, _lastDir;
    private static Quaternion _lastRot = Quaternion.identity;

    public static bool Active => _go != null;

    public static void Start(Transform bomb, Vector3 launch, Vector3 impact,
                             float launchTime, float impactTime)
    {
        if (Active || bomb == null) return;
        try
        {
            _bomb = bomb; _launch = launch; _impact = impact;
            _launchTime = launchTime; _impactTime = impactTime;
            _endTime = impactTime + 3.5f;
            _cut = false;
            _lastCamPos = bomb.position;
            // Ground station: up-range of the impact and off to a random side.
            Vector3 along = VecExt.WithY(impact - launch, 0f);
            // Below 1 m of horizontal travel there is no reliable heading, so world forward is
            // used instead.
            Vector3 dir = along.sqrMagnitude > 1f ? along.normalized : Vector3.forward;
            _side = Vector3.Cross(Vector3.up, dir) * (Random.value < 0.5f ? -1f : 1f);
            _lastDir = dir;
            // The ground station sits 55 m up-range and 38 m to one side of the impact.
            _ground = impact - dir * 55f + _side * 38f;
            // The ray starts 60 m above to find the terrain height and skips layer 8.
            if (Physics.Raycast(_ground + Vector3.up * 60f, Vector3.down,
                                out var hit, 200f, ~(1 << 8), QueryTriggerInteraction.Ignore))
                _ground.y = hit.point.y;
            // Raises the station 4 m above the ground hit, or above the impact height if the ray
            // missed.
            _ground.y += 4f;
            _go = MakeCamera(out _cam);
            // Stop clears the partial state so Active is false again and a later Start can run.
            if (_go == null || _cam == null) { Stop(); return; }
            _cam.stereoTargetEye = StereoTargetEyeMask.None;   // screen first: VR render may skip displayless cameras
            _cam.targetTexture = null;
            _cam.targetDisplay = 0;
            _cam.fieldOfView = 55f;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = Mathf.Max(_cam.farClipPlane, 6000f);
            _cam.enabled = true;
            Place(Time.time);
        }
        catch (System.Exception e)
        {
            if (Settings.DebugLogging.Value) Main.Log.Warning("Bomb cam failed: " + e.Message);
            Stop();
        }
    }

    // Copies the best enabled screen camera (highest-depth non-stereo one, else the main
    // camera, else the first stereo one), stripped of children and all components but the
    // transform, the camera and its additional camera data. Falls back to a bare camera.
    internal static GameObject MakeCamera(out Camera cam)
    {
        cam = null;
        Camera fallback = null, offscreen = null;
        try
        {
            foreach (Camera c in Camera.allCameras)
            {
                if (c == null || !c.enabled || c.targetTexture != null) continue;
                // Skips this mod's own cameras so a running bomb cam is never copied.
                if (c.gameObject.name.StartsWith("RadioStrike")) continue;
                if (c.stereoTargetEye == StereoTargetEyeMask.None)
                {
                    if (fallback == null || c.depth > fallback.depth) fallback = c;
                }
                else if (offscreen == null) offscreen = c;
            }
        } catch { }
        // A camera with a target texture is excluded earlier, so an off-screen stereo camera is
        // used only when no screen camera was found.
        if (fallback == null) fallback = Camera.main ?? offscreen;
        if (fallback != null)
        {
            try
            {
                // Instantiate under an inactive holder so the copy's components never run.
                GameObject holder = new GameObject("RadioStrike_BombCamHolder");
                holder.SetActive(false);
                GameObject copy = Object.Instantiate<GameObject>(fallback.gameObject, holder.transform);
                copy.name = "RadioStrike_BombCam";
                // Counts down because each removal shifts the indices of the children after it.
                for (int i = copy.transform.childCount - 1; i >= 0; i--)
                    Object.DestroyImmediate(copy.transform.GetChild(i).gameObject);
                // Several passes: some components can only go once those depending on them are gone.
                for (int pass = 0; pass < 3; pass++)
                {
                    foreach (Component comp in copy.GetComponents<Component>())
                    {
                        if (comp == null) continue;
                        string typeName = comp.GetIl2CppType().Name;
                        if (typeName == "Transform" || typeName == "Camera" || typeName.Contains("AdditionalCameraData")) continue;
                        try { Object.DestroyImmediate(comp); } catch { }
                    }
                }
                // Unparents before destroying the holder, or the copy would be destroyed along
                // with it.
                copy.transform.SetParent(null, false);
                Object.Destroy(holder);
                copy.SetActive(true);
                cam = copy.GetComponent<Camera>();
                if (cam != null)
                {
                    // Depth 50 above the source camera, or 50 above 0 if its depth is negative,
                    // draws the bomb cam over it.
                    cam.depth = Mathf.Max(fallback.depth, 0f) + 50f;
                    if (Settings.DebugLogging.Value) Main.Log.Msg("Bomb cam copied camera '" + fallback.gameObject.name + "'.");
                    return copy;
                }
                Object.Destroy(copy);
            } catch (System.Exception e) { if (Settings.DebugLogging.Value) Main.Log.Warning("Bomb cam copy failed: " + e.Message); }
        }
        var go = new GameObject("RadioStrike_BombCam");
        cam = go.AddComponent<Camera>();
        cam.depth = 1000f;
        return go;
    }

    public static void Tick()
    {
        if (!Active) return;
        float now = Time.time;
        try
        {
            if (now >= _endTime) { Stop(); return; }
            // Losing the bomb more than 0.2 s before its expected impact is treated as an abort
            // rather than as a hit.
            if (_bomb == null && now < _impactTime - 0.2f) { Stop(); return; }
            Place(now);
        }
        catch { Stop(); }
    }

    private static void Place(float now)
    {
        if (_cam == null) return;
        var tr = _go.transform;
        if (_bomb != null && now < _impactTime)
        {
            // Ride behind and above the bomb, looking along its axis and tilted down slightly.
            var dir  = _bomb.forward;
            var up   = _bomb.up;
            // 2.75 m behind along the bomb's axis and 0.78 m above it in the bomb's own up
            // direction.
            var pos  = _bomb.position - dir * 2.75f + up * 0.78f;
            var rot  = Quaternion.LookRotation(dir, up) * Quaternion.Euler(7f, 0f, 0f);
            // Small Perlin wobble.
            float n  = Mathf.PerlinNoise(now * 9f, 0.3f) - 0.5f,
                n2 = Mathf.PerlinNoise(0.7f, now * 9f) - 0.5f;
            tr.SetPositionAndRotation(pos, rot * Quaternion.Euler(n * 0.8f, n2 * 0.8f, n * 0.6f));
            // Stores the unshaken pose so the post-impact hold starts from the steady view.
            _lastCamPos = pos; _lastDir = dir; _lastRot = rot;
            _cam.fieldOfView = 72f;
            return;
        }
        // Post-impact: hold the last frame with a shake that decays over time.
        float shake = Mathf.Exp(-Mathf.Max(0f, now - _impactTime) * 1.4f) * 0.35f;
        var rot2 = _lastRot * Quaternion.Euler(Random.Range(-1f, 1f) * shake * 8f,
                                               Random.Range(-1f, 1f) * shake * 8f, 0f);
        tr.SetPositionAndRotation(_lastCamPos + Random.insideUnitSphere * shake, rot2);
    }

    public static void Stop()
    {
        if (_go != null) Object.Destroy(_go);
        // Clearing _go makes Active false straight away, even though Destroy only takes effect at
        // the end of the frame.
        _go = null; _cam = null; _bomb = null;
    }
}

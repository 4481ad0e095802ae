using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RadioStrike;

/// <summary>
/// Keeps a height grid for the area around the player.
///
/// Each cell is filled by a ray cast down through it. The bounds of the
/// level's standing MeshRenderers that are big and not ours are then added on
/// top, so the grid also holds the height of whatever stands up from the
/// ground.
///
/// Scanning is spread over frames. The grid is rebuilt when the player moves
/// far from where it was last built. New scenes rebuild from scratch.
/// </summary>
internal static class MapScan
{
    private const int N = 128;
    private const float Cell = 40f;        // 5120 m square around the player
    private const float SkyLimit = 700f;  // ignore things this high above us (cliffs, towers)
    private const float Unknown = float.MinValue;

    private static float[]? _live;   // finished grid, Unknown where there is no ground
    private static float[]? _work;
    // Height of the top of anything that stands up and blocks flight, tallest
    // wins. The heli climbs until it clears this.
    private static float[]? _vis;
    private static Vector3 _liveOrigin, _workOrigin;
    private static float _liveYou, _workYou;
    private static bool _valid;
    private static bool _scanning;
    private static int _nextCell;
    private static int _nextRenderer;
    private static Il2CppArrayBase<MeshRenderer>? _renderers;
    private static Vector3 _workCenter, _liveCenter;

    // Every layer except layer 8.
    private static int Mask => ~(1 << 8);

    public static bool Ready => _valid;

    /// <summary>Called every rendered frame. Cheap unless a scan is running.</summary>
    public static void Tick()
    {
        if (Player.Head == null)
            return;

        Vector3 you = Player.Head.position;

        // A rebuild starts when there is no finished grid, or the player has moved more than
        // 700 m across the ground or more than 150 m up or down from where the live
        // grid was built. A scan already running is never restarted.
        if (!_scanning && (!_valid || (you - _liveCenter).WithY(0).magnitude > 700f || Mathf.Abs(you.y - _liveYou) > 150))
        {
            Begin(you);
        }

        if (!_scanning)
            return;

        try
        {
            Step();
        }
        catch (System.Exception ex)
        {
            // The scan is dropped, but _valid is left as it was. Without a finished grid, the next
            // tick starts a new scan from the beginning.
            _scanning = false;
            if (Settings.DebugLogging.Value)
                Main.Log.Warning("Map scan: " + ex.Message);
        }
    }

    /// <summary>Drop the grid so the next tick rebuilds it around wherever the player is now.</summary>
    public static void Clear()
    {
        _valid = false;
        _scanning = false;
        _renderers = null;
    }

    private static void Begin(Vector3 you)
    {
        _work ??= new float[N * N];
        _vis ??= new float[N * N];
        for (int i = 0; i < N * N; i++) { _work[i] = Unknown; _vis[i] = Unknown; }
        _workCenter = you;
        _workYou = you.y;
        // The origin is snapped to the 40 m cell lattice, then moved half the grid back so the
        // player sits near the middle. For example, x = 1234 gives floor(30.85) * 40 - 2560 =
        // -1360, so the cells cover -1360 to 3760.
        _workOrigin = new Vector3(
            Mathf.Floor(you.x / Cell) * Cell - Cell * N / 2f,
            0f,
            Mathf.Floor(you.z / Cell) * Cell - Cell * N / 2f);
        _nextCell = 0;
        _nextRenderer = 0;
        _renderers = null;
        _scanning = true;
    }

    private static void Step()
    {
        int budget = Perf.MapScanPerFrame;

        if (_nextCell < N * N)
        {
            int end = System.Math.Min(N * N, _nextCell + budget);
            while (_nextCell < end)
            {
                int ix = _nextCell % N;
                int iz = _nextCell / N;
                Vector3 p = _workOrigin + new Vector3((ix + 0.5f) * Cell, 0f, (iz + 0.5f) * Cell);
                // Each cell is sampled at its centre, half a cell in from its corner.
                _work![_nextCell] = CastDown(p, _workYou);
                _nextCell++;
            }
            return;
        }

        if (_renderers == null)
        {
            // Collecting the renderers takes a frame of its own, and the scan returns so that
            // frame does no other work.
            _renderers = Object.FindObjectsOfType<MeshRenderer>();
            _nextRenderer = 0;
            return;
        }

        Transform? head = Player.Head;
        Vector3 you = head != null ? head.position : _workCenter;
        int rendererEnd = System.Math.Min(_renderers.Length, _nextRenderer + 300);
        while (_nextRenderer < rendererEnd)
        {
            // Each renderer is guarded on its own, so one bad or destroyed object costs only its
            // own entry and the pass goes on.
            try { AddRenderer(_renderers[_nextRenderer], you); }
            catch { }
            _nextRenderer++;
        }

        if (_nextRenderer >= _renderers.Length)
        {
            // Clearance takes the tallest of the ground and what stands up on
            // it, so the grid the planners see is the one being climbed.
            for (int i = 0; i < N * N; i++)
                _work![i] = Mathf.Max(_work[i], _vis![i]);

            (_live, _work) = (_work, _live);
            _liveOrigin = _workOrigin;
            _liveYou = _workYou;
            _liveCenter = _workCenter;
            _valid = true;

            // The middle of the map is the average of all cells with ground.
            double sumX = 0, sumZ = 0;
            int count = 0;
            for (int i = 0; i < N * N; i++)
            {
                if (_live![i] != Unknown)
                {
                    sumX += i % N;
                    sumZ += i / N;
                    count++;
                }
            }
            // Turns the average cell index back into world units at the cell centre. For example,
            // an average of 63.5 gives origin + 64 * 40. With no ground cells, the spot where the
            // grid was built is used instead.
            _mid = count > 0
                ? new Vector3(_liveOrigin.x + ((float)(sumX / count) + 0.5f) * Cell, _liveYou, _liveOrigin.z + ((float)(sumZ / count) + 0.5f) * Cell)
                : _liveCenter;

            _scanning = false;
            _renderers = null;
            if (Settings.DebugLogging.Value)
                Main.Log.Msg("Map scanned for aircraft.");
        }
    }

    private static void AddRenderer(MeshRenderer r, Vector3 head)
    {
        // Disabled or inactive renderers are left out, so hidden geometry does not raise the grid.
        if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
            return;

        Bounds b = r.bounds;
        Vector3 size = b.size;

        // A flat, huge or very high object is not going to stop a heli.
        if (size.y < 3 || size.x > 350 || size.z > 350 || b.max.y > _workYou + SkyLimit)
            return;

        // Skip anything the player is inside.
        if (b.Contains(head))
            return;

        // Anything carrying a rigidbody moves when hit; it is a prop or a
        // vehicle. The grid is what the map's fixed geometry is, so leave
        // those out, along with our own objects.
        Transform? root = r.transform.root;
        if ((root != null && root.name.StartsWith("RadioStrike")) || r.GetComponentInParent<Rigidbody>() != null)
            return;

        int x0 = Mathf.Clamp(Mathf.FloorToInt((b.min.x - _workOrigin.x) / Cell), 0, N - 1);
        int x1 = Mathf.Clamp(Mathf.FloorToInt((b.max.x - _workOrigin.x) / Cell), 0, N - 1);
        int z0 = Mathf.Clamp(Mathf.FloorToInt((b.min.z - _workOrigin.z) / Cell), 0, N - 1);
        int z1 = Mathf.Clamp(Mathf.FloorToInt((b.max.z - _workOrigin.z) / Cell), 0, N - 1);
        // The indices above are clamped. Without this check, bounds lying wholly outside the grid
        // would be stamped onto the edge cells.
        if (b.max.x < _workOrigin.x || b.max.z < _workOrigin.z || b.min.x > _workOrigin.x + Cell * N || b.min.z > _workOrigin.z + Cell * N)
            return;

        float top = b.max.y;
        for (int iz = z0; iz <= z1; iz++)
        {
            for (int ix = x0; ix <= x1; ix++)
            {
                int i = iz * N + ix;
                if (top > _vis![i]) _vis[i] = top;
            }
        }
    }

    private static float CastDown(Vector3 xz, float youY)
    {
        // Ignore anything more than SkyLimit above us and keep raying past
        // such a hit, up to four times.
        float from = youY + SkyLimit + 500f;
        RaycastHit h;
        for (int i = 0; i < 4; i++)
        {
            if (!Physics.Raycast(new Vector3(xz.x, from, xz.z), Vector3.down, out h, 4000f, Mask, QueryTriggerInteraction.Ignore))
                return Unknown;
            if (h.point.y <= youY + SkyLimit)
                return h.point.y;
            // The next ray starts just under the high hit, so each pass looks below what was found
            // before. After four passes the cell stays Unknown.
            from = h.point.y - 0.5f;
        }
        return Unknown;
    }

    private static bool Index(Vector3 p, out int ix, out int iz)
    {
        ix = Mathf.FloorToInt((p.x - _liveOrigin.x) / Cell);
        iz = Mathf.FloorToInt((p.z - _liveOrigin.z) / Cell);
        return _valid && ix >= 0 && iz >= 0 && ix < N && iz < N;
    }

    public static bool InMap(Vector3 p, float margin = 0f)
    {
        if (!InMapPoint(p))
            return false;
        // A margin of 1 or less checks only the point itself. Larger margins also need ground at
        // four points that far away along x and z.
        if (margin <= 1) return true;
        return InMapPoint(p + new Vector3(margin, 0, 0)) && InMapPoint(p - new Vector3(margin, 0, 0))
            && InMapPoint(p + new Vector3(0, 0, margin)) && InMapPoint(p - new Vector3(0, 0, margin));
    }

    private static bool InMapPoint(Vector3 p)
    {
        // Inside the grid the grid answers. Outside the grid only the
        // physics ray can tell.
        if (Index(p, out int ix, out int iz))
            return _live![iz * N + ix] != Unknown;

        // When no grid exists yet, the ray is judged against the point's own height instead of the
        // player's.
        return CastDown(p, _valid ? _liveYou : p.y) != Unknown;
    }

    /// <summary>Direction back toward the middle of the map.</summary>
    public static Vector3 Inward(Vector3 p)
    {
        Vector3 c = _valid ? _mid : _liveCenter;
        if (!_valid && Player.Head != null)
            c = Player.Head.position;
        Vector3 d = c - p;
        d.y = 0;
        // Within 1 m of the middle this returns zero, so a near-zero vector is never normalised.
        return d.sqrMagnitude > 1 ? d.normalized : Vector3.zero;
    }

    private static Vector3 _mid;

    public static float Height(Vector3 p, float fallback)
    {
        // Smooth across the cell boundaries: take the highest of the four
        // cells around the point, so the ground under the heli does not
        // drop away at a cell edge.
        if (Index(p, out int ix, out int iz))
        {
            float fx = (p.x - _liveOrigin.x) / Cell - ix;
            float fz = (p.z - _liveOrigin.z) / Cell - iz;
            // Takes the neighbour on the side the point is nearer to. For example, fx = 0.3 picks
            // ix - 1 and fx = 0.7 picks ix + 1. Neighbours off the grid read as Unknown.
            int x1 = fx < 0.5f ? ix - 1 : ix + 1;
            int z1 = fz < 0.5f ? iz - 1 : iz + 1;
            float s = Unknown;
            s = Mathf.Max(s, At(ix, iz));
            s = Mathf.Max(s, At(x1, iz));
            s = Mathf.Max(s, At(ix, z1));
            s = Mathf.Max(s, At(x1, z1));
            if (s != Unknown)
                return s;
            return fallback;
        }

        // Outside the grid, the ray decides the height. With no grid, the sky limit is measured
        // from the fallback raised by 1.7.
        float h = CastDown(p, _valid ? _liveYou : fallback + 1.7f);
        return h != Unknown ? h : fallback;
    }

    private static float At(int x, int z)
    {
        if (x < 0 || z < 0 || x >= N || z >= N) return Unknown;
        return _live![z * N + x];
    }

    /// <summary>
    /// The ground surface under a point, whatever the aircraft can collide
    /// with there.
    ///
    /// A ray is cast down from above the higher of the grid height and the
    /// point itself. When it finds nothing, the grid cell under the point
    /// answers, and failing that the fallback.
    /// </summary>
    public static float Ground(Vector3 p, float fallback)
    {
        // The ray starts 60 m above whichever is higher, the grid or the point. It reaches 1500 m
        // below the grid height, so ground under a low point is still found.
        float top = Mathf.Max(Height(p, fallback), p.y) + 60f;
        if (Physics.Raycast(new Vector3(p.x, top, p.z), Vector3.down, out RaycastHit hit,
            top - Height(p, fallback) + 1500f, Mask, QueryTriggerInteraction.Ignore))
            return hit.point.y;

        if (Index(p, out int ix, out int iz))
        {
            float h = _live![iz * N + ix];
            if (h != Unknown)
                return h;
        }
        return fallback;
    }
}

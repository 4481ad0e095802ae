/*
 * Builds and animates a procedural parachute: a double-sided dome mesh with a generated striped
 * texture, shroud lines made of thin cylinders, and four riser cylinders under a separate root.
 * Make builds everything once. Follow is then called each frame to hang the canopy above a load
 * and scale it by how far it has deployed. Collapse computes a flattened ground pose for every
 * vertex and hides the risers, after which Tick morphs the mesh toward that pose over 2.6 s. The
 * material and texture are cached statically and shared by every parachute, while each instance
 * owns its mesh, which Destroy frees along with both roots.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RadioStrike
{

    internal sealed class Parachute
    {
        private const int Gores = 16;
        /// <summary>
        /// Two vertex columns per gore give 32 columns around the dome.
        /// </summary>
        private const int Seg = 2 * Gores;
        /// <summary>
        /// Seven bands of quads make eight rows of vertices from the top ring to the hem.
        /// </summary>
        private const int Rings = 7;
        /// <summary>
        /// Together with SkirtR and DomeR this fixes the height of the dome, so every shroud line
        /// is exactly this long.
        /// </summary>
        private const float LineLen = 4.4f;
        private const float SkirtR = 2.8f;
        private const float DomeR = 3.1f;
        public const float RiserLen = 1.4f;

        public GameObject Root;                    // canopy + lines
        /// <summary>
        /// The risers sit under their own root rather than Root, so Root's squash scale never
        /// distorts their lengths.
        /// </summary>
        private readonly Transform[] _risers = new Transform[4];
        private Mesh _mesh;
        /// <summary>
        /// _open holds the deployed vertex positions and _flat the ground pose in Root-local space.
        /// _work is the buffer written back to the mesh each Tick.
        /// </summary>
        private Vector3[] _open, _flat, _work;
        private float[] _s;                        // 0 apex .. 1 skirt rim, per vertex
        private Transform _lines;
        private bool _done;
        private float _seed;

        private GameObject _riserRoot;

        #region Build

        /// <summary>
        /// Static and shared by all instances, which is why Destroy leaves the material alone.
        /// </summary>
        private static Material _mat, _lineMat;

        private static Material CanopyMat()
        {
            if (_mat != null) return _mat;
            Shader sh = Fx.RealLitShader();
            if (sh == null) return null;
            // The texture is 64 by 32. Columns 0 to 31 are olive and 32 to 63 are tan, and with
            // repeat wrapping each colour spans one gore.
            const int W = 2 * Seg, H = Seg;
            var px = new Color32[W * H];
            for (int v = 0; v < H; v++)
                for (int g = 0; g < W; g++)
                {
                    Color c = g < Seg ? new Color(0.33f, 0.36f, 0.22f) : new Color(0.62f, 0.57f, 0.4f);
                    int sp = g % Seg;
                    // The first and last column of each colour band are darkened to look like
                    // seams.
                    if (sp == 0 || sp == Seg - 1) c *= 0.72f;          // suture lines
                    // The uv v coordinate is 1 at the apex, so the top three rows shade the apex
                    // and rows 0 and 1 darken the hem.
                    if (v >= H - 3) c *= 0.65f;                        // top of the dome: shaded
                    if (v <= 1) c *= 0.8f;
                    float n = 0.94f + 0.06f * Mathf.PerlinNoise(g * 0.31f, v * 0.37f);
                    c *= n;
                    px[v * W + g] = new Color32(
                        (byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255),
                        (byte)(Mathf.Clamp01(c.b) * 255), 255);
                }
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, true)
            { name = "RadioStrike_Canopy", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            tex.SetPixels32(new Il2CppStructArray<Color32>(px));
            // Passing true rebuilds the mipmaps the texture was created with.
            tex.Apply(true);
            // Keeps Unity's sweep of unused assets from freeing the cached texture and material.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var m = new Material(sh) { name = "RadioStrike_CanopyMat", hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Each property is set only if the found shader has it, which covers both the
            // _BaseMap/_BaseColor and _MainTex/_Color naming.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.12f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.12f);
            _mat = m;
            return m;
        }

        /// <summary>Builds the canopy mesh (origin at the line attach point), its shroud lines
        /// and four risers. Null when no lit shader is available.</summary>
        public static Parachute Make()
        {
            Material mat = CanopyMat();
            if (mat == null) return null;
            var p = new Parachute();
            p._seed = Random.value * 100f;
            p.Root = new GameObject("RadioStrike_Parachute");

            // k is the dome's angle at the skirt: asin(2.8 / 3.1) is about 1.13 rad.
            float k = Mathf.Asin(SkirtR / DomeR);                          // the skirt, k
            // sqrt(4.4² - 2.8²) is about 3.39, the hem height that puts the hem exactly LineLen
            // from the origin.
            float shoulderH = Mathf.Sqrt(LineLen * LineLen - SkirtR * SkirtR);
            // Shifts the dome's centre to y of about 2.06, so the hem ring lands at y 3.39 with
            // radius 2.8.
            float shoulderY = shoulderH - DomeR * Mathf.Cos(k);            // skirt sits at the lines' height
            // Ring 0 starts about 0.105 rad off the axis, leaving a small vent instead of a single
            // apex point.
            const float apexR = 0.1f * Mathf.PI / 3f;

            // 8 rings by 33 columns give 264 vertices per face, and 528 in total.
            int n = (Rings + 1) * (Seg + 1);
            var v = new Vector3[n * 2];                                // [0,n) front, [n,2n) back
            var uv = new Vector2[n * 2];
            var s = new float[n * 2];
            for (int ring = 0; ring <= Rings; ring++)
            {
                float q = ring / (float)Rings;
                float phi = Mathf.Lerp(apexR, k, q);
                for (int gor = 0; gor <= Seg; gor++)
                {
                    // Column 32 repeats column 0's position with u equal to 8, so the texture
                    // wraps around without stretching across the seam.
                    float th = gor / (float)Seg * Mathf.PI * 2f;           // Seg + 1 columns: the seam is doubled for the texture
                    float rim = gor % 2 == 1 ? 1f : 0f;                    // alternate gores a little fuller
                    // Odd columns bulge outward by up to 5.5%, following a sine over the dome's
                    // height.
                    float r = DomeR * Mathf.Sin(phi) * (1f + 0.055f * rim * Mathf.Sin(phi / k * Mathf.PI * 0.9f + 0.2f));
                    float y = shoulderY + DomeR * Mathf.Cos(phi);
                    if (ring == Rings) y += 0.2f * rim;                    // scalloped hem
                    var vert = new Vector3(Mathf.Cos(th) * r, y, Mathf.Sin(th) * r);
                    int a = ring * (Seg + 1) + gor, b = a + n;
                    v[a] = v[b] = vert;
                    // u runs 0 to 8 around the dome, a quarter per column, so each texture repeat
                    // covers two gores.
                    uv[a] = new Vector2(gor / (float)Seg * Gores * 0.5f, 1f - q);
                    uv[b] = uv[a];
                    s[a] = s[b] = q;
                }
            }
            // 32 columns by 7 bands by two faces by six indices is 2688.
            var tri = new int[Seg * Rings * 2 * 6];
            int t = 0;
            for (int ring = 0; ring < Rings; ring++)
                for (int gor = 0; gor < Seg; gor++)
                {
                    int a = ring * (Seg + 1) + gor, b = a + 1, c = a + (Seg + 1), d = c + 1;
                    tri[t++] = a; tri[t++] = b; tri[t++] = c;
                    tri[t++] = b; tri[t++] = d; tri[t++] = c;
                    // The back face reuses duplicated vertices with the opposite winding, so both
                    // sides render and get their own normals.
                    int A = a + n, B = b + n, C = c + n, D = d + n;            // back face
                    tri[t++] = A; tri[t++] = C; tri[t++] = B;
                    tri[t++] = B; tri[t++] = C; tri[t++] = D;
                }
            var mesh = new Mesh
            { name = "RadioStrike_Canopy", vertices = new Il2CppStructArray<Vector3>(v), uv = new Il2CppStructArray<Vector2>(uv), triangles = new Il2CppStructArray<int>(tri) };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // keep the front face's normals pointing outward
            var nrm = mesh.normals;
            // Vertex 99 is ring 3, column 0 of the front face. If its normal points toward the
            // dome's centre, every triangle is flipped, back faces included, so the two faces stay
            // opposite.
            if (nrm != null && nrm.Length > 0 && Vector3.Dot(nrm[99], v[99] - new Vector3(0f, shoulderY, 0f)) < 0f)
            {
                for (int i = 0; i < tri.Length; i += 3) { int tmp = tri[i + 1]; tri[i + 1] = tri[i + 2]; tri[i + 2] = tmp; }
                mesh.triangles = new Il2CppStructArray<int>(tri);
                mesh.RecalculateNormals();
            }
            p._mesh = mesh;
            p._open = v;
            // A separate copy, so Tick can write into it without changing the deployed pose.
            p._work = (Vector3[])v.Clone();
            p._s = s;

            var canopy = new GameObject("Canopy");
            canopy.transform.SetParent(p.Root.transform, false);
            var mf = canopy.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = canopy.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = Perf.Shadows;

            // shroud lines from the attach point to the hem
            Color lc = new Color(0.16f, 0.16f, 0.13f);
            p._lines = new GameObject("Lines").transform;
            p._lines.SetParent(p.Root.transform, false);
            // Even columns 0 to 30 give 16 lines, one per gore, from the origin to the hem.
            for (int gor = 0; gor < Seg; gor += 2) // 16 shroud lines, one per other column
            {
                // The row at index Rings is the hem.
                Vector3 hem = v[Rings * (Seg + 1) + gor];
                Line(p._lines, Vector3.zero, hem, lc, 0.012f);
            }

            // risers: four, from the canopy to the load's corners
            p._riserRoot = new GameObject("RadioStrike_ParachuteRisers");
            for (int i = 0; i < 4; i++)
            {
                var r = Fx.Primitive(PrimitiveType.Cylinder, new Color(0.1f, 0.1f, 0.09f), false, "Riser");
                r.transform.SetParent(p._riserRoot.transform, false);
                p._risers[i] = r.transform;
            }
            return p;
        }

        private static Transform Line(Transform parent, Vector3 a, Vector3 b, Color c, float thick)
        {
            var o = Fx.Primitive(PrimitiveType.Cylinder, c, false, "Line");
            o.transform.SetParent(parent, false);
            Vector3 d = b - a;
            o.transform.localPosition = (a + b) * 0.5f;
            o.transform.localRotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
            // The y scale is half the length, matching Unity's cylinder, which is two units tall.
            o.transform.localScale = new Vector3(thick, d.magnitude * 0.5f, thick);
            return o.transform;
        }

        #endregion Build
        #region Motion

        /// <summary>Hang it <see cref="RiserLen"/> above the load's top, in the load's rotation;
        /// <paramref name="open"/> 0..1 is how far it has deployed.</summary>
        public void Follow(Transform load, float loadTop, float open, float now)
        {
            // After Collapse the canopy stops following, so the Root-local ground pose stays
            // valid.
            if (Root == null || load == null || _collapseAt >= 0f)
                return;
            // Zero while the parachute is still closed, so the breathing only appears as it opens.
            float wob = Mathf.Sin(now * 2.1f + _seed) * open;              // breathing, only once it's open
            // At open 0 the canopy is 0.06 wide and 0.55 tall. At open 1 it is full size,
            // breathing by ±2.5% in width and ∓3% in height.
            float width = Mathf.Lerp(0.06f, 1f, open) * (1f + 0.025f * wob);   // squashed while it opens
            float height = Mathf.Lerp(0.55f, 1f, open) * (1f - 0.03f * wob);
            // Root's origin is the line attach point, set RiserLen above the centre of the load's
            // top.
            Vector3 apex = load.TransformPoint(new Vector3(0f, loadTop + RiserLen, 0f));
            Root.transform.SetPositionAndRotation(apex, load.rotation);
            Root.transform.localScale = new Vector3(width, height, width);
            PlaceRisers(load, loadTop);
        }

        private void PlaceRisers(Transform load, float loadTop)
        {
            for (int i = 0; i < 4; i++)
            {
                var r = _risers[i];
                if (r == null) continue;
                // Bit 0 picks left or right and bit 1 picks back or front, giving the four corners
                // at ±0.42.
                float side = (i & 1) == 0 ? -0.42f : 0.42f;
                float fore = (i & 2) == 0 ? -0.42f : 0.42f;
                Vector3 hook = load.TransformPoint(new Vector3(side, loadTop, fore));
                Vector3 to = Root.transform.position;
                Vector3 d = to - hook;
                // Each riser is placed at the midpoint and scaled to half the hook-to-root
                // distance, like Line.
                r.position = (to + hook) * 0.5f;
                r.rotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
                r.localScale = new Vector3(0.022f, d.magnitude * 0.5f, 0.022f);
            }
        }

        /// <summary>Release: the canopy settles on the ground downwind of the load over the
        /// next few seconds (see <see cref="Tick"/>), and the risers are hidden.</summary>
        private float _collapseAt = -1f;

        /// <summary>
        /// Uses Root's transform at this moment, so the ground targets are expressed in that frame.
        /// A second call does nothing.
        /// </summary>
        public void Collapse(Vector3 loadPos, Vector3 wind, float groundY, float now)
        {
            if (Root == null || _collapseAt >= 0f)
                return;
            _collapseAt = now;
            Vector3 fall = new Vector3(wind.x, 0f, wind.z);
            // Horizontal wind below 0.05 picks a random fall direction instead.
            if (fall.sqrMagnitude < 0.0025f) fall = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
            fall.Normalize();
            Vector3 side = new Vector3(fall.z, 0f, -fall.x);
            var tf = Root.transform;
            // The angle of the fall direction in the canopy's local xz plane, so ang below is each
            // vertex's angle from downwind.
            float a0 = Mathf.Atan2(tf.InverseTransformDirection(fall).z, tf.InverseTransformDirection(fall).x);
            _flat = new Vector3[_open.Length];
            for (int i = 0; i < _open.Length; i++)
            {
                Vector3 o = _open[i];
                float sp = _s[i];
                float ang = Mathf.Atan2(o.z, o.x) - a0;
                // lie downwind of the load, spread sideways, with a rumpled height
                float trail = 0.9f + (1f - sp) * 4.6f + Mathf.Cos(ang) * 0.7f * sp;
                float wob = Mathf.Sin(ang) * (0.7f + 1.7f * sp);
                // The height above the ground ranges from 0.06 to roughly 0.4, with ridges from
                // the fivefold sine and noise.
                float crimp = 0.06f + 0.28f * sp * (0.5f + 0.5f * Mathf.Sin(ang * 5f + sp * 7f + _seed))
                              * (1f - 0.45f * sp)
                              + 0.08f * Mathf.PerlinNoise(ang * 2f + _seed, sp * 3f);
                Vector3 target = new Vector3(loadPos.x, groundY + crimp, loadPos.z) + fall * trail + side * wob;
                // Converted into Root-local space, which also undoes Root's current scale.
                _flat[i] = tf.InverseTransformPoint(target);
            }
            for (int i = 0; i < 4; i++) if (_risers[i] != null) _risers[i].gameObject.SetActive(false);
        }

        public void Tick(float now)
        {
            // Does nothing before Collapse or after the morph has finished.
            if (Root == null || _collapseAt < 0f || _done || _flat == null)
                return;
            float t = Mathf.Clamp01((now - _collapseAt) / 2.6f);           // shut in 2.6 s
            for (int i = 0; i < _open.Length; i++)
            {
                // Hem vertices run at 1.25 times the rate and finish at t 0.8; the apex runs at
                // the plain rate and reaches its end pose just as t hits 1.
                float k = Mathf.Clamp01(t * (1.25f - 0.25f * (1f - _s[i]))); // the apex settles a little later than the hem
                // Smoothstep easing, so each vertex starts and stops gently.
                float e = k * k * (3f - 2f * k);
                Vector3 p = Vector3.Lerp(_open[i], _flat[i], e);
                // Peaks at 0.5 above the straight path at the apex and falls to zero at the hem
                // and at both ends.
                p.y += Mathf.Sin(e * Mathf.PI) * 0.5f * (1f - _s[i]);      // and billows up while it falls
                _work[i] = p;
            }
            // The whole vertex array is copied to the mesh every frame until the morph finishes.
            _mesh.vertices = new Il2CppStructArray<Vector3>(_work);
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
            // The shroud lines vanish about 0.9 s into the collapse.
            if (t > 0.35f && _lines != null && _lines.gameObject.activeSelf)
                _lines.gameObject.SetActive(false);
            if (t >= 1f) _done = true;
        }

        #endregion Motion

        public void SetVisible(bool on)
        {
            // Both roots are toggled because the risers are not children of Root.
            if (Root != null && Root.activeSelf != on) Root.SetActive(on);
            if (_riserRoot != null && _riserRoot.activeSelf != on) _riserRoot.SetActive(on);
        }

        public void Destroy()
        {
            // Fields are nulled, so a second call does nothing.
            if (Root != null) Object.Destroy(Root);
            Root = null;
            if (_riserRoot != null) Object.Destroy(_riserRoot);
            _riserRoot = null;
            if (_mesh != null) Object.Destroy(_mesh);
            _mesh = null; // the material is shared: never destroy it
        }
    }
}

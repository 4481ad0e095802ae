// Stand-in for UnityEngine: Terrain, TerrainData (layers, size and a splat map) and TerrainLayer.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
    }

    public class TerrainData : Object
    {
        private float[,,] _alpha = new float[0, 0, 0];
        public Il2CppReferenceArray<TerrainLayer> terrainLayers { get; set; }
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public int alphamapWidth => _alpha.GetLength(1);
        public int alphamapHeight => _alpha.GetLength(0);
        public int alphamapLayers => _alpha.GetLength(2);

        // The splat map, [y, x, layer] as in the engine; replaces the whole map here.
        public void SetAlphamaps(int x, int y, float[,,] map) => _alpha = map;

        // The weights of a block, flattened [y, x, layer].
        public Il2CppStructArray<float> GetAlphamaps(int x, int y, int width, int height)
        {
            int n = alphamapLayers, i = 0;
            var a = new float[width * height * n];
            for (int v = 0; v < height; v++)
                for (int u = 0; u < width; u++)
                    for (int l = 0; l < n; l++) a[i++] = _alpha[y + v, x + u, l];
            return new Il2CppStructArray<float>(a);
        }
    }

    public class Terrain : Behaviour
    {
        public static Terrain activeTerrain => Object.FindObjectsOfType<Terrain>() is { Length: > 0 } t ? t[0] : null;
        public TerrainData terrainData { get; set; }
    }
}

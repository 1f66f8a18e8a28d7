// Stand-in for the Unity engine's graphics assets: meshes and primitives, shaders, materials, property blocks, textures, sprites. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Color[] cols = new Color[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = (Matrix4x4[])value.Clone(); }
        public int vertexCount => verts.Length;
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        /// <summary>
        /// Assigning triangles here never recalculates bounds. Unity recalculates the bounding
        /// volume when a triangle array is assigned.
        /// </summary>
        public int[] triangles { get => subMeshes.SelectMany(s => s).ToArray(); set { subMeshes.Clear(); subMeshes.Add((int[])value.Clone()); } }
        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        /// <summary>
        /// Indices are stored without checks in this stub, and bounds are left alone. Unity rejects
        /// indices that point past the vertex array and, by default, recalculates bounds in
        /// SetTriangles.
        /// </summary>
        public void SetTriangles(int[] indices, int submesh) => subMeshes[submesh] = (int[])indices.Clone();
        public void SetTriangles(List<int> indices, int submesh) => subMeshes[submesh] = indices.ToArray();
        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetNormals(List<Vector3> n) => norms = n.ToArray();
        /// <summary>
        /// Only channel 0 is kept in this stub; Unity stores the other channels as the further UV
        /// sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uvs = v.ToArray(); }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts)
            {
                lo = new Vector3(MathF.Min(lo.x, v.x), MathF.Min(lo.y, v.y), MathF.Min(lo.z, v.z));
                hi = new Vector3(MathF.Max(hi.x, v.x), MathF.Max(hi.y, v.y), MathF.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * .5f, hi - lo);
        }
        // Area-weighted face normals summed per vertex; clockwise triangles face the viewer, as in Unity.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = verts[s[i]], face = Vector3.Cross(verts[s[i + 1]] - a, verts[s[i + 2]] - a);
                    n[s[i]] += face; n[s[i + 1]] += face; n[s[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
    }

    // The built-in primitive meshes, shared like Unity's: cube of side 1, sphere of radius .5, cylinder 2 tall with radius .5.
    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh Get(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var mesh) && mesh) return mesh;
            var v = new List<Vector3>(); var t = new List<int>();
            void Quad(int a, int b, int c, int d) => t.AddRange(new[] { a, b, c, a, c, d });
            if (type == PrimitiveType.Cube)
                foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                {
                    Vector3 b = n.y != 0f ? Vector3.forward : Vector3.up, a = Vector3.Cross(n, b);
                    Quad(v.Count, v.Count + 1, v.Count + 2, v.Count + 3);
                    v.AddRange(new[] { n - a - b, n - a + b, n + a + b, n + a - b }.Select(p => p * .5f));
                }
            else
            {
                // Sphere: rings from pole to pole. Cylinder: a bottom and a top ring, and a capping fan at each end.
                bool sphere = type == PrimitiveType.Sphere;
                // The sphere is built from 9 rings of 17 vertices, 153 in all, which is far
                // coarser than Unity's built-in sphere, though its size matches.
                int rows = sphere ? 8 : 1;
                for (int i = 0; i <= rows; i++)
                    for (int j = 0; j <= 16; j++)
                    {
                        float th = MathF.PI * i / rows, ph = MathF.PI * j / 8f;
                        v.Add(sphere ? new Vector3(MathF.Sin(th) * MathF.Cos(ph), MathF.Cos(th), MathF.Sin(th) * MathF.Sin(ph)) * .5f
                                     : new Vector3(MathF.Cos(ph) * .5f, 1f - i * 2f, MathF.Sin(ph) * .5f));
                        if (i < rows && j < 16) Quad(i * 17 + j, i * 17 + j + 1, i * 17 + j + 18, i * 17 + j + 17);
                    }
                if (!sphere)
                    foreach (float y in new[] { -1f, 1f })
                    {
                        int centre = v.Count;
                        v.Add(new Vector3(0f, y, 0f));
                        for (int j = 0; j < 16; j++)
                        {
                            v.Add(new Vector3(MathF.Cos(MathF.PI * j / 8f) * .5f, y, MathF.Sin(MathF.PI * j / 8f) * .5f));
                            int a = centre + 1 + j, b = centre + 1 + (j + 1) % 16;
                            t.AddRange(y > 0f ? new[] { centre, b, a } : new[] { centre, a, b });
                        }
                    }
            }
            mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v); mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return meshes[type] = mesh;
        }
    }

    public sealed class Shader : Object
    {
        // Stand-in only: the property names the shader declares, for Material.HasProperty.
        public string[] properties = new string[0];
        public static Shader Find(string name) => global::RoR2.GameAssets.Load(name) as Shader;
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
        }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        // A property exists once set, or when the shader declares it.
        public bool HasProperty(string name) => values.ContainsKey(name) || shader != null && Array.IndexOf(shader.properties, name) >= 0;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        // Kept, as Unity does, in the "<name>_ST" vector: scale in x and y, offset in z and w.
        public void SetTextureOffset(string name, Vector2 offset)
        {
            Vector4 st = values.TryGetValue(name + "_ST", out var v) && v is Vector4 s ? s : new Vector4(1f, 1f, 0f, 0f);
            values[name + "_ST"] = new Vector4(st.x, st.y, offset.x, offset.y);
        }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels;
        /// <summary>
        /// The format and mipChain arguments are ignored here; Unity uses them to choose the pixel
        /// layout and whether mipmaps exist.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return white;
            }
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// The array is taken whatever its length in this stub, whereas Unity reports an error when
        /// it does not match width times height.
        /// </summary>
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// This does nothing in the stub, while Unity uploads the pixels to the GPU and can drop
        /// the CPU copy when makeNoLongerReadable is true.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        // No image decoder here: the texture is left as it is and false returned.
        public bool LoadImage(byte[] data) => false;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect, pivot and pixelsPerUnit arguments are ignored here, whereas Unity's
        /// Sprite.Create keeps them as the sprite's area, pivot and scale.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture };
    }
}

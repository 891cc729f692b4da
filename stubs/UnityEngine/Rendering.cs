// Stand-in for the Unity engine (UnityEngine): meshes, materials, shaders, textures (PNG decoded with
// StbImageSharp), sprites, renderers, JSON and scriptable objects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's mesh, material, texture, sprite and renderer types in memory. Meshes and
    /// textures hold plain arrays, and materials keep values only for properties their shader
    /// lists. Texture pixels come from decoding image bytes with StbImageSharp, with the rows
    /// flipped to run bottom-up.
    /// </summary>
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0]; int[] tris = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public IndexFormat indexFormat;
        public Bounds bounds;
        public Mesh() { name = ""; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public int vertexCount => verts.Length;
        public int[] triangles
        {
            get => (int[])tris.Clone();
            set
            {
                if (value.Any(i => i < 0 || i >= verts.Length)) throw new ArgumentException("Triangle index out of vertex range.");
                if (indexFormat == IndexFormat.UInt16 && verts.Length > 65536) throw new ArgumentException("Index format UInt16 cannot address every vertex.");
                tris = (int[])value.Clone();
            }
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero); foreach (var v in verts) b.Encapsulate(v); bounds = b;
        }
        /// <summary>
        /// Derives each tangent only from the normal, crossed with up or with right when nearly
        /// parallel, and ignores the UVs, whereas Unity computes tangents from the mesh's UVs and
        /// triangles; w is always 1.
        /// </summary>
        public void RecalculateTangents()
        {
            var t = new Vector4[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                var n = i < normals.Length ? normals[i] : Vector3.up; var d = Vector3.Cross(n, Vector3.up);
                if (d.sqrMagnitude < 1e-6f) d = Vector3.Cross(n, Vector3.right); d = d.normalized; t[i] = new Vector4(d.x, d.y, d.z, 1);
            }
            tangents = t;
        }
        internal void CopyFrom(Mesh m)
        {
            verts = m.verts; tris = m.tris; normals = m.normals; tangents = m.tangents; uv = m.uv; boneWeights = m.boneWeights;
            bindposes = m.bindposes; indexFormat = m.indexFormat; bounds = m.bounds;
        }
    }

    public sealed partial class Shader : Object
    {
        /// <summary>The properties a material of this shader has (the game stand-in lists them).</summary>
        public readonly HashSet<string> properties;
        public Shader(string name, params string[] properties) { this.name = name; this.properties = new HashSet<string>(properties); }
        /// <summary>
        /// Always returns null here, while Unity returns the named shader when one is available.
        /// </summary>
        public static Shader Find(string name) => null;
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source) { CopyFrom(source); }
        internal Material() { }
        internal void CopyFrom(Material m)
        {
            shader = m.shader; name = m.name;
            foreach (var p in m.values) values[p.Key] = p.Value; foreach (var k in m.keywords) keywords.Add(k);
        }
        public bool HasProperty(string property) => shader && shader.properties.Contains(property);
        void Set(string property, object value) { if (HasProperty(property)) values[property] = value; }
        T Get<T>(string property) => values.TryGetValue(property, out var v) && v is T t ? t : default;
        public void SetTexture(string property, Texture value) => Set(property, value);
        public Texture GetTexture(string property) => Get<Texture>(property);
        public void SetColor(string property, Color value) => Set(property, value);
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string property, float value) => Set(property, value);
        public float GetFloat(string property) => Get<float>(property);
        public void SetTextureScale(string property, Vector2 value) => Set(property + "_ST.scale", value);
        public void SetTextureOffset(string property, Vector2 value) => Set(property + "_ST.offset", value);
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public int anisoLevel;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed partial class Texture2D : Texture
    {
        Color32[] pixels;
        public bool readable = true;
        public readonly bool mipChain, linear;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        { Resize(width, height); this.mipChain = mipChain; this.linear = linear; name = ""; }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        static Texture2D black;
        public static Texture2D blackTexture => black ??= Filled(new Color32(0, 0, 0, 255));
        static Texture2D Filled(Color32 c) { var t = new Texture2D(4, 4) { name = "UnityBlack" }; t.SetPixels32(Enumerable.Repeat(c, 16).ToArray()); return t; }
        void Check() { if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable."); }
        public void SetPixel(int x, int y, Color c) { Check(); pixels[y * width + x] = c; }
        /// <summary>
        /// Coordinates outside the texture are always clamped here, whereas Unity clamps or repeats
        /// them according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { Check(); return pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)]; }
        public void SetPixels32(Color32[] colors) { Check(); if (colors.Length != pixels.Length) throw new ArgumentException("Pixel count does not match the texture size."); pixels = (Color32[])colors.Clone(); }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Uploads nothing and builds no mipmaps: it only checks readability and can clear it,
        /// unlike Unity, which sends the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { Check(); if (makeNoLongerReadable) readable = false; }
        internal bool Decode(byte[] data, bool markNonReadable)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            Resize(image.Width, image.Height);
            // PNG rows run top-down; texture rows run bottom-up.
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            {
                int s = ((height - 1 - y) * width + x) * 4;
                pixels[y * width + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
            }
            readable = !markNonReadable; return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable) => texture.Decode(data, markNonReadable);
        public static bool LoadImage(this Texture2D texture, byte[] data) => texture.Decode(data, false);
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height) throw new ArgumentException("Sprite rectangle lies outside the texture.");
            return new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture.name };
        }
    }

    public partial class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// Unity's material and materials getters hand back per-renderer copies, while here they
        /// return the shared materials themselves, so edits reach every user.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        public override Bounds bounds => new Bounds((rootBone ? rootBone : transform).TransformPoint(localBounds.center), localBounds.size);
    }

    public sealed partial class MeshRenderer : Renderer { }

    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Returns the shared mesh itself, while Unity's mesh getter gives this filter its own
        /// copy.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View, TransformZ }

    public sealed partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true;
        public float widthMultiplier = 1;
        public Color startColor = Color.white, endColor = Color.white;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public int numCapVertices, numCornerVertices;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class JsonUtility
    {
        static readonly System.Text.Json.JsonSerializerOptions options = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
        public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, options);
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

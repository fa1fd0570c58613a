// Stand-in for Unity's rendering types (UnityEngine): meshes, materials and textures as plain data,
// and the renderer components that hold them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View }

    public enum LightType { Spot, Point }
    public enum LightShadows { None }

    /// <summary>
    /// Mesh data is kept as plain arrays with nothing uploaded or drawn; the members commented
    /// below are the ones where this stub's behavior departs from Unity's Mesh.
    /// </summary>
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public class Mesh : Object
    {
        List<int[]> subMeshes = [[]];
        Vector3[] points = [];
        /// <summary>A copy of the vertices, as the engine hands out.</summary>
        public Vector3[] vertices { get => (Vector3[])points.Clone(); set => points = (Vector3[])value.Clone(); }
        public Vector2[] uv { get; set; } = [];
        /// <summary>Every submesh's triangles in turn; setting it leaves one submesh.</summary>
        public int[] triangles { get => subMeshes.Count == 1 ? subMeshes[0] : subMeshes.SelectMany(t => t).ToArray(); set => subMeshes = [value]; }
        public Vector3[] normals { get; set; } = [];
        public Color[] colors { get; set; } = [];
        public Color32[] colors32 { get => Array.ConvertAll(colors, c => (Color32)c); set => colors = Array.ConvertAll(value, c => (Color)c); }
        public Bounds bounds { get; set; }
        public int vertexCount => points.Length;
        public Rendering.IndexFormat indexFormat { get; set; }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) { subMeshes.Add([]); } subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The channel is ignored and the primary uv is always replaced; Unity writes the UVs to
        /// the requested channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => subMeshes[submesh] = t.ToArray();
        /// <summary>
        /// Returns the stored array, so edits change the mesh; Unity hands out a copy.
        /// </summary>
        public int[] GetTriangles(int submesh) => subMeshes[submesh];
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();

        /// <summary>The parts' submeshes, each moved by its matrix, joined into this one as one submesh or one per part.</summary>
        public void CombineMeshes(CombineInstance[] parts, bool mergeSubMeshes, bool useMatrices)
        {
            // Only positions, normals, uvs and triangles are joined; colors keep whatever this
            // mesh held before, whereas Unity's CombineMeshes also carries vertex colors across.
            List<Vector3> v = [], n = [];
            List<Vector2> u = [];
            List<int[]> t = [];
            foreach (CombineInstance part in parts)
            {
                Matrix4x4 m = useMatrices ? part.transform : Matrix4x4.identity;
                int first = v.Count;
                v.AddRange(part.mesh.vertices.Select(m.MultiplyPoint));
                n.AddRange(part.mesh.normals.Length == part.mesh.vertexCount ? part.mesh.normals.Select(x => m.MultiplyVector(x).normalized) : new Vector3[part.mesh.vertexCount]);
                u.AddRange(part.mesh.uv.Length == part.mesh.vertexCount ? part.mesh.uv : new Vector2[part.mesh.vertexCount]);
                t.Add(part.mesh.GetTriangles(part.subMeshIndex).Select(i => i + first).ToArray());
            }
            vertices = v.ToArray(); normals = n.ToArray(); uv = u.ToArray();
            subMeshes = mergeSubMeshes ? [t.SelectMany(x => x).ToArray()] : t;
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = default; return; }
            var b = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 v in points) { b.Encapsulate(v); }
            bounds = b;
        }

        /// <summary>Each vertex gets the normalised sum of the faces' normals around it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[points.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                int a = t[i], b = t[i + 1], c = t[i + 2];
                Vector3 face = Vector3.Cross(points[b] - points[a], points[c] - points[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) { n[i] = n[i].normalized; }
            normals = n;
        }
        /// <summary>
        /// Does nothing here, whereas Unity computes tangents from the normals and uvs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<string, Shader> shaders = new();
        /// <summary>The properties of the game's shaders that code asks about before setting them.</summary>
        static readonly Dictionary<string, string[]> known = new() { ["Legacy Shaders/Particles/Additive"] = ["_TintColor", "_MainTex", "_InvFade"] };
        internal string[] properties = [];
        /// <summary>
        /// Any name gives a shader, created on first request and cached; Unity returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => shaders.TryGetValue(name, out var s) ? s
            : shaders[name] = new Shader { name = name, properties = known.TryGetValue(name, out string[] p) ? p : [] };
        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
    }

    /// <summary>A shader and its named properties. A property exists once it has been set.</summary>
    public class Material : Object
    {
        readonly Dictionary<int, object> values = new();

        public Material(Shader shader)
        {
            this.shader = shader;
            foreach (string p in shader.properties) { values[Shader.PropertyToID(p)] = p == "_MainTex" ? Texture2D.whiteTexture : p == "_InvFade" ? 1f : new Color(0.5f, 0.5f, 0.5f, 0.5f); }
        }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var pair in source.values) { values[pair.Key] = pair.Value; }
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int id) => values.ContainsKey(id);
        T Get<T>(int id) => values.TryGetValue(id, out object v) && v is T t ? t : default;

        public void SetColor(string name, Color c) => values[Shader.PropertyToID(name)] = c;
        public Color GetColor(string name) => Get<Color>(Shader.PropertyToID(name));
        public void SetTexture(string name, Texture t) => values[Shader.PropertyToID(name)] = t;
        public void SetTexture(int id, Texture t) => values[id] = t;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => Get<Texture>(id);
        public void SetFloat(string name, float f) => values[Shader.PropertyToID(name)] = f;
        public void SetTextureScale(string name, Vector2 s) => values[Shader.PropertyToID(name + "_ST")] = s;
    }

    /// <summary>Per-renderer overrides of material properties.</summary>
    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new();
        public void SetColor(string name, Color c) => values[Shader.PropertyToID(name)] = c;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>A texture's pixels, row by row from the bottom, as the engine keeps them.</summary>
    public class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            pixels = new Color[width * height];
        }

        public TextureFormat format { get; }
        public static Texture2D whiteTexture { get; } = Filled(Color.white);
        static Texture2D Filled(Color c)
        {
            var t = new Texture2D(4, 4);
            t.SetPixels(Array.ConvertAll(new Color[16], _ => c));
            return t;
        }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32() => Array.ConvertAll(pixels, c => (Color32)c);
        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge, whatever wrapMode says;
        /// Unity repeats them when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) { throw new ArgumentException("SetPixels: wrong number of pixels"); }
            colors.CopyTo(pixels, 0);
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) { throw new ArgumentException("SetPixels32: wrong number of pixels"); }
            pixels = Array.ConvertAll(colors, c => (Color)c);
        }
        /// <summary>Copies a block of the active render texture's pixels in at (x, y).</summary>
        public void ReadPixels(Rect source, int x, int y, bool recalculateMipMaps)
        {
            Color[] from = RenderTexture.active.pixels;
            for (int row = 0; row < (int)source.height; row++)
                for (int col = 0; col < (int)source.width; col++)
                    SetPixel(x + col, y + row, from[((int)source.y + row) * RenderTexture.active.width + (int)source.x + col]);
        }
        /// <summary>
        /// The format stays RGBA32 and the pixels are unchanged; Unity switches the texture to a
        /// compressed format.
        /// </summary>
        public void Compress(bool highQuality) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        internal void Load(int w, int h, Color32[] rows) { width = w; height = h; pixels = Array.ConvertAll(rows, c => (Color)c); }
    }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class RenderTexture : Texture
    {
        internal Color[] pixels;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Always makes a new texture; Unity may hand back a pooled one that was released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
    }

    public static class Graphics
    {
        /// <summary>Copies the texture into the render texture, scaled by sampling.</summary>
        public static void Blit(Texture source, RenderTexture target)
        {
            // A source that is not a Texture2D, such as a RenderTexture, throws an
            // InvalidCastException here; Unity blits from any texture.
            var from = (Texture2D)source;
            for (int y = 0; y < target.height; y++)
                for (int x = 0; x < target.width; x++)
                    target.pixels[y * target.width + x] = from.GetPixelBilinear((x + 0.5f) / target.width, (y + 0.5f) / target.height);
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c)
        {
            Color32 b = c;
            return $"{b.r:X2}{b.g:X2}{b.b:X2}";
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads an 8-bit, non-interlaced PNG (grey, RGB, grey-alpha or RGBA) into the texture.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            try
            {
                if (data.Length < 8 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') { return false; }
                int w = 0, h = 0, type = 0, depth = 0;
                var idat = new MemoryStream();
                for (int p = 8; p + 8 <= data.Length;)
                {
                    int len = data[p] << 24 | data[p + 1] << 16 | data[p + 2] << 8 | data[p + 3];
                    string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                    if (kind == "IHDR")
                    {
                        w = data[p + 8] << 24 | data[p + 9] << 16 | data[p + 10] << 8 | data[p + 11];
                        h = data[p + 12] << 24 | data[p + 13] << 16 | data[p + 14] << 8 | data[p + 15];
                        depth = data[p + 16]; type = data[p + 17];
                    }
                    else if (kind == "IDAT") { idat.Write(data, p + 8, len); }
                    p += 12 + len;
                }
                int channels = type switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
                if (depth != 8 || channels == 0) { return false; }
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) { z.CopyTo(raw); }
                byte[] b = raw.ToArray();
                int stride = w * channels;
                var cur = new byte[stride]; var prev = new byte[stride];
                var result = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    int filter = b[y * (stride + 1)];
                    for (int i = 0; i < stride; i++)
                    {
                        int x = b[y * (stride + 1) + 1 + i], a = i >= channels ? cur[i - channels] : 0, up = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        int pa = Math.Abs(up - c), pb = Math.Abs(a - c), pc = Math.Abs(a + up - 2 * c);
                        int pred = filter switch { 1 => a, 2 => up, 3 => (a + up) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? up : c, _ => 0 };
                        cur[i] = (byte)(x + pred);
                    }
                    for (int px = 0; px < w; px++)
                    {
                        int o = px * channels;
                        byte r = cur[o], g = channels >= 3 ? cur[o + 1] : r, bl = channels >= 3 ? cur[o + 2] : r;
                        byte al = channels == 4 ? cur[o + 3] : channels == 2 ? cur[o + 1] : (byte)255;
                        result[(h - 1 - y) * w + px] = new Color32(r, g, bl, al);
                    }
                    (cur, prev) = (prev, cur);
                }
                tex.Load(w, h, result);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, name = texture.name };
    }

    public class Renderer : Component
    {
        Material[] slots = [];
        /// <summary>The copies this renderer made for itself by reading material or materials.</summary>
        [NonSerialized] readonly HashSet<Material> own = new();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => slots.Length > 0 ? slots[0] : null; set => slots = [value]; }
        public Material[] sharedMaterials { get => (Material[])slots.Clone(); set => slots = (Material[])value.Clone(); }
        /// <summary>The first material, copied for this renderer alone the first time it is read.</summary>
        public Material material { get => slots.Length > 0 ? Own(0) : null; set => sharedMaterial = value; }
        public Material[] materials
        {
            get { for (int i = 0; i < slots.Length; i++) { Own(i); } return (Material[])slots.Clone(); }
            set => sharedMaterials = value;
        }
        Material Own(int i)
        {
            if (slots[i] != null && !own.Contains(slots[i])) { slots[i] = new Material(slots[i]) { name = slots[i].name + " (Instance)" }; own.Add(slots[i]); }
            return slots[i];
        }
        public MaterialPropertyBlock PropertyBlock { get; private set; }
        public void SetPropertyBlock(MaterialPropertyBlock block) => PropertyBlock = block;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>A line through points, kept as data.</summary>
    public class LineRenderer : Renderer
    {
        Vector3[] points = [];
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1;
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPositions(Vector3[] p) { Array.Copy(p, points, Math.Min(p.Length, points.Length)); }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        LOD[] lods = [];
        public void SetLODs(LOD[] l) => lods = l;
        public LOD[] GetLODs() => lods;
        public void RecalculateBounds() { }
    }

    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemSimulationSpace { Local, World }

    /// <summary>Particles as plain data: they stand where they were put and nothing emits more.</summary>
    public class ParticleSystem : Component
    {
        public Particle[] m_particles = [];
        [SerializeField] ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
        [SerializeField] ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Color32 startColor { get; set; }
        }

        /// <summary>A handle on the system's main settings; writing through it changes the system.</summary>
        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem s) { system = s; }
            public ParticleSystemScalingMode scalingMode { get => system.scaling; set => system.scaling = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.space; set => system.space = value; }
        }

        public MainModule main => new(this);
        public int particleCount => m_particles.Length;

        public int GetParticles(Particle[] particles, int size)
        {
            int n = Math.Min(size, Math.Min(particles.Length, m_particles.Length));
            Array.Copy(m_particles, particles, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            m_particles = new Particle[size];
            Array.Copy(particles, m_particles, size);
        }
    }

    public class ParticleSystemRenderer : Renderer { }
}

// Stand-in for Unity's rendering types. No pixels are drawn: materials, textures, renderers,
// lights, trails, lines and cameras only hold the values set on them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Holds every value set on shaders, materials, property blocks, textures, sprites, renderers,
    /// lights, gradients, curves, cameras and asset bundles, and hands it back when read. Calls
    /// that would touch the GPU return without doing anything, and the few computed values come
    /// from simple formulas: pixel reads, blits, temporary render textures, sprite and renderer
    /// bounds, gradients and curves.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LightType { Spot, Directional, Point, Area }
    public enum GradientMode { Blend, Fixed }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        /// <summary>Every shader name is known: a renderer is not rebuilt here.</summary>
        public static Shader Find(string name) { if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader { name = name }; return s; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var kv in source._values) _values[kv.Key] = kv.Value; _keywords.UnionWith(source._keywords); renderQueue = source.renderQueue; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetColor(string n, Color value) => _values[n] = value;
        public Color GetColor(string n) => _values.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float value) => _values[n] = value;
        public float GetFloat(string n) => _values.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetInt(string n, int value) => _values[n] = (float)value;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetVector(string n, Vector4 value) => _values[n] = value;
        public void SetTexture(string n, Texture value) => _values[n] = value;
        public Texture GetTexture(string n) => _values.TryGetValue(n, out var v) ? v as Texture : null;
        /// <summary>
        /// Always true here, unlike Unity, which returns false for a property the material's shader
        /// does not declare.
        /// </summary>
        public bool HasProperty(string n) => true;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public void SetColor(string n, Color value) => _values[n] = value;
        public Color GetColor(string n) => _values.TryGetValue(n, out var v) && v is Color c ? c : Color.clear;
        public void SetFloat(string n, float value) => _values[n] = value;
        public float GetFloat(string n) => _values.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetVector(string n, Vector4 value) => _values[n] = value;
        public void Clear() => _values.Clear();
        internal void CopyTo(MaterialPropertyBlock other) { other._values.Clear(); foreach (var kv in _values) other._values[kv.Key] = kv.Value; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; this.format = format; }
        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4) { name = "UnityWhite" };
        /// <summary>Sets the size, as a decoded image does (used by ImageConversion).</summary>
        public bool Reinitialize(int w, int h) { width = w; height = h; return true; }
        /// <summary>
        /// Empty here: no pixels are copied from the active render target, unlike Unity's
        /// ReadPixels, and Apply uploads nothing.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        /// <summary>
        /// Each call builds a new texture here, and ReleaseTemporary frees nothing, unlike Unity,
        /// which reuses pooled temporary textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Both overloads do nothing here, unlike Unity, which renders the source into the
        /// destination, through the material if one is given.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// Always centred on the origin here, whatever the pivot, unlike Unity, whose sprite bounds
        /// shift with the pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border, name = texture?.name ?? "" };
    }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; } = 14;
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Builtin = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!Builtin.TryGetValue(path, out var o)) Builtin[path] = o = typeof(T) == typeof(Font) ? new Font(path) : (Object)Activator.CreateInstance(typeof(T), true);
            return (T)o;
        }
        /// <summary>
        /// Always null here, unlike Unity, which loads the asset stored at that path in a Resources
        /// folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.All.SelectMany(g => g.Components).OfType<T>().Concat(GameObject.All.OfType<T>()).ToArray();
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Bounds bounds { get; set; }
        public void Clear() { vertices = Array.Empty<Vector3>(); triangles = Array.Empty<int>(); colors = Array.Empty<Color>(); uv = Array.Empty<Vector2>(); }
    }

    public sealed class MeshFilter : Component { public Mesh mesh { get; set; } public Mesh sharedMesh { get => mesh; set => mesh = value; } }

    public class Renderer : Component
    {
        private Material[] _materials = { new Material(Shader.Find("Standard")) };
        private MaterialPropertyBlock _block;
        public bool enabled { get; set; } = true;
        /// <summary>
        /// The getter returns the shared instance itself, so material and sharedMaterial are one
        /// object here, unlike Unity, where reading material gives this renderer its own copy.
        /// </summary>
        public Material material { get { if (_materials.Length == 0) _materials = new[] { new Material(Shader.Find("Standard")) }; return _materials[0]; } set => _materials = value == null ? Array.Empty<Material>() : new[] { value }; }
        public Material sharedMaterial { get => material; set => material = value; }
        public Material[] materials { get => _materials; set => _materials = value ?? Array.Empty<Material>(); }
        public Material[] sharedMaterials { get => _materials; set => _materials = value ?? Array.Empty<Material>(); }
        /// <summary>
        /// A fixed one-unit box at the transform's position here, unlike Unity, which computes the
        /// bounds from the rendered geometry.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public int sortingOrder { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { _block ??= new MaterialPropertyBlock(); properties.CopyTo(_block); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (_block == null) dest.Clear(); else _block.CopyTo(dest); }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public sealed class LODGroup : Component { public bool enabled { get; set; } = true; }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool emitting { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public void Clear() { }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        /// <summary>
        /// Mode is ignored and colour and alpha are always blended linearly between keys, unlike
        /// Unity's Fixed mode, which returns the colour of the next key without blending. For
        /// example, with keys white at 0 and black at 1, Evaluate(0.25) gives 0.75 grey here.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = Sample(colorKeys.Select(k => (k.time, new Vector4(k.color.r, k.color.g, k.color.b, 0f))).ToArray(), time);
            float a = SampleRaw(alphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0f, 0f, 0f))).ToArray(), time).x;
            return new Color(c.r, c.g, c.b, a);
        }
        private static Vector4 SampleRaw((float t, Vector4 v)[] keys, float time)
        {
            if (keys.Length == 0) return Vector4.one;
            var sorted = keys.OrderBy(k => k.t).ToArray();
            if (time <= sorted[0].t) return sorted[0].v;
            for (int i = 1; i < sorted.Length; i++)
                if (time <= sorted[i].t) { float f = (time - sorted[i - 1].t) / Mathf.Max(1e-6f, sorted[i].t - sorted[i - 1].t); return sorted[i - 1].v * (1 - f) + sorted[i].v * f; }
            return sorted[sorted.Length - 1].v;
        }
        private static Color Sample((float t, Vector4 v)[] keys, float time) { var v = SampleRaw(keys, time); return new Color(v.x, v.y, v.z, v.w); }
    }

    public struct Keyframe { public float time, value, inTangent, outTangent; public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; } }
    public sealed class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? Array.Empty<Keyframe>(); }
        public int length => keys.Length;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        /// <summary>
        /// Interpolates linearly between sorted keys and ignores the tangents, unlike Unity's
        /// curves, which interpolate along a curve shaped by the tangents.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            var sorted = keys.OrderBy(k => k.time).ToArray();
            if (time <= sorted[0].time) return sorted[0].value;
            for (int i = 1; i < sorted.Length; i++)
                if (time <= sorted[i].time) return Mathf.Lerp(sorted[i - 1].value, sorted[i].value, (time - sorted[i - 1].time) / Mathf.Max(1e-6f, sorted[i].time - sorted[i - 1].time));
            return sorted[sorted.Length - 1].value;
        }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 65f;
        public float nearClipPlane { get; set; } = 0.3f;
        public Vector3 ScreenToWorldPoint(Vector3 p) { float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f); return transform.TransformPoint(new Vector3((p.x - Screen.width / 2f) / f * p.z, (p.y - Screen.height / 2f) / f * p.z, p.z)); }
        public Vector3 ViewportToWorldPoint(Vector3 p) => ScreenToWorldPoint(new Vector3(p.x * Screen.width, p.y * Screen.height, p.z));
    }

    /// <summary>Asset bundles. Unity's own bundle format cannot be read here, so this stand-in reads a plain form of
    /// its own: a file whose first line is "UnityFS" (the signature a real bundle starts with) is a bundle, and each
    /// further line is one prefab asset, its name followed by the names of the components it carries, if any
    /// (e.g. "HESS_VFX_mage_warlock1 ParticleSystem"). Any other file loads as null.</summary>
    public sealed class AssetBundle : Object
    {
        /// <summary>Loaded prefabs are assets, not scene objects: they wait under an inactive root.</summary>
        private static GameObject _assets;
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromFile(string path)
        {
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
            if (lines.Length == 0 || lines[0].Trim() != "UnityFS") return null;
            if (_assets == null) { _assets = new GameObject("_AssetBundleAssets", true); _assets.SetActiveRaw(false); }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var words in lines.Skip(1).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Where(w => w.Length > 0))
            {
                var prefab = new GameObject(words[0], true);
                prefab.transform.SetParentRaw(_assets.transform);
                foreach (var component in words.Skip(1)) prefab.AddComponentRaw(ComponentType(component));
                bundle._prefabs[words[0]] = prefab;
            }
            return bundle;
        }

        /// <summary>A component named in a bundle line: Unity's own, or the game's (ZNetView).</summary>
        private static Type ComponentType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("UnityEngine." + name) ?? a.GetType(name)).FirstOrDefault(t => t != null && typeof(Component).IsAssignableFrom(t))
            ?? throw new InvalidDataException("Unknown component in asset bundle: " + name);

        public T LoadAsset<T>(string name) where T : Object => _prefabs.TryGetValue(name, out var prefab) ? prefab as T : null;
        public string[] GetAllAssetNames() => _prefabs.Keys.ToArray();
        /// <summary>Loaded prefabs stay alive (only Unload(false) is called).</summary>
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

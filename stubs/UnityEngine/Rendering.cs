// Stand-in for the Unity engine (UnityEngine): meshes, materials, shaders, textures, renderers, cameras, lights, GUI and asset bundles. Not the real engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
public enum LightShadows { None, Hard, Soft }

public sealed class Mesh : Object
{
    Vector3[] m_Vertices = new Vector3[0];
    Vector2[] m_UV = new Vector2[0];
    int[] m_Triangles = new int[0];
    internal MeshFilter m_Owner;
    public Bounds bounds { get; set; }
    public int vertexCount => m_Vertices.Length;
    public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
    public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])value.Clone(); }
    public int[] triangles { get => (int[])m_Triangles.Clone(); set { m_Triangles = (int[])value.Clone(); RecalculateBounds(); } }
    public void SetVertices(List<Vector3> v) => m_Vertices = v.ToArray();
    public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_UV = uvs.ToArray(); }
    public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) => SetTriangles(t.ToArray(), submesh, calculateBounds);
    public void SetTriangles(int[] t, int submesh, bool calculateBounds = true) { m_Triangles = (int[])t.Clone(); if (calculateBounds) RecalculateBounds(); }
    public void RecalculateBounds()
    {
        if (m_Vertices.Length == 0) { bounds = default; return; }
        Vector3 min = m_Vertices[0], max = min;
        foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
    }
    internal override Object CloneAsset() { var m = (Mesh)base.CloneAsset(); m.m_Owner = null; return m; }
    // Box of the given size (a zero size on one axis gives a flat two-triangle quad), as Unity's primitives.
    internal static Mesh Box(string name, Vector3 size)
    {
        Vector3 h = size * 0.5f;
        var m = new Mesh { name = name };
        if (size.z == 0f || size.y == 0f)
        {
            bool xy = size.z == 0f;
            Vector3 P(float a, float b) => xy ? new Vector3(a * h.x, b * h.y, 0f) : new Vector3(a * h.x, 0f, b * h.z);
            m.m_Vertices = new[] { P(-1, -1), P(1, -1), P(-1, 1), P(1, 1) };
            m.m_UV = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            m.m_Triangles = new[] { 0, 3, 1, 3, 0, 2 };
        }
        else
        {
            m.m_Vertices = new Vector3[8];
            for (int i = 0; i < 8; i++) m.m_Vertices[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            m.m_Triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
            m.m_UV = new Vector2[8];
        }
        m.RecalculateBounds();
        return m;
    }
}

public class MeshFilter : Component
{
    Mesh m_Mesh;
    public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    // Like Unity, reading .mesh gives this filter its own copy of a shared mesh.
    public Mesh mesh
    {
        get
        {
            if (m_Mesh is null || ReferenceEquals(m_Mesh.m_Owner, this)) return m_Mesh;
            m_Mesh = (Mesh)Instantiate(m_Mesh); m_Mesh.name = m_Mesh.name.Replace("(Clone)", " Instance"); m_Mesh.m_Owner = this;
            return m_Mesh;
        }
        set { m_Mesh = value; if (value != null && value.m_Owner is null) value.m_Owner = this; }
    }
}

public class Renderer : Component
{
    Material[] m_Materials = new Material[0];
    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    internal virtual Mesh BoundsMesh => null;
    // World-space AABB of the mesh bounds through the transform.
    public Bounds bounds
    {
        get { var m = BoundsMesh; return m is null ? new Bounds(transform.position, Vector3.zero) : WorldAABB(transform.localToWorldMatrix, m.bounds); }
    }
    internal static Bounds WorldAABB(Matrix4x4 m, Bounds local)
    {
        Vector3 e = local.extents;
        Vector3 we = new Vector3(
            Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
            Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
            Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
        return new Bounds(m.MultiplyPoint3x4(local.center), we * 2f);
    }
    Material Own(Material m)
    {
        if (m is null || ReferenceEquals(m.m_Owner, this)) return m;
        return new Material(m) { name = m.name + " (Instance)", m_Owner = this };
    }
    public Material sharedMaterial
    {
        get => m_Materials.Length > 0 ? m_Materials[0] : null;
        set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
    }
    public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
    // Like Unity, reading .material / .materials gives this renderer its own instances.
    public Material material
    {
        get { if (m_Materials.Length == 0) return null; return m_Materials[0] = Own(m_Materials[0]); }
        set { sharedMaterial = value; if (value != null && value.m_Owner is null) value.m_Owner = this; }
    }
    public Material[] materials
    {
        get { for (int i = 0; i < m_Materials.Length; i++) m_Materials[i] = Own(m_Materials[i]); return (Material[])m_Materials.Clone(); }
        set { sharedMaterials = value; foreach (var m in m_Materials) if (m != null && m.m_Owner is null) m.m_Owner = this; }
    }
}
public class MeshRenderer : Renderer { internal override Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh; }
public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public bool updateWhenOffscreen { get; set; }
    internal override Mesh BoundsMesh => sharedMesh;
}

public sealed class Shader : Object
{
    static readonly string[] s_BuiltIn = { "Standard", "Diffuse", "Unlit/Texture", "Unlit/Color", "Unlit/Transparent", "Sprites/Default", "UI/Default", "Particles/Standard Unlit", "Hidden/Internal-Colored" };
    static readonly Dictionary<string, Shader> s_Shaders = s_BuiltIn.ToDictionary(n => n, n => new Shader(n));
    internal Shader(string name) { this.name = name; }
    public bool isSupported { get; internal set; } = true;
    // The engine's built-in shaders only; any other name gives null.
    public static Shader Find(string name) => name != null && s_Shaders.TryGetValue(name, out var s) ? s : null;
}

public class Material : Object
{
    Dictionary<string, object> m_Props = new Dictionary<string, object>();
    internal Renderer m_Owner;
    static Material s_Default;
    internal static Material Default => s_Default ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source) { CopyPropertiesFromMaterial(source); shader = source.shader; name = source.name; }
    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    T Get<T>(string name, T fallback) => m_Props.TryGetValue(name, out var v) && v is T t ? t : fallback;
    public bool HasProperty(string name) => m_Props.ContainsKey(name) || name == "_Color" || name == "_MainTex";
    public void SetFloat(string name, float value) => m_Props[name] = value;
    public float GetFloat(string name) => Get(name, 0f);
    public void SetInt(string name, int value) => m_Props[name] = (float)value;
    public int GetInt(string name) => (int)Get(name, 0f);
    public void SetColor(string name, Color value) => m_Props[name] = (Vector4)value;
    public Color GetColor(string name) => Get(name, (Vector4)(name == "_Color" ? Color.white : default));
    public void SetVector(string name, Vector4 value) => m_Props[name] = value;
    public Vector4 GetVector(string name) => Get(name, Vector4.zero);
    public void SetTexture(string name, Texture value) => m_Props[name] = value;
    public Texture GetTexture(string name) => Get<Texture>(name, null);
    public void SetTextureOffset(string name, Vector2 value) => m_Props[name + "_ST.offset"] = value;
    public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);
    public void CopyPropertiesFromMaterial(Material m) => m_Props = new Dictionary<string, object>(m.m_Props);
    internal override Object CloneAsset() { var c = (Material)base.CloneAsset(); c.CopyPropertiesFromMaterial(this); c.m_Owner = null; return c; }
}

public class Texture : Object
{
    public virtual int width { get; set; }
    public virtual int height { get; set; }
    public TextureWrapMode wrapMode { get; set; }
}

public sealed class Texture2D : Texture
{
    Color[] m_Pixels;
    public TextureFormat format { get; }
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width; this.height = height; format = textureFormat;
        m_Pixels = new Color[width * height];
        for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Store(default);
    }
    static Texture2D s_White;
    public static Texture2D whiteTexture => s_White ??= Filled("UnityWhite", Color.white);
    static Texture2D Filled(string name, Color c) { var t = new Texture2D(4, 4) { name = name }; t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }
    // Stored as the format holds it: 8-bit channels, no alpha in RGB formats.
    Color Store(Color c)
    {
        if (format == TextureFormat.RGBA32 || format == TextureFormat.ARGB32 || format == TextureFormat.RGB24) c = (Color32)c;
        if (format == TextureFormat.RGB24) c.a = 1f;
        return c;
    }
    public void SetPixels(Color[] colors) { for (int i = 0; i < m_Pixels.Length && i < colors.Length; i++) m_Pixels[i] = Store(colors[i]); }
    public Color[] GetPixels() => (Color[])m_Pixels.Clone();
    public Color32[] GetPixels32() => m_Pixels.Select(c => (Color32)c).ToArray();
    public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = Store(c); }
    public Color GetPixel(int x, int y) => m_Pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    // Copies from RenderTexture.active (the screen, black here, when none is active); origin bottom-left.
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
    {
        var rt = RenderTexture.active;
        for (int j = 0; j < (int)source.height; j++)
            for (int i = 0; i < (int)source.width; i++)
            {
                int sx = (int)source.x + i, sy = (int)source.y + j;
                Color c = rt != null && sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height ? rt.Pixels[sy * rt.width + sx] : Color.black;
                SetPixel(destX + i, destY + j, c);
            }
    }
}

public class RenderTexture : Texture
{
    Color[] m_Pixels;
    bool m_Created;
    public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
    public int depth { get; set; }
    public static RenderTexture active { get; set; }
    // The pixel buffer; nothing draws into it, so it holds the cleared (black) image.
    internal Color[] Pixels { get { if (m_Pixels == null || m_Pixels.Length != width * height) { m_Pixels = new Color[width * height]; m_Created = true; } return m_Pixels; } }
    public bool Create() { _ = Pixels; return true; }
    public bool IsCreated() => m_Created;
    public void Release() { m_Pixels = null; m_Created = false; }
}

public class Camera : Behaviour
{
    public delegate void CameraCallback(Camera cam);
    public static CameraCallback onPreCull, onPreRender, onPostRender;
    float m_Aspect = -1f;
    Matrix4x4? m_Projection, m_View;
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public int cullingMask { get; set; } = -1;
    public float depth { get; set; }
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
    public bool allowHDR { get; set; } = true;
    public RenderTexture targetTexture { get; set; }
    public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    public int pixelWidth => (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width);
    public int pixelHeight => (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height);
    public float aspect { get => m_Aspect > 0f ? m_Aspect : pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f; set => m_Aspect = value; }
    public void ResetAspect() => m_Aspect = -1f;
    // Perspective (OpenGL convention) from fov/aspect/near/far until a matrix is assigned.
    public Matrix4x4 projectionMatrix
    {
        get => m_Projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        set => m_Projection = value;
    }
    public void ResetProjectionMatrix() => m_Projection = null;
    // View space looks down -Z; the transform's scale plays no part.
    public Matrix4x4 worldToCameraMatrix
    {
        get => m_View ?? Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f)).inverse;
        set => m_View = value;
    }
    public void ResetWorldToCameraMatrix() => m_View = null;
    public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
    // The projection with its near plane replaced by clipPlane (camera space), Lengyel's oblique formula.
    public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
    {
        Matrix4x4 m = projectionMatrix;
        Vector4 q = m.inverse * new Vector4(Mathf.Sign(clipPlane.x), Mathf.Sign(clipPlane.y), 1f, 1f);
        Vector4 c = clipPlane * (2f / Vector4.Dot(clipPlane, q));
        m[2] = c.x - m[3]; m[6] = c.y - m[7]; m[10] = c.z - m[11]; m[14] = c.w - m[15];
        return m;
    }
    // x, y in 0..1 across the view; z = distance in front of the camera in world units.
    public Vector3 WorldToViewportPoint(Vector3 p)
    {
        Vector3 v = worldToCameraMatrix.MultiplyPoint3x4(p);
        Vector4 c = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
        float w = c.w != 0f ? c.w : 1e-6f;
        return new Vector3((c.x / w + 1f) * 0.5f, (c.y / w + 1f) * 0.5f, -v.z);
    }
    public Vector3 ViewportToWorldPoint(Vector3 v)
    {
        Vector3 near = projectionMatrix.inverse.MultiplyPoint(new Vector3(v.x * 2f - 1f, v.y * 2f - 1f, -1f));
        return cameraToWorldMatrix.MultiplyPoint3x4(near * (v.z / -near.z));
    }
    public Ray ViewportPointToRay(Vector3 v)
    {
        Vector3 o = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
        return new Ray(o, o - transform.position);
    }
    // Draws nothing (no renderer is rebuilt); raises the render callbacks for this camera.
    public void Render() => RenderCallbacks(this);
    internal static void RenderCallbacks(Camera cam)
    {
        var prev = current; current = cam;
        try
        {
            foreach (var cb in new[] { onPreCull, onPreRender, onPostRender })
                try { cb?.Invoke(cam); } catch (Exception e) { Debug.LogException(e); }
        }
        finally { current = prev; }
    }
    // Copies every camera setting and the transform's world pose, like Unity.
    public void CopyFrom(Camera other)
    {
        fieldOfView = other.fieldOfView; m_Aspect = other.m_Aspect; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
        cullingMask = other.cullingMask; depth = other.depth; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
        allowHDR = other.allowHDR; targetTexture = other.targetTexture; rect = other.rect;
        m_Projection = other.m_Projection; m_View = other.m_View;
        gameObject.layer = other.gameObject.layer;
        transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
    }
    public static Camera current { get; private set; }
    static IEnumerable<Camera> Enabled() => Scene.components.OfType<Camera>().Where(c => !c.m_Destroyed && c.m_Enabled && Scene.Live(c.gameObject));
    // The first enabled camera tagged "MainCamera".
    public static Camera main => Enabled().FirstOrDefault(c => c.gameObject.CompareTag("MainCamera"));
    public static Camera[] allCameras => Enabled().ToArray();
}

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public float spotAngle { get; set; } = 30f;
    public float innerSpotAngle { get; set; } = 21.80208f;
    public LightShadows shadows { get; set; } = LightShadows.None;
    public float shadowStrength { get; set; } = 1f;
    public int cullingMask { get; set; } = -1;
    public Texture cookie { get; set; }
}

public static class RenderSettings
{
    public static AmbientMode ambientMode { get; set; }
    public static Color ambientLight { get; set; }
    public static float ambientIntensity { get; set; }
    static RenderSettings() => ResetState();
    internal static void ResetState() { ambientMode = AmbientMode.Skybox; ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f); ambientIntensity = 1f; }
}

public class Animator : Behaviour
{
}

public static class GUI
{
    public struct DrawCall { public Rect rect; public Color color; public Texture texture; }
    public static Color color { get; set; } = Color.white;
    // Stand-in only: what this frame's OnGUI drew.
    public static readonly List<DrawCall> Drawn = new List<DrawCall>();
    public static void DrawTexture(Rect position, Texture image) => Drawn.Add(new DrawCall { rect = position, color = color, texture = image });
}

// A placeholder bundle is a text file with one "Type name" line per asset; loading gives blank assets of those names.
public sealed class AssetBundle : Object
{
    readonly List<(Type type, string path)> m_Entries = new List<(Type, string)>();
    readonly Dictionary<int, Object> m_Loaded = new Dictionary<int, Object>();
    public static AssetBundle LoadFromFile(string path)
    {
        if (!File.Exists(path)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
        var b = new AssetBundle { name = Path.GetFileName(path) };
        foreach (var raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            int sp = line.IndexOf(' ');
            Type t = sp > 0 ? typeof(Object).Assembly.GetType("UnityEngine." + line.Substring(0, sp)) : null;
            if (t == null || !typeof(Object).IsAssignableFrom(t)) { Debug.LogWarning($"AssetBundle {b.name}: unknown asset line '{line}'"); continue; }
            b.m_Entries.Add((t, line.Substring(sp + 1).Trim()));
        }
        return b;
    }
    static string Short(string p) => Path.HasExtension(p) ? Path.GetFileNameWithoutExtension(p) : p;
    static bool Matches(string query, string path) =>
        string.Equals(query, path, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Path.GetFileNameWithoutExtension(query), Path.GetFileNameWithoutExtension(path), StringComparison.OrdinalIgnoreCase);
    Object Get(int i)
    {
        if (m_Loaded.TryGetValue(i, out var o)) return o;
        var (t, path) = m_Entries[i];
        string n = Short(path);
        if (t == typeof(GameObject))
        {
            // A blank model: one renderer drawing an empty mesh.
            var go = GameObject.CreateAsset(n);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = n };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            o = go;
        }
        else if (t == typeof(Shader)) o = new Shader(n);
        else o = (Object)Activator.CreateInstance(t, true);
        o.name = n;
        return m_Loaded[i] = o;
    }
    public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
    public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
    public Object LoadAsset(string name, Type type)
    {
        for (int i = 0; i < m_Entries.Count; i++)
            if (type.IsAssignableFrom(m_Entries[i].type) && Matches(name, m_Entries[i].path)) return Get(i);
        return null;
    }
    public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));
    public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();
    public Object[] LoadAllAssets(Type type) => Enumerable.Range(0, m_Entries.Count).Where(i => type.IsAssignableFrom(m_Entries[i].type)).Select(Get).ToArray();
    public string[] GetAllAssetNames() => m_Entries.Select(e => e.path.ToLowerInvariant()).ToArray();
    public bool Contains(string name) => m_Entries.Any(e => Matches(name, e.path));
    public void Unload(bool unloadAllLoadedObjects)
    {
        if (unloadAllLoadedObjects) foreach (var o in m_Loaded.Values) DestroyImmediate(o);
        m_Loaded.Clear(); m_Destroyed = true;
    }
}

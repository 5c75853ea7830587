// Stand-in for the Unity engine (UnityEngine): meshes, materials, shaders, textures, renderers, cameras, lights, GUI and asset bundles. Not the real engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's rendering types for queries rather than drawing. Meshes keep vertices only for
/// their bounds, and renderers give world bounds and per-renderer material copies. Materials keep
/// some properties, cameras compute projection and view matrices, and asset bundles read a text
/// listing into blank assets.
/// </summary>
public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
public enum TextureWrapMode { Repeat }
public enum CameraClearFlags { Skybox = 1 }
public enum LightType { Spot = 0, Point = 2 }
public enum LightShadows { None }

// Holds its vertices for its bounds only.
public sealed class Mesh : Object
{
    Vector3[] m_Vertices = new Vector3[0];
    public Bounds bounds { get; set; }
    public void SetVertices(List<Vector3> v) => m_Vertices = v.ToArray();
    /// <summary>
    /// Ignored: the UVs are not kept, while Unity stores them on the mesh.
    /// </summary>
    public void SetUVs(int channel, List<Vector2> uvs) { }
    /// <summary>
    /// The triangle list and submesh are dropped; at most the bounds are recalculated from the
    /// stored vertices.
    /// </summary>
    public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) { if (calculateBounds) RecalculateBounds(); }
    public void RecalculateBounds()
    {
        if (m_Vertices.Length == 0) { bounds = default; return; }
        Vector3 min = m_Vertices[0], max = min;
        foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
    }
    // A box of the given size (flat when one axis is zero), as Unity's primitives: its two opposite corners.
    internal static Mesh Box(string name, Vector3 size)
    {
        Vector3 h = size * 0.5f;
        var m = new Mesh { name = name, m_Vertices = new[] { -h, h } };
        m.RecalculateBounds();
        return m;
    }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
    /// <summary>
    /// Write-only here; Unity's getter returns this filter's own copy of the mesh.
    /// </summary>
    public Mesh mesh { set => sharedMesh = value; }
}

public class Renderer : Component
{
    Material[] m_Materials = new Material[0];
    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; }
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
    /// <summary>
    /// Always null and read-only here, unlike Unity, where it can be set; with no BoundsMesh
    /// override, bounds is a zero-size box at the transform's position.
    /// </summary>
    public Mesh sharedMesh { get; }
    public bool updateWhenOffscreen { get; set; }
}

public sealed class Shader : Object
{
    static readonly string[] s_BuiltIn = { "Standard", "Diffuse", "Unlit/Texture", "Unlit/Color", "Unlit/Transparent", "Sprites/Default", "UI/Default", "Particles/Standard Unlit" };
    static readonly Dictionary<string, Shader> s_Shaders = s_BuiltIn.ToDictionary(n => n, n => new Shader(n));
    internal Shader(string name) { this.name = name; }
    public bool isSupported { get; } = true;
    // The engine's built-in shaders only; any other name gives null.
    public static Shader Find(string name) => name != null && s_Shaders.TryGetValue(name, out var s) ? s : null;
}

// Keeps the int, vector and texture properties, the only ones read back.
public class Material : Object
{
    Dictionary<string, object> m_Props = new Dictionary<string, object>();
    internal Renderer m_Owner;
    static Material s_Default;
    internal static Material Default => s_Default ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source) { CopyPropertiesFromMaterial(source); shader = source.shader; name = source.name; }
    public Shader shader { get; set; }
    /// <summary>
    /// Setting the color does nothing here, and SetColor ignores its value too; in Unity both
    /// change the material's color.
    /// </summary>
    public Color color { set { } }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    T Get<T>(string name, T fallback) => m_Props.TryGetValue(name, out var v) && v is T t ? t : fallback;
    public void SetInt(string name, int value) => m_Props[name] = (float)value;
    public int GetInt(string name) => (int)Get(name, 0f);
    public void SetColor(string name, Color value) { }
    public void SetVector(string name, Vector4 value) => m_Props[name] = value;
    public Vector4 GetVector(string name) => Get(name, default(Vector4));
    public void SetTexture(string name, Texture value) => m_Props[name] = value;
    public Texture GetTexture(string name) => Get<Texture>(name, null);
    /// <summary>
    /// Ignored: the offset is not stored, while Unity sets it on the texture property.
    /// </summary>
    public void SetTextureOffset(string name, Vector2 value) { }
    public void CopyPropertiesFromMaterial(Material m) => m_Props = new Dictionary<string, object>(m.m_Props);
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
        c = (Color32)c;
        if (format == TextureFormat.RGB24) c.a = 1f;
        return c;
    }
    public void SetPixels(Color[] colors) { for (int i = 0; i < m_Pixels.Length && i < colors.Length; i++) m_Pixels[i] = Store(colors[i]); }
    public Color32[] GetPixels32() => m_Pixels.Select(c => (Color32)c).ToArray();
    public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = Store(c); }
    /// <summary>
    /// A no-op here, since there is no GPU copy to upload to as in Unity; set pixels are readable
    /// at once.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    // Copies from RenderTexture.active (cleared: nothing draws into it) or the screen (black) when none is active; origin bottom-left.
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
    {
        var rt = RenderTexture.active;
        for (int j = 0; j < (int)source.height; j++)
            for (int i = 0; i < (int)source.width; i++)
            {
                int sx = (int)source.x + i, sy = (int)source.y + j;
                Color c = rt != null && sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height ? default : Color.black;
                SetPixel(destX + i, destY + j, c);
            }
    }
}

public class RenderTexture : Texture
{
    public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    public static RenderTexture active { get; set; }
    public void Release() { }
}

public class Camera : Behaviour
{
    public delegate void CameraCallback(Camera cam);
    public static CameraCallback onPreCull;
    float m_Aspect = -1f;
    Matrix4x4? m_Projection;
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public int cullingMask { get; set; } = -1;
    /// <summary>
    /// depth, clearFlags and allowHDR are fixed and read-only here, while Unity lets each be set.
    /// </summary>
    public float depth { get; }
    public CameraClearFlags clearFlags { get; } = CameraClearFlags.Skybox;
    public bool allowHDR { get; } = true;
    public RenderTexture targetTexture { get; set; }
    public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    public int pixelWidth => (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width);
    public int pixelHeight => (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height);
    public float aspect { get => m_Aspect > 0f ? m_Aspect : pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f; set => m_Aspect = value; }
    // Perspective (OpenGL convention) from fov/aspect/near/far until a matrix is assigned.
    public Matrix4x4 projectionMatrix
    {
        get => m_Projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        set => m_Projection = value;
    }
    public void ResetProjectionMatrix() => m_Projection = null;
    // View space looks down -Z; the transform's scale plays no part.
    public Matrix4x4 worldToCameraMatrix => Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f)).inverse;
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
    // Draws nothing (no renderer is rebuilt); raises onPreCull for this camera.
    public void Render() => RenderCallbacks(this);
    internal static void RenderCallbacks(Camera cam)
    {
        try { onPreCull?.Invoke(cam); } catch (Exception e) { Debug.LogException(e); }
    }
    // Copies every camera setting and the transform's world pose, like Unity.
    public void CopyFrom(Camera other)
    {
        fieldOfView = other.fieldOfView; m_Aspect = other.m_Aspect; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
        cullingMask = other.cullingMask; targetTexture = other.targetTexture; rect = other.rect;
        m_Projection = other.m_Projection;
        gameObject.layer = other.gameObject.layer;
        transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
    }
    static IEnumerable<Camera> Enabled() => Scene.components.OfType<Camera>().Where(c => !c.m_Destroyed && c.m_Enabled && Scene.Live(c.gameObject));
    // The first enabled camera tagged "MainCamera".
    public static Camera main => Enabled().FirstOrDefault(c => c.gameObject.CompareTag("MainCamera"));
}

/// <summary>
/// These settings are stored only; nothing here is lit or shadowed by them.
/// </summary>
public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public float spotAngle { get; set; } = 30f;
    public float innerSpotAngle { get; set; } = 21.80208f;
    public LightShadows shadows { get; set; }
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

public class Animator : Behaviour { }

public static class GUI
{
    public struct DrawCall { public Rect rect; public Color color; }
    public static Color color { get; set; } = Color.white;
    // Stand-in only: what this frame's OnGUI drew.
    public static readonly List<DrawCall> Drawn = new List<DrawCall>();
    /// <summary>
    /// The texture itself is not kept; only the rect and the current GUI.color are recorded.
    /// </summary>
    public static void DrawTexture(Rect position, Texture image) => Drawn.Add(new DrawCall { rect = position, color = color });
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
    public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
    public Object LoadAsset(string name, Type type)
    {
        for (int i = 0; i < m_Entries.Count; i++)
            if (type.IsAssignableFrom(m_Entries[i].type) && Matches(name, m_Entries[i].path)) return Get(i);
        return null;
    }
    public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();
    public Object[] LoadAllAssets(Type type) => Enumerable.Range(0, m_Entries.Count).Where(i => type.IsAssignableFrom(m_Entries[i].type)).Select(Get).ToArray();
}

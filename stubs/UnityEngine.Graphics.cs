// Stand-in for Unity's rendering, GUI, camera, light and JSON parts (UnityEngine, UnityEngine.Rendering,
// UnityEngine.UI, TMPro). Nothing is drawn: renderers, materials and textures only hold what is set,
// and the GUI calls and active canvas texts of a frame make up the screen text the host reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum LightProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum MaterialGlobalIlluminationFlags { None, EmissiveIsBlack }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Repeat }
    public enum LightType { Spot, Point }
    public enum LightRenderMode { Auto, ForcePixel }
    public enum LightShadows { None, Soft }
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum TextAlignment { Left, Center }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum EventType { MouseDown, Repaint }

    public sealed class Shader : Object
    {
        internal string[] properties = Array.Empty<string>();
        static readonly Shader[] known =
        {
            new Shader { name = "Universal Render Pipeline/Lit", properties = new[] { "_BaseMap", "_BaseColor", "_Smoothness", "_Metallic", "_MetallicGlossMap", "_BumpMap", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_EnvironmentReflections", "_SpecularHighlights", "_Surface", "_AlphaClip" } },
            new Shader { name = "Standard", properties = new[] { "_MainTex", "_Color", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_BumpMap", "_OcclusionMap", "_EmissionColor", "_EmissionMap" } },
        };
        /// <summary>
        /// Only the two names below are found and any other name gives null here, while Unity also
        /// finds the other shaders included in the build.
        /// </summary>
        public static Shader Find(string name) => known.FirstOrDefault(s => s.name == name);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>
        /// The colours are thrown away here and Apply does nothing, so no pixel data can be read
        /// back, unlike Unity's Texture2D.
        /// </summary>
        public void SetPixels32(Color32[] colors) { }
        public void Apply(bool updateMipmaps) { }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; private set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public int renderQueue { get; set; } = -1;

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            globalIlluminationFlags = source.globalIlluminationFlags;
            renderQueue = source.renderQueue;
        }

        public bool HasProperty(string property) => shader && shader.properties.Contains(property);
        T Get<T>(string property, T fallback) => values.TryGetValue(property, out object v) && v is T t ? t : fallback;
        public Color GetColor(string property) => Get(property, property == "_EmissionColor" ? Color.black : Color.white);
        public void SetColor(string property, Color c) => values[property] = c;
        public float GetFloat(string property) => Get(property, property == "_Smoothness" || property == "_Glossiness" ? 0.5f : property == "_EnvironmentReflections" || property == "_SpecularHighlights" ? 1f : 0f);
        public void SetFloat(string property, float f) => values[property] = f;
        public Texture GetTexture(string property) => Get<Texture>(property, null);
        public void SetTexture(string property, Texture t) => values[property] = t;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        string MainColor => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        Material[] materials = Array.Empty<Material>();
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        internal virtual Mesh LocalMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds bounds => Physics.WorldBounds(transform, LocalMesh ? LocalMesh.bounds : new Bounds(Vector3.zero, Vector3.one));
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh LocalMesh => sharedMesh;
        public void BakeMesh(Mesh mesh) { if (sharedMesh) mesh.bounds = sharedMesh.bounds; }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = (float)Math.Tan(fieldOfView * Math.PI / 360.0) * local.z;
            return new Vector3(0.5f + 0.5f * local.x / (h * aspect), 0.5f + 0.5f * local.y / h, local.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightRenderMode renderMode { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class RectTransform : Component
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 here, while Unity reports the size of the
        /// actual window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class Event
    {
        /// <summary>
        /// One shared event of type Repaint always exists here, so code that checks for MouseDown
        /// never sees one; Unity's Event.current changes with each GUI event.
        /// </summary>
        public EventType type { get; private set; } = EventType.Repaint;
        public static Event current { get; } = new Event();
    }

    public static class GUI
    {
        internal static readonly List<string> lines = new List<string>();
        public static Color color { get; set; } = Color.white;
        public static void Label(Rect position, string text) => lines.Add(text);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            lines.Add(string.Format(CultureInfo.InvariantCulture, "[texture {0}x{1} over {2}x{3} opacity {4:0.000}]", image.width, image.height, position.width, position.height, color.a));
    }

    // Unity's rules: public fields; a null string is written as ""; keys missing from the text keep
    // the field's initial value.
    public static class JsonUtility
    {
        sealed class NullAsEmpty : System.Text.Json.Serialization.JsonConverter<string>
        {
            public override bool HandleNull => true;
            public override string Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions o) => reader.GetString();
            public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions o) => writer.WriteStringValue(value ?? "");
        }

        /// <summary>
        /// System.Text.Json also writes and reads public properties, and it ignores private fields
        /// marked SerializeField, while Unity's JsonUtility handles fields only, including those
        /// private ones.
        /// </summary>
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, Converters = { new NullAsEmpty() } };
        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public sealed class GraphicRaycaster : Behaviour { }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left, Center }
    [Flags] public enum FontStyles { Normal, Bold }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }

    public sealed class TMP_FontAsset : Object { }

    public class TMP_Text : Behaviour
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}

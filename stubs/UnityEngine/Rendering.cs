// Stand-in for the Unity engine's rendering data (UnityEngine, UnityEngine.Rendering, UnityEngine.UI) and
// for TextMeshPro (TMPro): what is drawn is only kept, so it can be read back. Only the called members.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum PrimitiveType { Cube = 3, Quad = 5 }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }

    public class Mesh : Object
    {
        private readonly List<int[]> submeshes = new() { new int[0] };
        private Vector3[] points = new Vector3[0];
        private static readonly Dictionary<PrimitiveType, Mesh> primitives = new();

        public IndexFormat indexFormat;
        public Vector3[] normals = new Vector3[0];
        public Bounds bounds { get; set; }
        public int blendShapeCount { get; internal set; }

        public Vector3[] vertices
        {
            get => points;
            set { points = value; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); submeshes.RemoveRange(value, submeshes.Count - value); }
        }

        public void SetVertices(List<Vector3> v) => points = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            submeshes[submesh] = triangles;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            var b = new Bounds(points.Length > 0 ? points[0] : Vector3.zero, Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            bounds = b;
        }

        /// <summary>
        /// An empty body here, so the mesh keeps its data and stays readable; in Unity this sends
        /// the data to the GPU, and with markNoLongerReadable true it also frees the CPU copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        // The unit cube and quad, centred on the origin, as the engine's primitives are.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var mesh)) return mesh;
            mesh = new Mesh { name = type.ToString() };
            mesh.vertices = Bounds.Corners(new Vector3(0.5f, 0.5f, type == PrimitiveType.Quad ? 0f : 0.5f));
            mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            return primitives[type] = mesh;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        internal virtual Mesh DrawnMesh => null;

        // The mesh's bounds carried through the transform into world space.
        public Bounds bounds => DrawnMesh is Mesh mesh ? transform.ToWorld(mesh.bounds) : new Bounds(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private float[] weights = new float[0];
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public SkinQuality quality;
        public bool updateWhenOffscreen;

        /// <summary>
        /// The bounds here come from the shared mesh through the renderer's own transform, and
        /// bones, rootBone and localBounds are ignored; in Unity a skinned renderer's bounds follow
        /// the skinned pose.
        /// </summary>
        internal override Mesh DrawnMesh => sharedMesh;

        public float GetBlendShapeWeight(int index) => index < weights.Length ? weights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= weights.Length) System.Array.Resize(ref weights, index + 1);
            weights[index] = value;
        }
    }

    /// <summary>
    /// These have no mesh here, so their bounds are a zero-size box at the transform's position;
    /// Unity bounds the drawn particles or line.
    /// </summary>
    public class ParticleSystemRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public class Texture : Object { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new();
        private static readonly Dictionary<string, string[]> known = new()
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap", "_EmissionColor", "_Metallic", "_Glossiness" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["TextMeshPro/Distance Field"] = new[] { "_FaceColor", "_MainTex", "unity_GUIZTestMode" },
        };
        internal string[] properties;

        // The shaders the engine has built in; any other name is not found.
        public static Shader Find(string name)
        {
            if (shaders.TryGetValue(name, out var shader)) return shader;
            return known.TryGetValue(name, out var properties) ? shaders[name] = new Shader { name = name, properties = properties } : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) ? (Color)v : Color.white;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled && c.tag == "MainCamera");
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only these built-in names are known here, so a layer the project has named gives an
        /// empty string, which is not what Unity returns for it.
        /// </summary>
        public static string LayerToName(int layer) => layer switch
        {
            0 => "Default", 1 => "TransparentFX", 2 => "Ignore Raycast", 4 => "Water", 5 => "UI", _ => "",
        };
    }

    public class RectTransform : Component
    {
        public Vector2 sizeDelta;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Center = 514 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum FontStyles { Normal = 0, Bold = 1 }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        private Material material;
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool richText = true;
        public FontStyles fontStyle;
        public float outlineWidth;
        public Color32 outlineColor;

        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
        public Material fontMaterial => material ??= new Material(Shader.Find("TextMeshPro/Distance Field"));

        public Renderer renderer
        {
            get
            {
                var r = GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
                r.sharedMaterial = fontMaterial;
                return r;
            }
        }
    }

    public class TextMeshPro : TMP_Text { }
}

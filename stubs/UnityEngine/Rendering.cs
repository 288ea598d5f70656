// Stand-in for the Unity engine's rendering types: Camera (with a real perspective projection),
// textures, materials that keep their properties, shaders, meshes, renderers, Animator, asset
// bundles and Graphics. Nothing is drawn here; Blit does nothing.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum HumanBodyBones
    {
        Hips = 0,
        Head = 10
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled camera that draws to the screen.</summary>
        public static Camera main => live.OfType<Camera>().FirstOrDefault(c => !c.destroyed && c.enabled
            && c.gameObject.activeInHierarchy && c.targetTexture == null);

        // Perspective projection from the camera's pose, field of view and the screen's aspect:
        // (0,0) is bottom left, (1,1) top right, z the distance along the view direction.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tanHalf = (float)System.Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float aspect = (float)Screen.width / Screen.height;
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(
                0.5f + 0.5f * local.x / (z * tanHalf * aspect),
                0.5f + 0.5f * local.y / (z * tanHalf),
                local.z);
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; }
        public RenderTextureFormat format { get; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public int antiAliasing { get; set; }
        public bool IsCreated { get; private set; }

        /// <summary>
        /// Create only sets the flag and returns true. Unity's Create allocates the texture on the
        /// GPU.
        /// </summary>
        public bool Create() => IsCreated = true;
        public void Release() => IsCreated = false;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Any name gives a shader, made and cached on first call. Unity's Shader.Find returns null
        /// for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader s) || s == null)
                shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name ?? string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in source.scales) scales[kv.Key] = kv.Value;
            foreach (var kv in source.offsets) offsets[kv.Key] = kv.Value;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        // A property exists once it has been given a value.
        public bool HasProperty(string name) => textures.ContainsKey(name) || colors.ContainsKey(name);

        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTextureScale(string name, Vector2 value) => scales[name] = value;
        public Vector2 GetTextureScale(string name) => scales.TryGetValue(name, out Vector2 v) ? v : new Vector2(1f, 1f);
        public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;
        public Vector2 GetTextureOffset(string name) => offsets.TryGetValue(name, out Vector2 v) ? v : new Vector2(0f, 0f);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : Color.clear;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
    }

    public class MeshCollider : Collider
    {
    }

    public class Renderer : Component
    {
        private bool instanced;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }

        // The first read gives the renderer its own copy, so the shared material stays untouched.
        public Material material
        {
            get
            {
                if (!instanced && sharedMaterial != null)
                {
                    sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    instanced = true;
                }
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                instanced = true;
            }
        }

        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        // World-space box around the mesh.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                if (mesh == null || mesh.vertices.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Vector3[] world = mesh.vertices.Select(v => transform.TransformPoint(v)).ToArray();
                Vector3 min = world.Aggregate(Vector3.Min);
                Vector3 max = world.Aggregate(Vector3.Max);
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        protected override Mesh BoundsMesh => sharedMesh;
    }

    public class Animator : Behaviour
    {
        /// <summary>Bone transforms of a humanoid rig; empty for a generic one.</summary>
        public readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();

        public bool isHuman => bones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => bones.TryGetValue(humanBoneId, out Transform t) ? t : null;
    }

    public class AssetBundle : Object
    {
        /// <summary>
        /// Only checks that the file exists and never reads it, so any existing file loads as a
        /// bundle named after the file. Unity returns null for a file that is not a valid bundle.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;

        // The placeholder bundle holds no data: any material asked for by name is handed out.
        public T LoadAsset<T>(string name) where T : Object =>
            typeof(T).IsAssignableFrom(typeof(Material)) ? new Material(Shader.Find("Hidden/" + name)) { name = name } as T : null;

        /// <summary>
        /// The argument is ignored and only the bundle is destroyed. In Unity, true also unloads
        /// the assets loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }

    public static class Graphics
    {
        /// <summary>
        /// Both overloads do nothing, so dest keeps its contents. Unity's Blit draws source into
        /// dest, through mat when one is given.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }
}

// Stand-in for UnityEngine's rendering types (Renderer, Mesh, Material, Shader, Camera, CommandBuffer, textures, sprites, image loading): plain objects that keep what is set and record draws; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum SpriteMeshType
    {
        FullRect = 0
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Cache = new Dictionary<string, Shader>();

        // Never null: the same Shader per name.
        public static Shader Find(string name)
        {
            // Unity returns null when no shader has that name, while this stub creates and caches
            // one for any name, so a missing-shader check never fires here.
            if (!Cache.TryGetValue(name, out Shader shader) || shader == null)
            {
                Cache[name] = shader = new Shader { name = name };
            }
            return shader;
        }
    }

    public class Material : Object
    {
        internal Dictionary<string, object> Properties = new Dictionary<string, object>();
        internal HashSet<string> Keywords = new HashSet<string>();

        // Properties listed here exist from the start (HasProperty true), as a shader would declare them.
        public Material(Shader shader, params string[] properties)
        {
            this.shader = shader;
            foreach (string property in properties)
            {
                Properties[property] = 0f;
            }
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            Properties = new Dictionary<string, object>(source.Properties);
            Keywords = new HashSet<string>(source.Keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string name) => Properties.ContainsKey(name);
        public void SetFloat(string name, float value) => Properties[name] = value;
        public float GetFloat(string name) => Properties.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => Properties[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => Properties[name] = value;
        public Color GetColor(string name) => Properties.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetTexture(string name, Texture value) => Properties[name] = value;
        public Texture GetTexture(string name) => Properties.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => Keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => Keywords.Contains(keyword);

        internal override Object Copy() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public bool isEmpty => Values.Count == 0;
        public void SetFloat(string name, float value) => Values[name] = value;
        public float GetFloat(string name) => Values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => Values[name] = value;
        public Color GetColor(string name) => Values.TryGetValue(name, out object v) && v is Color c ? c : default;

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            Values.Clear();
            if (source != null)
            {
                foreach (KeyValuePair<string, object> pair in source.Values)
                {
                    Values[pair.Key] = pair.Value;
                }
            }
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        /// <summary>
        /// Assigning triangles here leaves bounds alone, whereas Unity recalculates the bounds
        /// automatically on that assignment; call RecalculateBounds explicitly.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];
        public Color[] colors { get; set; } = new Color[0];
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(MathF.Min(min.x, v.x), MathF.Min(min.y, v.y), MathF.Min(min.z, v.z));
                max = new Vector3(MathF.Max(max.x, v.x), MathF.Max(max.y, v.y), MathF.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            // Returns the shared mesh itself; in Unity the first read of mesh makes and assigns a
            // private copy, so edits through it do not reach other users of the shared mesh.
            get => sharedMesh;
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block; // replaced, never changed in place, so clones may share it

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                var materials = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                materials[0] = value;
                _materials = materials;
            }
        }

        public Material material
        {
            // Returns the shared material; in Unity reading material makes and assigns a
            // per-renderer copy, so changes here also reach every other renderer using the same
            // Material.
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material[] materials
        {
            // The same applies for the array: Unity's materials getter instantiates per-renderer
            // copies, while here the shared Material objects are returned.
            get => sharedMaterials;
            set => sharedMaterials = value;
        }

        // World box from the mesh bounds (or a unit box) through position and lossyScale; rotation is ignored.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                Bounds local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                Vector3 scale = transform.lossyScale;
                return new Bounds(transform.position + Vector3.Scale(local.center, scale), Vector3.Scale(local.size, Vector3.Abs(scale)));
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            var block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
            _block = block;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => _positions.Length;
            set
            {
                var positions = new Vector3[value];
                Array.Copy(_positions, positions, Math.Min(value, _positions.Length));
                _positions = positions;
            }
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public sealed class Camera : Behaviour
    {
        private List<(CameraEvent Event, CommandBuffer Buffer)> _buffers = new List<(CameraEvent, CommandBuffer)>();

        // The first enabled live camera tagged MainCamera, else the first enabled live camera.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Object o in Object.All.Values)
                {
                    if (o is Camera camera && camera.isActiveAndEnabled && !camera.gameObject.Root._asset)
                    {
                        if (camera.CompareTag("MainCamera"))
                        {
                            return camera;
                        }
                        first ??= camera;
                    }
                }
                // Unity's Camera.main returns null when no enabled camera is tagged MainCamera;
                // this stub falls back to the first enabled camera it finds.
                return first;
            }
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.Add((evt, buffer));

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) =>
            _buffers.RemoveAll(b => b.Event == evt && ReferenceEquals(b.Buffer, buffer));

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            _buffers.FindAll(b => b.Event == evt).ConvertAll(b => b.Buffer).ToArray();
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var pixels = new Color[16];
                    Array.Fill(pixels, Color.white);
                    _white.SetPixels(pixels);
                }
                return _white;
            }
        }

        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public Color[] GetPixels() => _pixels != null ? (Color[])_pixels.Clone() : new Color[width * height];

        /// <summary>
        /// Empty here, so pixels set with SetPixels are readable at once; in Unity Apply uploads
        /// them to the GPU and makeNoLongerReadable discards the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // Null (and an error) when the rectangle does not lie inside the texture.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            if (texture == null || rect.x < 0f || rect.y < 0f || rect.width <= 0f || rect.height <= 0f
                || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
            {
                Debug.LogError($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture?.width}x{texture?.height} texture.");
                return null;
            }
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public static class ImageConversion
    {
        // Reads width and height from a PNG header; false for anything else.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only the size is taken from the data and the texture's pixels are left as they were;
            // Unity decodes the image into the texture's pixels and accepts JPG data as well.
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (tex == null || data == null || data.Length < 24 || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                return false;
            }
            for (int i = 0; i < signature.Length; i++)
            {
                if (data[i] != signature[i])
                {
                    return false;
                }
            }
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        AfterForwardOpaque = 11,
        AfterEverything = 20
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CullMode
    {
        Off = 0
    }

    public enum CompareFunction
    {
        LessEqual = 4,
        NotEqual = 6,
        Always = 8
    }

    public enum StencilOp
    {
        Zero = 1,
        Replace = 2
    }

    public enum ColorWriteMask
    {
        All = 15
    }

    public class CommandBuffer
    {
        public struct Draw
        {
            public Renderer renderer;
            public Mesh mesh;
            public Material material;
            public Matrix4x4 matrix;
            public int submeshIndex;
            public int shaderPass;
        }

        private readonly List<Draw> _draws = new List<Draw>();

        public string name { get; set; } = "";
        public IReadOnlyList<Draw> Draws => _draws;

        public void Clear() => _draws.Clear();
        public void Release() => _draws.Clear();

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) =>
            _draws.Add(new Draw { mesh = mesh, matrix = matrix, material = material });

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) =>
            _draws.Add(new Draw { renderer = renderer, material = material, submeshIndex = submeshIndex, shaderPass = shaderPass });
    }
}

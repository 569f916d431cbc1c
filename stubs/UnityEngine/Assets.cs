// Stand-in for the Unity engine's assets and renderers: meshes, textures, sprites, materials,
// shaders, renderers, audio clips and events hold what they are given; nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.Events
{
    public class UnityEvent { }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        internal List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
        internal List<Vector2> uvs = new List<Vector2>();
        internal List<int> triangles = new List<int>();
        internal bool hasTangents;

        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds { get; private set; }
        public int vertexCount => vertices.Count;

        public void SetVertices(List<Vector3> v) { vertices = new List<Vector3>(v); }
        public void SetUVs(int channel, List<Vector2> uv) { uvs = new List<Vector2>(uv); }
        public void SetNormals(List<Vector3> n) { normals = new List<Vector3>(n); }
        public void SetTriangles(List<int> t, int submesh)
        {
            if (indexFormat == IndexFormat.UInt16 && vertices.Count > 65535) {
                throw new ArgumentException("Mesh has more vertices than 16-bit indices can address");
            }
            triangles = new List<int>(t);
        }
        public void RecalculateBounds()
        {
            if (vertices.Count == 0) { bounds = default; return; }
            var min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        /// <summary>
        /// Unlike Unity, which computes and stores tangents, this stub computes none and only notes
        /// whether the UVs and normals cover every vertex.
        /// </summary>
        public void RecalculateTangents() { hasTangents = uvs.Count == vertices.Count && normals.Count == vertices.Count; }
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Takes the size from the PNG header (its IHDR chunk); the pixels are not decoded.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Unity's LoadImage also reads JPG data, which gives false here; only the PNG header
            // is accepted.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) { return false; }
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        static int BigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
    }

    public class Sprite : Object
    {
        internal Texture2D texture;
        internal Rect rect;
        internal Vector2 pivot;
        internal float pixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Shader : Object
    {
        internal readonly string[] properties;

        // The host's part: the game's own shaders (stand-in only).
        public Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }

        // The engine's stock shaders.
        static readonly Shader[] builtIn = {
            new Shader("Unlit/Texture", "_MainTex"),
            new Shader("Standard", "_MainTex", "_Color"),
            new Shader("Sprites/Default", "_MainTex", "_Color"),
        };

        /// <summary>
        /// Only these three are found here; a shader made with the constructor, such as the host's
        /// "Game/Lit", gives null, whereas Unity's Find also returns other loaded shaders.
        /// </summary>
        public static Shader Find(string name) => builtIn.FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; private set; }
        public Texture mainTexture;
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
        }

        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        public void SetFloat(string property, float value) { values[property] = value; }
        public void SetColor(string property, Color value) { values[property] = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public int lightmapIndex = -1;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public int sortingLayerID, sortingOrder;
        public bool flipX;
    }

    public enum LineTextureMode { Stretch, Tile }

    public class LineRenderer : Renderer
    {
        // The engine's defaults: a line one unit wide, its texture stretched once along it.
        public float widthMultiplier = 1f;
        public LineTextureMode textureMode = LineTextureMode.Stretch;
        /// <summary>
        /// Starts with no positions, unlike a LineRenderer added in Unity, which starts with two.
        /// </summary>
        Vector3[] positions = new Vector3[0];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPositions(Vector3[] values) { Array.Copy(values, positions, Math.Min(values.Length, positions.Length)); }
        public Vector3 GetPosition(int index) => positions[index];
    }

    public class AudioClip : Object { }
}

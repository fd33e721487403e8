// Stand-in for Unity (rendering and audio as data): Shader, Material, renderers, Mesh, Texture2D, Sprite, AudioClip, Animator.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        /// <summary>
        /// A new shader is made for any name, so this never gives null, unlike Unity, which returns
        /// null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private Dictionary<int, object> _values = new Dictionary<int, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            _values = new Dictionary<int, object>(source._values);
        }
        // The main colour is _BaseColor on the render pipeline's shaders and _Color on the others.
        public Color color { get => GetColor(MainColor); set => SetColor(Shader.PropertyToID(MainColor), value); }
        private string MainColor => shader != null && shader.name.StartsWith("Universal Render Pipeline/") ? "_BaseColor" : "_Color";
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        // Every shader is taken to have the properties a caller sets and the common colour ones.
        public bool HasProperty(int id) => _values.ContainsKey(id) || id == Shader.PropertyToID("_Color") || id == Shader.PropertyToID("_BaseColor");
        public void EnableKeyword(string keyword) => _values[Shader.PropertyToID("keyword:" + keyword)] = true;
        public void SetFloat(string name, float v) => _values[Shader.PropertyToID(name)] = v;
        public void SetColor(int id, Color c) => _values[id] = c;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => _values.TryGetValue(id, out object v) && v is Color c ? c : Color.white;
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unity sets isVisible only when some camera renders the object; here it depends only on
        /// the enabled flag and the active state.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { _materials = new[] { value }; _instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set { _materials = (Material[])value.Clone(); _instanced = false; } }
        // Like Unity, reading material gives this renderer its own copy.
        public Material material
        {
            get
            {
                if (_materials.Length > 0 && _materials[0] != null && !_instanced) { _materials[0] = new Material(_materials[0]); _instanced = true; }
                return sharedMaterial;
            }
            set { _materials = new[] { value }; _instanced = true; }
        }
        private bool _instanced;
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public int[] triangles { get; private set; } = new int[0];
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        // Normals are not kept: nothing is lit.
        public void SetNormals(List<Vector3> n) { }
        public void Clear() { _vertices = new Vector3[0]; triangles = new int[0]; bounds = default; }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        // Reads the size from the PNG's IHDR chunk (big-endian width and height at bytes 16 and 20).
        public bool LoadImage(byte[] data)
        {
            // Only PNG data passes this check and no pixels are decoded, whereas Unity's LoadImage
            // also accepts JPG data and fills the texture.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[12] != (byte)'I') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// The rect and pivot are ignored and only the texture name is kept, while Unity builds the
        /// sprite from that region and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { name = texture != null ? texture.name : "" };
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int channels { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, channels = channels, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        public static int StringToHash(string name)
        {
            unchecked { int h = (int)2166136261; foreach (char c in name) h = (h ^ c) * 16777619; return h; }
        }
        public void SetFloat(int id, float value) => _floats[id] = value;
        public float GetFloat(int id) => _floats.TryGetValue(id, out float v) ? v : 0;
    }
}

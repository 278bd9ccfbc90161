// Stand-in for Unity's UnityEngine API: plain C#, no rendering or physics; written for this project's callers.
// Resources, shaders, materials, textures, meshes, renderers, colliders, camera, canvas and font: they keep what
// is set on them so it can be read back, and draw nothing.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> _registered = new Dictionary<string, Object>();
        private static readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Host only (not a Unity API): makes obj loadable under path. A GameObject becomes a prefab (see
        /// Engine.CreatePrefab): no messages reach it, and Instantiate makes the live copies.
        /// </summary>
        public static void Register(string path, Object obj)
        {
            lock (_registered)
            {
                _registered[path] = obj;
            }
            if (obj is GameObject go) go._asset = true;
        }

        /// <summary>
        /// The object registered under path if it is of type; else, for a texture type, Resources/path.png beside
        /// the assembly (size from the PNG header, pixels not decoded; the same instance on each load); else null.
        /// </summary>
        public static Object Load(string path, Type type)
        {
            lock (_registered)
            {
                if (_registered.TryGetValue(path, out Object obj) && type.IsInstanceOfType(obj)) return obj;
                if (!type.IsAssignableFrom(typeof(Texture2D))) return null;
                if (_textures.TryGetValue(path, out Texture2D texture)) return texture;
                string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".png");
                if (!File.Exists(file)) return null;
                byte[] header = new byte[24];
                using (FileStream stream = File.OpenRead(file))
                {
                    if (stream.Read(header, 0, 24) != 24 || header[1] != (byte)'P' || header[12] != (byte)'I') return null;
                }
                texture = new Texture2D(BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
                texture.name = Path.GetFileName(path);
                _textures[path] = texture;
                return texture;
            }
        }

    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

        /// <summary>The shader of that name (one instance per name).</summary>
        public static Shader Find(string name)
        {
            lock (_shaders)
            {
                if (!_shaders.TryGetValue(name, out Shader shader))
                {
                    shader = new Shader { name = name };
                    _shaders[name] = shader;
                }
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out int id))
                {
                    id = _ids.Count + 1;
                    _ids[name] = id;
                }
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name ?? "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<int, Color>(source._colors);
            _textures = new Dictionary<int, Texture>(source._textures);
            _keywords = new HashSet<string>(source._keywords);
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color c) ? c : default;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture t) ? t : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public enum TextureWrapMode
    {
        Clamp
    }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Pixels kept in memory (row 0 at the bottom), allocated on first use; Apply uploads nothing.</summary>
    public class Texture2D : Texture
    {
        private readonly int _width;
        private readonly int _height;
        private Color[] _pixels;

        public Texture2D(int width, int height)
        {
            _width = width;
            _height = height;
        }

        public override int width => _width;
        public override int height => _height;

        private Color[] Pixels() => _pixels ??= new Color[_width * _height];

        // Out-of-range coordinates are clamped.
        private int Index(int x, int y) => Math.Clamp(y, 0, _height - 1) * _width + Math.Clamp(x, 0, _width - 1);

        public void SetPixel(int x, int y, Color color) => Pixels()[Index(x, y)] = color;
        public Color GetPixel(int x, int y) => Pixels()[Index(x, y)];
        public Color[] GetPixels() => (Color[])Pixels().Clone();

        /// <summary>Copies the first width*height colours one by one: colors may be a float[] seen as Color[].</summary>
        public void SetPixels(Color[] colors)
        {
            Color[] pixels = Pixels();
            if (colors.Length < pixels.Length) throw new ArgumentException("SetPixels: the array is smaller than the texture.");
            for (int i = 0; i < pixels.Length; ++i) pixels[i] = colors[i];
        }

        public void Apply()
        {
        }
    }

    public enum MeshTopology
    {
        Lines,
        LineStrip
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private readonly Dictionary<int, int[]> _indices = new Dictionary<int, int[]>();

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = (Vector3[])value.Clone();
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            _indices[submesh] = (int[])indices.Clone();
        }

        public int[] GetIndices(int submesh) => _indices.TryGetValue(submesh, out int[] i) ? (int[])i.Clone() : new int[0];
    }

    public sealed class MeshFilter : Component
    {
        private Mesh _mesh;

        /// <summary>Created empty on first access when none was set.</summary>
        public Mesh mesh
        {
            get => _mesh ??= new Mesh();
            set => _mesh = value;
        }
    }

    public class Renderer : Component
    {
        private Material _shared_material;
        [NonSerialized] private Material _material;

        /// <summary>
        /// This renderer's own material. A copy made by Instantiate shares the original's until first read, which
        /// then copies it, so changing one copy leaves the prefab alone.
        /// </summary>
        public Material material
        {
            get => _material ??= _shared_material is null ? new Material((Shader)null) : new Material(_shared_material);
            set
            {
                _material = value;
                _shared_material = value;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
    }

    public class Camera : Behaviour
    {
    }

    public enum RenderMode
    {
        ScreenSpaceCamera
    }

    public sealed class Canvas : Behaviour
    {
        public Camera worldCamera { get; set; }
        public RenderMode renderMode { get; set; }
        public float planeDistance { get; set; } = 100f;
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public class Font : Object
    {
    }
}

// Stand-in for the Unity engine's rendering types: meshes, renderers, materials, textures, sprites,
// particles and the value types they use. Nothing is drawn; each keeps what is set on it.
using StbImageSharp;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator *(Vector3 v, float d) => new Vector3(v.x * d, v.y * d, v.z * d);

        public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###})";
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x, y, width, height;
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes the image and sizes the texture to it; bytes that are no image give false.</summary>
#if IL2CPP
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
#else
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
#endif
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Mesh : Object { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>A material made with its shader's property names; it keeps what is set on it.</summary>
    public sealed class Material : Object
    {
        private readonly System.Collections.Generic.Dictionary<string, object> _properties = new System.Collections.Generic.Dictionary<string, object>();

        public Material(string materialName, params string[] shaderProperties)
        {
            name = materialName;
            foreach (var property in shaderProperties)
                _properties[property] = null;
        }

        public Material(Material source)
        {
            name = source.name;
            color = source.color;
            mainTexture = source.mainTexture;
            foreach (var pair in source._properties)
                _properties[pair.Key] = pair.Value;
        }

        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        public Texture mainTexture { get; set; }

        public bool HasProperty(string propertyName) => _properties.ContainsKey(propertyName);

        public void SetTexture(string propertyName, Texture value) => _properties[propertyName] = value;

        public void SetColor(string propertyName, Color value) => _properties[propertyName] = value;

        public Texture GetTexture(string propertyName) => _properties.TryGetValue(propertyName, out var v) ? v as Texture : null;
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _ownCopies;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = (Material[])value.Clone();
                _ownCopies = false;
            }
        }

        /// <summary>This renderer's own copies of its materials, made on first read.</summary>
        public Material[] materials
        {
            get
            {
                if (!_ownCopies)
                {
                    _materials = System.Array.ConvertAll(_materials, m => m == null ? null : new Material(m) { name = m.name + " (Instance)" });
                    _ownCopies = true;
                }
                return (Material[])_materials.Clone();
            }
            set
            {
                _materials = (Material[])value.Clone();
                _ownCopies = true;
            }
        }

        internal override void OnCloned() => _ownCopies = false;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class ParticleSystem : Component
    {
        private Color _startColor = new Color(1f, 1f, 1f, 1f);

        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) => _system = system;

            public Color startColor
            {
                get => _system._startColor;
                set => _system._startColor = value;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class Button : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }
}

namespace TMPro
{
    public sealed class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; }
    }
}

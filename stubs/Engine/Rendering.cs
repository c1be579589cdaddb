// Stand-in for the Unity engine (UnityEngine): textures, shaders, materials, renderers and audio sources; they keep state, nothing is drawn or heard. Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        readonly int w, h;
        public TextureFormat format { get; }
        /// <summary>
        /// mipChain is ignored: unlike Unity, no mipmap levels are made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height; format = textureFormat;
            pixels = new Color[width * height];
        }
        public override int width => w;
        public override int height => h;

        Color[] Readable => pixels ?? throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        public void SetPixels(Color[] colors)
        {
            var p = Readable;
            if (colors == null || colors.Length != p.Length) throw new ArgumentException("SetPixels: array size does not match the texture size");
            Array.Copy(colors, p, p.Length);
        }
        public Color GetPixel(int x, int y) { var p = Readable; return p[Wrap(y, height) * width + Wrap(x, width)]; }
        static int Wrap(int v, int n) => ((v % n) + n) % n;
        /// <summary>
        /// Unlike Unity, nothing is uploaded and updateMipmaps is ignored; the call throws on a
        /// texture already unreadable, and makeNoLongerReadable drops the pixels so later GetPixel
        /// or SetPixels throw.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { _ = Readable; if (makeNoLongerReadable) pixels = null; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>
        {
            ["Sprites/Default"] = new Shader("Sprites/Default", 3000, "_MainTex", "_Color"),
            ["Hidden/Internal-Colored"] = new Shader("Hidden/Internal-Colored", 2000, "_Color"),
        };
        internal readonly HashSet<string> properties;
        internal readonly int queue;
        Shader(string name, int queue, params string[] properties) { this.name = name; this.queue = queue; this.properties = new HashSet<string>(properties); }
        /// <summary>
        /// Only the two names in known are found; any other name, including shaders Unity ships and
        /// would find, gives null here.
        /// </summary>
        public static Shader Find(string name) => name != null && known.TryGetValue(name, out var s) ? s : null;
    }

    public class Material : Object
    {
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        int queue = -1;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            colors = new Dictionary<string, Color>(source.colors); textures = new Dictionary<string, Texture>(source.textures);
        }
        public Shader shader { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : shader != null ? shader.queue : 2000; set => queue = value; }
        public bool HasProperty(string name) => colors.ContainsKey(name) || textures.ContainsKey(name) || shader != null && shader.properties.Contains(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : HasProperty(name) ? Color.white : Color.clear;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool instanced;
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) shared = new Material[1]; else shared = (Material[])shared.Clone(); shared[0] = value; instanced = false; }
        }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = (Material[])(value ?? new Material[0]).Clone(); instanced = false; } }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(shared); }
        /// <summary>First use copies the shared materials so this renderer owns its own instances.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    for (int i = 0; i < shared.Length; i++)
                        if (shared[i] != null) shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
                    instanced = true;
                }
                return (Material[])shared.Clone();
            }
            set { sharedMaterials = value; instanced = true; }
        }
        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set { sharedMaterial = value; instanced = true; }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            points[index] = position;
        }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed class AudioClip : Object
    {
        AudioClip() { }
        public float length { get; private set; }
        /// <summary>
        /// Unlike Unity, channels and stream are ignored and no samples are kept; only length is
        /// stored, so 44100 samples at 44100 Hz give 1 s, and a frequency of zero or less gives 0.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    /// <summary>Keeps volume and play state; a clip that does not loop stops after its length.</summary>
    public class AudioSource : Behaviour
    {
        double startedAt = -1;
        public float volume { get; set; } = 1f;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        /// <summary>
        /// Unlike Unity, no sound is produced: this is worked out from the time since Play and
        /// clip.length, so a clip that does not loop reports stopped once that time passes, and
        /// volume changes nothing.
        /// </summary>
        public bool isPlaying => startedAt >= 0 && isActiveAndEnabled && clip != null && (loop || Time.now - startedAt < clip.length);
        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            startedAt = Time.now;
        }
        public void Stop() => startedAt = -1;
    }
}

// Stand-in for UnityEngine's Shader, Material, Texture, Texture2D and RenderTexture, written from the View's
// calls. Shader.Find knows the project's own shaders (by the name on their `Shader "…"` line) and URP's Lit;
// materials keep their properties; textures only their size. Nothing reaches a GPU.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        const string UrpLit = "Universal Render Pipeline/Lit";
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static string scanned;

        Shader(string name) { this.name = name; }

        /// <summary>A shader under Application.dataPath by its declared name, URP's Lit, or null.</summary>
        public static Shader Find(string name)
        {
            if (scanned != Application.dataPath) Scan();
            return found.TryGetValue(name, out var s) ? s : null;
        }

        /// <summary>
        /// Shader.Find looks up shaders built into the player, but this stub scans the *.shader
        /// files under Application.dataPath instead. It keeps only each file's first `Shader "…"`
        /// declaration, always adds URP's Lit even when no file declares it, and rescans whenever
        /// dataPath changes.
        /// </summary>
        static void Scan()
        {
            scanned = Application.dataPath;
            found.Clear();
            found[UrpLit] = new Shader(UrpLit);
            if (!Directory.Exists(scanned)) return;
            var decl = new Regex(@"^\s*Shader\s+""([^""]+)""", RegexOptions.Multiline);
            foreach (var file in Directory.EnumerateFiles(scanned, "*.shader", SearchOption.AllDirectories))
            {
                var m = decl.Match(File.ReadAllText(file));
                if (m.Success) found[m.Groups[1].Value] = new Shader(m.Groups[1].Value);
            }
        }
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    public class Material : Object
    {
        readonly Shader shader;
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly List<string> keywords = new List<string>();

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
        }

        /// <summary>A copy with all of the source's properties.</summary>
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            keywords = new List<string>(source.keywords);
            globalIlluminationFlags = source.globalIlluminationFlags;
            renderQueue = source.renderQueue;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int renderQueue { get; set; } = 2000;

        public void SetColor(string prop, Color c) => colors[prop] = c;
        public Color GetColor(string prop) => colors.TryGetValue(prop, out var c) ? c : default;
        public void SetFloat(string prop, float f) => floats[prop] = f;
        public void SetTexture(string prop, Texture t) => textures[prop] = t;

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword)) keywords.Add(keyword);
        }

        /// <summary>
        /// Always reports success and ignores the pass index, unlike Unity, which returns false
        /// when the pass cannot be used.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public enum TextureFormat { RGBA32 = 4, R8 = 63 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    // Nothing draws or reads a texture here, so its pixels are not kept.
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixels32(Color32[] colors) { }
        public void SetPixels(Color[] colors) { }
        public void SetPixelData<T>(T[] data, int mipLevel) where T : struct { }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void ReadPixels(Rect source, int destX, int destY) { }
    }

    public sealed class RenderTexture : Texture
    {
        RenderTexture(int width, int height) { this.width = width; this.height = height; }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;

        /// <summary>
        /// This stub ignores depthBuffer and format, and each call returns a new texture that
        /// ReleaseTemporary never frees, unlike Unity, which reuses released textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }
}

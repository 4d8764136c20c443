/*
 * Builds and caches the view's rendering resources. Mats makes Lit, glow and soft-line materials
 * from a few parameters, lazily builds two procedural alpha textures, and turns a player's base
 * position into a facing axis and yaw. MeshKit builds flat-shaded primitive meshes the same way.
 * Both classes keep static dictionaries keyed by a string of the request's parameters, so repeated
 * identical requests return the same shared object and nothing here removes entries. Model is a
 * plain field holder with no behaviour.
 */
using System.Collections.Generic;
using FluxWar.Sim;
using UnityEngine;

namespace FluxWar.View
{
    /// <summary>
    /// Material and procedural texture factory; materials are cached by their parameters.
    /// </summary>
    public static class Mats
    {
        /// <summary>
        /// Each shader is looked up by name on first use and remembered. Unity's bool conversion
        /// treats a destroyed or unfound shader as false, so the lookup runs again next time.
        /// </summary>
        static Shader lit, glow, soft;
        /// <summary>
        /// Keys are a kind prefix plus the interpolated parameter values, so any two requests whose
        /// values format to the same text share one material.
        /// </summary>
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();

        /// <summary>
        /// Indexed by player; six distinct colours.
        /// </summary>
        public static readonly Color[] TeamColors = {
            Hex(0x3a8bff), Hex(0xff4a3a), Hex(0x3fc95a), Hex(0xa66bff), Hex(0xf2d23a), Hex(0x2fd4d4),
        };
        /// <summary>
        /// Same hex scheme as TeamColors but with alpha 0.4, so these render translucent.
        /// </summary>
        public static readonly Color GhostOk = Hex(0x66ff88, 0.4f);
        public static readonly Color GhostBad = Hex(0xff4444, 0.4f);
        public static readonly Color Nano = Hex(0x7dffb0, 0.35f);

        /// <summary>Axis-aligned direction from a player's base toward the map centre.</summary>
        public static Vector2Int Facing(FluxWar.Sim.Terrain t, int player)
        {
            // The clamp makes an out-of-range player use the first or last base; at least one base
            // must exist.
            var b = t.Bases[Mathf.Clamp(player, 0, t.Bases.Length - 1)];
            // Negating the base position gives the vector from the base to the origin, which this
            // treats as the map centre.
            float dx = -b.X.ToFloat(), dz = -b.Z.ToFloat();
            // Picks the dominant axis, and the 0.01 tolerance favours x on near-ties. A base at
            // (-10, -10) gives dx=10, dz=10, so the result is (1,0). A base at (0, 5) gives dx=0,
            // dz=-5, so the result is (0,-1).
            return Mathf.Abs(dx) >= Mathf.Abs(dz) - 0.01f ? new Vector2Int(dx >= 0 ? 1 : -1, 0) : new Vector2Int(0, dz >= 0 ? 1 : -1);
        }
        /// <summary>
        /// Maps +x to -90°, -x to 90° and +z (f.y) to 180°. Both -z and the zero vector fall
        /// through to 0°.
        /// </summary>
        public static float YawFor(Vector2Int f) => f.x > 0 ? -90 : f.x < 0 ? 90 : f.y > 0 ? 180 : 0;

        /// <summary>
        /// Unpacks 0xRRGGBB bytes into 0..1 channels. For example, 0x3a8bff gives r=58/255≈0.227,
        /// g=139/255≈0.545 and b=1.
        /// </summary>
        public static Color Hex(int rgb, float a = 1) => new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, a);

        static Shader Lit => lit ? lit : (lit = Shader.Find("Universal Render Pipeline/Lit"));
        static Shader GlowShader => glow ? glow : (glow = Shader.Find("FluxWar/Glow"));
        static Shader SoftShader => soft ? soft : (soft = Shader.Find("FluxWar/Soft"));

        public static Material Solid(Color c, float roughness = 0.6f, float metalness = 0.35f, Color? emissive = null, float emissiveIntensity = 0)
        {
            // Every parameter is part of the key, including emissive values that are later
            // ignored, so those requests still get separate materials.
            string key = $"solid{c}{roughness}{metalness}{emissive}{emissiveIntensity}";
            if (cache.TryGetValue(key, out var m)) return m;
            m = new Material(Lit) { name = key };
            m.SetColor("_BaseColor", c);
            // URP Lit takes smoothness rather than roughness, so the value is inverted: roughness
            // 0.6 becomes smoothness 0.4.
            m.SetFloat("_Smoothness", 1 - roughness);
            m.SetFloat("_Metallic", metalness);
            // Emission is set only when a colour is given and the intensity is positive; otherwise
            // the material stays non-emissive.
            if (emissive.HasValue && emissiveIntensity > 0)
            {
                m.EnableKeyword("_EMISSION");
                // Clearing the GI flags keeps the emission on the surface itself instead of
                // feeding global illumination.
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                // Scaling by intensity can push channels above 1 for an HDR glow; intensity 2
                // doubles every channel.
                m.SetColor("_EmissionColor", emissive.Value * emissiveIntensity);
            }
            // The assignment expression stores the new material and returns it in one step.
            return cache[key] = m;
        }

        /// <summary>Additive halo, optionally textured.</summary>
        public static Material Glow(Color c, Texture tex = null)
        {
            // A texture counts toward the key only by its name, so different textures with the
            // same name resolve to the first cached material.
            string key = $"glow{c}{(tex ? tex.name : "")}";
            if (cache.TryGetValue(key, out var m)) return m;
            m = new Material(GlowShader) { name = key };
            m.SetColor("_Color", c);
            if (tex) m.SetTexture("_MainTex", tex);
            return cache[key] = m;
        }

        /// <summary>Soft line (trail / beam), optionally drawn over terrain.</summary>
        public static Material Soft(Color c, Texture tex = null, bool onTop = false)
        {
            string key = $"soft{c}{(tex ? tex.name : "")}{onTop}";
            if (cache.TryGetValue(key, out var m)) return m;
            m = new Material(SoftShader) { name = key };
            m.SetColor("_Color", c);
            if (tex) m.SetTexture("_MainTex", tex);
            // Writing CompareFunction.Always into the shader's _ZTest property makes the line draw
            // regardless of depth, so terrain cannot hide it.
            if (onTop) m.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
            return cache[key] = m;
        }

        /// <summary>
        /// Returns an uncached copy, so changes to it do not reach the shared material that other
        /// users of the cache hold.
        /// </summary>
        public static Material Instance(Material m) => new Material(m);

        /// <summary>Soft radial glow texture.</summary>
        public static Texture2D SoftDot
        {
            get
            {
                if (softDot) return softDot;
                // A 64×64 texture that is built once and then returned from the softDot field on
                // later calls.
                int s = 64;
                var t = new Texture2D(s, s, TextureFormat.RGBA32, false) { name = "softdot", wrapMode = TextureWrapMode.Clamp };
                var px = new Color32[s * s];
                for (int y = 0; y < s; y++) for (int x = 0; x < s; x++)
                {
                    // Pixel-centre distance from the texture centre, normalised so the midpoint of
                    // each edge is 1 and the corners exceed 1.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(s / 2f, s / 2f)) / (s / 2f);
                    float a = Mathf.Clamp01(1 - d);
                    // A smoothstep ease on the linear falloff. At pixel (48,32), d≈0.516 and
                    // a≈0.484, which eases to ≈0.476 (alpha 121). Corners clamp to 0.
                    a = a * a * (3 - 2 * a);
                    px[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
                t.SetPixels32(px); t.Apply();
                return softDot = t;
            }
        }
        static Texture2D softDot;

        /// <summary>Soft line texture: luminous core, feathered edges.</summary>
        public static Texture2D SoftLine
        {
            get
            {
                if (softLine) return softLine;
                int t = 32;
                // Only 4 pixels wide because alpha varies along y alone; the clamp wrap mode
                // repeats the edge columns.
                var tex = new Texture2D(4, t, TextureFormat.RGBA32, false) { name = "softline", wrapMode = TextureWrapMode.Clamp };
                var px = new Color32[4 * t];
                for (int y = 0; y < t; y++)
                {
                    // d is 0 at the middle row and nears 1 at the edges. Row 0 gives d≈0.969, so
                    // alpha≈15; row 16 gives d≈0.031, so alpha≈255.
                    float d = Mathf.Abs((y + 0.5f) / t - 0.5f) * 2;
                    byte a = (byte)(Mathf.Clamp01(1 - d * d) * 255);
                    for (int x = 0; x < 4; x++) px[y * 4 + x] = new Color32(255, 255, 255, a);
                }
                tex.SetPixels32(px); tex.Apply();
                return softLine = tex;
            }
        }
        static Texture2D softLine;
    }

    // ------------------------------------------------------------------ meshes

    public static class MeshKit
    {
        /// <summary>
        /// Meshes are shared per key, so editing a returned mesh changes every object that uses it.
        /// </summary>
        static readonly Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();

        /// <summary>
        /// The make function runs only on a cache miss, and its result is stored under the key.
        /// </summary>
        static Mesh Cached(string key, System.Func<Mesh> make) => cache.TryGetValue(key, out var m) ? m : cache[key] = make();

        /// <summary>
        /// Every triangle owns its three vertices and the indices are simply 0..n-1. With no shared
        /// vertices, RecalculateNormals yields per-face normals and so hard flat shading. No UVs
        /// are set.
        /// </summary>
        static Mesh Flat(List<Vector3> tris, string name)
        {
            var ints = new int[tris.Count]; for (int i = 0; i < ints.Length; i++) ints[i] = i;
            var m = new Mesh { name = name };
            m.SetVertices(tris); m.SetTriangles(ints, 0); m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Splits a quad into triangles a-b-c and a-c-d, so the order of the four corners decides
        /// which side faces front.
        /// </summary>
        static void Quad(List<Vector3> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d) { t.Add(a); t.Add(b); t.Add(c); t.Add(a); t.Add(c); t.Add(d); }

        /// <summary>
        /// A unit cube centred on the origin with 36 unshared vertices; h halves the ±1 corners to
        /// ±0.5.
        /// </summary>
        public static Mesh Box() => Cached("box", () =>
        {
            var t = new List<Vector3>();
            Vector3 P(float x, float y, float z, float h) => new Vector3(x * h, y * h, z * h);
            float h = 0.5f;
            Quad(t, P(-1, -1, 1, h), P(1, -1, 1, h), P(1, 1, 1, h), P(-1, 1, 1, h));
            Quad(t, P(1, -1, -1, h), P(-1, -1, -1, h), P(-1, 1, -1, h), P(1, 1, -1, h));
            Quad(t, P(-1, 1, 1, h), P(1, 1, 1, h), P(1, 1, -1, h), P(-1, 1, -1, h));
            Quad(t, P(-1, -1, -1, h), P(1, -1, -1, h), P(1, -1, 1, h), P(-1, -1, 1, h));
            Quad(t, P(1, -1, 1, h), P(1, -1, -1, h), P(1, 1, -1, h), P(1, 1, 1, h));
            Quad(t, P(-1, -1, -1, h), P(-1, -1, 1, h), P(-1, 1, 1, h), P(-1, 1, -1, h));
            return Flat(t, "box");
        });

        /// <summary>
        /// Built along y and centred on the origin, with angle 0 on +z because x uses sin and z
        /// uses cos. Each segment adds one side quad plus cap triangles.
        /// </summary>
        public static Mesh Cylinder(float rTop, float rBottom, float height, int seg) => Cached($"cyl{rTop}/{rBottom}/{height}/{seg}", () =>
        {
            var t = new List<Vector3>();
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI * 2 / seg, a1 = (i + 1) * Mathf.PI * 2 / seg;
                float y0 = -height / 2, y1 = height / 2;
                var b0 = new Vector3(Mathf.Sin(a0) * rBottom, y0, Mathf.Cos(a0) * rBottom);
                var b1 = new Vector3(Mathf.Sin(a1) * rBottom, y0, Mathf.Cos(a1) * rBottom);
                var u0 = new Vector3(Mathf.Sin(a0) * rTop, y1, Mathf.Cos(a0) * rTop);
                var u1 = new Vector3(Mathf.Sin(a1) * rTop, y1, Mathf.Cos(a1) * rTop);
                Quad(t, b0, b1, u1, u0);
                // Caps are fanned from the axis and skipped for a zero radius. The top and bottom
                // use opposite winding so that each cap faces away from the body.
                if (rTop > 0) { t.Add(new Vector3(0, y1, 0)); t.Add(u0); t.Add(u1); }
                if (rBottom > 0) { t.Add(new Vector3(0, y0, 0)); t.Add(b1); t.Add(b0); }
            }
            return Flat(t, "cylinder");
        });

        /// <summary>
        /// A cylinder with top radius 0: the top edge collapses to an apex and the top cap is
        /// skipped.
        /// </summary>
        public static Mesh Cone(float r, float height, int seg) => Cylinder(0, r, height, seg);

        /// <summary>
        /// Eight faces join the ±y poles to four equator points at unit distance. Upper and lower
        /// faces use mirrored winding to face outward.
        /// </summary>
        public static Mesh Octahedron() => Cached("oct", () =>
        {
            var t = new List<Vector3>();
            var up = Vector3.up; var dn = Vector3.down;
            var eq = new[] { Vector3.right, Vector3.forward, Vector3.left, Vector3.back };
            for (int i = 0; i < 4; i++)
            {
                var a = eq[i]; var b = eq[(i + 1) % 4];
                t.Add(up); t.Add(b); t.Add(a);
                t.Add(dn); t.Add(a); t.Add(b);
            }
            return Flat(t, "octahedron");
        });

        /// <summary>
        /// The twelve corners of three golden-ratio rectangles are normalised onto the unit sphere.
        /// The 60 indices form 20 triangles.
        /// </summary>
        public static Mesh Icosahedron() => Cached("ico", () =>
        {
            float p = (1 + Mathf.Sqrt(5)) / 2;
            var v = new[]
            {
                new Vector3(-1, p, 0), new Vector3(1, p, 0), new Vector3(-1, -p, 0), new Vector3(1, -p, 0),
                new Vector3(0, -1, p), new Vector3(0, 1, p), new Vector3(0, -1, -p), new Vector3(0, 1, -p),
                new Vector3(p, 0, -1), new Vector3(p, 0, 1), new Vector3(-p, 0, -1), new Vector3(-p, 0, 1),
            };
            for (int i = 0; i < v.Length; i++) v[i] = v[i].normalized;
            var idx = new[] { 0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8, 3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1 };
            var t = new List<Vector3>();
            for (int i = 0; i < idx.Length; i += 3) { t.Add(v[idx[i]]); t.Add(v[idx[i + 1]]); t.Add(v[idx[i + 2]]); }
            return Flat(t, "icosahedron");
        });

        /// <summary>
        /// u runs around the ring in the XZ plane up to arc, and v runs around the tube. i reaches
        /// tubular, so the last ring sits exactly at arc and a partial arc stays open.
        /// </summary>
        public static Mesh Torus(float radius, float tube, int radial, int tubular, float arc = Mathf.PI * 2) => Cached($"torus{radius}/{tube}/{radial}/{tubular}/{arc}", () =>
        {
            var t = new List<Vector3>();
            Vector3 P(int i, int j)
            {
                float u = (float)i / tubular * arc, v = (float)j / radial * Mathf.PI * 2;
                float r = radius + tube * Mathf.Cos(v);
                return new Vector3(Mathf.Cos(u) * r, tube * Mathf.Sin(v), Mathf.Sin(u) * r);
            }
            for (int i = 0; i < tubular; i++)
                for (int j = 0; j < radial; j++)
                    Quad(t, P(i, j), P(i, j + 1), P(i + 1, j + 1), P(i + 1, j));
            return Flat(t, "torus");
        });

        /// <summary>
        /// A triangle fan from the centre in the XZ plane, seg wedges of radius r.
        /// </summary>
        public static Mesh Disc(float r, int seg) => Cached($"disc{r}/{seg}", () =>
        {
            var t = new List<Vector3>();
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI * 2 / seg, a1 = (i + 1) * Mathf.PI * 2 / seg;
                t.Add(Vector3.zero);
                t.Add(new Vector3(Mathf.Sin(a0) * r, 0, Mathf.Cos(a0) * r));
                t.Add(new Vector3(Mathf.Sin(a1) * r, 0, Mathf.Cos(a1) * r));
            }
            return Flat(t, "disc");
        });

        /// <summary>Flat annulus in the XZ plane.</summary>
        public static Mesh Ring(float inner, float outer, int seg) => Cached($"ring{inner}/{outer}/{seg}", () =>
        {
            var t = new List<Vector3>();
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI * 2 / seg, a1 = (i + 1) * Mathf.PI * 2 / seg;
                var i0 = new Vector3(Mathf.Sin(a0) * inner, 0, Mathf.Cos(a0) * inner);
                var i1 = new Vector3(Mathf.Sin(a1) * inner, 0, Mathf.Cos(a1) * inner);
                var o0 = new Vector3(Mathf.Sin(a0) * outer, 0, Mathf.Cos(a0) * outer);
                var o1 = new Vector3(Mathf.Sin(a1) * outer, 0, Mathf.Cos(a1) * outer);
                Quad(t, i0, o0, o1, i1);
            }
            return Flat(t, "ring");
        });

        /// <summary>Unit quad in the XZ plane with 0..1 UVs.</summary>
        public static Mesh UvQuad() => Cached("uvquad", () =>
        {
            // Unlike the Flat meshes, its four corners are shared by both triangles and carry UVs,
            // with (0,0) at the -x,-z corner.
            var m = new Mesh { name = "uvquad" };
            m.vertices = new[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(0.5f, 0, 0.5f), new Vector3(-0.5f, 0, 0.5f) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateNormals();
            return m;
        });
    }

    /// <summary>Handle to an instantiated model and its animated parts.</summary>
    public sealed class Model
    {
        public GameObject Root;
        public Transform Turret;
        public Transform Spinner;
        public bool Slide;
    }
}

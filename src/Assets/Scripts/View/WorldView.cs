/*
 * Builds and runs the visual side of a sim Game. Init lays out the terrain mesh and its colour
 * texture, water quads, ore deposits and a fog overlay. Each LateUpdate then mirrors entities,
 * wrecks, projectiles and build beams into GameObjects keyed by sim id. Poses are blended between
 * the values CapturePrevious stores just before each sim step and the current sim values, using
 * session.Alpha. The entity, wreck and shell passes share the seenIds and stale scratch
 * collections: each clears them, marks the ids still in the sim, then destroys every view whose id
 * is gone.
 */
using System;
using System.Collections.Generic;
using FluxWar.Sim;
using UnityEngine;

namespace FluxWar.View
{
    /// <summary>
    /// Render-side mirror of a <see cref="Game"/>.
    /// Interpolates positions between sim ticks so the display stays smooth.
    /// </summary>
    public sealed class WorldView : MonoBehaviour
    {
        /// <summary>
        /// One water colour is shared by the preview, ColorAt's bathymetry and the water material,
        /// so all three match.
        /// </summary>
        public static readonly Color WaterColor = new Color(0.20f, 0.42f, 0.50f);

        /// <summary>
        /// Per-entity render state; Prev and PrevHeading (degrees) are the pose at the previous
        /// tick, the starting point of interpolation.
        /// </summary>
        sealed class EntityView
        {
            public Entity Entity;
            public Model Model;
            public Transform Ring;
            public MeshRenderer[] Renderers;
            /// <summary>
            /// Materials in the same order as Renderers, so SetNano can restore each renderer by
            /// index.
            /// </summary>
            public Material[] Original;
            public bool Nano;
            public Vector3 Prev;
            public float PrevHeading;
            /// <summary>
            /// Starts true to match a freshly built, active model, so LateUpdate toggles the root
            /// only when visibility actually changes.
            /// </summary>
            public bool Shown = true;
        }

        GameSession session;
        Game game;
        readonly Dictionary<int, EntityView> views = new();
        readonly Dictionary<int, GameObject> wrecks = new();
        /// <summary>
        /// A shell's transform plus its sim position at the previous tick, the start of its
        /// interpolation.
        /// </summary>
        readonly Dictionary<int, (Transform t, Vector3 prev)> shells = new();
        readonly List<LineRenderer> beams = new();
        /// <summary>
        /// Scratch collections reused by several passes; each pass clears them before use, so none
        /// may rely on another's contents.
        /// </summary>
        readonly HashSet<int> seenIds = new();
        readonly List<int> stale = new();
        /// <summary>
        /// Fixed seed, so the same sequence of deposit and wreck builds produces the same random
        /// shapes each run.
        /// </summary>
        readonly System.Random rnd = new(5);
        public UnityEngine.MeshCollider TerrainCollider { get; private set; }
        public UnityEngine.Mesh TerrainMesh { get; private set; }
        public Texture2D ColorMap { get; private set; }

        /// <summary>Per-map look.</summary>
        public sealed class Palette
        {
            /// <summary>
            /// Shore is set only for Archipelago and keeps default(Color) elsewhere; ColorAt blends
            /// it in only when the terrain has water.
            /// </summary>
            public Color Low, Mid, High, Sky, Shore;
            /// <summary>Where the high colour band begins.</summary>
            public float HighFrom = 9f;
            /// <summary>
            /// Any layout without its own case falls to the default palette; only Spine raises
            /// HighFrom to 11, pushing its high band further up.
            /// </summary>
            public static Palette For(MapLayout layout)
            {
                switch (layout)
                {
                    case MapLayout.Desert: return new Palette { Low = Mats.Hex(0x7c4a34), Mid = Mats.Hex(0x9c5a3a), High = Mats.Hex(0x6e5a52), Sky = Mats.Hex(0xd9a07c) };
                    case MapLayout.Archipelago: return new Palette { Low = Mats.Hex(0x6c7a46), Mid = Mats.Hex(0x86864f), High = Mats.Hex(0x8a877c), Sky = Mats.Hex(0xc4cfc8), Shore = Mats.Hex(0xc7ad7c) };
                    case MapLayout.Spine: return new Palette { Low = Mats.Hex(0x5f6c48), Mid = Mats.Hex(0x7a7858), High = Mats.Hex(0x8e8e8a), Sky = Mats.Hex(0xb9c2c6), HighFrom = 11f };
                    case MapLayout.Mesa: return new Palette { Low = Mats.Hex(0x9c8a4e), Mid = Mats.Hex(0xb09a58), High = Mats.Hex(0x9a8f78), Sky = Mats.Hex(0xe2cc94) };
                    default: return new Palette { Low = Mats.Hex(0x8a6a48), Mid = Mats.Hex(0xa0704a), High = Mats.Hex(0x8d8a84), Sky = Mats.Hex(0xd9b48c) };
                }
            }
        }

        Palette palette;

        /// <summary>Debug / replay spectator: show fog-hidden enemies too.</summary>
        public bool RevealAll;

        /// <summary>
        /// Converts fixed-point sim vectors to floats for display only; nothing here feeds floats
        /// back to the sim.
        /// </summary>
        public static Vector3 V(FVec3 p) => new Vector3(p.X.ToFloat(), p.Y.ToFloat(), p.Z.ToFloat());

        /// <summary>
        /// Order matters: the palette must exist before BuildTerrain, because ColorAt reads it, and
        /// TerrainMesh must exist before BuildFog, which reuses it. LateUpdate does nothing until
        /// game is set here.
        /// </summary>
        public void Init(GameSession s)
        {
            session = s;
            game = s.Game;
            palette = Palette.For(game.Terrain.Spec.Layout);
            var cam = Camera.main;
            if (cam != null) cam.backgroundColor = palette.Sky;
            RenderSettings.fogColor = palette.Sky;
            BuildTerrain();
            if (game.Terrain.HasWater) BuildWater();
            BuildFog();

            foreach (var dep in game.Terrain.Deposits)
            {
                var d = Models.Deposit(rnd);
                d.transform.SetParent(transform, false);
                // Each deposit sits on the sim terrain height at its own X/Z.
                d.transform.position = new Vector3(dep.X.ToFloat(), game.Terrain.HeightAt(dep.X, dep.Z).ToFloat(), dep.Z.ToFloat());
            }
            // Hooks the pre-step capture, so Prev always holds the pose from before the latest
            // tick.
            s.BeforeStep += CapturePrevious;
        }

        /// <summary>
        /// Lays out 129×129 vertices spaced 2 units from -128 to 128, reading heights straight from
        /// Terrain.Heights with the same z-major index. For example gx = gz = 64 gives x = z = 0 at
        /// index 64*129+64 = 8320.
        /// </summary>
        void BuildTerrain()
        {
            const int SEG = 128;
            var verts = new Vector3[(SEG + 1) * (SEG + 1)];
            var uvs = new Vector2[verts.Length];
            for (int gz = 0; gz <= SEG; gz++)
                for (int gx = 0; gx <= SEG; gx++)
                {
                    float x = -128 + gx * 2;
                    float z = -128 + gz * 2;
                    verts[gz * (SEG + 1) + gx] = new Vector3(x, game.Terrain.Heights[gz * (SEG + 1) + gx].ToFloat(), z);
                    // UVs map world -128..128 onto 0..1, so the 256-texel ColorMap covers the mesh
                    // exactly.
                    uvs[gz * (SEG + 1) + gx] = new Vector2((x + 128) / 256f, (z + 128) / 256f);
                }
            var tris = new int[SEG * SEG * 6];
            int ti = 0;
            for (int gz = 0; gz < SEG; gz++)
                for (int gx = 0; gx < SEG; gx++)
                {
                    // a is the cell's low corner, b is one step in +x, c is one row in +z, and d
                    // is diagonal; the cell is split into triangles a-c-b and b-c-d.
                    int a = gz * (SEG + 1) + gx, b = a + 1, c = a + SEG + 1, d = c + 1;
                    tris[ti++] = a; tris[ti++] = c; tris[ti++] = b;
                    tris[ti++] = b; tris[ti++] = c; tris[ti++] = d;
                }
            TerrainMesh = new Mesh { name = "terrain", vertices = verts, uv = uvs, triangles = tris };
            TerrainMesh.RecalculateNormals();
            TerrainMesh.RecalculateBounds();

            // Color per 1-world-unit tile.
            const int RES = 256;
            // Samples ColorAt at tile centres, one texel per world unit: px = 0 gives x = -127.5.
            // Mipmaps are generated when Apply runs.
            ColorMap = new Texture2D(RES, RES, TextureFormat.RGBA32, true) { name = "terrain-colors", wrapMode = TextureWrapMode.Clamp };
            var pix = new Color[RES * RES];
            for (int pz = 0; pz < RES; pz++)
                for (int px = 0; px < RES; px++)
                    pix[pz * RES + px] = ColorAt((px - 128) + 0.5f, (pz - 128) + 0.5f);
            ColorMap.SetPixels(pix);
            ColorMap.Apply();

            var go = new GameObject("terrain");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = TerrainMesh;
            // Per-texel colour from the sim-derived ColorMap.
            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            // The texture carries all the colour, so the base tint is white to leave it unchanged.
            mat.SetTexture("_BaseMap", ColorMap);
            mat.SetColor("_BaseColor", Color.white);
            mat.SetFloat("_Smoothness", 0.05f);
            mat.SetFloat("_Metallic", 0);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.receiveShadows = true; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // The collider shares the render mesh, so hits land on exactly the drawn surface.
            TerrainCollider = go.AddComponent<MeshCollider>();
            TerrainCollider.sharedMesh = TerrainMesh;
        }

        /// <summary>
        /// Smoothstep between a and b: with a = -2, b = 8 and x = 3, t = 0.5 and the result is 0.5.
        /// Below a the result is 0, above b it is 1.
        /// </summary>
        static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>Top-down read of a map spec for loading screens / menu thumbnails. Pure sim
        /// derivation — no scene, no lights — so it runs cheaply at low resolution on demand.</summary>
        public static Texture2D Preview(MapSpec spec, int players = 2, int res = 128)
        {
            // Builds its own Terrain from the spec, independent of any running game. Pixels are
            // stored at column*res + row with z flipped, so row 0 is z ≈ +128. At res 128, pxx = 0
            // gives x = -127 and pz = 0 gives z = 127.
            var t = new FluxWar.Sim.Terrain(1, spec, players);
            var pal = Palette.For(spec.Layout);
            var tex = new Texture2D(res, res, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[res * res];
            void Dot(float x, float z, int r, Color32 col)
            {
                // Dot maps world to pixels the same way as the main loop and clips the disc
                // against the image edges.
                int pz = Mathf.RoundToInt((128 - z) / 256f * res), pxx = Mathf.RoundToInt((x + 128) / 256f * res);
                for (int dz = -r; dz <= r; dz++) for (int dx = -r; dx <= r; dx++)
                    if (dx * dx + dz * dz <= r * r && pz + dz >= 0 && pxx + dx >= 0 && pz + dz < res && pxx + dx < res)
                        px[(pxx + dx) * res + pz + dz] = col;
            }
            float water = t.Water.ToFloat();
            for (int pz = 0; pz < res; pz++)
                for (int pxx = 0; pxx < res; pxx++)
                {
                    float x = (pxx + 0.5f) / res * 256 - 128, z = 128 - (pz + 0.5f) / res * 256;
                    float h = t.HeightAt(Fix.F(x), Fix.F(z)).ToFloat(), slope = t.SlopeAt(Fix.F(x), Fix.F(z)).ToFloat();
                    Color c;
                    // Preview water is flat WaterColor, with none of ColorAt's depth shading.
                    if (t.HasWater && h < water) c = WaterColor;
                    else
                    {
                        c = Color.Lerp(pal.Low, pal.Mid, Smooth(-2, 8, h));
                        c = Color.Lerp(c, pal.High, Mathf.Max(Smooth(pal.HighFrom, pal.HighFrom + 7, h), Smooth(0.5f, 1.2f, slope)));
                        // Slopes steeper than 1.15 are darkened to 60%.
                        if (slope > 1.15f) c *= 0.6f;
                        // Brightness rises with height: h = 0 gives 0.8, h = 10 gives 1.0.
                        c *= 0.8f + h / 50f;
                    }
                    // The band beyond ±116 on either axis is drawn at half brightness.
                    if (Mathf.Abs(x) > 116 || Mathf.Abs(z) > 116) c *= 0.5f;
                    c.a = 1; px[pxx * res + pz] = c;
                }
            // Markers go on after the terrain pass, so they overwrite it; bases are drawn last and
            // sit on top of deposits. TeamColors is indexed by base index.
            foreach (var dep in t.Deposits) Dot(dep.X.ToFloat(), dep.Z.ToFloat(), 1, Mats.Hex(0xffa83a));
            for (int p = 0; p < t.Bases.Length; p++) Dot(t.Bases[p].X.ToFloat(), t.Bases[p].Z.ToFloat(), 3, Mats.TeamColors[p]);
            tex.SetPixels32(px); tex.Apply();
            return tex;
        }

        /// <summary>
        /// Places one square quad per lake at sea level, reaching 10 units past the lake radius.
        /// Terrain above sea hides the overlap. A lake of radius 20 at (30, -10) spans x 0..60 and
        /// z -40..20.
        /// </summary>
        void BuildWater()
        {
        float sea = game.Terrain.Water.ToFloat();
        var mesh = new Mesh { name = "water" };
        var verts = new System.Collections.Generic.List<Vector3>();
        var tris = new System.Collections.Generic.List<int>();
        foreach (var (c, r) in game.Terrain.Lakes)
        {
            float cx = c.X.ToFloat(), cz = c.Z.ToFloat(), rr = r.ToFloat() + 10f;
            int b = verts.Count;
            verts.Add(new Vector3(cx - rr, sea, cz - rr)); verts.Add(new Vector3(cx - rr, sea, cz + rr));
            verts.Add(new Vector3(cx + rr, sea, cz - rr)); verts.Add(new Vector3(cx + rr, sea, cz + rr));
            // Uses the same winding as the terrain triangles (the +z corner before the +x corner),
            // so both surfaces face the same way.
            tris.AddRange(new[] { b, b + 1, b + 2, b + 2, b + 1, b + 3 });
        }
        mesh.SetVertices(verts); mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        var go = new GameObject("water");
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Wet glossy blue.
            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            mat.SetColor("_BaseColor", WaterColor);
            mat.SetFloat("_Smoothness", 0.88f); mat.SetFloat("_Metallic", 0);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Water receives shadows but does not cast any.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;
        }

        /// <summary>Elevation hypsometry + slope cliffs + water-mass shading, as a map colour.</summary>
        public Color ColorAt(float x, float z)
        {
            float h = game.Terrain.HeightAt(Fix.F(x), Fix.F(z)).ToFloat();
            float slope = game.Terrain.SlopeAt(Fix.F(x), Fix.F(z)).ToFloat();
            float sea = game.Terrain.Water.ToFloat();
            // Under water the colour darkens with depth, reaching 70% of WaterColor at 5 units
            // deep; at 2.5 units it is about halfway.
            if (game.Terrain.HasWater && h < sea)
                // Bathymetry: deeper water reads darker.
                return Color.Lerp(WaterColor, WaterColor * 0.7f, Smooth(0f, 5f, sea - h));
            // Low blends to Mid over heights -2..8, then toward High by whichever is larger, the
            // height band or the slope band. With HighFrom 9, h = 16 is fully High.
            var c = Color.Lerp(palette.Low, palette.Mid, Smooth(-2f, 8f, h));
            c = Color.Lerp(c, palette.High, Mathf.Max(Smooth(palette.HighFrom, palette.HighFrom + 7f, h), Smooth(0.5f, 1.2f, slope)));
            // Within 0.4 above the water line the colour is pure Shore, and from 1.6 above it is
            // pure land colour.
            if (game.Terrain.HasWater) c = Color.Lerp(palette.Shore, c, Smooth(0.4f, 1.6f, h - sea));
            // Soft zonal variation kills flat planes; deterministic.
            float noise = Mathf.PerlinNoise(x * 0.35f + 100f, z * 0.35f + 100f) * 0.12f - 0.06f;
            // Noise of ±0.06 shifts only brightness, so hue and saturation stay as chosen.
            // PerlinNoise depends only on x and z, so a map always colours the same.
            Color.RGBToHSV(c, out float hh, out float ss, out float vv);
            return Color.HSVToRGB(hh, ss, Mathf.Clamp01(vv + noise));
        }

        // ---------------------------------------------------- fog of war
        const int FOG_RES = 128;
        /// <summary>
        /// R8 texture holding one byte of veil per 2×2-unit cell, uploaded each frame.
        /// </summary>
        Texture2D fogTex;
        /// <summary>
        /// fogShown is the eased value actually displayed; fogLight is the latest stamped sensor
        /// light, 0..1 per cell.
        /// </summary>
        float[] fogShown, fogLight;
        /// <summary>
        /// Countdown until the next StampLight.
        /// </summary>
        float fogLightT;

        /// <summary>
        /// Allocates fogBytes here, so UpdateFog can write into it from the first frame on.
        /// </summary>
        void BuildFog()
        {
            fogTex = new Texture2D(FOG_RES, FOG_RES, TextureFormat.R8, false) { name = "fog", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            fogShown = new float[FOG_RES * FOG_RES];
            fogLight = new float[FOG_RES * FOG_RES];
            fogBytes = new byte[FOG_RES * FOG_RES];

            var go = new GameObject("fog");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0, 0.05f, 0);
            // The overlay hugs the terrain surface, lifted to the water line where there is water.
            Mesh cover = TerrainMesh;
            if (game.Terrain.HasWater)
            {
                // Works on a copy, so raising vertices to the water line leaves the mesh used by
                // the terrain renderer and collider untouched.
                cover = UnityEngine.Object.Instantiate(TerrainMesh);
                var vv = cover.vertices;
                float surface = game.Terrain.Water.ToFloat() + 0.02f;
                for (int i = 0; i < vv.Length; i++) vv[i].y = Mathf.Max(vv[i].y, surface);
                cover.vertices = vv;
                cover.RecalculateBounds();
            }
            go.AddComponent<MeshFilter>().sharedMesh = cover;
            var mat = new Material(Shader.Find("FluxWar/FogOverlay"));
            mat.SetTexture("_FogTex", fogTex);
            // Tells the shader the world is 256 units across, matching the terrain extent.
            mat.SetFloat("_MapSize", 256f);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
        }

        /// <summary>Explored-memory veil for the player's team: full in shroud, none while a unit sees it.</summary>
        void UpdateFog(float dt)
        {
            // The player team's Visible and Explored arrays are indexed cell by cell alongside
            // fogShown, so they must hold at least FOG_RES² entries.
            int team = session.PlayerTeam;
            var vis = game.Fog.Visible[team]; var exp = game.Fog.Explored[team];
            fogLightT -= dt;
            // Restamps light every 0.1 s rather than every frame; between stamps the old light
            // field stays in use.
            if (fogLightT <= 0f) { fogLightT = 0.1f; StampLight(team); }

            float spd = Mathf.Min(1f, dt * 6f);
            for (int i = 0; i < fogShown.Length; i++)
            {
                float light = fogLight[i];
                // Explored cells get a floor of 0.45. Visible cells get at least 0.6 or their
                // light. Unseen cells get light × 0.45. An explored cell that is not visible, with
                // light 0.8, resolves to max(0.45, 0.36) = 0.45.
                float target = RevealAll ? 1f : Mathf.Max(exp[i] == 1 ? 0.45f : 0f, vis[i] == 1 ? Mathf.Max(0.6f, light) : light * 0.45f);
                // Eases toward the target; at 60 fps spd ≈ 0.1, covering about 10% of the gap per
                // frame. Since spd never exceeds 1 and targets stay in 0..1, the values stay in
                // range for the byte cast.
                fogShown[i] += (target - fogShown[i]) * spd;
                fogBytes[i] = (byte)(fogShown[i] * 255);
            }
            // Raw R8 upload, one byte per texel in the same z-major order.
            fogTex.SetPixelData(fogBytes, 0);
            fogTex.Apply(false);
        }

        /// <summary>Translucent area lighting around your own sensors (~10 Hz — sight changes slowly).</summary>
        void StampLight(int team)
        {
            // Cleared first, then each cell keeps the largest light from any allied entity, so
            // overlapping discs never add up past 1.
            Array.Clear(fogLight, 0, fogLight.Length);
            const float EDGE = 2.5f;
            foreach (var e in game.Entities)
            {
                if (!game.Allied(e.Team, team)) continue;
                // Each allied unit lights a soft disc of its own sight range; unfinished ones only their footprint.
                float sight = e.Complete ? e.Def.Sight.ToFloat() : e.Def.Radius.ToFloat() + 2f;
                float r = sight / 2f; // world units → 128-grid cells
                // There are 2 world units per cell. An entity at x = 10 with sight 20 gets cx = 69
                // and r = 10.
                float cx = (e.Pos.X.ToFloat() + 128f) / 2f, cz = (e.Pos.Z.ToFloat() + 128f) / 2f;
                // The light reaches r + 1 cells, so the scan box pads r by 2.
                int n = Mathf.CeilToInt(r) + 2;
                int x0 = Mathf.Max(0, (int)cx - n), x1 = Mathf.Min(FOG_RES - 1, (int)cx + n);
                int z0 = Mathf.Max(0, (int)cz - n), z1 = Mathf.Min(FOG_RES - 1, (int)cz + n);
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                    {
                        float dx = x + 0.5f - cx, dz = z + 0.5f - cz;
                        // Light is full out to a distance of r - 1.5 and fades to 0 at r + 1. With
                        // r = 10, a cell at distance 9.75 gets 0.5.
                        float l = Mathf.Clamp01((r + 1f - Mathf.Sqrt(dx * dx + dz * dz)) / EDGE);
                        int i = z * FOG_RES + x;
                        if (l > fogLight[i]) fogLight[i] = l;
                    }
            }
        }

        byte[] fogBytes;

        /// <summary>Is this ground point visible to the player right now?</summary>
        public bool VisibleToPlayer(Fix x, Fix z) => RevealAll || game.Fog.VisibleAt(session.PlayerTeam, x, z);

        /// <summary>Can the player see this entity right now? Enemies only when currently observed.</summary>
        public bool Shown(Entity e)
        {
            // Units need current sight to be shown; non-units stay shown once the team has ever
            // seen them.
            var t = session.PlayerTeam;
            return RevealAll || game.Allied(e.Team, t) || e.VisibleTo[t] || (!e.IsUnit && e.SeenBy[t]);
        }

        // ---------------------------------------------------- lifecycle

        void CapturePrevious()
        {
            // Entities or shells without a view yet are skipped; Create and SyncShells seed their
            // Prev when they are built.
            foreach (var e in game.Entities)
                if (views.TryGetValue(e.Id, out var v)) { v.Prev = V(e.Pos); v.PrevHeading = e.Heading.ToFloat() * Mathf.Rad2Deg; }
            foreach (var p in game.Projectiles)
                if (shells.TryGetValue(p.Id, out var s)) shells[p.Id] = (s.t, V(p.Pos));
        }

        /// <summary>
        /// For a hidden entity this returns where it was last drawn, since its transform isn't
        /// moved while hidden.
        /// </summary>
        public Vector3 RenderPos(Entity e) => views.TryGetValue(e.Id, out var v) ? v.Model.Root.transform.position : V(e.Pos);

        EntityView Create(Entity e)
        {
            // The selection ring is 0.4 beyond the body radius and 0.25 wide, lifted 0.15, and
            // starts inactive until the entity is selected.
            var m = Models.Build(e.Def.Id, e.Team);
            m.Root.transform.SetParent(transform, false);
            float r = e.Def.Radius.ToFloat() + 0.4f;
            var ringGo = new GameObject("ring");
            ringGo.AddComponent<MeshFilter>().sharedMesh = MeshKit.Ring(r, r + 0.25f, 32);
            var rmr = ringGo.AddComponent<MeshRenderer>();
            rmr.sharedMaterial = Mats.Soft(Mats.Hex(0x7dff9a, 0.9f));
            rmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ringGo.transform.SetParent(m.Root.transform, false);
            ringGo.transform.localPosition = new Vector3(0, 0.15f, 0);
            ringGo.SetActive(false);

            var renderers = m.Root.GetComponentsInChildren<MeshRenderer>();
            // Prev is seeded from the current pose, so the first frame doesn't interpolate from
            // the origin.
            var v = new EntityView { Entity = e, Model = m, Ring = ringGo.transform,
                Renderers = renderers, Original = Array.ConvertAll(renderers, x => x.sharedMaterial),
                Prev = V(e.Pos), PrevHeading = e.Heading.ToFloat() * Mathf.Rad2Deg };
            views[e.Id] = v;
            return v;
        }

        void SetNano(EntityView v, bool on)
        {
            // Returns early when nothing changes, so materials aren't reassigned every frame.
            if (v.Nano == on) return;
            v.Nano = on;
            var nano = Mats.Soft(Mats.Nano);
            for (int i = 0; i < v.Renderers.Length; i++)
            {
                // The selection ring keeps its own material.
                if (v.Renderers[i].transform == v.Ring) continue;
                v.Renderers[i].sharedMaterial = on ? nano : v.Original[i];
                // The nano look casts no shadows; restoring it turns shadows back on.
                v.Renderers[i].shadowCastingMode = on
                    ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }

        /// <summary>Which entities the player has marquee-selected (highlighted with their ring).</summary>
        public HashSet<int> Selected = new();

        /// <summary>
        /// Entities go first, so SyncBeams can read the Shown flags and root positions set in this
        /// same frame. Fog is updated last.
        /// </summary>
        void LateUpdate()
        {
            if (game == null) return;
            float alpha = session.Alpha;
            float time = Time.time;
            seenIds.Clear();

            foreach (var e in game.Entities)
            {
                seenIds.Add(e.Id);
                if (!views.TryGetValue(e.Id, out var v)) v = Create(e);

                bool shown = Shown(e);
                if (shown != v.Shown) { v.Shown = shown; v.Model.Root.SetActive(shown); }
                if (shown)
                {
                var t = v.Model.Root.transform;
                var pos = V(e.Pos);
                // Alpha 0 gives the previous-tick pose and 1 gives the current one.
                var lp = Vector3.Lerp(v.Prev, pos, alpha);
                // Hovering models lift 0.4 and bob ±0.15; the phase is offset by id, so they don't
                // move in unison.
                if (e.Def.Hover) lp.y += 0.4f + Mathf.Sin(time * 3f + e.Id) * 0.15f;
                t.position = lp;
                // LerpAngle takes the short way round, so a turn from 350° to 10° passes through
                // 0°.
                t.rotation = Quaternion.Euler(0, Mathf.LerpAngle(v.PrevHeading, e.Heading.ToFloat() * Mathf.Rad2Deg, alpha), 0);

                if (v.Model.Turret) v.Model.Turret.localRotation = Quaternion.Euler(0, e.TurretYaw.ToFloat() * Mathf.Rad2Deg, 0);

                // Under construction: rise from the base and look "incomplete".
                t.localScale = e.Complete ? Vector3.one : new Vector3(1, 0.15f + 0.85f * e.Built.ToFloat(), 1);
                SetNano(v, !e.Complete);
                v.Ring.gameObject.SetActive(Selected.Contains(e.Id));

                Animate(v, e);
                }
            }

            stale.Clear();
            foreach (var id in views.Keys) if (!seenIds.Contains(id)) stale.Add(id);
            // Ids are gathered first because the dictionary can't be changed while its keys are
            // being enumerated. Removed ids are also dropped from Selected.
            foreach (var id in stale) { Destroy(views[id].Model.Root); views.Remove(id); Selected.Remove(id); }

            SyncWrecks();
            SyncShells(alpha);
            SyncBeams();
            UpdateFog(Time.deltaTime);
        }

        void Animate(EntityView v, Entity e)
        {
            var spin = v.Model.Spinner;
            if (!spin) return;
            var role = e.Def.Role;
            // Only these roles animate, and a receiver only once it is complete.
            bool spins = role == Role.MetalExtractor || role == Role.HealWunder || e.Beam.HasValue || role == Role.Radar
                || (role == Role.EnergyReceiver && e.Complete);
            if (!spins) return;
            if (v.Model.Slide)
            {
                // Slide models move the spinner back and forth ±2.5 along local z instead of
                // rotating it.
                spin.localPosition = new Vector3(0, spin.localPosition.y, Mathf.Sin(Time.time * 1.5f) * 2.5f);
                return;
            }
            // Speeds are in radians per second, converted to degrees: 3 for radar, 2.5 while
            // beaming, otherwise 1.2.
            float speed = role == Role.Radar ? 3f : (e.Beam.HasValue ? 2.5f : 1.2f);
            spin.Rotate(0, Time.deltaTime * Mathf.Rad2Deg * speed, 0, Space.Self);
        }

        void SyncWrecks()
        {
            seenIds.Clear();
            foreach (var w in game.Wrecks)
            {
                seenIds.Add(w.Id);
                if (!wrecks.TryGetValue(w.Id, out var go))
                {
                    // A wreck is placed once at a fixed pose; later frames change only its
                    // visibility and scale.
                    go = Models.Wreck(w.Radius.ToFloat(), rnd);
                    go.transform.SetParent(transform, false);
                    go.transform.position = V(w.Pos);
                    go.transform.rotation = Quaternion.Euler(0, w.Heading.ToFloat() * Mathf.Rad2Deg, 0);
                    wrecks[w.Id] = go;
                }
                go.SetActive(RevealAll || w.SeenBy[session.PlayerTeam]);
                // Scale shrinks from 1 at full ore to 0.4 when empty; half ore gives 0.7.
                go.transform.localScale = Vector3.one * (0.4f + 0.6f * (w.Ore / w.MaxOre).ToFloat());
            }
            stale.Clear();
            foreach (var id in wrecks.Keys) if (!seenIds.Contains(id)) stale.Add(id);
            foreach (var id in stale) { Destroy(wrecks[id]); wrecks.Remove(id); }
        }

        void SyncShells(float alpha)
        {
            seenIds.Clear();
            foreach (var p in game.Projectiles)
            {
                seenIds.Add(p.Id);
                if (!shells.TryGetValue(p.Id, out var s))
                {
                    var go = new GameObject("shell");
                    go.AddComponent<MeshFilter>().sharedMesh = MeshKit.Icosahedron();
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = Mats.Solid(Mats.Hex(p.Color), 0.6f, 0.35f, Mats.Hex(p.Color), 2f);
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    go.transform.SetParent(transform, false);
                    go.transform.localScale = Vector3.one * p.Size.ToFloat();
                    // A new shell's prev is its current position, so it first appears where it is
                    // rather than sliding in.
                    s = (go.transform, V(p.Pos));
                    shells[p.Id] = s;
                }
                s.t.position = Vector3.Lerp(s.prev, V(p.Pos), alpha);
                // A shell is hidden whenever its ground point is outside the player's sight.
                s.t.gameObject.SetActive(VisibleToPlayer(p.Pos.X, p.Pos.Z));
            }
            stale.Clear();
            foreach (var id in shells.Keys) if (!seenIds.Contains(id)) stale.Add(id);
            foreach (var id in stale) { Destroy(shells[id].t.gameObject); shells.Remove(id); }
        }

        /// <summary>World position of a live, on-screen shell (for damage numbers on impact).</summary>
        public Vector3? ShellPosition(int id)
        { return shells.TryGetValue(id, out var s) && s.t.gameObject.activeSelf ? s.t.position : null; }

        /// <summary>
        /// LineRenderers are pooled: the pool grows on demand, is never shrunk, and beams beyond
        /// this frame's count are only deactivated.
        /// </summary>
        void SyncBeams()
        {
            int used = 0;
            foreach (var e in game.Entities)
            {
                // Only entities with a view that is currently shown get a beam.
                if (!e.Beam.HasValue || !views.TryGetValue(e.Id, out var v) || !v.Shown) continue;
                if (used >= beams.Count)
                {
                    var go = new GameObject("nano-beam"); go.transform.SetParent(transform, false);
                    var lr = go.AddComponent<LineRenderer>();
                    lr.sharedMaterial = Mats.Glow(Mats.Hex(0x7dffb0, 0.85f));
                    lr.widthMultiplier = 0.12f; lr.positionCount = 2;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    beams.Add(lr);
                }
                var bl = beams[used++];
                bl.gameObject.SetActive(true);
                // The beam starts at 80% of model height for factories and 90% otherwise, above
                // the interpolated root, and ends 1 unit above the target point.
                float h = e.Def.Height.ToFloat() * (e.Def.Factory ? 0.8f : 0.9f);
                bl.SetPosition(0, v.Model.Root.transform.position + Vector3.up * h);
                bl.SetPosition(1, V(e.Beam.Value) + Vector3.up * 1.0f);
            }
            for (int i = used; i < beams.Count; i++) beams[i].gameObject.SetActive(false);
        }
    }
}

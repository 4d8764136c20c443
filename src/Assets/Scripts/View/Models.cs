/*
 * Builds every game model at runtime out of primitive meshes. Build maps a definition id and a
 * team index to a tree of GameObjects, assembled through Part and its Box, Cyl, Shard and Group
 * wrappers. It records on the returned Model which sub-tree is the turret or the spinner, and
 * whether it slides. Team colour comes from Mats.TeamColors and goes into the hull, emit and flame
 * materials; the other palette entries are fixed. Wreck and Deposit scatter rubble and ore with
 * the same helpers, drawing every random value from the caller's System.Random, so one seed and
 * one call order give one layout.
 */
using UnityEngine;

namespace FluxWar.View {
    /// <summary>Procedural blocky models tinted in team colours. A shared palette
    /// (hull, emit, dark, steel, glass, crystal, flame, gold) keeps every building and
    /// unit readable at a glance; turrets and spinners are returned on the model so
    /// they can be animated.</summary>
    public static class Models {
        /// <summary>
        /// Colour values for the dark and steel palette entries, passed to Mats.Hex in Build; the
        /// other palette colours are written inline at their use.
        /// </summary>
        const int Dark = 0x2D3036, Steel = 0x6B7078;

        /// <summary>
        /// Core builder that every other helper goes through: it creates one child object carrying
        /// the given mesh and material, then places it in the parent's local space. The caller may
        /// still change the returned transform, for example by overwriting its rotation or scale.
        /// </summary>
        static Transform Part(Transform parent, Mesh mesh, Material mat, Vector3 pos,
                              Vector3 scale, Vector3? euler = null) {
            // The object takes the mesh's name, so each part in the hierarchy shows which
            // primitive it is.
            var go = new GameObject(mesh.name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            var t = go.transform;
            // Passing false keeps pos, scale and euler relative to the parent, so a part follows
            // its group when the group turns.
            t.SetParent(parent, false);
            t.localPosition = pos;
            t.localScale = scale;
            // Without euler the part keeps the identity rotation; euler is in degrees, so radian
            // callers convert through Rot first.
            if (euler.HasValue) t.localEulerAngles = euler.Value;
            return t;
        }

        /// <summary>
        /// The box's width, height and depth go into the transform scale rather than into the mesh.
        /// Cyl, by contrast, bakes its dimensions into the mesh.
        /// </summary>
        static Transform Box(Transform p, float w, float h, float d, Material m,
                             float x = 0, float y = 0, float z = 0)
            => Part(p, MeshKit.Box(), m, new Vector3(x, y, z), new Vector3(w, h, d));

        /// <summary>
        /// Passes rt, rb, h and seg to MeshKit.Cylinder and keeps unit scale, so the size lives in
        /// the mesh. seg comes before the position arguments, so a caller has to give a segment
        /// count before any offset.
        /// </summary>
        static Transform Cyl(Transform p, float rt, float rb, float h, Material m,
                             int seg = 12, float x = 0, float y = 0, float z = 0)
            => Part(p, MeshKit.Cylinder(rt, rb, h, seg), m, new Vector3(x, y, z), Vector3.one);

        /// <summary>
        /// Stretches an octahedron vertically by the stretch factor. For example, r = 0.85 with
        /// stretch 1.4 gives a scale of (0.85, 1.19, 0.85).
        /// </summary>
        static Transform Shard(Transform p, float r, Material m,
                               float x = 0, float y = 0, float z = 0, float stretch = 2f)
            => Part(p, MeshKit.Octahedron(), m, new Vector3(x, y, z), new Vector3(r, r * stretch, r));

        /// <summary>
        /// Empty pivot object named "group". Parts added under it move and turn around its origin,
        /// which is what lets a whole turret or spinner be rotated as one transform.
        /// </summary>
        static Transform Group(Transform p, float x = 0, float y = 0, float z = 0) {
            var t = new GameObject("group").transform;
            t.SetParent(p, false);
            t.localPosition = new Vector3(x, y, z);
            return t;
        }

        /// <summary>
        /// Converts a radian triple to the Euler degrees Part expects. For example, Rot(PI/2, 0, 0)
        /// gives (90, 0, 0), the same as the literal angles some cases pass directly.
        /// </summary>
        static Vector3 Rot(float x, float y, float z) => new Vector3(x, y, z) * Mathf.Rad2Deg;

        /// <summary>
        /// Builds the model for defId in the colours of team. The root object takes the defId as
        /// its name, and each case adds its parts under it. Turret and Spinner stay unset unless
        /// the case assigns one. Unknown ids fall through to a single hull box instead of failing.
        /// </summary>
        public static Model Build(string defId, int team) {
            // team is used directly as the index into Mats.TeamColors.
            var c = Mats.TeamColors[team];
            var hull = Mats.Solid(c, 0.6f, 0.35f);
            // Same arguments as hull, plus the team colour again with a 0.9 factor; it marks
            // lights and accents.
            var emit = Mats.Solid(c, 0.6f, 0.35f, c, 0.9f);
            var dark = Mats.Solid(Mats.Hex(Dark));
            var steel = Mats.Solid(Mats.Hex(Steel));
            var glass = Mats.Solid(Mats.Hex(0xD8D2C2), 0.35f, 0.1f);
            var crystal = Mats.Solid(Mats.Hex(0xBFE6FF), 0.1f, 0.1f, Mats.Hex(0x4A8AB0), 0.45f);
            // White base with the team colour and a 1.4 factor, the largest such factor in the
            // palette.
            var flame = Mats.Solid(Color.white, 0.6f, 0.35f, c, 1.4f);
            var gold = Mats.Solid(Mats.Hex(0xFFC93A), 0.6f, 0.35f);

            var root = new GameObject(defId);
            var g = root.transform;
            // Slide is set only by the foundry and walkeryard cases; every other case sets at most
            // Turret or Spinner.
            var m = new Model { Root = root };

            // Each case builds legs, base or hull directly under g, which stays fixed. Only the
            // parts placed under a Group and then stored on m can be animated apart from the rest.
            switch (defId) {
                // =====================================================================
                // UNITS
                // =====================================================================
                case "architect": {
                    // The two legs stay on g, so they don't turn when the body group is rotated as
                    // the turret.
                    Box(g, 0.6f, 1.6f, 0.7f, dark, -0.6f, 0.8f, 0f);
                    Box(g, 0.6f, 1.6f, 0.7f, dark, 0.6f, 0.8f, 0f);
                    // The whole torso, with its head, visor and both side boxes, sits in one
                    // group, so aiming turns the entire upper body.
                    var body = Group(g, 0, 2.3f, 0);
                    Box(body, 2.2f, 1.3f, 1.5f, hull);
                    Box(body, 0.9f, 0.6f, 0.9f, steel, 0, 0.95f, 0);
                    Box(body, 0.5f, 0.18f, 0.1f, emit, 0, 0.95f, 0.46f);
                    Box(body, 0.35f, 0.35f, 1.6f, steel, 1.3f, 0, 0.6f);
                    Box(body, 0.5f, 0.5f, 0.5f, emit, -1.3f, 0.2f, 0.2f);
                    m.Turret = body;
                    break;
                }
                case "drone": {
                    // The octahedron is flattened to a scale of (0.9, 0.54, 1.08), giving a
                    // lens-shaped body.
                    Part(g, MeshKit.Octahedron(), hull, new Vector3(0, 1.1f, 0), new Vector3(0.9f, 0.54f, 1.08f));
                    // Full-circle torus at the same height as the body. The ring alone becomes the
                    // spinner, so the body and the top light stay still.
                    var ring = Part(g, MeshKit.Torus(1f, 0.12f, 6, 16, Mathf.PI * 2f),
                        gold, new Vector3(0, 1.1f, 0), Vector3.one);
                    Box(g, 0.25f, 0.25f, 0.25f, emit, 0, 1.6f, 0);
                    m.Spinner = ring;
                    break;
                }
                case "skitter": {
                    Box(g, 1f, 0.45f, 1.5f, hull, 0, 0.6f, 0);
                    // Four legs, one at each corner: x = ±0.6 and z = ±0.5.
                    foreach (var x in new[] { -0.6f, 0.6f })
                        foreach (var z in new[] { -0.5f, 0.5f })
                            Box(g, 0.12f, 0.6f, 0.12f, dark, x, 0.3f, z)
                                .localEulerAngles = Rot(0, 0, x * 0.6f);
                    var head = Group(g, 0, 0.95f, 0);
                    Box(head, 0.12f, 0.12f, 1f, steel, 0, 0, 0.6f);
                    Box(head, 0.4f, 0.25f, 0.4f, emit);
                    m.Turret = head;
                    break;
                }
                case "warden": {
                    Box(g, 2f, 0.7f, 2.6f, hull, 0, 0.55f, 0);
                    // tank tracks
                    Box(g, 0.45f, 0.6f, 2.8f, dark, -1.1f, 0.35f, 0);
                    Box(g, 0.45f, 0.6f, 2.8f, dark, 1.1f, 0.35f, 0);
                    var turret = Group(g, 0, 1.15f, 0);
                    Cyl(turret, 0.7f, 0.85f, 0.5f, hull);
                    Box(turret, 0.2f, 0.2f, 1.8f, steel, 0, 0.05f, 1.1f);
                    Box(turret, 0.3f, 0.12f, 0.3f, emit, 0, 0.3f, -0.2f);
                    m.Turret = turret;
                    break;
                }
                case "lobber": {
                    Box(g, 1.8f, 0.6f, 2.4f, hull, 0, 0.5f, 0);
                    // The loop called z supplies the x offset and the loop called x supplies the z
                    // offset. The six wheels therefore sit at x = ±1.0 on both flanks and at z =
                    // -0.8, 0 and 0.8 along the hull.
                    foreach (var x in new[] { -0.8f, 0f, 0.8f })
                        foreach (var z in new[] { -1.0f, 1.0f })
                            Cyl(g, 0.35f, 0.35f, 0.3f, dark, 10, z, 0.35f, x)
                                .localEulerAngles = Rot(0, 0, Mathf.PI * 0.5f);
                    var gun = Group(g, 0, 0.95f, 0);
                    Box(gun, 1f, 0.4f, 1f, dark);
                    // The barrel is pitched by a quarter pi, 45°, the steep angle that
                    // distinguishes this gun from the level barrels.
                    Cyl(gun, 0.28f, 0.32f, 2f, steel, 12, 0, 0.6f, 0.5f)
                        .localEulerAngles = Rot(Mathf.PI * 0.25f, 0, 0);
                    m.Turret = gun;
                    break;
                }
                // =====================================================================
                // BUILDINGS
                // =====================================================================
                case "extractor": {
                    // Both cylinders use 8 segments, so the base and the column are octagonal.
                    Cyl(g, 2f, 2.2f, 0.6f, dark, 8, 0, 0.3f, 0);
                    Cyl(g, 0.9f, 1.2f, 1.8f, hull, 8, 0, 1.4f, 0);
                    var spin = Group(g, 0, 2.4f, 0);
                    // Three full-length blades crossing at the centre, turned by 0°, 60° and 120°.
                    // Together they show six evenly spaced arms around the hub.
                    for (int i = 0; i < 3; i++)
                        Box(spin, 2.6f, 0.18f, 0.35f, steel, 0, 0, 0).localEulerAngles = Rot(0, i * Mathf.PI / 3f, 0);
                    // The hub gets its own amber material, built inline, instead of a palette
                    // entry.
                    Cyl(spin, 0.35f, 0.35f, 0.3f, Mats.Solid(Mats.Hex(0xFFB84A), 0.6f, 0.35f, Mats.Hex(0xFFA020), 0.8f), 12);
                    m.Spinner = spin;
                    break;
                }
                case "generator": {
                    Box(g, 4.2f, 0.4f, 4.2f, dark, 0, 0.2f, 0);
                    // Panel material built inline, separate from the team palette, so the panels
                    // look the same for every team.
                    var glowMat = Mats.Solid(Mats.Hex(0x1D3D6E), 0.2f, 0.8f, Mats.Hex(0x0A2A55), 0.6f);
                    foreach (var x in new[] { -1.05f, 1.05f })
                        foreach (var z in new[] { -1.05f, 1.05f })
                            Box(g, 1.9f, 0.12f, 1.9f, glowMat, x, 0.75f, z).localEulerAngles = Rot(-0.3f, 0, 0);
                    Box(g, 0.5f, 0.5f, 0.5f, hull, 0, 0.6f, 0);
                    break;
                }
                case "capacitor": {
                    Cyl(g, 1.6f, 1.8f, 2.2f, steel, 10, 0, 1.1f, 0);
                    Cyl(g, 1.75f, 1.75f, 0.4f, hull, 10, 0, 1.2f, 0);
                    // The icosahedron is squashed to a height of 0.9 against a width of 1.6,
                    // giving a flattened cap above the casing.
                    Part(g, MeshKit.Icosahedron(), Mats.Solid(Mats.Hex(0x8FD8FF), 0.6f, 0.35f, Mats.Hex(0x2A88C0), 0.5f),
                        new Vector3(0, 2.2f, 0), new Vector3(1.6f, 0.9f, 1.6f));
                    break;
                }
                case "foundry": {
                    // The 10×10 base is the largest footprint here, along with the 10.5 airstrip
                    // pad.
                    Box(g, 10f, 0.6f, 10f, dark, 0, 0.3f, 0);
                    Box(g, 2.2f, 3.4f, 9f, hull, -3.8f, 2f, 0);
                    Box(g, 2.2f, 3.4f, 9f, hull, 3.8f, 2f, 0);
                    Box(g, 9.8f, 0.8f, 4f, steel, 0, 3.9f, -2.5f);
                    Box(g, 5f, 0.25f, 0.25f, emit, 0, 3.5f, 4.4f);
                    // Hammer beam and head form the spinner group; with Slide also set, Model
                    // receives both for whatever animation it applies.
                    var hammer = Group(g, 0, 3.2f, 0);
                    Box(hammer, 0.3f, 0.3f, 6f, gold);
                    Box(hammer, 0.6f, 0.8f, 0.6f, steel, 0, -0.5f, 0);
                    m.Spinner = hammer;
                    m.Slide = true;
                    break;
                }
                case "bastion": {
                    // Fixed 8-sided plinth under the turret group, which holds the body, the twin
                    // barrels and the light.
                    Cyl(g, 1.6f, 1.9f, 1.6f, dark, 8, 0, 0.8f, 0);
                    var turret = Group(g, 0, 2.2f, 0);
                    Box(turret, 1.8f, 1f, 1.8f, hull);
                    // Twin barrels at x = ±0.35, pushed forward to z = 1.4 so they stick out past
                    // the 1.8-deep body.
                    Box(turret, 0.3f, 0.3f, 2.4f, steel, -0.35f, 0.1f, 1.4f);
                    Box(turret, 0.3f, 0.3f, 2.4f, steel, 0.35f, 0.1f, 1.4f);
                    Box(turret, 0.6f, 0.15f, 0.1f, emit, 0, 0.35f, 0.92f);
                    m.Turret = turret;
                    break;
                }
                case "crane": {
                    Cyl(g, 1.3f, 1.55f, 0.9f, dark, 8, 0, 0.45f, 0);
                    Box(g, 1.6f, 0.2f, 0.2f, emit, 0, 0.95f, 0);
                    Cyl(g, 0.28f, 0.38f, 2.2f, steel, 8, 0, 2f, 0);
                    // Jib, counter-arm and hook light share one group, so the turret rotation
                    // swings the whole arm about the mast top.
                    var jib = Group(g, 0, 3.2f, 0);
                    Box(jib, 0.7f, 0.6f, 0.7f, hull);
                    Box(jib, 0.25f, 0.25f, 2.4f, gold, 0, 0.1f, 1.0f);
                    Box(jib, 0.2f, 0.2f, 1f, steel, 0, 0.1f, -0.7f);
                    // A 6-sided tapered cylinder at z = 2.2 sits near the jib's far end as its
                    // emitting tip.
                    Cyl(jib, 0.12f, 0.2f, 0.5f, emit, 6, 0, -0.15f, 2.2f);
                    m.Turret = jib;
                    break;
                }
                case "dish": {
                    Cyl(g, 0.9f, 1.15f, 0.6f, dark, 8, 0, 0.3f, 0);
                    Cyl(g, 0.18f, 0.3f, 3.2f, steel, 6, 0, 2.2f, 0);
                    Box(g, 0.6f, 0.15f, 0.15f, emit, 0, 1.1f, 0.3f);
                    var dish = Group(g, 0, 3.9f, 0);
                    // A wide-top cylinder (radius 1.3 tapering to 0.25) tilted by -1.1 rad, about
                    // -63°, to act as the bowl. This model stores its head as Spinner, not Turret.
                    Part(dish, MeshKit.Cylinder(1.3f, 0.25f, 0.45f, 14), hull,
                        new Vector3(0, 0.1f, 0.25f), Vector3.one, Rot(-1.1f, 0, 0));
                    Box(dish, 0.12f, 0.12f, 0.9f, steel, 0, 0.35f, 0.7f);
                    Box(dish, 0.2f, 0.2f, 0.2f, emit, 0, 0.45f, 1.15f);
                    m.Spinner = dish;
                    break;
                }
                // =====================================================================
                // CRYSTALS
                // =====================================================================
                case "prime": {
                    // Three glass legs spaced 120° apart on a 0.7 circle. At i = 1, a is about
                    // 2.094 rad, which puts the leg at x ≈ 0.61 and z = -0.35.
                    for (int i = 0; i < 3; i++) {
                        float a = i / 3f * Mathf.PI * 2f;
                        Cyl(g, 0.12f, 0.22f, 2.2f, glass, 6,
                            Mathf.Sin(a) * 0.7f, 1, Mathf.Cos(a) * 0.7f)
                            .localEulerAngles = Rot(Mathf.Cos(a) * 0.35f, 0, -Mathf.Sin(a) * 0.35f);
                    }
                    // The crystal head, its flame, side rod and three hull shards all belong to
                    // the turret group at 2.4.
                    var shard = Group(g, 0, 2.4f, 0);
                    Shard(shard, 0.85f, glass, 0, 0, 0, 1.4f);
                    Shard(shard, 0.35f, flame, 0, 0.1f, 0.55f, 1.2f);
                    Cyl(shard, 0.12f, 0.2f, 1.4f, crystal, 6, 0.9f, 0, 0.6f)
                        .localEulerAngles = Rot(Mathf.PI * 0.5f, 0, 0);
                    // Same 120° spacing as the legs, but 1.3 above the group's origin, with a tall
                    // 2.2 stretch.
                    for (int i = 0; i < 3; i++) {
                        float a = i / 3f * Mathf.PI * 2f;
                        Shard(shard, 0.22f, hull, Mathf.Sin(a) * 0.7f, 1.3f, Mathf.Cos(a) * 0.7f, 2.2f);
                    }
                    m.Turret = shard;
                    break;
                }
                case "weaver": {
                    Cyl(g, 1f, 0.7f, 0.3f, glass, 6, 0, 1.1f, 0);
                    Shard(g, 0.3f, flame, 0, 1.45f, 0, 1.4f);
                    // Three crystal shards at radius 1.15 form the orbit, which becomes the
                    // spinner; the glass ring and central flame stay fixed.
                    var orbit = Group(g, 0, 1.2f, 0);
                    for (int i = 0; i < 3; i++) {
                        float a = i / 3f * Mathf.PI * 2f;
                        Shard(orbit, 0.18f, crystal, Mathf.Sin(a) * 1.15f, 0, Mathf.Cos(a) * 1.15f, 2f);
                    }
                    m.Spinner = orbit;
                    break;
                }
                case "flicker": {
                    // A 4-sided cone pitched 90°, so its point lies along the Z axis rather than
                    // upward.
                    Part(g, MeshKit.Cone(0.55f, 1.9f, 4), glass, new Vector3(0, 0.55f, 0),
                        Vector3.one, Rot(Mathf.PI * 0.5f, 0, 0));
                    foreach (var x in new[] { -0.55f, 0.55f })
                        Box(g, 0.6f, 0.06f, 0.5f, hull, x, 0.5f, -0.4f).localEulerAngles = Rot(0, 0, x * 0.6f);
                    var eye = Group(g, 0, 0.9f, 0);
                    Shard(eye, 0.18f, flame, 0, 0, 0.3f, 1.2f);
                    Cyl(eye, 0.05f, 0.08f, 0.7f, crystal, 5, 0, 0, 0.6f)
                        .localEulerAngles = Rot(Mathf.PI * 0.5f, 0, 0);
                    m.Turret = eye;
                    break;
                }
                case "prism": {
                    // The glass body and the slightly wider hull band are both 6-sided and centred
                    // at 0.9, so the band reads as a rim around it.
                    Cyl(g, 1.25f, 1.4f, 0.8f, glass, 6, 0, 0.9f, 0);
                    Cyl(g, 1.42f, 1.42f, 0.18f, hull, 6, 0, 0.9f, 0);
                    foreach (var x in new[] { -0.9f, 0.9f })
                        foreach (var z in new[] { -0.8f, 0.8f })
                            Shard(g, 0.3f, crystal, x, 0.35f, z, 1.4f);
                    var tri = Group(g, 0, 1.5f, 0);
                    // With only 3 segments the cylinder becomes a triangular prism.
                    Cyl(tri, 0.55f, 0.55f, 1.2f, crystal, 3, 0, 0.45f, 0);
                    Cyl(tri, 0.12f, 0.22f, 1.6f, glass, 6, 0, 0.3f, 1f)
                        .localEulerAngles = Rot(Mathf.PI * 0.5f, 0, 0);
                    Shard(tri, 0.2f, flame, 0, 0.3f, 1.8f, 1f);
                    m.Turret = tri;
                    break;
                }
                case "lancer": {
                    Cyl(g, 0.9f, 1.1f, 0.6f, glass, 6, 0, 0.6f, 0);
                    foreach (var x in new[] { -0.85f, 0.85f })
                        Box(g, 0.3f, 0.5f, 2f, dark, x, 0.35f, 0);
                    var mast = Group(g, 0, 1.1f, 0);
                    // The crystal sits behind the pivot at z = -0.2, while the barrel reaches
                    // forward to z = 1.4.
                    Shard(mast, 0.4f, crystal, 0, 0.25f, -0.2f, 1f);
                    Cyl(mast, 0.08f, 0.14f, 3.2f, glass, 6, 0, 0.25f, 1.4f)
                        .localEulerAngles = Rot(Mathf.PI * 0.5f, 0, 0);
                    // Three flame rings threaded on the barrel at z = 0.6, 1.4 and 2.2. They are
                    // given literal degrees (90, 0, 0), equal to a Rot of a half pi.
                    foreach (var z in new[] { 0.6f, 1.4f, 2.2f })
                        Part(mast, MeshKit.Torus(0.2f, 0.05f, 6, 12, Mathf.PI * 2f), flame,
                            new Vector3(0, 0.25f, z), Vector3.one, new Vector3(90, 0, 0));
                    m.Turret = mast;
                    break;
                }
                case "siphon": {
                    Cyl(g, 2f, 2.2f, 0.4f, glass, 6, 0, 0.2f, 0);
                    for (int i = 0; i < 3; i++) {
                        float a = i / 3f * Mathf.PI * 2f;
                        // Three tall crystal pillars (stretch 3) on a 1.3 circle, each leaning
                        // along its radial direction by 0.3 rad, using the same pattern as the
                        // prime legs.
                        Shard(g, 0.45f, crystal, Mathf.Sin(a) * 1.3f, 1.5f, Mathf.Cos(a) * 1.3f, 3f)
                            .localEulerAngles = Rot(Mathf.Cos(a) * 0.3f, 0, -Mathf.Sin(a) * 0.3f);
                    }
                    var sip = Group(g, 0, 2.6f, 0);
                    Shard(sip, 0.35f, flame, 0, 0, 0, 1.6f);
                    // Four hull shards spaced 90° apart at radius 0.8 circle the flame in the
                    // spinner.
                    for (int i = 0; i < 4; i++) {
                        float a = i / 4f * Mathf.PI * 2f;
                        Shard(sip, 0.12f, hull, Mathf.Sin(a) * 0.8f, 0, Mathf.Cos(a) * 0.8f, 1.5f);
                    }
                    m.Spinner = sip;
                    break;
                }
                case "reactor": {
                    Cyl(g, 2.6f, 2.8f, 0.6f, glass, 6, 0, 0.3f, 0);
                    // Three half-circle arcs (arc length PI) stood upright with -90° pitch, then
                    // yawed 0°, 120° and 240° to cage the core.
                    for (int i = 0; i < 3; i++)
                        Part(g, MeshKit.Torus(1.7f, 0.18f, 6, 16, Mathf.PI), glass,
                            new Vector3(0, 0.6f, 0), Vector3.one, new Vector3(-90, i * 120, 0));
                    // The flame icosahedron and the crystal ring both belong to the core group, so
                    // they spin together.
                    var core = Group(g, 0, 1.9f, 0);
                    Part(core, MeshKit.Icosahedron(), flame, Vector3.zero, Vector3.one * 0.9f);
                    Part(core, MeshKit.Torus(1.25f, 0.06f, 6, 24, Mathf.PI * 2f), crystal, Vector3.zero, Vector3.one);
                    m.Spinner = core;
                    break;
                }
                case "cell": {
                    // No turret or spinner is assigned, so this model is fully static.
                    Cyl(g, 1.8f, 1.9f, 0.4f, glass, 6, 0, 0.2f, 0);
                    Cyl(g, 1.1f, 1.3f, 2f, crystal, 6, 0, 1.4f, 0);
                    Cyl(g, 1.32f, 1.32f, 0.25f, hull, 6, 0, 1f, 0);
                    Shard(g, 0.5f, flame, 0, 2.7f, 0, 1.4f);
                    break;
                }
                case "forge": {
                    Cyl(g, 5.2f, 5.4f, 0.6f, glass, 6, 0, 0.3f, 0);
                    foreach (var x in new[] { -3.4f, 3.4f }) {
                        // Two crystal spires at x = ±3.4. -Sign(x) * 0.25 gives +0.25 rad on the
                        // left and -0.25 rad on the right, a mirrored 14° lean.
                        Shard(g, 0.9f, crystal, x, 3f, 0, 3.2f).localEulerAngles = Rot(0, 0, -Mathf.Sign(x) * 0.25f);
                        Cyl(g, 1.1f, 1.3f, 0.8f, hull, 6, x, 0.9f, 0);
                    }
                    // The flame disc sits at 0.62, just above the 0.6-high base.
                    Part(g, MeshKit.Disc(2.6f, 6), flame, new Vector3(0, 0.62f, 0), Vector3.one);
                    var ring = Group(g, 0, 4.6f, 0);
                    Part(ring, MeshKit.Torus(1.8f, 0.14f, 6, 24, Mathf.PI * 2f), flame, Vector3.zero, Vector3.one);
                    // Six crystal shards 60° apart at radius 1.8, the same radius as the flame
                    // torus, so they sit on the ring as it spins.
                    for (int i = 0; i < 6; i++) {
                        float a = i / 6f * Mathf.PI * 2f;
                        Shard(ring, 0.16f, crystal, Mathf.Sin(a) * 1.8f, 0, Mathf.Cos(a) * 1.8f, 2f);
                    }
                    m.Spinner = ring;
                    break;
                }
                case "lens": {
                    Cyl(g, 1.4f, 1.7f, 0.6f, glass, 6, 0, 0.3f, 0);
                    Cyl(g, 0.4f, 0.6f, 2.6f, glass, 6, 0, 1.6f, 0);
                    var lens = Group(g, 0, 3.2f, 0);
                    // The crystal ring and the flame disc share position z = 0.5 and a 90° pitch,
                    // so the disc fills the ring's opening like a glass.
                    Part(lens, MeshKit.Torus(0.7f, 0.12f, 8, 20, Mathf.PI * 2f), crystal, new Vector3(0, 0, 0.5f), Vector3.one, new Vector3(90, 0, 0));
                    Part(lens, MeshKit.Disc(0.62f, 16), flame, new Vector3(0, 0, 0.5f), Vector3.one, new Vector3(90, 0, 0));
                    // The hull shard at z = -0.3 sits behind the lens as a counterweight inside
                    // the turret group.
                    Shard(lens, 0.3f, hull, 0, 0, -0.3f, 1f);
                    m.Turret = lens;
                    break;
                }

                // =====================================================================
                // ADVANCED UNITS
                // =====================================================================
                case "rigger": { // heavy mech: wide stance, raised turret nest
                    // The legs are only 0.35 apart; the nest group is offset 0.2 forward, so its
                    // parts swing about a point ahead of the body centre.
                    foreach (var x in new[] { -0.35f, 0.35f })
                        Box(g, 0.25f, 0.9f, 0.3f, dark, x, 0.45f, 0);
                    Box(g, 0.9f, 0.6f, 0.9f, hull, 0, 1.15f, 0);
                    var nest = Group(g, 0, 1.4f, 0.2f);
                    // The single barrel sits to one side at x = 0.3, pitched by -0.5 rad, about
                    // -29°.
                    Box(nest, 0.15f, 0.15f, 1f, steel, 0.3f, 0.2f, 0.4f).localEulerAngles = Rot(-0.5f, 0, 0);
                    Box(nest, 0.22f, 0.22f, 0.22f, gold, 0.3f, 0.45f, 0.85f);
                    m.Turret = nest;
                    break;
                }
                case "flakker": { // legged base with twin launch tubes
                    foreach (var x in new[] { -0.35f, 0.35f })
                        Box(g, 0.25f, 0.8f, 0.3f, dark, x, 0.4f, 0);
                    Box(g, 0.9f, 0.5f, 0.8f, hull, 0, 1.0f, 0);
                    var mast = Group(g, 0, 1.35f, 0);
                    for (int i = 0; i < 2; i++) {
                        // Two tubes at x = ±0.25, each with an emit cap at its raised end.
                        float x = (i == 0 ? -0.25f : 0.25f);
                        // Pitch 0.9 rad, about 52°, steeper than the other launchers.
                        Cyl(mast, 0.14f, 0.14f, 0.9f, steel, 8, x, 0.25f, 0.1f).localEulerAngles = Rot(0.9f, 0, 0);
                        Box(mast, 0.16f, 0.16f, 0.06f, emit, x, 0.55f, 0.45f);
                    }
                    m.Turret = mast;
                    break;
                }
                case "brute": { // the bruiser: tall, raised cannon deck on a thick base
                    // Two thick legs at x = ±0.7; the entire deck above, with its shoulder blocks
                    // and twin cannons, is the turret.
                    foreach (var x in new[] { -0.7f, 0.7f })
                        Box(g, 0.55f, 1.4f, 0.7f, dark, x, 0.7f, 0);
                    var deck = Group(g, 0, 2f, 0);
                    Box(deck, 2f, 1.2f, 1.6f, hull, 0, 0, 0);
                    foreach (var x in new[] { -1.15f, 1.15f })
                        Box(deck, 0.5f, 0.6f, 1f, steel, x, 0.3f, 0);
                    foreach (var x in new[] { -0.4f, 0.4f })
                        Box(deck, 0.3f, 0.3f, 1.4f, steel, x, -0.1f, 1.1f);
                    Box(deck, 0.6f, 0.15f, 0.1f, emit, 0, 0.45f, 0.81f);
                    m.Turret = deck;
                    break;
                }
                case "rattler": { // light wheeled truck with a small gun cab
                    Box(g, 1.3f, 0.45f, 2f, hull, 0, 0.55f, 0);
                    // Four 10-segment wheels at x = ±0.7 and z = ±0.65, rolled 90° to stand on
                    // edge.
                    foreach (var x in new[] { -0.7f, 0.7f })
                        foreach (var z in new[] { -0.65f, 0.65f })
                            Cyl(g, 0.3f, 0.3f, 0.25f, dark, 10, x, 0.3f, z)
                                .localEulerAngles = Rot(0, 0, Mathf.PI * 0.5f);
                    // The cab group is offset 0.1 back, so the gun turns about a point behind the
                    // hull centre.
                    var cab = Group(g, 0, 0.9f, -0.1f);
                    Box(cab, 0.4f, 0.25f, 0.4f, steel, 0, 0, 0);
                    Box(cab, 0.08f, 0.08f, 0.8f, steel, 0, 0.05f, 0.5f);
                    m.Turret = cab;
                    break;
                }
                case "kite": { // rotorcraft: slim body, stub wings, tail, spinning rotor
                    // kite, talon, anvil, wisp, shard and lumen centre their parts on the root's
                    // origin instead of raising them above ground level as the other units do.
                    Box(g, 0.6f, 0.4f, 1.8f, hull, 0, 0, 0);
                    Box(g, 2.2f, 0.08f, 0.6f, steel, 0, 0.05f, -0.1f);
                    Box(g, 0.8f, 0.06f, 0.35f, steel, 0, 0.1f, -0.8f);
                    Box(g, 0.25f, 0.2f, 0.2f, emit, 0, 0, -0.95f);
                    // Two crossed blades of equal length in one group, so the spinner turns them
                    // as a single rotor.
                    var rotor = Group(g, 0, 0.35f, 0.2f);
                    Box(rotor, 2.4f, 0.04f, 0.15f, dark, 0, 0, 0);
                    Box(rotor, 0.15f, 0.04f, 2.4f, dark, 0, 0, 0);
                    m.Spinner = rotor;
                    break;
                }
                case "talon": { // pointed nose cone, swept wings and a tail fin
                    // A 6-sided cone pitched 90° forms the whole fuselage, pointing along Z.
                    Part(g, MeshKit.Cone(0.35f, 2.2f, 6), hull, Vector3.zero, Vector3.one, Rot(Mathf.PI * 0.5f, 0, 0));
                    Box(g, 2f, 0.06f, 0.9f, steel, 0, 0, -0.35f);
                    Box(g, 0.06f, 0.5f, 0.5f, steel, 0, 0.25f, -0.8f);
                    Box(g, 0.25f, 0.25f, 0.15f, emit, 0, 0, -1.1f);
                    break;
                }
                case "anvil": { // long hull with twin barrels
                    Box(g, 1f, 0.6f, 3f, hull, 0, 0, 0);
                    Box(g, 4.2f, 0.12f, 1.1f, dark, 0, 0.1f, 0);
                    foreach (var x in new[] { -1.3f, 1.3f }) {
                        Cyl(g, 0.25f, 0.25f, 0.9f, steel, 8, x, -0.1f, 0.1f)
                            .localEulerAngles = Rot(Mathf.PI * 0.5f, 0, 0);
                        Box(g, 0.2f, 0.2f, 0.1f, emit, x, -0.1f, -0.4f);
                    }
                    Box(g, 1.6f, 0.08f, 0.5f, dark, 0, 0.3f, -1.4f);
                    // The hull underside uses its own brown material, built inline.
                    Box(g, 0.5f, 0.15f, 1f, Mats.Solid(Mats.Hex(0x3A2A20)), 0, -0.35f, 0.1f);
                    break;
                }
                // =====================================================================
                // ADVANCED BUILDINGS
                // =====================================================================
                case "walkeryard": {
                    Box(g, 8.5f, 0.5f, 8.5f, dark, 0, 0.25f, 0);
                    foreach (var x in new[] { -3.2f, 3.2f })
                        foreach (var z in new[] { -3f, 3f })
                            Box(g, 0.7f, 3.4f, 0.7f, hull, x, 1.9f, z);
                    Box(g, 7.2f, 0.5f, 0.5f, steel, 0, 3.6f, -3);
                    Box(g, 7.2f, 0.5f, 0.5f, steel, 0, 3.6f, 3);
                    Box(g, 4f, 0.2f, 0.2f, emit, 0, 3.2f, 4.1f);
                    // gantry crane running over the bays
                    var gantry = Group(g, 0, 3.3f, 0);
                    Box(gantry, 7.2f, 0.3f, 0.3f, gold, 0, 0, 0);
                    Box(gantry, 0.5f, 0.7f, 0.5f, steel, 0, -0.5f, 0);
                    m.Spinner = gantry;
                    m.Slide = true;
                    break;
                }
                case "airstrip": {
                    Box(g, 10.5f, 0.3f, 10.5f, dark, 0, 0.15f, 0);
                    Box(g, 2.2f, 0.05f, 9.5f, Mats.Solid(Mats.Hex(0x45484F)), 1.8f, 0.33f, 0);
                    // Five runway markers at z = -4, -2, 0, 2 and 4, all on the strip's centre
                    // line x = 1.8.
                    for (int i = 0; i < 5; i++)
                        Box(g, 0.25f, 0.06f, 1f, emit, 1.8f, 0.36f, -4 + i * 2);
                    // The fuel tank is laid on its side by a 90° pitch.
                    Cyl(g, 1.6f, 1.6f, 4f, steel, 10, -2.6f, 0.3f, -1.5f)
                        .localEulerAngles = Rot(Mathf.PI * 0.5f, 0, 0); // fuel
                    Box(g, 1.6f, 2.6f, 1.6f, hull, -3.4f, 1.6f, 3.3f);
                    Box(g, 1.8f, 0.6f, 1.8f, Mats.Solid(Mats.Hex(0x8FD8FF), 0.6f, 0.35f, Mats.Hex(0x2A88C0), 0.5f), -3.4f, 3.2f, 3.3f);
                    // The radome group sits just above the blue cap at (-3.4, 3.2, 3.3), so only
                    // the thin plate on top spins.
                    var radome = Group(g, -3.4f, 3.8f, 3.3f);
                    Box(radome, 1.4f, 0.5f, 0.1f, steel, 0, 0, 0);
                    m.Spinner = radome;
                    break;
                }
                case "skyguard": {
                    Cyl(g, 1.3f, 1.6f, 1.4f, dark, 8, 0, 0.7f, 0);
                    Cyl(g, 0.35f, 0.45f, 1.2f, steel, 8, 0, 2f, 0);
                    var cab = Group(g, 0, 2.8f, 0);
                    Box(cab, 1.3f, 0.8f, 1.2f, hull).localEulerAngles = Rot(-0.5f, 0, 0);
                    // Four lights in a 2×2 grid: x = ±0.3, and y of 0.15 or 0.5 after the 0.3
                    // offset.
                    foreach (var x in new[] { -0.3f, 0.3f })
                        foreach (var y in new[] { -0.15f, 0.2f })
                            Box(cab, 0.22f, 0.22f, 0.08f, emit, x, y + 0.3f, 0.62f);
                    m.Turret = cab;
                    break;
                }
                case "tender": {
                    // Three thin 5-sided glass legs on a 0.4 circle, leaning radially by 0.3 rad
                    // as in prime.
                    for (int i = 0; i < 3; i++) {
                        float a = i / 3f * Mathf.PI * 2f;
                        Cyl(g, 0.06f, 0.12f, 1.3f, glass, 5, Mathf.Sin(a) * 0.4f, 0.6f, Mathf.Cos(a) * 0.4f)
                            .localEulerAngles = Rot(Mathf.Cos(a) * 0.3f, 0, -Mathf.Sin(a) * 0.3f);
                    }
                    Shard(g, 0.45f, crystal, 0, 1.4f, 0, 1.2f);
                    Shard(g, 0.2f, flame, 0, 1.45f, 0.35f, 1f);
                    // The orbit group shares the crystal's height of 1.4, so its three small hull
                    // shards at radius 0.7 circle the crystal.
                    var orbit = Group(g, 0, 1.4f, 0);
                    for (int i = 0; i < 3; i++) {
                        float a = i / 3f * Mathf.PI * 2f;
                        Shard(orbit, 0.1f, hull, Mathf.Sin(a) * 0.7f, 0, Mathf.Cos(a) * 0.7f, 1.6f);
                    }
                    m.Spinner = orbit;
                    break;
                }
                case "glint": {
                    // Same leg pattern as tender, on a slightly wider 0.45 circle.
                    for (int i = 0; i < 3; i++) {
                        float a = i / 3f * Mathf.PI * 2f;
                        Cyl(g, 0.06f, 0.12f, 1.3f, glass, 5, Mathf.Sin(a) * 0.45f, 0.6f, Mathf.Cos(a) * 0.45f)
                            .localEulerAngles = Rot(Mathf.Cos(a) * 0.3f, 0, -Mathf.Sin(a) * 0.3f);
                    }
                    Cyl(g, 0.5f, 0.6f, 0.4f, glass, 6, 0, 1.3f, 0);
                    var head = Group(g, 0, 1.5f, 0);
                    // The tall crystal (stretch 3) is pitched forward by 0.6 rad, about 34°, so
                    // the turret head points ahead of the pivot.
                    Shard(head, 0.25f, crystal, 0, 0.6f, 0.2f, 3f).localEulerAngles = Rot(0.6f, 0, 0);
                    Shard(head, 0.15f, flame, 0, 1.2f, 0.6f, 1f);
                    m.Turret = head;
                    break;
                }
                case "bulwark": {
                    // Four crystal shards at the corners, x = ±0.9 and z = ±0.8, below the glass
                    // body.
                    foreach (var x in new[] { -0.9f, 0.9f })
                        foreach (var z in new[] { -0.8f, 0.8f })
                            Shard(g, 0.35f, crystal, x, 0.5f, z, 1.8f);
                    Cyl(g, 1.4f, 1.5f, 1f, glass, 6, 0, 1.6f, 0);
                    Cyl(g, 1.52f, 1.52f, 0.2f, hull, 6, 0, 1.6f, 0);
                    var top = Group(g, 0, 2.3f, 0);
                    Cyl(top, 0.7f, 0.8f, 0.6f, glass, 6, 0, 0, 0);
                    // The crystal barrel is laid forward by a 90° pitch; the flame shard sits at
                    // its tip, z = 1.6.
                    Cyl(top, 0.2f, 0.32f, 1.4f, crystal, 6, 0, 0.1f, 0.9f)
                        .localEulerAngles = Rot(Mathf.PI * 0.5f, 0, 0);
                    Shard(top, 0.25f, flame, 0, 0.1f, 1.6f, 1f);
                    m.Turret = top;
                    break;
                }
                case "skimmer": {
                    // The scale (1, 1, 0.45) acts on the cone's own axes before its 90° pitch,
                    // flattening the 3-sided cone into a blade-like hull.
                    Part(g, MeshKit.Cone(0.75f, 2.2f, 3), glass, new Vector3(0, 0.5f, 0),
                        new Vector3(1f, 1f, 0.45f), Rot(Mathf.PI * 0.5f, 0, 0));
                    foreach (var x in new[] { -0.6f, 0.6f })
                        Shard(g, 0.18f, crystal, x, 0.45f, -0.5f, 2.2f);
                    var eye = Group(g, 0, 0.75f, 0);
                    Shard(eye, 0.16f, flame, 0, 0, 0.3f, 1.2f);
                    m.Turret = eye;
                    break;
                }
                case "wisp": {
                    Shard(g, 0.55f, crystal, 0, 0, 0, 1.3f);
                    Shard(g, 0.25f, flame, 0, 0, 0.3f, 1f);
                    // The ring mesh goes straight onto the group object instead of a child Part.
                    // The spinner is then the torus itself, and the object keeps the name "group".
                    var ring = Group(g, 0, 0, 0);
                    ring.gameObject.AddComponent<MeshFilter>().sharedMesh =
                        MeshKit.Torus(1f, 0.06f, 6, 20, Mathf.PI * 2f);
                    ring.gameObject.AddComponent<MeshRenderer>().sharedMaterial = glass;
                    m.Spinner = ring;
                    break;
                }
                case "shard": {
                    // The returned scale is overwritten, so the 0.4 radius and the stretch of 1
                    // passed here have no effect. The final shape is (0.35, 0.3, 1.4), a long flat
                    // dart.
                    Shard(g, 0.4f, crystal, 0, 0, 0, 1f).localScale = new Vector3(0.35f, 0.3f, 1.4f);
                    Box(g, 2.2f, 0.05f, 0.5f, glass, 0, 0, -0.3f);
                    foreach (var x in new[] { -1.1f, 1.1f })
                        Shard(g, 0.1f, hull, x, 0, -0.3f, 2f);
                    Shard(g, 0.15f, flame, 0, 0, -0.9f, 1f);
                    break;
                }
                case "lumen": {
                    Cyl(g, 1.6f, 1.4f, 0.4f, glass, 6, 0, 0, 0);
                    Cyl(g, 1.62f, 1.62f, 0.1f, hull, 6, 0, 0.05f, 0);
                    for (int i = 0; i < 3; i++) {
                        // Adding PI/6 shifts the three crystals to 30°, 150° and 270°, so none
                        // points straight along +Z.
                        float a = i / 3f * Mathf.PI * 2f + Mathf.PI / 6f;
                        Shard(g, 0.3f, crystal, Mathf.Sin(a) * 0.8f, -0.4f, Mathf.Cos(a) * 0.8f, 1.5f);
                    }
                    Shard(g, 0.35f, flame, 0, 0.35f, 0, 1f);
                    break;
                }
                case "loom": {
                    Cyl(g, 4.4f, 4.6f, 0.5f, glass, 6, 0, 0.25f, 0);
                    // Three half-circle crystal arcs, yawed 0°, 60° and 120°. That is half the
                    // 120° spacing the reactor uses, so the arcs overlap across the base.
                    for (int i = 0; i < 3; i++)
                        Part(g, MeshKit.Torus(2.8f, 0.2f, 6, 16, Mathf.PI), crystal,
                            new Vector3(0, 0.5f, 0), Vector3.one, new Vector3(-90, i * 60, 0));
                    Part(g, MeshKit.Disc(2f, 6), flame, new Vector3(0, 0.52f, 0), Vector3.one);
                    var spin = Group(g, 0, 3.4f, 0);
                    for (int i = 0; i < 4; i++) {
                        float a = i / 4f * Mathf.PI * 2f;
                        // Four hull shards 90° apart at radius 1.2 in the spinner group at 3.4.
                        Shard(spin, 0.18f, hull, Mathf.Sin(a) * 1.2f, 0, Mathf.Cos(a) * 1.2f, 1.8f);
                    }
                    m.Spinner = spin;
                    break;
                }
                case "spire": {
                    Cyl(g, 4.6f, 4.9f, 0.5f, glass, 6, 0, 0.25f, 0);
                    Shard(g, 1.2f, crystal, 0, 4.2f, 0, 3.4f);
                    foreach (var x in new[] { -2.8f, 2.8f })
                        Shard(g, 0.5f, crystal, x, 1.8f, 1.5f, 2.6f);
                    var rings = Group(g, 0, 4.5f, 0);
                    // Three bands at y = -1.5, 0 and 1.5, each a group that carries its own torus
                    // mesh.
                    foreach (var y in new[] { -1.5f, 0f, 1.5f }) {
                        var band = Group(rings, 0, y, 0);
                        band.gameObject.AddComponent<MeshFilter>().sharedMesh =
                            MeshKit.Torus(2f - Mathf.Abs(y) * 0.4f, 0.1f, 6, 24, Mathf.PI * 2f);
                        band.gameObject.AddComponent<MeshRenderer>().sharedMaterial = flame;
                    }
                    m.Spinner = rings;
                    break;
                }
                case "beacon": {
                    Cyl(g, 0.9f, 1.1f, 0.35f, glass, 6, 0, 0.18f, 0);
                    Cyl(g, 0.12f, 0.3f, 3.6f, glass, 6, 0, 2.1f, 0);
                    Shard(g, 0.42f, crystal, 0, 4.3f, 0, 2.2f);
                    Shard(g, 0.18f, flame, 0, 4.3f, 0, 1.6f);
                    var spin = Group(g, 0, 3.6f, 0);
                    // The ring is a nested group inside spin. Its own 20° tilt stays fixed
                    // relative to spin, so the ring wobbles as spin turns.
                    var ring = Group(spin, 0, 0, 0);
                    ring.gameObject.AddComponent<MeshFilter>().sharedMesh =
                        MeshKit.Torus(1f, 0.06f, 6, 24, Mathf.PI * 2f);
                    ring.gameObject.AddComponent<MeshRenderer>().sharedMaterial = flame;
                    ring.localEulerAngles = new Vector3(20, 0, 0);
                    // The hull shard at x = 1 sits on the ring's radius of 1 and circles with it.
                    Shard(spin, 0.15f, hull, 1f, 0, 0, 1.5f);
                    m.Spinner = spin;
                    break;
                }
                case "trellis": {
                    for (int i = 0; i < 3; i++) {
                        float at = i / 3f * Mathf.PI * 2f;
                        Cyl(g, 0.1f, 0.22f, 3f, glass, 5, Mathf.Sin(at) * 0.8f, 1.4f, Mathf.Cos(at) * 0.8f)
                            .localEulerAngles = Rot(Mathf.Cos(at) * 0.25f, 0, -Mathf.Sin(at) * 0.25f);
                    }
                    Cyl(g, 1.2f, 1.4f, 0.35f, glass, 6, 0, 0.18f, 0);
                    var disc = Group(g, 0, 3.4f, 0);
                    Shard(disc, 0.5f, crystal, 0, 0, 0, 1.5f);
                    Shard(disc, 0.22f, flame, 0, 0.1f, 0.6f, 1.2f).localEulerAngles = Rot(Mathf.PI * 0.5f, 0, 0);
                    // The vane ring is a child of disc, so it turns with the turret; like the
                    // other mesh-carrying groups, it keeps the name "group".
                    var vane = Group(disc, 0, 0, 0);
                    vane.gameObject.AddComponent<MeshFilter>().sharedMesh =
                        MeshKit.Torus(0.75f, 0.07f, 6, 20, Mathf.PI * 2f);
                    vane.gameObject.AddComponent<MeshRenderer>().sharedMaterial = flame;
                    m.Turret = disc;
                    break;
                }
                case "halo": {
                    Cyl(g, 1.3f, 1.6f, 0.5f, glass, 6, 0, 0.25f, 0);
                    Cyl(g, 0.3f, 0.5f, 3f, glass, 6, 0, 1.8f, 0);
                    var head = Group(g, 0, 3.6f, 0);
                    var ring = Group(head, 0, 0, 0);
                    ring.gameObject.AddComponent<MeshFilter>().sharedMesh =
                        MeshKit.Torus(0.9f, 0.1f, 6, 24, Mathf.PI * 2f);
                    ring.gameObject.AddComponent<MeshRenderer>().sharedMaterial = crystal;
                    // The ring is a child of head with a fixed -30° tilt, so the tilt follows the
                    // turret's rotation.
                    ring.localEulerAngles = new Vector3(-30, 0, 0);
                    Shard(head, 0.3f, flame, 0, 0.2f, 0, 1.4f);
                    m.Turret = head;
                    break;
                }
                default:
                    // Fallback for any id not listed: a single hull box, with no turret or
                    // spinner.
                    Box(g, 1f, 1f, 1f, hull, 0, 0.5f, 0);
                    break;
            }
            // every model casts and takes shadows
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>()) {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                r.receiveShadows = true;
            }
            return m;
        }

        /// <summary>Wreck rubble - jagged tilted chunks scattered within the given radius.</summary>
        public static GameObject Wreck(float radius, System.Random rnd) {
            var root = new GameObject("wreck");
            var rubble = Mats.Solid(Mats.Hex(0x3A3530), 0.9f, 0.2f);
            // The chunk count grows by 2 per unit of radius. For example, radius 0 gives 3 chunks
            // and radius 1.5 gives 3 + 3 = 6.
            int n = 3 + Mathf.FloorToInt(radius * 2f);
            for (int i = 0; i < n; i++) {
                // The base size s runs from 0.3 up to 0.3 + 0.6 * radius; the box is then 0.6 s
                // tall and 1.2 s deep.
                float s = 0.3f + (float)rnd.NextDouble() * radius * 0.6f;
                // Each horizontal offset falls within ±0.7 * radius. The height s * 0.25 lifts
                // bigger chunks more.
                var piece = Box(root.transform, s, s * 0.6f, s * 1.2f, rubble,
                    ((float)rnd.NextDouble() - 0.5f) * radius * 1.4f, s * 0.25f,
                    ((float)rnd.NextDouble() - 0.5f) * radius * 1.4f);
                // Each chunk draws six values in a fixed order: size, x, z, then three angles.
                // Reordering these draws changes the layout a given seed produces. The tilts span
                // up to 57° on x and z, and up to 170° on y.
                piece.localEulerAngles = new Vector3((float)rnd.NextDouble() * 57f,
                    (float)rnd.NextDouble() * 170f, (float)rnd.NextDouble() * 57f);
            }
            return root;
        }

        /// <summary>Mineral outcrop - a glowing amber cluster of shards on a dark pad.</summary>
        public static GameObject Deposit(System.Random rnd) {
            var root = new GameObject("deposit");
            // The 20-segment pad of radius 3.2 sits at y = 0.08, slightly above the root's origin.
            Part(root.transform, MeshKit.Disc(3.2f, 20),
                Mats.Solid(Mats.Hex(0x2B2420), 1f, 0f), new Vector3(0, 0.08f, 0), Vector3.one);
            var ore = Mats.Solid(Mats.Hex(0xFFA83A), 0.3f, 0.35f, Mats.Hex(0xFF8A10), 0.55f);
            for (int i = 0; i < 6; i++) {
                // Base angles are spaced 60° apart, and each gets up to 1 rad of random extra
                // rotation. Neighbours can therefore bunch together, but their order around the
                // ring stays fixed.
                float a = i / 6f * Mathf.PI * 2f + (float)rnd.NextDouble();
                // Shard sizes range from 0.35 to 0.65, each stretched 1.8 times vertically.
                float s = 0.35f + (float)rnd.NextDouble() * 0.3f;
                // Unlike the Build cases, this uses cos for x and sin for z, on a 2.2 radius.
                Shard(root.transform, s, ore, Mathf.Cos(a) * 2.2f, 0.3f,
                    Mathf.Sin(a) * 2.2f, 1.8f).localEulerAngles =
                    new Vector3(0f, 0f, ((float)rnd.NextDouble() - 0.5f) * 34f);
            }
            return root;
        }
    }
}

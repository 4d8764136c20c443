/*
 * Turns simulation events into short-lived visuals and, every frame, adds ambient effects and ages
 * everything it has spawned. Init must run first: it stores the session and world view, builds
 * seven world-space particle systems that emit only when told to, and builds three point lights.
 * Handle checks each event against what the player's team can see, then emits particles directly
 * or through the Explosion, Ring, Decal, Beam and Flash helpers, which record what they create in
 * lists. LateUpdate adds shell trails, damage smoke, nano motes and movement dust. It then
 * advances the age of every beam, decal, ring and light, and destroys expired objects along with
 * their materials and meshes.
 */
using System.Collections.Generic;
using FluxWar.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using EventType = FluxWar.Sim.EventType;

namespace FluxWar.View
{
    /// <summary>The battle, in motion and in light: additive particles for flashes, fire, nano-puffs and sparks; soft smoke and
    /// dust for explosions; debris that bounces on the floor; mesh shockwave rings; ground scorch decals that fade; firing
    /// beams; three pooled short-lived point <see cref="Light" />s that flash where the battle is; smoke and fire over damaged
    /// units, dust behind moving ones and smoke trails behind shells.</summary>
    public sealed class Fx : MonoBehaviour
    {
        private GameSession session;
        private WorldView world;
        /// <summary>
        /// Reads through the session on every access, so whatever Game the session holds at that
        /// moment is used.
        /// </summary>
        private Game Game { get { return session.Game; } }

        /// <summary>
        /// One system per look: flash, fire, spark and nano use the additive Glow material, while
        /// smoke, dust and debris use the Soft one.
        /// </summary>
        private ParticleSystem flash, fire, spark, smoke, dust, debris, nano;

        /// <summary>
        /// Core and body renderers, seconds elapsed, lifetime in seconds, and the starting width
        /// that LateUpdate widens from.
        /// </summary>
        private readonly List<(LineRenderer core, LineRenderer body, float age, float life, float width)> beams =
            new List<(LineRenderer core, LineRenderer body, float age, float life, float width)>();
        /// <summary>
        /// Scorch marks live 45 seconds and are capped at 80 by Decal, which drops the oldest
        /// first.
        /// </summary>
        private readonly List<(Transform root, Material material, float age, float life)> decals =
            new List<(Transform root, Material material, float age, float life)>();
        private readonly List<(Transform root, Material material, float age, float life, float size)> rings =
            new List<(Transform root, Material material, float age, float life, float size)>();
        /// <summary>
        /// Always exactly three entries; they are reused and never removed, and power is the peak
        /// light intensity.
        /// </summary>
        private readonly List<(Light light, float age, float life, float power)> flashes =
            new List<(Light light, float age, float life, float power)>();
        /// <summary>
        /// Keyed by entity id and holding the render position from the previous LateUpdate; Death
        /// removes an entity's entry.
        /// </summary>
        private readonly Dictionary<int, Vector3> lastPos = new Dictionary<int, Vector3>(); // trail dust when a unit is actually moving
        /// <summary>
        /// A fixed seed makes the jitter sequence repeat for the same order of calls; the spawn
        /// chances in LateUpdate use UnityEngine.Random instead.
        /// </summary>
        private System.Random rnd = new System.Random(11);

        /// <summary>
        /// Uniform value from a up to b; for example R(2, 6) with NextDouble 0.5 gives 4.
        /// </summary>
        private float R(float a, float b) { return a + (float)rnd.NextDouble() * (b - a); }

        public void Init(GameSession s, WorldView w)
        {
            this.session = s;
            this.world = w;
            // Every particle system shares this soft round texture; only the material type and
            // module settings differ.
            Texture2D dot = Mats.SoftDot;

            // Arguments after the material are the end-of-life size multiplier, gravity modifier
            // and drag; flash shrinks to half its size with no gravity and no drag.
            flash = MakeSystem("flash", Mats.Glow(Color.white, dot), 0.5f, 0f, 0f);
            // Fire grows to 1.6 times its size, is slowed hard by drag 3, and its color runs from
            // white toward deep red.
            fire = MakeSystem("fire", Mats.Glow(Color.white, dot), 1.6f, 0f, 3f, Mats.Hex(0x902008, 1f));
            spark = MakeSystem("spark", Mats.Glow(Color.white, dot), 1.0f, 2.5f, 0f);
            smoke = MakeSystem("smoke", Mats.Soft(Color.white, dot), 2.6f, 0f, 0.9f);
            dust = MakeSystem("dust", Mats.Soft(Color.white, dot), 2.2f, 0f, 2f);
            // Debris falls under gravity 3 and is the only system that collides with the world.
            debris = MakeSystem("debris", Mats.Soft(Color.white, dot), 1f, 3f, 0f, null, true);
            nano = MakeSystem("nano", Mats.Glow(Color.white, dot), 0.6f, 0f, 0f);

            // A small pool of point lights: each flash takes the one that has faded furthest.
            for (int i = 0; i < 3; i++)
            {
                GameObject go = new GameObject("flash-light");
                go.transform.SetParent(transform, false);
                Light light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = Mats.Hex(0xffa860, 1f);
                light.range = 40f;
                light.intensity = 0f;
                light.shadows = LightShadows.None;
                // Starting with age equal to life marks each light as fully spent, so the first
                // Flash takes index 0 and all lights begin dark.
                flashes.Add((light, 1f, 1f, 0f));
            }
        }

        /// <summary>
        /// Builds a system that never emits by itself: the emission and shape modules are off and
        /// start speed is 0, so particles come only from Emit with explicit values.
        /// </summary>
        private ParticleSystem MakeSystem(string name, Material mat, float grow, float gravity, float drag, Color? endTint = null,
                                          bool collide = false)
        {
            GameObject go = new GameObject("fx-" + name);
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopping and clearing first means the system starts empty and is not playing while
            // its modules are configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = 6000;
            // World simulation space keeps emitted particles where they were placed, even though
            // the system is parented under this object.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            main.startSpeed = 0f;
            var em = ps.emission;
            em.enabled = false;
            var shape = ps.shape;
            shape.enabled = false; // points are emitted at explicit positions and velocities
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            Color end = endTint ?? Color.white;
            // Alpha rises from 0 to full over the first 8% of a particle's life and then fades to
            // 0, while color goes from white to the end tint, multiplying the start color.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Size scales linearly from 1 to grow; a smoke puff emitted at size 2 ends at 2 × 2.6
            // = 5.2.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1f, 1, grow));
            if (drag > 0f)
            {
                var lv = ps.limitVelocityOverLifetime;
                lv.enabled = true;
                // The limit of 1000 is far above any emitted speed, so this module only applies
                // drag and never clamps speed.
                lv.limit = 1000f;
                lv.drag = drag;
                lv.multiplyDragByParticleSize = false;
                lv.multiplyDragByParticleVelocity = false;
            }
            if (collide)
            {
                // Debris fragments land on the floor: they bounce a couple of times and slow down, so a wreck leaves chunks
                // on the ground instead of hanging in the air.
                var cmod = ps.collision;
                cmod.enabled = true;
                cmod.type = ParticleSystemCollisionType.World;
                cmod.mode = ParticleSystemCollisionMode.Collision3D;
                cmod.bounce = 0.35f;
                cmod.dampen = 0.4f;
                cmod.lifetimeLoss = 0f;
                cmod.quality = ParticleSystemCollisionQuality.Medium;
            }
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            pr.sortMode = ParticleSystemSortMode.None;
            // Playing with emission disabled keeps the system alive, so it simulates the particles
            // that Emit adds.
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Emits one particle; applyShapeToPosition false makes pos an absolute world position, not
        /// an offset from a shape.
        /// </summary>
        private static void Emit(ParticleSystem ps, Vector3 pos, Vector3 vel, float life, float size, Color color)
        {
            ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams
            {
                position = pos, velocity = vel, startLifetime = life, startSize = size, startColor = color,
                applyShapeToPosition = false
            };
            ps.Emit(ep, 1);
        }

        // Effects concern only what the player's team can see.
        private bool Seen(FVec3 p) { return world.VisibleToPlayer(p.X, p.Z); }

        /// <summary>
        /// Other event types are ignored; each handled case returns early when the relevant
        /// position is outside the player's view.
        /// </summary>
        public void Handle(GameEvent ev)
        {
            switch (ev.Type)
            {
                case EventType.Fire:
                {
                    if (!Seen(ev.Pos)) break;
                    WeaponDef wd = ev.Entity.Def.Weapon;
                    // The muzzle flash sits 0.6 along the firing direction, just ahead of the
                    // shot's origin.
                    Vector3 dir = WorldView.V(ev.Dir), at = WorldView.V(ev.Pos) + dir * 0.6f;
                    // For a weapon of size 0.5, sz is 2: a 3.2-wide white core that barely lasts,
                    // plus a 2-wide colored streak moving forward at 12.
                    float sz = wd.Size.ToFloat() * 4f;
                    Emit(flash, at, Vector3.zero, 0.09f, sz * 1.6f, Mats.Hex(0xfff0b0, 1f));
                    Emit(flash, at, dir * 12f, 0.07f, sz, Mats.Hex(wd.Color, 1f));
                    // Only weapons of size 0.35 or more leave smoke: six puffs for direct-arc
                    // fire, two otherwise.
                    if (wd.Size >= Fix.F(0.35)) for (int i = 0, n = wd.Arc == Arc.Direct ? 6 : 2; i < n; i++)
                        Emit(smoke, at, dir * R(2f, 6f) + new Vector3(R(-1, 1), R(0.5f, 1.5f), R(-1, 1)), R(0.6f, 1.2f), sz * 0.8f,
                            Mats.Hex(0xb8afa4, 0.45f));
                    break;
                }
                case EventType.BeamFire:
                {
                    // A beam is drawn if either end is visible, so a shot entering or leaving view
                    // still shows.
                    if (!Seen(ev.Pos) && !Seen(ev.To)) break;
                    WeaponDef wd = ev.Entity.Def.Weapon;
                    Vector3 from = WorldView.V(ev.Pos), impact = WorldView.V(ev.To);
                    // At 200 damage or more a beam is thicker in effect, lasts 0.4 s instead of
                    // 0.14 s, throws 18 sparks and lights a point light.
                    bool big = wd.Damage >= 200;
                    Beam(from, impact, Mats.Hex(wd.Color, 1f), wd.Size.ToFloat() * 0.9f, big ? 0.4f : 0.14f);
                    // For smaller beams the spark count follows damage; damage 60 gives 3 + 4 = 7
                    // sparks.
                    int n = big ? 18 : Mathf.RoundToInt(3 + wd.Damage.ToFloat() / 15f);
                    for (int i = 0; i < n; i++)
                    {
                        // Sparks spread at a random horizontal angle and speed, with an
                        // independent upward push of 1 to 8.
                        float a = R(0f, Mathf.PI * 2f), s = R(3f, big ? 14 : 8);
                        Emit(spark, impact, new Vector3(Mathf.Cos(a) * s, R(1f, 8f), Mathf.Sin(a) * s), R(0.2f, 0.5f), 0.36f, Mats.Hex(wd.Color, 1f));
                    }
                    Emit(flash, impact, Vector3.zero, big ? 0.3f : 0.12f, big ? 8f : 2.4f + wd.Size.ToFloat() * 4f, Color.white);
                    Emit(flash, from, Vector3.zero, 0.1f, 1.2f + wd.Size.ToFloat() * 4f, Mats.Hex(wd.Color, 1f));
                    if (big) Flash(impact + Vector3.up, 30f, 0.25f);
                    break;
                }
                case EventType.Explosion:
                    if (!Seen(ev.Pos)) break;
                    {
                        // The fireball is raised 1.5 above the point. With size 4 it gets
                        // explosion size 2.8, a ring 8.8 wide, a bright light and a scorch of
                        // radius 4.
                        Vector3 p = WorldView.V(ev.Pos);
                        float size = ev.Size.ToFloat();
                        Explosion(p + Vector3.up * 1.5f, size * 0.7f, 0.8f);
                        Ring(p, size * 2.2f, 0.6f, Mats.Hex(0xc8e8ff, 1f));
                        Flash(p + Vector3.up * 3f, 90f, 0.7f);
                        Decal(p, size);
                    }
                    break;
                case EventType.Impact:
                {
                    if (!Seen(ev.Pos)) break;
                    Vector3 p = WorldView.V(ev.Pos);
                    float size = ev.Size.ToFloat();
                    // No dust when the shot hit a unit; only impacts of size 1.5 or more leave a
                    // scorch.
                    Explosion(p, size, ev.HitUnit ? 0f : 0.6f);
                    if (size >= 1.5f) Decal(p, size * 0.9f);
                    break;
                }
                case EventType.Death:
                {
                    // Uses the dying entity's own position and definition, not ev.Pos.
                    var e = ev.Entity;
                    if (!Seen(e.Pos)) break;
                    Vector3 ground = WorldView.V(e.Pos);
                    float r = e.Def.Radius.ToFloat();
                    // Effects start at half the entity's height, while rings and scorches use the
                    // ground point.
                    Vector3 at = ground + Vector3.up * e.Def.Height.ToFloat() * 0.5f;
                    // A commander gets a much larger blast: two rings, a strong light, 60 heavy
                    // smoke plumes and a 13-radius scorch.
                    if (e.Def.Commander)
                    {
                        Explosion(at, 9f, 1f);
                        Ring(ground, 26f, 1.1f, Mats.Hex(0xfff0c0, 1f));
                        Ring(ground, 14f, 0.7f, Mats.Hex(0xffb050, 1f));
                        Flash(at + Vector3.up * 4f, 120f, 1.2f);
                        for (int i = 0; i < 60; i++)
                        {
                            float a = R(0f, Mathf.PI * 2f), sp = R(6f, 18f);
                            Emit(smoke, at + Vector3.up * R(0f, 6f), new Vector3(Mathf.Cos(a) * sp, R(4f, 14f), Mathf.Sin(a) * sp),
                                R(3f, 6f), R(8f, 14f), Mats.Hex(0x6a5a4c, 0.55f));
                        }
                        Decal(ground, 13f);
                    }
                    else
                    {
                        // Other wrecks get an explosion of at least 1.6 (radius 2 gives 2.6), a
                        // ring only if the entity is not a unit, and a light of power 25 + 10 ×
                        // radius.
                        Explosion(at, Mathf.Max(1.6f, r * 1.3f), 0.5f);
                        if (!e.IsUnit) Ring(ground, r * 3.5f, 0.5f, Mats.Hex(0xffc080, 1f));
                        Flash(at + Vector3.up * 2f, 25f + r * 10f, 0.4f);
                        Decal(ground, r * 1.6f);
                    }
                    // The hull comes apart: chunks thrown up and out, landing on the floor.
                    int pieces = e.Def.Commander ? 40 : 6 + Mathf.RoundToInt(r * 5f);
                    // A commander throws 40 pieces at double speed; otherwise radius 1 gives 6 + 5
                    // = 11 pieces.
                    for (int i = 0; i < pieces; i++)
                    {
                        float a = R(0f, Mathf.PI * 2f), sp = R(3f, 9f) * (e.Def.Commander ? 2 : 1);
                        Emit(debris, at, new Vector3(Mathf.Cos(a) * sp, R(6f, 16f), Mathf.Sin(a) * sp), R(1.2f, 2.2f), R(0.5f, 1.2f),
                            Mats.Hex(0x2a2622, 1f));
                    }
                    // Removing the entry keeps the movement-dust map from holding positions of
                    // dead entities.
                    lastPos.Remove(e.Id);
                    break;
                }
                case EventType.Reclaim:
                {
                    var rc = ev.Entity;
                    if (!Seen(rc.Pos)) break;
                    Vector3 p = WorldView.V(rc.Pos);
                    float rr = rc.Def.Radius.ToFloat() + 0.5f;
                    // Places 28 green motes evenly on a circle half a unit outside the entity's
                    // radius, each rising at 3 to 6.
                    for (int i = 0; i < 28; i++)
                    {
                        float a = i / 28f * Mathf.PI * 2f;
                        Emit(nano, p + new Vector3(Mathf.Cos(a) * rr, 0.3f, Mathf.Sin(a) * rr), new Vector3(0f, R(3f, 6f), 0f),
                            R(0.6f, 1f), 1.2f, Mats.Hex(0x9dffb8, 1f));
                    }
                    break;
                }
                case EventType.Repair:
                {
                    var ent = ev.Entity;
                    if (!Seen(ent.Pos)) break;
                    Vector3 p = WorldView.V(ent.Pos);
                    // Ten cyan motes at random spots up to 1.5 above the entity, rising slowly.
                    for (int i = 0; i < 10; i++)
                        Emit(nano, p + new Vector3(R(-1f, 1f), R(0f, 1.5f), R(-1f, 1f)), new Vector3(0f, R(1f, 3f), 0f),
                            R(0.4f, 0.7f), 1f, Mats.Hex(0x9de0ff, 1f));
                    break;
                }
                case EventType.Capture:
                {
                    Entity ce = ev.Entity;
                    if (!Seen(ce.Pos)) break;
                    // Uses the rendered position, so the effect lines up with the drawn model
                    // rather than the simulation position.
                    Vector3 p = world.RenderPos(ce);
                    float rr = ce.Def.Radius.ToFloat() + 0.6f;
                    // A rising spiral of motes, two turns, then a ring on the ground.
                    for (int i = 0; i < 36; i++)
                    {
                        // Angle runs over 4π, giving two turns, and height climbs 0.06 per mote,
                        // so the last of 36 sits at 2.1. Each velocity is tangent to the circle
                        // plus an upward push.
                        float a = i / 36f * Mathf.PI * 4f;
                        Emit(nano, p + new Vector3(Mathf.Cos(a) * rr, i * 0.06f, Mathf.Sin(a) * rr),
                            new Vector3(-Mathf.Sin(a) * 2f, R(4f, 7f), Mathf.Cos(a) * 2f), R(0.6f, 0.9f), 1.1f, Mats.Hex(0xffd84a, 1f));
                    }
                    // The ground ring grows to three times the spiral's radius.
                    Ring(p, rr * 3f, 0.5f, Mats.Hex(0xffe27a, 1f));
                    break;
                }
            }
        }

        /// <summary>
        /// Particle counts grow linearly with size and spreads with its square root. For size 2 (k
        /// ≈ 1.41): a 12.8-wide flash lasting 0.16 s, 15 fire, 10 sparks, 6 smoke and dustAmount ×
        /// 7 dust.
        /// </summary>
        private void Explosion(Vector3 p, float size, float dustAmount)
        {
            float k = Mathf.Sqrt(size);
            Emit(flash, p, Vector3.zero, 0.12f + size * 0.02f, size * 6.4f, Mats.Hex(0xfff4d0, 1f));
            int n = Mathf.RoundToInt(5f + size * 5f);
            for (int i = 0; i < n; i++)
            {
                float s = R(1f, 4f) * k;
                Emit(fire, p, new Vector3(R(-1f, 1f) * s, R(0f, 1.4f) * s, R(-1f, 1f) * s), R(0.25f, 0.5f) + size * 0.04f,
                    R(1.6f, 3f) * k, Mats.Hex(0xffd070, 1f));
            }
            n = Mathf.RoundToInt(4f + size * 3f);
            for (int i = 0; i < n; i++)
            {
                float a = R(0f, Mathf.PI * 2f), s = R(6f, 14f);
                Emit(spark, p, new Vector3(Mathf.Cos(a) * s, R(4f, 12f), Mathf.Sin(a) * s), R(0.3f, 0.7f), 0.36f, Mats.Hex(0xffe0a0, 1f));
            }
            n = Mathf.RoundToInt(2f + size * 2f);
            for (int i = 0; i < n; i++)
                Emit(smoke, p + new Vector3(R(-0.5f, 0.5f), R(0f, 0.5f), R(-0.5f, 0.5f)) * size, new Vector3(R(-1f, 1f), R(1f, 3f), R(-1f, 1f)),
                    R(1.2f, 2.4f) + size * 0.2f, size * R(1.8f, 2.8f), Mats.Hex(0x5a524a, 0.55f));
            // A dustAmount of 0 rounds to zero dust particles, which is how unit hits and raised
            // blasts skip the ground cloud.
            n = Mathf.RoundToInt(dustAmount * (3f + size * 2f));
            for (int i = 0; i < n; i++)
            {
                float a = R(0f, Mathf.PI * 2f), s = R(2f, 5f);
                Emit(dust, p + Vector3.up * 0.2f, new Vector3(Mathf.Cos(a) * s, R(0.5f, 2f), Mathf.Sin(a) * s), R(0.8f, 1.4f),
                    size * 1.6f, Mats.Hex(0xb08860, 0.5f));
            }
        }

        /// <summary>
        /// Creates one two-point line renderer under this object, with a glow material for the
        /// given color and the soft line texture stretched along it.
        /// </summary>
        private LineRenderer Line(Color c, float width)
        {
            GameObject go = new GameObject("beam");
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = Mats.Glow(c, Mats.SoftLine);
            lr.positionCount = 2;
            lr.widthMultiplier = width;
            lr.textureMode = LineTextureMode.Stretch;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            return lr;
        }

        private void Beam(Vector3 from, Vector3 to, Color c, float width, float life)
        {
            // A colored body line and a white core at 35% of its width span the same two ends.
            LineRenderer body = Line(c, width), core = Line(Color.white, width * 0.35f);
            foreach (LineRenderer lr in new[] { body, core })
            {
                lr.SetPosition(0, from);
                lr.SetPosition(1, to);
            }
            // Stored as core then body, matching the tuple order LateUpdate reads.
            beams.Add((core, body, 0f, life, width));
        }

        /// <summary>A scorch mark: a fan of 18 triangles draped over the terrain, fading out over its last ten seconds.</summary>
        private void Decal(Vector3 p, float r)
        {
            // One center vertex plus 18 rim vertices make a fan of 18 triangles, 54 indices.
            var verts = new Vector3[19];
            var uv = new Vector2[19];
            var tris = new int[54];
            // The random spin only rotates where rim vertices sample the terrain. UVs subtract it
            // again, so every decal maps the round texture the same way.
            float spin = R(0f, Mathf.PI * 2f);
            // The object sits at y = 0, so each vertex's y is the terrain height at that point
            // plus 0.06, letting the mark follow slopes without sinking into them.
            verts[0] = new Vector3(0f, Game.Terrain.HeightAt(Fix.F(p.x), Fix.F(p.z)).ToFloat() + 0.06f, 0f);
            uv[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < 18; i++)
            {
                float a = spin + i * Mathf.PI * 2f / 18f;
                float x = Mathf.Cos(a) * r, z = Mathf.Sin(a) * r;
                verts[i + 1] = new Vector3(x, Game.Terrain.HeightAt(Fix.F(p.x + x), Fix.F(p.z + z)).ToFloat() + 0.06f, z);
                uv[i + 1] = new Vector2(0.5f + Mathf.Cos(a - spin) * 0.5f, 0.5f + Mathf.Sin(a - spin) * 0.5f);
                tris[i * 3] = 0;
                // Each triangle runs center, next rim vertex, current rim vertex. Seen from above
                // this is clockwise, so the face points up; the modulo wraps the last triangle
                // back to vertex 1.
                tris[i * 3 + 1] = (i + 1) % 18 + 1;
                tris[i * 3 + 2] = i + 1;
            }
            Mesh mesh = new Mesh { vertices = verts, uv = uv, triangles = tris };
            GameObject go = new GameObject("scorch");
            go.transform.SetParent(transform, false);
            go.transform.position = new Vector3(p.x, 0f, p.z);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Each decal gets its own material instance so its fade does not affect other decals.
            Material mat = Mats.Instance(Mats.Soft(Mats.Hex(0x1a120c, 0.6f), Mats.SoftDot));
            // A queue of 2990 is just before Unity's transparent queue at 3000, so scorches draw
            // before other transparent effects.
            mat.renderQueue = 2990;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            // A life of 45 s with a 10 s fade keeps the mark fully dark for its first 35 seconds.
            decals.Add((go.transform, mat, 0f, 45f));
            // Beyond 80 decals, the oldest is destroyed together with the mesh and material it
            // owns.
            if (decals.Count > 80)
            {
                Object.Destroy(decals[0].root.gameObject.GetComponent<MeshFilter>().sharedMesh);
                Object.Destroy(decals[0].material);
                Object.Destroy(decals[0].root.gameObject);
                decals.RemoveAt(0);
            }
        }

        private void Ring(Vector3 p, float size, float life, Color c)
        {
            GameObject go = new GameObject("shockwave");
            go.transform.SetParent(transform, false);
            // Placed 0.6 above the terrain height at its center; LateUpdate then scales it from a
            // small start up to size.
            go.transform.position = new Vector3(p.x, Game.Terrain.HeightAt(Fix.F(p.x), Fix.F(p.z)).ToFloat() + 0.6f, p.z);
            go.AddComponent<MeshFilter>().sharedMesh = MeshKit.Ring(0.85f, 1f, 48);
            // A per-ring material instance lets each ring fade its own alpha.
            Material mat = Mats.Instance(Mats.Glow(c, null));
            // A depth test of Always keeps the ring from being hidden by terrain or units it
            // passes through.
            mat.SetFloat("_ZTest", (float)CompareFunction.Always);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            rings.Add((go.transform, mat, 0f, life, size));
        }

        private void Flash(Vector3 p, float power, float life)
        {
            // Takes the light with the highest age to life ratio, that is the most faded, and ties
            // keep the lowest index. Ratios 0.2, 1 and 0.9 choose index 1.
            int best = 0;
            for (int i = 1; i < flashes.Count; i++)
                if (flashes[i].age / flashes[i].life > flashes[best].age / flashes[best].life) best = i;
            flashes[best].light.transform.position = p;
            // Peak intensity is power divided by 12, so a commander's power of 120 peaks at 10.
            flashes[best] = (flashes[best].light, 0f, life, power / 12f);
        }

        private void LateUpdate()
        {
            // Does nothing until a game exists; Init must already have set the session.
            if (Game == null) return;
            float dt = Time.deltaTime;

            // Each trail shell gets one smoke puff and one short orange glow per frame at its
            // rendered position, and is skipped when the world view has no position for it.
            foreach (Projectile pr in Game.Projectiles)
            {
                if (!pr.Trail) continue;
                Vector3? sp = world.ShellPosition(pr.Id);
                if (!sp.HasValue) continue;
                Emit(smoke, sp.Value, new Vector3(R(-0.3f, 0.3f), R(0f, 0.5f), R(-0.3f, 0.3f)), R(0.8f, 1.3f), 1.2f, Mats.Hex(0xd8d0c4, 0.35f));
                Emit(flash, sp.Value, Vector3.zero, 0.08f, 2.4f, Mats.Hex(0xff8a40, 1f));
            }

            foreach (Entity e in Game.Entities)
            {
                // Only entities the world view shows and the player's team can see get ambient
                // effects.
                if (!world.Shown(e) || !e.VisibleTo[session.PlayerTeam]) continue;
                Vector3 pos = world.RenderPos(e);
                float top = pos.y + e.Def.Height.ToFloat() * 0.8f;
                float r = e.Def.Radius.ToFloat();
                float hp = (e.Hp / e.MaxHp).ToFloat();
                // Completed entities below half health smoke with a per-frame chance of (0.6 − hp)
                // × dt × 14. At hp 0.3 and 60 fps that is about 0.07. Below a quarter health, fire
                // is added on the same frames. The smoke drifts toward +x and slightly +z.
                if (e.Complete && hp < 0.5f && Random.value < (0.6f - hp) * dt * 14f)
                {
                    Emit(smoke, new Vector3(pos.x + R(-0.4f, 0.4f) * r, top, pos.z + R(-0.4f, 0.4f) * r),
                        new Vector3(R(-0.4f, 0.4f) + 1f, R(2f, 3.5f), R(-0.4f, 0.4f) + 0.5f), R(1.5f, 2.5f), 1f + r * 0.8f,
                        Mats.Hex(0x3a3430, 0.5f));
                    if (hp < 0.25f)
                        Emit(fire, new Vector3(pos.x, top, pos.z), new Vector3(0f, R(1f, 2f), 0f), 0.35f, 1.2f + r * 0.6f, Mats.Hex(0xffb050, 1f));
                }
                // Motes appear at the beam target with a chance of dt × 20 per frame, about one
                // frame in three at 60 fps.
                if (e.Beam.HasValue && Random.value < dt * 20f)
                {
                    Vector3 target = WorldView.V(e.Beam.Value);
                    Emit(nano, target + new Vector3(R(-1f, 1f), R(0.5f, 2f), R(-1f, 1f)), new Vector3(R(-1f, 1f), R(0.5f, 2f), R(-1f, 1f)),
                        R(0.3f, 0.6f), 0.7f, Mats.Hex(0xa0ffc8, 1f));
                }
                // Ground units only, hover units excluded. Dust needs a stored previous position
                // and movement faster than 3 per second, then a chance of dt × 10. A unit's first
                // frame only records its position.
                if (e.IsUnit && !e.Def.Hover)
                {
                    bool had = lastPos.TryGetValue(e.Id, out var prev);
                    lastPos[e.Id] = pos;
                    if (had && (pos - prev).magnitude > dt * 3f && Random.value < dt * 10f)
                    {
                        float h = e.Heading.ToFloat();
                        // Heading 0 points toward +z, so subtracting sin for x and cos for z puts
                        // the dust one radius behind the unit.
                        Vector3 back = new Vector3(pos.x - Mathf.Sin(h) * r, pos.y + 0.2f, pos.z - Mathf.Cos(h) * r);
                        Emit(dust, back, new Vector3(R(-0.5f, 0.5f), R(0.3f, 1f), R(-0.5f, 0.5f)), R(0.8f, 1.2f), 1.2f + r, Mats.Hex(0xb89470, 0.3f));
                    }
                }
            }

            // Walking backward lets RemoveAt run without skipping the next entry; entries are
            // value tuples, so changed ones are written back.
            for (int i = beams.Count - 1; i >= 0; i--)
            {
                var b = beams[i];
                b.age += dt;
                // Over its life a beam widens to 1.6 times its width while alpha falls from 0.9 to
                // 0, then both renderers are destroyed.
                float k = Mathf.Min(1f, b.age / b.life);
                b.body.widthMultiplier = b.width * (1f + k * 0.6f);
                b.core.widthMultiplier = b.width * 0.35f * (1f + k * 0.6f);
                Color c = new Color(1f, 1f, 1f, 0.9f * (1f - k));
                b.body.startColor = b.body.endColor = c;
                b.core.startColor = b.core.endColor = c;
                if (k >= 1f)
                {
                    Object.Destroy(b.body.gameObject);
                    Object.Destroy(b.core.gameObject);
                    beams.RemoveAt(i);
                }
                else beams[i] = b;
            }

            for (int i = decals.Count - 1; i >= 0; i--)
            {
                var d = decals[i];
                d.age += dt;
                // Alpha is 0.6 × min(1, time left / 10); at age 40 of 45 that is 0.6 × 0.5 = 0.3.
                // The decal is destroyed once age reaches life.
                d.material.SetColor("_Color", Mats.Hex(0x1a120c, 0.6f * Mathf.Min(1f, (d.life - d.age) / 10f)));
                if (d.age >= d.life)
                {
                    Object.Destroy(d.root.gameObject.GetComponent<MeshFilter>().sharedMesh);
                    Object.Destroy(d.material);
                    Object.Destroy(d.root.gameObject);
                    decals.RemoveAt(i);
                }
                else decals[i] = d;
            }

            for (int i = rings.Count - 1; i >= 0; i--)
            {
                var ring = rings[i];
                ring.age += dt;
                float k = ring.age / ring.life;
                // Scale eases from 15% to 100% of size along a square root; at a quarter of its
                // life it is 0.15 + 0.85 × 0.5 = 0.575 of size.
                ring.root.localScale = Vector3.one * ring.size * (0.15f + 0.85f * Mathf.Sqrt(Mathf.Min(1f, k)));
                // Reading the color back keeps the ring's RGB and changes only alpha, which falls
                // from 0.8 to 0.
                Color c = ring.material.GetColor("_Color");
                c.a = 0.8f * (1f - k);
                ring.material.SetColor("_Color", c);
                if (k >= 1f)
                {
                    Object.Destroy(ring.material);
                    Object.Destroy(ring.root.gameObject);
                    rings.RemoveAt(i);
                }
                else rings[i] = ring;
            }

            for (int i = 0; i < flashes.Count; i++)
            {
                var f = flashes[i];
                // Age is clamped at life so an idle light stays at ratio 1, the value Flash treats
                // as most reusable.
                f.age = Mathf.Min(f.life, f.age + dt);
                float k = 1f - f.age / f.life;
                // Intensity fades with the square of the remaining fraction; halfway through it is
                // a quarter of its peak.
                f.light.intensity = f.power * k * k;
                flashes[i] = f;
            }
        }
    }
}

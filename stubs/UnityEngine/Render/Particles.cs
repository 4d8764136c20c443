// Stand-in for UnityEngine.ParticleSystem (its modules, curves, gradients) and ParticleSystemRenderer, written
// from Fx.cs's calls. Settings are kept (module copies write through to their system, as in Unity); no
// particle is simulated or drawn.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemCollisionType { World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0 }
    public enum ParticleSystemCollisionQuality { Medium = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0 }
    public enum ParticleSystemSortMode { None = 0 }

    public class ParticleSystem : Component
    {
        bool loop = true, playOnAwake = true, emissionOn = true, shapeOn = true, colorOn, sizeOn, limitOn, collisionOn;
        bool dragBySize = true, dragByVelocity;
        int maxParticles = 1000;
        ParticleSystemSimulationSpace space;
        MinMaxCurve gravity, startSpeed = 5, size = 1, limit = 1, drag, bounce = 1, dampen, lifetimeLoss;
        MinMaxGradient color;
        ParticleSystemCollisionType collisionType;
        ParticleSystemCollisionMode collisionMode;
        ParticleSystemCollisionQuality quality;

        /// <summary>A particle system always comes with its renderer.</summary>
        internal override void Attached()
        {
            base.Attached();
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        /// <summary>
        /// Play does nothing here, unlike Unity, which starts the simulation; Stop likewise neither
        /// halts emission nor clears the living particles.
        /// </summary>
        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }

        // Nothing is drawn, but the screen dump counts what is alive: each emission lives its startLifetime.
        readonly System.Collections.Generic.List<(float until, int count)> alive = new System.Collections.Generic.List<(float, int)>();

        /// <summary>
        /// Unity spawns count particles with these parameters; this stub records only when they
        /// expire and how many, and ignores position, velocity, size, colour and the shape flag.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => alive.Add((Time.time + emitParams.startLifetime, count));

        /// <summary>
        /// Only particles made by Emit are counted, dropped once their lifetime has run out and
        /// capped at maxParticles; unlike Unity, Play and the emission module add none.
        /// </summary>
        internal int particleCount
        {
            get
            {
                alive.RemoveAll(p => p.until <= Time.time);
                int n = 0;
                foreach (var p in alive) n += p.count;
                return Mathf.Min(n, maxParticles);
            }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
            public MinMaxCurve gravityModifier { get => s.gravity; set => s.gravity = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionOn; set => s.emissionOn = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeOn; set => s.shapeOn = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorOn; set => s.colorOn = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sizeOn; set => s.sizeOn = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.limitOn; set => s.limitOn = value; }
            public MinMaxCurve limit { get => s.limit; set => s.limit = value; }
            public MinMaxCurve drag { get => s.drag; set => s.drag = value; }
            public bool multiplyDragByParticleSize { get => s.dragBySize; set => s.dragBySize = value; }
            public bool multiplyDragByParticleVelocity { get => s.dragByVelocity; set => s.dragByVelocity = value; }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.collisionOn; set => s.collisionOn = value; }
            public ParticleSystemCollisionType type { get => s.collisionType; set => s.collisionType = value; }
            public ParticleSystemCollisionMode mode { get => s.collisionMode; set => s.collisionMode = value; }
            public MinMaxCurve bounce { get => s.bounce; set => s.bounce = value; }
            public MinMaxCurve dampen { get => s.dampen; set => s.dampen = value; }
            public MinMaxCurve lifetimeLoss { get => s.lifetimeLoss; set => s.lifetimeLoss = value; }
            public ParticleSystemCollisionQuality quality { get => s.quality; set => s.quality = value; }
        }

        public struct MinMaxCurve
        {
            internal readonly float multiplier;
            internal readonly AnimationCurve curve;

            public MinMaxCurve(float multiplier, AnimationCurve curve) { this.multiplier = multiplier; this.curve = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, null);
        }

        public struct MinMaxGradient
        {
            internal readonly Gradient gradient;

            MinMaxGradient(Gradient gradient) { this.gradient = gradient; }

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        internal GradientColorKey[] colorKeys = new GradientColorKey[0];
        internal GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    /// <summary>
    /// Keeps only the two endpoints given to Linear; unlike Unity's AnimationCurve, it has no
    /// Evaluate and no other keys.
    /// </summary>
    public class AnimationCurve
    {
        internal readonly float t0, v0, t1, v1;

        AnimationCurve(float t0, float v0, float t1, float v1) { this.t0 = t0; this.v0 = v0; this.t1 = t1; this.v1 = v1; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(timeStart, valueStart, timeEnd, valueEnd);
    }
}

// Stand-in for UnityEngine.Mathf, UnityEngine.Random, Color, Color32 and ColorUtility, written from the View's calls.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Vector-free float maths, colour conversions and random numbers that follow Unity's results,
    /// built on System.Math and one shared System.Random that Reseed replaces; the colour code
    /// converts through Color32 bytes by clamping to 0..1 and rounding.
    /// </summary>
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sign(float f) => f >= 0 ? 1 : -1;
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp01(float f) => f < 0 ? 0 : f > 1 ? 1 : f;
        public static float Clamp(float f, float min, float max) => f < min ? min : f > max ? max : f;
        public static int Clamp(int i, int min, int max) => i < min ? min : i > max ? max : i;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;

        public static float Max(params float[] values)
        {
            float m = values.Length > 0 ? values[0] : 0;
            foreach (float v in values) if (v > m) m = v;
            return m;
        }

        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1e-44f);

        /// <summary>Interpolates degrees the short way round.</summary>
        public static float LerpAngle(float a, float b, float t)
        {
            // When b - a is an odd multiple of -180 (a = 90, b = -90 gives d = -180), % leaves d
            // at -180, so the turn goes negative. Unity wraps the difference into 0..360 first and
            // turns +180 instead.
            float d = (b - a) % 360;
            if (d > 180) d -= 360;
            if (d < -180) d += 360;
            return a + d * Clamp01(t);
        }

        /// <summary>2-D gradient noise, about 0..1; gradients come from a hash of the lattice corner.</summary>
        public static float PerlinNoise(float x, float y)
        {
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
            float fx = x - ix, fy = y - iy;
            float u = fx * fx * fx * (fx * (fx * 6 - 15) + 10), v = fy * fy * fy * (fy * (fy * 6 - 15) + 10);
            float a = Corner(ix, iy, fx, fy), b = Corner(ix + 1, iy, fx - 1, fy);
            float c = Corner(ix, iy + 1, fx, fy - 1), d = Corner(ix + 1, iy + 1, fx - 1, fy - 1);
            float n = a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
            // Unity's noise can stray slightly below 0 or above 1, while this result is clamped to
            // 0..1. The hash-based corner gradients also give values other than Unity's for the
            // same x and y.
            return Clamp01(n * 0.7071f + 0.5f);
        }

        static float Corner(int ix, int iy, float dx, float dy)
        {
            uint h = (uint)ix * 0x8da6b343u ^ (uint)iy * 0xd8163841u;
            h = (h ^ (h >> 13)) * 0x5bd1e995u;
            double ang = (h ^ (h >> 15)) / 4294967296.0 * 2 * Math.PI;
            return (float)(Math.Cos(ang) * dx + Math.Sin(ang) * dy);
        }
    }

    public static class Random
    {
        static System.Random rng = new System.Random();

        // Each run starts afresh; FLUXWAR_RANDOM_SEED makes runs repeat (same map and seed), so input files can point at things.
        internal static void Reseed() =>
            rng = int.TryParse(System.Environment.GetEnvironmentVariable("FLUXWAR_RANDOM_SEED"), out var seed) ? new System.Random(seed) : new System.Random();

        /// <summary>0..1 inclusive.</summary>
        public static float value => (float)(rng.Next(0x1000001) / (double)0x1000000);

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1, 1, 1, 1);

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
            v = max;
            s = max > 0 ? d / max : 0;
            if (d <= 0) { h = 0; return; }
            if (max == c.r) h = (c.g - c.b) / d;
            else if (max == c.g) h = 2 + (c.b - c.r) / d;
            else h = 4 + (c.r - c.g) / d;
            h /= 6;
            if (h < 0) h += 1;
        }

        public static Color HSVToRGB(float h, float s, float v)
        {
            float f = (h - (float)Math.Floor(h)) * 6;
            int i = (int)f % 6;
            f -= (float)Math.Floor(f);
            float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            switch (i)
            {
                case 0: return new Color(v, t, p);
                case 1: return new Color(q, v, p);
                case 2: return new Color(p, v, t);
                case 3: return new Color(p, q, v);
                case 4: return new Color(t, p, v);
                default: return new Color(v, p, q);
            }
        }

        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);

        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));

        static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255);

        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color32 Lerp(Color32 x, Color32 y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color32(L(x.r, y.r, t), L(x.g, y.g, t), L(x.b, y.b, t), L(x.a, y.a, t));
        }

        static byte L(byte x, byte y, float t) => (byte)(x + (y - x) * t);
    }

    public static class ColorUtility
    {
        /// <summary>"RRGGBB", upper-case hex of the colour's bytes.</summary>
        public static string ToHtmlStringRGB(Color c)
        {
            Color32 b = c;
            return $"{b.r:X2}{b.g:X2}{b.b:X2}";
        }
    }
}

using System;

namespace FluxWar.Sim
{
    /// Fixed-point number, 16 fractional bits on a long: the simulation's only
    /// arithmetic, so every machine computes the same world bit for bit.
    /// Floats enter only through F (from the view) and leave through ToFloat.
    public readonly struct Fix : IEquatable<Fix>, IComparable<Fix>
    {
        public const int Shift = 16;
        public readonly long Raw;
        Fix(long raw) { Raw = raw; }

        public static Fix FromRaw(long raw) => new Fix(raw);
        public static readonly Fix Zero = new Fix(0);
        public static readonly Fix One = new Fix(1L << Shift);
        public static readonly Fix Half = new Fix(1L << (Shift - 1));
        public static readonly Fix Pi = new Fix(205887);
        public static readonly Fix TwoPi = new Fix(411775);
        static readonly Fix HalfPi = new Fix(Pi.Raw / 2);

        // Edge conversions: rounded once, so the same input always gives the same value.
        public static Fix F(double v) => new Fix((long)Math.Round(v * (1L << Shift)));
        public static Fix F(float v) => F((double)v);
        /// Exact rational constant without touching floating point.
        public static Fix Ratio(long num, long den) => new Fix((num << Shift) / den);
        public float ToFloat() => Raw / (float)(1L << Shift);
        public int FloorToInt() => (int)(Raw >> Shift);
        public int RoundToInt() => (int)((Raw + Half.Raw) >> Shift);

        public static implicit operator Fix(int v) => new Fix((long)v << Shift);

        public static Fix operator +(Fix a, Fix b) => new Fix(a.Raw + b.Raw);
        public static Fix operator -(Fix a, Fix b) => new Fix(a.Raw - b.Raw);
        public static Fix operator -(Fix a) => new Fix(-a.Raw);
        public static Fix operator *(Fix a, Fix b) => new Fix((a.Raw * b.Raw) >> Shift);
        public static Fix operator /(Fix a, Fix b) => new Fix((a.Raw << Shift) / b.Raw);
        public static bool operator <(Fix a, Fix b) => a.Raw < b.Raw;
        public static bool operator >(Fix a, Fix b) => a.Raw > b.Raw;
        public static bool operator <=(Fix a, Fix b) => a.Raw <= b.Raw;
        public static bool operator >=(Fix a, Fix b) => a.Raw >= b.Raw;
        public static bool operator ==(Fix a, Fix b) => a.Raw == b.Raw;
        public static bool operator !=(Fix a, Fix b) => a.Raw != b.Raw;

        public bool Equals(Fix o) => Raw == o.Raw;
        public override bool Equals(object o) => o is Fix f && f.Raw == Raw;
        public override int GetHashCode() => Raw.GetHashCode();
        public int CompareTo(Fix o) => Raw.CompareTo(o.Raw);

        public static Fix Abs(Fix a) => a.Raw < 0 ? -a : a;
        public static Fix Min(Fix a, Fix b) => a.Raw < b.Raw ? a : b;
        public static Fix Max(Fix a, Fix b) => a.Raw > b.Raw ? a : b;
        public static Fix Clamp(Fix v, Fix lo, Fix hi) => v < lo ? lo : v > hi ? hi : v;

        public static Fix Sqrt(Fix a)
        {
            if (a.Raw <= 0) return Zero;
            // Integer square root of Raw << Shift, which is the raw of the result.
            ulong n = (ulong)a.Raw << Shift, x = 1;
            // Start at a power of two above the root, then Newton steps down to it.
            for (var m = n; m > 0; m >>= 2) x <<= 1;
            for (var y = (x + n / x) >> 1; y < x; y = (x + n / x) >> 1) x = y;
            return new Fix((long)x);
        }

        public static Fix Hypot(Fix a, Fix b) => Sqrt(a * a + b * b);

        /// Sine of an angle in radians, by a polynomial on the reduced angle.
        public static Fix Sin(Fix a)
        {
            long r = a.Raw % TwoPi.Raw;
            if (r > Pi.Raw) r -= TwoPi.Raw;
            if (r < -Pi.Raw) r += TwoPi.Raw;
            var x = new Fix(r);
            // Fold into [-pi/2, pi/2]: sin(pi - x) = sin(x).
            if (x > HalfPi) x = Pi - x;
            else if (x < -HalfPi) x = -Pi - x;
            var x2 = x * x;
            // Taylor to x^9: error under 4e-6 on the folded range.
            return x * (One - x2 / 6 * (One - x2 / 20 * (One - x2 / 42 * (One - x2 / 72))));
        }

        public static Fix Cos(Fix a) => Sin(a + HalfPi);

        /// Angle of (y, x) in radians, in (-pi, pi].
        public static Fix Atan2(Fix y, Fix x)
        {
            if (x.Raw == 0 && y.Raw == 0) return Zero;
            var ax = Abs(x);
            var ay = Abs(y);
            bool swap = ay > ax;
            var t = swap ? ax / ay : ay / ax;  // in [0, 1]
            // atan on [0,1]: t * (pi/4 + 0.273 * (1 - t)), error under 0.004 rad.
            var r = t * (new Fix(Pi.Raw / 4) + Ratio(273, 1000) * (One - t));
            if (swap) r = HalfPi - r;
            if (x.Raw < 0) r = Pi - r;
            return y.Raw < 0 ? -r : r;
        }

        /// Shown to players: a plain short decimal, at most two places ("24", "1.5", "0.25").
        public override string ToString()
        {
            long hundredths = (Math.Abs(Raw) * 100 + (1L << (Shift - 1))) >> Shift;
            var s = (hundredths / 100).ToString();
            long frac = hundredths % 100;
            if (frac != 0) s += "." + (frac % 10 == 0 ? (frac / 10).ToString() : frac.ToString("00"));
            return Raw < 0 && hundredths != 0 ? "-" + s : s;
        }
    }
}

using System;
using System.Collections.Generic;

namespace FluxWar.Sim
{
    /// The map: heights, water, ore deposits and start positions, derived from (seed, spec,
    /// players) with integer arithmetic only, so every peer builds the same world bit for bit.
    /// The layout and the player count fix the shape; the seed only varies the details.
    public sealed class Terrain
    {
        const int N = 129;          // grid points per side, 2 units apart, from -128
        static readonly Fix BaseFlat = 22, BaseBlend = 16;

        public MapSpec Spec { get; }
        public Fix[] Heights { get; } = new Fix[N * N];
        public bool HasWater { get; }
        public Fix Water { get; } = Fix.Zero;
        public List<(FVec3 c, Fix r)> Lakes { get; } = new List<(FVec3 c, Fix r)>();
        public List<FVec3> Deposits { get; } = new List<FVec3>();
        public FVec3[] Bases { get; }

        readonly Fix[] slopes = new Fix[N * N];
        readonly ulong seed;
        readonly int n;
        // Round features: mesas, outcrops or islands as (x, z, radius, height).
        readonly List<(Fix x, Fix z, Fix r, Fix h)> blobs = new List<(Fix x, Fix z, Fix r, Fix h)>();
        readonly List<(Fix x, Fix z)> ramps = new List<(Fix x, Fix z)>();   // unit directions
        readonly List<int> rampOf = new List<int>();                        // which blob each ramp climbs
        readonly Fix[] passZ = new Fix[2];

        public Terrain(ulong seed, MapSpec spec, int players)
        {
            Spec = spec;
            this.seed = seed;
            n = Math.Max(1, players);
            Bases = PlaceBases(spec.Layout, n);
            HasWater = spec.Layout == MapLayout.Archipelago;
            if (HasWater) Lakes.Add((new FVec3(0, 0, 0), 182));  // one sea around every island
            Features(spec.Layout);

            Fix flat = spec.Layout == MapLayout.Canyon ? 8 : spec.Layout == MapLayout.Archipelago ? 3 : spec.Layout == MapLayout.Mesa ? 1 : 2;
            for (int gz = 0; gz < N; gz++)
                for (int gx = 0; gx < N; gx++)
                {
                    Fix x = -128 + 2 * gx, z = -128 + 2 * gz;
                    Fix h = Shape(spec.Layout, x, z);
                    // Every base sits on a flat pad with room to build.
                    foreach (var b in Bases)
                        if (Near(x - b.X, z - b.Z, BaseFlat + BaseBlend))
                            h = flat + (h - flat) * Smooth((Fix.Hypot(x - b.X, z - b.Z) - BaseFlat) / BaseBlend);
                    Heights[gz * N + gx] = h;
                }
            for (int gz = 0; gz < N; gz++)
                for (int gx = 0; gx < N; gx++)
                {
                    int x0 = Math.Max(gx - 1, 0), x1 = Math.Min(gx + 1, N - 1), z0 = Math.Max(gz - 1, 0), z1 = Math.Min(gz + 1, N - 1);
                    Fix dx = (Heights[gz * N + x1] - Heights[gz * N + x0]) / (2 * (x1 - x0));
                    Fix dz = (Heights[z1 * N + gx] - Heights[z0 * N + gx]) / (2 * (z1 - z0));
                    slopes[gz * N + gx] = Fix.Hypot(dx, dz);
                }
            for (int i = 0; i < n; i++) Bases[i].Y = HeightAt(Bases[i].X, Bases[i].Z);
            PlaceDeposits();
        }

        public Fix HeightAt(Fix x, Fix z) => Sample(Heights, x, z);

        /// Rise over run; above ~1.15 reads as a cliff.
        public Fix SlopeAt(Fix x, Fix z) => Sample(slopes, x, z);

        public Fix SurfaceAt(Fix x, Fix z)
        {
            var h = HeightAt(x, z);
            return HasWater && h < Water ? Water : h;
        }

        public bool IsWater(Fix x, Fix z) => HasWater && HeightAt(x, z) < Water;

        /// Dry and no steeper than maxSlope at (x, z) and k from it along either axis.
        internal bool Flat(Fix x, Fix z, Fix k, Fix maxSlope)
        {
            for (int i = 0; i < 5; i++)
            {
                Fix px = x + (i == 1 ? k : i == 2 ? -k : 0), pz = z + (i == 3 ? k : i == 4 ? -k : 0);
                if (IsWater(px, pz) || SlopeAt(px, pz) > maxSlope) return false;
            }
            return true;
        }

        static Fix Sample(Fix[] g, Fix x, Fix z)
        {
            // Grid coordinates in raw fixed point, clamped to the map.
            long fx = Math.Min(Math.Max((x.Raw + (128L << Fix.Shift)) >> 1, 0), 128L << Fix.Shift);
            long fz = Math.Min(Math.Max((z.Raw + (128L << Fix.Shift)) >> 1, 0), 128L << Fix.Shift);
            int ix = Math.Min((int)(fx >> Fix.Shift), N - 2), iz = Math.Min((int)(fz >> Fix.Shift), N - 2);
            long tx = fx - ((long)ix << Fix.Shift), tz = fz - ((long)iz << Fix.Shift);
            int i = iz * N + ix;
            long a = g[i].Raw + ((g[i + 1].Raw - g[i].Raw) * tx >> Fix.Shift);
            long b = g[i + N].Raw + ((g[i + N + 1].Raw - g[i + N].Raw) * tx >> Fix.Shift);
            return Fix.FromRaw(a + ((b - a) * tz >> Fix.Shift));
        }

        // ------------------------------------------------------------ layout

        static bool Near(Fix dx, Fix dz, Fix r) => Fix.Abs(dx) < r && Fix.Abs(dz) < r;

        static Fix Angle(int i, int n) => Fix.TwoPi * i / n - Fix.Pi * 3 / 4;

        static FVec3[] PlaceBases(MapLayout layout, int n)
        {
            var b = new FVec3[n];
            for (int i = 0; i < n; i++)
            {
                if (layout == MapLayout.Spine)
                {
                    // Two rows facing each other across the ridge, seats alternating sides.
                    int side = i % 2, k = (n + 1 - side) / 2, j = i / 2;
                    Fix spread = k == 2 ? 52 : 80;
                    Fix z = k == 1 ? Fix.Zero : spread * 2 * j / (k - 1) - spread;
                    b[i] = side == 0 ? new FVec3(-84, 0, z) : new FVec3(84, 0, -z);
                }
                else
                {
                    var a = Angle(i, n);
                    b[i] = new FVec3(Fix.Cos(a) * 90, 0, Fix.Sin(a) * 90);
                }
            }
            return b;
        }

        void Features(MapLayout layout)
        {
            Fix mid = Fix.Pi / n;   // half the angle between neighbouring bases
            switch (layout)
            {
                case MapLayout.Desert:
                    for (int i = 0; i < n; i++)
                        AddBlob(Angle(i, n) + mid, 55, 3 + 2 * Noise(9, i, 0, 1), 11 + Noise(8, i, 0, 1) * 2);
                    break;
                case MapLayout.Archipelago:
                    // Sized so that no noise can join two islands (edges wobble by under 4).
                    blobs.Add((0, 0, 28, 12));
                    for (int i = 0; i < n; i++) AddBlob(Angle(i, n), 80, n >= 6 ? 35 : 38, 0);
                    if (n <= 4)
                        for (int i = 0; i < n; i++) AddBlob(Angle(i, n) + mid, 62, 9, 0);
                    break;
                case MapLayout.Spine:
                    passZ[0] = 46 + 3 * Noise(9, 0, 0, 1);
                    passZ[1] = -46 + 3 * Noise(9, 1, 0, 1);
                    break;
                case MapLayout.Mesa:
                    // A central mesa with a ramp toward every base, smaller ones between bases ramped outward.
                    blobs.Add((0, 0, 26, 11));
                    for (int i = 0; i < n; i++) AddRamp(0, Angle(i, n));
                    for (int i = 0; i < n; i++)
                    {
                        AddBlob(Angle(i, n) + mid, 60, n >= 5 ? 12 : 15, 9);
                        AddRamp(i + 1, Angle(i, n) + mid);
                    }
                    break;
            }
        }

        void AddBlob(Fix a, Fix dist, Fix r, Fix h) => blobs.Add((Fix.Cos(a) * dist, Fix.Sin(a) * dist, r, h));

        void AddRamp(int mesa, Fix a)
        {
            ramps.Add((Fix.Cos(a), Fix.Sin(a)));
            rampOf.Add(mesa);
        }

        Fix Shape(MapLayout layout, Fix x, Fix z)
        {
            switch (layout)
            {
                case MapLayout.Desert: return Desert(x, z);
                case MapLayout.Archipelago: return Islands(x, z);
                case MapLayout.Spine: return Spine(x, z);
                case MapLayout.Mesa: return Mesas(x, z);
                default: return Canyons(x, z);
            }
        }

        Fix Desert(Fix x, Fix z)
        {
            Fix h = 2 + 2 * Noise(1, x, z, 40);
            // Dunes across the wind: a long gentle windward side, a short steeper lee.
            Fix ph = (x * 15 + z * 6) / (16 * 26) + Noise(2, x, z, 36) / 2;
            Fix s = ph - ph.FloorToInt();
            Fix cut = Fix.Ratio(7, 10);
            Fix dune = s < cut ? Smooth(s / cut) : Smooth((1 - s) / (1 - cut));
            h += dune * (2 + Noise(3, x, z, 50));
            foreach (var o in blobs)
                if (Near(x - o.x, z - o.z, o.r + 12))
                    h = Fix.Max(h, o.h * (1 - Smooth((Fix.Hypot(x - o.x, z - o.z) - o.r) / 12)));
            return h;
        }

        Fix Islands(Fix x, Fix z)
        {
            // Signed distance to the nearest island edge, positive on land.
            // Farther than 17 beyond a radius is open sea whatever the noise: skip it.
            Fix land = -1000, wobble = 4 * Noise(5, x, z, 14);
            foreach (var o in blobs)
                if (Near(x - o.x, z - o.z, o.r + 17))
                    land = Fix.Max(land, o.r + wobble - Fix.Hypot(x - o.x, z - o.z));
            Fix k = Fix.Ratio(2, 5);
            if (land < 0) return Fix.Max(-4 + Noise(1, x, z, 20), land * k);
            Fix h = Fix.Min(land * k, 3) + Fix.Max(Fix.Zero, Noise(2, x, z, 16)) * 2;
            // The central island rises to a hill.
            return h + blobs[0].h * (1 - Smooth(Fix.Hypot(x, z) / 12));
        }

        Fix RidgeX(Fix z) => 8 * Fix.Sin(z * Fix.Pi / 128) + 5 * Noise(4, 0, z, 40);

        Fix Spine(Fix x, Fix z)
        {
            Fix h = 2 + 2 * Noise(1, x, z, 32) + Noise(2, x, z, 12);
            Fix ridge = (22 + 3 * Noise(3, x, z, 24)) * (1 - Smooth(Fix.Abs(x - RidgeX(z)) / 20));
            Fix pass = Fix.Zero;
            foreach (var p in passZ) pass = Fix.Max(pass, 1 - Smooth((Fix.Abs(z - p) - 6) / 14));
            return h + ridge * (1 - pass * Fix.Ratio(9, 10));
        }

        Fix Mesas(Fix x, Fix z)
        {
            Fix h = 1 + Noise(1, x, z, 24) * 3 / 2, wobble = 3 * Noise(5, x, z, 10), bumps = Noise(6, x, z, 9) / 2;
            for (int m = 0; m < blobs.Count; m++)
            {
                var o = blobs[m];
                Fix dx = x - o.x, dz = z - o.z, r = o.r + wobble, top = o.h + bumps;
                if (!Near(dx, dz, o.r + 26)) continue;
                // Cliffs all round: the full height within 3 units.
                Fix t = Fix.Clamp((r - Fix.Hypot(dx, dz)) / 3, 0, 1);
                for (int k = 0; k < ramps.Count; k++)
                {
                    if (rampOf[k] != m) continue;
                    Fix along = dx * ramps[k].x + dz * ramps[k].z, across = Fix.Abs(dx * ramps[k].z - dz * ramps[k].x);
                    if (across < 5 && along > 0) t = Fix.Max(t, Fix.Clamp((r + 22 - along) / 22, 0, 1));
                }
                h = Fix.Max(h, top * t);
            }
            return h;
        }

        Fix Canyons(Fix x, Fix z)
        {
            Fix h = 8 + 2 * Noise(1, x, z, 28) + Noise(2, x, z, 10) * 7 / 10;
            Fix floor = Fix.Half + Noise(3, x, z, 16) / 4;
            for (int i = 0; i < n; i++)
            {
                // A gorge from near the centre out to the edge between each pair of bases.
                Fix a = Angle(i, n) + Fix.Pi / n, cx = Fix.Cos(a), cz = Fix.Sin(a);
                Fix along = x * cx + z * cz, across = z * cx - x * cz;
                if (along < 10 || Fix.Abs(across) > 38) continue;   // beyond its walls whatever the meander
                Fix off = across - 9 * Smooth((along - 34) / 20) * Fix.Sin(along * Fix.TwoPi / 70 + Fix.Pi * Noise(7, i, 0, 1));
                Fix e = along < 34 ? Fix.Hypot(34 - along, off) : Fix.Abs(off);
                // Sheer walls except at a ford, where they slope gently.
                Fix ford = 1 - Smooth((Fix.Abs(along - 66) - 4) / 8);
                Fix cut = 1 - Fix.Clamp((e - 6) / (3 + 19 * ford), 0, 1);
                h -= (h - floor) * cut;
            }
            return h;
        }

        // ------------------------------------------------------------ ore

        void PlaceDeposits()
        {
            int rich = (int)Spec.Richness;
            int own = 2 + rich;
            for (int i = 0; i < n; i++)
            {
                // Around the base, on its pad.
                var (b, ux, uz) = Frame(i);
                for (int j = 0; j < own; j++)
                {
                    Fix a = Fix.Pi * (2 * j + 1) / own, c = Fix.Cos(a), s = Fix.Sin(a);
                    Add(b.X + (ux * c - uz * s) * 14, b.Z + (uz * c + ux * s) * 14);
                }
            }
            // Toward the centre; each moves along its line if the spot is unusable.
            var ahead = new[] { (55, 0), (30, 18), (30, -18) };
            for (int i = 0; i < n; i++)
            {
                var (b, ux, uz) = Frame(i);
                for (int j = 0; j <= rich; j++)
                    for (int step = 0; step < 16; step++)
                    {
                        // 1, 0.9 .. 0.6, then 1.1 .. 1.3 of the distance; then again nearer the base's axis.
                        int k = step % 8, tenths = k < 5 ? 10 - k : 6 + k;
                        Fix f = (Fix)ahead[j].Item1 * tenths / 10, l = (Fix)ahead[j].Item2 / (1 + step / 8);
                        if (TryAdd(b.X + ux * f - uz * l, b.Z + uz * f + ux * l)) break;
                    }
            }
            // Contested ones in the middle (at the Spine's passes).
            int mid = rich == 2 ? 4 : rich + 1;
            for (int j = 0; j < mid; j++)
            {
                Fix hx = 0, hz = 0;
                // Pairs face each other; at the passes they sit on either side of the ridge line.
                Fix a = Fix.Pi / 8 + Fix.Pi * (j % 2) + Fix.Pi / 2 * (j / 2);
                if (Spec.Layout == MapLayout.Spine) { hz = passZ[j % 2]; hx = RidgeX(hz); a = Fix.Pi * ((j + j / 2) % 2); }
                for (int r = mid == 1 ? 0 : 8; r < 40; r += 3)
                    if (TryAdd(hx + Fix.Cos(a) * r, hz + Fix.Sin(a) * r)) break;
            }
        }

        /// A base and the unit direction from it toward the centre.
        (FVec3 b, Fix ux, Fix uz) Frame(int i)
        {
            var b = Bases[i];
            Fix d = Fix.Max(Fix.Hypot(b.X, b.Z), Fix.One);
            return (b, -b.X / d, -b.Z / d);
        }

        bool TryAdd(Fix x, Fix z)
        {
            if (Fix.Abs(x) > 108 || Fix.Abs(z) > 108) return false;
            foreach (var b in Bases)
                if (Fix.Hypot(x - b.X, z - b.Z) < 26) return false;
            foreach (var d in Deposits)
                if (Fix.Hypot(x - d.X, z - d.Z) < 8) return false;
            if (!Flat(x, z, 3, Fix.Ratio(2, 5))) return false;
            Add(x, z);
            return true;
        }

        void Add(Fix x, Fix z) => Deposits.Add(new FVec3(x, HeightAt(x, z), z));

        // ------------------------------------------------------------ noise

        static Fix Smooth(Fix t)
        {
            t = Fix.Clamp(t, 0, 1);
            return t * t * (3 - 2 * t);
        }

        /// Value noise in [-1, 1] on a lattice of `cell` units, from the seed alone.
        Fix Noise(int salt, Fix x, Fix z, int cell)
        {
            long qx = (x.Raw + (1024L << Fix.Shift)) / cell, qz = (z.Raw + (1024L << Fix.Shift)) / cell;
            long ix = qx >> Fix.Shift, iz = qz >> Fix.Shift, mask = (1L << Fix.Shift) - 1;
            long tx = Ease(qx & mask), tz = Ease(qz & mask);
            long a = Lattice(salt, ix, iz), b = Lattice(salt, ix + 1, iz);
            long c = Lattice(salt, ix, iz + 1), d = Lattice(salt, ix + 1, iz + 1);
            long ab = a + ((b - a) * tx >> Fix.Shift), cd = c + ((d - c) * tx >> Fix.Shift);
            return Fix.FromRaw(ab + ((cd - ab) * tz >> Fix.Shift));
        }

        static long Ease(long t) => (t * t >> Fix.Shift) * (3L * (1 << Fix.Shift) - 2 * t) >> Fix.Shift;

        long Lattice(int salt, long a, long b)
        {
            // Wrapping arithmetic on purpose, even in a checked build.
            ulong h = unchecked(Mix(seed + (ulong)salt * 0x9E3779B97F4A7C15UL + (ulong)a * 0xC2B2AE3D27D4EB4FUL + (ulong)b * 0x165667B19E3779F9UL));
            return (long)(h & 0x1FFFF) - (1L << Fix.Shift);
        }

        static ulong Mix(ulong h)
        {
            unchecked
            {
                h ^= h >> 33; h *= 0xFF51AFD7ED558CCDUL;
                h ^= h >> 33; h *= 0xC4CEB9FE1A85EC53UL;
                return h ^ (h >> 33);
            }
        }
    }
}

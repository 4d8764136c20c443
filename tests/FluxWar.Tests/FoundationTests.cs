/*
 * Tests the fixed-point number type and the terrain generator. The Fix checks cover conversion,
 * rounding, printing and signed arithmetic, then roots and trig within set tolerances. The terrain
 * checks show that maps depend on layout and player count with the seed only varying detail, that
 * each layout has its named shape, and that every base is flat, dry, ore-rich and reachable on
 * foot. Grid, Index and Reach share one lattice of 129 by 129 points spaced two units apart, from
 * -128 to 128 on each axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluxWar.Sim;
using Xunit;

namespace FluxWar.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void FixConvertsRoundsKeepsSignsAndPrints()
        {
            // 0.1 times 65536 is 6553.6, which gives 6554 when rounded to nearest. The negative
            // value rounds symmetrically to -6554.
            Assert.Equal(6554, Fix.F(0.1).Raw);      // nearest, not truncated
            Assert.Equal(-6554, Fix.F(-.1f).Raw);
            // FloorToInt rounds toward negative infinity: -0.5 gives -1, not 0.
            Assert.Equal(-1, Fix.F(-0.5).FloorToInt());
            var shown = new[] { (Fix)24, Fix.F(1.5), Fix.Ratio(1, 4), (Fix)(-3), Fix.F(2.5f), Fix.F(0.1), Fix.Ratio(1, 3), Fix.F(2.999), Fix.F(-0.001) };
            // Printing keeps at most two decimals and drops trailing zeros. 1/3 prints as 0.33,
            // 2.999 rounds up to 3, and -0.001 prints as 0 with no minus sign.
            Assert.Equal(new[] { "24", "1.5", "0.25", "-3", "2.5", "0.1", "0.33", "3", "0" }, shown.Select(f => f.ToString()));
            // Division gives the right sign for a negative dividend, a negative divisor, and both
            // negative.
            Assert.Equal(new Fix[] { -2, -2, 2 }, new[] { (Fix)(-6) / 3, (Fix)6 / -3, (Fix)(-6) / -3 });
            Assert.Equal(Fix.F(2.25), Fix.F(-1.5) * Fix.F(-1.5));
            Assert.True(Fix.F(-2.5) < -2 && (Fix)7 / 2 == Fix.F(3.5));
        }

        [Fact]
        public void FixRootsAndAnglesAreAccurate()
        {
            Assert.Equal((Fix)4, Fix.Sqrt(16));
            Assert.Equal((Fix)5, Fix.Hypot(3, -4));
            Assert.InRange(Fix.Sqrt(2).ToFloat(), 1.4141f, 1.4143f);
            // The angles are in radians. Some lie past pi and 2pi in either direction, so Sin and
            // Cos must reduce the angle themselves; each result stays within 0.001 of Math.
            foreach (var a in new[] { 0, 0.5236, 1.5708, -2.0944, 9.4248, -7 })
            {
                Assert.InRange(Fix.Sin(Fix.F(a)).ToFloat() - Math.Sin(a), -1e-3, 1e-3);
                Assert.InRange(Fix.Cos(Fix.F(a)).ToFloat() - Math.Cos(a), -1e-3, 1e-3);
            }
            // The points cover all four quadrants and both axes: (0,-1) gives pi and (1,0) gives
            // pi/2. Atan2 gets a looser tolerance of 0.005.
            foreach (var (y, x) in new[] { (1, 1), (-1, -1), (0, -1), (1, 0), (0.5, 0.866), (-3, 0.2) })
                Assert.InRange(Fix.Atan2(Fix.F(y), Fix.F(x)).ToFloat() - Math.Atan2(y, x), -5e-3, 5e-3);
        }

        [Fact]
        public void TerrainComesFromItsInputsAndTheSeedOnlyVariesDetails()
        {
            // Layouts must list every MapLayout value in enum order, so each loop over
            // MapSpec.Layouts below covers any new layout.
            Assert.Equal(Enumerable.Range(0, Enum.GetValues(typeof(MapLayout)).Length).Select(i => (MapLayout)i), MapSpec.Layouts);
            Assert.Equal("Spine · Rich ore", new MapSpec { Layout = MapLayout.Spine, Richness = Richness.Rich }.Describe());
            foreach (var layout in MapSpec.Layouts)
            {
                var spec = new MapSpec { Layout = layout };
                // a and b share seed 7, and c differs only in its seed. Heights and deposits must
                // repeat exactly for the same seed, heights must change with the seed, yet base
                // positions depend only on layout and seat count.
                var a = new Terrain(7, spec, 4);
                var b = new Terrain(7, spec, 4);
                var c = new Terrain(8, spec, 4);
                Assert.True(a.Heights.SequenceEqual(b.Heights) && a.Deposits.SequenceEqual(b.Deposits));
                Assert.False(a.Heights.SequenceEqual(c.Heights));
                Assert.Equal(a.Bases, c.Bases);
            }
        }

        [Fact]
        public void LayoutsLookLikeTheirNames()
        {
            foreach (ulong seed in new ulong[] { 1, 99 })
            {
                foreach (var layout in MapSpec.Layouts)
                {
                    var t = new Terrain(seed, new MapSpec { Layout = layout }, 2);
                    var sea = layout == MapLayout.Archipelago;
                    // Counts wet points among the 16641 grid points. Archipelago must have over
                    // 5000 of them plus lakes; every other layout must have none at all.
                    int wet = Grid().Count(p => t.IsWater(p.x, p.z));
                    Assert.True(sea == t.HasWater && sea == t.Lakes.Count > 0 && (sea ? wet > 5000 : wet == 0), $"{layout}: {wet} wet");
                }
                // Spine: a ridge above the high band (11), and a low pass through it.
                var spine = new Terrain(seed, new MapSpec { Layout = MapLayout.Spine }, 2);
                // RowTop samples x from -40 to 40 in steps of 2 along row z and keeps the highest
                // point. At z=0 the ridge must top 14, and some row between -58 and 58 must stay
                // under 7 to form the pass.
                Fix RowTop(int z) => Enumerable.Range(-20, 41).Max(x => spine.HeightAt(2 * x, z));
                Assert.True(RowTop(0) > 14);
                Assert.Contains(Enumerable.Range(-58, 117), z => RowTop(z) < 7);
                // Mesa: cliffs round the central plateau, yet a ramp leads up.
                var mesa = new Terrain(seed, new MapSpec { Layout = MapLayout.Mesa }, 2);
                Assert.Contains(Grid(), p => mesa.SlopeAt(p.x, p.z) > 2);
                // Index 64*129+64 is grid point (0,0), the plateau centre, which must be reachable
                // on foot from base 0.
                Assert.True(mesa.HeightAt(0, 0) > 9 && Reach(mesa, mesa.Bases[0])[64 * 129 + 64]);
            }
        }

        [Fact]
        public void EverySeatGetsAFlatDryConnectedBaseWithOre()
        {
            foreach (var layout in MapSpec.Layouts)
                for (int n = 2; n <= 6; n++)
                {
                    var t = new Terrain(3, new MapSpec { Layout = layout }, n);
                    // For every layout and every seat count from 2 to 6, there is one base per
                    // seat.
                    Assert.Equal(n, t.Bases.Length);
                    var reach = Reach(t, t.Bases[0]);
                    foreach (var b in t.Bases)
                    {
                        var at = $"{layout} {n}: base {b}";
                        // Bases lie inside the 116 bound that Reach also uses. The count within 40
                        // includes the base itself, so 1 means no other base is that close.
                        Assert.True(Fix.Abs(b.X) < 116 && Fix.Abs(b.Z) < 116, at);
                        Assert.Equal(1, t.Bases.Count(o => o.FlatDist(b) < 40));
                        for (int dx = -16; dx <= 16; dx += 4)
                            for (int dz = -16; dz <= 16; dz += 4)
                                Assert.True(!t.IsWater(b.X + dx, b.Z + dz) && t.SlopeAt(b.X + dx, b.Z + dz) * 3 < 1, at);
                        // Each base needs more than one deposit within 20.
                        Assert.True(t.Deposits.Count(d => d.FlatDist(b) < 20) > 1, at);
                        // Islands may need hover or air.
                        Assert.True(layout == MapLayout.Archipelago || reach[Index(b.X, b.Z)], at + " cut off");
                    }
                    foreach (var d in t.Deposits)
                        Assert.True(!t.IsWater(d.X, d.Z) && t.SlopeAt(d.X, d.Z) < Fix.Half, $"{layout} {n}: {d}");
                }
        }

        [Fact]
        public void RicherOreMeansMoreDeposits()
        {
            foreach (var layout in MapSpec.Layouts)
            {
                // This casts 0, 1 and 2 to Richness, so the enum's first three values must run
                // from poorest to richest. Six seats are used each time.
                var counts = Enumerable.Range(0, 3).Select(r => new Terrain(5, new MapSpec { Layout = layout, Richness = (Richness)r }, 6).Deposits.Count).ToArray();
                Assert.True(counts[0] < counts[1] && counts[1] < counts[2], $"{layout}: {string.Join(",", counts)}");
            }
        }

        /// <summary>
        /// Point i sits at column i % 129 and row i / 129, with each coordinate equal to 2 times
        /// its index minus 128. For example, i = 130 gives (-126, -126).
        /// </summary>
        static IEnumerable<(Fix x, Fix z)> Grid() => Enumerable.Range(0, 129 * 129).Select(i => ((Fix)(2 * (i % 129) - 128), (Fix)(2 * (i / 129) - 128)));

        /// <summary>
        /// The inverse of Grid: each coordinate is rounded, shifted by 128 and halved. So (0,0)
        /// maps to 8320, and an odd coordinate falls to the even point below it.
        /// </summary>
        static int Index(Fix x, Fix z) => (z.RoundToInt() + 128) / 2 * 129 + (x.RoundToInt() + 128) / 2;

        /// Grid points a ground unit walks to from p: dry, no cliff, playable.
        static bool[] Reach(Terrain t, FVec3 p)
        {
            // Breadth-first flood fill. The start point is marked only once some neighbour leads
            // back to it.
            var seen = new bool[129 * 129];
            var open = new Queue<int>(new[] { Index(p.X, p.Z) });
            while (open.Count > 0)
            {
                int c = open.Dequeue();
                foreach (var next in new[] { c - 1, c + 1, c - 129, c + 129 })
                {
                    // The column check drops left and right steps that would wrap from the end of
                    // one row to the start of the next.
                    if (next < 0 || next >= seen.Length || seen[next] || Math.Abs(next % 129 - c % 129) > 1) continue;
                    Fix x = -128 + 2 * (next % 129), z = -128 + 2 * (next / 129);
                    // A step is blocked outside the 116 bound, on water, or where the slope
                    // exceeds 1.15.
                    if (Fix.Abs(x) > 116 || Fix.Abs(z) > 116 || t.IsWater(x, z) || t.SlopeAt(x, z) > Fix.Ratio(115, 100)) continue;
                    seen[next] = true;
                    open.Enqueue(next);
                }
            }
            return seen;
        }
    }
}

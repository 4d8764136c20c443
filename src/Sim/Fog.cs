/*
 * Keeps per-seat fog of war as byte grids of N by N cells. InitFog gives each alliance one set of
 * Visible, Explored and Radar arrays, held by the alliance's lowest seat, and the other seats
 * point at the same arrays. UpdateFog clears the shared grids and stamps a disc for each live
 * entity. It then folds Visible into Explored and refreshes each entity's and wreck's per-seat
 * flags from the new grids. See also runs on its own for a newly added entity, so it needs the
 * grids to exist first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FluxWar.Sim
{
    /// Fog of war: allies share one set of arrays, recomputed every few ticks.
    public sealed partial class Game
    {
        void InitFog()
        {
            for (int s = 0; s < Players; s++)
            {
                // a is the lowest seat with the same alliance value; with Alliance {0,1,0}, seat 2
                // gets a = 0 and shares seat 0's arrays.
                int a = Array.IndexOf(Alliance, Alliance[s]);
                Fog.Visible[s] = a == s ? new byte[N * N] : Fog.Visible[a];
                Fog.Explored[s] = a == s ? new byte[N * N] : Fog.Explored[a];
                Fog.Radar[s] = a == s ? new byte[N * N] : Fog.Radar[a];
            }
        }

        void UpdateFog()
        {
            for (int s = 0; s < Players; s++)
                if (Array.IndexOf(Alliance, Alliance[s]) == s)
                {
                    // Only the owning seat clears, because the allied seats hold references to
                    // these same arrays.
                    Array.Clear(Fog.Visible[s], 0, N * N);
                    Array.Clear(Fog.Radar[s], 0, N * N);
                }
            foreach (var e in Entities)
            {
                if (e.Dead) continue;
                // An unfinished entity does not use its Sight; it lights only a small disc just
                // past its own radius.
                Stamp(Fog.Visible[e.Team], e.Pos, e.Complete ? e.Def.Sight : e.Def.Radius + 2);
                if (e.Complete && e.Def.RadarRange > 0) Stamp(Fog.Radar[e.Team], e.Pos, e.Def.RadarRange);
            }
            for (int s = 0; s < Players; s++)
                if (Array.IndexOf(Alliance, Alliance[s]) == s)
                {
                    // Eight cells at a time.
                    Span<ulong> v = MemoryMarshal.Cast<byte, ulong>(Fog.Visible[s]), x = MemoryMarshal.Cast<byte, ulong>(Fog.Explored[s]);
                    // Cells stay explored once seen, because Explored is only ever OR-ed with the
                    // current Visible.
                    for (int i = 0; i < v.Length; i++) x[i] |= v[i];
                }
            foreach (var e in Entities) See(e);
            foreach (var w in Wrecks)
            {
                var c = FogGrid.Cell(w.Pos.X, w.Pos.Z);
                // SeenBy only accumulates, so a wreck stays known to a seat after it leaves view.
                for (int s = 0; s < Players; s++) w.SeenBy[s] |= Fog.Visible[s][c] == 1;
            }
        }

        void See(Entity e)
        {
            var c = FogGrid.Cell(e.Pos.X, e.Pos.Z);
            for (int s = 0; s < Players; s++)
            {
                bool ally = Allied(s, e.Team);
                // Allies always see each other's entities, whatever the grid says.
                e.VisibleTo[s] = ally || Fog.Visible[s][c] == 1;
                e.SeenBy[s] |= e.VisibleTo[s];
                // Radar blips are only for entities that are not allied; allied ones are already
                // visible.
                e.OnRadar[s] = !ally && Fog.Radar[s][c] == 1;
            }
        }

        /// <summary>
        /// Maps a radius's raw value to its row half-widths, so each distinct radius is computed
        /// once.
        /// </summary>
        readonly Dictionary<long, int[]> spans = new Dictionary<long, int[]>();   // lookups only

        /// Marks a disc of radius r around p's cell: per row, the half width in cells (cached per radius).
        void Stamp(byte[] grid, FVec3 p, Fix r)
        {
            // A zero or negative radius marks nothing and caches nothing.
            if (r <= 0) return;
            if (!spans.TryGetValue(r.Raw, out var span))
            {
                // The radius is halved before being measured in cells; for r = 6, rc = 3 and the
                // half widths per row are 0, 2, 2, 3, 2, 2, 0.
                var rc = r / 2;
                int n = rc.FloorToInt();
                span = new int[2 * n + 1];
                for (int dz = -n; dz <= n; dz++) span[dz + n] = Fix.Sqrt(rc * rc - dz * dz).FloorToInt();
                spans[r.Raw] = span;
            }
            int R = span.Length / 2, cx = FogGrid.Axis(p.X), cz = FogGrid.Axis(p.Z);
            for (int dz = -R; dz <= R; dz++)
            {
                int z = cz + dz;
                if (z < 0 || z >= N) continue;
                // Rows are clipped to the grid edges; rows wholly off the grid are skipped just
                // above.
                int a = Math.Max(0, cx - span[dz + R]), b = Math.Min(N - 1, cx + span[dz + R]);
                Array.Fill(grid, (byte)1, z * N + a, b - a + 1);
            }
        }
    }
}

/*
 * Drives whole matches through Game.Step with scripted commands. It checks pathing, building,
 * production, nano help and repair, income, stalling, refused commands, fog and radar shared among
 * allies, and determinism through Checksum. New builds a fixed-seed game, Run steps it and gathers
 * the events of every tick, and Cmd fills in a Command for at most one unit.
 */
using System.Collections.Generic;
using FluxWar.Sim;
using Xunit;

namespace FluxWar.Tests
{
    public class GameTests
    {
        /// <summary>
        /// Seed 3 with alternating factions: iron on even seats, lattice on odd ones.
        /// </summary>
        internal static Game New(int players = 2, MapLayout map = MapLayout.Desert, int[] alliance = null)
        {
            var s = new StartInfo { Seed = 3, Map = new MapSpec { Layout = map }, Factions = new string[players], Alliance = alliance ?? new int[players] };
            // With no alliance array given, each seat's team is its own index, so it is everyone
            // for themselves. A given array is used as it stands.
            for (int i = 0; i < players; i++) { s.Factions[i] = i % 2 == 0 ? "iron" : "lattice"; if (alliance == null) s.Alliance[i] = i; }
            return s.NewGame();
        }

        internal static List<GameEvent> Run(Game g, int ticks, params Command[] cmds)
        {
            var seen = new List<GameEvent>();
            for (int i = 0; i < ticks; i++)
            {
                // Commands go in only on tick 0; every later tick gets an empty list.
                g.Step(i == 0 ? new List<Command>(cmds) : new List<Command>());
                seen.AddRange(g.Events);
            }
            return seen;
        }

        /// <summary>
        /// With no unit given, Units is an empty array rather than null, as for Resign or a command
        /// to a whole team.
        /// </summary>
        internal static Command Cmd(CommandType t, int team, Entity u = null, Fix x = default, Fix z = default, string def = null, int target = 0) =>
            new Command { Type = t, Team = team, Units = u == null ? new int[0] : new[] { u.Id }, X = x, Z = z, DefId = def, Target = target };

        [Fact]
        public void MoveGoesAroundTheRidge()
        {
            var g = New(2, MapLayout.Spine);
            var u = g.Spawn("skitter", 0, -36, 0);
            Fix widest = 0;
            // The loop ends once the skitter has no orders left, or after 900 ticks. Tick 0 is
            // exempt because the move order does not exist before that step.
            for (int i = 0; i < 900 && (u.Orders.Count > 0 || i == 0); i++)
            {
                g.Step(i == 0 ? new List<Command> { Cmd(CommandType.Move, 0, u, 40, 0) } : new List<Command>());
                // The widest swing in z shows that the path went round through the pass rather
                // than straight across the ridge.
                widest = Fix.Max(widest, Fix.Abs(u.Pos.Z));
                if (i == 2) Assert.NotEmpty(u.Path);
            }
            Assert.True(Fix.Hypot(u.Pos.X - 40, u.Pos.Z) < 2, $"stopped at {u.Pos}");
            Assert.True(widest > 20, "went straight over the ridge");
        }

        [Fact]
        public void BuilderPlacesAndCompletesWhileOreDrains()
        {
            var g = New();
            var c = g.Commanders[0];
            // The site goes 10 units along x from the commander. After two ticks the order holds
            // an incomplete site, the beam points at it, and ore is already draining, so the cost
            // is paid as work proceeds.
            Fix x = c.Pos.X + 10, z = c.Pos.Z;
            var ev = Run(g, 2, Cmd(CommandType.Build, 0, c, x, z, "generator"));
            var site = c.Orders[0].Site;
            Assert.NotNull(site);
            Assert.False(site.Complete);
            Assert.Equal(site.Pos, c.Beam.Value);
            Assert.True(g.Eco[0].Ore < Game.StartOre);
            ev = Run(g, 300);
            Assert.True(site.Complete);
            Assert.Contains(ev, e => e.Type == EventType.Built && e.Entity == site);
            Assert.Empty(c.Orders);
            // About 50 ore spent in all, with a little slack for rounding in the drain.
            Assert.InRange(g.Stats[0].OreSpent.ToFloat(), 49, 50.5f);
            Assert.Equal(1, g.Stats[0].StructuresBuilt);
        }

        [Fact]
        public void FactoryProducesRepeatsAndRallies()
        {
            var g = New();
            var b = g.Terrain.Bases[0];
            var f = g.Spawn("foundry", 0, b.X + 14, b.Z);
            // With 1000 of each, production never runs short during the test.
            g.Eco[0].Ore = g.Eco[0].Charge = 1000;
            // Produce, repeat turned on (target 1) and a rally point 20 units along z. The 520
            // ticks leave room for at least two skitters, and the first must arrive within 5 of
            // the rally point.
            var ev = Run(g, 520, Cmd(CommandType.Produce, 0, f, def: "skitter"), Cmd(CommandType.SetRepeat, 0, f, target: 1),
                Cmd(CommandType.Rally, 0, f, b.X + 14, b.Z + 20));
            var made = ev.FindAll(e => e.Type == EventType.Produced);
            Assert.True(made.Count >= 2);
            Assert.True(made[0].Entity.Pos.FlatDist(new FVec3(b.X + 14, 0, b.Z + 20)) < 5);
            Assert.Equal("skitter", f.Producing.DefId);
            // In one tick, repeat is turned off, a warden is queued and then cancelled by its def
            // id. The empty queue relies on these applying in list order.
            Run(g, 1, Cmd(CommandType.SetRepeat, 0, f, target: 0), Cmd(CommandType.Produce, 0, f, def: "warden"), Cmd(CommandType.CancelQueue, 0, f, def: "warden"));
            Assert.Empty(f.Queue);
        }

        [Fact]
        public void NanoTowerSpeedsUpAFactoryThenRepairs()
        {
            var g = New();
            var f = g.Spawn("foundry", 0, 0, -100);
            var crane = g.Spawn("crane", 0, 0, -88);
            var hurt = g.Spawn("warden", 0, 8, -90);
            hurt.Hp = 100;
            // The crane stands 12 units from the foundry. A skitter produced within 61 ticks,
            // against the lone time noted, shows that the tower adds its build power.
            var ev = Run(g, 61, Cmd(CommandType.Produce, 0, f, def: "skitter"));   // alone: 240 ticks
            Assert.Contains(ev, e => e.Type == EventType.Produced);
            // Once the factory needs no help, the beam moves to the damaged warden.
            Assert.Equal(hurt.Pos, crane.Beam.Value);
            var spent = g.Stats[0].OreSpent;
            Run(g, 30);
            // 30 ticks healing roughly 90 hp from 100 fits 30 ticks per second, as does the income
            // check below. Repair spends no ore.
            Assert.InRange(hurt.Hp.ToFloat(), 170, 200);   // 90 hp/s, free
            Assert.Equal(spent, g.Stats[0].OreSpent);
        }

        [Fact]
        public void ExtractorOnDepositAddsIncome()
        {
            var g = New();
            // Takes the deposit DepositIndexAt returns for base 0's position, with 60 as its range
            // argument.
            var d = g.Terrain.Deposits[g.DepositIndexAt(g.Terrain.Bases[0].X, g.Terrain.Bases[0].Z, 60)];
            // An extractor must sit on the deposit itself: 3 units off is refused.
            Assert.False(g.CanPlace("extractor", d.X + 3, d.Z));
            Assert.True(g.CanPlace("extractor", d.X, d.Z));
            Run(g, 300);
            var before = g.Stats[0].OreGained;
            g.Spawn("extractor", 0, d.X, d.Z);
            Run(g, 300);
            // 300 ticks at 2.5 ore per second gives 25, which again implies 30 ticks per second.
            Assert.InRange((g.Stats[0].OreGained - before).ToFloat(), 24.5f, 25.5f);   // commander 1/s + extractor 1.5/s
            Assert.InRange(g.Eco[0].OreIn.ToFloat(), 2.3f, 2.7f);
        }

        [Fact]
        public void RunningDryStallsTheBuilder()
        {
            var g = New();
            var c = g.Commanders[0];
            // 20 ore is far below the foundry's cost. The commander drains it, stalls with the
            // site under a fifth built, and still demands ore, shown by OreOut above 0.
            g.Eco[0].Ore = 20;
            Run(g, 200, Cmd(CommandType.Build, 0, c, c.Pos.X + 12, c.Pos.Z, "foundry"));
            Assert.True(c.Stalled);
            Assert.True(g.Eco[0].Ore < 1);
            Assert.True(g.Eco[0].OreOut > 0);
            var site = c.Orders[0].Site;
            Assert.True(site.Built < Fix.Ratio(1, 5), $"{site.Built}");
        }

        [Fact]
        public void RefusedCommandsChangeNothing()
        {
            // a and b are twin games. Both resign seat 2, so a later command from team 2 comes
            // from a resigned player.
            var a = New(3);
            var b = New(3);
            var mine = a.Commanders[0];
            Run(a, 1, Cmd(CommandType.Resign, 2));
            Run(b, 1, Cmd(CommandType.Resign, 2));
            // In order: a unit of another team, an unknown def, a def this commander can't build,
            // a site far outside the map, an extractor off any deposit, a resigned team, and a
            // team that does not exist.
            var bad = new[]
            {
                Cmd(CommandType.Move, 1, mine, 0, 0),
                Cmd(CommandType.Build, 0, mine, mine.Pos.X + 10, mine.Pos.Z, "foundry" + "x"),
                Cmd(CommandType.Build, 0, mine, mine.Pos.X + 10, mine.Pos.Z, "forge"),
                Cmd(CommandType.Build, 0, mine, 200, mine.Pos.Z, "generator"),
                Cmd(CommandType.Build, 0, mine, mine.Pos.X + 10, mine.Pos.Z, "extractor"),
                Cmd(CommandType.Move, 2, null, 0, 0),
                Cmd(CommandType.Move, 7, null, 0, 0),
            };
            var ev = Run(a, 1, bad);
            Run(b, 1);
            var refused = ev.FindAll(e => e.Type == EventType.Command);
            Assert.Equal(bad.Length, refused.Count);
            // Each refusal event carries a code in Size, one per command, in the order given.
            Assert.Equal(new Fix[] { 1, 0, 0, 0, 0, 2, -2 }, refused.ConvertAll(e => e.Size));
            // b received none of the bad commands, so matching checksums show the refusals left no
            // trace in the state.
            Assert.Equal(b.Checksum(), a.Checksum());
        }

        [Fact]
        public void FogAndRadarAreSharedWithAllies()
        {
            // Seats 0 and 1 share team 0, and seat 2 is alone. A skitter of seat 2 beside seat 1's
            // commander must also be seen by seat 0.
            var g = New(3, alliance: new[] { 0, 0, 1 });
            var ally = g.Commanders[1].Pos;
            var near = g.Spawn("skitter", 2, ally.X + 8, ally.Z);
            var far = g.Spawn("skitter", 2, 0, 0);
            var dish = g.Spawn("dish", 0, g.Commanders[0].Pos.X + 6, g.Commanders[0].Pos.Z);
            Run(g, 5);
            Assert.True(near.VisibleTo[0] && near.VisibleTo[1] && g.Fog.VisibleAt(0, near.Pos.X, near.Pos.Z));
            Assert.False(far.VisibleTo[0]);
            // far is on radar only if it lies within the dish's range, and then for both allies.
            Assert.Equal(dish.Pos.FlatDist(far.Pos) < dish.Def.RadarRange, far.OnRadar[0] && far.OnRadar[1]);
            Assert.False(g.Commanders[2].VisibleTo[0]);
            // Seat 0's dish marks its own cell on seat 1's radar grid as well.
            Assert.Equal(1, g.Fog.Radar[1][FogGrid.Cell(dish.Pos.X, dish.Pos.Z)]);
            int cell = FogGrid.Cell(near.Pos.X, near.Pos.Z);
            // Moving the allied commander away leaves the cell no longer visible, yet still
            // explored.
            g.Commanders[1].Pos.X += 100;   // walks away (teleported)
            g.Commanders[1].Pos.Z = 120;
            Run(g, 5);
            Assert.Equal(0, g.Fog.Visible[0][cell]);
            Assert.Equal(1, g.Fog.Explored[0][cell]);
        }

        [Fact]
        public void SameCommandsSameChecksum()
        {
            // a and b get the same move; c moves one unit off in z. HandOver(1) must then change
            // b's checksum.
            var a = New(); var b = New(); var c = New();
            var m = new[] { Cmd(CommandType.Move, 0, a.Commanders[0], 10, 10) };
            Run(a, 60, m); Run(b, 60, m);
            Run(c, 60, Cmd(CommandType.Move, 0, c.Commanders[0], 10, 11));
            Assert.Equal(a.Checksum(), b.Checksum());
            Assert.NotEqual(a.Checksum(), c.Checksum());
            b.HandOver(1);
            Assert.NotEqual(a.Checksum(), b.Checksum());
        }
    }
}

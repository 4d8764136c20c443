/*
 * Checks single combat rules by spawning units straight into a fresh game and stepping it with no
 * orders. The tests cover duels that leave a reclaimable wreck, a hit from each weapon arc, beams
 * that need charge, sparing allies, rank from damage, blasts on death, losing a seat with its
 * commander, and tribute, ping and resign. New, Run and Cmd come from GameTests. Until steps the
 * game one tick at a time, gathering every tick's events, until its condition holds or max ticks
 * pass.
 */
using System.Collections.Generic;
using FluxWar.Sim;
using Xunit;
using static FluxWar.Tests.GameTests;

namespace FluxWar.Tests
{
    // Fights happen on the open flat south of the map centre, far from both bases.
    public class CombatTests
    {
        /// <summary>
        /// done is tested before each step, so nothing runs if it already holds. each runs before
        /// every step; one test uses it to hold charge at zero.
        /// </summary>
        static List<GameEvent> Until(Game g, int max, System.Func<bool> done, System.Action each = null)
        {
            var seen = new List<GameEvent>();
            for (int i = 0; i < max && !done(); i++)
            {
                each?.Invoke();
                g.Step(new List<Command>());
                seen.AddRange(g.Events);
            }
            return seen;
        }

        [Fact]
        public void DuelEndsInAWreckThatIsReclaimed()
        {
            var g = New();
            var a = g.Spawn("warden", 0, 0, -100);
            // Two wardens of opposing seats, 12 apart on the same line, fight with no orders.
            var b = g.Spawn("warden", 1, 12, -100);
            var ev = Until(g, 1500, () => a.Dead || b.Dead);
            // Either warden may win, so won and lost are chosen by which one died.
            var (won, lost) = a.Dead ? (b, a) : (a, b);
            Assert.True(lost.Dead && !won.Dead);
            Assert.Contains(ev, e => e.Type == EventType.Fire && e.Entity == won);
            Assert.Contains(ev, e => e.Type == EventType.Impact && e.HitUnit);
            Assert.Contains(ev, e => e.Type == EventType.Death && e.Entity == lost);
            Assert.Equal(1, won.Kills);
            Assert.Equal(1, g.Stats[won.Team].Destroyed);
            Assert.Equal(1, g.Stats[lost.Team].UnitsLost);
            var w = Assert.Single(g.Wrecks);
            Assert.Equal(70, w.Ore);
            // The reclaimer depends on the winner's seat: a drone for team 0, a weaver for team 1.
            // It is placed 10 short of the wreck.
            var drone = g.Spawn(won.Team == 0 ? "drone" : "weaver", won.Team, w.Pos.X, w.Pos.Z - 10);
            var ore = g.Eco[won.Team].Ore;
            ev = Run(g, 150, Cmd(CommandType.Reclaim, won.Team, drone, target: w.Id));
            Assert.True(w.Dead);
            Assert.Empty(g.Wrecks);
            Assert.Contains(ev, e => e.Type == EventType.Reclaim && e.Entity == drone);
            // Ore gained is checked as at least the wreck's 70, because other income may also
            // arrive during the 150 ticks.
            Assert.True(g.Eco[won.Team].Ore - ore >= 70);
        }

        [Theory]
        [InlineData("warden", 14)]   // direct
        [InlineData("lobber", 34)]   // high arc
        [InlineData("skimmer", 16)]  // homing
        [InlineData("prism", 16)]    // beam
        [InlineData("anvil", 40)]    // bomb: flown over by an attack order
        public void EachArcReachesItsTarget(string shooter, int dist)
        {
            var g = New();
            var t = g.Spawn("generator", 1, 0, -100);
            var s = g.Spawn(shooter, 0, -dist, -100);
            g.Step(new List<Command> { Cmd(CommandType.Attack, 0, s, target: t.Id) });
            var ev = Until(g, 600, () => t.Hp < t.MaxHp);
            Assert.True(t.Hp < t.MaxHp, $"{shooter} never hit");
            // A beam leaves a BeamFire event ending within 1 of the target and spends charge.
            // Every other arc must leave an Impact within 3 of it.
            if (s.Def.Weapon.Beam)
            {
                Assert.Contains(ev, e => e.Type == EventType.BeamFire && e.Entity == s && e.To.FlatDist(t.Pos) < 1);
                Assert.True(g.Stats[0].ChargeSpent >= s.Def.Weapon.ChargePerShot);
            }
            else Assert.Contains(ev, e => e.Type == EventType.Impact && e.Pos.FlatDist(t.Pos) < 3);
        }

        [Fact]
        public void NoChargeNoBeamAndAlliesAreSpared()
        {
            // Seats 0 and 2 share an alliance, and seat 1 is the enemy. friend is seat 2's
            // generator, 3 from the target.
            var g = New(3, alliance: new[] { 0, 1, 0 });
            var t = g.Spawn("generator", 1, 0, -100);
            var friend = g.Spawn("generator", 2, 3, -100);
            var beam = g.Spawn("prism", 0, -16, -100);
            // Charge is reset to 0 before every one of the 90 steps, so the prism never has charge
            // to fire.
            var ev = Until(g, 90, () => false, () => g.Eco[0].Charge = 0);
            Assert.DoesNotContain(ev, e => e.Type == EventType.BeamFire);
            Assert.Equal(t.MaxHp, t.Hp);
            // The prism is marked dead and a lobber takes over. The lobber must damage the enemy
            // generator while the allied one 3 away stays at full hp.
            beam.Dead = true;
            g.Spawn("lobber", 0, -30, -100);
            Until(g, 300, () => t.Hp < t.MaxHp);
            Assert.True(t.Hp < t.MaxHp);
            Assert.Equal(friend.MaxHp, friend.Hp);
        }

        [Fact]
        public void DamageEarnsARank()
        {
            var g = New();
            var a = g.Spawn("warden", 0, 0, -100);
            var t = g.Spawn("generator", 1, 12, -100);
            // Xp is one short of Worth, so the first damage dealt brings rank 1, and MaxHp becomes
            // Def.Hp * (1 + HpPerRank).
            a.Xp = Game.Worth(a.Def) - 1;
            var ev = Until(g, 300, () => a.Rank > 0);
            Assert.Equal(1, a.Rank);
            Assert.Contains(ev, e => e.Type == EventType.Promoted && e.Entity == a);
            Assert.Equal(a.Def.Hp * (Fix.One + Entity.HpPerRank), a.MaxHp);
        }

        [Fact]
        public void BlastOnDeathHurtsNeighbours()
        {
            var g = New();
            var cap = g.Spawn("capacitor", 1, 0, -100);
            var near = g.Spawn("generator", 0, -4, -100);
            var shooter = g.Spawn("skitter", 0, 8, -100);
            // At 1 hp the capacitor dies to the skitter's first hit. Its size-6 blast leaves the
            // own generator 4 away at 100 hp and the skitter 8 away untouched.
            cap.Hp = 1;
            var ev = Until(g, 120, () => cap.Dead);
            Assert.Contains(ev, e => e.Type == EventType.Explosion && e.Size == 6);
            Assert.Equal(100, near.Hp);
            Assert.Equal(shooter.MaxHp, shooter.Hp);
        }

        [Fact]
        public void LosingTheCommanderEndsTheSeat()
        {
            // Seat 2 is alone in its alliance. Its commander is left at 1 hp, with an enemy warden
            // spawned 10 away.
            var g = New(3, alliance: new[] { 0, 0, 1 });
            var c = g.Commanders[2];
            var scout = g.Spawn("skitter", 2, 0, -100);
            c.Hp = 1;
            g.Spawn("warden", 0, c.Pos.X + 10, c.Pos.Z);
            Assert.Equal(-1, g.Winner);
            var ev = Until(g, 300, () => c.Dead);
            // The commander's death defeats seat 2 and takes its scout with it. Only the alliance
            // of seats 0 and 1 remains, and Winner reads 0.
            Assert.True(g.Defeated[2] && scout.Dead && !g.Defeated[0]);
            Assert.Contains(ev, e => e.Type == EventType.Death && e.Entity == c);
            Assert.Contains(ev, e => e.Type == EventType.Explosion);
            Assert.Equal(0, g.Winner);
            Assert.DoesNotContain(g.Entities, e => e.Team == 2);
        }

        [Fact]
        public void ResignTributeAndPing()
        {
            var g = New(3, alliance: new[] { 0, 0, 1 });
            g.Eco[1].Charge = 900;
            var ev = Run(g, 1,
                new Command { Type = CommandType.Tribute, Team = 0, Target = 1, X = 300, Z = 5000 },
                new Command { Type = CommandType.Tribute, Team = 0, Target = 2, X = 100 },
                new Command { Type = CommandType.Ping, Team = 1, X = 5, Z = 7 });
            var t = ev.Find(e => e.Type == EventType.Tribute);
            Assert.Equal((0, 1, 300), (t.From, t.Recipient, t.Pos.X.RoundToInt()));
            Assert.True(t.Pos.Z <= 100);   // no more than the ally can store
            // The tribute to seat 2, an enemy, is refused and shows as a Command event with Size
            // 0.
            Assert.Contains(ev, e => e.Type == EventType.Command && e.Size == 0);
            Assert.Contains(ev, e => e.Type == EventType.Ping && e.From == 1 && e.Pos.X == 5 && e.Pos.Z == 7);
            // After the 300 tribute, seat 0's ore lies between 200 and 201.
            Assert.InRange(g.Eco[0].Ore.ToFloat(), 200, 201);
            // Resigning defeats seat 2 and kills its commander, which again leaves Winner at 0.
            Run(g, 1, new Command { Type = CommandType.Resign, Team = 2 });
            Assert.True(g.Defeated[2] && g.Commanders[2].Dead);
            Assert.Equal(0, g.Winner);
        }
    }
}

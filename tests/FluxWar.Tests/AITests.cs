/*
 * Plays whole games between computer seats with no human orders and checks how they end: every map
 * layout reaches a winner, Hard beats Easy, one start ends identically twice, a three-seat
 * free-for-all finishes, a handed-over seat is taken up by an AI, and CommandBot's orders are
 * applied or refused. Start builds the StartInfo and the Play overloads drive the game. Play steps
 * the game, then runs TakeOver, then updates every AI, until there is a winner or the tick budget
 * runs out.
 */
using System.Collections.Generic;
using FluxWar.Sim;
using Xunit;
using Xunit.Abstractions;

namespace FluxWar.Tests
{
    public class AITests
    {
        readonly ITestOutputHelper log;
        public AITests(ITestOutputHelper log) { this.log = log; }

        /// <summary>
        /// Took reads 30 ticks as a second and 1800 as a minute, so 30*60*30 = 54000 ticks is half
        /// an hour.
        /// </summary>
        const int HalfHour = 30 * 60 * 30;

        /// <summary>
        /// Each seat is its own alliance (Alliance[i] = i), so all seats are enemies. The first
        /// levels.Length seats are AI, with seat k playing at levels[k]. The fixed seed 7 lets a
        /// rerun of the same StartInfo match.
        /// </summary>
        static StartInfo Start(MapLayout map, string[] factions, params int[] levels)
        {
            int n = factions.Length;
            var s = new StartInfo { Seed = 7, Map = new MapSpec { Layout = map }, Factions = factions, Alliance = new int[n], Names = new string[n], AiTeams = new int[levels.Length], AiLevels = levels };
            for (int i = 0; i < n; i++) s.Alliance[i] = i;
            for (int i = 0; i < levels.Length; i++) s.AiTeams[i] = i;
            return s;
        }

        // Steps as GameSession.StepOnce does: the game, TakeOver, then every AI.
        static Game Play(Game g, List<AI> ais, int ticks)
        {
            var none = new List<Command>();
            // The end tick is counted from the game's current tick, so a second call carries on
            // from where the first one stopped, as the handover test does with 300 and then 5400
            // ticks.
            for (int end = g.Tick + ticks; g.Winner < 0 && g.Tick < end;)
            {
                g.Step(none);
                // TakeOver runs before the updates, so an AI that it adds to the list is updated
                // in the same iteration.
                AI.TakeOver(g, ais);
                foreach (var a in ais) a.Update();
            }
            return g;
        }

        static Game Play(StartInfo s)
        {
            var g = s.NewGame();
            var ais = new List<AI>();
            for (int k = 0; k < s.AiTeams.Length; k++) ais.Add(new AI(g, s.AiTeams[k], (Difficulty)s.AiLevels[k]));
            return Play(g, ais, HalfHour);
        }

        /// <summary>
        /// Worked example: tick 5430 gives 5430/1800 = 3 minutes and 5430/30 = 181, 181 % 60 = 1,
        /// so the result is "3m01s".
        /// </summary>
        string Took(Game g) => $"{g.Tick / 1800}m{g.Tick / 30 % 60:00}s";

        public static IEnumerable<object[]> Layouts()
        {
            foreach (var l in MapSpec.Layouts) yield return new object[] { l };
        }

        [Theory]
        [MemberData(nameof(Layouts))]
        public void TwoFactionsPlayEachLayoutToAWinner(MapLayout map)
        {
            var g = Play(Start(map, new[] { "iron", "lattice" }, 1, 1));
            log.WriteLine($"{map}: winner {g.Winner} after {Took(g)}");
            Assert.True(g.Winner >= 0, $"{map}: no winner after {Took(g)}");
            // With two seats, 1 - Winner is the index of the loser.
            Assert.True(g.Defeated[1 - g.Winner]);
        }

        [Fact]
        public void HardBeatsEasyAndTheSameStartEndsTheSameTwice()
        {
            var s = Start(MapLayout.Mesa, new[] { "iron", "lattice" }, (int)Difficulty.Hard, (int)Difficulty.Easy);
            var a = Play(s);
            // The same StartInfo is played twice, and the end tick and Checksum must match
            // exactly.
            var b = Play(s);
            log.WriteLine($"Hard iron vs Easy lattice on Mesa: winner {a.Winner} after {Took(a)}, checksum {a.Checksum():x16}");
            Assert.Equal(0, a.Winner);
            Assert.Equal(a.Tick, b.Tick);
            Assert.Equal(a.Checksum(), b.Checksum());

            s = Start(MapLayout.Desert, new[] { "iron", "lattice" }, (int)Difficulty.Easy, (int)Difficulty.Hard);
            var c = Play(s);
            log.WriteLine($"Easy iron vs Hard lattice on Desert: winner {c.Winner} after {Took(c)}");
            Assert.Equal(1, c.Winner);
        }

        [Fact]
        public void ThreeSeatFreeForAllEnds()
        {
            var g = Play(Start(MapLayout.Spine, new[] { "iron", "lattice", "iron" }, 1, 1, 1));
            log.WriteLine($"Free-for-all on Spine: winner {g.Winner} after {Took(g)}");
            Assert.True(g.Winner >= 0);
            // Exactly two of the three seats end up defeated.
            Assert.Equal(2, System.Array.FindAll(g.Defeated, d => d).Length);
        }

        [Fact]
        public void TakeOverPlaysAHandedOverSeat()
        {
            // Seat 0 is a human who gives no orders; seat 1 is a computer from the start.
            var g = Start(MapLayout.Desert, new[] { "lattice", "iron" }).NewGame();
            var ais = new List<AI> { new AI(g, 1, Difficulty.Medium) };
            Play(g, ais, 300);
            Assert.Single(ais);
            // After 300 ticks with no orders, seat 0 still owns exactly one entity.
            Assert.Single(g.Entities.FindAll(e => e.Team == 0));
            // After HandOver, TakeOver adds an AI for seat 0 on the next step, so the list grows
            // from one AI to two.
            g.HandOver(0);
            Play(g, ais, 3 * 60 * 30);
            Assert.Equal(2, ais.Count);
            var built = g.Entities.FindAll(e => e.Team == 0 && !e.IsUnit && e.Complete);
            Assert.True(built.Exists(e => e.Def.Role == Role.MetalExtractor), "no extractor");
            Assert.True(built.Exists(e => e.Def.Factory), "no factory");
        }

        [Fact]
        public void CommandBotOrdersAreSubmittedAndInvalidOnesRefused()
        {
            var g = Start(MapLayout.Desert, new[] { "iron", "lattice" }).NewGame();
            var pending = new List<Command>();
            int sent = 0, refused = 0;
            // Each order the bot makes goes into pending and is applied on the next Step, after
            // which pending is cleared.
            var bot = new CommandBot(g, 0, 5, c => { pending.Add(c); sent++; });
            var from = g.Commanders[0].Pos;
            while (g.Tick < 4 * 60 * 30)
            {
                g.Step(pending);
                pending.Clear();
                foreach (var e in g.Events)
                    if (e.Type == EventType.Command && e.Size == 0) refused++;
                bot.Update();
            }
            log.WriteLine($"bot: {sent} orders, {refused} refused");
            Assert.True(sent >= 100, $"only {sent} orders");
            Assert.True(refused > 0 && refused < sent, $"{refused} of {sent} refused");
            // Some accepted orders must have moved the commander off its starting X.
            Assert.NotEqual(from.X, g.Commanders[0].Pos.X);
        }
    }
}

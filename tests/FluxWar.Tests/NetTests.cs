/*
 * Tests the FluxWar.Sim network layer: packet encoders against their readers, replays recorded
 * from a computer-only match, and Lockstep peers joined by an in-memory host relay. Info builds
 * start settings, Play steps a ReplayPlayer to its verdict, and Replays closes a peer's recorder
 * and plays it back. Wire gives each human seat a Lockstep and an inbox and routes every packet
 * through seat 0. Run interleaves the peers at unequal speeds, which lets the tests check that
 * worlds stay equal, that a silent seat stalls the others until Drop, and that an altered world is
 * reported as a desync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FluxWar.Sim;
using Xunit;

namespace FluxWar.Tests
{
    public class NetTests
    {
        /// <summary>
        /// Seat i gets alliance i, so every seat is its own side, and factions cycle through
        /// Defs.FactionList. Seats listed in ai get an empty name and a Hard level in the same
        /// order as AiTeams; for example, Info(3, 2) names seats 0 and 1 "p0" and "p1" and makes
        /// seat 2 a Hard computer.
        /// </summary>
        static StartInfo Info(int players, params int[] ai)
        {
            var s = new StartInfo
            {
                Seed = 0x1234_5678_9ABC_DEF0, Factions = new string[players], Alliance = new int[players],
                Names = new string[players], AiTeams = ai, AiLevels = new int[ai.Length],
            };
            for (var i = 0; i < players; i++)
            {
                s.Factions[i] = Defs.FactionList[i % Defs.FactionList.Count].Id;
                s.Alliance[i] = i;
                s.Names[i] = Array.IndexOf(ai, i) >= 0 ? "" : "p" + i;
            }
            for (var k = 0; k < ai.Length; k++) s.AiLevels[k] = (int)Difficulty.Hard;
            return s;
        }

        /// <summary>
        /// Matched must stay null on every step before Finished, so a verdict can only appear at
        /// the end; Matched.Value throws if it is still null after playback.
        /// </summary>
        static bool Play(Replay r)
        {
            var p = new ReplayPlayer(r);
            while (!p.Finished)
            {
                Assert.Null(p.Matched);
                p.Step();
            }
            return p.Matched.Value;
        }

        /// <summary>
        /// Finish has to run before Save so the saved replay ends at the peer's current tick and
        /// result.
        /// </summary>
        static bool Replays(Lockstep l)
        {
            l.Recorder.Finish(l.Game);
            return Play(Replay.Load(l.Recorder.Save()));
        }

        [Fact]
        public void Every_packet_round_trips_through_its_reader()
        {
            // Three seats with seat 2 as computer; Start(s, 1) addresses the packet to seat 1, and
            // ReadStart returns that seat through its out parameter.
            var s = Info(3, 2);
            s.Map = new MapSpec { Layout = MapLayout.Mesa, Richness = Richness.Rich };
            var back = Codec.ReadStart(Codec.Start(s, 1), out var seat);
            Assert.Equal(1, seat);
            Assert.Equal((s.Seed, MapLayout.Mesa, Richness.Rich, "p1", 2), (back.Seed, back.Map.Layout, back.Map.Richness, back.Names[1], back.AiTeams[0]));
            Assert.Equal(Codec.Start(s, 1), Codec.Start(back, 1));   // every other field survives too

            // A negative value and a repeating fraction in X and Z check that Fix values come back
            // bit-exact rather than rounded.
            var cmd = new Command { Type = CommandType.Build, Team = 1, Units = new[] { 4, 7 }, X = Fix.F(-3.25), Z = Fix.Ratio(1, 3), Queue = true, Target = 9, DefId = "x", Count = 5 };
            // Action carries seat 1, turn 7, check turn 5 and a 64-bit hash that uses the top bit;
            // the bare Ping is sent along as a second command.
            var a = Codec.ReadAction(Codec.Action(1, 7, 5, 0xFEDCBA9876543210, new List<Command> { cmd, new Command { Type = CommandType.Ping } }));
            Assert.Equal((1, 7, 5, 0xFEDCBA9876543210UL), (a.seat, a.turn, a.checkTurn, a.hash));
            var c = a.cmds[0];
            Assert.Equal((cmd.Type, 1, 7, cmd.X, cmd.Z, true, 9, "x", 5), (c.Type, c.Team, c.Units[1], c.X, c.Z, c.Queue, c.Target, c.DefId, c.Count));
            // Fields left unset come back null, not as empty arrays or strings.
            Assert.Null(a.cmds[1].Units);
            Assert.Null(a.cmds[1].DefId);

            Assert.Equal(("Ann", "lattice"), Codec.ReadHello(Codec.Hello("Ann", "lattice")));
            Assert.Equal((2, 90), Codec.ReadGone(Codec.Gone(2, 90)));
            Assert.Equal(PacketType.Bye, Codec.Kind(Codec.Bye()));
            // Each reader checks the packet kind, so a Bye handed to ReadGone throws instead of
            // being misread.
            Assert.Throws<InvalidDataException>(() => Codec.ReadGone(Codec.Bye()));
        }

        [Fact]
        public void Replay_of_a_computer_match_plays_back_and_refuses_tampering()
        {
            // Both seats are computers, so the only command recorded is the resignation queued
            // below.
            var s = Info(2, 0, 1);
            var g = s.NewGame();
            var ais = new List<AI> { new AI(g, 0, Difficulty.Hard), new AI(g, 1, Difficulty.Hard) };
            var rec = new Replay { Build = "t", Start = s };
            var cmds = new List<Command>();
            for (var t = 0; t < 400; t++)
            {
                if (t == 370) cmds.Add(new Command { Type = CommandType.Resign, Team = 1 });
                // The commands are recorded against the tick they run on, before Step advances it.
                rec.Record(g.Tick, cmds);
                g.Step(cmds);
                cmds.Clear();
                AI.TakeOver(g, ais);
                foreach (var ai in ais) ai.Update();
            }
            rec.Finish(g);
            var bytes = rec.Save();
            var back = Replay.Load(bytes);
            Assert.Equal((400, 0), (back.Ticks, back.Winner));   // the recorded resignation decided it
            Assert.True(Play(back));

            // A cut or foreign file doesn't load; another seed loads but plays out another world.
            Assert.ThrowsAny<Exception>(() => Replay.Load(bytes[..^3]));
            Assert.ThrowsAny<Exception>(() => Replay.Load(Codec.Bye()));
            // BitConverter gives the seed bytes in machine order, and the scan stops at the first
            // offset where the saved bytes match all eight. Flipping a bit in the third byte
            // leaves a valid file with a different seed, so playback builds a different world and
            // Play returns false.
            var seed = BitConverter.GetBytes(s.Seed);
            var at = 0;
            while (!bytes.AsSpan(at, 8).SequenceEqual(seed)) at++;
            bytes[at + 2] ^= 1;
            Assert.False(Play(Replay.Load(bytes)));
        }

        // NetSession in memory: clients talk to the host only, and the host relays
        // each client's packets to the other clients (not to a dropped one's).
        sealed class Wire
        {
            /// <summary>
            /// One Lockstep per human seat, indexed by seat; seat 0 is the host.
            /// </summary>
            public readonly Lockstep[] P;
            /// <summary>
            /// A silent peer neither reads its inbox nor steps in Run, but packets for it still
            /// pile up in its queue.
            /// </summary>
            public readonly bool[] Silent;
            /// <summary>
            /// Seats the host has dropped: the host discards their packets and stops relaying to
            /// them.
            /// </summary>
            readonly bool[] cut;
            readonly Queue<(int from, byte[] data)>[] inbox;

            /// <summary>
            /// Seats 0 to humans-1 are the human seats. Each peer gets its own new game from the
            /// same StartInfo and an online recorder for its own team. me copies i because the Send
            /// lambdas would otherwise share the one loop variable.
            /// </summary>
            public Wire(StartInfo s, int humans)
            {
                var seats = new List<int>();
                for (var i = 0; i < humans; i++) seats.Add(i);
                P = new Lockstep[humans];
                Silent = new bool[humans];
                cut = new bool[humans];
                inbox = new Queue<(int, byte[])>[humans];
                for (var i = 0; i < humans; i++)
                {
                    var me = i;
                    inbox[i] = new Queue<(int, byte[])>();
                    P[i] = new Lockstep(s.NewGame(), i, seats, s) { Send = d => Post(me, d), Recorder = new Replay { Start = s, PlayerTeam = i, Online = true } };
                }
            }

            /// <summary>
            /// A client's packet goes only to the host, and the host's goes to every client.
            /// Relaying between clients happens later, when the host reads its inbox in Run.
            /// </summary>
            void Post(int from, byte[] d)
            {
                if (from != 0) inbox[0].Enqueue((from, d));
                else for (var j = 1; j < P.Length; j++) inbox[j].Enqueue((0, d));
            }

            /// Until every live peer reaches the tick or none can move; peer i runs up to i + 1 ticks a round.
            public void Run(int until)
            {
                // The loop ends after a full round in which no peer stepped, either because all
                // have reached until or because all are blocked.
                for (var moved = true; moved;)
                {
                    moved = false;
                    for (var i = 0; i < P.Length; i++)
                    {
                        if (Silent[i]) continue;
                        while (inbox[i].Count > 0)
                        {
                            var (from, d) = inbox[i].Dequeue();
                            // This also discards packets a dropped seat queued before it was cut.
                            if (i == 0 && cut[from]) continue;
                            // The host forwards each packet to the other live clients before
                            // handling it itself.
                            if (i == 0)
                                for (var j = 1; j < P.Length; j++)
                                    if (j != from && !cut[j]) inbox[j].Enqueue((from, d));
                            P[i].Receive(d);
                        }
                        // Peer i takes at most i + 1 steps a round, so in one round the host takes
                        // one step and client 1 takes up to two. Steps also stop at until or when
                        // TryStep refuses because input is missing.
                        for (var k = 0; k <= i && P[i].Game.Tick < until && P[i].TryStep(); k++) moved = true;
                    }
                }
            }

            /// <summary>
            /// cut is set first so the host relays nothing more from this seat. P[0].Drop returns
            /// the handover tick, and Gone sends that tick to every remaining client so they all
            /// hand over on that same tick.
            /// </summary>
            public void Drop(int seat)
            {
                cut[seat] = true;
                var tick = P[0].Drop(seat);
                for (var j = 1; j < P.Length; j++)
                    if (!cut[j]) inbox[j].Enqueue((0, Codec.Gone(seat, tick)));
            }
        }

        [Fact]
        public void Lockstep_peers_and_a_computer_seat_stay_equal()
        {
            // Three seats with seat 2 as computer, but only seats 0 and 1 are wired peers.
            var w = new Wire(Info(3, 2), 2);
            w.Run(60);
            // Seat 1 queues a resignation at tick 60, so it has to reach the host's world through
            // the relay.
            w.P[1].Queue(new Command { Type = CommandType.Resign });
            w.Run(240);
            foreach (var p in w.P)
            {
                Assert.Equal(240, p.Game.Tick);
                Assert.True(p.Game.Defeated[1]);   // the client's order reached both worlds
                // Over 240 ticks, more than 50 checksum comparisons have to have taken place.
                Assert.True(p.ChecksumsCompared > 50);
                Assert.Null(p.Desync);
            }
            Assert.Equal(w.P[0].Game.Checksum(), w.P[1].Game.Checksum());
            Assert.True(Replays(w.P[1]));   // the replay's AI plays the computer seat as Lockstep did
        }

        [Fact]
        public void Silent_peer_stalls_the_others_until_the_host_hands_it_to_the_computer()
        {
            // Three human seats and no computer, so seat 2's input is required for every turn.
            var w = new Wire(Info(3), 3);
            w.Run(30);
            w.Silent[2] = true;
            w.Run(240);
            for (var i = 0; i < 2; i++)
            {
                // The others may run only a little past tick 30 before they need seat 2's input;
                // the test accepts anything up to 60.
                Assert.InRange(w.P[i].Game.Tick, 30, 60);
                Assert.False(w.P[i].Ready);
                Assert.Equal(new[] { 2 }, w.P[i].Waiting());
            }
            // Only the host's Drop, carried to the client by the Gone packet, frees the stalled
            // peers.
            w.Drop(2);
            w.Run(240);
            for (var i = 0; i < 2; i++)
            {
                var p = w.P[i];
                Assert.Equal(240, p.Game.Tick);
                Assert.True(p.IsGone(2) && p.Game.HandedOver[2]);
                Assert.Null(p.Desync);   // handed over at the same tick: HandedOver is in the checksum
            }
            Assert.Equal(w.P[0].Game.Checksum(), w.P[1].Game.Checksum());
            Assert.True(Replays(w.P[1]));   // the replay hands the seat over at the same tick
        }

        [Fact]
        public void Altered_world_is_reported_as_desync()
        {
            var w = new Wire(Info(2), 2);
            // Before the match starts, the client alters its own world by handing seat 0 to the
            // computer. At turn 0 the host then flags seat 1's hash and the client flags seat 0's.
            w.P[1].Game.HandOver(0);
            w.Run(30);
            Assert.Equal((0, 1), (w.P[0].Desync.Value.turn, w.P[0].Desync.Value.seat));
            Assert.Equal((0, 0), (w.P[1].Desync.Value.turn, w.P[1].Desync.Value.seat));
            Assert.NotEqual(w.P[0].Desync.Value.hash, w.P[0].Desync.Value.theirs);
        }
    }
}

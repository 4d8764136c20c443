using System.Collections.Generic;
using System.IO;

namespace FluxWar.Sim
{
    /// A finished match as the orders that made it: the start, every recorded
    /// command by tick, the seats handed to the computer, and the final checksum.
    public sealed class Replay
    {
        const uint Magic = 0x50525746;   // "FWRP"
        const int Version = 1;

        public string Build = "";
        public StartInfo Start;
        public int PlayerTeam;
        public bool Online;
        public long SavedAt;
        public int Ticks;
        public int Winner = -1;

        internal ulong Final;
        // In tick order; ticks without commands are left out.
        internal readonly List<(int tick, List<Command> cmds)> Steps = new List<(int, List<Command>)>();
        internal readonly List<(int seat, int tick)> Handovers = new List<(int, int)>();

        /// Before each step, with the tick about to be stepped. Copies: the caller reuses its list.
        public void Record(int tick, List<Command> cmds)
        {
            if (cmds.Count == 0) return;
            var copy = new List<Command>(cmds.Count);
            foreach (var c in cmds)
                copy.Add(new Command
                {
                    Type = c.Type, Team = c.Team, Units = (int[])c.Units?.Clone(), X = c.X, Z = c.Z,
                    Queue = c.Queue, Target = c.Target, DefId = c.DefId, Count = c.Count,
                });
            Steps.Add((tick, copy));
        }

        public void Finish(Game game)
        {
            Ticks = game.Tick;
            Winner = game.Winner;
            Final = game.Checksum();
        }

        public byte[] Save()
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Magic);
                w.Write(Version);
                w.Write(Build ?? "");
                w.Write(SavedAt);
                w.Write(PlayerTeam);
                w.Write(Online);
                w.Write(Ticks);
                w.Write(Winner);
                w.Write(Final);
                Codec.Write(w, Start);
                w.Write(Handovers.Count);
                foreach (var (seat, tick) in Handovers)
                {
                    w.Write(seat);
                    w.Write(tick);
                }
                w.Write(Steps.Count);
                foreach (var (tick, cmds) in Steps)
                {
                    w.Write(tick);
                    Codec.Write(w, cmds);
                }
            }
            return ms.ToArray();
        }

        /// Throws on anything that is not a whole replay of this format.
        public static Replay Load(byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data));
            if (r.ReadUInt32() != Magic || r.ReadInt32() != Version) throw new InvalidDataException("not a replay");
            var rp = new Replay
            {
                Build = r.ReadString(), SavedAt = r.ReadInt64(), PlayerTeam = r.ReadInt32(), Online = r.ReadBoolean(),
                Ticks = r.ReadInt32(), Winner = r.ReadInt32(), Final = r.ReadUInt64(), Start = Codec.ReadStartInfo(r),
            };
            var players = rp.Start.Players;
            if (rp.PlayerTeam < 0 || rp.PlayerTeam >= players) throw new InvalidDataException("bad player seat");
            for (var n = Codec.Count(r); n > 0; n--)
            {
                var h = (r.ReadInt32(), r.ReadInt32());
                if (h.Item1 < 0 || h.Item1 >= players) throw new InvalidDataException("bad handover");
                rp.Handovers.Add(h);
            }
            var last = -1;
            for (var n = Codec.Count(r); n > 0; n--)
            {
                var tick = r.ReadInt32();
                if (tick <= last || tick >= rp.Ticks) throw new InvalidDataException("bad tick");
                rp.Steps.Add((last = tick, Codec.ReadCommands(r)));
            }
            if (r.BaseStream.Position != data.Length) throw new InvalidDataException("trailing bytes");
            return rp;
        }
    }

    /// Watches a replay: rebuilds the world from its start and steps it the way
    /// the match was stepped, so events come out as they did live.
    public sealed class ReplayPlayer
    {
        public readonly Replay Replay;
        public readonly Game Game;
        /// Null until the end; then whether the world came out as it did in the match.
        public bool? Matched { get; private set; }
        public bool Finished => Game.Tick >= Replay.Ticks;

        readonly List<AI> ais = new List<AI>();
        readonly List<Command> none = new List<Command>();
        int next;

        public ReplayPlayer(Replay replay)
        {
            Replay = replay;
            Game = replay.Start.NewGame();
            for (var k = 0; k < replay.Start.AiTeams.Length; k++)
                ais.Add(new AI(Game, replay.Start.AiTeams[k], (Difficulty)replay.Start.AiLevels[k]));
        }

        /// One tick, in the order GameSession.StepOnce and Lockstep.TryStep use.
        public void Step()
        {
            if (Finished) return;
            var tick = Game.Tick;
            foreach (var (seat, at) in Replay.Handovers)
                if (at == tick) Game.HandOver(seat);
            var cmds = none;
            if (next < Replay.Steps.Count && Replay.Steps[next].tick == tick) cmds = Replay.Steps[next++].cmds;
            Game.Step(cmds);
            AI.TakeOver(Game, ais);
            foreach (var a in ais) a.Update();
            if (Finished) Matched = Game.Checksum() == Replay.Final;
        }
    }
}

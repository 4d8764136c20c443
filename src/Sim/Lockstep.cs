using System;
using System.Collections.Generic;

namespace FluxWar.Sim
{
    /// Steps one world in lockstep with the other human players' machines. Time
    /// runs in turns of three ticks; each human sends one Action packet per turn
    /// carrying its orders for a turn Delay ahead, so a packet has that long to
    /// reach everyone before it is needed and nobody stalls on a normal link.
    public sealed class Lockstep
    {
        const int TurnTicks = 3;
        const int Delay = 2;

        public Action<byte[]> Send;
        public Replay Recorder;
        public Game Game { get; }
        public int Turn => Game.Tick / TurnTicks;
        public int ChecksumsCompared { get; private set; }
        /// The first turn at which a peer's world differed from ours (Item1 = turn).
        public (int turn, int seat, ulong hash, ulong theirs)? Desync { get; private set; }

        readonly int local;
        readonly List<int> humans;
        readonly List<AI> ais = new List<AI>();
        readonly List<Command> queued = new List<Command>();
        // Orders by turn, one slot per seat, null until that seat's packet came in.
        readonly Dictionary<int, List<Command>[]> inbox = new Dictionary<int, List<Command>[]>();
        readonly int[] heard;    // latest turn each seat has sent orders for
        readonly int[] goneAt;   // tick from which the computer plays a seat; MaxValue while its player is here
        readonly Dictionary<int, ulong> mine = new Dictionary<int, ulong>();
        readonly List<(int seat, int turn, ulong hash)> theirs = new List<(int, int, ulong)>();

        public Lockstep(Game game, int localTeam, List<int> humans, StartInfo start)
        {
            Game = game;
            local = localTeam;
            this.humans = new List<int>(humans);
            this.humans.Sort();
            heard = new int[start.Players];
            goneAt = new int[start.Players];
            for (var s = 0; s < start.Players; s++)
            {
                heard[s] = Delay - 1;   // the first turns carry no orders from anyone
                goneAt[s] = int.MaxValue;
            }
            for (var k = 0; k < start.AiTeams.Length; k++)
                ais.Add(new AI(game, start.AiTeams[k], (Difficulty)start.AiLevels[k]));
        }

        /// A local order; it goes out with the next turn's packet.
        public void Queue(Command c) => queued.Add(c);

        public bool IsGone(int seat) => goneAt[seat] != int.MaxValue;

        /// Humans still playing whose orders for the next turn haven't arrived.
        public List<int> Waiting()
        {
            var turn = (Game.Tick + TurnTicks - 1) / TurnTicks;
            var list = new List<int>();
            foreach (var h in humans)
                if (turn >= Delay && goneAt[h] > turn * TurnTicks && !(inbox.TryGetValue(turn, out var slots) && slots[h] != null))
                    list.Add(h);
            return list;
        }

        public bool Ready => Game.Tick % TurnTicks != 0 || Waiting().Count == 0;

        /// Action packets (from any seat: the host relays them) and the host's Gone packets.
        public void Receive(byte[] packet)
        {
            if (Codec.Kind(packet) == PacketType.Gone)
            {
                var (left, tick) = Codec.ReadGone(packet);
                if (tick >= 0 && !IsGone(left)) goneAt[left] = tick;
                return;
            }
            if (Codec.Kind(packet) != PacketType.Action) return;
            var (seat, turn, checkTurn, hash, cmds) = Codec.ReadAction(packet);
            if (seat < 0 || seat >= goneAt.Length || goneAt[seat] <= turn * TurnTicks) return;
            foreach (var c in cmds) c.Team = seat;   // a seat orders only its own units
            if (!inbox.TryGetValue(turn, out var slots)) inbox[turn] = slots = new List<Command>[goneAt.Length];
            slots[seat] = cmds;
            heard[seat] = Math.Max(heard[seat], turn);
            if (seat == local) return;
            theirs.Add((seat, checkTurn, hash));
            Compare();
        }

        /// One tick; at the start of a turn it sends ours and applies everyone's orders in seat order.
        public bool TryStep()
        {
            if (!Ready) return false;
            var tick = Game.Tick;
            var cmds = new List<Command>();
            if (tick % TurnTicks == 0)
            {
                var turn = tick / TurnTicks;
                mine[turn] = Game.Checksum();
                mine.Remove(turn - 8);   // peers report turns at most Delay + 1 behind ours
                Compare();
                var packet = Codec.Action(local, turn + Delay, turn, mine[turn], queued);
                queued.Clear();
                Send?.Invoke(packet);
                Receive(packet);
                if (inbox.TryGetValue(turn, out var slots))
                {
                    inbox.Remove(turn);
                    foreach (var s in slots)
                        if (s != null) cmds.AddRange(s);
                }
            }
            for (var s = 0; s < goneAt.Length; s++)
            {
                if (goneAt[s] != tick) continue;
                Game.HandOver(s);
                Recorder?.Handovers.Add((s, tick));
            }
            Recorder?.Record(tick, cmds);
            Game.Step(cmds);
            AI.TakeOver(Game, ais);
            foreach (var a in ais) a.Update();
            return true;
        }

        /// Host: the seat's link died. The computer takes it from the first turn it
        /// sent nothing for: nobody can step that turn without its orders, and the
        /// Gone packet leaves after every order of it the host relayed, so every
        /// world flips it at the same tick. Returns that tick, or -1 once the game is over.
        public int Drop(int seat)
        {
            if (Game.Winner >= 0) return -1;
            if (!IsGone(seat)) goneAt[seat] = (heard[seat] + 1) * TurnTicks;
            return goneAt[seat];
        }

        void Compare()
        {
            for (var i = theirs.Count - 1; i >= 0; i--)
            {
                var (seat, turn, hash) = theirs[i];
                if (!mine.TryGetValue(turn, out var ours))
                {
                    if (turn < Turn - 8) theirs.RemoveAt(i);   // ours is forgotten: nothing to compare with
                    continue;
                }
                theirs.RemoveAt(i);
                ChecksumsCompared++;
                if (ours != hash && (Desync == null || turn < Desync.Value.turn)) Desync = (turn, seat, ours, hash);
            }
        }
    }
}

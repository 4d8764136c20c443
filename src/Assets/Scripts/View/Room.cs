/*
 * A lobby table of up to six seats plus a map spec, which helper methods reteam and Tidy
 * renumbers. ToStart turns it into a StartInfo with one entry per seat, and Encode/Decode carry it
 * over the wire in a fixed field order. Decode clamps the map values and rejects seat counts
 * outside 0 to 6.
 */
namespace FluxWar.View
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using FluxWar.Sim;

    /// <summary>Host's pre-game table, and the wire form it's broadcast from. Plain data:
    /// the lobby edits it and the netcode carries it, but neither depends on the other.</summary>
    public sealed class Room
    {
        public sealed class Seat
        {
            public string Name = "";
            public string Faction = RandomFaction;
            public int Team;
            public bool Ai;
            public Difficulty Level = Difficulty.Medium;
            /// <summary>
            /// Encode does not write this field, so decoded seats keep -1.
            /// </summary>
            public int Peer = -1;              // host only
        }

        public const string RandomFaction = "random";
        public readonly List<Seat> Seats = new List<Seat>();
        public MapSpec Map = new MapSpec();
        public bool Full => Seats.Count >= 6;
        /// <summary>
        /// Counts distinct team ids, so seats on teams 0, 0 and 3 give 2 sides.
        /// </summary>
        public int Sides { get { var s = new HashSet<int>(); foreach (var x in Seats) s.Add(x.Team); return s.Count; } }
        public bool CanStart => Seats.Count >= 2 && Sides >= 2;
        public int FreeTeam()
        {
            // Returns the lowest unused team id, so teams 0 and 2 give 1. The loop always ends
            // because the seats can only take Seats.Count ids.
            for (var t = 0; ; t++)
                if (!Seats.Exists(s => s.Team == t)) return t;
        }
        public Seat AddComputer(Difficulty level)
        {
            // Returns null when six seats are taken, so callers must check the result.
            if (Full) return null;
            var s = new Seat { Ai = true, Level = level, Team = FreeTeam(), Name = "Computer" };
            Seats.Add(s);
            return s;
        }
        /// <summary>
        /// Gives each seat its own team equal to its index.
        /// </summary>
        public void FreeForAll() { for (var i = 0; i < Seats.Count; i++) Seats[i].Team = i; }
        public void PeopleVsComputers() { foreach (var s in Seats) s.Team = s.Ai ? 1 : 0; }

        /// <summary>Renumber team ids densely from 0 in order of first appearance. After a kick
        /// or a team change the ids can have holes, and `Room.Decode` accepts any team id
        /// off the wire.</summary>
        public void Tidy()
        {
            var ids = new Dictionary<int, int>();
            foreach (var s in Seats)
            {
                // A team id seen for the first time gets the next dense id, so teams 3, 1, 3
                // become 0, 1, 0.
                if (!ids.TryGetValue(s.Team, out var id)) ids[s.Team] = id = ids.Count;
                s.Team = id;
            }
        }

        public StartInfo ToStart(ulong seed, Func<int, int> random)
        {
            // This renumbers this room's own seats in place, so calling ToStart also changes
            // Seats.
            Tidy();
            var n = Seats.Count;
            var info = new StartInfo
            {
                Seed = seed, Map = Map,
                Factions = new string[n], Alliance = new int[n], Names = new string[n],
            };
            var aiTeams = new List<int>();
            var aiLevels = new List<int>();
            for (var i = 0; i < n; i++)
            {
                var s = Seats[i];
                // A faction is kept only if it is known and not "random". Otherwise random(count)
                // must return an index from 0 to count-1 into FactionList.
                info.Factions[i] = s.Faction != RandomFaction && Defs.Factions.ContainsKey(s.Faction)
                    ? s.Faction : Defs.FactionList[random(Defs.FactionList.Count)].Id;
                info.Alliance[i] = s.Team;
                info.Names[i] = s.Ai ? "" : s.Name;
                // AiTeams records seat indices, paired with AiLevels at the same position.
                if (s.Ai) { aiTeams.Add(i); aiLevels.Add((int)s.Level); }
            }
            info.AiTeams = aiTeams.ToArray();
            info.AiLevels = aiLevels.ToArray();
            return info;
        }

        // ───────────────────────────── wire form ─────────────────────────────

        public byte[] Encode(int you)
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            // Decode reads this type byte back but does not check it.
            w.Write((byte)PacketType.Lobby);
            w.Write((byte)Map.Layout);
            w.Write((byte)Map.Richness);
            w.Write(Seats.Count);
            foreach (var s in Seats)
            {
                w.Write(s.Name ?? "");
                w.Write(s.Faction ?? RandomFaction);
                w.Write(s.Team);
                w.Write(s.Ai);
                w.Write((int)s.Level);
            }
            // This trailing int comes back unchanged through Decode's out parameter.
            w.Write(you);
            return ms.ToArray();
        }

        public static Room Decode(byte[] data, out int you)
        {
            using var r = new BinaryReader(new MemoryStream(data));
            r.ReadByte();
            var room = new Room
            {
                Map = new MapSpec
                {
                    Layout = (MapLayout)Math.Min(r.ReadByte(), MapSpec.Layouts.Length - 1),
                    Richness = (Richness)Math.Min((int)r.ReadByte(), (int)Richness.Rich),
                }
            };
            var n = r.ReadInt32();
            // This bound matches the six-seat limit behind Full. Without it, a bad count would try
            // to read that many seats.
            if (n < 0 || n > 6) throw new InvalidDataException("bad seat count");
            for (var i = 0; i < n; i++)
                room.Seats.Add(new Seat
                {
                    Name = r.ReadString(),
                    Faction = r.ReadString(),
                    Team = r.ReadInt32(),
                    Ai = r.ReadBoolean(),
                    Level = (Difficulty)r.ReadInt32(),
                });
            // Level and Team are taken as read with no range check, unlike the map bytes above.
            you = r.ReadInt32();
            return room;
        }
    }
}

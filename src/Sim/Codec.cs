/*
 * Turns packets between peers into bytes and back. Each packet is one PacketType byte followed by
 * a body. Pack writes the type byte and then calls a body writer. Open checks the first byte and
 * returns a reader placed just after it, so each Read method must read the fields in the same
 * order its writer wrote them. The StartInfo and command-list encoders are internal so replays can
 * write the same bytes. Bad type bytes, counts, map values or computer seats throw
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FluxWar.Sim
{
    /// The first byte of every packet.
    public enum PacketType : byte { Hello = 1, Lobby, Start, Action, Gone, Bye }

    /// The wire format between peers; replays share its StartInfo and Command encoding.
    public static class Codec
    {
        /// <summary>
        /// Null or empty data gives 0. No PacketType member has that value because they start at 1,
        /// so Open refuses such data.
        /// </summary>
        public static PacketType Kind(byte[] data) => data != null && data.Length > 0 ? (PacketType)data[0] : 0;

        /// <summary>
        /// Null strings go out as empty strings, because BinaryWriter.Write(string) throws on null.
        /// The reader therefore gets "" back, never null.
        /// </summary>
        public static byte[] Hello(string name, string faction) =>
            Pack(PacketType.Hello, w => { w.Write(name ?? ""); w.Write(faction ?? ""); });

        public static (string, string) ReadHello(byte[] data)
        {
            var r = Open(data, PacketType.Hello);
            return (r.ReadString(), r.ReadString());
        }

        /// The whole match layout, plus the seat of the one receiving it.
        public static byte[] Start(StartInfo info, int seat) =>
            Pack(PacketType.Start, w => { w.Write(seat); Write(w, info); });

        public static StartInfo ReadStart(byte[] data, out int seat)
        {
            var r = Open(data, PacketType.Start);
            // The seat comes before the StartInfo, matching the order Start writes them.
            seat = r.ReadInt32();
            return ReadStartInfo(r);
        }

        /// A seat that left and the tick from which the computer plays it (Lockstep.Drop).
        public static byte[] Gone(int seat, int picker) =>
            Pack(PacketType.Gone, w => { w.Write(seat); w.Write(picker); });

        public static (int, int) ReadGone(byte[] data)
        {
            var r = Open(data, PacketType.Gone);
            return (r.ReadInt32(), r.ReadInt32());
        }

        /// <summary>
        /// This packet is only the type byte with no body, so it skips Pack.
        /// </summary>
        public static byte[] Bye() => new[] { (byte)PacketType.Bye };

        /// One seat's orders for a turn, with that seat's world checksum at the start of an earlier turn.
        public static byte[] Action(int seat, int turn, int checkTurn, ulong hash, List<Command> cmds) =>
            Pack(PacketType.Action, w => { w.Write(seat); w.Write(turn); w.Write(checkTurn); w.Write(hash); Write(w, cmds); });

        public static (int seat, int turn, int checkTurn, ulong hash, List<Command> cmds) ReadAction(byte[] data)
        {
            var r = Open(data, PacketType.Action);
            // C# evaluates tuple elements left to right, so the reads follow the wire order: seat,
            // turn, checkTurn, hash, then commands.
            return (r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadUInt64(), ReadCommands(r));
        }

        static byte[] Pack(PacketType type, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            // Disposing the writer flushes it and also closes the MemoryStream. ToArray still
            // returns the bytes from a closed MemoryStream.
            using (var w = new BinaryWriter(ms))
            {
                w.Write((byte)type);
                body(w);
            }
            return ms.ToArray();
        }

        static BinaryReader Open(byte[] data, PacketType type)
        {
            if (Kind(data) != type) throw new InvalidDataException("not a " + type + " packet");
            var r = new BinaryReader(new MemoryStream(data));
            // Skips the type byte, which Kind has already checked.
            r.ReadByte();
            return r;
        }

        // ---- shared with Replay ----

        internal static void Write(BinaryWriter w, StartInfo s)
        {
            w.Write(s.Seed);
            // Layout and Richness each take one byte. ReadStartInfo refuses values beyond the
            // known layouts or beyond Rich.
            w.Write((byte)s.Map.Layout);
            w.Write((byte)s.Map.Richness);
            // One seat count is followed by a faction, alliance and name for each seat. Alliance
            // therefore needs at least as many entries as Factions.
            w.Write(s.Factions.Length);
            for (var i = 0; i < s.Factions.Length; i++)
            {
                w.Write(s.Factions[i] ?? "");
                w.Write(s.Alliance[i]);
                w.Write(s.NameOf(i));
            }
            w.Write(s.AiTeams.Length);
            for (var k = 0; k < s.AiTeams.Length; k++)
            {
                w.Write(s.AiTeams[k]);
                w.Write(s.AiLevels[k]);
            }
        }

        internal static StartInfo ReadStartInfo(BinaryReader r)
        {
            var s = new StartInfo { Seed = r.ReadUInt64() };
            var layout = r.ReadByte();
            var richness = r.ReadByte();
            // Checks the map values before casting them to enums, so a peer cannot produce an
            // undefined layout.
            if (layout >= MapSpec.Layouts.Length || richness > (byte)Richness.Rich) throw new InvalidDataException("bad map");
            s.Map = new MapSpec { Layout = (MapLayout)layout, Richness = (Richness)richness };
            var n = Count(r);
            s.Factions = new string[n];
            s.Alliance = new int[n];
            s.Names = new string[n];
            for (var i = 0; i < n; i++)
            {
                s.Factions[i] = r.ReadString();
                s.Alliance[i] = r.ReadInt32();
                s.Names[i] = r.ReadString();
            }
            var ai = Count(r);
            s.AiTeams = new int[ai];
            s.AiLevels = new int[ai];
            for (var k = 0; k < ai; k++)
            {
                s.AiTeams[k] = r.ReadInt32();
                s.AiLevels[k] = r.ReadInt32();
                // Each computer seat must index one of the n seats just read, and its level must
                // lie between 0 and Hard.
                if (s.AiTeams[k] < 0 || s.AiTeams[k] >= n || s.AiLevels[k] < 0 || s.AiLevels[k] > (int)Difficulty.Hard)
                    throw new InvalidDataException("bad computer seat");
            }
            return s;
        }

        internal static void Write(BinaryWriter w, List<Command> cmds)
        {
            w.Write(cmds.Count);
            foreach (var c in cmds)
            {
                w.Write((int)c.Type);
                w.Write(c.Team);
                // A flag comes before the array, so a null Units and an empty one both come back
                // as they were sent.
                w.Write(c.Units != null);
                if (c.Units != null)
                {
                    w.Write(c.Units.Length);
                    foreach (var u in c.Units) w.Write(u);
                }
                // Fixed-point values travel as their raw 64-bit integers and come back through
                // Fix.FromRaw. Every peer and replay therefore gets exactly the same coordinates.
                w.Write(c.X.Raw);
                w.Write(c.Z.Raw);
                w.Write(c.Queue);
                w.Write(c.Target);
                w.Write(c.DefId != null);
                if (c.DefId != null) w.Write(c.DefId);
                w.Write(c.Count);
            }
        }

        internal static List<Command> ReadCommands(BinaryReader r)
        {
            var n = Count(r);
            var cmds = new List<Command>(n);
            for (var i = 0; i < n; i++)
            {
                var c = new Command { Type = (CommandType)r.ReadInt32(), Team = r.ReadInt32() };
                if (r.ReadBoolean())
                {
                    c.Units = new int[Count(r)];
                    for (var k = 0; k < c.Units.Length; k++) c.Units[k] = r.ReadInt32();
                }
                c.X = Fix.FromRaw(r.ReadInt64());
                c.Z = Fix.FromRaw(r.ReadInt64());
                c.Queue = r.ReadBoolean();
                c.Target = r.ReadInt32();
                c.DefId = r.ReadBoolean() ? r.ReadString() : null;
                c.Count = r.ReadInt32();
                cmds.Add(c);
            }
            return cmds;
        }

        /// A length off the wire, refused when more items are claimed than bytes remain.
        internal static int Count(BinaryReader r)
        {
            var n = r.ReadInt32();
            // Every item takes at least one byte, so a count larger than the bytes left cannot be
            // real. For example, a count of 1000 with 4 bytes left throws before any 1000-element
            // array is allocated.
            if (n < 0 || n > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("bad count");
            return n;
        }
    }
}

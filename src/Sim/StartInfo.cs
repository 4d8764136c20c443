using System;

namespace FluxWar.Sim
{
    /// Everything a match is built from: every peer and every replay rebuilds
    /// the same world from it alone.
    public sealed class StartInfo
    {
        public ulong Seed;
        public MapSpec Map = new MapSpec();
        public string[] Factions = new string[0];
        public int[] Alliance = new int[0];
        public string[] Names = new string[0];
        public int[] AiTeams = new int[0];
        public int[] AiLevels = new int[0];

        public int Players => Factions.Length;
        public bool IsAi(int seat) => Array.IndexOf(AiTeams, seat) >= 0;
        public string NameOf(int seat) => Names != null && seat < Names.Length ? Names[seat] ?? "" : "";
        public int AllianceOf(int seat) => Alliance[seat];
        public Game NewGame() => new Game(this);
    }
}

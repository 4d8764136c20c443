using System;
using System.Collections.Generic;

namespace FluxWar.Sim
{
    /// Exercises a seat with random orders, valid or not, every couple of seconds of game
    /// time, through the same path a player's orders take (GameSession.Submit). It draws
    /// only on its own generator: it runs on one machine, so it must not touch the game's.
    public sealed class CommandBot
    {
        readonly Game game;
        readonly int team;
        readonly Action<Command> submit;
        readonly List<Def> defs = new List<Def>(Defs.All);
        ulong rng;

        public CommandBot(Game game, int team, int seed, Action<Command> submit)
        {
            this.game = game;
            this.team = team;
            this.submit = submit;
            rng = ((ulong)(uint)seed << 16) ^ 0x2545F4914F6CDD1DUL;
        }

        int Rand(int n)
        {
            rng ^= rng << 13; rng ^= rng >> 7; rng ^= rng << 17;
            return n <= 1 ? 0 : (int)(rng % (ulong)n);
        }

        Fix Spot() => Rand(233) - 116;

        public void Update()
        {
            if (game.Winner >= 0 || game.Defeated[team] || (game.Tick + team * 11) % 60 != 0) return;
            var units = new List<Entity>();
            var factories = new List<Entity>();
            foreach (var e in game.Entities)
                if (e.Team == team && !e.Dead)
                {
                    if (e.IsUnit) units.Add(e);
                    else if (e.Def.Factory) factories.Add(e);
                }
            var c = new Command { Type = CommandType.Move, Team = team, X = Spot(), Z = Spot(), Count = 1 };
            // One in four picks a def from the whole roster, which the seat mostly can't make.
            string Option(Entity e) => e.Def.BuildOptions != null && Rand(4) > 0
                ? e.Def.BuildOptions[Rand(e.Def.BuildOptions.Length)] : defs[Rand(defs.Count)].Id;
            switch (Rand(4))
            {
                case 0:
                case 1:
                    c.Type = Rand(2) == 0 ? CommandType.Move : CommandType.AttackMove;
                    var pick = units.FindAll(u => Rand(3) == 0);
                    if (pick.Count == 0 && units.Count > 0) pick.Add(units[Rand(units.Count)]);
                    c.Units = pick.ConvertAll(u => u.Id).ToArray();
                    break;
                case 2:
                    if (factories.Count + units.Count == 0) return;
                    // Without a factory the order goes to a unit, which can't produce.
                    var f = factories.Count > 0 ? factories[Rand(factories.Count)] : units[Rand(units.Count)];
                    c.Type = CommandType.Produce;
                    c.Units = new[] { f.Id };
                    c.DefId = Option(f);
                    break;
                default:
                    if (units.Count == 0) return;
                    var b = units[Rand(units.Count)];
                    c.Type = CommandType.Build;
                    c.Units = new[] { b.Id };
                    c.DefId = Option(b);
                    // Half of them near the unit, so some get built.
                    if (Rand(2) == 0) { c.X = Fix.Clamp(b.Pos.X + Rand(41) - 20, -116, 116); c.Z = Fix.Clamp(b.Pos.Z + Rand(41) - 20, -116, 116); }
                    break;
            }
            submit(c);
        }
    }
}

using System;
using System.Collections.Generic;

namespace FluxWar.Sim
{
    /// A computer player for one seat. It gives the Commands a player gives, through
    /// Game.Submit into the next step, so they meet the same refusals. Its choices come
    /// from the game state and its own seeded generator only and it thinks on game ticks,
    /// so every peer and every replay running it computes the same orders.
    public sealed class AI
    {
        const int N = FogGrid.N;
        readonly Game game;
        readonly int team;
        readonly Difficulty level;
        // How fast and how well each level plays.
        readonly int every, wave, maxExtractors, maxBuilders, maxFactories, maxTowers, techAt;
        // The faction's roster, found through the commander's build tree.
        readonly Def ext, gen, fac, tower, builder, store, adv, advBuilder, air, aa, nano;
        readonly bool[] reach;   // cells our base's land units can walk to
        readonly List<int> attacking = new List<int>();
        readonly int[] tries;   // extractors ordered per deposit
        ulong rng;
        bool enemyFlies;

        // Scratch for one think.
        readonly List<Entity> mine = new List<Entity>(), builders = new List<Entity>(), army = new List<Entity>(), foes = new List<Entity>();
        readonly List<(Def d, Fix x, Fix z)> planned = new List<(Def, Fix, Fix)>();
        FVec3 home, gather;
        Entity threat, foeCommander;
        int foe, builds, launched, need, planes;
        bool byLand;   // our walkers can reach the foe's base
        /// Where orders go; null sends them straight into the game. An AI on one peer of an
        /// online game hands them to the lockstep, like a person's.
        public Action<Command> Submit;

        public AI(Game game, int team, Difficulty level)
        {
            this.game = game;
            this.team = team;
            this.level = level;
            int l = (int)level;
            every = new[] { 60, 30, 15 }[l];
            wave = new[] { 5, 8, 12 }[l];
            maxExtractors = new[] { 3, 8, 99 }[l];
            maxBuilders = new[] { 1, 2, 4 }[l];
            maxFactories = new[] { 1, 2, 3 }[l];
            maxTowers = new[] { 0, 1, 2 }[l];
            need = wave;
            techAt = new[] { int.MaxValue, 8 * 60 * Game.Hz, 5 * 60 * Game.Hz }[l];
            rng = (game.Start.Seed ^ (ulong)(team + 1) * 0x9E3779B97F4A7C15UL) | 1;
            var cmd = game.Commanders[team].Def;
            ext = Pick(cmd.BuildOptions, d => d.Role == Role.MetalExtractor);
            gen = Pick(cmd.BuildOptions, d => d.Role == Role.EnergyReceiver);
            fac = Pick(cmd.BuildOptions, d => d.Factory);
            tower = Pick(cmd.BuildOptions, d => d.Role == Role.Barracks);
            builder = Pick(fac?.BuildOptions, d => d.BuildOptions != null);
            store = Pick(builder?.BuildOptions, d => d.Role == Role.Depot);
            adv = Pick(builder?.BuildOptions, d => d.Factory && d != fac);
            advBuilder = Pick(adv?.BuildOptions, d => d.BuildOptions != null);
            air = Pick(advBuilder?.BuildOptions, d => d.Factory);
            aa = Pick(advBuilder?.BuildOptions, d => !d.IsUnit && d.Weapon != null && d.Weapon.Targets != Targets.Ground);
            nano = Pick(advBuilder?.BuildOptions, d => d.Role == Role.NanoTower);
            home = game.Terrain.Bases[team];
            reach = Flood(game.land, home);
            tries = new int[game.Terrain.Deposits.Count];
        }

        static Def Pick(string[] ids, Func<Def, bool> f)
        {
            if (ids != null)
                foreach (var id in ids)
                    if (f(Defs.Get(id))) return Defs.Get(id);
            return null;
        }

        /// The land our walkers can reach: the movement code's ground cells joined to ours.
        static bool[] Flood(byte[] land, FVec3 from)
        {
            var seen = new bool[N * N];
            var todo = new Queue<int>();
            int s = FogGrid.Cell(from.X, from.Z);
            seen[s] = true;
            todo.Enqueue(s);
            while (todo.Count > 0)
            {
                int c = todo.Dequeue(), cx = c % N, cz = c / N;
                for (int k = 0; k < 4; k++)
                {
                    int nx = cx + (k == 0 ? 1 : k == 1 ? -1 : 0), nz = cz + (k == 2 ? 1 : k == 3 ? -1 : 0);
                    if (nx < 0 || nz < 0 || nx >= N || nz >= N) continue;
                    int n = nz * N + nx;
                    if (seen[n] || land[n] == 0) continue;
                    seen[n] = true;
                    todo.Enqueue(n);
                }
            }
            return seen;
        }

        /// Seats handed to the computer (a player who left) get a middle-level AI.
        public static void TakeOver(Game game, List<AI> ais)
        {
            for (int s = 0; s < game.Players; s++)
            {
                if (!game.HandedOver[s]) continue;
                bool has = false;
                foreach (var a in ais) has |= a.game == game && a.team == s;
                if (!has) ais.Add(new AI(game, s, Difficulty.Medium));
            }
        }

        int Rand(int n)
        {
            rng ^= rng << 13; rng ^= rng >> 7; rng ^= rng << 17;
            return n <= 1 ? 0 : (int)(rng % (ulong)n);
        }

        bool Reach(Fix x, Fix z) => reach[FogGrid.Cell(x, z)];

        void Give(CommandType type, List<Entity> units, Fix x, Fix z, int target = 0, string def = null)
        {
            if (units.Count == 0) return;
            var ids = new int[units.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = units[i].Id;
            (Submit ?? game.Submit)(new Command { Type = type, Team = team, Units = ids, X = x, Z = z, Target = target, DefId = def, Count = 1 });
        }

        void Give(CommandType type, Entity u, Fix x, Fix z, int target = 0, string def = null)
            => Give(type, new List<Entity> { u }, x, z, target, def);

        public void Update()
        {
            if (game.Winner >= 0 || game.Defeated[team] || (game.Tick + team * 7) % every != 0) return;
            Scan();
            if (foe < 0) return;
            foreach (var f in mine)
                if (f.Def.Factory && f.Complete) Factory(f);
            foreach (var b in builders)
                if (b.Orders.Count == 0) Builder(b);
            Army();
        }

        void Scan()
        {
            mine.Clear(); builders.Clear(); army.Clear(); planned.Clear();
            threat = null;
            planes = 0;
            foe = -1;
            Fix best = 0;
            for (int s = 0; s < game.Players; s++)
            {
                if (game.Defeated[s] || game.Allied(s, team)) continue;
                var d = game.Terrain.Bases[s].FlatDist(home);
                if (foe < 0 || d < best) { foe = s; best = d; }
            }
            if (foe < 0) return;
            foeCommander = game.Commanders[foe];
            byLand = Reach(game.Terrain.Bases[foe].X, game.Terrain.Bases[foe].Z);
            var to = game.Terrain.Bases[foe] - home;
            gather = home + to * (18 / Fix.Max(to.FlatDist(default), 1));
            Fix near = 40;
            foes.Clear();
            foreach (var e in game.Entities)
            {
                if (e.Dead) continue;
                if (e.Team == team)
                {
                    mine.Add(e);
                    if (!e.IsUnit) continue;
                    if (e.Def.BuildOptions != null) builders.Add(e);
                    else if (e.Def.Weapon != null) army.Add(e);
                }
                else if (!game.Allied(e.Team, team) && e.VisibleTo[team])
                {
                    if (e.Def.Class == UnitClass.Plane) { enemyFlies = true; planes++; }
                    var d = e.Pos.FlatDist(home);
                    if (d < near) { near = d; threat = e; }
                    if (e.IsUnit && e.Def.Weapon != null) foes.Add(e);
                }
            }
            builds = maxBuilders;
            if (builder != null)
                foreach (var e in mine)
                {
                    if (e.Def == builder) builds--;
                    foreach (var q in e.Queue) if (q == builder.Id) builds--;
                    if (e.Producing != null && e.Producing.DefId == builder.Id) builds--;
                }
            // Whatever shoots at our commander is the threat, before anything else near home.
            var me = game.Commanders[team];
            foreach (var f in foes)
                if (f.Pos.FlatDist(me.Pos) < 25) { threat = f; break; }
            attacking.RemoveAll(id => !army.Exists(u => u.Id == id));
        }

        /// Everything of ours of that def: standing, rising, or ordered and not yet started.
        int Count(Def d, bool unfinished = false)
        {
            if (d == null) return 0;
            int n = 0;
            foreach (var e in mine)
            {
                if (e.Def == d && !(unfinished && e.Complete)) n++;
                if (e.Def.BuildOptions != null && e.IsUnit)
                    foreach (var o in e.Orders)
                        if (o.Type == OrderType.Build && o.Site == null && o.DefId == d.Id) n++;
            }
            foreach (var p in planned) if (p.d == d) n++;
            return n;
        }

        bool Planned(Fix x, Fix z, Fix r)
        {
            foreach (var p in planned)
                if (Fix.Hypot(p.x - x, p.z - z) < r + p.d.Radius) return true;
            foreach (var b in builders)
                foreach (var o in b.Orders)
                    if (o.Type == OrderType.Build && o.Site == null && Fix.Hypot(o.X - x, o.Z - z) < r + 4) return true;
            return false;
        }

        // ------------------------------------------------------------------ production

        void Factory(Entity f)
        {
            if (f.Rally == null) Give(CommandType.Rally, f, gather.X, gather.Z);
            if (f.Queue.Count > 0 || f.Producing != null) return;
            var eco = game.Eco[team];
            Def pick = null;
            var opts = f.Def.BuildOptions;
            if (Array.IndexOf(opts, builder?.Id) >= 0 && builds > 0) { pick = builder; builds--; }
            else if (Array.IndexOf(opts, advBuilder?.Id) >= 0 && Count(advBuilder) < 1 + (int)level / 2) pick = advBuilder;
            else pick = Fighter(f);
            if (pick == null || eco.Ore < pick.Ore / 4) return;
            Give(CommandType.Produce, f, 0, 0, 0, pick.Id);
        }

        /// An armed unit to produce: anti-air while the enemy flies and we lack it, and
        /// only what can get there when the enemy's base is across water.
        Def Fighter(Entity f)
        {
            int antiAir = 0;
            foreach (var u in army) if (u.Def.Weapon.Targets != Targets.Ground) antiAir++;
            bool wantAir = antiAir < planes * 2;
            var ok = new List<Def>();
            var fallback = new List<Def>();
            foreach (var id in f.Def.BuildOptions)
            {
                var d = Defs.Get(id);
                if (d.Weapon == null) continue;
                bool hitsAir = d.Weapon.Targets != Targets.Ground, hitsGround = d.Weapon.Targets != Targets.Air;
                bool gets = byLand || d.Hover || d.Class == UnitClass.Plane;
                if (wantAir ? hitsAir : hitsGround && gets) ok.Add(d);
                else if (hitsGround) fallback.Add(d);
            }
            if (ok.Count > 0) return level != Difficulty.Easy ? Best(ok) : ok[Rand(ok.Count)];
            // Nothing that reaches the enemy: a few guards for home, no more.
            int guards = 0;
            foreach (var u in army) if (!attacking.Contains(u.Id)) guards++;
            return fallback.Count > 0 && guards < 6 ? fallback[Rand(fallback.Count)] : null;
        }

        /// Picks by worth (not Easy): damage per second times hp per cost, longer reach counting for more.
        Def Best(List<Def> ok)
        {
            var w = new int[ok.Count];
            int sum = 0;
            for (int i = 0; i < ok.Count; i++)
            {
                var d = ok[i];
                var dps = d.Weapon.Damage / Fix.Max(d.Weapon.Reload, Fix.Ratio(1, 10));
                var v = dps * d.Hp / Game.Worth(d) * Fix.Max(d.Weapon.Range, 10) / 20;
                w[i] = v.FloorToInt() * v.FloorToInt() + 1;
                sum += w[i];
            }
            int r = Rand(sum);
            for (int i = 0; i < ok.Count; i++)
                if ((r -= w[i]) < 0) return ok[i];
            return ok[0];
        }

        // ------------------------------------------------------------------ building

        bool Can(Entity b, Def d) => d != null && Array.IndexOf(b.Def.BuildOptions, d.Id) >= 0;

        void Builder(Entity b)
        {
            var eco = game.Eco[team];
            int facs = Count(fac), advs = Count(adv);
            // Tech up early when nothing from the first factory can reach the enemy.
            bool stuck = !byLand && fac != null && !Array.Exists(fac.BuildOptions, id => { var d = Defs.Get(id); return d.Weapon != null && d.Hover; });
            bool tech = game.Tick >= techAt && eco.OreIn > 11 || stuck;
            var front = home + (gather - home) * Fix.Ratio(13, 10);
            if (Can(b, ext) && Count(ext) < maxExtractors && Deposit(b)) return;
            if (Can(b, gen) && (eco.Charge < eco.ChargeMax / 3 || Count(gen) == 0) && Count(gen, true) < 1 + (int)level / 2 && Place(b, gen, home)) return;
            if (Can(b, fac) && Count(fac, true) == 0 && (facs == 0 || facs < maxFactories && eco.OreIn > 4 * facs && eco.Ore > fac.Ore / 2) && Place(b, fac, home)) return;
            if (Can(b, store) && eco.Ore > eco.OreMax * 8 / 10 && Count(store, true) == 0 && Count(store) < 3 && Place(b, store, home)) return;
            if (Can(b, adv) && advs == 0 && tech && facs > 0 && Place(b, adv, home)) return;
            if (Can(b, air) && Count(air) == 0 && (stuck || !byLand || game.Tick >= techAt + 3 * 60 * Game.Hz) && Place(b, air, home)) return;
            if (Can(b, aa) && enemyFlies && Count(aa) < 2 && Place(b, aa, front)) return;
            if (Can(b, nano) && Count(nano) == 0 && Place(b, nano, home)) return;
            if (Can(b, tower) && facs > 0 && Count(tower) < maxTowers && Count(tower, true) == 0 && Place(b, tower, front)) return;
            if (Reclaim(b)) return;
            if (Assist(b)) return;
            // Spare ore: more charge, which beams and building both burn.
            if (Can(b, gen) && eco.Ore > 300 && eco.Charge < eco.ChargeMax * 2 / 3 && Count(gen, true) == 0) Place(b, gen, home);
        }

        /// The nearest free deposit this builder may take: walkers only on our land near home,
        /// hover builders anywhere not close to an enemy base.
        bool Deposit(Entity b)
        {
            var deps = game.Terrain.Deposits;
            int best = -1;
            Fix bd = 0;
            for (int i = 0; i < deps.Count; i++)
            {
                var p = deps[i];
                if (!b.Def.Hover && (!Reach(p.X, p.Z) || p.FlatDist(home) > 34)) continue;
                bool hostile = false;
                for (int s = 0; s < game.Players; s++)
                    hostile |= !game.Allied(s, team) && !game.Defeated[s] && p.FlatDist(game.Terrain.Bases[s]) * 4 < p.FlatDist(home) * 5;
                foreach (var f in foes) hostile |= f.Pos.FlatDist(p) < 35;
                // A deposit lost again and again is left alone for a while.
                hostile |= tries[i] > 1 + game.Tick / (5 * 60 * Game.Hz);
                if (hostile || Planned(p.X, p.Z, 1) || !game.CanPlace(ext.Id, p.X, p.Z)) continue;
                var d = p.FlatDist(b.Pos);
                if (best < 0 || d < bd) { best = i; bd = d; }
            }
            if (best < 0) return false;
            tries[best]++;
            Build(b, ext, deps[best].X, deps[best].Z);
            return true;
        }

        void Build(Entity b, Def d, Fix x, Fix z)
        {
            planned.Add((d, x, z));
            Give(CommandType.Build, b, x, z, 0, d.Id);
        }

        /// A spot on our land around the anchor, clear of deposits and with lanes left between buildings.
        bool Place(Entity b, Def d, FVec3 at)
        {
            int turn = Rand(12);
            for (int ring = 0; ring < 7; ring++)
            {
                Fix r = 8 + ring * 6 + d.Radius;
                for (int k = 0; k < 12; k++)
                {
                    var a = Fix.TwoPi * (2 * (k + turn) + ring % 2) / 24;
                    Fix x = at.X + Fix.Cos(a) * r, z = at.Z + Fix.Sin(a) * r;
                    if (Fix.Abs(x) > 110 || Fix.Abs(z) > 110 || !Reach(x, z) || Planned(x, z, d.Radius + 4) || !Clear(d, x, z)) continue;
                    if (!game.CanPlace(d.Id, x, z)) continue;
                    Build(b, d, x, z);
                    return true;
                }
            }
            return false;
        }

        bool Clear(Def d, Fix x, Fix z)
        {
            foreach (var p in game.Terrain.Deposits)
                if (Fix.Hypot(p.X - x, p.Z - z) < d.Radius + 4) return false;
            foreach (var e in game.Entities)
                if (!e.IsUnit && !e.Dead && Fix.Hypot(e.Pos.X - x, e.Pos.Z - z) < d.Radius + e.Def.Radius + 4) return false;
            return true;
        }

        /// How far from home a builder goes for odd jobs; the commander stays close.
        static Fix Range(Entity b) => b.Def.Commander ? 30 : 50;

        bool Reclaim(Entity b)
        {
            Wreck best = null;
            Fix bd = 0;
            foreach (var w in game.Wrecks)
            {
                if (w.Dead || w.Ore < 15 || w.Pos.FlatDist(home) > Range(b) || !b.Def.Hover && !Reach(w.Pos.X, w.Pos.Z)) continue;
                var d = w.Pos.FlatDist(b.Pos);
                if (best == null || d < bd) { best = w; bd = d; }
            }
            if (best == null) return false;
            Give(CommandType.Reclaim, b, 0, 0, best.Id);
            return true;
        }

        bool Assist(Entity b)
        {
            foreach (var e in mine)
                if (!e.IsUnit && !e.Complete && e.Pos.FlatDist(home) < Range(b) && (b.Def.Hover || Reach(e.Pos.X, e.Pos.Z)))
                {
                    Give(CommandType.Build, b, 0, 0, e.Id);
                    return true;
                }
            return false;
        }

        // ------------------------------------------------------------------ army

        void Army()
        {
            // Guards meet what comes near home or at the commander; farther out they would
            // trickle in one by one against what they can't see, so that is left to the waves.
            var threatened = threat != null;
            if (threatened)
                Give(CommandType.AttackMove, army.FindAll(u => !attacking.Contains(u.Id) && !Heading(u, threat.Pos, 10)), threat.Pos.X, threat.Pos.Z);
            var ready = army.FindAll(u => !attacking.Contains(u.Id) && u.Orders.Count == 0 && (byLand || u.Def.Hover || u.Def.Class == UnitClass.Plane));
            if (!threatened && ready.Count >= need)
            {
                foreach (var u in ready) attacking.Add(u.Id);
                launched = attacking.Count;
                // Each wave bigger than the last, so defences that held one fall to the next.
                need = Math.Min(need + 2, wave * 3);
            }
            // What is left of a beaten wave comes home to join the next one (not on Easy).
            if (level != Difficulty.Easy && attacking.Count > 0 && attacking.Count * 3 < launched)
            {
                Give(CommandType.Move, army.FindAll(u => attacking.Contains(u.Id)), gather.X, gather.Z);
                attacking.Clear();
            }
            // The wave goes for the enemy commander, fighting whatever it meets on the way,
            // and first for enemy forces it can see near it, so it isn't shelled from the side.
            var target = foeCommander.Pos;
            Fix sx = 0, sz = 0, n = 0;
            foreach (var u in army)
                if (attacking.Contains(u.Id)) { sx += u.Pos.X; sz += u.Pos.Z; n += 1; }
            if (n > 0)
            {
                var mid = new FVec3(sx / n, 0, sz / n);
                Fix best = 40;
                foreach (var f in foes)
                    if (f.Pos.FlatDist(mid) < best && f.Def.Class != UnitClass.Plane) { best = f.Pos.FlatDist(mid); target = f.Pos; }
            }
            var go = new List<Entity>();
            var focus = new List<Entity>();
            foreach (var u in army)
            {
                if (!attacking.Contains(u.Id)) continue;
                if (level != Difficulty.Easy && foeCommander.VisibleTo[team] && u.Pos.FlatDist(foeCommander.Pos) < 30)
                {
                    if (u.Orders.Count == 0 || u.Orders[0].Target != foeCommander) focus.Add(u);
                }
                else if (!Heading(u, target, 12)) go.Add(u);
            }
            // A match that drags on: the commander goes with the wave (not on Easy).
            var me = game.Commanders[team];
            if (level != Difficulty.Easy && game.Tick > 20 * 60 * Game.Hz && go.Count > 0 && me.Hp > me.MaxHp * 3 / 4 && !Heading(me, target, 12)) go.Add(me);
            Give(CommandType.AttackMove, go, target.X, target.Z);
            Give(CommandType.Attack, focus, 0, 0, foeCommander.Id);
            // A hurt commander falls back home.
            if (level != Difficulty.Easy && me.Hp < me.MaxHp / 2 && me.Pos.FlatDist(home) > 12 && (me.Orders.Count == 0 || me.Orders[0].Type != OrderType.Move))
                Give(CommandType.Move, me, home.X, home.Z);
        }

        static bool Heading(Entity u, FVec3 p, Fix slack)
            => u.Orders.Count > 0 && u.Orders[0].Type != OrderType.Move && Fix.Hypot(u.Orders[0].X - p.X, u.Orders[0].Z - p.Z) < slack;
    }
}

/*
 * Runs one deterministic match, built from the StartInfo and advanced one tick per Step. A Step
 * applies the given commands, then the computer players' submitted ones, then income and pathing.
 * Each live, finished entity then runs its orders, production, nano work, combat and healing, and
 * shells and separation follow. Dead entities, wrecks and projectiles are removed, the tick
 * counter advances, and fog refreshes every fifth tick. The seats' economies, the entity list and
 * the id map are shared state touched by all these steps. Events hold only the current step's
 * output, and Checksum folds the live state into one number so peers can compare.
 */
using System;
using System.Collections.Generic;

namespace FluxWar.Sim
{
    /// One match: built from the StartInfo alone and stepped 30 times a second with
    /// the players' commands, so every peer and every replay computes the same world.
    public sealed partial class Game
    {
        /// <summary>
        /// Ticks per second; per-second rates and incomes are divided by Hz for each tick.
        /// </summary>
        public const int Hz = 30;
        public static readonly Fix StartOre = 500;
        static readonly Fix StartCharge = 500, BaseStorage = 1000;
        /// <summary>
        /// Fog is rebuilt when Tick is a multiple of 5, so visibility can lag up to five ticks
        /// behind movement.
        /// </summary>
        const int FogEvery = 5;

        public readonly StartInfo Start;
        public readonly Terrain Terrain;
        public readonly int Players;
        /// <summary>
        /// Seats with equal values here are allied.
        /// </summary>
        public readonly int[] Alliance;
        public readonly string[] Factions;
        public readonly bool[] Defeated, HandedOver;
        public readonly Entity[] Commanders;
        public readonly Economy[] Eco;
        public readonly Tally[] Stats;
        public readonly FogGrid Fog;
        public readonly List<Entity> Entities = new List<Entity>();
        public readonly List<Wreck> Wrecks = new List<Wreck>();
        public readonly List<Projectile> Projectiles = new List<Projectile>();
        readonly List<GameEvent> events = new List<GameEvent>();
        public IEnumerable<GameEvent> Events => events;
        /// <summary>
        /// Winner starts at -1.
        /// </summary>
        public int Tick, Winner = -1;
        /// <summary>
        /// For example, tick 45 gives 1.5 seconds.
        /// </summary>
        public Fix Time => Fix.Ratio(Tick, Hz);

        readonly Dictionary<int, Entity> byId = new Dictionary<int, Entity>();   // lookups only
        readonly int sides;   // alliances at the start: a winner needs at least two
        /// <summary>
        /// State of the xorshift generator used by Rand; it is mixed into the checksum.
        /// </summary>
        ulong rng;
        int nextId = 1, nextWreck = 1, nextShot = 1, lastOut = -1;

        public Game(StartInfo start)
        {
            Start = start;
            Players = start.Players;
            // The arrays are cloned, so the match's own copies are separate from the StartInfo's
            // arrays.
            Alliance = (int[])start.Alliance.Clone();
            Factions = (string[])start.Factions.Clone();
            Terrain = new Terrain(start.Seed, start.Map, Players);
            // The low bit is forced on, so the xorshift state is never zero; a zero state would
            // stay zero forever.
            rng = (start.Seed ^ 0x9E3779B97F4A7C15UL) | 1;
            Defeated = new bool[Players];
            HandedOver = new bool[Players];
            Commanders = new Entity[Players];
            Eco = new Economy[Players];
            Stats = new Tally[Players];
            Fog = new FogGrid(Players);
            InitPaths();
            // Fog arrays must exist before the first Add, because Add calls See, which indexes
            // Fog.Visible for every seat.
            InitFog();
            var seen = new List<int>();
            for (int s = 0; s < Players; s++)
            {
                // Collects the distinct alliance values; their count becomes sides.
                if (!seen.Contains(Alliance[s])) seen.Add(Alliance[s]);
                Eco[s] = new Economy { Ore = StartOre, Charge = StartCharge, OreMax = BaseStorage, ChargeMax = BaseStorage };
                Stats[s] = new Tally();
                var b = Terrain.Bases[s];
                var c = Add(CommanderOf(Factions[s]), s, b.X, b.Z, true);
                // The commander faces the map centre at the origin.
                c.Heading = Fix.Atan2(-b.X, -b.Z);
                Commanders[s] = c;
            }
            sides = seen.Count;
            // A first full fog pass, so tick 0 already has visibility and explored cells.
            UpdateFog();
        }

        /// <summary>
        /// Returns the first commander def of the faction, otherwise the first commander def found
        /// at all, and null if there is none.
        /// </summary>
        static Def CommanderOf(string faction)
        {
            Def any = null;
            foreach (var d in Defs.All)
                if (d.Commander)
                {
                    if (d.Faction == faction) return d;
                    any = any ?? d;
                }
            return any;
        }

        /// <summary>
        /// Null or unknown ids give null instead of an exception, so callers can refuse the
        /// command.
        /// </summary>
        static Def Find(string id)
        {
            if (id == null) return null;
            try { return Defs.Get(id); }
            catch (KeyNotFoundException) { return null; }
        }

        /// <summary>
        /// Equal seats count as allied even when out of range, so Allied(-1, -1) is true; any other
        /// negative or out-of-range seat is allied with nobody.
        /// </summary>
        public bool Allied(int a, int b) => a == b || (a >= 0 && b >= 0 && a < Players && b < Players && Alliance[a] == Alliance[b]);

        /// Xp scale: a unit ranks up by dealing damage worth RankAt times its own cost.
        public static Fix Worth(Def d) => Fix.Max(1, d.Ore + d.Charge / 2);

        /// Deterministic 0..n-1 from the game's own generator (part of the checksum).
        int Rand(int n)
        {
            // One xorshift64* step; the state advances on every call, even when n is 0 or 1, so
            // all peers stay in the same sequence.
            rng ^= rng >> 12; rng ^= rng << 25; rng ^= rng >> 27;
            return n <= 1 ? 0 : (int)(((rng * 0x2545F4914F6CDD1DUL) >> 33) % (ulong)n);
        }

        public void HandOver(int seat) { if (seat >= 0 && seat < Players) HandedOver[seat] = true; }

        /// A finished entity (App's showcase).
        public Entity Spawn(string defId, int team, Fix x, Fix z) => Add(Defs.Get(defId), team, x, z, true);

        /// <summary>
        /// Gives each entity the next id. A finished entity starts at full HP; an unfinished one
        /// starts with Built 0 and 1 HP. It registers the entity in the list and the id map and
        /// sets its visibility flags at once.
        /// </summary>
        Entity Add(Def d, int team, Fix x, Fix z, bool complete)
        {
            var e = new Entity
            {
                Id = nextId++, Team = team, Def = d, Complete = complete,
                Built = complete ? Fix.One : Fix.Zero, MaxHp = Fix.Max(1, d.Hp),
                VisibleTo = new bool[Players], SeenBy = new bool[Players], OnRadar = new bool[Players],
            };
            // One HP keeps a fresh construction site from counting as dead before any work is
            // done.
            e.Hp = complete ? e.MaxHp : Fix.One;
            e.Pos = new FVec3(x, GroundY(d, x, z), z);
            e.Prev = e.Pos;
            if (!d.IsUnit)
            {
                // Structures face the map centre, snapped to a quarter turn, as the placement ghost does.
                var q = Fix.Pi / 2;
                // The angle to the centre is rounded to the nearest multiple of a quarter turn.
                e.Heading = (Fix.Atan2(-x, -z) / q).RoundToInt() * q;
                Occupy(e, 1);
            }
            Entities.Add(e);
            byId[e.Id] = e;
            See(e);
            return e;
        }

        Fix GroundY(Def d, Fix x, Fix z)
        {
            // Planes sit FlyHeight above the ground; hovering defs use SurfaceAt, and all others
            // use the ground height.
            if (d.Class == UnitClass.Plane) return Terrain.HeightAt(x, z) + FlyHeight;
            return d.Hover ? Terrain.SurfaceAt(x, z) : Terrain.HeightAt(x, z);
        }

        /// <summary>
        /// Finds the nearest deposit within radius and returns -1 if none; on equal distances the
        /// later index wins, because the test is &lt;=.
        /// </summary>
        public int DepositIndexAt(Fix x, Fix z, Fix radius)
        {
            int best = -1;
            Fix bd = radius;
            for (int i = 0; i < Terrain.Deposits.Count; i++)
            {
                var d = Fix.Hypot(Terrain.Deposits[i].X - x, Terrain.Deposits[i].Z - z);
                if (d <= bd) { bd = d; best = i; }
            }
            return best;
        }

        static readonly Fix MaxBuildSlope = Fix.Ratio(3, 4), Edge = 116;

        /// Inside the map, on ground flat enough and dry, clear of other structures;
        /// a NeedsDeposit structure only on a deposit.
        public bool CanPlace(string defId, Fix x, Fix z)
        {
            var d = Find(defId);
            if (d == null || d.IsUnit) return false;
            var r = d.Radius;
            // For example, a structure of radius 4 must keep both |x| and |z| at 112 or less.
            if (Fix.Abs(x) > Edge - r || Fix.Abs(z) > Edge - r) return false;
            if (d.NeedsDeposit && DepositIndexAt(x, z, 1) < 0) return false;
            // Flatness is tested over 70% of the structure's radius.
            if (!Terrain.Flat(x, z, r * Fix.Ratio(7, 10), MaxBuildSlope)) return false;
            foreach (var o in Entities)
            {
                if (o.Dead || o.IsUnit) continue;
                Fix dx = o.Pos.X - x, dz = o.Pos.Z - z, min = r + o.Def.Radius;
                // Two cheap axis checks come before the Hypot; structures overlap when their
                // centres are closer than the sum of their radii, and units never block placement.
                if (Fix.Abs(dx) < min && Fix.Abs(dz) < min && Fix.Hypot(dx, dz) < min) return false;
            }
            return true;
        }

        // ------------------------------------------------------------------ step

        public void Step(IEnumerable<Command> commands)
        {
            // Events are cleared at the start of a step, so after Step they hold only that step's
            // events.
            events.Clear();
            if (commands != null)
                foreach (var c in commands)
                    if (c != null) Apply(c);
            // Submitted commands run after the step's own commands and are validated by the same
            // Apply.
            foreach (var c in submitted) Apply(c);
            submitted.Clear();
            Income();
            ServePaths();
            Bucket();
            int n = Entities.Count;   // units produced this tick start moving next tick
            for (int i = 0; i < n; i++)
            {
                var e = Entities[i];
                if (e.Dead) continue;
                // Prev is the position before this tick's movement; it is used for Vel at the end
                // of the step.
                e.Prev = e.Pos;
                e.Moved = false;
                e.Stalled = false;
                e.Beam = null;
                // Unfinished entities do nothing until they are complete.
                if (!e.Complete) continue;
                if (e.IsUnit) RunOrders(e);
                if (e.Def.Class == UnitClass.Plane) Cruise(e);
                else if (e.Def.Factory) Produce(e, e.Def.BuildPower, e);
                if (e.Def.Role == Role.NanoTower) Nano(e);
                if (e.Def.Weapon != null) Fight(e);
                Heal(e);
            }
            Shells();
            Bucket();
            Separate();
            // Dead entities leave the id map before the list is compacted; Vel is the displacement
            // over this tick.
            foreach (var e in Entities)
                if (e.Dead) byId.Remove(e.Id);
                else if (e.IsUnit) e.Vel = e.Pos - e.Prev;
            Entities.RemoveAll(e => e.Dead);
            Wrecks.RemoveAll(w => w.Dead);
            Projectiles.RemoveAll(p => p.Dead);
            Tick++;
            // Runs after Tick++, so fog refreshes on ticks 5, 10, 15 and so on.
            if (Tick % FogEvery == 0) UpdateFog();
            Rates();
            Decide();
        }

        readonly List<Command> submitted = new List<Command>();

        /// Orders of computer players, which run on every peer alike: applied at the next Step,
        /// after that step's own commands, and refused the same way.
        public void Submit(Command c) { if (c != null) submitted.Add(c); }

        /// <summary>
        /// The refused seat goes in Size; -2 marks a command that came from no seat.
        /// </summary>
        void Refuse(int team, string why) => events.Add(new GameEvent { Type = EventType.Command, Size = team, Text = why });

        void Emit(EventType t, Entity e) => events.Add(new GameEvent { Type = t, Entity = e, Pos = e.Pos });

        // ------------------------------------------------------------------ commands

        void Apply(Command c)
        {
            int t = c.Team;
            // An out-of-range seat is refused before any other field is read.
            if (t < 0 || t >= Players) { Refuse(-2, "Command from no seat"); return; }
            if (Defeated[t]) { Refuse(t, "You are out of the game"); return; }
            switch (c.Type)
            {
                // These three command types need no units and return before the selection is
                // built.
                case CommandType.Resign: Resign(t); return;
                case CommandType.Tribute: Tribute(t, c); return;
                case CommandType.Ping:
                    events.Add(new GameEvent { Type = EventType.Ping, From = t, Pos = new FVec3(c.X, Terrain.HeightAt(c.X, c.Z), c.Z) });
                    return;
            }
            var all = new List<Entity>();
            if (c.Units != null)
                foreach (var id in c.Units)
                {
                    // Units that died since the order was given are skipped; anyone else's refuse it all.
                    if (!byId.TryGetValue(id, out var e) || e.Dead) continue;
                    // One foreign unit refuses the whole command, and it returns before any order
                    // is given.
                    if (e.Team != t) { Refuse(t, "Those units aren't yours"); return; }
                    if (!all.Contains(e)) all.Add(e);
                }
            // Only mobile units take move, attack and build orders; factories come from the whole
            // selection, structures included.
            var units = all.FindAll(e => e.IsUnit);
            var builders = units.FindAll(e => e.Def.BuildOptions != null);
            var factories = all.FindAll(e => e.Def.Factory);
            switch (c.Type)
            {
                case CommandType.Move:
                case CommandType.AttackMove:
                    Formation(units, c);
                    break;
                case CommandType.Attack:
                {
                    if (!byId.TryGetValue(c.Target, out var target) || target.Dead) { Refuse(t, "Nothing to attack there"); return; }
                    if (Allied(target.Team, t)) { Refuse(t, "Allies can't be attacked"); return; }
                    // Without Queue, each unit's existing orders are replaced; with it, the attack
                    // is appended.
                    foreach (var u in units) Give(u, new Order { Type = OrderType.Attack, Target = target, X = target.Pos.X, Z = target.Pos.Z }, c.Queue);
                    break;
                }
                case CommandType.Build:
                    Build(t, c, builders);
                    break;
                case CommandType.Reclaim:
                {
                    var w = Wrecks.Find(x => x.Id == c.Target && !x.Dead);
                    if (w == null) { Refuse(t, "Nothing to reclaim there"); return; }
                    if (builders.Count == 0) { Refuse(t, "Only builders reclaim"); return; }
                    foreach (var u in builders) Give(u, new Order { Type = OrderType.Reclaim, Wreck = w, X = w.Pos.X, Z = w.Pos.Z }, c.Queue);
                    break;
                }
                case CommandType.Stop:
                    // Stop also forgets the current foe, not just the orders and path.
                    foreach (var e in all) { e.Orders.Clear(); Halt(e); e.Foe = null; }
                    break;
                case CommandType.Rally:
                    foreach (var f in factories) f.Rally = new FVec3(c.X, Terrain.HeightAt(c.X, c.Z), c.Z);
                    break;
                case CommandType.SetRepeat:
                    // Any nonzero Target turns repeat on.
                    foreach (var f in factories) f.Repeat = c.Target != 0;
                    break;
                case CommandType.Produce:
                {
                    var able = factories.FindAll(f => f.Complete && Array.IndexOf(f.Def.BuildOptions, c.DefId) >= 0);
                    if (able.Count == 0 || Find(c.DefId) == null) { Refuse(t, "That can't be produced here"); return; }
                    // Each one goes to the factory with the least work waiting.
                    for (int k = Math.Max(1, Math.Min(c.Count, 50)); k > 0; k--)
                    {
                        // Count is clamped to 1..50. Ties go to the earlier factory: with loads
                        // A=0 and B=2 and three items, all three go to A, because A never becomes
                        // strictly heavier than B.
                        var best = able[0];
                        foreach (var f in able) if (Load(f) < Load(best)) best = f;
                        best.Queue.Add(c.DefId);
                    }
                    break;
                }
                case CommandType.CancelQueue:
                    foreach (var f in factories)
                    {
                        // Only one item is cancelled per command. Each factory is checked in turn,
                        // first for a queued copy, taking the last one, and then for what it is
                        // producing.
                        int i = f.Queue.LastIndexOf(c.DefId);
                        if (i >= 0) { f.Queue.RemoveAt(i); break; }
                        if (f.Producing != null && f.Producing.DefId == c.DefId)
                        {
                            // What was drawn for it comes back.
                            var d = Defs.Get(c.DefId);
                            // The refund is the progress fraction of the full cost, and it is
                            // capped by free storage like any gain.
                            Gain(t, d.Ore * f.Producing.Progress, d.Charge * f.Producing.Progress, false);
                            f.Producing = null;
                            break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Counts queued items plus the one in production.
        /// </summary>
        static int Load(Entity f) => f.Queue.Count + (f.Producing != null ? 1 : 0);

        void Give(Entity e, Order o, bool queue)
        {
            // A new order without Queue wipes the old orders and the path.
            if (!queue) { e.Orders.Clear(); Halt(e); }
            e.Orders.Add(o);
        }

        /// A group's move spreads into a square around the point so they don't fight over it.
        void Formation(List<Entity> units, Command c)
        {
            // cols is the smallest number whose square covers the group. For 5 units, cols = 3 and
            // rows = 2, and gap is the largest diameter plus 1. The x offsets are -gap, 0 and
            // +gap, and the z offsets are -gap/2 and +gap/2.
            int cols = 1;
            while (cols * cols < units.Count) cols++;
            Fix gap = 0;
            foreach (var u in units) gap = Fix.Max(gap, u.Def.Radius * 2 + 1);
            var type = c.Type == CommandType.AttackMove ? OrderType.AttackMove : OrderType.Move;
            int rows = (units.Count + cols - 1) / cols;
            for (int i = 0; i < units.Count; i++)
            {
                Fix ox = gap * (2 * (i % cols) - (cols - 1)) / 2, oz = gap * (2 * (i / cols) - (rows - 1)) / 2;
                Give(units[i], new Order { Type = type, X = c.X + ox, Z = c.Z + oz }, c.Queue);
            }
        }

        /// <summary>
        /// A null DefId means assist: the Target must be this seat's own unfinished, living
        /// structure.
        /// </summary>
        void Build(int t, Command c, List<Entity> builders)
        {
            if (c.DefId == null)
            {
                // Assist: help finish a structure of our own.
                if (!byId.TryGetValue(c.Target, out var site) || site.Dead || site.Team != t || site.Complete || site.IsUnit)
                { Refuse(t, "Nothing to help build there"); return; }
                if (builders.Count == 0) { Refuse(t, "Only builders can help build"); return; }
                foreach (var u in builders)
                    Give(u, new Order { Type = OrderType.Build, DefId = site.Def.Id, X = site.Pos.X, Z = site.Pos.Z, Target = site, Site = site }, c.Queue);
                return;
            }
            var d = Find(c.DefId);
            // Only builders that list the def take the order; the rest of the selection is left
            // alone.
            var able = builders.FindAll(u => Array.IndexOf(u.Def.BuildOptions, c.DefId) >= 0);
            if (d == null || able.Count == 0) { Refuse(t, (d != null ? d.Name : "That") + " can't be built by these units"); return; }
            // Placement is checked here and again when a builder arrives, because the ground may
            // be taken in between.
            if (!CanPlace(c.DefId, c.X, c.Z)) { Refuse(t, d.NeedsDeposit ? d.Name + " must go on a free ore deposit" : "Can't build there"); return; }
            foreach (var u in able) Give(u, new Order { Type = OrderType.Build, DefId = c.DefId, X = c.X, Z = c.Z }, c.Queue);
        }

        // ------------------------------------------------------------------ orders

        void Next(Entity e)
        {
            // Pops the current order and drops its path, so the next order starts fresh.
            if (e.Orders.Count > 0) e.Orders.RemoveAt(0);
            Halt(e);
        }

        /// Drops the way to the old goal; the next move looks for its own.
        static void Halt(Entity e)
        {
            e.Path.Clear();
            e.WantPath = e.Partial = false;
            e.Stuck = 0;
        }

        /// <summary>
        /// Builders without a BuildRange use a reach of 5.
        /// </summary>
        Fix Reach(Entity e) => e.Def.BuildRange > 0 ? e.Def.BuildRange : 5;

        void RunOrders(Entity e)
        {
            if (e.Orders.Count == 0) return;
            // Only the front order runs each tick; when MoveTo returns true, the order is treated
            // as done.
            var o = e.Orders[0];
            switch (o.Type)
            {
                case OrderType.Move:
                    if (MoveTo(e, o.X, o.Z, Fix.Max(1, e.Def.Radius), true)) Next(e);
                    break;
                case OrderType.AttackMove:
                    // Ground units hold position while their foe is alive, in range and not
                    // blocked; planes instead keep flying at the foe.
                    if (e.Foe != null && !e.Foe.Dead && InRange(e, e.Foe) && !e.Blocked && e.Def.Class != UnitClass.Plane) break;   // hold and fight
                    if (e.Foe != null && !e.Foe.Dead && e.Def.Class == UnitClass.Plane) { MoveTo(e, e.Foe.Pos.X, e.Foe.Pos.Z, 0, false); break; }
                    if (MoveTo(e, o.X, o.Z, Fix.Max(1, e.Def.Radius), true)) Next(e);
                    break;
                case OrderType.Attack:
                {
                    var t = o.Target;
                    // The attack is dropped when the target is gone or now allied, or when this
                    // unit's weapon can't hit it.
                    if (t == null || t.Dead || Allied(t.Team, e.Team) || (e.Def.Weapon != null && !CanTarget(e.Def.Weapon, t))) { Next(e); break; }
                    // The order's coordinates track the moving target, so the checksum follows it
                    // too.
                    o.X = t.Pos.X; o.Z = t.Pos.Z;
                    // Unarmed units only close to within the target's radius plus 4.
                    if (e.Def.Weapon == null) { if (MoveTo(e, t.Pos.X, t.Pos.Z, t.Def.Radius + 4, false)) Next(e); break; }
                    // In range, a ground unit stands still; its firing happens in Fight, later in
                    // the same tick.
                    if (e.Def.Class != UnitClass.Plane && InRange(e, t) && !e.Blocked) { e.Path.Clear(); break; }
                    MoveTo(e, t.Pos.X, t.Pos.Z, e.Def.Class == UnitClass.Plane ? 0 : t.Def.Radius, false);
                    break;
                }
                case OrderType.Build:
                    Construct(e, o);
                    break;
                case OrderType.Reclaim:
                {
                    var w = o.Wreck;
                    if (w == null || w.Dead) { Next(e); break; }
                    if (!MoveTo(e, w.Pos.X, w.Pos.Z, Reach(e) + w.Radius, false)) break;
                    e.Beam = w.Pos;
                    // Only what the seat can store: a full store pauses reclaiming rather than wasting ore.
                    var amt = Fix.Min(Fix.Min(w.Ore, e.Def.BuildPower * ReclaimRate / Hz), Fix.Max(0, Eco[e.Team].OreMax - Eco[e.Team].Ore));
                    w.Ore -= amt;
                    Gain(e.Team, amt, 0, true);
                    if (w.Ore <= 0)
                    {
                        w.Dead = true;
                        Emit(EventType.Reclaim, e);
                        Next(e);
                    }
                    break;
                }
                default:
                    Next(e);
                    break;
            }
        }

        /// Ore per second a builder of BuildPower 1 takes from a wreck.
        static readonly Fix ReclaimRate = 5;

        void Construct(Entity e, Order o)
        {
            var d = Defs.Get(o.DefId);
            var reach = Reach(e) + d.Radius;
            // Without a site, the builder first walks to the spot and only then places the
            // structure.
            if (o.Site == null)
            {
                if (!MoveTo(e, o.X, o.Z, reach, false)) return;
                if (!CanPlace(o.DefId, o.X, o.Z))
                {
                    // Another builder of ours may have started the very same structure here.
                    var same = Entities.Find(x => !x.Dead && x.Team == e.Team && x.Def == d && !x.Complete && x.Pos.X == o.X && x.Pos.Z == o.Z);
                    if (same == null) { Refuse(e.Team, "Can't build there"); Next(e); return; }
                    o.Site = same;
                }
                else o.Site = Add(d, e.Team, o.X, o.Z, false);
            }
            var s = o.Site;
            if (s.Dead || s.Complete) { Next(e); return; }
            if (!MoveTo(e, s.Pos.X, s.Pos.Z, reach, false)) return;
            TurnToward(e, s.Pos.X - e.Pos.X, s.Pos.Z - e.Pos.Z);
            Work(e, s, e.Def.BuildPower);
        }

        /// Feeds a structure the work of one builder for one tick, drawing its cost as it goes.
        void Work(Entity worker, Entity s, Fix power)
        {
            worker.Beam = s.Pos;
            var d = s.Def;
            // w is the share of the def's Work done this tick, capped at what remains. Power 10 on
            // Work 300 gives 1/900 a tick, which takes 30 seconds. Work below 1 is treated as 1.
            var w = Fix.Min(power / Fix.Max(d.Work, Fix.One) / Hz, Fix.One - s.Built);
            var f = Draw(worker.Team, w, d);
            // Stalled is set when the stock could not pay for the full share this tick.
            worker.Stalled = f < Fix.One;
            s.Built += w * f;
            // HP rises in step with the part actually built, starting from the 1 HP set at
            // creation.
            s.Hp = Fix.Min(s.MaxHp, s.Hp + s.MaxHp * w * f);
            if (s.Built < Fix.One) return;
            s.Built = Fix.One;
            s.Complete = true;
            Stats[s.Team].StructuresBuilt++;
            Emit(EventType.Built, s);
        }

        /// <summary>
        /// The worker is the factory itself or a nano tower helping it; several workers on one
        /// factory each add progress in the same tick.
        /// </summary>
        void Produce(Entity f, Fix power, Entity worker)
        {
            if (f.Producing == null && f.Queue.Count > 0)
            {
                f.Producing = new Production { DefId = f.Queue[0] };
                f.Queue.RemoveAt(0);
            }
            if (f.Producing == null) return;
            var d = Defs.Get(f.Producing.DefId);
            var w = Fix.Min(power / Fix.Max(d.Work, Fix.One) / Hz, Fix.One - f.Producing.Progress);
            var k = Draw(f.Team, w, d);
            worker.Stalled = k < Fix.One;
            var fwd = Forward(f.Heading);
            // The door lies ahead of the factory's heading, clear of both radii by 1.
            var door = f.Pos + fwd * (f.Def.Radius + d.Radius + 1);
            worker.Beam = worker == f ? door : f.Pos;
            f.Producing.Progress += w * k;
            if (f.Producing.Progress < Fix.One) return;
            // The new unit is appended beyond the count taken at the start of Step's loop, so it
            // first acts next tick.
            var u = Add(d, f.Team, door.X, door.Z, true);
            u.Heading = f.Heading;
            Stats[f.Team].UnitsMade++;
            Emit(EventType.Produced, u);
            // Repeat puts the finished type back at the end of the queue.
            if (f.Repeat) f.Queue.Add(d.Id);
            f.Producing = null;
            // Without a rally point, the unit walks 6 further out from the door.
            var to = f.Rally ?? door + fwd * 6;
            u.Orders.Add(new Order { Type = OrderType.Move, X = to.X, Z = to.Z });
        }

        /// Nano towers build, speed up factories and repair (free) within BuildRange.
        void Nano(Entity n)
        {
            Entity site = null, fac = null, hurt = null;
            var r = n.Def.BuildRange;
            // Candidates come from a wider search of r + 8; the exact test below includes the
            // other entity's radius. Only the first site, busy factory and damaged entity found
            // are kept.
            foreach (var o in Near(n.Pos.X, n.Pos.Z, r + 8, scratch))
            {
                if (o == n || o.Team != n.Team || Fix.Hypot(o.Pos.X - n.Pos.X, o.Pos.Z - n.Pos.Z) > r + o.Def.Radius) continue;
                if (!o.Complete) site = site ?? o;
                else if (o.Def.Factory && o.Producing != null) fac = fac ?? o;
                else if (o.Hp < o.MaxHp) hurt = hurt ?? o;
            }
            // Building comes first, then speeding up a factory, then repair.
            if (site != null) Work(n, site, n.Def.BuildPower);
            else if (fac != null) Produce(fac, n.Def.BuildPower, n);
            else if (hurt != null)
            {
                n.Beam = hurt.Pos;
                // Repair draws nothing from the stock; each second it restores BuildPower / Work
                // of the target's MaxHp.
                hurt.Hp = Fix.Min(hurt.MaxHp, hurt.Hp + hurt.MaxHp * n.Def.BuildPower / Fix.Max(hurt.Def.Work, Fix.One) / Hz);
                // The repair event fires about once a second per tower, offset by Id so towers
                // don't all report on the same tick.
                if ((Tick + n.Id) % Hz == 0) Emit(EventType.Repair, hurt);
            }
        }

        // ------------------------------------------------------------------ economy

        /// Takes the cost of w (a fraction of the def's Work) from the seat; returns the share (0..1)
        /// the stock could pay for, so running dry slows the work instead of stopping the world.
        Fix Draw(int team, Fix w, Def d)
        {
            var eco = Eco[team];
            // Ore and charge are scaled by the same factor f, the smaller share either stock can
            // pay. Needing 2 ore with 1 in stock gives f = 0.5. A negative stock clamps f to 0.
            Fix ore = w * d.Ore, charge = w * d.Charge, f = Fix.One;
            if (ore > eco.Ore) f = Fix.Min(f, eco.Ore / ore);
            if (charge > eco.Charge) f = Fix.Min(f, eco.Charge / charge);
            if (f < 0) f = 0;
            ore *= f; charge *= f;
            eco.Ore -= ore; eco.Charge -= charge;
            // The lower-case totals collect this tick's flow; Rates turns them into per-second
            // figures and resets them.
            eco.oreOut += ore; eco.chargeOut += charge;
            Stats[team].OreSpent += ore;
            Stats[team].ChargeSpent += charge;
            return f;
        }

        /// Adds to a seat's stock up to its storage; mined = counts as income.
        void Gain(int team, Fix ore, Fix charge, bool mined)
        {
            var eco = Eco[team];
            // Amounts above free space are dropped, and negative amounts become 0; stock already
            // above the cap is not trimmed.
            ore = Fix.Max(0, Fix.Min(ore, eco.OreMax - eco.Ore));
            charge = Fix.Max(0, Fix.Min(charge, eco.ChargeMax - eco.Charge));
            eco.Ore += ore;
            eco.Charge += charge;
            if (!mined) return;
            eco.oreIn += ore; eco.chargeIn += charge;
            Stats[team].OreGained += ore;
            Stats[team].ChargeGained += charge;
        }

        void Income()
        {
            // Storage holds ore and charge alike.
            var storage = new Fix[Players];
            foreach (var e in Entities)
                if (!e.Dead && e.Complete && e.Def.Storage > 0) storage[e.Team] += e.Def.Storage;
            // Caps are recomputed every tick before income, so finished or lost storage changes
            // both caps at once.
            for (int s = 0; s < Players; s++) Eco[s].OreMax = Eco[s].ChargeMax = BaseStorage + storage[s];
            foreach (var e in Entities)
                if (!e.Dead && e.Complete && (e.Def.OreIncome > 0 || e.Def.ChargeIncome > 0))
                    Gain(e.Team, e.Def.OreIncome / Hz, e.Def.ChargeIncome / Hz, true);
        }

        // Per-second rates, smoothed over about half a second.
        void Rates()
        {
            foreach (var eco in Eco)
            {
                // An exponential average with weight 1/16: a steady 1 ore per tick aims at 30 a
                // second, and the first tick moves the rate from 0 to 1.875.
                eco.OreIn += (eco.oreIn * Hz - eco.OreIn) / 16;
                eco.OreOut += (eco.oreOut * Hz - eco.OreOut) / 16;
                eco.ChargeIn += (eco.chargeIn * Hz - eco.ChargeIn) / 16;
                eco.ChargeOut += (eco.chargeOut * Hz - eco.ChargeOut) / 16;
                eco.oreIn = eco.oreOut = eco.chargeIn = eco.chargeOut = 0;
            }
        }

        void Tribute(int t, Command c)
        {
            int to = c.Target;
            // Tribute is refused to oneself, to seats that are not allies and to defeated seats.
            if (to < 0 || to >= Players || to == t || !Allied(t, to) || Defeated[to]) { Refuse(t, "Tribute goes to allies still in the game"); return; }
            Economy a = Eco[t], b = Eco[to];
            // No more than the sender has, nor than the ally can store.
            Fix ore = Fix.Max(0, Fix.Min(Fix.Min(c.X, a.Ore), b.OreMax - b.Ore));
            Fix charge = Fix.Max(0, Fix.Min(Fix.Min(c.Z, a.Charge), b.ChargeMax - b.Charge));
            if (ore <= 0 && charge <= 0) { Refuse(t, "Nothing to send"); return; }
            a.Ore -= ore; a.Charge -= charge;
            b.Ore += ore; b.Charge += charge;
            // The event's Pos carries the amounts that were actually sent, not positions.
            events.Add(new GameEvent { Type = EventType.Tribute, From = t, Recipient = to, Pos = new FVec3(ore, 0, charge) });
        }

        // ------------------------------------------------------------------ checksum

        ulong hash;

        void Mix(long v)
        {
            // Multiplies by the FNV prime and then folds the high bits down; the result depends on
            // the order of the values.
            hash = (hash ^ (ulong)v) * 0x100000001B3UL;
            hash ^= hash >> 29;
        }

        void Mix(FVec3 v) { Mix(v.X.Raw); Mix(v.Y.Raw); Mix(v.Z.Raw); }

        /// Everything that matters to the match, so two peers that drifted apart differ.
        public ulong Checksum()
        {
            // Starts from the FNV offset basis, so each call hashes the current state from
            // scratch.
            hash = 0xCBF29CE484222325UL;
            Mix(Tick); Mix((long)rng); Mix(Winner); Mix(Entities.Count);
            for (int s = 0; s < Players; s++)
            {
                var eco = Eco[s];
                Mix(eco.Ore.Raw); Mix(eco.Charge.Raw); Mix(eco.OreMax.Raw);
                Mix(Defeated[s] ? 1 : 0); Mix(HandedOver[s] ? 1 : 0);
            }
            foreach (var e in Entities)
            {
                Mix(e.Id); Mix(e.Team); Mix(e.Pos); Mix(e.Heading.Raw); Mix(e.Hp.Raw); Mix(e.Built.Raw); Mix(e.Xp.Raw);
                Mix(e.Orders.Count); Mix(e.Queue.Count); Mix(e.Cooldown.Raw);
                // Only each order's type and coordinates are hashed, not its target references.
                foreach (var o in e.Orders) { Mix((int)o.Type); Mix(o.X.Raw); Mix(o.Z.Raw); }
                if (e.Producing != null) Mix(e.Producing.Progress.Raw);
            }
            foreach (var w in Wrecks) { Mix(w.Id); Mix(w.Ore.Raw); }
            foreach (var p in Projectiles) { Mix(p.Id); Mix(p.Pos); }
            return hash;
        }
    }
}

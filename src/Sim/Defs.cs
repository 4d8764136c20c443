/*
 * Builds the catalogue of every faction and def once, in the static constructor, through a fixed
 * sequence of Side and Add calls. Side records a faction and sets the current faction id. Each
 * later Add stamps that id onto its def, so every Add must follow the Side of its own faction. Add
 * fills a Def, appends it to the ordered list that All exposes and indexes it by id for Get. Build
 * lists hold plain id strings that are not resolved here, so a factory can list a def added
 * further down.
 */
using System.Collections.Generic;

namespace FluxWar.Sim
{
    /// Every unit and structure of both factions. Stats assume a seat starts with ~500 ore,
    /// ~500 charge and ~1000 storage; Work / BuildPower is the seconds one builder or factory takes.
    /// A HealWunder heals allies within its BuildRange at BuildPower hp per second.
    public static class Defs
    {
        public static readonly Dictionary<string, Faction> Factions = new Dictionary<string, Faction>();
        public static readonly List<Faction> FactionList = new List<Faction>();
        /// <summary>
        /// all keeps the order of the Add calls, and byId points at the same Def objects.
        /// </summary>
        static readonly List<Def> all = new List<Def>();
        static readonly Dictionary<string, Def> byId = new Dictionary<string, Def>();
        /// <summary>
        /// Faction id of the latest Side call. Static field initializers run before the static
        /// constructor body, so these collections exist before the first Side or Add.
        /// </summary>
        static string fac;

        public static IEnumerable<Def> All => all;

        public static Def Get(string id)
        {
            // The null check comes first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key, so null and unknown ids both raise
            // KeyNotFoundException.
            if (id == null || !byId.TryGetValue(id, out var d)) throw new KeyNotFoundException("No def named '" + id + "'");
            return d;
        }

        /// <summary>
        /// Short aliases keep each Add line readable; S is also what Add tests to decide Kind.
        /// </summary>
        const UnitClass Leg = UnitClass.Leg, Veh = UnitClass.Vehicle, Air = UnitClass.Plane, S = UnitClass.Structure;
        const Targets Gnd = Targets.Ground, AA = Targets.Air, Both = Targets.All;
        const int Orange = 0xFFB040, Shell = 0xFFE0A0, Smoke = 0xE8E8E8, Cyan = 0x7FE8FF, Violet = 0xC080FF;

        /// <summary>
        /// Exact tenths through Fix.Ratio, truncated toward zero: T(25) is (25&lt;&lt;16)/10 =
        /// 163840 raw, exactly 2.5, while T(13) is 851968/10 = 85196 raw, just under 1.3 because
        /// the .8 is dropped.
        /// </summary>
        static Fix T(int tenths) => Fix.Ratio(tenths, 10);

        /// <summary>
        /// Ordinary weapon. Charge defaults to zero, so only a caller that passes it, such as the
        /// lumen's bomb with 20, costs charge per shot; Beam is left unset.
        /// </summary>
        static WeaponDef W(Arc arc, Targets t, Fix range, Fix damage, Fix reload, Fix splash, Fix size, int color, Fix charge = default)
            => new WeaponDef { Arc = arc, Targets = t, Range = range, Damage = damage, Reload = reload, Splash = splash, Size = size, Color = color, ChargePerShot = charge };

        // Instant hit along the line of sight, paid for in charge.
        static WeaponDef Beam(Targets t, Fix range, Fix damage, Fix reload, Fix charge, Fix size)
            => new WeaponDef { Arc = Arc.Direct, Targets = t, Range = range, Damage = damage, Reload = reload, Size = size, Color = Cyan, ChargePerShot = charge, Beam = true };

        /// <summary>
        /// Must run before the Adds of its faction, because it swaps fac; the traits are stored as
        /// the given array.
        /// </summary>
        static void Side(string id, string name, string tagline, params string[] traits)
        {
            fac = id;
            var f = new Faction { Id = id, Name = name, Tagline = tagline, Traits = traits };
            Factions[id] = f;
            FactionList.Add(f);
        }

        /// <summary>
        /// Positional order is hp, ore, charge, work, speed, radius, height, sight, hotkey and
        /// description, and the rest go by name. Plain ints convert to Fix implicitly, so speed 5
        /// is 5.0 while T(55) is 5.5.
        /// </summary>
        static void Add(string id, string name, UnitClass cls, int hp, int ore, int charge, int work, Fix speed, Fix r, Fix h, Fix sight,
            string key, string desc, WeaponDef w = null, string[] build = null, Role role = Role.None, Fix power = default, Fix reach = default,
            bool factory = false, bool hover = false, bool commander = false, bool deposit = false, Fix radar = default, Fix oreIn = default,
            Fix chargeIn = default, Fix storage = default, Fix regen = default, Fix blast = default, Fix blastR = default)
        {
            // Kind is derived rather than passed: only class S yields Kind.Structure, so Kind and
            // Class agree for every def made here.
            var d = new Def
            {
                Id = id, Name = name, Desc = desc, Faction = fac, Hotkey = key, Class = cls, Role = role,
                Kind = cls == S ? Kind.Structure : Kind.Unit, Commander = commander, Factory = factory, Hover = hover, NeedsDeposit = deposit,
                BuildOptions = build, Weapon = w, Hp = hp, Ore = ore, Charge = charge, Work = work, Speed = speed, Radius = r, Height = h,
                Sight = sight, BuildPower = power, BuildRange = reach, RadarRange = radar, OreIncome = oreIn, ChargeIncome = chargeIn,
                Storage = storage, Regen = regen, BlastDamage = blast, BlastRadius = blastR,
            };
            all.Add(d);
            // Dictionary.Add throws on a repeated id, which inside the static constructor surfaces
            // as a TypeInitializationException on the first use of Defs, so every id must be
            // unique across both factions.
            byId.Add(id, d);
        }

        /// <summary>
        /// build is a plain string[] parameter rather than params, so L supplies the array in short
        /// form.
        /// </summary>
        static string[] L(params string[] ids) => ids;

        /// <summary>
        /// Runs once, before Defs is first touched; the calls below make up the whole catalogue,
        /// and their order is the order All yields.
        /// </summary>
        static Defs()
        {
            Side("iron", "Ironworks", "Steel walkers, tracked guns and heavy shells.",
                "Tough hulls: more armour for the ore", "Arcing artillery and homing missiles",
                "Kite copters carry radar over the front", "Cranes build and repair from a distance");
            // Units
            Add("architect", "Architect", Leg, 3000, 1000, 500, 500, T(25), T(13), T(35), 28, null,
                "Your commander. Builds your base and fights with a heavy cannon. Lose it and you are out.",
                W(Arc.Direct, Gnd, 20, 50, 1, 1, T(5), Orange), L("extractor", "generator", "foundry", "bastion", "dish"),
                power: 5, reach: 8, commander: true, oreIn: 1, chargeIn: 3, regen: 5, blast: 800, blastR: 12);
            // The drone repeats extractor, generator and foundry from the commander's list and
            // adds capacitor and walkeryard. At the foundry's power 2, its work of 32 takes 16
            // seconds.
            Add("drone", "Drone", Veh, 300, 70, 30, 32, 5, 1, T(19), 22, "Z",
                "Hovering builder. Sets up economy and factories, and crosses water.",
                build: L("extractor", "generator", "foundry", "capacitor", "walkeryard"), power: 4, reach: 7, hover: true);
            Add("skitter", "Skitter", Leg, 180, 45, 10, 16, 7, T(8), T(12), 24, "X",
                "Cheap, fast walker with a light gun. Good for raiding and scouting.",
                W(Arc.Direct, Gnd, 14, 12, T(5), 0, T(3), Orange));
            // 750 hp for 140 ore, about 5.4 hp per ore, against the skitter's 180 for 45, which is
            // 4.
            Add("warden", "Warden", Veh, 750, 140, 30, 50, 4, T(14), T(15), 24, "B",
                "Tracked battle tank. The backbone of an army.",
                W(Arc.Direct, Gnd, 18, 70, T(18), 1, T(6), Orange));
            // Arc.High with range 42, more than twice the warden's 18, and splash 4 where the
            // warden has 1.
            Add("lobber", "Lobber", Veh, 380, 170, 40, 60, T(35), T(13), T(18), 22, "C",
                "Artillery truck. Lobs shells over hills at long range; weak up close.",
                W(Arc.High, Gnd, 42, 110, 4, 4, T(8), Shell));
            // Structures
            Add("extractor", "Extractor", S, 400, 60, 20, 40, 0, T(22), T(26), 14, "Z",
                "Pumps ore out of a deposit.", role: Role.MetalExtractor, deposit: true, oreIn: T(15));
            // Costs no charge and yields 4 charge income; at the architect's power 5, its work of
            // 35 takes 7 seconds.
            Add("generator", "Generator", S, 300, 50, 0, 35, 0, T(21), 1, 14, "X",
                "Solar field that makes charge.", role: Role.EnergyReceiver, chargeIn: 4);
            // Same storage of 1000 as the Lattice cell, but the capacitor also carries blast 200
            // over radius 6.
            Add("capacitor", "Capacitor", S, 500, 80, 40, 40, 0, T(18), T(27), 14, "C",
                "Stores ore and charge, so income isn't wasted.", role: Role.Depot, storage: 1000, blast: 200, blastR: 6);
            // Work 150 at the architect's power 5 is 30 seconds. The rattler in its build list is
            // added further down among the advanced units.
            Add("foundry", "Foundry", S, 2400, 250, 150, 150, 0, 5, T(43), 20, "B",
                "Factory for drones, walkers and vehicles.",
                build: L("drone", "skitter", "warden", "lobber", "rattler"), factory: true, power: 2);
            Add("bastion", "Bastion", S, 1800, 160, 60, 70, 0, T(19), T(28), 26, "C",
                "Gun tower with twin cannons. Holds a chokepoint.",
                W(Arc.Direct, Gnd, 24, 40, 1, 1, T(5), Orange), role: Role.Barracks);
            // Has power 6 and reach 18 but no weapon and no build list; its reach is over twice
            // the architect's 8.
            Add("crane", "Crane", S, 600, 120, 80, 60, 0, T(16), T(36), 18, "B",
                "Nano crane. Builds, repairs and speeds up factories within its reach, for free.",
                role: Role.NanoTower, power: 6, reach: 18);
            Add("dish", "Dish", S, 300, 70, 60, 40, 0, T(12), T(46), 24, "V",
                "Radar dish. Enemies in range show up as blips.", role: Role.Radar, radar: 70);
            // Advanced units
            Add("rigger", "Rigger", Leg, 900, 180, 100, 70, 3, T(7), 2, 24, "Z",
                "Heavy builder walker. Raises advanced structures and defences quickly.",
                build: L("airstrip", "skyguard", "crane", "bastion", "dish"), power: 8, reach: 9);
            Add("flakker", "Flakker", Leg, 450, 130, 60, 45, 4, T(7), T(19), 26, "X",
                "Walker with twin launchers that fire homing missiles at aircraft.",
                W(Arc.Missile, AA, 32, 40, T(12), 0, T(4), Smoke));
            Add("brute", "Brute", Leg, 2400, 420, 150, 140, T(25), T(14), T(26), 24, "B",
                "Huge walker with a heavy cannon deck. Slow and very hard to kill.",
                W(Arc.Direct, Gnd, 22, 160, T(25), 2, T(9), Orange));
            // Targets.All: the only def in either faction whose weapon covers both ground and air.
            Add("rattler", "Rattler", Veh, 260, 70, 10, 20, 9, T(9), T(12), 24, "V",
                "Fast truck with a gun that also hits aircraft.",
                W(Arc.Direct, Both, 15, 10, T(4), 0, T(3), Orange));
            // An air unit with Role.Radar and radar 50, so radar comes from a unit as well as from
            // the dish.
            Add("kite", "Kite", Air, 350, 150, 100, 50, 9, T(12), T(6), 32, "Z",
                "Rotorcraft that carries radar over the front, with a light gun.",
                W(Arc.Direct, Gnd, 14, 14, T(6), 0, T(3), Orange), role: Role.Radar, radar: 50);
            Add("talon", "Talon", Air, 300, 120, 80, 40, 14, 1, T(6), 30, "X",
                "Fast fighter that hunts aircraft with homing missiles.",
                W(Arc.Missile, AA, 20, 50, T(15), 0, T(4), Smoke));
            // Arc.Bomb with a range of only 5, and splash 5.
            Add("anvil", "Anvil", Air, 900, 300, 200, 100, 8, T(16), T(6), 26, "B",
                "Heavy bomber. Fly it over the target to drop its load.",
                W(Arc.Bomb, Gnd, 5, 250, 3, 5, 1, Orange));
            // Advanced structures
            Add("walkeryard", "Walker Yard", S, 2600, 350, 250, 220, 0, T(43), T(39), 20, "V",
                "Advanced factory for heavy walkers and the rigger.",
                build: L("rigger", "flakker", "brute"), factory: true, power: 3);
            // The airstrip and the Lattice spire are the only factories whose lists hold Plane
            // defs.
            Add("airstrip", "Airstrip", S, 2000, 400, 300, 240, 0, T(53), 4, 24, "Z",
                "Factory for aircraft.", build: L("kite", "talon", "anvil"), factory: true, power: 3);
            Add("skyguard", "Skyguard", S, 900, 120, 80, 55, 0, T(16), T(33), 28, "X",
                "Anti-air tower that fires homing missiles.", W(Arc.Missile, AA, 34, 45, T(15), 0, T(4), Smoke));

            // Swaps fac, so every Add below belongs to "lattice".
            Side("lattice", "Lattice", "Living crystal that hovers, heals and burns charge.",
                "Beams hit at once but spend charge", "Hover craft cross water",
                "Crystal regrows: most units repair themselves", "Wisps mend allies around them");
            // Units
            Add("prime", "Prime", Leg, 2800, 1000, 500, 500, T(28), T(12), T(39), 28, null,
                "Your commander. Builds your base and burns enemies with a beam. Lose it and you are out.",
                Beam(Gnd, 22, 60, T(12), 6, T(5)), L("siphon", "reactor", "forge", "lens", "beacon"),
                power: 5, reach: 9, commander: true, oreIn: 1, chargeIn: 4, regen: 10, blast: 800, blastR: 12);
            // Every Lattice unit sets regen, as the weaver's 2 does here; among Ironworks units
            // only the architect does.
            Add("weaver", "Weaver", Veh, 260, 60, 40, 30, T(55), T(12), T(16), 22, "Z",
                "Hovering builder. Grows economy and factories, and crosses water.",
                build: L("siphon", "reactor", "forge", "cell", "loom"), power: 4, reach: 8, hover: true, regen: 2);
            Add("flicker", "Flicker", Veh, 150, 40, 20, 16, 8, T(8), T(11), 24, "X",
                "Quick hover raider with a crystal dart gun.",
                W(Arc.Direct, Gnd, 13, 11, T(5), 0, T(3), Cyan), hover: true, regen: 2);
            // Beam arguments are targets, range, damage, reload, charge per shot and size, so this
            // beam costs 4 charge a shot.
            Add("prism", "Prism", Leg, 620, 120, 60, 48, T(42), T(14), T(25), 24, "B",
                "Crystal strider with a beam. Strong while charge lasts.",
                Beam(Gnd, 20, 55, T(16), 4, T(5)), regen: 4);
            // At 15 charge a shot, the highest of any beam, for 120 damage at range 36.
            Add("lancer", "Lancer", Veh, 420, 160, 100, 60, T(35), T(11), T(15), 24, "C",
                "Long-range beam on tracks. Each shot costs a lot of charge.",
                Beam(Gnd, 36, 120, 4, 15, T(8)), regen: 3);
            // Structures
            Add("siphon", "Siphon", S, 380, 60, 20, 40, 0, T(22), T(32), 14, "Z",
                "Draws ore out of a deposit.", role: Role.MetalExtractor, deposit: true, oreIn: T(15));
            Add("reactor", "Reactor", S, 400, 70, 0, 45, 0, T(28), T(28), 14, "X",
                "Crystal core that makes charge. Bursts when destroyed.",
                role: Role.EnergyReceiver, chargeIn: 5, blast: 300, blastR: 8);
            Add("cell", "Cell", S, 450, 80, 40, 40, 0, T(19), T(32), 14, "C",
                "Stores ore and charge, so income isn't wasted.", role: Role.Depot, storage: 1000);
            // The skimmer in its build list is added further down among the advanced units.
            Add("forge", "Forge", S, 2200, 240, 170, 150, 0, T(54), T(48), 20, "B",
                "Factory for weavers, striders and hover craft.",
                build: L("weaver", "flicker", "prism", "lancer", "skimmer"), factory: true, power: 2);
            Add("lens", "Lens", S, 1500, 150, 80, 70, 0, T(17), T(39), 28, "C",
                "Beam tower. Burns anything that comes close, while charge lasts.",
                Beam(Gnd, 26, 70, T(15), 8, T(6)), role: Role.Barracks);
            // Advanced units
            Add("tender", "Tender", Leg, 800, 170, 110, 70, 3, T(8), T(19), 24, "Z",
                "Advanced builder strider. Raises advanced structures and defences quickly.",
                build: L("spire", "halo", "trellis", "wisp", "beacon"), power: 8, reach: 10, regen: 4);
            Add("glint", "Glint", Leg, 420, 130, 80, 45, 4, T(8), T(29), 26, "X",
                "Strider whose beam picks aircraft out of the sky.", Beam(AA, 30, 35, 1, 3, T(4)), regen: 3);
            // Splash T(45) is 4.5, given through T, where the Ironworks lobber uses the plain int
            // 4.
            Add("bulwark", "Bulwark", Leg, 2000, 400, 200, 140, T(22), T(15), 3, 24, "B",
                "Heavy strider with a crystal mortar that arcs over hills.",
                W(Arc.High, Gnd, 40, 140, T(35), T(45), T(9), Violet), regen: 6);
            Add("skimmer", "Skimmer", Veh, 300, 90, 40, 24, 9, T(8), T(9), 26, "V",
                "Fast hover craft that fires homing shards. Crosses water.",
                W(Arc.Missile, Gnd, 20, 30, T(15), 0, T(4), Cyan), hover: true, regen: 2);
            Add("shard", "Shard", Air, 280, 110, 90, 40, 14, T(11), T(4), 30, "X",
                "Fast crystal fighter that hunts aircraft.", W(Arc.Direct, AA, 18, 30, T(8), 0, T(3), Cyan), regen: 2);
            // Passes 20 as W's last argument, so unlike the Ironworks anvil, its bomb spends
            // charge.
            Add("lumen", "Lumen", Air, 800, 280, 220, 100, 8, T(16), T(6), 26, "B",
                "Bomber that drops charged crystals. Each bomb spends charge.",
                W(Arc.Bomb, Gnd, 5, 220, 3, 5, 1, Violet, 20), regen: 3);
            // Advanced structures
            Add("loom", "Loom", S, 2500, 340, 260, 220, 0, T(46), T(36), 20, "V",
                "Advanced factory for heavy striders and the tender.",
                build: L("tender", "glint", "bulwark"), factory: true, power: 3);
            Add("spire", "Spire", S, 2000, 400, 320, 240, 0, T(49), T(83), 24, "Z",
                "Factory for aircraft.", build: L("shard", "lumen"), factory: true, power: 3);
            // As a HealWunder, power 12 and reach 16 mean it heals 12 hp per second for allies
            // within 16.
            Add("wisp", "Wisp", S, 900, 160, 120, 60, 0, T(15), 2, 24, "C",
                "Crystal wonder that mends allies around it. Unarmed.",
                role: Role.HealWunder, power: 12, reach: 16, regen: 3);
            Add("beacon", "Beacon", S, 280, 70, 70, 40, 0, T(11), T(52), 24, "V",
                "Radar beacon. Enemies in range show up as blips.", role: Role.Radar, radar: 75);
            Add("trellis", "Trellis", S, 550, 120, 90, 60, 0, T(14), T(39), 18, "B",
                "Nano trellis. Builds, repairs and speeds up factories within its reach, for free.",
                role: Role.NanoTower, power: 6, reach: 18);
            Add("halo", "Halo", S, 850, 120, 90, 55, 0, T(16), T(39), 28, "X",
                "Anti-air tower that fires homing shards.", W(Arc.Missile, AA, 34, 45, T(15), 0, T(4), Cyan));
        }
    }
}

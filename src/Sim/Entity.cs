using System;
using System.Collections.Generic;

namespace FluxWar.Sim
{
    /// A unit or structure. The view keeps these objects across ticks and keys its state by Id.
    public sealed class Entity
    {
        public static readonly string[] RankNames = { "Recruit", "Veteran", "Elite", "Hero" };
        /// Xp for each rank in multiples of the unit's own worth; the view reads them as floats.
        internal static readonly int[] RankXp = { 0, 1, 3, 6 };
        public static readonly float[] RankAt = Array.ConvertAll(RankXp, x => (float)x);
        public static readonly Fix DamagePerRank = Fix.Ratio(15, 100), HpPerRank = Fix.Ratio(15, 100);

        public int Id, Team;
        public Def Def;
        public FVec3 Pos;
        public Fix Heading, TurretYaw;   // radians; the turret's relative to the hull
        public bool Complete, Dead, Repeat, Stalled;
        public Fix Built, Hp, MaxHp, Xp;
        public int Rank, Kills;
        public bool[] VisibleTo, SeenBy, OnRadar;
        public FVec3? Beam, Rally;
        public readonly List<string> Queue = new List<string>();
        public Production Producing;
        public readonly List<Order> Orders = new List<Order>();
        public readonly List<FVec3> Path = new List<FVec3>();
        public bool IsUnit => Def.IsUnit;

        // Simulation state the view doesn't read.
        internal Fix Cooldown;
        internal Entity Foe;              // what the weapon is aimed at
        internal int HurtTick = -100000;  // Regen waits for quiet
        internal bool WantPath, Partial, Blocked, Moved;
        internal Fix GoalX, GoalZ, LastDist;
        internal int Stuck;
        internal FVec3 Prev, Vel;         // Vel: last tick's displacement, for leading shots
    }

    public sealed class Production
    {
        public string DefId;
        public Fix Progress;
    }

    /// A seat's resources; In/Out are per-second rates.
    public sealed class Economy
    {
        public Fix Ore, OreMax, OreIn, OreOut, Charge, ChargeMax, ChargeIn, ChargeOut;
        internal Fix oreIn, oreOut, chargeIn, chargeOut;   // this tick's flow
    }

    /// The end screen's columns for one seat.
    public sealed class Tally
    {
        public int UnitsMade, StructuresBuilt, Destroyed, UnitsLost, StructuresLost;
        public Fix OreGained, OreSpent, ChargeGained, ChargeSpent, DamageDealt;
    }

    public sealed class Wreck
    {
        public int Id;
        public FVec3 Pos;
        public Fix Heading, Radius, Ore, MaxOre;
        public bool Dead;
        public bool[] SeenBy;
    }

    public sealed class Projectile
    {
        public int Id;
        public FVec3 Pos;
        public int Color;
        public Fix Size;
        public bool Trail;

        internal Entity Shooter, Target;
        internal WeaponDef Weapon;
        internal Fix Damage;
        internal FVec3 From, To;
        internal int Age, Flight;   // ticks flown, ticks to impact (0 = until it arrives)
        internal bool Dead;
    }

    /// What each seat sees, on the 128×128 grid of 2-unit cells (index zc*128+xc). Allies share arrays.
    public sealed class FogGrid
    {
        public const int N = 128;
        public readonly byte[][] Visible, Explored, Radar;

        internal FogGrid(int seats)
        {
            Visible = new byte[seats][];
            Explored = new byte[seats][];
            Radar = new byte[seats][];
        }

        public static int Cell(Fix x, Fix z) => Axis(z) * N + Axis(x);

        // (v + 128) / 2, floored and clamped to the grid.
        internal static int Axis(Fix v)
        {
            long c = (v.Raw + (128L << Fix.Shift)) >> (Fix.Shift + 1);
            return c < 0 ? 0 : c >= N ? N - 1 : (int)c;
        }

        public bool VisibleAt(int seat, Fix x, Fix z) => Visible[seat][Cell(x, z)] == 1;
    }
}

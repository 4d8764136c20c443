using System.Collections.Generic;

namespace FluxWar.Sim
{
    /// One kind of unit or structure. Work / BuildPower is the seconds it takes one builder.
    public sealed class Def
    {
        public string Id, Name, Desc, Faction, Hotkey;
        public Kind Kind;
        public Role Role;
        public UnitClass Class;
        public bool Commander, Factory, Hover, NeedsDeposit;
        public string[] BuildOptions;
        public WeaponDef Weapon;
        public int Hp, Ore, Charge;
        public Fix Radius, Height, Sight, Speed, Work, BuildPower, BuildRange, RadarRange;
        public Fix OreIncome, ChargeIncome, Storage, Regen, BlastDamage, BlastRadius;
        public bool IsUnit => Kind == Kind.Unit;
    }

    public sealed class WeaponDef
    {
        public Fix Range, Damage, Reload, Splash, Size, ChargePerShot;
        public Arc Arc;
        public Targets Targets;
        public bool Beam;
        public int Color;
    }

    public sealed class Faction
    {
        public string Id, Name, Tagline;
        public string[] Traits;
    }
}

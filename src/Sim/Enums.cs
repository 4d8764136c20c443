/*
 * Plain enums for defs, weapons, commands, orders and events, with no logic; members take values
 * from zero in the order listed.
 */
namespace FluxWar.Sim
{
    public enum Kind { Unit, Structure }

    /// <summary>
    /// Add sets Kind.Structure only for Structure; the other three classes all give Kind.Unit.
    /// </summary>
    public enum UnitClass { Leg, Vehicle, Plane, Structure }

    /// What a def does beyond its stats; the view picks models and filters by it.
    public enum Role { None, MetalExtractor, EnergyReceiver, Radar, HealWunder, NanoTower, Barracks, Depot }

    public enum Targets { Ground, Air, All }

    public enum Arc { Direct, High, Missile, Bomb }

    public enum Difficulty { Easy, Medium, Hard }

    public enum CommandType { Move, AttackMove, Attack, Stop, Build, Reclaim, Rally, Produce, CancelQueue, SetRepeat, Resign, Tribute, Ping }

    public enum OrderType { Move, AttackMove, Attack, Build, Reclaim }

    public enum EventType
    {
        Fire, BeamFire, Impact, Death, Explosion, Damaged, Reclaim, Repair, Capture,
        Built, Produced, Promoted, Command, Tribute, Ping,
    }
}

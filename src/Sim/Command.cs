namespace FluxWar.Sim
{
    /// A player's order as it travels: posted by the view, recorded in replays,
    /// sent between peers, and checked by the simulation before it applies.
    public sealed class Command
    {
        public CommandType Type;
        public int Team;
        public int[] Units;
        public Fix X, Z;
        public bool Queue;
        public int Target;
        public string DefId;
        public int Count;
    }

    public sealed class Order
    {
        public OrderType Type;
        public Fix X, Z;
        public string DefId;
        public Entity Target;
        public Entity Site;   // the structure once a Build order has started it
        public Wreck Wreck;
    }

    public sealed class GameEvent
    {
        public EventType Type;
        public FVec3 Pos, Dir, To;
        public Entity Entity;
        public Fix Size;
        public bool HitUnit;
        public string Text;
        public int From, Recipient;
    }
}

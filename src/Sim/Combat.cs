/*
 * Runs combat for the match. Each tick, Fight picks a target for an armed entity from its Attack
 * order, its remembered Foe, or a staggered Seek; it then turns the turret and either fires a beam
 * that strikes at once or launches a shell through Launch. Shells moves those shells, and Impact
 * hands each one to Strike. Strike and Kill's blast deal damage through Hurt, which adds veterancy
 * and calls Kill, and Kill leaves a wreck and can defeat a seat. Decide then names the winning
 * alliance, and Heal applies regen and Wunder repairs.
 */
using System.Collections.Generic;

namespace FluxWar.Sim
{
    /// Weapons, shells, damage, death and wrecks, veterancy, healing and the end of the match.
    public sealed partial class Game
    {
        // Shell speeds in units per tick; parabolic arcs rise by a share of their length.
        static readonly Fix ShellSpeed = 2, MissileSpeed = Fix.Ratio(6, 5), LobSpeed = Fix.Ratio(5, 6), LobRise = Fix.Ratio(2, 5);
        /// <summary>
        /// The turret turns at most TurretRate per tick and fires only within AimTol of its aim,
        /// both in the angle units Atan2 returns. Wrecks keep WreckShare of the ore that was built
        /// into the entity.
        /// </summary>
        static readonly Fix AimTol = Fix.Ratio(3, 10), TurretRate = Fix.Ratio(1, 5), WreckShare = Fix.Half;
        /// <summary>
        /// Quiet is how long an entity must go unhurt before regen starts, BombFall is every bomb's
        /// fixed flight, and MissileLife is when a homing shell bursts where it is.
        /// </summary>
        const int Quiet = 150, BombFall = 15, MissileLife = 180;   // ticks
        // Near's list for loops that don't reach Near again (Strike and Kill do, through Hurt).
        readonly List<Entity> scratch = new List<Entity>();

        /// <summary>
        /// Planes can be hit only by weapons that are not ground-only, and everything else only by
        /// weapons that are not air-only.
        /// </summary>
        static bool CanTarget(WeaponDef w, Entity t) =>
            t.Def.Class == UnitClass.Plane ? w.Targets != Targets.Ground : w.Targets != Targets.Air;

        /// <summary>
        /// Range reaches the target's edge: with range 10 and target radius 2, a target whose
        /// centre is 12 away is in range.
        /// </summary>
        bool InRange(Entity e, Entity t) =>
            e.Def.Weapon != null && Fix.Hypot(t.Pos.X - e.Pos.X, t.Pos.Z - e.Pos.Z) <= e.Def.Weapon.Range + t.Def.Radius;

        /// <summary>
        /// Dereferences the shooter's weapon, so callers pass armed entities only.
        /// </summary>
        bool Hostile(Entity e, Entity t) => !t.Dead && !Allied(t.Team, e.Team) && CanTarget(e.Def.Weapon, t) && t.VisibleTo[e.Team];

        static FVec3 Aim(Entity t) => new FVec3(t.Pos.X, t.Pos.Y + t.Def.Height / 2, t.Pos.Z);

        /// Nearest enemy in range that the team can see and the weapon can hit.
        Entity Seek(Entity e)
        {
            var r = e.Def.Weapon.Range;
            Entity best = null;
            Fix bd = 0;
            // Near fills scratch, so this loop must not call anything else that uses scratch.
            foreach (var t in Near(e.Pos.X, e.Pos.Z, r + 6, scratch))
            {
                // A cheap box test rejects most candidates before the Hypot.
                if (Fix.Abs(t.Pos.X - e.Pos.X) > r + t.Def.Radius || Fix.Abs(t.Pos.Z - e.Pos.Z) > r + t.Def.Radius || !Hostile(e, t)) continue;
                // Distance is measured to the target's edge, matching InRange.
                var d = Fix.Hypot(t.Pos.X - e.Pos.X, t.Pos.Z - e.Pos.Z) - t.Def.Radius;
                if (d <= r && (best == null || d < bd)) { best = t; bd = d; }
            }
            return best;
        }

        void Fight(Entity e)
        {
            var w = e.Def.Weapon;
            // Cooldown is kept in seconds and drains 1/Hz each tick.
            if (e.Cooldown > 0) e.Cooldown -= Fix.One / Hz;
            Entity t = null;
            // An ordered target only has to be alive, hittable and in range. A remembered Foe must
            // also still pass Hostile.
            if (e.Orders.Count > 0 && e.Orders[0].Type == OrderType.Attack)
            {
                var o = e.Orders[0].Target;
                if (o != null && !o.Dead && CanTarget(w, o) && InRange(e, o)) t = o;
            }
            if (t == null && e.Foe != null && Hostile(e, e.Foe) && InRange(e, e.Foe)) t = e.Foe;
            // The fresh search runs on one tick in five, staggered by Id so entities don't all
            // search on the same tick.
            if (t == null && (Tick + e.Id) % 5 == 0) t = Seek(e);
            e.Foe = t;
            if (t == null)
            {
                // With nothing to shoot, the turret swings back toward straight ahead.
                e.Blocked = false;
                e.TurretYaw = Wrap(e.TurretYaw - Fix.Clamp(e.TurretYaw, -TurretRate, TurretRate));
                return;
            }
            Fix dx = t.Pos.X - e.Pos.X, dz = t.Pos.Z - e.Pos.Z;
            // Units that stood still this tick turn their body toward the target; planes keep
            // their course.
            if (e.IsUnit && !e.Moved && e.Def.Class != UnitClass.Plane) TurnToward(e, dx, dz);
            var diff = Wrap(Fix.Atan2(dx, dz) - e.Heading - e.TurretYaw);
            e.TurretYaw = Wrap(e.TurretYaw + Fix.Clamp(diff, -TurretRate, TurretRate));
            // Bombs drop without aiming. Returning here leaves Cooldown untouched, so the shot is
            // tried again next tick.
            if ((Fix.Abs(diff) > AimTol && w.Arc != Arc.Bomb) || e.Cooldown > 0) return;
            if (w.ChargePerShot > 0 && Eco[e.Team].Charge < w.ChargePerShot) return;   // weapon offline
            var fwd = Forward(e.Heading + e.TurretYaw);
            // The shot leaves from 7/10 of the entity's height and 4/5 of its radius ahead along
            // the turret's facing.
            var muzzle = e.Pos + new FVec3(0, e.Def.Height * Fix.Ratio(7, 10), 0) + fwd * (e.Def.Radius * Fix.Ratio(4, 5));
            var aim = Aim(t);
            if (w.Beam)
            {
                // Blocked records that terrain cuts the line, and nothing is spent until the line
                // is clear.
                e.Blocked = !Sight(muzzle, aim);
                if (e.Blocked) return;
                Spend(e, w);
                events.Add(new GameEvent { Type = EventType.BeamFire, Pos = muzzle, To = aim, Entity = e });
                Strike(e, w, aim, t, Damage(e));
            }
            else
            {
                Spend(e, w);
                Launch(e, w, t, muzzle, aim);
            }
            e.Cooldown = w.Reload;
        }

        void Spend(Entity e, WeaponDef w)
        {
            if (w.ChargePerShot <= 0) return;
            Eco[e.Team].Charge -= w.ChargePerShot;
            Eco[e.Team].chargeOut += w.ChargePerShot;
            Stats[e.Team].ChargeSpent += w.ChargePerShot;
        }

        /// <summary>
        /// Each rank adds DamagePerRank of the base damage, so rank 2 deals Damage × (1 +
        /// 2·DamagePerRank).
        /// </summary>
        static Fix Damage(Entity e) => e.Def.Weapon.Damage * (Fix.One + Entity.DamagePerRank * e.Rank);

        /// Terrain doesn't cut the straight line from a to b.
        bool Sight(FVec3 a, FVec3 b)
        {
            var d = b - a;
            // Samples roughly one unit apart, skipping both ends: a length of 3.5 gives n = 4 and
            // checks i = 1 to 3.
            int n = d.Length.FloorToInt() + 1;
            for (int i = 1; i < n; i++)
            {
                var p = a + d * Fix.Ratio(i, n);
                if (Terrain.HeightAt(p.X, p.Z) > p.Y) return false;
            }
            return true;
        }

        void Launch(Entity e, WeaponDef w, Entity t, FVec3 muzzle, FVec3 aim)
        {
            var p = new Projectile
            {
                Id = nextShot++, Pos = muzzle, From = muzzle, To = aim, Color = w.Color, Size = w.Size,
                Trail = w.Arc == Arc.Missile || w.Arc == Arc.High, Shooter = e, Target = t, Weapon = w, Damage = Damage(e),
            };
            var dist = (aim - muzzle).Length;
            switch (w.Arc)
            {
                // Flight is a tick count. A direct shot over distance 9 at speed 2 takes 4 + 1 = 5
                // ticks. A missile keeps Flight 0 and homes instead.
                case Arc.Direct: p.Flight = (dist / ShellSpeed).FloorToInt() + 1; break;
                case Arc.High: p.Flight = (dist / LobSpeed).FloorToInt() + 10; break;
                case Arc.Bomb: p.Flight = BombFall; break;
            }
            // Lead a moving target by its last step.
            if (p.Flight > 0) p.To = aim + t.Vel * p.Flight;
            // A bomb ends at the target's ground height, not at its middle.
            if (w.Arc == Arc.Bomb) p.To.Y = t.Pos.Y;
            Projectiles.Add(p);
            var dir = p.To - muzzle;
            var len = dir.Length;
            // The event direction is a unit vector, and a zero-length shot falls back to the
            // heading.
            events.Add(new GameEvent { Type = EventType.Fire, Pos = muzzle, Dir = len > 0 ? dir * (Fix.One / len) : Forward(e.Heading), Entity = e });
        }

        /// Moves every shell one tick; those that arrive (or hit the ground) go off.
        void Shells()
        {
            // Dead shells stay in the list and are skipped here.
            for (int i = 0; i < Projectiles.Count; i++)
            {
                var p = Projectiles[i];
                if (p.Dead) continue;
                p.Age++;
                if (p.Flight == 0)
                {
                    // Homing: turn toward where the target is now.
                    if (!p.Target.Dead) p.To = Aim(p.Target);
                    var d = p.To - p.Pos;
                    var len = d.Length;
                    // A missile arrives once it is within one step of its aim. Past MissileLife it
                    // bursts where it is.
                    if (len <= MissileSpeed || p.Age > MissileLife) { Impact(p, len <= MissileSpeed ? p.To : p.Pos); continue; }
                    p.Pos = p.Pos + d * (MissileSpeed / len);
                    continue;
                }
                // s runs from 0 to 1 over the flight.
                var s = Fix.Ratio(p.Age, p.Flight);
                var at = p.From + (p.To - p.From) * s;
                // 4s(1−s) peaks at 1 when s = 1/2, so a lob over length 20 rises 20 × 2/5 = 8
                // above the straight line.
                if (p.Weapon.Arc == Arc.High) at.Y += (p.To - p.From).Length * LobRise * 4 * s * (Fix.One - s);
                // The bomb's drop grows with s², so it falls slowly at first and then faster.
                if (p.Weapon.Arc == Arc.Bomb) at.Y = p.From.Y + (p.To.Y - p.From.Y) * s * s;
                p.Pos = at;
                if (p.Age >= p.Flight) Impact(p, p.To);
                else if (p.Weapon.Arc == Arc.Direct && Terrain.HeightAt(at.X, at.Z) > at.Y) Impact(p, at);
            }
        }

        void Impact(Projectile p, FVec3 at)
        {
            p.Dead = true;
            p.Pos = at;
            var w = p.Weapon;
            // HitUnit reports whether anyone was damaged, and the effect's size is the splash or
            // three times the shell size.
            bool hit = Strike(p.Shooter, w, at, p.Target, p.Damage);
            events.Add(new GameEvent { Type = EventType.Impact, Pos = at, Size = w.Splash > 0 ? w.Splash : w.Size * 3, HitUnit = hit });
        }

        /// Damages what the shot hits at `at`: all enemies in the splash (half at its edge), or the
        /// target (else the nearest enemy) under the point. Allies are never hurt.
        bool Strike(Entity by, WeaponDef w, FVec3 at, Entity target, Fix dmg)
        {
            bool hit = false;
            Entity best = null;
            Fix bd = 0;
            // Near is called without scratch here because Hurt can reach Kill, and Kill queries
            // Near again.
            foreach (var v in Near(at.X, at.Z, w.Splash + 8))
            {
                if (Allied(v.Team, by.Team) || !CanTarget(w, v)) continue;
                var reach = v.Def.Radius + (w.Splash > 0 ? w.Splash : Fix.One);
                var d = Fix.Hypot(v.Pos.X - at.X, v.Pos.Z - at.Z);
                if (d > reach) continue;
                // Splash falls off linearly to half at the edge: with damage 40 and reach 10, a
                // victim 5 away takes 40 − 40·5/20 = 30.
                if (w.Splash > 0) { Hurt(v, dmg - dmg * d / (reach * 2), by); hit = true; }
                else if (v == target) { best = v; break; }
                else if (best == null || d < bd) { best = v; bd = d; }
            }
            if (best != null) { Hurt(best, dmg, by); hit = true; }
            return hit;
        }

        void Hurt(Entity v, Fix amount, Entity by)
        {
            if (v.Dead || amount <= 0) return;
            // Hp may go negative, but stats and xp count only the hp actually removed.
            var dealt = Fix.Min(amount, v.Hp);
            v.Hp -= amount;
            v.HurtTick = Tick;
            Emit(EventType.Damaged, v);
            if (by != null)
            {
                Stats[by.Team].DamageDealt += dealt;
                by.Xp += dealt * Worth(v.Def) / v.MaxHp;
                // Each rank adds HpPerRank of the base hp, and is announced.
                while (!by.Dead && by.Rank < Entity.RankXp.Length - 1 && by.Xp >= Worth(by.Def) * Entity.RankXp[by.Rank + 1])
                {
                    by.Rank++;
                    var more = Fix.Max(1, by.Def.Hp) * Entity.HpPerRank;
                    by.MaxHp += more;
                    by.Hp += more;
                    Emit(EventType.Promoted, by);
                }
            }
            // The attacker is passed on so Kill can credit the kill.
            if (v.Hp <= 0) Kill(v, by, true);
        }

        void Kill(Entity e, Entity by, bool blast)
        {
            // Kill can be reached more than once for the same entity (blasts, Defeat), and this
            // guard makes repeats do nothing.
            if (e.Dead) return;
            e.Dead = true;
            e.Hp = 0;
            e.Beam = null;
            Emit(EventType.Death, e);
            if (e.IsUnit) Stats[e.Team].UnitsLost++;
            else
            {
                // Occupy with −1 undoes the structure's occupancy.
                Occupy(e, -1);
                Stats[e.Team].StructuresLost++;
            }
            if (by != null && !Allied(by.Team, e.Team)) { Stats[by.Team].Destroyed++; by.Kills++; }
            // With ore cost 100 and Built 1/2, the wreck holds 100 × 1/2 × 1/2 = 25; under 1 ore,
            // no wreck is left.
            var ore = e.Def.Ore * e.Built * WreckShare;
            if (ore >= 1)
            {
                var w = new Wreck
                {
                    Id = nextWreck++, Pos = new FVec3(e.Pos.X, Terrain.HeightAt(e.Pos.X, e.Pos.Z), e.Pos.Z),
                    Heading = e.Heading + Fix.Ratio(Rand(100) - 50, 100), Radius = e.Def.Radius, Ore = ore, MaxOre = ore,
                    SeenBy = (bool[])e.VisibleTo.Clone(),
                };
                Wrecks.Add(w);
            }
            // Only finished entities explode, and Defeat passes false so a beaten seat's things
            // don't blow up in a chain.
            if (blast && e.Complete && e.Def.BlastDamage > 0)
            {
                events.Add(new GameEvent { Type = EventType.Explosion, Pos = e.Pos, Size = e.Def.BlastRadius, Entity = e });
                foreach (var v in Near(e.Pos.X, e.Pos.Z, e.Def.BlastRadius + 8))
                    if (!Allied(v.Team, e.Team) && Fix.Hypot(v.Pos.X - e.Pos.X, v.Pos.Z - e.Pos.Z) <= e.Def.BlastRadius + v.Def.Radius)
                        Hurt(v, e.Def.BlastDamage, e);
            }
            // Only the seat's current commander counts, and only once.
            if (e.Def.Commander && Commanders[e.Team] == e && !Defeated[e.Team]) Defeat(e.Team);
        }

        /// The commander is gone: the seat is out and everything it has goes with it.
        void Defeat(int team)
        {
            // lastOut lets Decide name a winner when every seat is out.
            Defeated[team] = true;
            lastOut = team;
            // Entities are killed with no attacker, so nobody gets credit for them.
            for (int i = 0; i < Entities.Count; i++)
                if (!Entities[i].Dead && Entities[i].Team == team) Kill(Entities[i], null, false);
        }

        void Resign(int team)
        {
            // A resigning commander explodes like a killed one.
            if (!Commanders[team].Dead) Kill(Commanders[team], null, true);
            if (!Defeated[team]) Defeat(team);
        }

        /// The last alliance with a commander standing wins (a match needs two sides to be won).
        void Decide()
        {
            // A match with fewer than two sides is never decided.
            if (Winner >= 0 || sides < 2) return;
            int a = -1;
            for (int s = 0; s < Players; s++)
            {
                if (Defeated[s]) continue;
                // Returns as soon as two seats still standing belong to different alliances.
                if (a >= 0 && Alliance[s] != a) return;
                a = Alliance[s];
            }
            // If every seat is out, the alliance of the seat that went out last wins.
            Winner = a >= 0 ? a : Alliance[lastOut];
        }

        /// Regen out of combat; a HealWunder mends allies within BuildRange at BuildPower hp a second.
        void Heal(Entity e)
        {
            var d = e.Def;
            // Regen is a per-second rate applied in 1/Hz steps, and only after Quiet ticks unhurt.
            if (d.Regen > 0 && e.Hp < e.MaxHp && Tick - e.HurtTick > Quiet) e.Hp = Fix.Min(e.MaxHp, e.Hp + d.Regen / Hz);
            // Repairs run once a second, staggered by Id, so BuildPower is hp per second.
            if (d.Role != Role.HealWunder || (Tick + e.Id) % Hz != 0) return;
            foreach (var v in Near(e.Pos.X, e.Pos.Z, d.BuildRange + 8, scratch))
            {
                // Skips itself, unfinished builds, undamaged entities and non-allies.
                if (v == e || !v.Complete || v.Hp >= v.MaxHp || !Allied(v.Team, e.Team)) continue;
                if (Fix.Hypot(v.Pos.X - e.Pos.X, v.Pos.Z - e.Pos.Z) > d.BuildRange + v.Def.Radius) continue;
                v.Hp = Fix.Min(v.MaxHp, v.Hp + d.BuildPower);
                Emit(EventType.Repair, v);
            }
        }
    }
}

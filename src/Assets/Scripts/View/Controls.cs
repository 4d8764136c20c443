/*
 * Turns mouse and keyboard input into selection changes, short-lived order markers and Command
 * objects passed to the session for the player's team. Each frame Update drops dead or hidden
 * entities from the selection, ages the markers and refreshes the build ghost. It then handles
 * hotkeys and resolves clicks and drags. A left drag selects, a right click or right drag issues a
 * context order or an area order, and build mode places one structure or a dragged row. Mode, the
 * build ghost and the line ghosts are shared state that SetMode resets, and Init must run before
 * Update because Game reads through the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluxWar.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace FluxWar.View
{
    /// <summary>RTS input: selection, box-select, commands, build placement.</summary>
    public sealed class Controls : MonoBehaviour
    {
        private GameSession session;
        private Game Game => session.Game;
        private int Me => session.PlayerTeam;

        private WorldView world;
        private RtsCamera rts;
        /// <summary>
        /// Kept in step with world.Selected, which holds only the ids; Select and Update both
        /// rewrite that set from this list.
        /// </summary>
        public readonly List<Entity> Selected = new();
        /// <summary>
        /// Incremented on every mode change, repeat toggle, production order and dequeue, so a
        /// reader can compare it with a stored value to notice changes.
        /// </summary>
        public int PanelVersion;

        public enum ModeKind { None, Build, AttackMove }
        public ModeKind Mode { get; private set; } = ModeKind.None;
        public string BuildDefId { get; private set; }

        // Drag state.
        public Vector2? DragStart { get; private set; }
        public Vector2 Mouse { get; private set; }
        /// <summary>
        /// Screen position of the right-button press; it stays set until the button is released or
        /// Escape cancels it.
        /// </summary>
        public Vector2? AreaStart { get; private set; }
        /// <summary>
        /// Set only while a right drag is longer than 14 px and both ends hit terrain; the center
        /// is the ground under the press point, and r is the horizontal ground distance to the
        /// ground under the cursor.
        /// </summary>
        public (Vector3 center, float r)? Area { get; private set; }

        /// <summary>
        /// The hooks default to no-ops or false, so input handling still runs when nothing assigns
        /// them.
        /// </summary>
        public Func<bool> PointerOverUi = () => false;
        public Action<string> Toast = _ => { };
        public Action<string> Sound = _ => { };
        public Action ToggleHelp = () => { };
        public Action ToggleMenu = () => { };
        public Func<bool> MenuOpen = () => false;
        public Action ToggleMute = () => { };
        /// <summary>Transient order markers: world pos, colour, remaining life.</summary>
        public readonly List<(Vector3 pos, Color col, float t)> Markers = new();

        /// <summary>
        /// Keys 1 to 9 map to snapshots of Own() taken when Ctrl+digit was pressed; dead members
        /// are dropped only when the group is recalled.
        /// </summary>
        private readonly Dictionary<int, List<Entity>> groups = new();
        /// <summary>
        /// Used with lastClickTime to detect a double click on the same entity.
        /// </summary>
        private int lastClickId = -1;

        public void Init(GameSession s, WorldView w, RtsCamera cam)
        {
            session = s;
            world = w;
            rts = cam;
            // The commander starts selected, silently, so no select sound plays at load.
            Select(new List<Entity> { Game.Commanders[Me] }, false, true);
        }

        /// <summary>
        /// With add set, entities in the list that are already selected are removed (toggled) and
        /// the rest are appended; without it the list replaces the selection, with duplicates
        /// skipped. The select sound plays only when the list holds an entity of the player's team,
        /// and the mode always resets to None.
        /// </summary>
        public void Select(List<Entity> list, bool add, bool silent = false)
        {
            var sel = add ? new List<Entity>(Selected) : new();
            foreach (var e in list)
            {
                if (add && sel.Contains(e)) sel.Remove(e);
                else if (!sel.Contains(e)) sel.Add(e);
            }
            Selected.Clear();
            Selected.AddRange(sel);
            world.Selected.Clear();
            foreach (var e in Selected) world.Selected.Add(e.Id);
            if (!silent && list.Exists(e => e.Team == Me)) Sound("select");
            SetMode(ModeKind.None);
        }

        /// <summary>
        /// Only living entities of the player's team; orders are never sent for selected enemy or
        /// neutral entities.
        /// </summary>
        public List<Entity> Own() => Selected.FindAll(e => e.Team == Me && !e.Dead);
        private static int[] Ids(List<Entity> l) => l.ConvertAll(e => e.Id).ToArray();

        // ---------------- picking ----------------

        private Vector3 Screen(Vector3 w)
            => rts.Cam.WorldToScreenPoint(w);

        /// <summary>
        /// Projects a world radius to pixels using the vertical field of view. With a 60° FOV and a
        /// 1080 px screen, projH = 1080 / (2·tan 30°) ≈ 935, so a radius of 2 seen from 50 units
        /// away is 2/50·935 ≈ 37 px.
        /// </summary>
        private float PxRadius(Vector3 pos, float r)
        {
            float dist = Vector3.Distance(rts.Cam.transform.position, pos);
            float projH = UnityEngine.Screen.height / (2 * Mathf.Tan(rts.Cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
            return r / dist * projH;
        }

        /// <summary>
        /// Takes the shown entity, of any team, whose mid-height screen point is closest to the
        /// cursor, provided it lies within a tolerance of at least 10 px or 1.1 times the entity's
        /// projected radius. Points behind the camera (z &lt; 0) are skipped.
        /// </summary>
        public Entity PickEntity(Vector2 m)
        {
            Entity best = null;
            float bestD = float.MaxValue;
            foreach (var e in Game.Entities)
            {
                if (!world.Shown(e)) continue;
                Vector3 p = world.RenderPos(e) + Vector3.up * (e.Def.Height.ToFloat() / 2);
                Vector3 s = Screen(p);
                if (s.z < 0) continue;
                float tol = Mathf.Max(10f, PxRadius(p, e.Def.Radius.ToFloat() * 1.1f));
                float d = Vector2.Distance(s, m);
                if (d < tol && d < bestD) { bestD = d; best = e; }
            }
            return best;
        }

        // Radar contact of another team that isn't currently shown.
        private Entity PickBlip(Vector2 m)
        {
            Entity best = null;
            // A fixed 16 px cut-off replaces the size-based tolerance; the nearest contact inside
            // it wins. Allied and currently shown entities are left to PickEntity.
            float bestD = 16f;
            foreach (var e in Game.Entities)
            {
                if (!e.OnRadar[Me] || world.Shown(e) || Game.Allied(e.Team, Me)) continue;
                Vector3 s = Screen(world.RenderPos(e) + Vector3.up * 1.2f);
                if (s.z < 0) continue;
                float d = Vector2.Distance(s, m);
                if (d < bestD) { bestD = d; best = e; }
            }
            return best;
        }

        private Wreck PickWreck(Vector2 m)
        {
            // Returns the first wreck in list order that falls within tolerance, not the nearest
            // one, and skips wrecks this team has not seen.
            foreach (var w in Game.Wrecks)
            {
                if (!w.SeenBy[Me]) continue;
                var p = WorldView.V(w.Pos);
                Vector3 s = Screen(p);
                if (s.z <= 0) continue;
                float tol = Mathf.Max(12f, PxRadius(p, w.Radius.ToFloat() * 1.2f));
                if (Vector2.Distance(s, m) < tol) return w;
            }
            return null;
        }

        public Vector3? GroundAt(Vector2 m)
        {
            Ray ray = rts.Cam.ScreenPointToRay(m);
            // Only the terrain collider is hit, up to 2000 units away; a miss yields null, which
            // callers treat as no ground under the cursor.
            return world.TerrainCollider.Raycast(ray, out var hit, 2000f) ? hit.point : null;
        }

        private bool OnScreen(Vector3 p)
        {
            var s = Screen(p);
            // True when the point is in front of the camera and inside the screen rectangle, edges
            // included.
            return s.z > 0 && s.x >= 0 && s.y >= 0 && s.x <= UnityEngine.Screen.width && s.y <= UnityEngine.Screen.height;
        }

        // ---------------- input ----------------

        private void Update()
        {
            if (Game == null) return;

            // Drop dead / fogged.
            Selected.RemoveAll(e => e.Dead || !world.Shown(e));
            // Keeps the world view's id set equal to the pruned Selected list.
            world.Selected.RemoveWhere(id => Selected.Find(e => e.Id == id) == null);
            // Markers hold value tuples, so each decremented copy must be written back; iterating
            // from the end keeps RemoveAt from skipping the next item.
            for (int i = Markers.Count - 1; i >= 0; i--)
            {
                var mk = Markers[i];
                mk.t -= Time.deltaTime;
                if (mk.t <= 0) Markers.RemoveAt(i); else Markers[i] = mk;
            }

            var mouse = UnityEngine.InputSystem.Mouse.current;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (mouse == null) return;
            Mouse = mouse.position.ReadValue();
            bool shift = kb != null && kb.shiftKey.isPressed;

            // Runs before the winner check, so the ghost is created or destroyed as the mode
            // changes even after the game ends.
            UpdateGhost();
            if (kb != null) Keys(kb, shift);

            // Once there is a winner, the hotkeys above still work but clicks are ignored.
            if (Game.Winner >= 0) return; // spectate

            bool alt = kb != null && kb.altKey.isPressed;

            // Alt+left click pings the ground and takes precedence over every mode.
            if (mouse.leftButton.wasPressedThisFrame && !PointerOverUi() && alt)
            {
                var g = GroundAt(Mouse);
                if (g.HasValue) Ping(g.Value.x, g.Value.z);
            }
            else if (mouse.leftButton.wasPressedThisFrame && !PointerOverUi())
            {
                if (Mode == ModeKind.Build)
                {
                    UpdateGhost();
                    // A non-deposit structure starts a line at the ghost's snapped position and is
                    // placed on release; a deposit structure is placed at once on press.
                    if (ghost != null && !Defs.Get(BuildDefId).NeedsDeposit)
                        lineFrom = ghostPos;
                    else
                        PlaceBuild(shift);
                }
                else if (Mode == ModeKind.AttackMove)
                {
                    var g = GroundAt(Mouse);
                    if (g.HasValue)
                    {
                        Submit(new Command
                        {
                            Type = CommandType.AttackMove, Units = Ids(Own()),
                            X = Fix.F(g.Value.x), Z = Fix.F(g.Value.z), Queue = shift
                        });
                        Sound("order");
                        Markers.Add((g.Value, Mats.Hex(0xFF9A40), 0.6f));
                    }
                    // Shift keeps attack-move mode active for further clicks.
                    if (!shift) SetMode(ModeKind.None);
                }
                else DragStart = Mouse;
            }
            // Right click first cancels any mode and pending line; only with no mode does it begin
            // an order, and never in read-only sessions.
            if (mouse.rightButton.wasPressedThisFrame && !PointerOverUi())
            {
                if (Mode != ModeKind.None) { SetMode(ModeKind.None); lineFrom = null; }
                else if (!session.ReadOnly) AreaStart = Mouse;
            }

            // Line building: left drag while in build mode.
            if (lineFrom.HasValue)
            {
                // Replans the row every frame while the button is held, then places it on release
                // and frees the extra ghosts.
                PlanLine();
                if (mouse.leftButton.wasReleasedThisFrame)
                {
                    PlaceLine(shift);
                    lineFrom = null;
                    ClearLineGhosts();
                }
            }

            if (AreaStart.HasValue)
            {
                var a = GroundAt(AreaStart.Value);
                var b = GroundAt(Mouse);
                // Up to 14 px of movement still counts as a click, so small jitter gives a context
                // order rather than an area order.
                bool drag = Vector2.Distance(AreaStart.Value, Mouse) > 14 && a.HasValue && b.HasValue;
                Area = drag ? (a.Value, Vector2.Distance(new Vector2(a.Value.x, a.Value.z),
                                                         new Vector2(b.Value.x, b.Value.z))) : null;
                if (mouse.rightButton.wasReleasedThisFrame)
                {
                    if (Area != null) AreaCommand(Area.Value.center, Area.Value.r, shift);
                    else Command(AreaStart.Value, shift);
                    AreaStart = null;
                    Area = null;
                }
            }

            // A release more than 6 px from the press point box-selects; otherwise it is a click.
            // In attack-move mode DragStart is never set, so that release selects nothing.
            if (mouse.leftButton.wasReleasedThisFrame && DragStart.HasValue)
            {
                var start = DragStart.Value;
                DragStart = null;
                if (Vector2.Distance(Mouse, start) > 6) BoxSelect(start, Mouse, shift);
                else ClickSelect(Mouse, shift);
            }
        }

        private void Submit(Command c) => session.Submit(c);

        private void Keys(Keyboard kb, bool shift)
        {
            // The Command keys count as Ctrl, so groups can also be saved with Cmd+digit.
            bool ctrl = kb.ctrlKey.isPressed || kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
            Key[] nums = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9 };
            for (int i = 0; i < nums.Length; i++)
                if (kb[nums[i]].wasPressedThisFrame)
                {
                    // Own() returns a new list, so the saved group does not change when the
                    // selection later changes.
                    if (ctrl) { groups[i + 1] = Own(); Toast($"Group {i + 1} set"); }
                    else if (groups.TryGetValue(i + 1, out var g))
                    {
                        var alive = g.FindAll(u => !u.Dead);
                        if (alive.Count > 0) Select(alive, false);
                    }
                    // A digit press ends key handling for the frame, so no other hotkey is read
                    // with it.
                    return;
                }

            // Escape cancels, in order, the build or attack-move mode, then a pending right drag,
            // and otherwise opens or closes the menu.
            if (kb.escapeKey.wasPressedThisFrame)
            {
                if (Mode != ModeKind.None && !MenuOpen()) SetMode(ModeKind.None);
                else if (AreaStart != null && !MenuOpen()) { AreaStart = null; Area = null; }
                else ToggleMenu();
                return;
            }
            // The menu owns the keyboard while it is open.
            if (MenuOpen()) return;
            // Pausing and the fog toggle are offered only in sessions that are not networked.
            if (kb.pKey.wasPressedThisFrame && !session.Networked)
            {
                session.Paused = !session.Paused;
                Toast(session.Paused ? "Paused" : "Resumed");
                return;
            }
            // Speed keys apply only while watching; see ChangeSpeed for the limits.
            if (session.Watching && (kb.equalsKey.wasPressedThisFrame || kb.numpadPlusKey.wasPressedThisFrame))
                ChangeSpeed(2f);
            else if (session.Watching && (kb.minusKey.wasPressedThisFrame || kb.numpadMinusKey.wasPressedThisFrame))
                ChangeSpeed(0.5f);
            if (kb.mKey.wasPressedThisFrame) { ToggleMute(); return; }
            if (kb.rKey.wasPressedThisFrame && !session.ReadOnly &&
                Own().Exists(f => f.Def.Factory)) { ToggleRepeat(); return; }
            if (kb.slashKey.wasPressedThisFrame && shift) { ToggleHelp(); return; }
            if (kb.f8Key.wasPressedThisFrame && !session.Networked)
            {
                world.RevealAll = !world.RevealAll;
                Toast(world.RevealAll ? "Fog of war off (debug)" : "Fog of war on");
                return;
            }
            if (kb.spaceKey.wasPressedThisFrame)
            {
                var cmdr = Game.Commanders[Me];
                if (!cmdr.Dead) rts.LookAt(cmdr.Pos.X.ToFloat(), cmdr.Pos.Z.ToFloat());
                return;
            }

            // Everything below issues orders, so it stops once there is a winner or the session is
            // read-only.
            if (Game.Winner >= 0 || session.ReadOnly) return;
            var own = Own();
            if (kb.sKey.wasPressedThisFrame && own.Count > 0)
            {
                Submit(new Command { Type = CommandType.Stop, Units = Ids(own) });
                return;
            }
            if (kb.aKey.wasPressedThisFrame && own.Exists(u => u.IsUnit && u.Def.Weapon != null))
            {
                SetMode(ModeKind.AttackMove);
                return;
            }

            // Command card hotkeys.
            foreach (var id in CommandOptions())
            {
                var d = Defs.Get(id);
                if (d.Hotkey == null) continue;
                // Hotkey strings must be Key member names; Enum.Parse throws ArgumentException for
                // any other text.
                var k = (Key)Enum.Parse(typeof(Key), d.Hotkey);
                // Shift with a hotkey asks for five of a unit in one order.
                if (kb[k].wasPressedThisFrame) { UseOption(id, shift ? 5 : 1); return; }
            }
        }

        public void RevealMap() => world.RevealAll = true;

        private void ChangeSpeed(float factor)
        {
            // Speed doubles or halves within 0.5 to 16: 8·2 gives 16, a further doubling stays at
            // 16, and 0.5·0.5 stays at 0.5.
            session.Speed = Mathf.Clamp(session.Speed * factor, 0.5f, 16f);
            Toast($"Speed {session.Speed:0.#}×");
        }

        public void SetMode(ModeKind m, string defId = null)
        {
            // Any line in progress is dropped, so a mode change never leaves stray line ghosts.
            if (lineFrom != null || lineGhosts.Count > 0) { lineFrom = null; ClearLineGhosts(); }
            Mode = m;
            BuildDefId = defId;
            // The single ghost survives only when the new defId matches it; UpdateGhost rebuilds
            // it otherwise.
            if (ghost != null && ghostDefId != defId) { Destroy(ghost); ghost = null; ghostDefId = null; }
            PanelVersion++;
        }

        private void ClickSelect(Vector2 m, bool add)
        {
            var hit = PickEntity(m);
            // An empty click clears the selection unless shift is held.
            if (hit == null) { if (!add) Select(new List<Entity>(), false, true); return; }
            float now = Time.unscaledTime;
            // A second click on the same entity within 0.35 s of unscaled time counts as a double
            // click.
            bool dbl = now - lastClickTime < 0.35f && lastClickId == hit.Id;
            lastClickTime = now;
            lastClickId = hit.Id;
            // A click on an entity of another team always replaces the selection, even with shift,
            // because add is passed only for own entities.
            if (dbl && hit.Team == Me)
            {
                // A double click on an own entity selects every entity of the player's team with
                // the same Def whose position is on screen.
                var same = Game.Entities.FindAll(o => o.Team == Me && o.Def == hit.Def && OnScreen(world.RenderPos(o)));
                Select(same, add);
            }
            else Select(new List<Entity> { hit }, hit.Team == Me && add);
        }

        private void BoxSelect(Vector2 a, Vector2 b, bool add)
        {
            // Normalise the corners so the drag may go in any direction.
            float lx = Mathf.Min(a.x, b.x), hx = Mathf.Max(a.x, b.x);
            float ly = Mathf.Min(a.y, b.y), hy = Mathf.Max(a.y, b.y);
            var units = Game.Entities.FindAll(e =>
            {
                if (e.Team != Me) return false;
                Vector3 s = Screen(world.RenderPos(e));
                return s.z > 0 && s.x >= lx && s.x <= hx && s.y >= ly && s.y <= hy;
            });
            // Mixed picks are filtered down to units only.
            var ownUnits = units.FindAll(e => e.IsUnit);
            // When the box holds both units and structures only the units are kept; structures are
            // selected only if no unit is inside.
            Select(ownUnits.Count > 0 ? ownUnits : units, add);
        }

        private void Command(Vector2 m, bool queue)
        {
            var own = Own();
            if (own.Count == 0) return;
            var units = own.FindAll(u => u.IsUnit);
            var builders = units.FindAll(u => u.Def.BuildOptions != null);
            // Visible entities are preferred to radar blips, and a wreck is looked for only when
            // no entity is under the cursor.
            var target = PickEntity(m) ?? PickBlip(m);
            var wreck = target == null ? PickWreck(m) : null;
            var g = GroundAt(m);
            Sound("order");

            // Rally point for own factories always.
            var facs = own.FindAll(e => e.Def.Factory);
            // Selected factories get a rally point from any right click that hits the ground,
            // alongside whatever order the units receive.
            if (facs.Count > 0 && g.HasValue)
            {
                Submit(new Command
                {
                    Type = CommandType.Rally, Units = Ids(facs),
                    X = Fix.F(g.Value.x), Z = Fix.F(g.Value.z)
                });
                Toast("Rally point set");
            }
            // A selection made only of structures stops after the rally point.
            if (units.Count == 0) return;

            // Order priority: attack a non-allied target, then help build an own unfinished
            // structure (builders only), then reclaim a wreck (builders only), then move to the
            // ground point. An allied target that matches none of these falls through to a move.
            if (target != null && !Game.Allied(target.Team, Me))
            {
                Submit(new Command { Type = CommandType.Attack, Units = Ids(units), Target = target.Id, Queue = queue });
                Markers.Add((world.RenderPos(target), Mats.Hex(0xFF5040), 0.6f));
            }
            else if (target != null && target.Team == Me && !target.Complete && builders.Count > 0)
            {
                Submit(new Command { Type = CommandType.Build, Units = Ids(builders), Target = target.Id, Queue = queue });
                Markers.Add((world.RenderPos(target), Mats.Hex(0x7DFF9A), 0.6f));
            }
            else if (wreck != null && builders.Count > 0)
            {
                Submit(new Command { Type = CommandType.Reclaim, Units = Ids(builders), Target = wreck.Id, Queue = queue });
                Markers.Add((WorldView.V(wreck.Pos), Mats.Hex(0xFFC93A), 0.6f));
            }
            else if (g.HasValue)
            {
                Submit(new Command
                {
                    Type = CommandType.Move, Units = Ids(units),
                    X = Fix.F(g.Value.x), Z = Fix.F(g.Value.z), Queue = queue
                });
                Markers.Add((g.Value, Mats.Hex(0x7DFF9A), 0.6f));
            }
        }

        private float lastPing = -10f;

        public void Ping(float x, float z)
        {
            // Limited to one ping per second of unscaled time; lastPing starts at -10 so the first
            // ping always goes through.
            if (session.ReadOnly || Time.unscaledTime - lastPing < 1f) return;
            lastPing = Time.unscaledTime;
            Submit(new Command { Type = CommandType.Ping, X = Fix.F(x), Z = Fix.F(z) });
        }

        public void ToggleRepeat()
        {
            var facs = Own().FindAll(f => f.Def.Factory);
            if (facs.Count == 0) return;
            // If any selected factory has repeat off, all are switched on; only when all are on
            // are they switched off. Target carries the flag as 1 or 0.
            bool on = facs.Exists(f => !f.Repeat);
            Submit(new Command { Type = CommandType.SetRepeat, Units = Ids(facs), Target = on ? 1 : 0 });
            Toast(on ? "Repeat on: finished units are queued again" : "Repeat off");
            Sound("click");
            PanelVersion++;
        }

        private void AreaCommand(Vector3 c, float r, bool queue)
        {
            var own = Own();
            // Builders take the reclaim part; armed units that can't build take the attack-move
            // part, so a unit that can both build and fight gets only the reclaim orders.
            var builders = own.FindAll(u => u.IsUnit && u.Def.BuildOptions != null);
            var armed = own.FindAll(u => u.IsUnit && u.Def.Weapon != null && u.Def.BuildOptions == null);
            Sound("order");

            if (builders.Count > 0)
            {
                // All wreckage in the circle, nearest first.
                var wrecks = Game.Wrecks.FindAll(w => !w.Dead && w.SeenBy[Me] &&
                    Vector2.Distance(new Vector2(w.Pos.X.ToFloat(), w.Pos.Z.ToFloat()),
                                     new Vector2(c.x, c.z)) <= r);
                // Greedy nearest-neighbour route: start from the first builder, then from each
                // chosen wreck pick the closest remaining one. With wrecks 3, 8 and 20 units out
                // on a line, the order is 3, 8, 20.
                var anchor = world.RenderPos(builders[0]);
                bool first = true;
                while (wrecks.Count > 0)
                {
                    int best = 0; float bestD = float.MaxValue;
                    for (int i = 0; i < wrecks.Count; i++)
                    {
                        float d = Vector3.Distance(WorldView.V(wrecks[i].Pos), anchor);
                        if (d < bestD) { bestD = d; best = i; }
                    }
                    var w = wrecks[best];
                    wrecks.RemoveAt(best);
                    // Only the first reclaim obeys the queue flag; later ones are always queued
                    // behind it so the chain runs in order.
                    Submit(new Command
                    {
                        Type = CommandType.Reclaim, Units = Ids(builders), Target = w.Id,
                        Queue = queue || !first
                    });
                    Markers.Add((WorldView.V(w.Pos), Mats.Hex(0xFFC93A), 0.6f));
                    anchor = WorldView.V(w.Pos);
                    first = false;
                }
                // first stays true only when the circle held no visible wreck.
                if (first) Toast("No wreckage there"); // loop never ran
            }
            // Armed units attack-move to the circle's center, so the radius affects only the
            // reclaim part.
            if (armed.Count > 0)
            {
                Submit(new Command
                {
                    Type = CommandType.AttackMove, Units = Ids(armed),
                    X = Fix.F(c.x), Z = Fix.F(c.z), Queue = queue
                });
                Markers.Add((c, Mats.Hex(0xFF9A40), 0.6f));
            }
        }

        // ---------------- command card ----------------

        public string[] CommandOptions()
        {
            var own = Own();
            // A complete builder unit's options take precedence over a factory's; with neither,
            // the card is empty.
            var bu = own.Find(u => u.IsUnit && u.Def.BuildOptions != null && u.Complete);
            if (bu != null) return bu.Def.BuildOptions;
            var fac = own.Find(u => u.Def.Factory && u.Complete);
            return fac != null ? fac.Def.BuildOptions : Array.Empty<string>();
        }

        public int QueuedCount(string defId)
        {
            int n = 0;
            foreach (var f in Own())
            {
                if (f.Def.Factory)
                {
                    foreach (var q in f.Queue) if (q == defId) n++;
                    // Counts the unit currently in production as well as queued entries, summed
                    // across all selected own factories.
                    if (f.Producing != null && f.Producing.DefId == defId) n++;
                }
            }
            return n;
        }

        public void UseOption(string defId, int count)
        {
            // Structures switch to build mode for placement; other kinds are produced at once by
            // every complete selected factory.
            if (Defs.Get(defId).Kind == Kind.Structure)
            {
                SetMode(ModeKind.Build, defId);
                return;
            }
            var facs = Own().FindAll(u => u.Def.Factory && u.Complete);
            if (facs.Count == 0) return;
            Submit(new Command { Type = CommandType.Produce, Units = Ids(facs), DefId = defId, Count = count });
            Sound("click");
            PanelVersion++;
        }

        public void Dequeue(string defId)
        {
            // Sent to every own selected factory, finished or not.
            Submit(new Command { Type = CommandType.CancelQueue, Units = Ids(Own().FindAll(u => u.Def.Factory)), DefId = defId });
            PanelVersion++;
        }

        // ---------------- building placement ----------------

        private GameObject ghost;
        private string ghostDefId;
        private Vector3 ghostPos;
        private bool ghostValid;
        private MeshRenderer[] ghostRenderers;

        private void PlaceBuild(bool queue)
        {
            if (Mode != ModeKind.Build) return;
            UpdateGhost();
            var def = Defs.Get(BuildDefId);
            // Validity comes from the ghost just refreshed, so placement uses exactly the snapped
            // spot that is shown.
            if (!ghostValid)
            {
                Toast(def.NeedsDeposit ? def.Name + " must go on an ore deposit" : "Can't build there");
                Sound("error");
                return;
            }
            Sound("order");
            // Every selected own builder unit receives the same order.
            var builders = Own().FindAll(u => u.IsUnit && u.Def.BuildOptions != null);
            Submit(new Command
            {
                Type = CommandType.Build, Units = Ids(builders), DefId = BuildDefId,
                X = Fix.F(ghostPos.x), Z = Fix.F(ghostPos.z), Queue = queue
            });
            // Without shift the mode ends after one placement; with shift further placements can
            // be queued.
            if (!queue) SetMode(ModeKind.None);
        }

        // --- line build: a row of structures by dragging ---

        private Vector3? lineFrom;
        /// <summary>
        /// Pooled ghosts for line points after the first; the single ghost marks the first point.
        /// </summary>
        private readonly List<(GameObject go, MeshRenderer[] r)> lineGhosts = new();
        /// <summary>
        /// Planned row positions, each with its own placement check; index 0 is the drag start.
        /// </summary>
        private readonly List<(Vector3 pos, bool ok)> linePlan = new();

        private void PlanLine()
        {
            linePlan.Clear();
            var def = Defs.Get(BuildDefId);
            var g = GroundAt(Mouse);
            if (lineFrom == null || g == null) return;
            var a = lineFrom.Value;
            var b = new Vector2(g.Value.x - a.x, g.Value.z - a.z);
            float step = def.Radius.ToFloat() * 2f + 1f;
            // Spacing is one diameter plus 1 unit, with at most 12 steps (13 structures). For
            // radius 2 the step is 5, so a 23-unit drag gives floor(4.6) = 4 steps, at 0, 5, 10,
            // 15 and 20.
            int n = Mathf.Min(12, Mathf.FloorToInt(b.magnitude / step));
            var dir = b.magnitude > 0.01f ? b.normalized : Vector2.zero;
            for (int i = 0; i <= n; i++)
            {
                // Each point is rounded to the 1-unit grid, matching the snapping of the single
                // ghost.
                var x = Fix.F(Mathf.Round(a.x + dir.x * step * i));
                var z = Fix.F(Mathf.Round(a.z + dir.y * step * i));
                linePlan.Add((new Vector3(x.ToFloat(), Game.Terrain.HeightAt(x, z).ToFloat(), z.ToFloat()),
                              Game.CanPlace(BuildDefId, x, z)));
            }
            // The pool only grows while dragging; spare ghosts are hidden below and destroyed only
            // by ClearLineGhosts.
            while (lineGhosts.Count < linePlan.Count - 1)
            {
                var go = Models.Build(BuildDefId, Me).Root;
                var r = go.GetComponentsInChildren<MeshRenderer>();
                foreach (var m in r) m.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lineGhosts.Add((go, r));
            }
            for (int i = 0; i < lineGhosts.Count; i++)
            {
                var (go, r) = lineGhosts[i];
                // Ghost i shows plan point i + 1, since point 0 is drawn by the single ghost.
                bool show = i + 1 < linePlan.Count;
                go.SetActive(show);
                if (!show) continue;
                var (pos, ok) = linePlan[i + 1];
                go.transform.position = pos;
                // Same snap as the single ghost: nearest of 4 headings, facing the map centre.
                go.transform.rotation = Quaternion.Euler(0,
                    Mathf.Round(Mathf.Atan2(-pos.x, -pos.z) / (Mathf.PI / 2)) * 90, 0);
                // Each ghost is tinted by its own point's placement check, so blocked points show
                // up in the row.
                var m = Mats.Soft(ok ? Mats.GhostOk : Mats.GhostBad);
                foreach (var mr in r) mr.sharedMaterial = m;
            }
            // Keeps the single ghost on the start point, because UpdateGhost returns early while a
            // line is active.
            if (ghost != null && linePlan.Count > 0) ghost.transform.position = linePlan[0].pos;
        }

        private void ClearLineGhosts()
        {
            foreach (var (go, _) in lineGhosts) Destroy(go);
            lineGhosts.Clear();
            linePlan.Clear();
        }

        private void PlaceLine(bool queue)
        {
            // A line of one point, a drag shorter than one step, falls back to a normal single
            // placement.
            if (linePlan.Count <= 1) { PlaceBuild(queue); return; }
            var builders = Own().FindAll(u => u.IsUnit && u.Def.BuildOptions != null);
            int n = 0;
            foreach (var (pos, ok) in linePlan)
            {
                if (!ok) continue;
                // Blocked points are skipped; only the first accepted point obeys the queue flag,
                // and the rest are queued after it.
                Submit(new Command
                {
                    Type = CommandType.Build, Units = Ids(builders), DefId = BuildDefId,
                    X = Fix.F(pos.x), Z = Fix.F(pos.z), Queue = queue || n > 0
                });
                n++;
            }
            if (n == 0) { Toast("Can't build there"); Sound("error"); return; }
            Sound("order");
            // The count of structures placed is reported when some points were blocked.
            if (n < linePlan.Count) Toast($"{n} of {linePlan.Count} placed; the rest were blocked");
            if (!queue) SetMode(ModeKind.None);
        }

        private void UpdateGhost()
        {
            if (Mode != ModeKind.Build)
            {
                if (ghost != null) { Destroy(ghost); ghost = null; ghostDefId = null; }
                return;
            }
            var def = Defs.Get(BuildDefId);
            if (ghostDefId != BuildDefId)
            {
                if (ghost != null) Destroy(ghost);
                ghost = Models.Build(BuildDefId, Me).Root;
                ghostDefId = BuildDefId;
                ghostRenderers = ghost.GetComponentsInChildren<MeshRenderer>();
                foreach (var r in ghostRenderers) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // While a line is active, position and tint come from PlanLine.
            if (lineFrom != null) return; // ghosts placed by PlanLine
            var g = GroundAt(Mouse);
            if (g == null) return;
            // Snap to a 1-unit grid, and to deposits.
            var x = Fix.F(Mathf.Round(g.Value.x));
            var z = Fix.F(Mathf.Round(g.Value.z));
            if (def.NeedsDeposit)
            {
                // Deposit structures snap onto the deposit found within 6 units of the cursor;
                // with none nearby they keep the grid position and CanPlace decides.
                int d = Game.DepositIndexAt(Fix.F(g.Value.x), Fix.F(g.Value.z), Fix.F(6));
                if (d >= 0) { x = Game.Terrain.Deposits[d].X; z = Game.Terrain.Deposits[d].Z; }
            }
            // A spot already claimed by a pending build order of the selection is taken.
            bool taken = Own().Exists(u => u.Orders.Exists(o => o.Type == OrderType.Build &&
                Fix.Hypot(o.X - x, o.Z - z) < Defs.Get(o.DefId).Radius + def.Radius));
            // A spot is refused if the game forbids it or if its circle overlaps a pending build
            // order of a selected own unit; the 1-unit grid is checked, not the raw cursor point.
            ghostValid = Game.CanPlace(BuildDefId, x, z) && !taken;
            ghostPos = new Vector3(x.ToFloat(), Game.Terrain.HeightAt(x, z).ToFloat(), z.ToFloat());
            ghost.transform.position = ghostPos;
            // Face the map centre: snap to the nearest of 4 headings.
            float yaw = Mathf.Round(Mathf.Atan2(-ghostPos.x, -ghostPos.z) / (Mathf.PI / 2)) * 90;
            // Yaw turns toward the origin in steps of 90°. At (30, 10), atan2(-30, -10) ≈ -1.89
            // rad; divided by π/2 that is -1.2, which rounds to -1, giving -90°.
            ghost.transform.rotation = Quaternion.Euler(0, yaw, 0);
            var m = Mats.Soft(ghostValid ? Mats.GhostOk : Mats.GhostBad);
            foreach (var r in ghostRenderers) r.sharedMaterial = m;
        }

        /// <summary>
        /// Null whenever there is no ghost, which is outside build mode.
        /// </summary>
        public Vector3? GhostPos => ghost != null ? ghostPos : null;

        /// <summary>
        /// Paired with lastClickId for the 0.35 s double-click test in ClickSelect.
        /// </summary>
        private float lastClickTime;
    }
}

/*
 * Builds and drives the in-game heads-up display in Unity UI Toolkit: top resource bar, player
 * list, selection panel with command buttons, minimap, menus, spectator and replay bars, end
 * screen, and world-anchored health bars. Init must run first; it creates every element, hands
 * callbacks to the controls and camera objects, and subscribes DrawLines to the render pipeline so
 * GL lines (orders, ranges, radar blips, pings) draw after the main camera. Each frame, Update
 * refreshes the cheap overlays, and every 0.1 s of unscaled time it rebuilds the heavier panels
 * and repaints the minimap texture. Handle turns simulation events into toasts, alert pings and
 * team markers. Most readouts follow the viewed team (Me), while surrender, tribute and the "you"
 * labels follow the local seat (You).
 */
using System;
using System.Collections.Generic;
using FluxWar.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FluxWar.View
{
    /// <summary>
    /// All UI Toolkit, built in code.
    /// </summary>
    public sealed class Hud : MonoBehaviour
    {
        private GameSession session;
        /// <summary>
        /// Shortcut into the session's simulation; Update bails out while this is null, so nothing
        /// below it runs before a game exists.
        /// </summary>
        private Game Game => session.Game;
        /// <summary>
        /// Team the HUD currently reads from (resources, fog, minimap orientation); SetView can
        /// change it through session.ViewAs while spectating.
        /// </summary>
        private int Me => session.PlayerTeam;
        /// <summary>
        /// The local player's own seat, used for surrender, tribute, defeat and "you" labels even
        /// while another team is being viewed.
        /// </summary>
        private int You => session.LocalTeam;
        private WorldView world;
        private RtsCamera rts;
        private Controls controls;
        private VisualElement root;

        private VisualElement overlay;
        private VisualElement panel;
        private VisualElement info;
        private VisualElement commands;
        /// <summary>
        /// Per resource key ("ore", "charge"): the bar track, its fill, and the value, income and
        /// outflow labels that UpdateTopBar writes into.
        /// </summary>
        private readonly Dictionary<string, (VisualElement track, VisualElement fill, Label val, Label inc, Label outc)> bars = new();
        /// <summary>
        /// Reusable overlay elements for health and progress bars; UpdateBars shows the first N it
        /// needs each frame and hides the rest instead of creating and destroying elements.
        /// </summary>
        private readonly List<VisualElement> barPool = new();
        /// <summary>
        /// Reusable rank pips, managed the same way as barPool.
        /// </summary>
        private readonly List<VisualElement> pipPool = new();
        private VisualElement minimap;
        private VisualElement help;
        private VisualElement endscreen;
        private VisualElement toast;
        private VisualElement selbox;
        private Label toastText;
        private Label unitCount;
        private Label clock;
        private Label endTitle;
        private Label endSub;
        private VisualElement endStats;
        private VisualElement menu;
        private VisualElement menuBox;
        /// <summary>
        /// True only when opening the menu paused the game, so closing it unpauses just that pause
        /// and leaves a pause the player set beforehand alone.
        /// </summary>
        private bool pausedByMenu;
        private Button muteBtn;
        /// <summary>
        /// Set by the owner to flip the audio state and return the new muted flag; the default
        /// leaves the game unmuted.
        /// </summary>
        public Func<bool> MuteToggle = () => false;

        /// <summary>
        /// hudT counts down to the next 0.1 s panel refresh and toastT to the toast fading out;
        /// alertAt holds the game time of the last "under attack" alert and starts far in the past
        /// so the first alert is never held back.
        /// </summary>
        private float hudT, toastT, alertAt = -999f;
        private Texture2D miniTex;
        private Color32[] miniBase, miniPx;
        /// <summary>
        /// Minimap texture size; at one pixel per world unit, with the map centred on pixel 128, it
        /// covers world coordinates −128 to 128 on both axes.
        /// </summary>
        private const int MiniRes = 256;
        private Material lineMat;
        /// <summary>
        /// Signature of the last command-button layout; UpdatePanel rebuilds the buttons only when
        /// a freshly built signature differs.
        /// </summary>
        private string panelKey = "";
        private bool ended;
        private VisualElement playerList;
        private VisualElement outPanel;
        private VisualElement tip;
        private bool outShown;
        private VisualElement netBanner;
        private Label netBannerText;
        private Button watchBtn;
        private VisualElement replayFill;
        private Label replayTime, replayStatus;
        private Button replayPause;
        /// <summary>
        /// Replay speed buttons paired with the rate they set, so the active one can be
        /// highlighted.
        /// </summary>
        private readonly List<(Button, float)> speedButtons = new();
        /// <summary>
        /// View-switch buttons paired with their team, where −1 means the whole map.
        /// </summary>
        private readonly List<(Button, int)> viewButtons = new();
        private bool desyncShown;
        /// <summary>
        /// Signature of the player-list state; clearing it forces UpdatePlayers to rebuild on its
        /// next pass.
        /// </summary>
        private string playerListKey = "";
        /// <summary>
        /// Minimap pings: world position, remaining lifetime in seconds and colour; DrawMinimap
        /// ages them by 0.1 per repaint.
        /// </summary>
        private readonly List<(Vector3 p, float ttl, Color32 c)> pings = new();
        /// <summary>
        /// World-space ping beacons, aged by unscaled frame time inside DrawLines.
        /// </summary>
        private readonly List<(Vector3 p, float ttl, Color c)> teamPings = new();
        private VisualElement specBar;
        private VisualElement liveStats;
        private float liveStatsT;

        /// <summary>
        /// Must run before the first Update or DrawLines; it clears the given root and rebuilds the
        /// whole HUD tree, so calling it again replaces the previous layout.
        /// </summary>
        public void Init(VisualElement uiRoot, GameSession s, WorldView w, RtsCamera cam, Controls c, bool muted)
        {
            session = s; world = w; rts = cam; controls = c; root = uiRoot;
            // Clearing first drops any elements left from an earlier Init on the same root.
            root.Clear();

            var app = UiRoot.Add(root, new VisualElement(), classes: "root");
            // Containers that ignore picking let clicks fall through to the world, and
            // PointerOverUi only counts elements whose picking mode is Position.
            app.pickingMode = PickingMode.Ignore;

            // ---- world-space overlay (bars, ranges) ----
            overlay = UiRoot.Add(app, new VisualElement(), "overlay", "root");
            // The overlay spans the screen behind the panels; PointerOverUi also excludes it by
            // reference so bars over units never block world clicks.
            overlay.pickingMode = PickingMode.Ignore;
            selbox = UiRoot.Add(overlay, new VisualElement(), "selbox");
            selbox.pickingMode = PickingMode.Ignore;

            // ---- top bar ----
            var top = UiRoot.Add(app, new VisualElement(), "topbar");
            // Both resource bars are built the same way, and each key doubles as a style class so
            // the fill can be coloured per resource.
            foreach (string k in new[] { "ore", "charge" })
            {
                var res = UiRoot.Add(top, new VisualElement(), classes: "res");
                UiRoot.Text(res, k == "ore" ? "Ore" : "Charge", "res-label", k);
                var track = UiRoot.Add(res, new VisualElement(), classes: "track");
                var fill = UiRoot.Add(track, new VisualElement(), classes: new[] { "fill", k });
                bars[k] = (track, fill, UiRoot.Text(res, "", "val"), UiRoot.Text(res, "", "in"), UiRoot.Text(res, "", "out"));
            }
            UiRoot.Add(top, new VisualElement(), classes: "spacer");
            unitCount = UiRoot.Text(top, "", "stat");
            clock = UiRoot.Text(top, "0:00", "stat");
            // The button asks the owner to toggle audio and then shows whichever state MuteToggle
            // reports back.
            muteBtn = UiRoot.Add(top, new Button(() => SetMuted(MuteToggle())), classes: "round-btn");
            muteBtn.text = "♪";
            var helpBtn = UiRoot.Add(top, new Button(ToggleHelp), classes: "round-btn");
            helpBtn.text = "?";

            // ---- selection panel ----
            panel = UiRoot.Add(app, new VisualElement(), "panel", "panel");
            info = UiRoot.Add(panel, new VisualElement(), "sel-info");
            commands = UiRoot.Add(panel, new VisualElement(), "commands");

            // ---- tip ----
            tip = UiRoot.Add(app, new VisualElement(), "tip", "panel", "hidden");
            tip.pickingMode = PickingMode.Ignore;

            // ---- minimap ----
            minimap = UiRoot.Add(app, new VisualElement(), "minimap");
            BuildMinimap();
            minimap.RegisterCallback<PointerDownEvent>(MinimapPointer);
            // Dragging with the primary button held (bit 1 of pressedButtons) keeps moving the
            // camera, so the minimap can be scrubbed.
            minimap.RegisterCallback<PointerMoveEvent>(e =>
            {
                if ((e.pressedButtons & 1) != 0) MinimapLook(e.localPosition);
            });

            // ---- toast ----
            toast = UiRoot.Add(app, new VisualElement(), "toast");
            toast.pickingMode = PickingMode.Ignore;
            toastText = UiRoot.Text(toast, "");
            toastText.name = "toast-text";
            // Toasts start invisible; Toast raises the opacity and Update drops it again when the
            // timer runs out.
            toast.style.opacity = 0;

            // ---- help ----
            help = UiRoot.Add(app, new VisualElement(), "help", "panel", "hidden");
            UiRoot.Text(help, "Worldwide — controls", "help-title");
            foreach (string l in new[]
            {
                "Left-drag select · double-click all of a type · Shift add",
                "Right-click move / attack / reclaim wreck / assist build",
                "Shift + right-click queue orders",
                "Right-drag a circle: builders reclaim every wreck inside · drag while placing a building: a row",
                "Alt + click (map or minimap): mark a spot for your team · R repeat a factory's queue",
                "Teammates: send ore or charge from the player list at the top left",
                "A attack-move · S stop · Esc cancel, or the menu (surrender, leave, quit)",
                "Z X B C V build or produce (see buttons)",
                "Ctrl/⌘ + 1–9 set group · 1–9 recall",
                "Arrows / screen edge pan · wheel zoom · Q/E rotate · middle-drag pan",
                "Space jump to commander · P pause · M mute · F8 reveal map (debug)"
            })
                UiRoot.Text(help, "• " + l);
            UiRoot.Text(help, "Ore and charge flow continuously; anything under construction drains them, and running dry slows building. " +
                "You only see what your units (and your teammates') see. Lose your commander and you're out; the last team with a commander standing wins.",
                classes: "muted");

            // ---- player list (top-left) ----
            playerList = UiRoot.Add(app, new VisualElement(), "players", "panel");

            // ---- "you're out" ----
            outPanel = UiRoot.Add(app, new VisualElement(), "outpanel", "panel", "hidden");
            UiRoot.Text(outPanel, "You're out", "sel-name");
            UiRoot.Text(outPanel, "Your commander has fallen. The others play on; you can watch the whole map until the end.", "muted").style.whiteSpace = WhiteSpace.Normal;
            var outRow = UiRoot.Add(outPanel, new VisualElement(), classes: "online-row");
            UiRoot.Add(outRow, new Button(() => StartSpectating()) { text = "Keep watching" }, classes: "level");
            UiRoot.Add(outRow, new Button(() => App.Restart()) { text = "Leave" }, classes: "level");

            // ---- game menu ----
            menu = UiRoot.Add(app, new VisualElement(), "gamemenu", "hidden");
            menuBox = UiRoot.Add(menu, new VisualElement(), "gamemenu-box", "panel");
            // Escape handling in the controls reaches the menu through these two delegates;
            // MenuOpen reads the hidden class, so it is the single source for whether the menu is
            // up.
            controls.ToggleMenu = ToggleMenu;
            controls.MenuOpen = () => !menu.ClassListContains("hidden");

            // ---- connection status ----
            netBanner = UiRoot.Add(app, new VisualElement(), "netbanner", "hidden");
            netBanner.pickingMode = PickingMode.Ignore;
            netBannerText = UiRoot.Text(netBanner, "");

            // ---- end screen ----
            endscreen = UiRoot.Add(app, new VisualElement(), "endscreen", "hidden");
            endTitle = UiRoot.Text(endscreen, "");
            endTitle.name = "end-title";
            endSub = UiRoot.Text(endscreen, "");
            endSub.name = "end-sub";
            endStats = UiRoot.Add(endscreen, new VisualElement(), "end-stats", "panel");
            var endRow = UiRoot.Add(endscreen, new VisualElement(), classes: "online-row");
            UiRoot.Add(endRow, new Button(() => App.Restart()) { text = "Play again" }, classes: "big-btn");
            // Saves the replay on demand, then opens the viewer only if saving produced one.
            watchBtn = UiRoot.Add(endRow, new Button(() =>
            {
                session.SaveReplay();
                if (session.Saved != null) App.Watch(session.Saved);
            }) { text = "Watch replay" }, classes: "big-btn");

            BuildSpecBar(app);
            liveStats = UiRoot.Add(app, new VisualElement(), "live-stats", "panel", "hidden");
            liveStats.pickingMode = PickingMode.Ignore;
            // In replay viewing the live stats panel sits lower, which leaves room for the replay
            // bar built next.
            if (session.Watching) liveStats.style.top = 186;
            if (session.Watching) BuildReplayBar(app);

            // The controls and the camera both ask this HUD whether the pointer is over UI before
            // they treat input as world input.
            controls.PointerOverUi = PointerOverUi;
            controls.Toast = Toast;
            controls.ToggleHelp = ToggleHelp;
            rts.PointerOverUi = PointerOverUi;
            SetMuted(muted);
            lineMat = Mats.Soft(Color.white, null, onTop: true);
            // The render pipeline raises this event after each camera renders; DrawLines filters
            // for the RTS camera itself. OnDestroy must remove the handler, because the static
            // event would otherwise keep calling into a destroyed HUD.
            UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += DrawLines;
        }

        private void OnDestroy()
        {
            UnityEngine.Rendering.RenderPipelineManager.endCameraRendering -= DrawLines;
        }

        /// <summary>
        /// Used only when watching a replay: it hides the command buttons, moves the toast below
        /// the bar, and adds time, pause, speed, view and exit controls plus a progress track.
        /// </summary>
        private void BuildReplayBar(VisualElement main)
        {
            commands.style.display = DisplayStyle.None;
            toast.style.top = 168;
            var bar = UiRoot.Add(main, new VisualElement(), "replaybar", "panel");
            var row = UiRoot.Add(bar, new VisualElement(), classes: "online-row");
            UiRoot.Text(row, "REPLAY", "replay-tag");
            replayTime = UiRoot.Text(row, "", "replay-time");
            replayPause = UiRoot.Add(row, new Button(() => session.Paused = !session.Paused) { text = "Pause" }, classes: "level");
            // Each iteration's rate is a fresh variable, so every button's lambda sets its own
            // speed.
            foreach (float rate in new[] { 1f, 2f, 4f, 8f, 16f })
            {
                speedButtons.Add((UiRoot.Add(row, new Button(() => session.Speed = rate) { text = $"{rate}×" }, classes: "level"), rate));
            }
            var views = UiRoot.Add(bar, new VisualElement(), classes: "online-row");
            ViewRow(views);
            // The replay instance is captured now, so Restart reopens this same recording.
            var replay = session.Playback.Replay;
            UiRoot.Add(views, new VisualElement(), classes: "spacer");
            UiRoot.Add(views, new Button(ToggleLiveStats) { text = "Stats" }, classes: "level");
            UiRoot.Add(views, new Button(() => App.Watch(replay)) { text = "Restart" }, classes: "level");
            UiRoot.Add(views, new Button(() => App.Restart()) { text = "Exit" }, classes: "level");
            var track = UiRoot.Add(bar, new VisualElement(), classes: "replay-track");
            replayFill = UiRoot.Add(track, new VisualElement(), classes: "replay-fill");
            replayStatus = UiRoot.Text(bar, "", "status");
        }

        /// <summary>
        /// The "Everything" button uses team −1; the loop adds one button per seat, tinted in that
        /// team's colour.
        /// </summary>
        private void ViewRow(VisualElement row)
        {
            UiRoot.Text(row, "View", "muted");
            viewButtons.Add((UiRoot.Add(row, new Button(() => SetView(-1)) { text = "Everything" }, classes: "level"), -1));
            for (int t = 0; t < Game.Players; t++)
            {
                // The loop counter is shared across iterations, so it is copied for the lambda;
                // without the copy every button would see the final value, Game.Players.
                int team = t;
                var b = UiRoot.Add(row, new Button(() => SetView(team)) { text = ShortName(t) }, classes: "level");
                b.style.color = Mats.TeamColors[t];
                viewButtons.Add((b, t));
            }
        }

        /// <summary>
        /// Team −1 reveals the whole map. Any other team switches the session's viewpoint to that
        /// team and centres the camera on its commander, or on its base position once the commander
        /// is dead.
        /// </summary>
        private void SetView(int team)
        {
            world.RevealAll = team < 0;
            if (team >= 0)
            {
                session.ViewAs(team);
                var cmd = Game.Commanders[team];
                var p = !cmd.Dead ? cmd.Pos : new FVec3(Game.Terrain.Bases[team].X, Fix.Zero, Game.Terrain.Bases[team].Z);
                rts.LookAt(p.X.ToFloat(), p.Z.ToFloat());
            }
            // Clearing the key makes the player list redraw its "watching" marker, and the minimap
            // base is redrawn because its orientation follows the viewed team.
            playerListKey = "";
            DrawMinimapBase();
        }

        private void UpdateViewButtons()
        {
            // "Everything" lights while the map is revealed; a team button lights only when the
            // map is not revealed and that team is the one being viewed.
            foreach (var (b, t) in viewButtons) b.EnableInClassList("on", t < 0 ? world.RevealAll : !world.RevealAll && Me == t);
        }

        /// <summary>
        /// Turns a defeated player's screen into a spectator layout: out panel and command buttons
        /// hidden, toast moved below the spectator bar, whole map revealed.
        /// </summary>
        private void StartSpectating()
        {
            outPanel.AddToClassList("hidden");
            commands.style.display = DisplayStyle.None;
            toast.style.top = 128;
            specBar.RemoveFromClassList("hidden");
            SetView(-1);
        }

        private void BuildSpecBar(VisualElement main)
        {
            specBar = UiRoot.Add(main, new VisualElement(), "specbar", "panel", "hidden");
            var row = UiRoot.Add(specBar, new VisualElement(), classes: "online-row");
            UiRoot.Text(row, "WATCHING", "replay-tag");
            ViewRow(row);
            UiRoot.Add(row, new VisualElement(), classes: "spacer");
            UiRoot.Add(row, new Button(ToggleLiveStats) { text = "Stats" }, classes: "level");
            UiRoot.Add(row, new Button(() => App.Restart()) { text = "Leave" }, classes: "level");
        }

        /// <summary>Switches to the spectator view, optionally looking at one team.</summary>
        public void Spectate(int team)
        {
            // Does nothing unless the session is in spectator mode; a team of −1 keeps the
            // whole-map view that StartSpectating sets.
            if (!session.Spectating) return;
            StartSpectating();
            if (team >= 0) SetView(team);
        }

        public void ShowLiveStats()
        {
            // Only ever opens the panel; calling it while the panel is shown leaves it shown.
            if (liveStats.ClassListContains("hidden")) ToggleLiveStats();
        }

        private void ToggleLiveStats()
        {
            liveStats.ToggleInClassList("hidden");
            // A zero timer makes the next UpdateLiveStats pass refill the panel straight away
            // instead of waiting half a second.
            liveStatsT = 0;
        }

        private void UpdateLiveStats()
        {
            // Hidden panels are skipped, and so is everything after the game ends, since the end
            // screen shows its own stats.
            if (liveStats.ClassListContains("hidden") || ended) return;
            liveStatsT -= Time.unscaledDeltaTime;
            if (liveStatsT > 0) return;
            // Refills at most every 0.5 s of unscaled time, so the table keeps updating at any
            // replay speed and even while paused.
            liveStatsT = 0.5f;
            FillStats(liveStats);
        }

        private void UpdateReplayBar()
        {
            var pl = session.Playback;
            // Ticks become whole seconds by integer division; for example, with Hz 30, tick 2250
            // gives 75 s, shown as "1:15".
            int sec = Game.Tick / Game.Hz, total = pl.Replay.Ticks / Game.Hz;
            replayTime.text = $"{sec / 60}:{sec % 60:00} / {total / 60}:{total % 60:00}";
            // Max(1, …) avoids dividing by zero for an empty recording, and the clamp keeps the
            // fill at 100% once playback runs past the recorded length.
            replayFill.style.width = Length.Percent(Mathf.Clamp01((float)Game.Tick / Mathf.Max(1, pl.Replay.Ticks)) * 100);
            replayPause.text = session.Paused ? "Play" : "Pause";
            foreach (var (b, r) in speedButtons) b.EnableInClassList("on", Mathf.Approximately(session.Speed, r));
            UpdateViewButtons();
            string outcome = "";
            // Game.Winner holds an alliance; "win" is used for a side with more than one seat and
            // "wins" for a lone player.
            if (Game.Winner >= 0)
                outcome = session.SideLabel(Game.Winner) + " " + (SideSize(Game.Winner) > 1 ? "win" : "wins") + ".";
            if (pl.Finished)
            {
                // Matched is a nullable bool, so the drift note appears only when a comparison was
                // made and failed, never when it is unknown.
                string note = pl.Matched == false ? " (Playback drifted from the original game.)" : "";
                outcome = (outcome == "" ? "End of recording." : outcome) + note;
                // If neither the recording nor the replayed game has a winner, this wording
                // replaces any text built above.
                if (pl.Replay.Winner < 0 && Game.Winner < 0)
                    outcome = "End of recording: the game was left before it was decided.";
            }
            replayStatus.text = outcome;
        }

        // ---------------------------------------------------------------- menu

        private void ToggleMenu()
        {
            // Opening and closing go through separate methods so the pause bookkeeping in each
            // always runs.
            if (!menu.ClassListContains("hidden")) { CloseMenu(); return; }
            OpenMenu();
        }

        private void OpenMenu()
        {
            // Solo only: online there is no pausing, and pausing on your own
            // screen does not pause the game for the team anyway.
            pausedByMenu = !session.Networked && !session.Watching && !session.Paused;
            // A game the player had already paused stays paused when the menu closes, because
            // pausedByMenu is then false.
            if (pausedByMenu) session.Paused = true;
            menu.RemoveFromClassList("hidden");
            MenuMain();
        }

        private void CloseMenu()
        {
            menu.AddToClassList("hidden");
            if (pausedByMenu) session.Paused = false;
            pausedByMenu = false;
        }

        /// <summary>
        /// Rebuilds the main menu from scratch each time, so labels such as the sound toggle and
        /// the surrender option reflect the current state.
        /// </summary>
        private void MenuMain()
        {
            menuBox.Clear();
            // "Paused" is shown only in a non-networked session that is currently paused.
            UiRoot.Text(menuBox, session.Paused && !session.Networked ? "Paused" : "Menu", "menu-title");
            MenuButton("Resume", CloseMenu);
            // Surrender is offered only to a playing local seat that is not yet defeated, in a
            // game with no winner.
            if (!session.Watching && Game.Winner < 0 && !Game.Defeated[You]) MenuButton("Surrender", MenuSurrender);
            MenuButton("Controls", () => { CloseMenu(); ToggleHelp(); });
            // The button label reads the mute icon's current text; the action rebuilds the menu so
            // the label flips right away.
            MenuButton(muteBtn.text == "×" ? "Sound on" : "Sound off", () => { SetMuted(MuteToggle()); MenuMain(); });
            // Read-only sessions get "Stop watching"; a networked game still in progress warns
            // that the computer takes over the seat; every other case exits to the main menu.
            string leave = session.ReadOnly ? "Stop watching" :
                session.Networked && Game.Winner < 0 ? "Leave game (the computer plays on for you)" : "Exit to main menu";
            MenuButton(leave, () => App.Restart());
            MenuButton("Quit Worldwide", () => Application.Quit());
        }

        /// <summary>
        /// Swaps the menu contents for a confirmation page; Cancel returns to the main page instead
        /// of closing the menu.
        /// </summary>
        private void MenuSurrender()
        {
            menuBox.Clear();
            UiRoot.Text(menuBox, "Surrender?", "menu-title");
            // With more than two seats the text says the others play on and the player can watch;
            // with two seats it says the game ends.
            string others = Game.Players > 2 ? "The others play on, and you can watch." : "The game ends.";
            UiRoot.Text(menuBox, "Your commander and everything you have will be destroyed. " + others, "muted").style.whiteSpace = WhiteSpace.Normal;
            var row = UiRoot.Add(menuBox, new VisualElement(), classes: "online-row");
            row.style.justifyContent = Justify.Center;
            UiRoot.Add(row, new Button(() => { session.Resign(); CloseMenu(); }) { text = "Surrender" }, classes: new[] { "big-btn", "danger" });
            UiRoot.Add(row, new Button(MenuMain) { text = "Cancel" }, classes: "random-btn");
        }

        private Button MenuButton(string text, Action act, string cls = "menu-btn")
        {
            var b = new Button(act) { text = text };
            return UiRoot.Add(menuBox, b, classes: cls);
        }

        public void SetMuted(bool m) { muteBtn.text = m ? "×" : "♪"; }

        private void ToggleHelp() => help.ToggleInClassList("hidden");

        /// <summary>
        /// True only when the topmost element under the mouse accepts picking and is not the world
        /// overlay; with no panel or no mouse it answers false, so input goes to the world.
        /// </summary>
        public bool PointerOverUi()
        {
            var p = root?.panel;
            var m = UnityEngine.InputSystem.Mouse.current;
            if (p == null || m == null) return false;
            Vector2 s = m.position.ReadValue();
            // Input System mouse positions count y from the bottom of the screen while panel
            // picking counts from the top, so y is flipped before conversion.
            var hit = p.Pick(RuntimePanelUtils.ScreenToPanel(p, new Vector2(s.x, Screen.height - s.y)));
            return hit != null && hit.pickingMode == PickingMode.Position && hit != overlay;
        }

        // ---------------------------------------------------------------- toasts

        public void Toast(string text) { toastText.text = text; toast.style.opacity = 1; toastT = 2.5f; }

        /// <summary>
        /// Turns simulation events into HUD feedback: command messages, tribute notices, team map
        /// markers, and throttled "under attack" alerts for the viewed team's units.
        /// </summary>
        public void Handle(GameEvent ev)
        {
            // Command messages are toasted when their Size field equals the viewed team or is −2.
            if (ev.Type == Sim.EventType.Command && (ev.Size == Me || ev.Size == -2)) Toast(ev.Text);
            // Tribute events carry the ore amount in Pos.X and the charge amount in Pos.Z,
            // matching the X and Z fields that Give submits.
            if (ev.Type == Sim.EventType.Tribute && (ev.Recipient == You || ev.From == You))
            {
                if (!session.ReadOnly)
                {
                    var bits = new List<string>();
                    // Only resources that were actually sent are named, so a 200-ore gift reads
                    // "200 ore" and a gift of both reads "200 ore and 200 charge".
                    if (ev.Pos.X > Fix.Zero) bits.Add($"{Mathf.FloorToInt(ev.Pos.X.ToFloat())} ore");
                    if (ev.Pos.Z > Fix.Zero) bits.Add($"{Mathf.FloorToInt(ev.Pos.Z.ToFloat())} charge");
                    string what = string.Join(" and ", bits);
                    Toast(ev.Recipient == Me ? $"{ShortName(ev.From)} sent you {what}" : $"Sent {what} to {ShortName(ev.Recipient)}");
                    if (ev.Recipient == Me) App.Sfx?.Ui("produced");
                }
            }
            // Markers are shown to allies of the sender, or to everyone while watching, and go
            // into both lists so they appear in the world and on the minimap.
            if (ev.Type == Sim.EventType.Ping && (session.Watching || Game.Allied(ev.From, Me)))
            {
                Vector3 w = WorldView.V(ev.Pos);
                Color c = Mats.TeamColors[ev.From];
                teamPings.Add((w, 4f, c));
                pings.Add((w, 4f, c));
                if (ev.From != Me) Toast($"{ShortName(ev.From)} marked the map");
                App.Sfx?.Ui("alert");
            }
            // Only damage to the viewed team's entities raises an alert, and never in read-only
            // sessions or after the game is decided.
            if (ev.Type != Sim.EventType.Damaged || ev.Entity.Team != Me || session.ReadOnly || Game.Winner >= 0) return;
            float now = Game.Time.ToFloat();
            var wp = WorldView.V(ev.Entity.Pos);
            var sp = rts.Cam.WorldToScreenPoint(wp);
            bool onScreen = sp.z > 0 && sp.x >= 0 && sp.y >= 0 && sp.x <= Screen.width && sp.y <= Screen.height;
            // At most one alert per 15 s of game time, and none at all when the damaged entity is
            // already on screen (in front of the camera and inside the screen bounds).
            if (now - alertAt < 15 || onScreen) return;
            alertAt = now;
            Toast($"{ev.Entity.Def.Name} under attack");
            App.Sfx?.Ui("alert");
            // The red minimap ring lasts 3 s, shorter than the 4 s team markers.
            pings.Add((wp, 3f, new Color32(255, 80, 60, 255)));
        }

        // ---------------------------------------------------------------- per-frame

        private void Update()
        {
            // No game means no state to show; DrawLines has the same guard.
            if (Game == null) return;

            hudT -= Time.unscaledDeltaTime;
            // Panel text, the player list, the minimap texture and the replay bar refresh every
            // 0.1 s of unscaled time rather than every frame, because they rebuild elements or
            // repaint 65,536 pixels.
            if (hudT <= 0)
            {
                hudT = 0.1f;
                UpdateTopBar();
                UpdatePlayers();
                UpdatePanel();
                DrawMinimap();
                if (session.Watching) UpdateReplayBar();
                if (session.Spectating) UpdateViewButtons();
                UpdateLiveStats();
            }
            if (toastT > 0) { toastT -= Time.unscaledDeltaTime; if (toastT <= 0) toast.style.opacity = 0; }

            // Bars, the drag box and the connection banner follow the camera and pointer, so they
            // update every frame.
            UpdateBars();
            UpdateSelBox();
            UpdateNet();

            // End of game, shown once through the ended flag: the replay is saved first so the
            // Watch button appears only if saving succeeded; replay viewing skips this and reports
            // the outcome in its bar instead.
            if (Game.Winner >= 0 && !ended && !session.Watching)
            {
                ended = true;
                session.SaveReplay();
                watchBtn.style.display = session.Saved != null ? DisplayStyle.Flex : DisplayStyle.None;
                endscreen.RemoveFromClassList("hidden");
                // Winner is an alliance index, so victory is judged by the local seat's alliance,
                // not its seat number.
                bool win = Game.Winner == Game.Alliance[You];
                endTitle.text = win ? "Victory" : "Defeat";
                // A two-player game names the fallen commander; in the two-seat case the other
                // seat is 1 − You.
                endSub.text = Game.Players == 2
                    ? (win ? $"The enemy {Game.Commanders[1 - You].Def.Name} has fallen." : $"Your {Game.Commanders[You].Def.Name} was destroyed.")
                    : (win ? (SideSize(Game.Winner) > 1 ? "Your team is the last one standing." : "Yours is the last commander standing.")
                           : $"{session.SideLabel(Game.Winner)} {(SideSize(Game.Winner) > 1 ? "win" : "wins")}.");
                outPanel.AddToClassList("hidden");
                specBar.AddToClassList("hidden");
                liveStats.AddToClassList("hidden");
                FillStats(endStats);
            }
            else if (!ended && !session.Watching && Game.Defeated[You] && !outShown)
            {
                // The "you're out" panel appears once; outShown stops it reappearing after the
                // player dismisses it.
                outShown = true;
                outPanel.RemoveFromClassList("hidden");
            }
        }

        /// <summary>
        /// Uses the name from the start settings when there is one, then the faction's display
        /// name, then "Player n" with a 1-based seat number.
        /// </summary>
        private string ShortName(int t)
        {
            string n = session.Start.NameOf(t);
            return !string.IsNullOrEmpty(n) ? n : (Defs.Factions.TryGetValue(Game.Factions[t], out var f) ? f.Name : $"Player {t + 1}");
        }

        /// <summary>
        /// Counts seats whose alliance matches; for example, alliances [0, 1, 0] give a size of 2
        /// for alliance 0.
        /// </summary>
        private int SideSize(int alliance)
        {
            int n = 0;
            foreach (var a in Game.Alliance) if (a == alliance) n++;
            return n;
        }

        /// <summary>
        /// Rebuilds the player list only when the state signature changes, so buttons are not torn
        /// down while being clicked.
        /// </summary>
        private void UpdatePlayers()
        {
            var key = new System.Text.StringBuilder();
            // One character per seat (x defeated, g gone from a networked game, o otherwise), then
            // the local seat's state and the viewed team; for example, three seats with seat 1 out
            // while viewing team 0 give "oxoO0".
            for (int t = 0; t < Game.Players; t++) key.Append(Game.Defeated[t] ? 'x' : session.Networked && session.Lockstep.IsGone(t) ? 'g' : 'o');
            key.Append(Game.Defeated[You] ? 'X' : 'O').Append(Me); // viewing another team redraws the list
            if (key.ToString() == playerListKey) return;
            playerListKey = key.ToString();
            playerList.Clear();
            bool teams = false;
            // Team headers are shown only if at least two seats share an alliance.
            for (int a = 0; a < Game.Players; a++) for (int b = 0; b < a; b++) if (Game.Alliance[a] == Game.Alliance[b]) teams = true;
            var order = new List<int>();
            for (int t = 0; t < Game.Players; t++) order.Add(t);
            // Seats are grouped by alliance, then ordered by seat within each group, so each team
            // header is emitted once before its members.
            order.Sort((a, b) => Game.Alliance[a] != Game.Alliance[b] ? Game.Alliance[a].CompareTo(Game.Alliance[b]) : a.CompareTo(b));
            int shown = int.MinValue;
            foreach (int t in order)
            {
                if (teams && Game.Alliance[t] != shown)
                {
                    shown = Game.Alliance[t];
                    UiRoot.Text(playerList, $"Team {shown + 1}" + (Game.Alliance[t] == Game.Alliance[You] && !session.Watching ? " (yours)" : ""), "players-team");
                }
                var row = UiRoot.Add(playerList, new VisualElement(), classes: "players-row");
                var swatch = UiRoot.Add(row, new VisualElement(), classes: "seat-color");
                swatch.style.backgroundColor = Mats.TeamColors[t];
                string who = session.PlayerLabel(t) + (t == You && !session.Watching ? " — you" : "") + (t == Me && t != You ? " — watching" : "");
                if (Game.Defeated[t]) who += " — out";
                else if (session.Networked && session.Lockstep.IsGone(t)) who += " — left (AI playing)";
                UiRoot.Text(row, who, Game.Defeated[t] ? "players-out" : "players-name").pickingMode = PickingMode.Ignore;
                // Gift buttons appear only for living allies other than the local seat, and not in
                // read-only sessions.
                if (t != You && !session.ReadOnly && Game.Allied(t, You) && !Game.Defeated[t])
                {
                    UiRoot.Add(row, new Button(() => Give(t, 200, 0)) { text = "+200 ore", tooltip = "Send 200 ore" }, classes: new[] { "give-btn", "ore" });
                    UiRoot.Add(row, new Button(() => Give(t, 0, 200)) { text = "+200 charge", tooltip = "Send 200 charge" }, classes: new[] { "give-btn", "charge" });
                }
            }
        }

        /// <summary>
        /// Refuses when the viewed team holds less than one unit of a resource being sent;
        /// otherwise it submits a tribute command, and the simulation decides the amount actually
        /// moved.
        /// </summary>
        private void Give(int to, int ore, int charge)
        {
            var e = Game.Eco[Me];
            if ((ore > 0 && e.Ore < 1) || (charge > 0 && e.Charge < 1)) { Toast("Not enough to send"); return; }
            session.Submit(new Command { Type = CommandType.Tribute, Target = to, X = ore, Z = charge });
            App.Sfx?.Ui("click");
        }

        /// <summary>
        /// Shows a banner for a detected desync, or for waits on other players longer than half a
        /// second; with neither, the banner hides. Solo sessions return at once.
        /// </summary>
        private void UpdateNet()
        {
            if (!session.Networked) return;
            var ls = session.Lockstep;
            string msg = null;
            if (ls.Desync != null)
            {
                var d = ls.Desync.Value;
                msg = $"Out of sync with {session.PlayerLabel(d.seat)} since tick {d.turn * 3} — this game can't continue reliably";
                // The log entry with both hashes is written once per game; the banner text is
                // refreshed every frame.
                if (!desyncShown)
                {
                    desyncShown = true;
                    Debug.LogError($"FLUXWAR desync at turn {d.turn}: mine {d.hash:x16}, theirs {d.theirs:x16}");
                }
            }
            else if (session.WaitingFor > 0.5f)
            {
                var names = new List<string>();
                // Falls back to "player n" (1-based) when a waiting seat has no name in the start
                // settings.
                foreach (int t in ls.Waiting()) names.Add(session.Start.NameOf(t) is { Length: > 0 } n ? n : $"player {t + 1}");
                msg = names.Count == 0 ? "Waiting…" : "Waiting for " + string.Join(", ", names) + "…";
            }
            netBanner.EnableInClassList("hidden", msg == null);
            if (msg != null) netBannerText.text = msg;
        }

        /// <summary>Ends the game for a reason outside the simulation, such as a lost connection.</summary>
        public void ConnectionLost(string why)
        {
            // Shares the ended flag with the normal end-of-game path, so whichever comes first
            // wins and the other is skipped.
            if (ended) return;
            ended = true;
            session.SaveReplay();
            watchBtn.style.display = session.Saved != null ? DisplayStyle.Flex : DisplayStyle.None;
            endscreen.RemoveFromClassList("hidden");
            endTitle.text = "Game over";
            endSub.text = why;
            outPanel.AddToClassList("hidden");
            specBar.AddToClassList("hidden");
            liveStats.AddToClassList("hidden");
            FillStats(endStats);
        }

        // ---------------------------------------------------------------- stats and top bar

        private void FillStats(VisualElement endStats)
        {
            endStats.Clear();
            int sec = Game.Tick / Game.Hz;
            // While no side has won, the label reads "So far:" because the live panel shows a game
            // still in progress.
            UiRoot.Text(endStats, (Game.Winner >= 0 ? "Game length " : "So far: ") + $"{sec / 60}:{sec % 60:00}", "muted").style.marginBottom = 6;
            string[] head = { "", "Units made", "Buildings", "Destroyed", "Lost", "Ore mined", "Ore spent", "Charge made", "Charge spent", "Damage" };
            var h = UiRoot.Add(endStats, new VisualElement(), classes: new[] { "stats-row", "stats-head" });
            for (int i = 0; i < head.Length; i++) UiRoot.Text(h, head[i], i == 0 ? "stats-name" : "stats-cell");
            var order = new List<int>();
            for (int t = 0; t < Game.Players; t++) order.Add(t);
            // Winning seats sort first, then seats group by alliance and then by seat. While there
            // is no winner, the alliance comparison decides alone.
            order.Sort((a, b) =>
            {
                bool wa = Game.Alliance[a] == Game.Winner, wb = Game.Alliance[b] == Game.Winner;
                if (wa != wb) return wa ? -1 : 1;
                return Game.Alliance[a] == Game.Alliance[b] ? a.CompareTo(b) : Game.Alliance[a].CompareTo(Game.Alliance[b]);
            });
            foreach (int t in order)
            {
                var s = Game.Stats[t];
                var row = UiRoot.Add(endStats, new VisualElement(), classes: "stats-row");
                if (t == You && !session.Watching) row.AddToClassList("stats-me");
                var who = UiRoot.Add(row, new VisualElement(), classes: "stats-name");
                who.style.flexDirection = FlexDirection.Row;
                who.style.alignItems = Align.Center;
                var chip = UiRoot.Add(who, new VisualElement(), classes: "seat-color");
                chip.style.backgroundColor = Mats.TeamColors[t];
                UiRoot.Text(who, session.PlayerLabel(t) + (Game.Alliance[t] == Game.Winner ? "  ★" : Game.Defeated[t] ? "  (out)" : ""));
                // The "Lost" column adds units and structures lost together.
                foreach (string cell in new[] { s.UnitsMade.ToString(), s.StructuresBuilt.ToString(), s.Destroyed.ToString(),
                    (s.UnitsLost + s.StructuresLost).ToString(), Fmt(s.OreGained), Fmt(s.OreSpent), Fmt(s.ChargeGained), Fmt(s.ChargeSpent), Fmt(s.DamageDealt) })
                    UiRoot.Text(row, cell, "stats-cell");
            }
        }

        /// <summary>
        /// Values of 10,000 or more are shortened: 12,345 becomes "12.3k", while 999.7 floors to
        /// "999".
        /// </summary>
        private static string Fmt(Fix v)
        {
            float f = v.ToFloat();
            return f >= 10000 ? (f / 1000).ToString("0.0") + "k" : Mathf.FloorToInt(f).ToString();
        }

        private void UpdateTopBar()
        {
            // The fill is value over capacity, clamped to 0–100%.
            void Bar(string k, Fix v, Fix max, Fix inc, Fix outc)
            {
                var b = bars[k];
                b.fill.style.width = Length.Percent(Mathf.Clamp01((v / max).ToFloat()) * 100);
                b.val.text = Fmt(v) + " / " + Fmt(max);
                b.inc.text = "+" + inc.ToFloat().ToString("0.0");
                b.outc.text = "-" + outc.ToFloat().ToString("0.0");
                // Flags a stall when stock is under 2% of capacity while outflow exceeds 0.1; for
                // example, with capacity 1000, a stock of 15 and any spending above 0.1 marks the
                // bar.
                b.track.EnableInClassList("stall", v < max * Fix.F(0.02) && outc > Fix.F(0.1));
            }
            var eco = Game.Eco[Me];
            Bar("ore", eco.Ore, eco.OreMax, eco.OreIn, eco.OreOut);
            Bar("charge", eco.Charge, eco.ChargeMax, eco.ChargeIn, eco.ChargeOut);

            // The clock follows simulated game time, so it stops while the game is paused.
            int sec = Game.Time.FloorToInt();
            clock.text = $"{sec / 60}:{sec % 60:00}";
            int n = 0;
            // Counts only units of the viewed team; structures are excluded.
            foreach (var e in Game.Entities) if (e.Team == Me && e.IsUnit) n++;
            unitCount.text = $"{n} units";
        }

        // ---------------------------------------------------------------- selection panel

        private static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

        /// <summary>
        /// Builds the rank line: rank name, kill count, the per-rank damage and HP bonus, and
        /// progress toward the next rank unless this is the last one.
        /// </summary>
        private static string RankLine(Entity e)
        {
            var bits = new List<string> { Entity.RankNames[e.Rank] };
            bits.Add(e.Kills == 1 ? "1 kill" : $"{e.Kills} kills");
            if (e.Rank > 0) bits.Add($"+{Mathf.RoundToInt(Entity.DamagePerRank.ToFloat() * e.Rank * 100)}% damage, +{Mathf.RoundToInt(Entity.HpPerRank.ToFloat() * e.Rank * 100)}% HP");
            if (e.Rank < Entity.RankAt.Length - 1)
            {
                // Rank thresholds are fractions of the unit's worth. With worth 200 and thresholds
                // 1 and 3, the band runs from 200 to 600 XP, so 400 XP reads 50%.
                float w = Sim.Game.Worth(e.Def).ToFloat();
                float from = w * Entity.RankAt[e.Rank], to = w * Entity.RankAt[e.Rank + 1];
                bits.Add($"{Mathf.FloorToInt(Mathf.Clamp01((e.Xp.ToFloat() - from) / (to - from)) * 100)}% to {Entity.RankNames[e.Rank + 1]}");
            }
            return string.Join(" · ", bits);
        }

        /// <summary>
        /// The info block is rebuilt on every refresh because HP and progress change constantly;
        /// the command buttons below are rebuilt only when their signature changes.
        /// </summary>
        private void UpdatePanel()
        {
            var sel = controls.Selected;
            info.Clear();

            if (sel.Count == 0)
                UiRoot.Text(info, "Nothing selected. Drag to select units, Space to find your commander.", "muted").style.whiteSpace = WhiteSpace.Normal;
            else if (sel.Count == 1)
            {
                var e = sel[0];
                // Own units show no owner tag; others are labelled ally or enemy along with the
                // player's label.
                string who = e.Team == Me ? "" : (Game.Allied(e.Team, Me) ? " (ally: " : " (enemy: ") + session.PlayerLabel(e.Team) + ")";
                var hd = UiRoot.Text(info, e.Def.Name + who, "sel-name");
                hd.style.color = Mats.TeamColors[e.Team];
                UiRoot.Text(info, $"HP {Mathf.CeilToInt(e.Hp.ToFloat())} / {Mathf.CeilToInt(e.MaxHp.ToFloat())}");
                if (e.Rank > 0 || e.Kills > 0) UiRoot.Text(info, RankLine(e), "rank");
                var w = e.Def.Weapon;
                if (w != null)
                    UiRoot.Text(info, $"{ClassName(e.Def)} · Range {w.Range} · Damage {w.Damage} · {TargetsText(w).Replace("Hits ", "hits ")}", "muted");
                else if (e.IsUnit)
                    UiRoot.Text(info, ClassName(e.Def), "muted");
                var economy = new List<string>();
                if (e.Def.OreIncome > Fix.Zero) economy.Add($"+{e.Def.OreIncome} ore/s");
                if (e.Def.ChargeIncome > Fix.Zero) economy.Add($"+{e.Def.ChargeIncome} charge/s");
                if (e.Def.Storage > Fix.Zero) economy.Add($"+{e.Def.Storage} storage");
                if (economy.Count > 0) UiRoot.Text(info, string.Join(" · ", economy), "muted");
                if (w != null && w.Beam) UiRoot.Text(info, $"Beam · {w.ChargePerShot} charge/shot · needs line of sight", "muted");
                else if (w != null && w.Arc == Arc.High) UiRoot.Text(info, "Arcing shells fire over terrain", "muted");
                if (e.Def.Regen > Fix.Zero) UiRoot.Text(info, "Self-repairs out of combat", "muted");
                if (e.Def.Role == Role.NanoTower) UiRoot.Text(info, $"Nano tower · reach {e.Def.BuildRange} · builds, speeds up factories, repairs (free)", "muted");
                if (e.Def.RadarRange > Fix.Zero) UiRoot.Text(info, $"Radar · range {e.Def.RadarRange} · enemies inside show as blips", "muted");
                if (e.Def.BlastDamage > Fix.Zero && !e.Def.Commander) UiRoot.Text(info, "Explodes when destroyed", "warn");
                var state = new List<string>();
                if (!e.Complete) state.Add($"Under construction {Mathf.FloorToInt(e.Built.ToFloat() * 100)}%");
                if (e.Producing != null) state.Add($"Building {Defs.Get(e.Producing.DefId).Name} {Mathf.FloorToInt(e.Producing.Progress.ToFloat() * 100)}%");
                if (e.Orders.Count > 0 && e.Orders[0].Type == OrderType.Build) state.Add("Building " + Defs.Get(e.Orders[0].DefId).Name);
                if (e.Orders.Count > 0 && e.Orders[0].Type == OrderType.Reclaim) state.Add("Reclaiming wreckage");
                foreach (var l in state) UiRoot.Text(info, l, "status");
                if (e.Stalled && (e.Beam != null || e.Producing != null)) UiRoot.Text(info, "Stalled: low resources", "warn");
                // The offline warning compares the viewed team's current charge with one shot's
                // cost, and only for the viewed team's own armed entities.
                if (e.Team == Me && w != null && w.ChargePerShot > Fix.Zero && Game.Eco[Me].Charge < w.ChargePerShot)
                    UiRoot.Text(info, "Weapon offline: not enough charge", "warn");
                UiRoot.Text(info, e.Def.Desc, "desc");
            }
            else
            {
                UiRoot.Text(info, $"{sel.Count} selected", "sel-name");
                var chips = UiRoot.Add(info, new VisualElement(), classes: "chips");
                var counts = new Dictionary<string, int>();
                var order = new List<string>();
                // Counts the selection per type name and keeps the order each name first appears
                // in, so the chips do not reorder between refreshes.
                foreach (var e in sel)
                {
                    if (!counts.ContainsKey(e.Def.Name)) { counts[e.Def.Name] = 0; order.Add(e.Def.Name); }
                    counts[e.Def.Name]++;
                }
                foreach (var n in order) UiRoot.Text(chips, $"{counts[n]}× {n}", "chip");
            }

            // Commands and factories are offered only when the first selected entity belongs to
            // the viewed team.
            string[] options = sel.Count > 0 && sel[0].Team == Me ? controls.CommandOptions() : Array.Empty<string>();
            var producer = sel.Count > 0 && sel[0].Team == Me ? controls.Own().FindAll(e => e.Def.Factory && e.Complete) : new List<Entity>();
            bool rep = producer.Count > 0 && producer.TrueForAll(e => e.Repeat);
            // The signature joins option ids, queue counts, build mode, the controls' panel
            // version, factory count and repeat state; for example, two factories with repeat on
            // end it with "2True".
            string key = string.Join(",", options) + "|" + string.Join(",", Array.ConvertAll(options, controls.QueuedCount)) + "|" + controls.BuildDefId + "|" + controls.PanelVersion + "|" + producer.Count + rep;
            if (key == panelKey) return;
            panelKey = key;

            commands.Clear();
            // The hovered button may be among those removed, and its leave event would then never
            // fire, so the tip is hidden here.
            tip.AddToClassList("hidden");
            foreach (string id in options)
            {
                var d = Defs.Get(id);
                var btn = UiRoot.Add(commands, new Button(), classes: "cmd");
                if (controls.Mode == Controls.ModeKind.Build && controls.BuildDefId == id) btn.AddToClassList("active");
                var img = UiRoot.Add(btn, new VisualElement(), classes: "cmd-img");
                img.style.backgroundImage = new StyleBackground(Thumbnails.Get(id, Me));
                img.pickingMode = PickingMode.Ignore;
                UiRoot.Text(btn, d.Hotkey ?? "", "cmd-key");
                UiRoot.Text(btn, d.Name, "cmd-name");
                var cost = UiRoot.Add(btn, new VisualElement(), classes: "cmd-cost");
                UiRoot.Text(cost, d.Ore.ToString(), "cost-ore");
                UiRoot.Text(cost, d.Charge.ToString(), "cost-charge");
                int qd = d.Kind == Kind.Unit ? controls.QueuedCount(id) : 0;
                if (qd > 0) UiRoot.Text(btn, qd.ToString(), "badge");
                btn.RegisterCallback<PointerEnterEvent>(_ => ShowTip(d));
                btn.RegisterCallback<PointerLeaveEvent>(_ => tip.AddToClassList("hidden"));
                // Registered in the trickle-down phase so the button sees the press before its own
                // click handling. Left click runs the option once (five times with Shift), right
                // click removes one queued unit, and the event stops there.
                btn.RegisterCallback<PointerDownEvent>(ev =>
                {
                    if (ev.button == 1 && d.Kind == Kind.Unit) controls.Dequeue(id);
                    else if (ev.button == 0) controls.UseOption(id, ev.shiftKey ? 5 : 1);
                    ev.StopPropagation();
                }, TrickleDown.TrickleDown);
            }
            // A repeat toggle is added whenever any complete factory is among the viewed team's
            // own entities; it shows "Repeat on" only if all of them repeat.
            if (producer.Count > 0)
            {
                var b = UiRoot.Add(commands, new Button(controls.ToggleRepeat), classes: "cmd");
                if (rep) b.AddToClassList("active");
                UiRoot.Text(UiRoot.Add(b, new VisualElement(), classes: "cmd-img"), "↻", "cmd-glyph");
                UiRoot.Text(b, "R", "cmd-key");
                UiRoot.Text(b, rep ? "Repeat on" : "Repeat", "cmd-name");
                UiRoot.Text(b, "loop queue", "cmd-cost");
            }
        }

        /// <summary>
        /// Fills the hover card for a definition and places it just above the selection panel.
        /// </summary>
        public void ShowTip(Def d)
        {
            tip.Clear();
            tip.pickingMode = PickingMode.Ignore;
            var img = UiRoot.Add(tip, new VisualElement(), classes: "tip-img");
            img.style.backgroundImage = new StyleBackground(Thumbnails.Get(d.Id, Me));
            img.pickingMode = PickingMode.Ignore;
            void Line(string text, params string[] cls) { UiRoot.Text(tip, text, cls).pickingMode = PickingMode.Ignore; }
            Line(d.Name + (d.Hotkey != null ? "  [" + d.Hotkey + "]" : ""), "sel-name");
            Fix bp = Fix.Zero;
            // The time estimate uses the highest build power among the viewed team's entities that
            // can build this definition; for example, Work 60 at build power 10 gives "about 6s".
            // If none can build it, no time is shown.
            foreach (var e in controls.Own())
                if (e.Def.BuildOptions != null && Array.IndexOf(e.Def.BuildOptions, d.Id) >= 0 && e.Def.BuildPower > bp) bp = e.Def.BuildPower;
            string time = bp > Fix.Zero ? $" · about {Mathf.CeilToInt((d.Work / bp).ToFloat())}s to build" : "";
            Line($"Ore {d.Ore} · Charge {d.Charge}{time}", "muted");
            var parts = new List<string> { ClassName(d), $"HP {d.Hp}" };
            if (d.Speed > Fix.Zero) parts.Add($"Speed {d.Speed}");
            if (d.Sight > Fix.Zero) parts.Add($"Sight {d.Sight}");
            if (d.RadarRange > Fix.Zero) parts.Add($"Radar {d.RadarRange}");
            if (d.Role == Role.NanoTower) parts.Add($"Reach {d.BuildRange}");
            Line(string.Join(" · ", parts));
            var w = d.Weapon;
            if (w != null)
            {
                // Damage per second is damage over reload; for example, 30 damage every 2 s shows
                // "≈15 per second".
                float dps = (w.Damage / w.Reload).ToFloat();
                Line($"Range {w.Range} · Damage {w.Damage} every {w.Reload}s (≈{dps:0} per second)" + (w.Splash > Fix.Zero ? $" · splash {w.Splash}" : ""));
                Line(TargetsText(w), w.Targets == Sim.Targets.Ground ? "muted" : "status");
                if (w.Beam) Line($"Beam: instant hit, {w.ChargePerShot} charge per shot, needs line of sight", "muted");
                else if (w.Arc == Arc.High) Line("Arcing shells fire over terrain", "muted");
                else if (w.Arc == Arc.Missile) Line("Homing missiles", "muted");
                else if (w.Arc == Arc.Bomb) Line("Drops bombs: fly it over the target" + (w.ChargePerShot > Fix.Zero ? $" ({w.ChargePerShot} charge each)" : ""), "muted");
            }
            var economy = new List<string>();
            if (d.OreIncome > Fix.Zero) economy.Add($"+{d.OreIncome} ore/s");
            if (d.ChargeIncome > Fix.Zero) economy.Add($"+{d.ChargeIncome} charge/s");
            if (d.Storage > Fix.Zero) economy.Add($"+{d.Storage} storage");
            if (d.BuildPower > Fix.Zero && d.Kind == Kind.Unit) economy.Add($"build power {d.BuildPower}");
            if (economy.Count > 0) Line(string.Join(" · ", economy), "muted");
            if (d.NeedsDeposit) Line("Must be placed on an ore deposit", "muted");
            if (d.Regen > Fix.Zero) Line("Self-repairs out of combat", "muted");
            if (d.BlastDamage > Fix.Zero && !d.Commander) Line($"Explodes when destroyed ({d.BlastDamage} damage within {d.BlastRadius})", "warn");
            Line(d.Desc, "desc");
            if (d.Kind == Kind.Unit) Line("Click to queue · Shift-click queues 5 · right-click removes one", "muted");
            // Anchored from the bottom: 10 px margin plus the panel's laid-out height plus 8 px of
            // gap.
            tip.style.bottom = 10 + panel.resolvedStyle.height + 8;
            tip.RemoveFromClassList("hidden");
        }

        /// <summary>
        /// Leg units read "Strider" for the "lattice" faction and "Walker" otherwise; anything not
        /// a leg, vehicle or plane is labelled a structure.
        /// </summary>
        private static string ClassName(Def d) => d.Class switch
        {
            Sim.UnitClass.Leg => d.Faction == "lattice" ? "Strider" : "Walker",
            Sim.UnitClass.Vehicle => d.Hover ? "Hover vehicle" : "Vehicle",
            Sim.UnitClass.Plane => "Aircraft",
            _ => "Structure"
        };

        private static string TargetsText(WeaponDef w) => w.Targets switch
        {
            Sim.Targets.Air => "Hits aircraft only",
            Sim.Targets.All => "Hits ground and aircraft",
            _ => "Hits ground targets only"
        };

        // ---------------------------------------------------------------- overlay bars

        private Vector2 ToPanel(Vector3 world) => RuntimePanelUtils.CameraTransformWorldToPanel(root.panel, world, rts.Cam);

        /// <summary>
        /// Panel units per screen pixel, taken from how far 100 screen pixels land in panel space;
        /// 1 when no panel is attached yet.
        /// </summary>
        private float PanelScale => root.panel != null ? RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(100, 0)).x / 100f : 1;

        /// <summary>
        /// Places health, construction and production bars plus rank pips over entities; pooled
        /// elements are reused in order and the unused tail is hidden.
        /// </summary>
        private void UpdateBars()
        {
            if (root.panel == null) return;
            int used = 0, pips = 0;
            foreach (var e in Game.Entities)
            {
                // A bar shows for selected entities, for entities missing more than 1 HP, and for
                // unfinished ones; ranked entities still get pips without a bar.
                bool show = world.Selected.Contains(e.Id) || e.Hp < e.MaxHp - Fix.One || !e.Complete;
                if (!show && e.Rank == 0) continue;
                if (!world.Shown(e)) continue;
                var wp = world.RenderPos(e) + Vector3.up * (e.Def.Height.ToFloat() + 0.8f);
                var sp = rts.Cam.WorldToScreenPoint(wp);
                // Skips points behind the camera or more than 50 px outside the screen.
                if (sp.z <= 0 || sp.x < -50 || sp.y < -50 || sp.x > Screen.width + 50 || sp.y > Screen.height + 50) continue;
                var at = ToPanel(wp);
                float dist = Vector3.Distance(rts.Cam.transform.position, wp);
                // Screen pixels per world unit at this distance for a perspective camera: with a
                // 60° field of view, a 1080 px screen and a distance of 50, that is 1080 / 1.155 /
                // 50 ≈ 18.7, then scaled into panel units.
                float pxPerWorld = Screen.height / (2f * Mathf.Tan(rts.Cam.fieldOfView * 0.5f * Mathf.Deg2Rad)) / dist * PanelScale;
                // The bar spans the entity's diameter, clamped to 18–70 units; a radius of 1 at
                // the scale above gives about 37.
                float width = Mathf.Clamp(e.Def.Radius.ToFloat() * 2 * pxPerWorld, 18, 70);
                // Pips are centred on the bar and spaced 10 apart; rank 3 puts them at −10, 0 and
                // +10.
                for (int i = 0; i < e.Rank; i++) Pip(ref pips, at.x + (i - (e.Rank - 1) * 0.5f) * 10, at.y - 9);
                if (!show) continue;
                float frac = Mathf.Max(0, (e.Hp / e.MaxHp).ToFloat());
                // Green above 60% HP, yellow above 30%, red otherwise.
                var col = frac > 0.6f ? Mats.Hex(0x5CFF7A, 1f) : frac > 0.3f ? Mats.Hex(0xFFD23A, 1f) : Mats.Hex(0xFF4A3A, 1f);
                Bar(ref used, at.x - width / 2, at.y, width, 3, frac, col);
                if (!e.Complete) Bar(ref used, at.x - width / 2, at.y + 5, width, 2, e.Built.ToFloat(), Mats.Hex(0x7DD8FF, 1f));
                if (e.Producing != null && e.Team == Me)
                    Bar(ref used, at.x - width / 2, at.y + 5, width, 2, e.Producing.Progress.ToFloat(), Mats.Hex(0xFFC93A, 1f));
            }
            for (int i = used; i < barPool.Count; i++) barPool[i].style.display = DisplayStyle.None;
            for (int i = pips; i < pipPool.Count; i++) pipPool[i].style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Takes the next pooled pip, creating one when the pool runs out, and centres it on the
        /// point; the 3.5 offset is half of a 7-unit pip.
        /// </summary>
        private void Pip(ref int used, float x, float y)
        {
            if (used >= pipPool.Count)
            {
                var p = UiRoot.Add(overlay, new VisualElement(), classes: "rank-pip");
                p.pickingMode = PickingMode.Ignore;
                pipPool.Add(p);
            }
            var e = pipPool[used++];
            e.style.display = DisplayStyle.Flex;
            e.style.left = x - 3.5f;
            e.style.top = y - 3.5f;
        }

        /// <summary>
        /// Same pooling as Pip; the background is 1 unit larger on every side than the fill area,
        /// and the fill is its single child, set by percentage.
        /// </summary>
        private void Bar(ref int used, float x, float y, float w, float h, float frac, Color c)
        {
            if (used >= barPool.Count)
            {
                var bg = UiRoot.Add(overlay, new VisualElement(), classes: "bar-bg");
                bg.pickingMode = PickingMode.Ignore;
                var fill = UiRoot.Add(bg, new VisualElement(), classes: "bar");
                fill.pickingMode = PickingMode.Ignore;
                barPool.Add(bg);
            }
            var bgEl = barPool[used++];
            bgEl.style.display = DisplayStyle.Flex;
            bgEl.style.left = x - 1;
            bgEl.style.top = y - 1;
            bgEl.style.width = w + 2;
            bgEl.style.height = h + 2;
            var fillEl = bgEl[0];
            fillEl.style.width = Length.Percent(Mathf.Clamp01(frac) * 100);
            fillEl.style.backgroundColor = c;
        }

        private void UpdateSelBox()
        {
            // DragStart is non-null only during a drag; otherwise the box is hidden.
            if (controls.DragStart == null || root.panel == null) { selbox.style.display = DisplayStyle.None; return; }
            var a = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(controls.DragStart.Value.x, Screen.height - controls.DragStart.Value.y));
            var b = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(controls.Mouse.x, Screen.height - controls.Mouse.y));
            selbox.style.display = DisplayStyle.Flex;
            // The corners can come in any order, so the box uses the minimum corner and absolute
            // sizes to work for drags in every direction.
            selbox.style.left = Mathf.Min(a.x, b.x);
            selbox.style.top = Mathf.Min(a.y, b.y);
            selbox.style.width = Mathf.Abs(a.x - b.x);
            selbox.style.height = Mathf.Abs(a.y - b.y);
        }

        // ---------------------------------------------------------------- world overlay lines

        private void DrawLines(UnityEngine.Rendering.ScriptableRenderContext ctx, Camera cam)
        {
            // Other cameras, such as thumbnail renders, raise the same event and are skipped.
            if (cam != rts.Cam || Game == null) return;
            // Hidden behind the end screen or an open menu; team pings are aged only here, so they
            // also stop fading while hidden.
            if (ended || !menu.ClassListContains("hidden")) return;
            lineMat.SetPass(0);
            GL.PushMatrix();
            GL.LoadProjectionMatrix(cam.projectionMatrix);
            GL.modelview = cam.worldToCameraMatrix;
            GL.Begin(GL.LINES);
            // Lines chain: the path segments start at the unit, each order continues from where
            // the previous one ended, and the rally line starts from the last order point.
            foreach (var e in controls.Own())
            {
                var from = world.RenderPos(e) + Vector3.up * 0.3f;
                if (e.Path.Count > 0 && e.Orders.Count > 0)
                {
                    GL.Color(new Color(0.49f, 1, 0.6f, 0.55f));
                    foreach (var w in e.Path)
                    {
                        var t = new Vector3(w.X.ToFloat(), Game.Terrain.HeightAt(w.X, w.Z).ToFloat() + 0.3f, w.Z.ToFloat());
                        GL.Vertex(from); GL.Vertex(t);
                        from = t;
                    }
                }
                foreach (var o in e.Orders)
                {
                    Vector3 to;
                    var col = Mats.Hex(0x7DFF9A, 1);
                    switch (o.Type)
                    {
                        case OrderType.Move: to = Ground(o.X, o.Z); break;
                        case OrderType.AttackMove: to = Ground(o.X, o.Z); col = Mats.Hex(0xFF9A40, 1); break;
                        case OrderType.Attack: to = world.RenderPos(o.Target); col = Mats.Hex(0xFF5040, 1); break;
                        case OrderType.Build:
                            to = Ground(o.X, o.Z);
                            col = Mats.Hex(0x7DD8FF, 1);
                            // A build order with no site yet also draws the planned footprint as a
                            // circle.
                            if (o.Site == null) Circle(to, Defs.Get(o.DefId).Radius.ToFloat(), col);
                            break;
                        case OrderType.Reclaim: to = WorldView.V(o.Wreck.Pos); col = Mats.Hex(0xFFC93A, 1); break;
                        default: continue;
                    }
                    to += Vector3.up * 0.3f;
                    GL.Color(col); GL.Vertex(from); GL.Vertex(to);
                    from = to;
                }
                if (e.Rally is { } rally)
                {
                    GL.Color(Mats.Hex(0xFFC93A, 1));
                    GL.Vertex(from); GL.Vertex(Ground(rally.X, rally.Z) + Vector3.up * 0.3f);
                }
            }
            foreach (var (pos, col, fade) in controls.Markers)
            {
                // Click markers grow as they fade: at fade 0.6 the radius is 0.6 at full alpha,
                // and at fade 0.1 the radius is 2.6 at alpha 0.17.
                float r = 0.6f + (0.6f - fade) * 4;
                Circle(pos + Vector3.up * 0.2f, r, new Color(col.r, col.g, col.b, fade / 0.6f));
            }
            foreach (var e in Game.Entities)
            {
                if (!e.Complete || e.Def.RadarRange <= Fix.Zero) continue;
                // Radar coverage shows for allied radars, or for every radar while watching.
                if (Game.Allied(e.Team, Me) || session.Watching) GroundCircle(e.Pos.X.ToFloat(), e.Pos.Z.ToFloat(), e.Def.RadarRange.ToFloat(), RadarColor);
            }
            int crowd = controls.Selected.Count; int shown = 0;
            // Range rings dim as the selection grows: 4 selected gives 0.8, 16 gives 0.4, and 100
            // or more floors at 0.3.
            float fadeRings = crowd <= 1 ? 1 : Mathf.Clamp(1.6f / Mathf.Sqrt(crowd), 0.3f, 1f);
            foreach (var e in controls.Selected)
            {
                if (shown++ >= 24) break; // beyond a squad nobody can tell them apart
                var p = world.RenderPos(e);
                // The sight ring is drawn only for a single selected entity.
                Ranges(e.Def, p.x, p.z, crowd == 1, fadeRings);
            }
            // While placing a building, the ghost's ranges are drawn with its sight ring.
            if (controls.Mode == Controls.ModeKind.Build && controls.GhostPos != null) Ranges(Defs.Get(controls.BuildDefId), controls.GhostPos.Value.x, controls.GhostPos.Value.z, true);
            if (!world.RevealAll)
            {
                // Blips flicker between alpha 0.1 and 1 four radians per second.
                float flick = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 4);
                foreach (var e in Game.Entities)
                {
                    // Radar-only contacts, those on radar but not visible, are drawn as a
                    // wireframe double pyramid in their team colour.
                    if (!e.OnRadar[Me] || world.Shown(e)) continue;
                    float ex = e.Pos.X.ToFloat(), ez = e.Pos.Z.ToFloat(), ey = e.Pos.Y.ToFloat() + 1.2f;
                    var tc = Mats.TeamColors[e.Team];
                    GL.Color(new Color(tc.r, tc.g, tc.b, flick));
                    void Line3(Vector3 a, Vector3 b) { GL.Vertex(a); GL.Vertex(b); }
                    var apex = new Vector3(ex, ey + 1.3f, ez);
                    var foot = new Vector3(ex, ey - 0.78f, ez);
                    var west = new Vector3(ex - 1.3f, ey, ez);
                    var east = new Vector3(ex + 1.3f, ey, ez);
                    var north = new Vector3(ex, ey, ez - 1.3f);
                    var south = new Vector3(ex, ey, ez + 1.3f);
                    foreach (var p in new[] { west, north, east, south }) { Line3(apex, p); Line3(foot, p); }
                    Line3(west, north); Line3(north, east); Line3(east, south); Line3(south, west);
                }
            }
            if (controls.Area != null) Circle(controls.Area.Value.center + Vector3.up * 0.3f, controls.Area.Value.r, Mats.Hex(0xFFC93A, 1f));

            float dt = Time.unscaledDeltaTime;
            // Walks backward so expired pings can be removed during the loop.
            for (int i = teamPings.Count - 1; i >= 0; i--)
            {
                var (pos, t, c) = teamPings[i];
                for (int k = 0; k < 3; k++)
                {
                    // Three rings offset by a third of a cycle each; at t = 2 the first ring has u
                    // = 0.4, radius 4.6 and alpha 0.6.
                    float u = (t * 1.2f + k / 3f) % 1f;
                    Circle(pos + Vector3.up * 0.4f, 1f + u * 9f, new Color(c.r, c.g, c.b, (1f - u) * Mathf.Min(1f, t)));
                }
                GL.Color(new Color(c.r, c.g, c.b, Mathf.Min(1f, t)));
                GL.Vertex(pos); GL.Vertex(pos + Vector3.up * 14);
                t -= dt;
                if (t <= 0) teamPings.RemoveAt(i); else teamPings[i] = (pos, t, c);
            }
            GL.End();
            GL.PopMatrix();
        }

        private static readonly Color RadarColor = new(0.25f, 0.85f, 0.8f, 0.35f);
        private static readonly Color WeaponColor = new(1, 0.45f, 0.3f, 0.6f);
        private static readonly Color SightColor = new(1, 1, 1, 0.16f);
        private static readonly Color ReachColor = new(0.49f, 1, 0.6f, 0.45f);

        private void Ranges(Def d, float x, float z, bool sight, float fade = 1)
        {
            // The weapon ring is skipped for ranges of 4 or less.
            if (d.Weapon != null && d.Weapon.Range > Fix.F(4)) GroundCircle(x, z, d.Weapon.Range.ToFloat(), new Color(WeaponColor.r, WeaponColor.g, WeaponColor.b, WeaponColor.a * fade));
            if (d.RadarRange > Fix.Zero) GroundCircle(x, z, d.RadarRange.ToFloat(), new Color(RadarColor.r, RadarColor.g, RadarColor.b, 0.7f));
            if (d.Role == Role.NanoTower) GroundCircle(x, z, d.BuildRange.ToFloat(), ReachColor);
            if (sight) GroundCircle(x, z, d.Sight.ToFloat(), SightColor);
        }

        /// <summary>
        /// Traces a circle that follows the terrain surface so it doesn't sink into hills; segment
        /// count grows with radius, so r 40 gives 60 segments and very large radii stop at 160.
        /// </summary>
        private void GroundCircle(float cx, float cz, float r, Color col)
        {
            GL.Color(col);
            int n = Mathf.Clamp(Mathf.CeilToInt(r * 1.5f), 24, 160);
            Vector3 At(int i)
            {
                float a = i * Mathf.PI * 2 / n;
                float x = cx + Mathf.Cos(a) * r, z = cz + Mathf.Sin(a) * r;
                // Heights below −50 are raised to −50, and the 0.35 lift keeps the line above the
                // ground.
                float h = Mathf.Max(Game.Terrain.SurfaceAt(Fix.F(x), Fix.F(z)).ToFloat(), -50f) + 0.35f;
                return new Vector3(x, h, z);
            }
            var prev = At(0);
            for (int i = 1; i <= n; i++) { var cur = At(i); GL.Vertex(prev); GL.Vertex(cur); prev = cur; }
        }

        private Vector3 Ground(Fix x, Fix z) => new(x.ToFloat(), Game.Terrain.HeightAt(x, z).ToFloat(), z.ToFloat());

        /// <summary>
        /// A flat 24-segment ring drawn 0.2 above the given centre, used for markers and pings.
        /// </summary>
        private void Circle(Vector3 c, float r, Color col)
        {
            GL.Color(col);
            for (int i = 0; i < 24; i++)
            {
                float a = i * Mathf.PI * 2 / 24, b = (i + 1) * Mathf.PI * 2 / 24;
                GL.Vertex(c + new Vector3(Mathf.Cos(a) * r, 0.2f, Mathf.Sin(a) * r));
                GL.Vertex(c + new Vector3(Mathf.Cos(b) * r, 0.2f, Mathf.Sin(b) * r));
            }
        }

        // ---------------------------------------------------------------- minimap

        /// <summary>Minimap axes: the world directions that point up and right on the minimap for the viewed team.</summary>
        private Vector2Int Up => Mats.Facing(Game.Terrain, Me);
        /// <summary>
        /// A quarter turn of Up; with Up (0, 1), Right is (1, 0).
        /// </summary>
        private Vector2Int Right => new(Up.y, -Up.x);

        /// <summary>
        /// With Up (0, 1) and Right (1, 0), world (10, −20) maps to pixel (138, 108).
        /// </summary>
        private Vector2 WorldToMini(float x, float z) => new(128 + x * Right.x + z * Right.y, 128 + x * Up.x + z * Up.y);
        /// <summary>
        /// The inverse of WorldToMini, which holds when Up and Right are unit axis vectors at right
        /// angles.
        /// </summary>
        private Vector2 MiniToWorld(float u, float v) => new(Right.x * (u - 128) + Up.x * (v - 128), Right.y * (u - 128) + Up.y * (v - 128));

        /// <summary>
        /// Allocates the texture and the two pixel buffers once. miniBase keeps the shaded terrain,
        /// and miniPx is recomposed from it on every repaint.
        /// </summary>
        private void BuildMinimap()
        {
            miniTex = new Texture2D(MiniRes, MiniRes, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            miniBase = new Color32[MiniRes * MiniRes];
            miniPx = new Color32[MiniRes * MiniRes];
            DrawMinimapBase();
            minimap.style.backgroundImage = new StyleBackground(miniTex);
        }

        /// <summary>
        /// Samples terrain colour at each pixel centre, brightened by height; a height of 15 gives
        /// a factor of 1.0. It must rerun whenever the viewed team changes the map's orientation.
        /// </summary>
        private void DrawMinimapBase()
        {
            for (var y = 0; y < MiniRes; y++)
                for (var x = 0; x < MiniRes; x++)
                {
                    var w = MiniToWorld(x + 0.5f, y + 0.5f);
                    var c = world.ColorAt(w.x, w.y);
                    float h = 0.75f + Game.Terrain.HeightAt(Fix.F(w.x), Fix.F(w.y)).ToFloat() / 60f;
                    miniBase[y * MiniRes + x] = c * h;
                }
        }

        /// <summary>
        /// Fills a square clipped to the texture; size 4 at x 10 covers x 8 to 11.
        /// </summary>
        private void Plot(int cx, int cy, int size, Color32 c)
        {
            for (int y = cy - size / 2; y < cy - size / 2 + size; y++)
                for (int x = cx - size / 2; x < cx - size / 2 + size; x++)
                    if (x >= 0 && y >= 0 && x < MiniRes && y < MiniRes) miniPx[y * MiniRes + x] = c;
        }

        /// <summary>
        /// Repaints the whole minimap: fog-dimmed terrain, deposits, seen wrecks, entities and
        /// radar blips, the camera footprint and pings, then uploads the pixels.
        /// </summary>
        private void DrawMinimap()
        {
            var vis = Game.Fog.Visible[Me];
            var exp = Game.Fog.Explored[Me];
            var radar = Game.Fog.Radar[Me];
            for (int y = 0; y < MiniRes; y++)
                for (int x = 0; x < MiniRes; x++)
                {
                    var w = MiniToWorld(x + 0.5f, y + 0.5f);
                    // Fog grids here are 128 × 128 cells of two world units; world (10, −20) falls
                    // in column 69, row 54, index 6981.
                    int cell = Mathf.Clamp((int)((w.y + 128) / 2), 0, 127) * 128 + Mathf.Clamp((int)((w.x + 128) / 2), 0, 127);
                    // Visible cells are shown at full brightness, explored ones at 55% and
                    // unexplored ones at 15%; revealing the map forces full brightness.
                    float dim = world.RevealAll || vis[cell] == 1 ? 1 : exp[cell] == 1 ? 0.55f : 0.15f;
                    var c = miniBase[y * MiniRes + x];
                    var px = new Color32((byte)(c.r * dim), (byte)(c.g * dim), (byte)(c.b * dim), 255);
                    // Radar coverage tints cells that are not fully visible 22% toward teal.
                    if (dim < 1 && radar[cell] == 1) px = Color32.Lerp(px, new Color32(60, 200, 190, 255), 0.22f);
                    miniPx[y * MiniRes + x] = px;
                }
            var ore = (Color32)Mats.Hex(0xFFA83A, 1);
            foreach (var d in Game.Terrain.Deposits)
            {
                var p = WorldToMini(d.X.ToFloat(), d.Z.ToFloat());
                Plot((int)p.x, (int)p.y, 4, ore);
            }
            var grey = new Color32(119, 119, 119, 255);
            foreach (var w in Game.Wrecks)
            {
                if (!w.SeenBy[Me]) continue;
                var p = WorldToMini(w.Pos.X.ToFloat(), w.Pos.Z.ToFloat());
                Plot((int)p.x, (int)p.y, 3, grey);
            }
            foreach (var e in Game.Entities)
            {
                if (!world.Shown(e))
                {
                    // a radar blip: a small hollow square in the team colour
                    if (!e.OnRadar[Me]) continue;
                    var q = WorldToMini(e.Pos.X.ToFloat(), e.Pos.Z.ToFloat());
                    var col = (Color32)Mats.TeamColors[e.Team];
                    for (int i = -2; i <= 2; i++)
                    {
                        Plot((int)q.x + i, (int)q.y - 2, 1, col);
                        Plot((int)q.x + i, (int)q.y + 2, 1, col);
                        Plot((int)q.x - 2, (int)q.y + i, 1, col);
                        Plot((int)q.x + 2, (int)q.y + i, 1, col);
                    }
                    continue;
                }
                var p = WorldToMini(e.Pos.X.ToFloat(), e.Pos.Z.ToFloat());
                var c = world.Selected.Contains(e.Id) ? new Color32(255, 255, 255, 255) : (Color32)Mats.TeamColors[e.Team];
                // Commanders plot at 7 with a white square 2 larger beneath, acting as a border;
                // other units plot at 3; structures scale with radius, at least 4, so radius 5
                // gives 8.
                int size = e.IsUnit ? (e.Def.Commander ? 7 : 3) : Mathf.Max(4, Mathf.RoundToInt(e.Def.Radius.ToFloat() * 1.6f));
                if (e.Def.Commander) Plot((int)p.x, (int)p.y, size + 2, new Color32(255, 255, 255, 255));
                Plot((int)p.x, (int)p.y, size, c);
            }

            // ---- camera footprint: intersect the screen corners with the ground
            var plane = new Plane(Vector3.up, -rts.Target.y);
            var corners = new List<Vector2>();
            foreach (var s in new[] { new Vector2(0, 0), new Vector2(Screen.width, 0), new Vector2(Screen.width, Screen.height), new Vector2(0, Screen.height) })
            {
                var ray = rts.Cam.ScreenPointToRay(s);
                if (plane.Raycast(ray, out float hit))
                {
                    var wp = ray.GetPoint(hit);
                    corners.Add(WorldToMini(wp.x, wp.z));
                }
            }
            // The footprint is drawn only when all four screen corners hit the plane, since a
            // corner above the horizon leaves no closed shape.
            if (corners.Count == 4)
                for (int i = 0; i < 4; i++) Line(corners[i], corners[(i + 1) % 4], new Color32(255, 255, 255, 220));

            for (int i = pings.Count - 1; i >= 0; i--)
            {
                var (pos, t, c) = pings[i];
                var p = WorldToMini(pos.x, pos.z);
                // The ring radius cycles once per second of lifetime, from 4 up to 16; at t = 3.5
                // it is 10.
                float r = 4 + (1 - t % 1) * 12;
                for (int k = 0; k < 32; k++)
                {
                    float a = k / 32f * Mathf.PI * 2;
                    Plot((int)(p.x + Mathf.Cos(a) * r), (int)(p.y + Mathf.Sin(a) * r), 2, c);
                }
                // Aged by 0.1 per repaint, which matches the 0.1 s refresh interval in Update.
                t -= 0.1f;
                if (t <= 0) pings.RemoveAt(i); else pings[i] = (pos, t, c);
            }

            miniTex.SetPixels32(miniPx);
            miniTex.Apply(false);
        }

        /// <summary>
        /// Plots a line by sampling one point per pixel of length, clipping each to the texture;
        /// equal endpoints plot a single pixel.
        /// </summary>
        private void Line(Vector2 a, Vector2 b, Color32 c)
        {
            int steps = Mathf.CeilToInt(Vector2.Distance(a, b));
            for (int i = 0; i <= steps; i++)
            {
                var q = Vector2.Lerp(a, b, steps == 0 ? 0 : i / (float)steps);
                int x = (int)q.x, y = (int)q.y;
                if (x >= 0 && y >= 0 && x < MiniRes && y < MiniRes) miniPx[y * MiniRes + x] = c;
            }
        }

        /// <summary>
        /// Converts a pointer position inside the minimap element to texture pixels, then to world.
        /// Texture rows count upward from the bottom while UI y counts downward, so v is flipped.
        /// </summary>
        private Vector2 MiniWorld(Vector2 local)
        {
            float u = local.x / minimap.resolvedStyle.width * MiniRes;
            float v = (1 - local.y / minimap.resolvedStyle.height) * MiniRes;
            return MiniToWorld(u, v);
        }

        private void MinimapLook(Vector2 local)
        {
            var w = MiniWorld(local);
            rts.LookAt(w.x, w.y);
        }

        private void MinimapPointer(PointerDownEvent e)
        {
            var w = MiniWorld(e.localPosition);
            // Alt + left click marks a spot for the team, a plain left click moves the camera, and
            // a right click sends a move order.
            if (e.button == 0 && e.altKey)
            {
                controls.Ping(w.x, w.y);
            }
            else if (e.button == 0)
            {
                rts.LookAt(w.x, w.y);
            }
            else if (e.button == 1)
            {
                // The move order goes to every unit among the viewed team's own entities, queued
                // when Shift is held; nothing is sent if there are none.
                var units = controls.Own().FindAll(u => u.IsUnit);
                if (units.Count > 0)
                {
                    session.Submit(new Command { Type = CommandType.Move, Units = units.ConvertAll(u => u.Id).ToArray(), X = Fix.F(w.x), Z = Fix.F(w.y), Queue = e.shiftKey });
                    App.Sfx?.Ui("order");
                }
            }
            // Stopped here so parent elements don't also handle the click.
            e.StopPropagation();
        }
    }
}

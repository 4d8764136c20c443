/*
 * Boots the game once at startup and rebuilds it on every scene reload, setting up the camera,
 * lighting, sound, updater, network session and UI, then routing the player through menu screens
 * that each clear the shared UI root and redraw it from scratch. An edited room in `room` starts a
 * match in one of two ways: offline through StartOffline, or online through the network session,
 * which calls back StartNetworkedGame. Replays go through StartReplay. All three create a "Game"
 * object holding a GameSession and pass it to SetupViews, which wires the world view, camera,
 * controls, effects, sound and HUD to the session and its events. Restart reloads the scene and
 * the sceneLoaded hook adds a fresh App, so instance state lasts one scene while static fields
 * (pendingReplay, lastOffline, firstBoot, nameOverride) carry across. Command-line flags, read on
 * the first boot only, let scripted runs start, host, join, log or screenshot without a person at
 * the menu.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FluxWar.Sim;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace FluxWar.View
{
    /// <summary>
    /// Boots the game and runs the screens. One object holds everything; the
    /// screens take over the whole window rather than living in separate
    /// scenes.
    /// </summary>
    public sealed class App : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so a
        /// destroyed App never wipes the reference to a newer one.
        /// </summary>
        public static App Instance { get; private set; }

        /// <summary>The sound synthesizer, shared by every screen.</summary>
        public static Sfx Sfx { get; private set; }

        /// <summary>Reload the scene and watch the given replay once it is up.</summary>
        public static void Watch(Replay r) { pendingReplay = r; Restart(); }

        /// <summary>
        /// Runs after the first scene loads: it adds the App if none exists, and hooks sceneLoaded
        /// so every later reload (Restart, Watch) gets a new App. The App is not marked to survive
        /// loads, so it goes down with the old scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Instance == null) new GameObject("FluxWar").AddComponent<App>();
            // Boot runs once, so this handler is subscribed once; the null check keeps a second
            // App from being added when one already exists.
            SceneManager.sceneLoaded += (_, _) => { if (Instance == null) new GameObject("FluxWar").AddComponent<App>(); };
        }

        // ---- lifecycle -------------------------------------------------------

        static bool firstBoot = true;

        /// <summary>
        /// Order matters: SetupEnvironment fills `cam`, which SetupViews needs, and Sfx, ui and net
        /// must exist before any screen or match is started further down.
        /// </summary>
        void Awake()
        {
            Instance = this;
            // runInBackground keeps the game, its network session and scripted runs updating while
            // another window has focus.
            Application.targetFrameRate = 120;
            Application.runInBackground = true;

            SetupEnvironment();
            Sfx = gameObject.AddComponent<Sfx>();
            ui = UiRoot.Create(new GameObject("UI"));
            // Ensure is called first so Updater.Instance exists when the handler is attached.
            Updater.Ensure();
            Updater.Instance.Changed += UpdaterChanged;

            net = gameObject.AddComponent<NetSession>();
            net.OnStart += StartNetworkedGame;
            // During a match the HUD reports the lost connection; in a room the room is dropped
            // and the menu returns. Otherwise nothing changes.
            net.OnClosed += why =>
            {
                if (hud != null) hud.ConnectionLost(why);
                else if (room != null) { room = null; ShowStartScreen(); }
            };
            net.OnNotice += text => { if (hud != null) hud.Toast(text); };
            // Room updates redraw the room only while no session exists and the network is not in
            // a match, so a late update never replaces the game screen.
            net.OnRoomChanged += () => { if (net.Room != null && session == null && net.Current != NetSession.State.InGame) ShowRoom(net.Room); };

            // Stored as the enum's int value; 1 is used when nothing has been saved yet.
            difficulty = (Difficulty)PlayerPrefs.GetInt(LevelKey, 1);
            // Only the first boot reads the command line; after a reload the list is empty, so
            // scripted starts, hosts and captures are not repeated on Restart.
            var args = firstBoot ? new List<string>(System.Environment.GetCommandLineArgs()) : new List<string>();
            var nameArg = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-fluxwar-name");
            // Unlike the other flags this one is read from the raw command line on every boot, so
            // the name override also holds after reloads; the flag needs a value after it.
            if (nameArg >= 0) nameOverride = System.Environment.GetCommandLineArgs()[nameArg + 1];
            firstBoot = false;
            // IndexOf gives -1 for an absent flag, and each branch below checks for that before
            // reading the values that follow.
            int start = args.IndexOf("-fluxwar-start");
            var mapArg = args.IndexOf("-fluxwar-map");
            if (mapArg >= 0)
            {
                // The layout name is parsed without regard to case and its numeric enum value is
                // saved as the map choice. The ore level after it is optional and is kept only
                // when it parses as a Richness.
                MapChoice = (byte)(MapLayout)System.Enum.Parse(typeof(MapLayout), args[mapArg + 1], true);
                if (mapArg + 2 < args.Count && System.Enum.TryParse<Richness>(args[mapArg + 2], true, out var r)) OreChoice = r;
            }
            int watch = args.IndexOf("-fluxwar-watch");
            // Priority: a replay handed over by Watch, then -fluxwar-watch, then -fluxwar-start,
            // and otherwise the start screen.
            if (pendingReplay != null)
            {
                // Cleared before starting so the next reload does not play the same replay again.
                var r = pendingReplay; pendingReplay = null; StartReplay(r);
            }
            else if (watch >= 0)
            {
                var replays = ReplayStore.List();
                // Watches the first entry the store lists, or falls back to the menu when there
                // are none.
                if (replays.Count > 0) StartReplay(replays[0].Replay); else ShowStartScreen();
            }
            else if (start >= 0 && start + 3 < args.Count)
            {
                var ai = args.IndexOf("-fluxwar-ai");
                // The computer count comes from -fluxwar-ai and defaults to one opponent.
                StartGame(args[start + 1], args[start + 2], ParseLevel(args[start + 3]), ai >= 0 ? int.Parse(args[ai + 1]) : 1);
            }
            else ShowStartScreen();

            // Started on every boot; with the empty list a reload leaves it nothing to act on, and
            // it ends at the missing shot flag.
            StartCoroutine(Scripted(args));
        }

        void OnDestroy()
        {
            // Updater.Instance can outlive this App, so the handler is removed to keep a destroyed
            // App from being called on a later change.
            if (Updater.Instance != null) Updater.Instance.Changed -= UpdaterChanged;
            if (Instance == this) Instance = null;
        }
        /// <summary>
        /// Anything other than "easy" or "hard", a typo included, gives Medium.
        /// </summary>
        static Difficulty ParseLevel(string s) => s == "easy" ? Difficulty.Easy : s == "hard" ? Difficulty.Hard : Difficulty.Medium;

        /// <summary>Start the match over -- every bit of world and UI state is rebuilt from zero.</summary>
        public static void Restart() => SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);

        void SetupEnvironment()
        {
            cam = Camera.main;
            // A created camera is tagged MainCamera so Camera.main finds it later.
            if (cam == null) cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();

            // The same colour serves as background and fog colour, so far terrain fades into the
            // backdrop instead of ending at a visible edge.
            var sky = Mats.Hex(0xD9B48C);
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = sky;
            RenderSettings.skybox = null;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = sky;
            // Linear fog: clear up to 180 units, fully fogged at 420.
            RenderSettings.fogStartDistance = 180f;
            RenderSettings.fogEndDistance = 420f;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = Mats.Hex(0xFFF0DD) * 1.15f;
            RenderSettings.ambientEquatorColor = Mats.Hex(0xC8A888) * 0.95f;
            RenderSettings.ambientGroundColor = Mats.Hex(0x6A4A35) * 0.8f;

            Light sun = null;
            // Reuses an existing directional light if there is one; with several, the last one
            // found wins.
            foreach (var l in Object.FindObjectsByType<Light>()) if (l.type == LightType.Directional) sun = l;
            if (sun == null) sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.color = Mats.Hex(0xFFF2E0);
            sun.intensity = 2.1f;
            sun.shadows = LightShadows.Soft;
            // LookRotation of the negated vector points the light along (80, -140, -60), so it
            // shines downward as if from (-80, 140, 60).
            sun.transform.rotation = Quaternion.LookRotation(-new Vector3(-80, 140, 60));

            // Shorter shadow range and fewer cascades keep more shadow detail
            // close to the camera.
            if (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is
                UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset urp)
            {
                // Only applies under the Universal pipeline; with any other pipeline the shadow
                // settings are left as they are.
                urp.shadowDistance = 320f;
                urp.shadowCascadeCount = 2;
            }
        }

        void ShowStartScreen()
        {
            ui.Clear();
            // A null room marks "not in a room", which InstallWhenIdle and the connection-closed
            // handler both check.
            room = null;
            var root = UiRoot.Add<VisualElement>(ui, new VisualElement(), "start");
            UiRoot.Text(root, "Worldwide").name = "start-title";
            UiRoot.Text(root, "Real-time strategy for two to six players. Build up, spread out, and bring down the other commanders.", "muted");
            updateRow = UiRoot.Add<VisualElement>(root, new VisualElement(), null, "online-row");
            // The new row is empty, so the cached key has to be dropped or UpdaterChanged would
            // return early without filling it.
            updateKey = null; // force a refresh even if the state did not change
            UpdaterChanged();

            // ---- name ----
            var idRow = UiRoot.Add<VisualElement>(root, new VisualElement(), null, "online-row");
            UiRoot.Text(idRow, "Your name", "muted");
            var field = UiRoot.Add<TextField>(idRow, new TextField { value = PlayerName, maxLength = 20 }, "name-field");
            // The name is saved on every keystroke; an emptied field is replaced with a generated
            // name the next time PlayerName is read.
            field.RegisterValueChangedCallback(e => PlayerName = e.newValue);

            var cards = UiRoot.Add<VisualElement>(root, new VisualElement(), null, "cards");
            // The whole card is one button that runs `go`; title, tagline and action are labels
            // inside it.
            void Card(string title, string tag, string action, System.Action go)
            {
                var card = UiRoot.Add<Button>(cards, new Button(go), null, "card", "menu-card");
                UiRoot.Text(card, title, "card-name");
                UiRoot.Text(card, tag, "card-trait");
                UiRoot.Text(card, action, "card-play");
            }
            // Reuses the last offline room if one was started, so earlier seat choices come back.
            Card("Play the computer", "You against up to five computer players, or team up with some of them.", "Set up a game", () => ShowRoom(NewOfflineRoom()));
            Card("Host online", "Open a room for family and friends. Fill empty seats with computer players.", "Open a room", HostOnline);
            Card("Join online", "Join someone's room with their code, or pick it from the list.", "Find a game", ShowFindScreen);

            // ---- tools ----
            var tools = UiRoot.Add<VisualElement>(root, new VisualElement(), null, "online-row");
            UiRoot.Add<Button>(tools, new Button(ShowReplaysScreen) { text = "Replays" }, null, "random-btn");
            UiRoot.Add<Button>(tools, new Button(ShowFactions) { text = "The factions" }, null, "random-btn");
            var ver = UiRoot.Text(root, "Version " + Application.version + " · fluxwar.example", "muted");
            ver.style.marginTop = 18; ver.style.fontSize = 12;
        }

        /// <summary>
        /// One card per faction in Defs.FactionList, with each trait as a bullet line.
        /// </summary>
        void ShowFactions()
        {
            ui.Clear();
            var root = UiRoot.Add<VisualElement>(ui, new VisualElement(), "start");
            UiRoot.Text(root, "The factions").name = "start-title";
            var cards = UiRoot.Add<VisualElement>(root, new VisualElement(), null, "cards");
            foreach (var f in Defs.FactionList)
            {
                var card = UiRoot.Add<VisualElement>(cards, new VisualElement(), null, "card");
                UiRoot.Text(card, f.Name, "card-name", f.Id);
                UiRoot.Text(card, f.Tagline, "card-tag");
                foreach (var trait in f.Traits) UiRoot.Text(card, "• " + trait, "card-trait");
            }
            UiRoot.Add<Button>(root, new Button(ShowStartScreen) { text = "Back" }, null, "random-btn");
        }

        string updateKey; // the last state shown, so the screen is not rebuilt every frame

        /// <summary>Show what the updater is doing, if anything.</summary>
        void UpdaterChanged()
        {
            // Called from the updater's Changed event and directly by ShowStartScreen. It returns
            // when the row is missing or no longer attached to a panel, which means the start
            // screen is not showing.
            var up = Updater.Instance;
            if (updateRow == null || updateRow.panel == null || up == null) return;
            // State, status text and whole percent together form the key; for example progress
            // 0.423 and 0.427 both round to 42, so such a change does not rebuild the row.
            var key = up.Current + up.Status + Mathf.RoundToInt(up.Progress * 100);
            if (key == updateKey) return;
            updateKey = key;
            updateRow.Clear();
            // In the Off state the row stays empty.
            if (up.Current == Updater.State.Off) return;
            // The percentage is appended only while downloading and below 100%.
            var text = up.Current == Updater.State.Downloading && up.Progress < 1
                ? $"{up.Status} {Mathf.RoundToInt(up.Progress * 100)}%"
                : up.Status;
            // Failed shows as a warning, Ready as status, UpToDate as muted unless it just
            // updated, and any other state as status.
            var label = UiRoot.Text(updateRow, text, up.Current == Updater.State.Failed ? "warn"
                : up.Current == Updater.State.Ready ? "status"
                : up.Current == Updater.State.UpToDate && !up.JustUpdated ? "muted" : "status");
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.maxWidth = 760;
            // Only a failed update offers the download page.
            if (up.Current == Updater.State.Failed)
                UiRoot.Add<Button>(updateRow, new Button(() => Application.OpenURL("https://fluxwar.example")) { text = "Open fluxwar.example" }, null, "level");
        }

        /// <summary>Swap in a new build once nothing is in progress to lose.</summary>
        void InstallWhenIdle()
        {
            // Polled from Update each frame. It installs only a ready build, with no match or
            // replay running, no room open, and the network idle, closed or failed.
            var up = Updater.Instance;
            if (up == null || up.Current != Updater.State.Ready) return;
            // `session` is set when a match or replay starts and only a scene reload clears it, so
            // after a game this waits until a restart leads back to the menu.
            if (session != null || room != null) return; // wait until back at the menu
            if (net.Current != NetSession.State.Idle && net.Current != NetSession.State.Closed && net.Current != NetSession.State.Failed) return;
            up.Install();
        }

        /// <summary>The room the host sees when nobody else is connected.</summary>
        Room NewOfflineRoom()
        {
            // Seat 0 is the local player, and the reused room gets the current name because it may
            // have changed since.
            if (lastOffline != null) { lastOffline.Seats[0].Name = PlayerName; return lastOffline; }
            var room = new Room();
            // A new offline room holds the player on team 0 and one computer at the saved
            // difficulty.
            room.Seats.Add(new Room.Seat { Name = PlayerName, Faction = OnlineFaction, Team = 0 });
            room.AddComputer(difficulty);
            return room;
        }

        void HostOnline()
        {
            // The map is fixed now; the Start button or the map picker replace it later.
            var room = new Room { Map = ChosenMap() };
            room.Seats.Add(new Room.Seat { Name = PlayerName, Faction = OnlineFaction, Team = 0 });
            net.Host(PlayerName, OnlineFaction, room);
            // Marks this player as the one who opened the room, not a guest.
            guest = false;
            ShowRoom(room);
        }

        Room room;     // the room being edited; null when not in one
        bool guest;    // joined someone else's room rather than opening one

        /// <summary>
        /// Rebuilt from scratch after every change through RoomChanged. The network counts as
        /// online in any state other than Idle, Closed or Failed; offline, the player acts as host
        /// and sits in seat 0.
        /// </summary>
        void ShowRoom(Room r)
        {
            room = r;
            bool online = net.Current != NetSession.State.Idle && net.Current != NetSession.State.Closed && net.Current != NetSession.State.Failed;
            bool host = !online || net.IsHost;
            int mine = online ? net.MySeat : 0;

            ui.Clear();
            var root = UiRoot.Add<VisualElement>(ui, new VisualElement(), "start");
            UiRoot.Text(root, online ? (host ? "Your room" : "Joined") : "New game").name = "start-title";

            if (online && host)
            {
                // Left empty here; Update fills in the code once the network reports it.
                lobbyCodeLabel = UiRoot.Text(root, "", "lobby-code");
                UiRoot.Text(root, "Share this code. Friends choose Join online, then type it or pick your game from the list.", "muted");
            }

            // ---- map ----
            if (host)
            {
                // Each map or ore change saves the choice and pushes the room to the guests.
                MapPicker(root, r.Seats.Count, () => { r.Map = ChosenMap(); net.PushRoom(); });
            }
            else
            {
                // Guests get a read-only preview and description of the host's map.
                var row = UiRoot.Add<VisualElement>(root, new VisualElement(), "map-picker");
                UiRoot.Add<VisualElement>(row, new VisualElement(), "map-preview").style.backgroundImage =
                    new StyleBackground(PreviewFor(r.Map.Layout, r.Seats.Count));
                var opts = UiRoot.Add<VisualElement>(row, new VisualElement(), "map-options");
                UiRoot.Text(opts, MapSpec.Name(r.Map.Layout), "sel-name");
                UiRoot.Text(opts, $"{r.Map.Richness} ore. {MapSpec.Blurb(r.Map.Layout)}", "map-blurb");
            }

            // ---- seats ----
            var list = UiRoot.Add<VisualElement>(root, new VisualElement(), "seats", "panel");
            for (int i = 0; i < r.Seats.Count; i++)
            {
                var seat = r.Seats[i];
                int idx = i;
                var row = UiRoot.Add<VisualElement>(list, new VisualElement(), null, "online-row", "seat-row");
                // Colours follow seat position, not team, so teammates keep different colours.
                UiRoot.Add<VisualElement>(row, new VisualElement(), null, "seat-color").style.backgroundColor = Mats.TeamColors[i];
                var who = seat.Ai ? "Computer" : seat.Name + (i == mine ? " (you)" : "");
                UiRoot.Text(row, who, "seat-name");

                bool isMine = i == mine;
                // You can change your own faction; the host can also change
                // the computer players'.
                bool canPickFaction = host ? (seat.Ai || seat.Peer < 0) : isMine;
                // The "random" id, or an id missing from Defs.Factions, shows as "Random".
                string FactionName() => seat.Faction == "random" || !Defs.Factions.TryGetValue(seat.Faction, out var f) ? "Random" : f.Name;
                var pick = UiRoot.Add<Button>(row, new Button { text = FactionName() }, null, "level", "seat-faction");
                pick.SetEnabled(canPickFaction);
                // The click cycles the faction. Your own choice is remembered for later games. A
                // guest sends the choice to the host, and RoomChanged pushes it when this player
                // is the host.
                pick.clicked += () =>
                {
                    seat.Faction = NextFaction(seat.Faction);
                    if (isMine) OnlineFaction = seat.Faction;
                    if (!host) net.SetFaction(seat.Faction);
                    RoomChanged();
                };
                var team = UiRoot.Add<Button>(row, new Button { text = $"Team {seat.Team + 1}" }, null, "level", "seat-team");
                team.SetEnabled(host);
                // Team numbers wrap at the seat count: with three seats, Team 3 (value 2) goes
                // back to Team 1 (value 0). So there are as many possible teams as seats.
                team.clicked += () => { seat.Team = (seat.Team + 1) % r.Seats.Count; RoomChanged(); };
                if (seat.Ai)
                {
                    var d = UiRoot.Add<Button>(row, new Button { text = seat.Level.ToString() }, null, "level");
                    d.SetEnabled(host);
                    // Cycles through the three levels and also becomes the saved default for new
                    // computer players.
                    d.clicked += () => { seat.Level = (Difficulty)(((int)seat.Level + 1) % 3); difficulty = seat.Level; PlayerPrefs.SetInt(LevelKey, (int)difficulty); RoomChanged(); };
                    // Removes by the index captured when the row was built; the redraw afterwards
                    // rebuilds every row with fresh indices.
                    if (host) UiRoot.Add<Button>(row, new Button(() => { r.Seats.RemoveAt(idx); RoomChanged(); }) { text = "Remove" }, null, "level");
                }
            }

            if (host)
            {
                var add = UiRoot.Add<VisualElement>(list, new VisualElement(), null, "online-row");
                // Disabled once the room reports it is full.
                UiRoot.Add<Button>(add, new Button(() => { r.AddComputer(difficulty); RoomChanged(); }) { text = "+ Computer player" }, null, "level").SetEnabled(!r.Full);
                UiRoot.Add<Button>(add, new Button(() => { r.FreeForAll(); RoomChanged(); }) { text = "Everyone for themselves" }, null, "level");
                UiRoot.Add<Button>(add, new Button(() => { r.PeopleVsComputers(); RoomChanged(); }) { text = "People vs computers" }, null, "level");
            }
            // Fewer than two sides cannot start, so the line explains why instead of listing the
            // teams.
            UiRoot.Text(root, r.Sides < 2 ? "Everyone is on one team. Put someone on another team to start." : SidesLine(r), "muted");
            if (online) netStatus = UiRoot.Text(root, "", "net-status");

            var row2 = UiRoot.Add<VisualElement>(root, new VisualElement(), null, "online-row");
            if (host)
                UiRoot.Add<Button>(row2, new Button(() =>
                {
                    // The map is picked again at start, so a Random choice is settled only now.
                    r.Map = ChosenMap();
                    if (online) net.StartMatch();
                    else StartOffline(r);
                }) { text = "Start" }, null, "big-btn").SetEnabled(r.CanStart && (!online || net.Current == NetSession.State.Hosting));
            // Online this also leaves the session before returning to the menu.
            UiRoot.Add<Button>(row2, new Button(() => { if (online) net.Leave(); ShowStartScreen(); }) { text = online ? "Leave" : "Back" }, null, "random-btn");
        }

        static string SidesLine(Room r)
        {
            // Counts seats per team in team order. For example, teams 1, 0, 0 give 0→2 and 1→1,
            // which reads "2 vs 1".
            var teams = new System.Collections.Generic.SortedDictionary<int, int>();
            foreach (var seat in r.Seats) teams[seat.Team] = teams.TryGetValue(seat.Team, out var c) ? c + 1 : 1;
            var parts = new System.Collections.Generic.List<string>();
            foreach (var kv in teams) parts.Add(kv.Value.ToString());
            // When every seat has its own team the count of teams equals the seat count, and the
            // free-for-all text is used instead.
            return teams.Count == r.Seats.Count
                ? $"{r.Seats.Count} players, everyone for themselves."
                : string.Join(" vs ", parts) + ": teammates share what they see and can't hurt each other.";
        }

        /// <summary>Redraw the room after a change, and tell the others about it.</summary>
        void RoomChanged()
        {
            // Nothing to redraw once the room has been left or its connection closed.
            if (room == null) return;
            // The host sends the change before the redraw; guests only redraw.
            if (net.IsHost) net.PushRoom();
            ShowRoom(room);
        }

        /// <summary>
        /// Cycles through "random" and then every faction id in order, wrapping back to "random".
        /// An unknown id gives IndexOf -1, so it also moves to "random".
        /// </summary>
        static string NextFaction(string f)
        {
            var list = new List<string> { "random" };
            foreach (var fac in Defs.FactionList) list.Add(fac.Id);
            int i = list.IndexOf(f);
            return list[(i + 1) % list.Count];
        }

        void StartOffline(Room r)
        {
            // Kept in a static field so that, after the match and a reload, Play the computer
            // reopens the same seats.
            lastOffline = r;
            // The seed is drawn from 1 up to int.MaxValue - 1, because the integer Random.Range
            // excludes its upper end; the picker returns values in [0, n).
            var start = r.ToStart((ulong)Random.Range(1, int.MaxValue), n => Random.Range(0, n));
            var host = new GameObject("Game");
            session = host.AddComponent<GameSession>();
            // The local player plays team 0.
            session.Begin(start, 0);
            SetupViews(host);
        }

        /// <summary>The last room, kept so returning to it does not lose your choices.</summary>
        static Room lastOffline;

        // ---- map choice -----------------------------------------------------

        const string MapKey = "flux-war-map";
        const string OreKey = "flux-war-ore";

        /// <summary>-1 means a different shape every game.</summary>
        static int MapChoice { get => PlayerPrefs.GetInt(MapKey, 0); set => PlayerPrefs.SetInt(MapKey, value); }
        /// <summary>
        /// Saved as the enum's int value, Normal when unset.
        /// </summary>
        static Richness OreChoice { get => (Richness)(byte)PlayerPrefs.GetInt(OreKey, (int)Richness.Normal); set => PlayerPrefs.SetInt(OreKey, (int)value); }

        /// <summary>
        /// A valid index picks that layout; otherwise each call draws a layout at random, so two
        /// calls can differ.
        /// </summary>
        static MapSpec ChosenMap()
        {
            int m = MapChoice;
            var layout = m >= 0 && m < MapSpec.Layouts.Length
                ? MapSpec.Layouts[m]
                : MapSpec.Layouts[Random.Range(0, MapSpec.Layouts.Length)];
            return new MapSpec { Layout = layout, Richness = OreChoice };
        }

        /// <summary>Map thumbnails, cached by layout and player count.</summary>
        readonly Dictionary<(MapLayout, int), Texture2D> previews = new Dictionary<(MapLayout, int), Texture2D>();

        Texture2D PreviewFor(MapLayout layout, int players)
        {
            // The count is clamped to 2..6 before caching, so a one-seat room shares the
            // two-player thumbnail.
            players = Mathf.Clamp(players, 2, 6);
            // Built once per layout and player count at 128 pixels; the cache belongs to this App
            // and is dropped on reload.
            if (!previews.TryGetValue((layout, players), out var tex))
                previews[(layout, players)] = tex = WorldView.Preview(new MapSpec { Layout = layout }, players, 128);
            return tex;
        }

        /// <summary>Pick the map shape, which is also what the layout preview shows.</summary>
        void MapPicker(VisualElement parent, int players, System.Action changed)
        {
            // `Show` at the end sets the highlights, preview and text; the map buttons call it
            // again after each change.
            var box = UiRoot.Add<VisualElement>(parent, new VisualElement(), "map-picker");
            var preview = UiRoot.Add<VisualElement>(box, new VisualElement(), "map-preview");
            var opts = UiRoot.Add<VisualElement>(box, new VisualElement(), "map-options");

            var shapeRow = UiRoot.Add<VisualElement>(opts, new VisualElement(), null, "online-row");
            UiRoot.Text(shapeRow, "Map", "muted", "opt-label");
            var blurb = UiRoot.Text(opts, "", "map-blurb");
            var mapButtons = new List<Button>();
            for (int i = 0; i < MapSpec.Layouts.Length; i++)
            {
                int idx = i;
                // Button i stores index i; `idx` is copied per pass so each lambda keeps its own
                // value.
                mapButtons.Add(UiRoot.Add<Button>(shapeRow, new Button(() => { MapChoice = idx; Show(); changed(); }) { text = MapSpec.Name(MapSpec.Layouts[i]) }, null, "level"));
            }
            // The Random button comes last and stores -1.
            mapButtons.Add(UiRoot.Add<Button>(shapeRow, new Button(() => { MapChoice = -1; Show(); changed(); }) { text = "Random" }, null, "level"));

            var oreRow = UiRoot.Add<VisualElement>(opts, new VisualElement(), null, "online-row");
            UiRoot.Text(oreRow, "Ore", "muted", "opt-label");
            var oreButtons = new List<Button>();
            foreach (Richness rich in System.Enum.GetValues(typeof(Richness)))
            {
                var button = UiRoot.Add<Button>(oreRow,
                    new Button { text = rich == Richness.Sparse ? "Sparse" : rich == Richness.Normal ? "Normal" : "Rich" }, null, "level");
                // Only the clicked ore button stays highlighted.
                button.clicked += () => { OreChoice = rich; changed(); foreach (var o in oreButtons) o.EnableInClassList("on", o == button); };
                oreButtons.Add(button);
            }
            // The starting highlight compares button position with the enum's int value, so it
            // matches only while the Richness values run 0, 1, 2 in declaration order.
            for (int i = 0; i < oreButtons.Count; i++) oreButtons[i].EnableInClassList("on", i == (int)OreChoice);

            void Show()
            {
                int m = MapChoice;
                for (int i = 0; i < mapButtons.Count; i++)
                    mapButtons[i].EnableInClassList("on", i == m || (m < 0 && i == mapButtons.Count - 1));
                if (m >= 0 && m < MapSpec.Layouts.Length)
                {
                    var l = MapSpec.Layouts[m];
                    preview.style.backgroundImage = new StyleBackground(PreviewFor(l, players));
                    blurb.text = MapSpec.Blurb(l);
                }
                else
                {
                    preview.style.backgroundImage = StyleKeyword.None;
                    blurb.text = "A different map every game.";
                }
            }
            // Called once so the picker opens with the saved choice shown.
            Show();
        }

        // ---- replays --------------------------------------------------------

        void ShowReplaysScreen()
        {
            ui.Clear();
            var root = UiRoot.Add<VisualElement>(ui, new VisualElement(), "start");
            UiRoot.Text(root, "Replays").name = "start-title";
            UiRoot.Text(root, "Every game you play is recorded. Watch any of the last 30 from either side, at up to 16× speed.", "muted");
            var list = UiRoot.Add<ScrollView>(root, new ScrollView(), "replay-list", "panel");
            var replays = ReplayStore.List();
            // The list stays empty apart from this note when no replays are stored.
            if (replays.Count == 0) UiRoot.Text(list, "No replays yet. Finish a game and it will show up here.", "muted");
            foreach (var entry in replays)
            {
                var row = UiRoot.Add<VisualElement>(list, new VisualElement(), null, "replay-row");
                var text = UiRoot.Add<VisualElement>(row, new VisualElement(), null, "replay-text");
                UiRoot.Text(text, ReplayStore.Describe(entry.Replay));
                UiRoot.Text(text, ReplayStore.When(entry.Replay) + (entry.Replay.Online ? " · online" : ""), "muted");
                // Replays the store marks as not playable get a label instead of a Watch button.
                if (entry.Playable)
                    UiRoot.Add<Button>(row, new Button(() => StartReplay(entry.Replay)) { text = "Watch" }, null, "level");
                else UiRoot.Text(row, "from another version", "warn");
            }
            var bottom = UiRoot.Add<VisualElement>(root, new VisualElement(), null, "online-row");
            // The folder is created first so there is something to open, and it is passed as a
            // file URI.
            UiRoot.Add<Button>(bottom, new Button(() => { System.IO.Directory.CreateDirectory(ReplayStore.Folder); Application.OpenURL(new System.Uri(ReplayStore.Folder).AbsoluteUri); }) { text = "Open folder" }, null, "random-btn");
            UiRoot.Add<Button>(bottom, new Button(ShowStartScreen) { text = "Back" }, null, "random-btn");
        }

        /// <summary>The replay to watch after the scene reloads, set by <see cref="Watch"/>.</summary>
        static Replay pendingReplay;

        /// <summary>
        /// No room is involved; the session plays the recorded match and SetupViews handles it like
        /// any other game.
        /// </summary>
        void StartReplay(Replay r)
        {
            var host = new GameObject("Game");
            session = host.AddComponent<GameSession>();
            session.BeginReplay(r);
            SetupViews(host);
        }

        // ---- player name and faction ------------------------------------------

        const string NameKey = "flux-war-name";
        const string OnlineFactionKey = "flux-war-online-faction";

        /// <summary>A readable name that sticks between games, and defaults sensibly.</summary>
        static string PlayerName
        {
            get
            {
                // Set from -fluxwar-name; it wins over the saved name.
                if (nameOverride != null) return nameOverride; // for screenshots and trial runs
                var n = PlayerPrefs.GetString(NameKey, "");
                // An empty or blank saved name is replaced by "Commander-" plus 1000 to 9998 (the
                // integer range excludes 9999) and saved, so the name sticks.
                if (string.IsNullOrWhiteSpace(n)) { n = "Commander-" + Random.Range(1000, 9999); PlayerPrefs.SetString(NameKey, n); }
                return n;
            }
            // Stored as typed, blank included; the getter then makes a new name on the next read.
            set => PlayerPrefs.SetString(NameKey, value);
        }
        static string nameOverride;

        /// <summary>
        /// A new player starts on "random".
        /// </summary>
        static string OnlineFaction { get => PlayerPrefs.GetString(OnlineFactionKey, "random"); set => PlayerPrefs.SetString(OnlineFactionKey, value); }

        /// <summary>Where the online screens show the connection status.</summary>
        Label netStatus;
        /// <summary>The big game code shown at the top of a freshly opened room.</summary>
        Label lobbyCodeLabel;

        /// <summary>
        /// The screen is built first, then the game list is awaited. Refresh simply rebuilds the
        /// screen and starts a new search.
        /// </summary>
        async void ShowFindScreen()
        {
            ui.Clear();
            var root = UiRoot.Add<VisualElement>(ui, new VisualElement(), "start");
            UiRoot.Text(root, "Join online").name = "start-title";

            var codeRow = UiRoot.Add<VisualElement>(root, new VisualElement(), null, "online-row");
            UiRoot.Text(codeRow, "Have a code?", "muted");
            var code = UiRoot.Add<TextField>(codeRow, new TextField { maxLength = 10 }, "code-field");
            // A blank code does nothing.
            UiRoot.Add<Button>(codeRow, new Button(() => { if (!string.IsNullOrWhiteSpace(code.value)) JoinOnline(code.value, true); }) { text = "Join" }, null, "level");

            var list = UiRoot.Add<VisualElement>(root, new VisualElement(), "game-list", "panel");
            netStatus = UiRoot.Text(root, "Looking for games…", "net-status");
            var bottom = UiRoot.Add<VisualElement>(root, new VisualElement(), null, "online-row");
            UiRoot.Add<Button>(bottom, new Button(ShowFindScreen) { text = "Refresh" }, null, "random-btn");
            UiRoot.Add<Button>(bottom, new Button(ShowStartScreen) { text = "Back" }, null, "random-btn");

            var games = await net.FindGames();
            // If the player left or refreshed while waiting, this list is no longer attached, and
            // the late results are dropped.
            if (list.panel == null) return;
            foreach (var g in games)
            {
                var row = UiRoot.Add<VisualElement>(list, new VisualElement(), null, "online-row");
                var name = UiRoot.Text(row, $"{g.Name} · {g.Players} joined" + (string.IsNullOrEmpty(g.Map) ? "" : " · " + g.Map));
                // Incompatible games are listed but get no Join button.
                if (!g.Compatible) { UiRoot.Text(row, "different version", "warn"); continue; }
                UiRoot.Add<Button>(row, new Button(() => JoinOnline(g.Id, false)) { text = "Join" }, null, "level");
            }
        }

        void JoinOnline(string idOrCode, bool byCode)
        {
            guest = true;
            // byCode tells the network whether the string is a typed code (true) or a listed game
            // id (false).
            net.Join(idOrCode, byCode, PlayerName, OnlineFaction);
            ShowJoiningScreen();
        }

        void ShowJoiningScreen()
        {
            ui.Clear();
            var root = UiRoot.Add<VisualElement>(ui, new VisualElement(), "start");
            UiRoot.Text(root, "Joining").name = "start-title";
            netStatus = UiRoot.Text(root, "", "net-status");
            UiRoot.Add<Button>(root, new Button(() => { net.Leave(); ShowStartScreen(); }) { text = "Cancel" }, null, "random-btn");
        }

        void Update()
        {
            // Checked every frame so a ready update installs as soon as the game is idle.
            InstallWhenIdle();
            // The labels are only written while attached to a panel, so a label left over from a
            // closed screen is skipped.
            if (netStatus != null && netStatus.panel != null) netStatus.text = net.Status;
            if (lobbyCodeLabel != null && lobbyCodeLabel.panel != null)
                lobbyCodeLabel.text = string.IsNullOrEmpty(net.LobbyCode) ? "…" : net.LobbyCode;
        }

        void StartGame(string player, string enemy, Difficulty level, int computers = 1)
        {
            // A room, filled the way someone choosing from the menu would.
            var room = new Room { Map = ChosenMap() };
            room.Seats.Add(new Room.Seat { Name = PlayerName, Faction = player, Team = 0 });
            // The first computer gets the given enemy faction and the others a random one.
            for (int i = 0; i < computers; i++) room.AddComputer(level).Faction = i == 0 ? enemy : "random";
            var args = new List<string>(System.Environment.GetCommandLineArgs());
            int teams = args.IndexOf("-fluxwar-teams");
            if (teams >= 0)
                for (int i = 0; i < room.Seats.Count && i < args[teams + 1].Length; i++) room.Seats[i].Team = args[teams + 1][i] - '0';
            // Seeded the same way as StartOffline.
            var start = room.ToStart((ulong)UnityEngine.Random.Range(1, int.MaxValue), n => UnityEngine.Random.Range(0, n));
            var host = new GameObject("Game");
            session = host.AddComponent<GameSession>();
            session.Begin(start, 0);
            SetupViews(host);
        }

        /// <summary>
        /// `team` is this client's team. Outgoing messages go through net.Send, incoming packets
        /// are routed to the session, and a dropped player's seat is removed from the lockstep.
        /// </summary>
        void StartNetworkedGame(StartInfo start, int team)
        {
            var host = new GameObject("Game");
            session = host.AddComponent<GameSession>();
            session.BeginNetworked(start, team, net.Send);
            net.OnPacket += session.Receive;
            net.DropPlayer = seat => session.Lockstep.Drop(seat);
            SetupViews(host);
            // Networked bots use id 1000 plus the team, so each client's bot id differs.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-fluxwar-bot") >= 0) session.AddBot(1000 + team);
        }

        /// <summary>
        /// Order matters: Controls needs the view and camera, the HUD needs the controls, and
        /// events are subscribed last, once every receiver is initialized.
        /// </summary>
        void SetupViews(GameObject host)
        {
            ui.Clear();
            var view = host.AddComponent<WorldView>();
            view.Init(session);
            rts = cam.gameObject.GetComponent<RtsCamera>();
            // Reuses the camera's RtsCamera if one is already attached.
            if (rts == null) rts = cam.gameObject.AddComponent<RtsCamera>();
            rts.Init(cam, session.Game.Terrain);
            var hq = session.Game.Terrain.Bases[session.PlayerTeam];
            rts.Yaw = Mats.YawFor(Mats.Facing(session.Game.Terrain, session.PlayerTeam));
            // Someone watching starts looking at the map centre from 190 units. A player looks at
            // their base pulled 11% toward the centre: a base at (100, -50) gives (89, -44.5).
            if (session.Watching) { rts.LookAt(0, 0); rts.Dist = 190f; }
            else rts.LookAt(hq.X.ToFloat() * 0.89f, hq.Z.ToFloat() * 0.89f);

            controls = host.AddComponent<Controls>();
            controls.Init(session, view, rts);

            var fx = host.AddComponent<Fx>();
            fx.Init(session, view);

            Sfx.Bind(session, view, rts);

            hud = host.AddComponent<Hud>();
            // The HUD's mute button and the mute key both toggle the synthesizer, and the key also
            // updates the HUD's display.
            hud.MuteToggle = () => Sfx.ToggleMute();
            hud.Init(ui, session, view, rts, controls, Sfx.Muted);
            controls.Sound = Sfx.Ui;
            controls.ToggleMute = () => hud.SetMuted(Sfx.ToggleMute());

            // Someone only watching sees the whole map.
            if (session.Watching) view.RevealAll = true;
            // Every event reaches effects, then sound, then the HUD.
            session.OnEvent += fx.Handle;
            session.OnEvent += Sfx.Handle;
            session.OnEvent += hud.Handle;
        }

        // ---- multiplayer log (for scripted tests) ---------------------------

        System.Collections.IEnumerator MultiplayerLog(string path, List<string> args)
        {
            // Every 2 real-time seconds it appends one line and rewrites the whole file. With
            // -fluxwar-quit-after it leaves the session and quits once that many seconds have
            // passed.
            var quitAfter = args.IndexOf("-fluxwar-quit-after");
            float limit = quitAfter >= 0 ? float.Parse(args[quitAfter + 1], CultureInfo.InvariantCulture) : 0;
            float t = 0;
            var lines = new System.Collections.Generic.List<string>();
            while (true)
            {
                yield return new WaitForSecondsRealtime(2f);
                t += 2f;
                var lockstep = session != null ? session.Lockstep : null;
                // While a match runs the line records lockstep progress and the checksum state;
                // before that it records only the connection state.
                var line = lockstep != null
                    ? $"{t:0}s tick={lockstep.Game.Tick} turn={lockstep.Turn} checksum={lockstep.Game.Checksum():x16} compared={lockstep.ChecksumsCompared} desync={(lockstep.Desync.HasValue ? lockstep.Desync.Value.Item1.ToString() : "none")} entities={lockstep.Game.Entities.Count} waiting={session.WaitingFor:0.0} net={net.Current}"
                    : $"{t:0}s net={net.Current} status={net.Status} code={net.LobbyCode}";
                lines.Add(line);
                System.IO.File.WriteAllLines(path, lines);
                // Half a second of real time passes after leaving, before the app quits.
                if (limit > 0 && t >= limit) { net.Leave(); yield return new WaitForSecondsRealtime(0.5f); Application.Quit(); yield break; }
            }
        }

        // ---- scripted UI checking ------------------------------------------

        // Takes screenshots at the given times, then exits.
        sealed class Capture : MonoBehaviour
        {
            // Time-based and robust to slow frames, unlike counting them.
            public void Begin(List<string> plan) => StartCoroutine(Run(plan));

            /// <summary>
            /// The plan is pairs of path and time, read until a token starts with "-" (the next
            /// flag) or fewer than two remain. Times count from the start of the capture, not from
            /// the previous shot: "a.png 2 b.png 5" shoots at 2 s and at 5 s. Unscaled time means
            /// game speed and pauses do not shift the shots.
            /// </summary>
            System.Collections.IEnumerator Run(List<string> plan)
            {
                float elapsed = 0;
                for (int k = 0; k + 1 < plan.Count && !plan[k].StartsWith("-"); k += 2)
                {
                    float at = float.Parse(plan[k + 1], CultureInfo.InvariantCulture);
                    while (elapsed < at) { elapsed += Time.unscaledDeltaTime; yield return null; }
                    ScreenCapture.CaptureScreenshot(plan[k]);
                    Debug.Log("FLUXWAR shot " + plan[k]);
                    yield return null; yield return null; // give the GPU a frame or two to catch up
                }
                // After the last shot the app quits.
                yield return new WaitForSecondsRealtime(0.5f);
                Application.Quit();
            }
        }

        System.Collections.IEnumerator Scripted(List<string> args)
        {
            // One frame passes so that whatever Awake started is up before the flags act on it.
            yield return null; // let both the start screen and the game boot

            // When the command line asks, arrange a room and start it, exactly as
            // a person working at the menu would; the game then starts on its own.
            int hostArg = args.IndexOf("-fluxwar-host");
            int joinArg = args.IndexOf("-fluxwar-join-file");
            if (hostArg >= 0)
            {
                // Hosts with the given faction and waits until a lobby code arrives or the network
                // fails. The code is written to the code file, which a joining instance polls.
                OnlineFaction = args[hostArg + 1];
                HostOnline();
                int codeFile = args.IndexOf("-fluxwar-codefile");
                while (string.IsNullOrEmpty(net.LobbyCode) && net.Current != NetSession.State.Failed) yield return null;
                if (codeFile >= 0 && !string.IsNullOrEmpty(net.LobbyCode)) System.IO.File.WriteAllText(args[codeFile + 1], net.LobbyCode);

                int autoStart = args.IndexOf("-fluxwar-autostart");
                if (autoStart >= 0)
                {
                    // Waits for the given number of people, or for the room to become null.
                    int want = int.Parse(args[autoStart + 1]);
                    while (room != null && room.Seats.FindAll(s => !s.Ai).Count < want) yield return null;
                    // The room is null once it is left or its connection closes: then there is nothing to start.
                    if (room != null)
                    {
                        int ai = args.IndexOf("-fluxwar-ai");
                        // Adds the -fluxwar-ai count of medium computers, optionally makes it
                        // free-for-all, then pushes the room.
                        for (int k = 0; ai >= 0 && k < int.Parse(args[ai + 1]); k++) room.AddComputer(Difficulty.Medium);
                        if (args.Contains("-fluxwar-ffa")) room.FreeForAll();
                        net.PushRoom();
                        yield return new WaitForSecondsRealtime(3f); // let the joiners see the room
                    }
                    // Redrawn so the added seats and teams show before the start.
                    if (room != null) ShowRoom(room);
                    yield return new WaitForSecondsRealtime(1f);
                    // A room left during the waits is not started.
                    if (room != null) { room.Map = ChosenMap(); net.StartMatch(); }
                }
            }
            else if (joinArg >= 0)
            {
                // Takes the code file and a faction, polls every quarter second until the file
                // exists and is not blank, then joins by that code.
                var file = args[joinArg + 1];
                OnlineFaction = args[joinArg + 2];
                while (!System.IO.File.Exists(file) || System.IO.File.ReadAllText(file).Trim().Length == 0) yield return new WaitForSecondsRealtime(0.25f);
                JoinOnline(System.IO.File.ReadAllText(file).Trim(), true);
            }

            int screen = args.IndexOf("-fluxwar-screen");
            if (screen >= 0 && args[screen + 1] == "replays") ShowReplaysScreen();
            if (screen >= 0 && args[screen + 1] == "room")
            {
                var r = NewOfflineRoom();
                int ai = args.IndexOf("-fluxwar-ai");
                // The count starts at 1 because a new offline room already holds one computer, so
                // "-fluxwar-ai 3" ends with three computers.
                for (int k = 1; ai >= 0 && k < int.Parse(args[ai + 1]); k++) r.AddComputer(Difficulty.Medium);
                ShowRoom(r);
            }
            int speed = args.IndexOf("-fluxwar-speed");
            // Applies only when a match or replay was already started in Awake.
            if (speed >= 0 && session != null) session.Speed = float.Parse(args[speed + 1], CultureInfo.InvariantCulture);
            if (screen >= 0 && args[screen + 1] == "find")
            {
                ShowFindScreen();
                yield return null;
                // Type a code with nothing listed, to check the join path.
                var f = ui.Q<TextField>("code-field");
                // The field is found by its element name and given a code, with nothing listed, so
                // the join path can be checked.
                if (f != null) f.value = "ABC123";
            }
            int restart = args.IndexOf("-fluxwar-restart");
            // After the reload the command line is no longer read, so it restarts only once.
            if (restart >= 0) StartCoroutine(RestartAfter(float.Parse(args[restart + 1], CultureInfo.InvariantCulture)));
            int mplog = args.IndexOf("-fluxwar-mplog");
            if (mplog >= 0) StartCoroutine(MultiplayerLog(args[mplog + 1], args));
            if (session != null)
            {
                if (args.Contains("-fluxwar-autoplay")) session.Autoplay(Difficulty.Medium);
                // Offline, non-watching games only; networked bots are added in
                // StartNetworkedGame.
                if (args.Contains("-fluxwar-bot") && !session.Networked && !session.Watching) session.AddBot(1000);
                int ff = args.IndexOf("-fluxwar-ff");
                if (ff >= 0) session.FastForward(float.Parse(args[ff + 1], CultureInfo.InvariantCulture));
                // Three values: x, z and distance.
                int cam = args.IndexOf("-fluxwar-camera");
                if (cam >= 0)
                {
                    var ci = CultureInfo.InvariantCulture;
                    rts.LookAt(float.Parse(args[cam + 1], ci), float.Parse(args[cam + 2], ci));
                    rts.Dist = float.Parse(args[cam + 3], ci);
                }
                if (args.Contains("-fluxwar-showcase")) Showcase();
                if (args.Contains("-fluxwar-reveal")) controls.RevealMap(); // screenshot tooling
                if (args.Contains("-fluxwar-menu")) controls.ToggleMenu();
                if (args.Contains("-fluxwar-resign"))
                {
                    // Resigns, fast-forwards half a second so the result takes effect, waits a
                    // frame, then optionally spectates the given team.
                    session.Resign();
                    session.FastForward(0.5f);
                    yield return null;
                    int spectate = args.IndexOf("-fluxwar-spectate");
                    if (spectate >= 0) hud.Spectate(int.Parse(args[spectate + 1]));
                }
                if (args.Contains("-fluxwar-livestats")) hud.ShowLiveStats();
                int ping = args.IndexOf("-fluxwar-ping");
                if (ping >= 0)
                {
                    var ci = CultureInfo.InvariantCulture;
                    controls.Ping(float.Parse(args[ping + 1], ci), float.Parse(args[ping + 2], ci));
                }
                var tip = args.IndexOf("-fluxwar-tip");
                int sel = args.IndexOf("-fluxwar-select");
                // Picks the unit with the most Xp on any team; on a tie the first one found stays.
                // The view switches to that unit's team when it is not the player's.
                if (sel >= 0 && args[sel + 1] == "veteran")
                {
                    Entity best = null;
                    foreach (var e in session.Game.Entities)
                        if (e.IsUnit && (best == null || e.Xp > best.Xp)) best = e;
                    if (best != null)
                    {
                        if (best.Team != session.PlayerTeam) session.ViewAs(best.Team);
                        // Select the unit and frame the camera on it.
                        controls.Select(new List<Entity> { best }, false, true);
                        rts.LookAt(best.Pos.X.ToFloat(), best.Pos.Z.ToFloat());
                        rts.Dist = 45f;
                    }
                }
                else if (sel >= 0)
                {
                    // Selects the player's own units with the given role, parsed without regard to
                    // case.
                    Role want = (Role)System.Enum.Parse(typeof(Role), args[sel + 1], true);
                    controls.Select(session.Game.Entities.FindAll(e => e.Team == session.PlayerTeam && e.Def.Role == want), false, true);
                }
                if (tip >= 0)
                {
                    // Waits half a second of real time before showing the tip for the given
                    // definition.
                    yield return new WaitForSecondsRealtime(0.5f);
                    hud.ShowTip(Defs.Get(args[tip + 1]));
                }
            }

            // Capture the current view, then exit. Arguments are pairs of path
            // and time in seconds.
            int shot = args.IndexOf("-fluxwar-shot");
            // Without the shot flag the script ends here.
            if (shot < 0) yield break;
            if (rts != null) rts.EdgePan = false; // keep the mouse from panning the view
            // The capture survives scene reloads so a restart can be in shot.
            var cap = new GameObject("capture");
            // Kept across scene loads so shots continue past a -fluxwar-restart reload.
            Object.DontDestroyOnLoad(cap);
            // Everything after the flag is handed over; Run stops at the next flag.
            cap.AddComponent<Capture>().Begin(args.GetRange(shot + 1, args.Count - shot - 1));
        }

        /// <summary>Stand one of each unit of every faction in a row, and raise the faction's production buildings behind it.</summary>
        void Showcase()
        {
            // Everything is spawned for team 0. Each faction's row moves 9 units back: its units
            // at z = 102 - offset spaced 4.5 apart from x = -112, and its buildings at z = 84 -
            // 1.6 × offset spaced 13 apart. For the second faction that puts units at z 93 and
            // buildings at z 69.6.
            var g = session.Game;
            float z = 0;
            // One row per faction: its units (no commanders) in front, its
            // factories, barracks and depots just behind.
            foreach (var faction in Defs.FactionList)
            {
                float x = -112f;
                foreach (var d in Defs.All)
                {
                    if (d.Faction != faction.Id || !d.IsUnit || d.Commander) continue;
                    g.Spawn(d.Id, 0, Fix.F(x), Fix.F(102f - z));
                    x += 4.5f;
                }
                x = -112f;
                foreach (var d in Defs.All)
                {
                    if (d.Faction != faction.Id) continue;
                    if (!d.Factory && d.Role != Role.Barracks && d.Role != Role.Depot) continue;
                    g.Spawn(d.Id, 0, Fix.F(x + 6f), Fix.F(84f - z * 1.6f));
                    x += 13f;
                }
                z += 9f;
            }
        }

        /// <summary>
        /// Waits in real time, so game speed does not change when the reload happens.
        /// </summary>
        System.Collections.IEnumerator RestartAfter(float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
            Restart();
        }

        /// <summary>
        /// Replaced in Awake by the saved value.
        /// </summary>
        Difficulty difficulty = Difficulty.Medium;
        const string LevelKey = "flux-war-difficulty";
        Camera cam;
        VisualElement ui;
        /// <summary>
        /// Null until a match or replay starts; nothing here clears it again, so only a scene
        /// reload ends it.
        /// </summary>
        GameSession session;
        RtsCamera rts;
        Controls controls;
        Hud hud;
        NetSession net;
        VisualElement updateRow;
    }
}

using UnityEngine;
using System.Collections.Generic;
using FluxWar.Sim;

namespace FluxWar.View {
    /// Owns the running simulation on the Unity side.
    /// Ticks at a fixed 30 Hz with per-frame interpolation, and accumulates
    /// local commands into the tick in progress.
    public sealed class GameSession : MonoBehaviour {
        const float StepSeconds = 1f / Game.Hz;

        public Game Game { get; private set; }
        public StartInfo Start { get; private set; }
        public int PlayerTeam { get; private set; }      // whose vision is shown; can be switched while watching or spectating
        public int LocalTeam { get; private set; }       // whose orders are posted; fixed for the machine
        /// A defeated player who lingers over the battle rather than leaving at once.
        public bool Spectating => !Watching && Game != null && Game.Defeated[LocalTeam];
        public bool ReadOnly => Watching || Spectating;  // no orders are posted while watching
        public Replay Recorder { get; private set; }     // our commands, saved once the match has run long enough
        public Replay Saved { get; private set; }        // what was actually written, if anything was
        /// The picked battle when it is being watched rather than played.
        public ReplayPlayer Playback { get; private set; }
        public bool Watching => Playback != null;
        public float Speed = 1;
        /// Interpolation fraction between the previous state and the current one.
        public float Alpha { get; private set; }
        public bool Paused;
        /// Raised just before each simulation step.
        public event System.Action BeforeStep;
        /// Simulation events, handed out after each step for presentation.
        public event System.Action<GameEvent> OnEvent;

        readonly List<AI> ais = new List<AI>();
        readonly List<Command> pending = new List<Command>();
        float acc;

        public void Begin(StartInfo start, int localTeam = 0) {
            PlayerTeam = LocalTeam = localTeam;
            Start = start;
            Game = start.NewGame();
            for (var k = 0; k < start.AiTeams.Length; k++)
                ais.Add(new AI(Game, start.AiTeams[k], (Difficulty)start.AiLevels[k]));
            Recorder = new Replay {
                Build = ReplayStore.Build,
                Start = start,
                PlayerTeam = localTeam,
            };
        }

        /// A match over the network, stepped in lockstep with the other
        /// human players.
        public void BeginNetworked(StartInfo start, int localTeam, System.Action<byte[]> send) {
            PlayerTeam = LocalTeam = localTeam;
            Start = start;
            Game = start.NewGame();
            Recorder = new Replay {
                Build = ReplayStore.Build,
                Start = start,
                PlayerTeam = localTeam,
                Online = true,
            };
            var humans = new List<int>();
            for (var k = 0; k < start.Players; k++)
                if (!start.IsAi(k))
                    humans.Add(k);
            lockstep = new Lockstep(Game, localTeam, humans, start) {
                Send = send, Recorder = Recorder,
            };
        }
        Lockstep lockstep;
        public Lockstep Lockstep => lockstep;
        public bool Networked => lockstep != null;
        public float WaitingFor { get; private set; }

        /// Concedes on behalf of the local team.
        public void Resign() {
            // Nothing is sent once the local team is out or the match is decided.
            if (Watching || Game.Defeated[LocalTeam] || Game.Winner >= 0) return;
            Submit(new Command { Type = CommandType.Resign });
        }

        /// Switches the team whose vision is shown, so a battle can be seen
        /// from either side; only while watching or spectating.
        public void ViewAs(int team) {
            if (Watching || Spectating) PlayerTeam = team;
        }

        public void BeginReplay(Replay replay) {
            Playback = new ReplayPlayer(replay);
            Start = replay.Start;
            Game = Playback.Game;
            PlayerTeam = LocalTeam = replay.PlayerTeam;
        }

        /// Whole match gets filed away once, whether it was won in the end or
        /// not; anything fleeting is simply not worth the space it would take.
        public void SaveReplay() {
            // Matches shorter than 600 ticks, twenty seconds at 30 Hz, are never saved. Saved
            // being set makes every later call return early, so the quit, destroy and winner paths
            // write one file between them. A failed save leaves Saved null, so it is tried again.
            if (Recorder == null || Saved != null || Game == null || Game.Tick < 600) return;
            Recorder.Finish(Game);
            if (ReplayStore.Save(Recorder) != null) Saved = Recorder;
        }
        void OnDestroy() => SaveReplay();
        void OnApplicationQuit() => SaveReplay();

        /// Commands that arrived over the network.
        public void Receive(byte[] packet) { lockstep?.Receive(packet); }

        /// Hands the orders from this team over to the built in player, which
        /// runs every so often from then on. Invalid ones are refused by the
        /// simulation exactly as ours are.
        CommandBot bot;
        /// <summary>
        /// Submit is passed so the bot's orders go through the same read-only check and team
        /// stamping as ours.
        /// </summary>
        public void AddBot(int seed) { bot = new CommandBot(Game, LocalTeam, seed, Submit); }

        public string PlayerLabel(int t) => Label(Start, t);

        public static string Label(StartInfo s, int t) {
            // An unknown faction id is shown as it is.
            var faction = Defs.Factions.TryGetValue(s.Factions[t], out var f) ? f.Name : s.Factions[t];
            // A team's position in AiTeams is also its index into AiLevels.
            var ai = System.Array.IndexOf(s.AiTeams, t);
            if (ai >= 0) return $"{faction} ({(Difficulty)s.AiLevels[ai]} AI)";
            var named = s.NameOf(t);
            return string.IsNullOrEmpty(named) ? faction : $"{named} ({faction})";
        }

        /// An alliance reads as the people fighting on it, which in a match
        /// between teams is more to the point than the flag each one flies.
        public string SideLabel(int alliance) {
            var names = new List<string>();
            for (var t = 0; t < Game.Players; t++)
                if (Game.Alliance[t] == alliance) names.Add(PlayerLabel(t));
            // Gives "A", "A and B", or "A, B and C"; an empty alliance gives an empty string.
            return names.Count <= 2
                ? string.Join(" and ", names)
                : string.Join(", ", names.GetRange(0, names.Count - 1)) + " and " + names[names.Count - 1];
        }

        /// Hands this team's play over to the built in AI; everything else
        /// keeps being played as usual.
        public void Autoplay(Difficulty d = Difficulty.Medium) {
            ais.Add(new AI(Game, LocalTeam, d));
            if (Networked) ais[ais.Count - 1].Submit = Submit;  // online its orders go through the lockstep, as ours do
            // The replay can only show the team as played by the AI from the
            // start. Once the match is in progress, or when it is online, the
            // timeline cannot be recorded as a consistent whole, so it is dropped.
            if (Recorder == null) return;
            if (Game.Tick > 0 || Networked) { Recorder = null; return; }
            var s = Recorder.Start;
            // AiTeams and AiLevels are read as parallel arrays, so the team and its level are
            // appended together to keep their indices matched.
            s.AiTeams = new List<int>(s.AiTeams) { LocalTeam }.ToArray();
            s.AiLevels = new List<int>(s.AiLevels) { (int)d }.ToArray();
        }

        public void Submit(Command c) {
            if (ReadOnly) return;  // nothing is being played at all, beyond any simulated opponents
            // The team is stamped here whoever submits, so the bot and an autoplaying AI always
            // order for the local team.
            c.Team = LocalTeam;
            if (Networked) Lockstep.Queue(c);
            else pending.Add(c);
        }

        void Update() {
            if (Game == null) return;
            // This runs every frame once there is a winner; SaveReplay's own guard keeps it to one
            // write.
            if (Game.Winner >= 0) SaveReplay();
            if (Networked) {
                NetworkedUpdate();
                return;
            }
            if (Watching) {
                ReplayUpdate();
                return;
            }
            if (Paused) return;
            // Capping a frame at 0.1 s limits a hitch to three steps at 30 Hz rather than a long
            // catch-up burst.
            acc += Mathf.Min(Time.deltaTime, 0.1f);
            while (acc >= StepSeconds) {
                StepOnce();
                acc -= StepSeconds;
            }
            // The loop leaves acc below one step, so Alpha falls in [0, 1).
            Alpha = acc / StepSeconds;
        }

        /// Replays advance on the same clock the match was played on, scaled by
        /// the time controls, and the events each step produced are handed out
        /// so that noises and flashes can be put back exactly as they happened.
        void ReplayUpdate() {
            if (Paused || Playback.Finished) { Alpha = 1; return; }
            acc += Mathf.Min(Time.deltaTime, 0.1f) * Speed;
            var steps = 0;
            // At the 0.1 s cap, sixty steps per frame is only reached at Speed 20 or more.
            while (acc >= StepSeconds && !Playback.Finished && steps++ < 60) {
                BeforeStep?.Invoke();
                Playback.Step();
                foreach (var e in Game.Events) OnEvent?.Invoke(e);
                acc -= StepSeconds;
            }
            // A backlog that would take too many steps is dropped rather than
            // flinging a sudden burst of simulation at the frame.
            if (steps >= 60) acc = 0;
            // The loop can stop on Finished with acc still above a step, hence the clamp.
            Alpha = Mathf.Clamp01(acc / StepSeconds);
        }

        public void StepOnce() {
            BeforeStep?.Invoke();
            // Commands are recorded under the tick they are applied on, before the step advances
            // it.
            Recorder?.Record(Game.Tick, pending);
            Game.Step(pending);
            // Cleared only after the step, so every pending command is recorded and applied
            // exactly once.
            pending.Clear();
            AI.TakeOver(Game, ais);
            foreach (var a in ais) a.Update();
            bot?.Update();
            // After the step, so a hook sees the tick the events came out of.
            foreach (var e in Game.Events) OnEvent?.Invoke(e);
        }

        /// Waits for whatever the remote players have chosen before stepping
        /// on, stopping when it cannot. The backlog built up while stalled is
        /// capped at three steps, and the interpolation fraction is held at
        /// the edge, so the view stops moving instead of sliding out of
        /// position while it waits.
        void NetworkedUpdate() {
            acc += Mathf.Min(Time.deltaTime, 0.1f);
            var stalled = false;
            while (acc >= StepSeconds) {
                // A stall leaves the rest of acc unspent, so the step is retried on a later frame.
                if (!Lockstep.Ready) { stalled = true; break; }
                BeforeStep?.Invoke();
                Lockstep.TryStep();
                foreach (var a in ais) a.Update();
                bot?.Update();
                foreach (var e in Game.Events) OnEvent?.Invoke(e);
                acc -= StepSeconds;
            }
            // Three steps is 0.1 s, so resuming after a long wait runs at most three catch-up
            // steps at once.
            if (stalled) acc = Mathf.Min(acc, StepSeconds * 3);
            // Counts seconds of continuous stall and goes back to zero on any frame that was not
            // stalled.
            WaitingFor = stalled ? WaitingFor + Time.deltaTime : 0;
            Alpha = stalled ? 1 : Mathf.Clamp01(acc / StepSeconds);
        }

        public void FastForward(float seconds) {
            // Ten seconds gives 300 steps. These steps skip BeforeStep and OnEvent, and stop as
            // soon as there is a winner.
            var n = Mathf.RoundToInt(seconds * Game.Hz);
            for (var i = 0; i < n && Game.Winner < 0; i++) {
                // Watched battles are only played back, never recorded.
                if (Watching) { Playback.Step(); continue; }
                Recorder?.Record(Game.Tick, pending);
                Game.Step(pending);
                pending.Clear();
                foreach (var a in ais) a.Update();
            }
        }
    }
}

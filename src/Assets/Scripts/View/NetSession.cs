using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FluxWar.Sim;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Unity.Networking.Transport.Utilities;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace FluxWar.View {
  // Internet play over a Unity Relay transport: the host reserves a relay allocation, publishes its join
  // code in a lobby listing, and every peer dials that relay out to the host. Nothing listens on a
  // public port, so it works through carrier NAT.
  //
  // The simulation stays lockstep-deterministic: the host owns the seed, so every client computes an
  // identical world. The host relays each player's actions to the others.
  // If a player's link dies, the host hands that faction to the computer.
  public sealed class NetSession : MonoBehaviour {
    /// <summary>
    /// Shared by every instance, so the services are initialised and signed in at most once per
    /// process.
    /// </summary>
    static bool servicesReady;

    public enum State { Idle, Working, Hosting, Connecting, Connected, InGame, Closed, Failed }
    public State Current { get; private set; } = State.Idle;
    public string Status { get; private set; } = "";
    public string LobbyCode { get; private set; }
    public bool IsHost { get; private set; }
    public Room Room { get; private set; }
    public int MySeat { get; private set; } = -1;

    // Fired on the host when a player's link drops mid-game. Returns the seat whose brain should take
    // over, or -1 if the game is already over. The host pushes it into the ongoing game; clients get the
    // same answer as a packet and swap in step, so every world flips the same player at the same tick.
    public Func<int, int> DropPlayer;

    public event Action<StartInfo, int> OnStart;
    public event Action<byte[]> OnPacket;
    public event Action<string> OnClosed;
    public event Action OnRoomChanged;
    public event Action<string> OnNotice;

    Lobby lobby;
    float heartbeat;
    NetworkDriver driver;
    NetworkPipeline pipe;
    NetworkConnection hostConn;
    bool driverUp;

    sealed class Peer { public NetworkConnection Conn; public int Id, Seat = -1; public string Name = ""; }

    static string BuildStamp => Application.isEditor ? "editor" : Application.version;

    // One anonymous identity per device, held by the Unity services.
    async Task EnsureSignedIn() {
      // Repeat calls after a successful sign-in return here without touching the services again.
      if (servicesReady && AuthenticationService.Instance.IsSignedIn) return;
      Status = "Connecting to Unity services…";
      var options = new InitializationOptions();
      // A distinct profile gives a separate anonymous identity, so two copies on one machine can
      // join each other.
      var profile = ArgAfter("-fluxwar-profile");
      if (!string.IsNullOrEmpty(profile)) options.SetProfile(profile);
      await UnityServices.InitializeAsync(options);
      if (!AuthenticationService.Instance.IsSignedIn) await AuthenticationService.Instance.SignInAnonymouslyAsync();
      servicesReady = true;
    }

    static string ArgAfter(string flag) {
      var args = Environment.GetCommandLineArgs();
      int k = Array.IndexOf(args, flag);
      // Null when the flag is absent or is the last argument.
      return k >= 0 && k + 1 < args.Length ? args[k + 1] : null;
    }

    // Host a room: reserve 5 client slots, start the relay, and list a lobby carrying the join code.
    public async void Host(string name, string faction, Room room) {
      // Ignored while a host or join is already under way, since this is async void and a second
      // call could overlap the first.
      if (Current != State.Idle && Current != State.Failed && Current != State.Closed) return;
      Current = State.Working;
      IsHost = true; myName = name; myFaction = faction; Room = room;
      MySeat = 0;
      try {
        await EnsureSignedIn();
        Status = "Reserving a relay server…";
        // Five relay clients plus the host make six, matching the lobby size and the cap in
        // Update.
        var alloc = await RelayService.Instance.CreateAllocationAsync(maxConnections: 5);
        var joinCode = await RelayService.Instance.GetJoinCodeAsync(alloc.AllocationId);
        // The relay is up before the lobby lists its code, so anyone who reads the code finds a
        // host to reach.
        StartDriver(alloc.ToRelayServerData("dtls"), host: true);

        Status = "Listing the game…";
        lobby = await LobbyService.Instance.CreateLobbyAsync(name + "'s game", 6, new CreateLobbyOptions {
          IsPrivate = false,
          Data = new Dictionary<string, DataObject> {
            { "relay", new DataObject(DataObject.VisibilityOptions.Member, joinCode) },
            { "faction", new DataObject(DataObject.VisibilityOptions.Public, faction) },
            { "build", new DataObject(DataObject.VisibilityOptions.Public, BuildStamp) },
            { "map", new DataObject(DataObject.VisibilityOptions.Public, Room.Map.Describe()) },
          },
        });
        LobbyCode = lobby.LobbyCode;
        // Zero makes the first heartbeat go out on the next Update.
        heartbeat = 0;
        Current = State.Hosting;
        Status = "Waiting for players to join…";
      } catch (Exception e) {
        Fail("Couldn't host: " + Friendly(e));
      }
    }

    // Tell every connected player about the current room (host only).
    public void PushRoom() {
      if (!IsHost || Room == null) return;
      foreach (var p in peers) {
        // Each peer gets the room encoded with its own seat index. A peer without a seat gets
        // nothing.
        int seat = Room.Seats.FindIndex(s => s.Peer == p.Id);
        if (seat >= 0) SendTo(p.Conn, Room.Encode(seat));
      }
      // Only while hosting: Begin and Close null the lobby, so no update follows a deleted
      // listing.
      if (lobby != null && Current == State.Hosting) {  // keep the listing honest (fire and forget)
        try {
          LobbyService.Instance.UpdateLobbyAsync(lobby.Id, new UpdateLobbyOptions {
            Data = new Dictionary<string, DataObject> { { "map", new DataObject(DataObject.VisibilityOptions.Public, Room.Map.Describe()) } },
          });
        } catch (Exception) { }
      }
      OnRoomChanged?.Invoke();
    }

    // Host: every human is in, lay the game out and go.
    public void StartMatch() {
      if (!IsHost || Room == null || !Room.CanStart) return;
      // The host alone rolls the seed, from 1 up to int.MaxValue - 1, and the random choices, so
      // every world starts from the same info.
      var info = Room.ToStart((ulong)UnityEngine.Random.Range(1, int.MaxValue), n => UnityEngine.Random.Range(0, n));
      // Each gets their own send so it carries their seat.
      for (int i = 0; i < Room.Seats.Count; i++) {
        var seat = Room.Seats[i];
        var peer = peers.Find(x => x.Id == seat.Peer);
        if (peer == null) continue;
        // PeerLeft reads this to tell which seat a lost player held.
        peer.Seat = i;
        SendTo(peer.Conn, Codec.Start(info, i));
      }
      // Connections that never took a seat are cut before the game starts. ToArray lets the list
      // shrink while looping.
      foreach (var p in peers.ToArray()) if (p.Seat < 0) { driver.Disconnect(p.Conn); peers.Remove(p); }
      // The host always plays seat 0.
      Begin(info, 0);
    }

    // ---- browsing and joining ----

    public sealed class Listing {
      public string Id, Name, Faction, Map;
      public int Players, MaxPlayers;
      public bool Compatible;
    }

    // List the open games, marking those this build can join. They vanish on their own when the host quits.
    public async Task<List<Listing>> FindGames() {
      var list = new List<Listing>();
      try {
        await EnsureSignedIn();
        // Only games that still have a free slot.
        var query = new QueryLobbiesOptions { Count = 25 };
        var filters = new List<QueryFilter>();
        // AvailableSlots > 0, so full games are not listed.
        filters.Add(new QueryFilter(QueryFilter.FieldOptions.AvailableSlots, "0", QueryFilter.OpOptions.GT));
        query.Filters = filters;
        var found = await LobbyService.Instance.QueryLobbiesAsync(query);
        foreach (var lob in found.Results) {
          list.Add(new Listing {
            Id = lob.Id, Name = lob.Name,
            Faction = Data(lob, "faction"), Map = Data(lob, "map"),
            Compatible = Data(lob, "build") == BuildStamp,
            Players = lob.MaxPlayers - lob.AvailableSlots, MaxPlayers = lob.MaxPlayers,
          });
        }
        Status = list.Count == 0 ? "No open games right now." : "";
      } catch (Exception e) {
        Status = "Couldn't list games: " + Friendly(e);
      }
      return list;
    }

    // Join a game by lobby id (from the list) or by the host's six-character code.
    public async void Join(string lobbyIdOrCode, bool byCode, string name, string faction) {
      if (Current != State.Idle && Current != State.Failed && Current != State.Closed) return;
      Current = State.Working;
      IsHost = false; myName = name; myFaction = faction; Room = null; MySeat = -1;
      try {
        await EnsureSignedIn();
        Status = "Joining…";
        // Codes are trimmed and upper-cased, so a code typed in lower case or with spaces still
        // matches.
        if (byCode) lobby = await LobbyService.Instance.JoinLobbyByCodeAsync(lobbyIdOrCode.Trim().ToUpperInvariant());
        else lobby = await LobbyService.Instance.JoinLobbyByIdAsync(lobbyIdOrCode);

        if (lobby.Data == null || !lobby.Data.TryGetValue("relay", out var joinCode))
          throw new Exception("that game has no relay code");
        // A lobby with no build stamp is let through. Only a stamp that differs is refused.
        if (lobby.Data.TryGetValue("build", out var build) && build.Value != BuildStamp)
          throw new Exception("the host is running a different version of the game");

        Status = "Connecting to the host…";
        var alloc = await RelayService.Instance.JoinAllocationAsync(joinCode.Value);
        StartDriver(alloc.ToRelayServerData("dtls"), host: false);
        // The Connect event in Update moves this to Connected.
        Current = State.Connecting;
        // Connected -> Hello goes out in Update once the socket is up.
      } catch (Exception e) {
        Fail("Couldn't join: " + Friendly(e));
      }
    }

    static string Data(Lobby lobby, string key) =>
      lobby.Data != null && lobby.Data.TryGetValue(key, out var d) ? d.Value : "";

    // Change your own faction. Clients tell the host.
    public void SetFaction(string faction) {
      myFaction = faction;
      // The host only changes its local value. A client resends Hello, which the host applies to
      // the seat it already holds, and only while the room is open.
      if (!IsHost && hostConn.IsCreated && Current == State.Connected)
        SendTo(hostConn, Codec.Hello(myName, myFaction));
    }

    // ---- transport plumbing ----

    void StartDriver(RelayServerData data, bool host) {
      var settings = new NetworkSettings();
      settings.WithRelayParameters(ref data, 3000);
      // Payloads up to 64 KiB are split across packets, so a room or start message is not limited
      // to one datagram.
      settings.WithFragmentationStageParameters(payloadCapacity: 65536);
      settings.WithReliableStageParameters(windowSize: 64, maximumResendTime: 200);
      driver = NetworkDriver.Create(settings);
      driverUp = true;   // from here on Close disposes it, even if binding or listening fails
      // Fragmentation runs under reliable sequencing, so every message arrives whole and in order.
      // Lockstep needs both.
      pipe = driver.CreatePipeline(typeof(FragmentationPipelineStage), typeof(ReliableSequencedPipelineStage));
      if (driver.Bind(NetworkEndpoint.AnyIpv4) != 0) throw new Exception("couldn't bind the network driver");
      if (host) {
        if (driver.Listen() != 0) throw new Exception("couldn't listen for players");
      } else {
        hostConn = driver.Connect(data.Endpoint);
      }
    }

    void SendTo(NetworkConnection c, byte[] data) {
      if (!driverUp || !c.IsCreated) return;
      // If a send can't begin, the message is dropped without an error.
      if (driver.BeginSend(pipe, c, out var w) != 0) return;
      using (var native = new NativeArray<byte>(data, Allocator.Temp)) {
        // Length prefix. The Data case in Update reads this int before the bytes.
        w.WriteInt(data.Length);
        w.WriteBytes(native);
      }
      driver.EndSend(w);
    }

    public void Send(byte[] data) {
      // Clients only ever talk to the host, which relays actions on to everyone else.
      if (IsHost) foreach (var p in peers) SendTo(p.Conn, data);
      else SendTo(hostConn, data);
    }

    // ---- main loop ----

    void Update() {
      if (lobby != null && IsHost && Current == State.Hosting) {   // stay in the browser
        heartbeat -= Time.unscaledDeltaTime;
        // Pings every 15 seconds keep the listing alive. Once the host stops sending them, the
        // service lets it lapse.
        if (heartbeat <= 0f) { heartbeat = 15; LobbyService.Instance.SendHeartbeatPingAsync(lobby.Id); }
      }
      if (!driverUp) return;
      // The driver update must finish before Accept and PopEvent see the new connections and
      // events.
      driver.ScheduleUpdate().Complete();

      // Host takes on new players up to six in the room. Later players are turned away.
      if (IsHost) {
        NetworkConnection nc;
        while ((nc = driver.Accept()) != default) {
          // Seated players plus connections still waiting on their Hello must stay under six. For
          // example, 4 seats and 2 waiting makes 6, so the next one is refused. Nobody is accepted
          // once the game has started.
          if (Current != State.Hosting || Room.Seats.Count + peers.FindAll(p => !Room.Seats.Exists(s => s.Peer == p.Id)).Count >= 6) {
            driver.Disconnect(nc); continue;
          }
          // Ids start at 1 and are never reused.
          peers.Add(new Peer { Conn = nc, Id = nextPeer++ });
        }
      }

      DataStreamReader reader = default;
      // A handler may call Close, which disposes the driver. This check stops the loop from
      // popping events off it afterwards.
      while (driverUp) {
        var evt = driver.PopEvent(out var from, out reader);
        if (evt == NetworkEvent.Type.Empty) break;
        switch (evt) {
          case NetworkEvent.Type.Connect:
            if (!IsHost) {
              Current = State.Connected;
              Status = "Connected. Waiting for the host to start…";
              SendTo(hostConn, Codec.Hello(myName, myFaction));
            }
            break;
          case NetworkEvent.Type.Data: {
            int len = reader.ReadInt();
            var tmp = new NativeArray<byte>(len, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
            reader.ReadBytes(tmp);
            var data = tmp.ToArray();
            tmp.Dispose();
            // An unknown connection yields null, which HostHandle ignores.
            if (IsHost) HostHandle(peers.Find(p => p.Conn == from), data);
            else ClientHandle(data);
            break;
          }
          case NetworkEvent.Type.Disconnect:
            if (IsHost) PeerLeft(peers.Find(p => p.Conn == from));
            else { hostConn = default; Close(Current == State.InGame ? "The host left the game." : "The connection closed."); }
            break;
        }
      }
    }

    // A player's link dropped. In a room that just frees the seat; in a running game the host hands the
    // seat to a computer brain and tells every remaining player, so the world stays identical.
    void PeerLeft(Peer p) {
      // This can be reached twice for one player, by a Bye and then by the Disconnect event. The
      // Contains check makes the second call a no-op.
      if (p == null || !peers.Contains(p)) return;
      peers.Remove(p);
      if (p.Conn.IsCreated) driver.Disconnect(p.Conn);
      if (Current == State.InGame) {
        // A peer with no seat is not playing, so no computer takes over.
        if (p.Seat < 0) return;
        int picker = DropPlayer != null ? DropPlayer(p.Seat) : -1;
        // A picker of -1 means the game is already over, so no Gone packet goes out.
        if (picker >= 0) foreach (var other in peers) SendTo(other.Conn, Codec.Gone(p.Seat, picker));
        OnNotice?.Invoke(SeatName(p.Seat) + " left the game. The computer plays on for them.");
      } else {
        int at = Room.Seats.FindIndex(s => s.Peer == p.Id);
        if (at >= 0) Room.Seats.RemoveAt(at);
        PushRoom();
      }
    }

    string SeatName(int seat) =>
      Room != null && seat >= 0 && seat < Room.Seats.Count ? Room.Seats[seat].Name : "Player " + (seat + 1);

    string myName, myFaction;

    void HostHandle(Peer p, byte[] data) {
      if (p == null) return;
      switch (Codec.Kind(data)) {
        case PacketType.Hello: {
          // Hello counts only while the room is open. A repeat Hello updates the sender's existing
          // seat.
          if (Current != State.Hosting) break;
          var (nm, fc) = Codec.ReadHello(data);
          p.Name = nm;
          var seat = Room.Seats.Find(s => s.Peer == p.Id);
          if (seat == null) {
            if (Room.Full) { driver.Disconnect(p.Conn); peers.Remove(p); break; }
            seat = new Room.Seat { Peer = p.Id, Team = Room.FreeTeam() };
            Room.Seats.Add(seat);
          }
          seat.Name = string.IsNullOrWhiteSpace(nm) ? "Player" : nm;
          // A faction name this build doesn't know becomes "random".
          seat.Faction = FluxWar.Sim.Defs.Factions.ContainsKey(fc) ? fc : "random";
          PushRoom();
          break;
        }
        case PacketType.Action:
          if (Current != State.InGame) break;
          // Relayed to everyone except the sender, then applied locally by the host.
          foreach (var other in peers) if (other != p) SendTo(other.Conn, data);
          OnPacket?.Invoke(data);
          break;
        case PacketType.Bye: PeerLeft(p); break;
      }
    }

    void ClientHandle(byte[] data) {
      switch (Codec.Kind(data)) {
        case PacketType.Lobby: {
          Room = Room.Decode(data, out int seat);
          MySeat = seat;
          Status = $"In {Room.Seats.Count}-player room. Waiting for the host to start…";
          OnRoomChanged?.Invoke();
          break;
        }
        case PacketType.Start: {
          var info = Codec.ReadStart(data, out int seat);
          Begin(info, seat);
          break;
        }
        case PacketType.Action:
        case PacketType.Gone:
          // Gone also goes through OnPacket, so each client swaps in the computer at the same tick
          // as the host.
          if (Codec.Kind(data) == PacketType.Gone && Room != null) {
            var (left, _) = Codec.ReadGone(data);
            OnNotice?.Invoke(SeatName(left) + " left the game. The computer plays on for them.");
          }
          OnPacket?.Invoke(data);
          break;
        case PacketType.Bye:
          Close(Current == State.InGame ? "The host left the game." : "The host closed the room.");
          break;
      }
    }

    void Begin(StartInfo s, int seat) {
      Current = State.InGame;
      Status = "";
      MySeat = seat;
      // The game is on, so take the listing down and stop someone else joining mid-way.
      if (IsHost && lobby != null) LobbyService.Instance.DeleteLobbyAsync(lobby.Id);
      lobby = null;
      OnStart?.Invoke(s, seat);
    }

    // ---- shutdown ----

    public void Leave() {
      if (driverUp) {
        // The update flushes the Bye before Close disconnects and disposes the driver.
        Send(Codec.Bye());
        driver.ScheduleUpdate().Complete();
      }
      Close("You left.");
    }

    void Close(string why) {
      // Captured first, because Close overwrites Current below.
      bool wasRunning = Current == State.InGame;

      if (lobby != null) {
        string id = lobby.Id;
        lobby = null;
        try {
          // The host deletes the listing; a client removes only its own player from it.
          if (IsHost) LobbyService.Instance.DeleteLobbyAsync(id);
          else LobbyService.Instance.RemovePlayerAsync(id, AuthenticationService.Instance.PlayerId);
        } catch (Exception) { }
      }

      if (driverUp) {
        if (hostConn.IsCreated) driver.Disconnect(hostConn);
        foreach (var p in peers) if (p.Conn.IsCreated) driver.Disconnect(p.Conn);
        // Flushes the disconnects before the driver is disposed.
        driver.ScheduleUpdate().Complete();
        driver.Dispose();
        driverUp = false;
      }
      hostConn = default;
      peers.Clear();
      Current = State.Closed;
      Status = why;
      // Leaving on your own outside a game closes quietly. Any other reason is reported.
      if (wasRunning || why != "You left.") OnClosed?.Invoke(why);
    }

    void Fail(string why) {
      Debug.LogWarning("FLUXWAR net: " + why);
      Close(why);
      // Set after Close, which would otherwise leave the state at Closed.
      Current = State.Failed;
      Status = why;
    }

    static string Friendly(Exception e) {
      // Awaited service calls can surface an AggregateException. The inner message is the one
      // worth showing.
      string msg = e is AggregateException ae && ae.InnerException != null ? ae.InnerException.Message : e.Message;
      return string.IsNullOrEmpty(msg) ? e.GetType().Name : msg;
    }

    readonly List<Peer> peers = new List<Peer>();
    int nextPeer = 1;

    /// <summary>
    /// An active session leaves with a Bye. A closed or failed one only releases a driver that is
    /// still up.
    /// </summary>
    void OnDestroy() { if (Current != State.Closed && Current != State.Idle && Current != State.Failed) Leave(); else if (driverUp) Close("closed"); }
    void OnApplicationQuit() => OnDestroy();
  }
}

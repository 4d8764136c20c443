// Stand-in for Unity Gaming Services (Core, Authentication, Lobbies, Relay), written from NetSession.cs's calls.
// No server: lobbies and relay join codes are files in one folder shared by every process on this machine,
// FLUXWAR_LOBBY_DIR (default: fluxwar-lobbies in the temp folder). A relay allocation is a free TCP port on
// this machine's loopback interface, where the host's NetworkDriver then listens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay.Models;

namespace Unity.Services.Core
{
    public sealed class InitializationOptions
    {
        internal string Profile = "default";
    }

    public static class UnityServices
    {
        internal static string Profile;  // null until initialized

        public static Task InitializeAsync(InitializationOptions options)
        {
            // Only the profile is recorded, for SignInAnonymouslyAsync to read. Unity's
            // InitializeAsync also starts the services asynchronously, while this task is already
            // complete.
            Profile = options.Profile;
            return Task.CompletedTask;
        }
    }

    static class Shared
    {
        static readonly Random random = new Random();

        public static string Dir()
        {
            string dir = Environment.GetEnvironmentVariable("FLUXWAR_LOBBY_DIR");
            return Directory.CreateDirectory(string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "fluxwar-lobbies") : dir).FullName;
        }

        public static string File(string name) => Path.Combine(Dir(), name);

        // Writes a new file whole, so no reader sees half of it.
        public static void Create(string name, string text)
        {
            string tmp = File(Guid.NewGuid().ToString("N") + ".tmp");
            System.IO.File.WriteAllText(tmp, text);
            System.IO.File.Move(tmp, File(name));
        }

        // Six characters that can't be misread for one another.
        public static string NewCode()
        {
            lock (random) return new string(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[random.Next(32)]).ToArray());
        }

        public static string Me() => AuthenticationService.Instance.PlayerId ?? throw new InvalidOperationException("not signed in to Unity services");

        // A few small file operations, done at once; a failure becomes a faulted task, like a failed request.
        public static Task<T> Call<T>(Func<T> work)
        {
            try
            {
                return Task.FromResult(work());
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }
    }
}

namespace Unity.Services.Authentication
{
    public static class AuthenticationExtensions
    {
        public static InitializationOptions SetProfile(this InitializationOptions options, string profile)
        {
            options.Profile = profile;
            return options;
        }
    }

    public sealed class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public bool IsSignedIn => PlayerId != null;

        /// <summary>
        /// SignInAnonymouslyAsync sets this to the machine name, user name and profile joined by
        /// dots, so the same profile always gets the same id. Unity's anonymous player id is issued
        /// by its authentication service.
        /// </summary>
        public string PlayerId { get; private set; }

        // One anonymous player per profile on this machine, as Unity keeps one session per profile.
        public Task SignInAnonymouslyAsync() => Shared.Call(() =>
            PlayerId = Environment.MachineName + "." + Environment.UserName + "." + (UnityServices.Profile ?? throw new InvalidOperationException("Unity services aren't initialized")));
    }
}

namespace Unity.Services.Lobbies.Models
{
    public sealed class DataObject
    {
        public enum VisibilityOptions { Member, Public }

        internal readonly VisibilityOptions Visibility;

        public DataObject(VisibilityOptions visibility, string value)
        {
            Visibility = visibility;
            Value = value;
        }

        public string Value { get; }
    }

    public sealed class Lobby
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public string LobbyCode { get; internal set; }
        public int MaxPlayers { get; internal set; }
        public int AvailableSlots => MaxPlayers - Players.Count;
        public Dictionary<string, DataObject> Data { get; internal set; } = new Dictionary<string, DataObject>();
        internal bool IsPrivate;
        internal long Beat;  // UTC ticks of the host's last heartbeat or update
        internal readonly List<string> Players = new List<string>();  // host first
    }

    public sealed class CreateLobbyOptions
    {
        public bool IsPrivate { get; set; }
        public Dictionary<string, DataObject> Data { get; set; }
    }

    public sealed class UpdateLobbyOptions
    {
        public Dictionary<string, DataObject> Data { get; set; }
    }

    public sealed class QueryLobbiesOptions
    {
        public int Count { get; set; }
        public List<QueryFilter> Filters { get; set; }
    }

    public sealed class QueryFilter
    {
        public enum FieldOptions { AvailableSlots }

        public enum OpOptions { GT }

        internal readonly int Above;  // the only field and operator: AvailableSlots > Above

        public QueryFilter(FieldOptions field, string value, OpOptions op)
        {
            // The field and operator arguments are ignored, and value must be an integer or
            // int.Parse throws. Unity accepts other fields and operators.
            Above = int.Parse(value);
        }
    }

    public sealed class QueryResponse
    {
        public List<Lobby> Results { get; internal set; }
    }
}

namespace Unity.Services.Lobbies
{
    public interface ILobbyService
    {
        Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options);
        Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options);
        Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options);
        Task<Lobby> JoinLobbyByCodeAsync(string lobbyCode);
        Task<Lobby> JoinLobbyByIdAsync(string lobbyId);
        Task SendHeartbeatPingAsync(string lobbyId);
        Task DeleteLobbyAsync(string lobbyId);
        Task RemovePlayerAsync(string lobbyId, string playerId);
    }

    public static class LobbyService
    {
        public static ILobbyService Instance { get; } = new FolderLobbies();
    }

    // A file per lobby, <id>.lobby, changed under an exclusive lock so two players can't take one last slot.
    sealed class FolderLobbies : ILobbyService
    {
        static long Now => DateTime.UtcNow.Ticks;

        static bool Live(Lobby l) => Now - l.Beat < TimeSpan.TicksPerSecond * 30;

        static Exception Fault(string why) => new InvalidOperationException(why);

        static Exception Gone() => Fault("that game is no longer open");

        public Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options) => Shared.Call(() =>
        {
            var lobby = new Lobby { Id = Guid.NewGuid().ToString("N"), Name = lobbyName, MaxPlayers = maxPlayers, IsPrivate = options?.IsPrivate ?? false, Beat = Now };
            lobby.Players.Add(Shared.Me());
            Merge(lobby, options?.Data);
            var taken = All().Select(l => l.LobbyCode).ToList();
            do lobby.LobbyCode = Shared.NewCode(); while (taken.Contains(lobby.LobbyCode));
            Shared.Create(lobby.Id + ".lobby", Write(lobby));
            return lobby;
        });

        public Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options) =>
            Shared.Call(() => Edit(lobbyId, l => Host(l) && Merge(l, options?.Data)) ?? throw Gone());

        public Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options) => Shared.Call(() =>
        {
            Shared.Me();
            var found = All().Where(l => !l.IsPrivate && (options?.Filters ?? new()).All(f => l.AvailableSlots > f.Above))
                .OrderByDescending(l => l.Beat).Take(options?.Count > 0 ? options.Count : 10).ToList();
            foreach (var l in found)  // outsiders see neither the code nor member-only data
            {
                l.LobbyCode = null;
                l.Data = l.Data.Where(d => d.Value.Visibility == DataObject.VisibilityOptions.Public).ToDictionary(d => d.Key, d => d.Value);
            }
            return new QueryResponse { Results = found };
        });

        public Task<Lobby> JoinLobbyByCodeAsync(string lobbyCode) => Shared.Call(() =>
        {
            string code = (lobbyCode ?? "").Trim();
            var lobby = All().Find(l => string.Equals(l.LobbyCode, code, StringComparison.OrdinalIgnoreCase));
            return Join(lobby?.Id) ?? throw Fault("no open game has the code \"" + code + "\"");
        });

        public Task<Lobby> JoinLobbyByIdAsync(string lobbyId) => Shared.Call(() => Join(lobbyId) ?? throw Gone());

        public Task SendHeartbeatPingAsync(string lobbyId) => Shared.Call(() => Edit(lobbyId, Host) ?? throw Gone());

        public Task DeleteLobbyAsync(string lobbyId) => Shared.Call(() =>
        {
            var lobby = Edit(lobbyId, l => Host(l) && false) ?? throw Gone();
            File.Delete(Shared.File(lobby.Id + ".lobby"));
            return lobby;
        });

        /// <summary>
        /// Nothing checks who is asking: any caller may remove any player. Removing the first
        /// player makes the next one host, since the host is whoever is listed first. Unity lets
        /// only the host or that player remove a player.
        /// </summary>
        public Task RemovePlayerAsync(string lobbyId, string playerId) => Shared.Call(() => Edit(lobbyId, l => l.Players.Remove(playerId)) ?? throw Gone());

        static Lobby Join(string lobbyId) => Edit(lobbyId, l =>
        {
            if (!Live(l)) throw Gone();
            if (l.Players.Contains(Shared.Me())) throw Fault("you are already in that game (give each copy of the game its own -fluxwar-profile)");
            if (l.AvailableSlots <= 0) throw Fault("that game is full");
            l.Players.Add(Shared.Me());
            return true;
        });

        // Only the host changes a lobby, and any change of theirs counts as a heartbeat.
        static bool Host(Lobby l)
        {
            if (l.Players.FirstOrDefault() != Shared.Me()) throw Fault("only the host can change that game");
            l.Beat = Now;
            return true;
        }

        // Keys given replace those keys; the others stay.
        static bool Merge(Lobby l, Dictionary<string, DataObject> data)
        {
            foreach (var d in data ?? new()) l.Data[d.Key] = d.Value;
            return true;
        }

        // The listed lobbies, deleting those dead an hour; a file cut short by a process that died mid-write is skipped.
        static List<Lobby> All()
        {
            var list = new List<Lobby>();
            foreach (var file in Directory.GetFiles(Shared.Dir(), "*.lobby"))
            {
                try
                {
                    var lobby = Edit(Path.GetFileNameWithoutExtension(file), l => false);
                    if (lobby != null && Live(lobby)) list.Add(lobby);
                    else if (lobby != null && Now - lobby.Beat > TimeSpan.TicksPerHour) File.Delete(file);
                }
                catch (Exception)
                {
                }
            }
            return list;
        }

        // Reads a lobby under an exclusive lock (FileShare.None locks across processes) and writes it back if
        // change says so. Null when there's no such lobby.
        static Lobby Edit(string lobbyId, Func<Lobby, bool> change)
        {
            if (string.IsNullOrEmpty(lobbyId) || !lobbyId.All(char.IsLetterOrDigit)) return null;
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (var file = new FileStream(Shared.File(lobbyId + ".lobby"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        var bytes = new byte[file.Length];
                        file.Read(bytes, 0, bytes.Length);
                        var lobby = Read(Encoding.UTF8.GetString(bytes));
                        if (!change(lobby)) return lobby;
                        bytes = Encoding.UTF8.GetBytes(Write(lobby));
                        file.SetLength(0);
                        file.Write(bytes, 0, bytes.Length);
                        return lobby;
                    }
                }
                catch (FileNotFoundException)
                {
                    return null;
                }
                catch (IOException) when (tries < 200)
                {
                    Thread.Sleep(5);  // another process holds it
                }
            }
        }

        // One line per fact, fields escaped and space-separated.
        static string Write(Lobby l)
        {
            var text = new StringBuilder();
            void Line(params object[] fields) => text.Append(string.Join(" ", fields.Select(f => Uri.EscapeDataString(f?.ToString() ?? "")))).Append('\n');
            Line("lobby", l.Id, l.Name, l.LobbyCode, l.MaxPlayers, l.IsPrivate, l.Beat);
            foreach (var p in l.Players) Line("player", p);
            foreach (var d in l.Data) Line("data", d.Key, d.Value.Visibility, d.Value.Value);
            return text.ToString();
        }

        static Lobby Read(string text)
        {
            var l = new Lobby();
            foreach (var line in text.Split('\n'))
            {
                var f = line.Split(' ').Select(Uri.UnescapeDataString).ToArray();
                if (f[0] == "player") l.Players.Add(f[1]);
                else if (f[0] == "data") l.Data[f[1]] = new DataObject((DataObject.VisibilityOptions)Enum.Parse(typeof(DataObject.VisibilityOptions), f[2]), f[3]);
                else if (f[0] == "lobby")
                {
                    l.Id = f[1];
                    l.Name = f[2];
                    l.LobbyCode = f[3];
                    l.MaxPlayers = int.Parse(f[4]);
                    l.IsPrivate = bool.Parse(f[5]);
                    l.Beat = long.Parse(f[6]);
                }
            }
            return l;
        }
    }
}

namespace Unity.Services.Relay.Models
{
    public sealed class Allocation
    {
        public Guid AllocationId { get; internal set; }
        internal int Port;
    }

    public sealed class JoinAllocation
    {
        internal int Port;
    }

    public static class RelayAllocationExtensions
    {
        /// <summary>
        /// connectionType is ignored, and both kinds of allocation give a loopback endpoint.
        /// Unity's ToRelayServerData uses it to choose the protocol, such as udp or dtls, for
        /// reaching the relay server.
        /// </summary>
        public static RelayServerData ToRelayServerData(this Allocation allocation, string connectionType) => At(allocation.Port);

        public static RelayServerData ToRelayServerData(this JoinAllocation allocation, string connectionType) => At(allocation.Port);

        static RelayServerData At(int port) => new RelayServerData(new NetworkEndpoint { Ip = new IPEndPoint(IPAddress.Loopback, port) });
    }
}

namespace Unity.Services.Relay
{
    public sealed class RelayService
    {
        public static RelayService Instance { get; } = new RelayService();

        readonly Dictionary<Guid, int> ports = new Dictionary<Guid, int>();  // allocations made by this process

        // The system picks a free port for a listener on port 0; the host's driver listens there next.
        public Task<Allocation> CreateAllocationAsync(int maxConnections) => Shared.Call(() =>
        {
            // maxConnections is ignored, so the port takes any number of peers. Unity's allocation
            // holds at most that many.
            Shared.Me();
            foreach (var old in Directory.GetFiles(Shared.Dir(), "*.relay"))  // join codes expire
                if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-1)) File.Delete(old);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var allocation = new Allocation { AllocationId = Guid.NewGuid(), Port = ((IPEndPoint)probe.LocalEndpoint).Port };
            probe.Stop();
            lock (ports) ports[allocation.AllocationId] = allocation.Port;
            return allocation;
        });

        public Task<string> GetJoinCodeAsync(Guid allocationId) => Shared.Call(() =>
        {
            int port;
            lock (ports) if (!ports.TryGetValue(allocationId, out port)) throw new InvalidOperationException("no such relay allocation");
            string code;
            do code = Shared.NewCode(); while (File.Exists(Shared.File(code + ".relay")));
            Shared.Create(code + ".relay", port.ToString());
            return code;
        });

        public Task<JoinAllocation> JoinAllocationAsync(string joinCode) => Shared.Call(() =>
        {
            string code = (joinCode ?? "").Trim().ToUpperInvariant();
            if (!code.All(char.IsLetterOrDigit) || !File.Exists(Shared.File(code + ".relay"))) throw new InvalidOperationException("no relay server has the join code \"" + joinCode + "\"");
            return new JoinAllocation { Port = int.Parse(File.ReadAllText(Shared.File(code + ".relay"))) };
        });
    }
}

using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace FluxWar.View {
    // Keeps a launched build current while it's running. A small JSON
    // manifest names the newest version, its zip, its size, and its
    // SHA-256. When that version differs from the running one, we download,
    // verify and unpack it. When asked to install, a hidden shell job waits
    // for this process to exit, swaps the new build into the install, and
    // opens it. The running bundle is never overwritten, so there is no
    // lock-and-copy step.
    //
    // Best effort throughout: offline, a missing manifest, a bad hash,
    // an install dir the user can't write, all of these come to rest at
    // "Off" or "You can download version N from the game's site." An
    // editor or dev build, or a run passed -fluxwar-no-update, never phones
    // home.
    public sealed class Updater : MonoBehaviour {
        const string DefaultUrl = "https://game-site.example/version.json";
        public const string PageUrl = "https://game-site.example";
        const string SeenKey = "worldwide-seen-version";

        public enum State {
            Off, Checking, UpToDate, Downloading, Ready, Installing, Failed,
        }

        public static Updater Instance { get; private set; }
        public State Current { get; private set; }
        public string Status { get; private set; } = "";
        public float Progress { get; private set; }
        public string NewVersion { get; private set; }
        public event Action Changed;

        // True on the run that starts right after an update: an install
        // script was left behind, or the version differs from the one the
        // last run saw.
        public string JustUpdatedNotes { get; private set; }
        public bool JustUpdated { get; private set; }

        string manifestUrl;
        string work, zip, unpacked;

        public static void Ensure() {
            if (Instance != null) return;
            var go = new GameObject("Updater");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<Updater>();
        }

        // A CLI value: "-fluxwar-update-url http://localhost:8000/v.json"
        // is how a run tests a served manifest locally.
        static string ArgAfter(string flag) {
            var a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, flag);
            // A flag given as the last argument has no value and yields null.
            return (i < 0 || i + 1 >= a.Length) ? null : a[i + 1];
        }

        static bool IsMac => Application.platform == RuntimePlatform.OSXPlayer;
        static bool IsWindows => Application.platform == RuntimePlatform.WindowsPlayer;

        void Start() {
            var cli = ArgAfter("-fluxwar-update-url");
            manifestUrl = cli ?? DefaultUrl;
            bool local = Application.isEditor
                || Application.version.Contains("+dev") || Application.version == "dev";
            bool quiet = Array.IndexOf(Environment.GetCommandLineArgs(), "-fluxwar-no-update") >= 0;
            // Only Mac and Windows players check. An editor or dev build still checks when handed
            // an explicit manifest URL.
            if (!IsMac && !IsWindows || (local && cli == null) || quiet) { return; }
            work = Path.Combine(Application.temporaryCachePath, "update");
            StartCoroutine(Run());
        }

        void Set(State s, string status, float progress = 0) {
            // Logs only on a change, so the 0.25s progress updates don't flood the log. Changed
            // still fires on every call.
            if (s != Current || status != Status)
                UnityEngine.Debug.Log($"FLUXWAR update: {s} {status}");
            Current = s; Status = status; Progress = progress;
            Changed?.Invoke();
        }

        [Serializable] sealed class Download { public string url; public long bytes; public string sha256; }
        [Serializable] sealed class Files { public Download mac, windows; }
        [Serializable] sealed class Manifest { public string version, notes; public Files files; }

        IEnumerator Run() {
            Set(State.Checking, "Checking for updates…");
            Manifest m = null;
            // Cache-busted, and never stale: a 15s GET on a quiet launch.
            using (var req = UnityWebRequest.Get(manifestUrl + (manifestUrl.Contains("?") ? "&" : "?")
                                                 + "t=" + DateTime.UtcNow.Ticks)) {
                req.timeout = 15;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) {
                    try { m = JsonUtility.FromJson<Manifest>(req.downloadHandler.text); }
                    catch (Exception) { m = null; }
                }
            }
            // A missing or unreadable manifest ends quietly at Off, with no status message.
            if (m == null || string.IsNullOrEmpty(m.version) || m.files == null) { Set(State.Off, ""); yield break; }
            if (m.version == Application.version) {
                // The first run on a new version knows its predecessor: we
                // remember the version the last run saw. JustUpdatedNotes names
                // what changed; the leftover work folder is cleared.
                string seen = PlayerPrefs.GetString(SeenKey, "");
                // Scripts are written into work only by an install, so finding one means the last
                // run handed off to an installer. This check must come before the delete below.
                bool swapped = File.Exists(Path.Combine(work, "install.sh"))
                            || File.Exists(Path.Combine(work, "install.cmd"));
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch (Exception) { }
                // seen is empty on the very first run, so a fresh install is not reported as an
                // update.
                if (swapped || (seen != "" && seen != Application.version)) {
                    JustUpdated = true;
                    JustUpdatedNotes = m.notes ?? "";
                }
                PlayerPrefs.SetString(SeenKey, Application.version);
                Set(State.UpToDate, JustUpdated
                    ? $"Updated to version {Application.version}."
                      + (!string.IsNullOrEmpty(m.notes) ? " What's new: " + m.notes : "")
                    : $"Up to date (version {Application.version})");
                yield break;
            }
            // Record the version that is running now. Once the swap succeeds, the new build sees
            // this older value and sets JustUpdated.
            PlayerPrefs.SetString(SeenKey, Application.version);
            // A different one: this platform's file. The URL in a manifest the
            // site serves is a path; a file named out-of-band may be a full
            // one, and a relative path is relative to the manifest either way.
            var file = IsMac ? m.files.mac : m.files.windows;
            if (file == null || string.IsNullOrEmpty(file.url)) { Set(State.Off, ""); yield break; }
            NewVersion = m.version;

            try {                          // a fresh work folder, no stale zips
                if (Directory.Exists(work)) Directory.Delete(work, true);
                Directory.CreateDirectory(work);
            } catch (Exception e) { Fail($"couldn't make a folder for the download: {e.Message}"); yield break; }
            zip = Path.Combine(work, "update.zip");
            var url = new Uri(new Uri(manifestUrl), file.url).ToString();

            Set(State.Downloading, $"Downloading version {NewVersion}…");
            using (var req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET)) {
                req.downloadHandler = new DownloadHandlerFile(zip) { removeFileOnAbort = true };
                var op = req.SendWebRequest();
                // Polls in real time every 0.25s, so progress still advances while timeScale is 0.
                while (!op.isDone) { Set(State.Downloading, $"Downloading version {NewVersion}…", req.downloadProgress); yield return new WaitForSecondsRealtime(0.25f); }
                if (req.result != UnityWebRequest.Result.Success) { Fail($"the download didn't finish: {req.error}"); yield break; }
            }

            Set(State.Downloading, "Checking the download…", 1f);
            // Hashing and unpacking run off the main thread so frames keep drawing. The coroutine
            // checks the task once per frame.
            var check = Task.Run(() => Verify(zip, file.bytes, file.sha256));
            while (!check.IsCompleted) yield return null;
            if (check.Result != null) { Fail(check.Result); yield break; }

            unpacked = Path.Combine(work, "new");
            Set(State.Downloading, "Unpacking…", 1f);
            var unpack = Task.Run(() => Unpack(zip, unpacked));
            while (!unpack.IsCompleted) yield return null;
            if (unpack.Result != null) { Fail(unpack.Result); yield break; }
            Set(State.Ready, $"Version {NewVersion} is ready; restarting to install it…", 1); yield break;
        }

        // The manifest gives the size and SHA-256 of each file, so each
        // download can be checked after transit.
        static string Verify(string path, long bytes, string sha) {
            try {
                var fi = new FileInfo(path);
                // A bytes value of 0, which is also what JsonUtility gives when the field is
                // absent, skips the size check.
                if (bytes > 0 && fi.Length != bytes)
                    return $"the download is the wrong size ({fi.Length} bytes, expected {bytes})";
                if (string.IsNullOrEmpty(sha)) return null;               // a local test server
                using (var fs = File.OpenRead(path))
                using (var sha256 = SHA256.Create())
                    return BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "").ToLowerInvariant()
                           == sha.ToLowerInvariant() ? null : "the download doesn't match what the site published";
            } catch (Exception e) { return "couldn't check the download: " + e.Message; }
        }

        // ditto for a Mac's app bundle (it keeps the bit Unity's zip
        // writing lost); ZipFile for Windows.
        static string Unpack(string zipPath, string dir) {
            try {
                Directory.CreateDirectory(dir);
                if (IsMac) {
                    var p = Process.Start(new ProcessStartInfo("/usr/bin/ditto", $"-x -k \"{zipPath}\" \"{dir}\"")
                                          { UseShellExecute = false, CreateNoWindow = true });
                    p.WaitForExit();
                    return p.ExitCode == 0 ? (Directory.Exists(Path.Combine(dir, "Worldwide.app")) ? null : "the update has no Worldwide.app")
                                           : "couldn't unpack the update";
                } else {
                    // The work folder was recreated empty before the download, so extraction
                    // doesn't meet existing files.
                    ZipFile.ExtractToDirectory(zipPath, dir);
                    return File.Exists(Path.Combine(dir, "Worldwide", "Worldwide.exe")) ? null : "the update has no Worldwide.exe";
                }
            } catch (Exception e) { return "couldn't unpack the update: " + e.Message; }
        }

        void Fail(string why) {
            UnityEngine.Debug.LogWarning("FLUXWAR update failed: " + why);
            Set(State.Failed, $"Couldn't update automatically ({why}). You can download version {NewVersion} from game-site.example.");
        }

        // Ready → Installing: hand off to a hidden shell job that waits for
        // this process to exit, swaps the new build in, and reopens it. The
        // game quits itself a beat later.
        public void Install() {
            // Install is ignored unless Ready, so a second call during Installing does nothing.
            if (Current != State.Ready) return;
            try {
                int pid = Process.GetCurrentProcess().Id;
                // Application.dataPath is Contents inside the .app on a Mac, or the _Data folder
                // on Windows. Its parent is the app bundle or the install folder.
                var dir = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
                if (IsMac) InstallMac(pid, dir);
                else       InstallWindows(pid, dir);
                Set(State.Installing, $"Installing version {NewVersion}; Worldwide will reopen in a moment…", 1);
                StartCoroutine(QuitSoon());
            } catch (Exception e) { Fail(e.Message); }
        }

        /// <summary>
        /// The delay leaves time to show the Installing status. The script waits for the exit
        /// itself, so the length isn't critical.
        /// </summary>
        IEnumerator QuitSoon() { yield return new WaitForSecondsRealtime(1.2f); Application.Quit(); }

        // True if a file can be created and removed in dir. A Mac build
        // replaces itself in place when it can; a translocated or
        // unwritable one goes to /Applications, or ~/Applications if that
        // isn't writable either.
        static bool CanWrite(string dir) {
            try { Directory.CreateDirectory(dir);
                  var probe = Path.Combine(dir, ".worldwide-write-test");
                  File.WriteAllText(probe, ""); File.Delete(probe); return true; }
            catch (Exception) { return false; }
        }

        void InstallMac(int pid, string app) {
            var dest = app;
            // A translocated app runs from a read-only random path, so it can't be replaced in
            // place.
            if (app.Contains("/AppTranslocation/") || !CanWrite(Path.GetDirectoryName(app))) {
                dest = CanWrite("/Applications")
                    ? "/Applications/Worldwide.app"
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Applications", "Worldwide.app");
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
            }
            var src = Path.Combine(unpacked, "Worldwide.app");
            var script = Path.Combine(work, "install.sh");
            // The script waits for this process to exit, then moves the old app aside before
            // moving the new one in, so a failed move can put the old app back. $T.old is cleared
            // first, so a leftover from an earlier run can't block the rename.
            File.WriteAllText(script, string.Join("\n",
                "#!/bin/sh",
                $"while kill -0 {pid} 2>/dev/null; do sleep 0.2; done",
                "T=" + Quote(dest), "N=" + Quote(src),
                "rm -rf \"$T.old\"",
                "if [ -e \"$T\" ]; then mv \"$T\" \"$T.old\" || exit 1; fi",
                "if mv \"$N\" \"$T\"; then rm -rf \"$T.old\"; else mv \"$T.old\" \"$T\"; fi",
                "open \"$T\"", ""));
            // setsid would feel nicer, but it is not everywhere a Mac is.
            Process.Start(new ProcessStartInfo("/bin/sh", "-c \"nohup /bin/sh " + Quote(script) + " >/dev/null 2>&1 &\"")
                          { UseShellExecute = false, CreateNoWindow = true });
        }

        /// <summary>
        /// Single-quotes a value for sh, so paths with spaces are safe. An embedded quote closes
        /// the string, adds an escaped quote and reopens it: it's becomes 'it'\''s'.
        /// </summary>
        static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";

        // .cmd files want no UTF-8 BOM and CRLF line endings.
        void InstallWindows(int pid, string dir) {
            // This throw lands in Install's catch and becomes a Failed state with the message.
            if (!CanWrite(dir)) throw new Exception($"can't write to {dir}; move the Worldwide folder somewhere of your own, like Documents");
            // The new build is relaunched under the same exe name this one runs as.
            var exe = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            var src = Path.Combine(unpacked, "Worldwide");
            var script = Path.Combine(work, "install.cmd");
            // The loop polls every second while tasklist still lists the PID. robocopy then moves
            // the new files over the install dir, retrying each locked file up to 10 times, 1s
            // apart.
            File.WriteAllText(script, string.Join("\r\n",
                "@echo off",
               $":wait", $"tasklist /FI \"PID eq {pid}\" 2>NUL | find \"{pid}\" >NUL && (timeout /t 1 /nobreak >NUL & goto wait)",
               $"robocopy \"{src}\" \"{dir}\" /E /MOVE /R:10 /W:1 /NFL /NDL /NJH /NJS /NP >NUL",
               $"start \"\" \"{Path.Combine(dir, exe)}\"", ""));
            // cmd /c start runs the script as its own minimized job, so it keeps running after the
            // game quits.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c start \"\" /min \"{script}\"") { UseShellExecute = false, CreateNoWindow = true });
        }
    }
}

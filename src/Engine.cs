/*
 * Keeps local folders in step with cloud projects. File-system watchers and periodic rescans put
 * changed files, as relative paths, into a queue kept per pair, and one background thread empties
 * that queue by uploading each file. The same thread then pulls cloud files down for pairs that
 * allow it. Watcher callbacks and the public methods reach that thread only through an auto-reset
 * event and volatile flags; the queue and the pair table are guarded by one lock, and the recorded
 * per-file entries by a lock on State. Start builds the watchers and launches the thread, and Stop
 * sets the stop flag, wakes the thread and waits up to five seconds for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RENNERIO.Dump
{
    public class Engine
    {
        public Settings Settings;
        public State State;
        /// <summary>
        /// Raised from Set, which only runs on the worker thread, so handlers run there and not on
        /// the caller's thread.
        /// </summary>
        public event Action<SyncStatus, string> StatusChanged;
        /// <summary>
        /// Raised from ApplyPairs on the caller's thread, and from ScanAll and PullAll on the
        /// worker thread.
        /// </summary>
        public event Action PairsChanged;

        Thread worker;
        /// <summary>
        /// Set by Stop, or by Backoff when running once; Run and ProcessDirty check it between
        /// steps.
        /// </summary>
        volatile bool stop;
        volatile bool paused;
        /// <summary>
        /// When true, Run leaves its loop after the first pass that ends with an empty queue, or
        /// after an auth or other error.
        /// </summary>
        volatile bool runOnce;
        /// <summary>
        /// Zero means no wait; otherwise it runs 30, 60, 120, 240, then 300. It is cleared by
        /// SyncNow, by a successful upload, after each pair PullAll finishes, or when a backoff
        /// wait runs out.
        /// </summary>
        int backoffSeconds;
        /// <summary>
        /// Cached list from the server and the time it was fetched; Projects reuses it for up to
        /// five minutes.
        /// </summary>
        List<Project> projects;
        DateTime projectsAt = DateTime.MinValue;

        public SyncStatus Status { get; private set; }
        public string StatusText { get; private set; }

        // How many files are still waiting to go up.
        public int Pending
        {
            get
            {
                lock (gate)
                {
                    // Each set is a HashSet, so a file touched many times counts once. For
                    // example, two pairs with 3 and 2 queued paths give 5.
                    var n = 0;
                    foreach (var set in dirty.Values) n += set.Count;
                    return n;
                }
            }
        }

        public bool Paused
        {
            get { return paused; }
            // The kick makes the worker notice the change at once instead of after the rest of its
            // current wait.
            set { paused = value; Kick(); }
        }

        readonly object gate = new object();
        /// <summary>
        /// Pair key to relative paths, with forward slashes, waiting for upload. ProcessDirty
        /// removes a key once its set is empty.
        /// </summary>
        readonly Dictionary<string, HashSet<string>> dirty = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Rebuilt from Settings.Pairs by ApplyPairs. Disabled pairs are kept here too, and every
        /// reader skips them itself.
        /// </summary>
        readonly Dictionary<string, Pair> pairByKey = new Dictionary<string, Pair>();
        readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Auto-reset: any number of Set calls made before a wait release only one WaitOne, so
        /// requests made close together become one wake.
        /// </summary>
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// Both start true, so the first pass rescans every folder and pulls from the cloud.
        /// </summary>
        volatile bool scanAll = true;
        volatile bool pullAll = true;
        DateTime lastScan = DateTime.MinValue;
        DateTime lastPull = DateTime.MinValue;
        /// <summary>
        /// Time of the last watcher event, or of a file found busy or still changing. Uploads start
        /// only 3 s after it.
        /// </summary>
        DateTime watcherQuiet = DateTime.MinValue;
        /// <summary>
        /// Public. Writers here lock on the dictionary itself, so readers on other threads should
        /// lock on it too.
        /// </summary>
        public readonly Dictionary<string, string> PairStatus = new Dictionary<string, string>();
        /// <summary>
        /// Keys combine the pair key with a path or folder. Comparison ignores case, so "A.pdf" and
        /// "a.pdf" warn only once.
        /// </summary>
        readonly HashSet<string> warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Skip lowercases the file name before comparing with these two lists.
        /// </summary>
        static readonly string[] skipNames = new[] { "desktop.ini", "thumbs.db", ".ds_store" };
        static readonly string[] skipExt = new[] { ".tmp", ".part", ".crdownload", ".lnk", ".bak" };

        public Engine(Settings s, State st)
        {
            Settings = s;
            State = st;
            Status = SyncStatus.Idle;
            StatusText = "";
        }

        public void Start(bool once)
        {
            // Stored before the thread starts, so Run sees it from its first pass.
            runOnce = once;
            // Builds the watchers before the thread exists. It also sets the wake event, so the
            // worker's first wait returns at once.
            ApplyPairs();
            worker = new Thread(Run);
            worker.IsBackground = true;
            worker.Name = "RENNERIO Dump sync";
            worker.Start();
        }

        public void Stop()
        {
            stop = true;
            wake.Set();
            // An upload can take longer than five seconds; the thread is a background thread, so
            // it does not keep the process alive if Join gives up.
            if (worker != null) worker.Join(5000);
            StopWatchers();
        }

        public void Kick()
        {
            wake.Set();
        }

        // Check everything now, both ways, and forget any waiting after a failure.
        public void SyncNow()
        {
            // Both flags force a rescan and a pull on the next pass, whatever the intervals.
            // Clearing backoffSeconds matters inside Run's backoff wait: the wake returns early,
            // backoffSeconds is now 0, and the pass goes on instead of waiting again.
            scanAll = true;
            pullAll = true;
            backoffSeconds = 0;
            wake.Set();
        }

        // Watch every folder that is turned on, as the settings have it now.
        public void ApplyPairs()
        {
            lock (gate)
            {
                // Old watchers are disposed first, so a pair that was removed or disabled stops
                // sending events.
                StopWatchers();
                pairByKey.Clear();
                foreach (var pair in Settings.Pairs)
                {
                    // The pair is recorded before the enabled and folder checks, so ScanAll can
                    // still report "folder not found" and Touch can find its key.
                    pairByKey[pair.Key] = pair;
                    if (!pair.Enabled || !Directory.Exists(pair.Local)) continue;
                    try
                    {
                        var watcher = new FileSystemWatcher(pair.Local);
                        watcher.IncludeSubdirectories = true;
                        // A 64 KB buffer. If it overflows, the Error handler below falls back to a
                        // full rescan.
                        watcher.InternalBufferSize = 65536;
                        watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size
                                             | NotifyFilters.LastWrite;
                        // Each handler captures this pair's key. For a rename, only the new full
                        // path is queued.
                        var key = pair.Key;
                        watcher.Created += (s, e) => Touch(key, e.FullPath);
                        watcher.Changed += (s, e) => Touch(key, e.FullPath);
                        watcher.Renamed += (s, e) => Touch(key, e.FullPath);
                        // Events may have been lost, so the next pass walks every folder again.
                        watcher.Error += (s, e) => { scanAll = true; wake.Set(); };
                        watcher.EnableRaisingEvents = true;
                        watchers.Add(watcher);
                    }
                    catch (Exception e)
                    {
                        // A folder that cannot be watched is still covered by the timed rescans.
                        Log.Write("cannot watch " + pair.Local + ": " + e.Message);
                    }
                }
                // The set of pairs may have changed, so the next pass scans and pulls everything.
                scanAll = true;
                pullAll = true;
            }
            // Copying the delegate first means a handler removed between the check and the call
            // cannot make this call null.
            var changed = PairsChanged;
            if (changed != null) changed();
            wake.Set();
        }

        /// <summary>
        /// Callers handle locking: ApplyPairs calls this under gate, Stop calls it without. A
        /// watcher that fails to dispose is ignored, and the list is still cleared.
        /// </summary>
        void StopWatchers()
        {
            foreach (var watcher in watchers)
            {
                try
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                catch (Exception) { }
            }
            watchers.Clear();
        }

        // A file has been created, changed or renamed: remember it and wait a moment. Called from the watcher,
        // possibly several times for one change. A new folder means the whole folder is looked at again.
        void Touch(string pairKey, string fullPath)
        {
            Pair pair;
            lock (gate)
            {
                // Checked under gate because ApplyPairs may be rebuilding the table. Events for a
                // key no longer there are dropped.
                if (!pairByKey.TryGetValue(pairKey, out pair)) return;
            }
            // A new or renamed folder may bring files that raise no events of their own, so a full
            // rescan is asked for instead of queuing the folder.
            if (Directory.Exists(fullPath))
            {
                scanAll = true;
                watcherQuiet = DateTime.Now;
                wake.Set();
                return;
            }
            // With Local "C:\Work", the path "C:\Work\Office\a.docx" becomes "Office/a.docx".
            var rel = Rel(pair, fullPath);
            if (rel == null || Skip(rel)) return;
            lock (gate)
            {
                HashSet<string> set;
                if (!dirty.TryGetValue(pairKey, out set))
                {
                    set = new HashSet<string>();
                    dirty[pairKey] = set;
                }
                set.Add(rel);
                watcherQuiet = DateTime.Now;
            }
            wake.Set();
        }

        // The path below the folder, with forward slashes. Null if it is not below it.
        static string Rel(Pair p, string fullPath)
        {
            var stem = p.Local.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The trailing separator on the stem stops "C:\Work2\a" matching a folder set to
            // "C:\Work".
            if (!fullPath.StartsWith(stem, StringComparison.OrdinalIgnoreCase)) return null;
            // With Local "C:\Work" and "C:\Work\Field\2\p.jpg", the stem is "C:\Work\", which
            // gives "Field/2/p.jpg".
            return fullPath.Substring(stem.Length).Replace(Path.DirectorySeparatorChar, '/');
        }

        // Office lock files, temporary downloads, hidden and system files never go up or come down.
        static bool Skip(string rel)
        {
            // For example "Office/~$Report.docx", "Field/a.TMP" and "Office/.git/x" are all
            // skipped. Folder names below are compared as written, without lowercasing.
            var name = Path.GetFileName(rel).ToLowerInvariant();
            if (name.StartsWith("~$") || name.StartsWith(".")) return true;
            foreach (var skip in skipNames)
                if (name == skip) return true;
            foreach (var ext in skipExt)
                if (name.EndsWith(ext)) return true;
            foreach (var part in rel.Split('/'))
                if (part.StartsWith(".") || part == "$RECYCLE.BIN" || part == "System Volume Information") return true;
            return false;
        }

        /// <summary>
        /// Stores the status before raising the event, so a handler that reads Status or StatusText
        /// sees the new values.
        /// </summary>
        void Set(SyncStatus st, string text)
        {
            Status = st;
            StatusText = text;
            var t = StatusChanged;
            if (t != null) t(st, text);
        }

        // The worker: look through the folders, send what changed once it has been quiet a moment,
        // fetch what changed in the cloud, then wait for the next change.
        void Run()
        {
            while (!stop)
            {
                try
                {
                    // The pause check comes before the key and backoff checks, so a paused engine
                    // shows "paused" even when signed out or offline.
                    if (paused)
                    {
                        Set(SyncStatus.Paused, "paused");
                        wake.WaitOne(5000);
                        continue;
                    }
                    if (Settings.ApiKey == "")
                    {
                        Set(SyncStatus.NotSignedIn, "not signed in");
                        wake.WaitOne(5000);
                        continue;
                    }
                    // With backoffSeconds 60, a timeout clears it and the pass goes on. A kick
                    // that leaves it at 60 goes round the loop and waits the full 60 s again. A
                    // SyncNow sets it to 0 and the pass goes on.
                    if (backoffSeconds > 0)
                    {
                        Set(SyncStatus.Offline, "offline - retrying in " + backoffSeconds + " s");
                        if (wake.WaitOne(backoffSeconds * 1000))
                        {
                            if (stop) break;
                        }
                        else backoffSeconds = 0;
                        if (backoffSeconds > 0) continue;
                    }

                    // If the last watcher event was at t=0, a pass at t=2 does not upload. The
                    // queue is not empty, so the loop comes back after 1 s, and the pass at t=3
                    // uploads.
                    var quiet = (DateTime.Now - watcherQuiet).TotalSeconds >= 3;
                    var scan = scanAll || (DateTime.Now - lastScan).TotalMinutes >= Settings.RescanMinutes;
                    var pull = pullAll || (DateTime.Now - lastPull).TotalMinutes >= Settings.PullMinutes;
                    bool waiting;
                    // Read before the scan, so files queued by this pass's scan go up on the next
                    // pass, about a second later.
                    lock (gate) waiting = dirty.Count > 0;

                    if (scan)
                    {
                        // Each flag is cleared before its work, so a request that comes in during
                        // the work is kept for the next pass.
                        scanAll = false;
                        lastScan = DateTime.Now;
                        ScanAll();
                    }
                    // Local changes go up before the pull. Files just uploaded then carry a
                    // recorded hash that matches the cloud copy, and the pull leaves them alone.
                    if (waiting && quiet) ProcessDirty();
                    if (pull)
                    {
                        pullAll = false;
                        lastPull = DateTime.Now;
                        PullAll();
                    }

                    // Checked again because uploads may have stopped early or put files back.
                    // Remaining work is retried after about a second.
                    lock (gate) waiting = dirty.Count > 0;
                    if (waiting)
                    {
                        Set(SyncStatus.Syncing, Pending + " to go");
                        wake.WaitOne(1000);
                        continue;
                    }
                    Set(SyncStatus.Idle, "up to date");
                    if (runOnce)
                    {
                        Log.Write("once: done");
                        break;
                    }
                    // Timed rescans and pulls are only checked when a pass runs, so they can start
                    // up to 15 s late unless something wakes the thread.
                    wake.WaitOne(15000);
                }
                catch (OfflineException e)
                {
                    // An OfflineException from any step of the pass ends up here, and the loop
                    // goes round again into the backoff wait.
                    Backoff(e.Message);
                }
                catch (AuthException e)
                {
                    Log.Write(e.Message);
                    // Clearing the key sends the following passes into the "not signed in" branch
                    // until a key is set again. A failure to save is ignored.
                    Settings.ApiKey = "";
                    try { Settings.Save(); } catch (Exception) { }
                    Set(SyncStatus.NotSignedIn, "sign in again");
                    if (runOnce) break;
                }
                catch (Exception e)
                {
                    Log.Write("error: " + e.Message);
                    Set(SyncStatus.Error, e.Message);
                    if (runOnce) break;
                    // Other errors do not change backoffSeconds; the loop just waits 30 s or until
                    // woken.
                    wake.WaitOne(30000);
                }
            }
        }

        // Could not reach the cloud: wait 30 s, then twice as long each time, at most 5 minutes.
        void Backoff(string why)
        {
            // The wait goes 0 → 30 → 60 → 120 → 240 → 300, and stays at 300.
            backoffSeconds = backoffSeconds == 0 ? 30 : Math.Min(300, backoffSeconds * 2);
            Log.Write(why + " - will retry in " + backoffSeconds + " s");
            if (runOnce)
            {
                Set(SyncStatus.Offline, why);
                // When running once, there is no retry: the stop flag ends Run's loop.
                stop = true;
            }
        }

        Api MakeApi()
        {
            // ProcessDirty and PullAll each make one client at their start and use it for the
            // whole call.
            return new Api(Settings.Server, Settings.ApiKey);
        }

        // Compare every file with what was last sent, and queue those that are different.
        void ScanAll()
        {
            List<Pair> pairs;
            // The pairs are copied under gate, so the disk walk runs without holding the lock that
            // the watcher callbacks need.
            lock (gate) pairs = new List<Pair>(pairByKey.Values);

            foreach (var p in pairs)
            {
                if (!p.Enabled) continue;
                if (!Directory.Exists(p.Local))
                {
                    lock (PairStatus) PairStatus[p.Key] = "folder not found";
                    continue;
                }
                // The per-pair record maps a relative path to an Entry. Every read and write of it
                // here is done under a lock on State.
                var known = State.For(p);
                int files = 0, changed = 0;
                foreach (var full in SafeFiles(p.Local))
                {
                    var rel = Rel(p, full);
                    if (rel == null || Skip(rel)) continue;
                    // For an all-projects pair, "Proj/Office/a.pdf" has 2 slashes and counts,
                    // while "Proj/a.pdf" is warned about. For a single project, "Office/a.pdf"
                    // needs only 1 slash.
                    if (p.Whole && Slashes(rel) < (p.AllProjects ? 2 : 1))
                    {
                        WarnOnce(p.Key + "|" + rel, "not sent (put it inside " + (p.AllProjects ? "a project's " : "") + "Field, Office or Deliverables"
                            + (p.AllProjects ? " folder" : "") + "): " + rel);
                        continue;
                    }
                    files++;
                    var fi = new FileInfo(full);
                    bool same;
                    lock (State)
                    {
                        Entry entry;
                        // Only size and write time are compared here. SyncOne hashes the file
                        // later, so a file that was touched but not edited is not sent again.
                        same = known.TryGetValue(rel, out entry) && entry.Size == fi.Length && entry.Mtime == fi.LastWriteTimeUtc.Ticks;
                    }
                    if (same) continue;
                    changed++;
                    lock (gate)
                    {
                        HashSet<string> set;
                        if (!dirty.TryGetValue(p.Key, out set))
                        {
                            set = new HashSet<string>();
                            dirty[p.Key] = set;
                        }
                        set.Add(rel);
                    }
                }
                // For example "120 files, 3 to check", or "120 files, up to date" when nothing
                // differs.
                lock (PairStatus)
                    PairStatus[p.Key] = files + " files" + (changed > 0 ? ", " + changed + " to check" : ", up to date");
            }
            // Raised once after all pairs, not once per pair.
            var t = PairsChanged;
            if (t != null) t();
        }

        // Every file under root; folders that cannot be read are passed over.
        static IEnumerable<string> SafeFiles(string root)
        {
            // Walks the tree with an explicit stack instead of recursion. As an iterator, it hands
            // each folder's files to ScanAll while the walk goes on. A folder that cannot be
            // listed is skipped together with everything below it.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var dir = stack.Pop();
                string[] files, dirs;
                try
                {
                    files = Directory.GetFiles(dir);
                    dirs = Directory.GetDirectories(dir);
                }
                catch (Exception) { continue; }
                foreach (var file in files) yield return file;
                foreach (var sub in dirs) stack.Push(sub);
            }
        }

        // Send the queued files one at a time, until the queue is empty or something stops it.
        void ProcessDirty()
        {
            // The loop ends on stop or pause, on an empty queue, on a file put back, on a busy
            // file, or on a rethrown Offline or Auth exception.
            var api = MakeApi();
            while (!stop && !paused)
            {
                string key = null, rel = null;
                Pair pair = null;
                lock (gate)
                {
                    // Takes the first path of the first non-empty set. The order comes from
                    // dictionary and set enumeration, not from the order files were queued.
                    foreach (var kv in dirty)
                    {
                        if (kv.Value.Count == 0) continue;
                        foreach (var one in kv.Value)
                        {
                            key = kv.Key;
                            rel = one;
                            break;
                        }
                        if (rel != null) break;
                    }
                    if (rel == null)
                    {
                        dirty.Clear();
                        break;
                    }
                    // The path leaves the queue before the upload. A watcher event during the
                    // upload can then add it again, and the check after SyncOne sees it.
                    dirty[key].Remove(rel);
                    if (dirty[key].Count == 0) dirty.Remove(key);
                    pairByKey.TryGetValue(key, out pair);
                }
                // A pair removed or disabled since the path was queued: the path is dropped and
                // the next one is taken.
                if (pair == null || !pair.Enabled) continue;

                // Plus one counts the file being sent, which has already left the queue.
                Set(SyncStatus.Syncing, "uploading " + Path.GetFileName(rel) + " (" + (Pending + 1) + " to go)");
                try
                {
                    SyncOne(api, pair, rel);
                    // A file still changing was put back; like a busy one, it waits for the next
                    // quiet pass, so pulls and rescans are not held up.
                    lock (gate) if (dirty.ContainsKey(key) && dirty[key].Contains(rel)) break;
                }
                catch (OfflineException)
                {
                    // Put back before rethrowing, so the file is tried again after Run's backoff.
                    Requeue(key, rel);
                    throw;
                }
                catch (AuthException)
                {
                    Requeue(key, rel);
                    throw;
                }
                catch (IOException e)
                {
                    // The file could not be read, for example because another program has it open
                    // for writing. Moving watcherQuiet forward keeps it back for at least 3 s.
                    Log.Write("busy, will retry: " + rel + " (" + e.Message + ")");
                    Requeue(key, rel);
                    watcherQuiet = DateTime.Now;
                    break;
                }
                catch (Exception e)
                {
                    // The path is not put back, and its record is not updated. A later rescan
                    // queues it again while its size or write time still differ from the record.
                    Log.Write("FAILED " + pair.ProjectLabel + "/" + (pair.Whole ? "" : pair.CloudFolder + "/") + rel + ": " + e.Message);
                }
            }
        }

        void Requeue(string pairKey, string rel)
        {
            lock (gate)
            {
                HashSet<string> set;
                if (!dirty.TryGetValue(pairKey, out set))
                {
                    set = new HashSet<string>();
                    dirty[pairKey] = set;
                }
                set.Add(rel);
            }
        }

        // One file, up now, if it should be in the cloud and is not the same already.
        void SyncOne(Api api, Pair p, string rel)
        {
            // Turns "Field/a.jpg" back into an OS path below Local.
            var full = Path.Combine(p.Local, rel.Replace('/', Path.DirectorySeparatorChar));
            var known = State.For(p);
            if (!File.Exists(full))
            {
                // Only the record is dropped; nothing is removed in the cloud.
                lock (State) known.Remove(rel);
                return;
            }
            var target = Resolve(api, p, rel);
            if (target == null) return;

            var fi = new FileInfo(full);
            // With MaxMb 100, the limit is 104,857,600 bytes. A larger file is logged and skipped
            // each time it is queued, and no record is written.
            if (fi.Length > Settings.MaxMb * 1024L * 1024L)
            {
                Log.Write("skipped (over " + Settings.MaxMb + " MB): " + rel);
                return;
            }

            // Still being copied or edited? Try again in a moment, do not send a half-written file.
            var size = fi.Length;
            var stamp = fi.LastWriteTimeUtc.Ticks;
            // Holds the worker for 1.5 s per file, so each upload takes at least that long.
            Thread.Sleep(1500);
            fi.Refresh();
            if (fi.Length != size || fi.LastWriteTimeUtc.Ticks != stamp)
            {
                Requeue(p.Key, rel);
                watcherQuiet = DateTime.Now;
                return;
            }

            // If the content matches the last upload or download, only the size and time are
            // refreshed, so later scans count the file as the same.
            var sha = Sha256(full);
            Entry entry;
            lock (State) known.TryGetValue(rel, out entry);
            if (entry != null && entry.Sha == sha)
            {
                lock (State)
                {
                    entry.Size = fi.Length;
                    entry.Mtime = fi.LastWriteTimeUtc.Ticks;
                }
                State.Save();
                return;
            }

            var result = api.Upload(target.Project, target.CloudPath, full, Settings.Source, "");
            var sent = new Entry();
            sent.Sha = sha;
            sent.Size = fi.Length;
            sent.Mtime = fi.LastWriteTimeUtc.Ticks;
            // The version from the server is kept with the hash, size and time that ScanAll and
            // PullAll compare against.
            sent.Version = result.Version;
            lock (State) known[rel] = sent;
            State.Save();
            backoffSeconds = 0;

            // With Summary "x" and Issues ["a", "b"], the log gets "  [x; a; b]". An empty summary
            // adds nothing, even when there are issues.
            var summary = result.Summary != ""
                ? "  [" + result.Summary + (result.Issues.Count > 0 ? "; " + string.Join("; ", result.Issues.ToArray()) : "") + "]"
                : "";
            Log.Write("UP   " + target.ProjectName + "/" + target.CloudPath + "  v" + result.Version + "  " + Size(fi.Length) + summary);
        }

        // The projects this account can see, asked again at most every 5 minutes unless fresh.
        List<Project> Projects(Api api, bool fresh)
        {
            // Asked again when there is no list yet, when fresh is set, or when five minutes have
            // passed. The first condition covers startup, since projectsAt starts at MinValue.
            if (projects == null || fresh || (DateTime.Now - projectsAt).TotalMinutes >= 5)
            {
                projects = api.Projects();
                projectsAt = DateTime.Now;
            }
            return projects;
        }

        // A project name that can be a folder name.
        public static string SafeName(string s)
        {
            var sb = new StringBuilder();
            // A null name counts as empty. Every character that is invalid in a file name becomes
            // '_', so "Site / North." turns into "Site _ North" once spaces and dots at the end
            // are trimmed.
            foreach (var ch in s ?? "")
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0 ? '_' : ch);
            var name = sb.ToString().Trim().TrimEnd('.');
            if (name == "") return "Project";
            if (name.Length <= 80) return name;
            // Cut to 80 characters, then trimmed again in case the cut ends on a space.
            return name.Substring(0, 80).Trim();
        }

        // Folder name for each project; two projects with the same name get their number added.
        Dictionary<string, Project> ProjectDirs(Api api, bool fresh)
        {
            // Two passes: the first counts each cleaned name, the second adds " (id)" only where a
            // name occurs more than once. Names are compared ignoring case, so "Main" and "main"
            // with ids 4 and 9 become "Main (4)" and "main (9)".
            var dirs = new Dictionary<string, Project>(StringComparer.OrdinalIgnoreCase);
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var list = Projects(api, fresh);
            foreach (var project in list)
            {
                var name = SafeName(project.Name);
                int n;
                counts.TryGetValue(name, out n);
                counts[name] = n + 1;
            }
            foreach (var project in list)
            {
                var name = SafeName(project.Name);
                dirs[counts[name] > 1 ? name + " (" + project.Id + ")" : name] = project;
            }
            return dirs;
        }

        // Which cloud project and folder each part of a local folder stands for.
        List<Mapping> Mappings(Api api, Pair p, bool fresh)
        {
            var list = new List<Mapping>();
            // For an all-projects pair, each project gets its own folder under Local with an empty
            // cloud prefix. Otherwise there is one mapping: the prefix is CloudFolder, or empty
            // for a whole-project pair.
            if (p.AllProjects)
            {
                foreach (var kv in ProjectDirs(api, fresh))
                {
                    var m = new Mapping();
                    m.Project = kv.Value.Id;
                    m.ProjectName = kv.Value.Name;
                    m.CloudPrefix = "";
                    m.LocalSub = kv.Key + "/";
                    list.Add(m);
                }
            }
            else
            {
                var m = new Mapping();
                m.Project = p.Project;
                m.ProjectName = p.ProjectName;
                // CloudFolder "/Field/" becomes the prefix "Field/".
                m.CloudPrefix = p.Whole ? "" : p.CloudFolder.Trim('/') + "/";
                m.LocalSub = "";
                list.Add(m);
            }
            return list;
        }

        /// <summary>
        /// The count of '/' gives the folder depth of a relative path.
        /// </summary>
        static int Slashes(string s)
        {
            int n = 0;
            foreach (var ch in s)
                if (ch == '/') n++;
            return n;
        }

        // Say it once, not on every rescan.
        void WarnOnce(string key, string msg)
        {
            lock (warned)
            {
                // Only the Add happens under the lock; the log is written outside it.
                if (!warned.Add(key)) return;
            }
            Log.Write(msg);
        }

        // Where in the cloud a local file goes. Null if it does not go anywhere.
        Target Resolve(Api api, Pair p, string rel)
        {
            var target = new Target();
            // Without Whole, every file goes below CloudFolder: "Field" and "a/b.jpg" give
            // "Field/a/b.jpg".
            if (!p.Whole)
            {
                target.Project = p.Project;
                target.ProjectName = p.ProjectName;
                target.CloudPath = p.CloudFolder.Trim('/') + "/" + rel;
                return target;
            }
            var path = rel;
            if (p.AllProjects)
            {
                var slash = rel.IndexOf('/');
                if (slash < 0)
                {
                    WarnOnce(p.Key + "|" + rel, "not sent (put it inside a project's Field, Office or Deliverables folder): " + rel);
                    return null;
                }
                var dir = rel.Substring(0, slash);
                Project project;
                // The cached list is tried first. On a miss it is fetched again, to catch projects
                // made since, so each lookup of an unknown folder asks the server.
                if (!ProjectDirs(api, false).TryGetValue(dir, out project) && !ProjectDirs(api, true).TryGetValue(dir, out project))
                {
                    WarnOnce(p.Key + "|" + dir, "not sent: the folder \"" + dir + "\" is not one of your projects (make the project on the website first)");
                    return null;
                }
                target.Project = project.Id;
                target.ProjectName = project.Name;
                path = rel.Substring(slash + 1);
            }
            else
            {
                target.Project = p.Project;
                target.ProjectName = p.ProjectName;
            }
            // What remains must still be inside a folder: "Office/a.pdf" is accepted, and a bare
            // "a.pdf" is warned about.
            if (path.IndexOf('/') < 0)
            {
                WarnOnce(p.Key + "|" + rel, "not sent (put it inside Field, Office or Deliverables): " + rel);
                return null;
            }
            target.CloudPath = path;
            return target;
        }

        // Put over here what anyone has put over there. A file changed on both sides stays as it is here.
        void PullAll()
        {
            List<Pair> pairs;
            // The pairs are copied under gate, as in ScanAll, so the network calls run without the
            // lock.
            lock (gate) pairs = new List<Pair>(pairByKey.Values);
            var api = MakeApi();

            foreach (var p in pairs)
            {
                if (!p.Enabled || !Directory.Exists(p.Local)) continue;
                // A pair that is neither two-way nor whole is upload only. A whole pair that is
                // not two-way only gets its cloud folders created.
                if (!p.TwoWay && !p.Whole) continue;
                var known = State.For(p);
                var downloaded = 0;
                // For an all-projects pair the project list is fetched fresh, so new projects get
                // their folders.
                foreach (var m in Mappings(api, p, p.AllProjects))
                {
                    if (p.Whole)
                    {
                        foreach (var folder in api.Folders(m.Project))
                        {
                            // Under returns null for a folder name that would land outside Local,
                            // and that folder is skipped.
                            var dir = Under(p.Local, m.LocalSub + folder);
                            if (dir == null) continue;
                            try { Directory.CreateDirectory(dir); }
                            catch (Exception) { }
                        }
                    }
                    if (!p.TwoWay) continue;

                    var prefix = m.CloudPrefix;
                    var files = api.Files(m.Project);
                    foreach (var cf in files)
                    {
                        if (!cf.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                        var rel = m.LocalSub + cf.Path.Substring(prefix.Length);
                        // A path equal to the prefix names no file below it. Rel is checked with
                        // the same Skip rules as for uploads.
                        if (cf.Path.Length == prefix.Length || Skip(rel)) continue;
                        // For whole pairs, files at the top level of the project are not brought
                        // down.
                        if (p.Whole && cf.Path.IndexOf('/') < 0) continue;

                        var full = Under(p.Local, rel);
                        if (full == null) continue;
                        Entry entry;
                        lock (State) known.TryGetValue(rel, out entry);
                        var exists = File.Exists(full);
                        // A local file with no record is left alone; the rescan uploads it
                        // instead.
                        if (exists && entry == null) continue;
                        // The cloud content matches what was last synced, so there is nothing new
                        // to fetch.
                        if (entry != null && entry.Sha == cf.Sha256) continue;
                        if (exists)
                        {
                            var fi = new FileInfo(full);
                            // If the local file differs in size or time from the record, both
                            // sides changed, and the local copy is kept.
                            var changedHere = !(entry != null && fi.Length == entry.Size && fi.LastWriteTimeUtc.Ticks == entry.Mtime);
                            if (changedHere)
                            {
                                Log.Write("both changed, keeping yours (it goes up as a new version): " + rel);
                                continue;
                            }
                        }

                        Set(SyncStatus.Syncing, "downloading " + Path.GetFileName(rel));
                        try
                        {
                            var version = api.Download(m.Project, cf.Path, full);
                            var got = new FileInfo(full);
                            // Recording the cloud hash with the size and time of the downloaded
                            // file stops the next rescan from sending it back up.
                            var fresh = new Entry();
                            fresh.Sha = cf.Sha256;
                            fresh.Size = got.Length;
                            fresh.Mtime = got.LastWriteTimeUtc.Ticks;
                            fresh.Version = version;
                            lock (State) known[rel] = fresh;
                            State.Save();
                            downloaded++;
                            Log.Write("DOWN " + m.ProjectName + "/" + cf.Path + "  v" + version + "  " + Size(got.Length));
                        }
                        catch (OfflineException) { throw; }
                        catch (AuthException) { throw; }
                        catch (Exception e)
                        {
                            // Only errors other than Offline and Auth are logged here; those two
                            // go up to Run, and the loop moves to the next file.
                            Log.Write("download failed " + cf.Path + ": " + e.Message);
                        }
                    }
                }
                if (downloaded > 0)
                {
                    lock (PairStatus) PairStatus[p.Key] = downloaded + " downloaded";
                    var t = PairsChanged;
                    if (t != null) t();
                }
                // Reached only when the pair's cloud calls have succeeded, so it ends any backoff.
                backoffSeconds = 0;
            }
        }

        // The full local path for a path below root, with forward slashes. Null if it would end up outside root.
        static string Under(string root, string rel)
        {
            try
            {
                // GetFullPath resolves "..". With root "C:\Work", the path "../x" becomes "C:\x",
                // which does not start with "C:\Work\", so the result is null. A path that cannot
                // be resolved also gives null.
                var full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
                var stem = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return full.StartsWith(stem, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch (Exception) { return null; }
        }

        public static string Sha256(string file)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                var hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(64);
                // The result is 64 lowercase hex characters, the form compared with recorded
                // hashes and with the cloud's Sha256.
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// 1023 gives "1023 B", 1536 gives "1.5 KB", and 1073741824 gives "1 GB". The decimal mark
        /// follows the current culture.
        /// </summary>
        public static string Size(long n)
        {
            if (n < 1024L) return n + " B";
            if (n < 1048576L) return (n / 1024d).ToString("0.#") + " KB";
            if (n < 1073741824L) return (n / 1048576d).ToString("0.#") + " MB";
            return (n / 1073741824d).ToString("0.##") + " GB";
        }

        /// <summary>
        /// Where one local file goes: the project, its name for the log, and the path inside the
        /// project.
        /// </summary>
        class Target
        {
            public int Project;
            public string ProjectName;
            public string CloudPath;
        }

        /// <summary>
        /// Links local and cloud paths for one project: the local path is LocalSub followed by the
        /// cloud path with CloudPrefix removed.
        /// </summary>
        class Mapping
        {
            public int Project;
            public string ProjectName;
            public string CloudPrefix;
            public string LocalSub;
        }
    }
}

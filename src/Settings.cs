/*
 * Holds the program's saved model: Pair links one local folder to a cloud project and folder,
 * Entry records what was last seen of one file, Settings keeps server, account and timing options
 * plus the pairs, and State keeps file records per pair. Settings and State are read and written
 * as JSON in the directory from Dir through the Json helper. Loading returns defaults when the
 * file is missing or unreadable, and saving writes a temp file before replacing the old one. State
 * is keyed by Pair.Key, so changing a pair's local path, project or folder starts it with no
 * records. Log appends timestamped lines to a size-capped file and raises an event for each.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RENNERIO.Dump
{
    /// <summary>One local folder and the cloud folder it syncs to.</summary>
    public class Pair
    {
        public string Local = "";
        public int Project;
        public string ProjectName = "";
        public string CloudFolder = "Field"; // "Field", "Office", "Deliverables" or "*" for the whole project
        public bool TwoWay;   // also download what the cloud has that we do not
        public bool Enabled = true;
        public const string WholeProject = "*";
        /// <summary>
        /// Project 0 always counts as whole, whatever CloudFolder says; Settings.Load also rewrites
        /// such folders to "*".
        /// </summary>
        public bool Whole { get { return CloudFolder == WholeProject || Project == 0; } }

        public bool AllProjects { get { return Project == 0; } }
        public string ProjectLabel { get { return AllProjects ? "All my projects" : ProjectName; } }
        public string FolderLabel { get { return Whole ? "all folders" : CloudFolder; } }
        /// <summary>
        /// Local path lower-cased without a trailing separator, the project Id and the lower-cased
        /// folder without slashes, joined by '|'; e.g. "C:\Jobs\A\", 12, "Field" gives
        /// "c:\jobs\a|12|field". Pairs differing only in letter case share one key and so one State
        /// record set.
        /// </summary>
        public string Key { get { return Local.ToLowerInvariant().TrimEnd(Path.DirectorySeparatorChar) + "|" + Project + "|" + CloudFolder.ToLowerInvariant().Trim('/'); } }
        public override string ToString() { return Local + "  ->  " + ProjectLabel + " / " + FolderLabel; }

    }

    /// <summary>What we know about a file we, or the cloud, already handled.</summary>
    public class Entry
    {
        public string Sha = "";
        public long Size;
        public long Mtime;
        public int Version;

        public Entry() { }
    }

    public class Settings
    {
        public string Server = "https://cloud.example";
        public string ApiKey = "";
        public string UserName = "";
        public string Source = "RENNERIO Dump on " + Environment.MachineName;
        public bool StartWithWindows = true;
        /// <summary>
        /// Load only replaces these three with positive values, so a zero or negative entry keeps
        /// the default.
        /// </summary>
        public int MaxMb = 4096;
        public int RescanMinutes = 10;
        public int PullMinutes = 5;
        public List<Pair> Pairs = new List<Pair>();

        public Settings() { }

        /// <summary>
        /// Recomputed on every access, so the environment variable is read each time a path is
        /// built.
        /// </summary>
        public static string Dir
        {
            get
            {
                // RENNERIO_DUMP_DIR, when set, moves settings, state and log all together.
                string fromEnv = Environment.GetEnvironmentVariable("RENNERIO_DUMP_DIR");
                if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RENNERIO Dump");
            }
        }
        public static string SettingsPath { get { return Path.Combine(Dir, "settings.json"); } }
        public static string StatePath { get { return Path.Combine(Dir, "state.json"); } }
        public static string LogPath { get { return Path.Combine(Dir, "dump.log"); } }

        /// <summary>
        /// Any exception is swallowed and the Settings filled so far are returned.
        /// </summary>
        public static Settings Load()
        {
            Settings s = new Settings();
            try
            {
                if (!File.Exists(SettingsPath)) return s;
                Dictionary<string, object> o = Json.Obj(Json.Parse(File.ReadAllText(SettingsPath, Encoding.UTF8)));
                if (o == null) return s;
                if (Json.S(o, "server") != "") s.Server = Json.S(o, "server").TrimEnd('/');
                s.ApiKey = Json.S(o, "apiKey");
                s.UserName = Json.S(o, "userName");
                if (Json.S(o, "source") != "") s.Source = Json.S(o, "source");
                // Read only when present, so the default of true survives a missing key.
                if (o.ContainsKey("startWithWindows")) s.StartWithWindows = Json.B(o, "startWithWindows");
                if (Json.I(o, "maxMb") > 0) s.MaxMb = Json.I(o, "maxMb");
                if (Json.I(o, "rescanMinutes") > 0) s.RescanMinutes = Json.I(o, "rescanMinutes");
                if (Json.I(o, "pullMinutes") > 0) s.PullMinutes = Json.I(o, "pullMinutes");
                object[] pairs = Json.Arr(o.ContainsKey("pairs") ? o["pairs"] : null);
                if (pairs != null)
                {
                    foreach (object x in pairs)
                    {
                        Dictionary<string, object> p = Json.Obj(x);
                        if (p == null) continue;
                        Pair pair = new Pair();
                        pair.Local = Json.S(p, "local");
                        pair.Project = Json.I(p, "project");
                        pair.ProjectName = Json.S(p, "projectName");
                        pair.CloudFolder = Json.S(p, "cloudFolder") != "" ? Json.S(p, "cloudFolder") : "Field";
                        pair.TwoWay = Json.B(p, "twoWay");
                        // A missing "enabled" key means enabled.
                        pair.Enabled = !p.ContainsKey("enabled") || Json.B(p, "enabled");
                        if (pair.Project == 0) pair.CloudFolder = Pair.WholeProject;
                        // Pairs with no local path or a negative project are dropped.
                        if (pair.Local != "" && pair.Project >= 0) s.Pairs.Add(pair);
                    }
                }
            }
            catch (Exception) { }
            return s;
        }

        /// <summary>
        /// Unlike Load, errors here reach the caller.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Dir);
            List<object> pairs = new List<object>();
            foreach (Pair p in Pairs)
            {
                Dictionary<string, object> x = new Dictionary<string, object>();
                x["local"] = p.Local;
                x["project"] = p.Project;
                x["projectName"] = p.ProjectName;
                x["cloudFolder"] = p.CloudFolder;
                x["twoWay"] = p.TwoWay;
                x["enabled"] = p.Enabled;
                pairs.Add(x);
            }
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["server"] = Server;
            o["apiKey"] = ApiKey;
            o["userName"] = UserName;
            o["source"] = Source;
            o["startWithWindows"] = StartWithWindows;
            o["maxMb"] = MaxMb;
            o["rescanMinutes"] = RescanMinutes;
            o["pullMinutes"] = PullMinutes;
            o["pairs"] = pairs;
            string tmp = SettingsPath + ".tmp";
            // The full text is written to the temp file before the old file is removed and the
            // temp file renamed into place.
            File.WriteAllText(tmp, Json.Write(o), Encoding.UTF8);
            if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
            File.Move(tmp, SettingsPath);
        }
    }

    /// <summary>
    /// What we have already dealt with, so a file is uploaded, and a cloud file downloaded,
    /// only when it has actually changed.
    /// </summary>
    public class State
    {
        /// <summary>Per pair: relative path -> what we last saw, on either side.</summary>
        public Dictionary<string, Dictionary<string, Entry>> Pairs = new Dictionary<string, Dictionary<string, Entry>>();

        /// <summary>
        /// Creates and stores an empty map on first use, so callers can add entries to the returned
        /// map directly and they are written by the next Save.
        /// </summary>
        public Dictionary<string, Entry> For(Pair p)
        {
            Dictionary<string, Entry> m;
            if (!Pairs.TryGetValue(p.Key, out m)) { m = new Dictionary<string, Entry>(); Pairs[p.Key] = m; }
            return m;
        }

        /// <summary>
        /// Outer JSON keys are pair Keys, inner keys relative paths; entries that are not JSON
        /// objects are skipped, and any error returns what was read so far.
        /// </summary>
        public static State Load()
        {
            State s = new State();
            try
            {
                if (!File.Exists(Settings.StatePath)) return s;
                Dictionary<string, object> o = Json.Obj(Json.Parse(File.ReadAllText(Settings.StatePath, Encoding.UTF8)));
                if (o == null) return s;
                foreach (KeyValuePair<string, object> kv in o)
                {
                    Dictionary<string, object> pair = Json.Obj(kv.Value);
                    if (pair == null) continue;
                    Dictionary<string, Entry> m = new Dictionary<string, Entry>();
                    foreach (KeyValuePair<string, object> f in pair)
                    {
                        Dictionary<string, object> e = Json.Obj(f.Value);
                        if (e == null) continue;
                        Entry ent = new Entry();
                        ent.Sha = Json.S(e, "sha");
                        ent.Size = Json.L(e, "size");
                        ent.Mtime = Json.L(e, "mtime");
                        ent.Version = Json.I(e, "version");
                        m[f.Key] = ent;
                    }
                    s.Pairs[kv.Key] = m;
                }
            }
            catch (Exception) { }
            return s;
        }

        public void Save()
        {
            // Serialises concurrent saves on this instance so two writers do not share the temp
            // file.
            lock (this)
            {
                Directory.CreateDirectory(Settings.Dir);
                Dictionary<string, object> pairs = new Dictionary<string, object>();
                foreach (KeyValuePair<string, Dictionary<string, Entry>> kv in Pairs)
                {
                    Dictionary<string, object> files = new Dictionary<string, object>();
                    foreach (KeyValuePair<string, Entry> f in kv.Value)
                    {
                        Dictionary<string, object> e = new Dictionary<string, object>();
                        e["sha"] = f.Value.Sha;
                        e["size"] = f.Value.Size;
                        e["mtime"] = f.Value.Mtime;
                        e["version"] = f.Value.Version;
                        files[f.Key] = e;
                    }
                    pairs[kv.Key] = files;
                }
                string tmp = Settings.StatePath + ".tmp";
                File.WriteAllText(tmp, Json.Write(pairs), Encoding.UTF8);
                if (File.Exists(Settings.StatePath)) File.Delete(Settings.StatePath);
                File.Move(tmp, Settings.StatePath);
            }
        }
    }

    public static class Log
    {
        private static readonly object gate = new object();
        public static event Action<string> Line;

        public static void Write(string msg)
        {
            // Local time in a fixed culture, so the format is the same on every machine.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + msg;
            lock (gate)
            {
                try
                {
                    Directory.CreateDirectory(Settings.Dir);
                    FileInfo f = new FileInfo(Settings.LogPath);
                    // keep one old copy; never grow without bound
                    if (f.Exists && f.Length > 2000000)
                    {
                        string old = Settings.LogPath + ".old";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(Settings.LogPath, old);
                    }
                    File.AppendAllText(Settings.LogPath, line + "\r\n", Encoding.UTF8);
                }
                catch (Exception) { }
            }
            // The handler is copied first so an unsubscribe between the null check and the call
            // cannot leave a null; it runs outside the lock on the writing thread.
            Action<string> ev = Line;
            if (ev != null) ev(line);
        }
    }
}

/*
 * Runs the sync engine against a fresh cloud process, either through the built program's --once
 * pass or through an Engine started in this process and polled with Cloud.Until. Each test signs
 * in with one Pair, lets the engine work, then checks the cloud listing, the local folder, the
 * saved State or the last log lines. Paths gives a sorted listing, so the equality checks don't
 * depend on the order the server returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RENNERIO.Dump.Tests
{
    public class EngineTests
    {
        static string[] Paths(Api api, int project)
        {
            // An ordinal sort keeps the comparison free of culture rules.
            return api.Files(project).Select(f => f.Path).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void Once_sends_the_folder_up_and_nothing_twice()
        {
            using (Cloud c = new Cloud())
            {
                // Besides the two ordinary files, the folder holds a name starting with ~$, a .tmp
                // file and a dotfile, and only a.txt and sub/b.txt are expected in the cloud.
                string local = c.Folder("export", "a.txt", "sub/b.txt", "~$lock.docx", "x.tmp", ".hidden");
                Api api = new Api(c.Url, c.SignedIn(Cloud.Pair(local, 12, "Field", false)).ApiKey);
                Cloud.Run("--once");
                Assert.Equal(new[] { "Field/a.txt", "Field/sub/b.txt" }, Paths(api, 12));
                string back = Path.Combine(c.Dir, "back.txt");
                api.Download(12, "Field/sub/b.txt", back);
                Assert.Equal("content of sub/b.txt", File.ReadAllText(back));

                // A second pass over unchanged files must send nothing, so every file is still at
                // version 1 and the last log line reports the idle state.
                Cloud.Run("--once");
                Assert.All(api.Files(12), f => Assert.Equal(1, f.Version));
                Assert.EndsWith("once: Idle up to date", File.ReadAllLines(Settings.LogPath).Last());
            }
        }

        [Fact]
        public void A_new_file_is_sent_while_the_engine_runs()
        {
            using (Cloud c = new Cloud())
            {
                string local = c.Folder("export");
                Engine e = new Engine(c.SignedIn(Cloud.Pair(local, 12, "Field", false)), State.Load());
                e.Start(false);
                try
                {
                    // Waiting for the first pass to finish means new.txt appears after the initial
                    // scan, so the running engine has to notice it by itself.
                    Cloud.Until(() => e.StatusText == "up to date");
                    File.WriteAllText(Path.Combine(local, "new.txt"), "fresh");
                    Api api = new Api(c.Url, e.Settings.ApiKey);
                    Cloud.Until(() => Paths(api, 12).Contains("Field/new.txt"));
                }
                finally { e.Stop(); }
            }
        }

        [Fact]
        public void Pending_counts_the_queued_files()
        {
            using (Cloud c = new Cloud())
            {
                string local = c.Folder("export", "1.txt", "2.txt", "3.txt", "4.txt", "5.txt");
                Engine e = new Engine(c.SignedIn(Cloud.Pair(local, 12, "Field", false)), State.Load());
                List<string> seen = new List<string>();
                // The list is locked both when adding and when reading, so the handler and the
                // assertion never use it at the same time.
                e.StatusChanged += (s, text) => { lock (seen) seen.Add(text); };
                // The test expects the first " to go" status to count all five files, "5 to go",
                // before any upload lowers the number.
                e.Start(true);
                e.Kick();
                Cloud.Until(() => e.StatusText == "up to date");
                e.Stop();
                lock (seen) Assert.Equal("5 to go", seen.First(t => t.EndsWith(" to go")));
            }
        }

        [Fact]
        public void Both_ways_brings_cloud_files_down_and_keeps_local_edits()
        {
            using (Cloud c = new Cloud())
            {
                string local = c.Folder("export");
                Settings s = c.SignedIn(Cloud.Pair(local, 12, "Field", true));
                Api api = new Api(c.Url, s.ApiKey);
                // The same local file is uploaded twice, once inside the paired Field folder and
                // once under Office, and only the Field copy should come down.
                string other = c.Folder("other", "theirs.txt");
                api.Upload(12, "Field/theirs.txt", Path.Combine(other, "theirs.txt"), "", "");
                api.Upload(12, "Office/elsewhere.txt", Path.Combine(other, "theirs.txt"), "", "");
                Cloud.Run("--once");
                string mine = Path.Combine(local, "theirs.txt");
                Assert.Equal("content of theirs.txt", File.ReadAllText(mine));
                Assert.False(File.Exists(Path.Combine(local, "elsewhere.txt")));
                // The saved State for the pair records theirs.txt at version 1, the version it was
                // downloaded at.
                Assert.Equal(1, State.Load().For(s.Pairs[0])["theirs.txt"].Version);

                // Both the cloud copy and the local copy change before the next pass, and the
                // local edit must survive rather than be replaced by the newer cloud version.
                File.WriteAllText(Path.Combine(other, "theirs.txt"), "changed in the cloud");
                api.Upload(12, "Field/theirs.txt", Path.Combine(other, "theirs.txt"), "", "");
                File.WriteAllText(mine, "changed here");
                Cloud.Run("--once");
                Assert.Equal("changed here", File.ReadAllText(mine));
            }
        }

        [Fact]
        public void A_file_still_being_written_does_not_hold_up_the_cloud_files()
        {
            using (Cloud c = new Cloud())
            {
                string local = c.Folder("export");
                Settings s = c.SignedIn(Cloud.Pair(local, 12, "Field", true));
                Engine e = new Engine(s, State.Load());
                // The writer thread reads this flag and the finally block clears it; while it is
                // set, a line is appended every 200 ms, so growing.log never settles.
                bool writing = true;
                Thread writer = new Thread(() =>
                {
                    while (writing)
                    {
                        File.AppendAllText(Path.Combine(local, "growing.log"), "one more line\n");
                        Thread.Sleep(200);
                    }
                });
                e.Start(false);
                try
                {
                    Cloud.Until(() => e.StatusText == "up to date");
                    // The file is written and the engine is allowed to start uploading it before
                    // the writer starts, so the engine is already busy with a changing file.
                    File.WriteAllText(Path.Combine(local, "growing.log"), "first line\n");
                    Cloud.Until(() => e.StatusText.StartsWith("uploading"));
                    writer.Start();
                    string other = c.Folder("other", "theirs.txt");
                    new Api(c.Url, s.ApiKey).Upload(12, "Field/theirs.txt", Path.Combine(other, "theirs.txt"), "", "");
                    // The pass is requested while growing.log keeps changing, and the test passes
                    // only if theirs.txt still arrives, meaning the busy file does not block the
                    // download.
                    e.SyncNow();
                    Cloud.Until(() => File.Exists(Path.Combine(local, "theirs.txt")));
                }
                finally
                {
                    // The writer stops before the engine does, and Join waits only if the thread
                    // was ever started.
                    writing = false;
                    if (writer.IsAlive) writer.Join();
                    e.Stop();
                }
            }
        }

        [Fact]
        public void Whole_project_makes_its_folders_and_sends_only_what_is_inside_them()
        {
            using (Cloud c = new Cloud())
            {
                // loose.txt sits at the top of the local folder, outside every cloud folder, while
                // Office/plan.txt is inside one.
                string local = c.Folder("site", "loose.txt", "Office/plan.txt");
                Api api = new Api(c.Url, c.SignedIn(Cloud.Pair(local, 15, Pair.WholeProject, false)).ApiKey);
                Cloud.Run("--once");
                // The test expects all four of the project's cloud folders to be made locally,
                // even though only Office had a file.
                foreach (string d in new[] { "Field", "Office", "Deliverables", "Drone" })
                    Assert.True(Directory.Exists(Path.Combine(local, d)), d);
                // Only the file inside a folder is sent, which matches the cloud refusing a path
                // with no folder part.
                Assert.Equal(new[] { "Office/plan.txt" }, Paths(api, 15));
            }
        }

        [Fact]
        public void All_my_projects_get_a_folder_each()
        {
            using (Cloud c = new Cloud())
            {
                // Project 0 with WholeProject stands for every project of the account, and the
                // local tree already has Ring Road/Field/r.txt in it.
                string local = c.Folder("all", "Ring Road/Field/r.txt");
                Api api = new Api(c.Url, c.SignedIn(Cloud.Pair(local, 0, Pair.WholeProject, false)).ApiKey);
                Cloud.Run("--once");
                // Two projects share the name Harbour Wall, so the expected folder names add the
                // project id in brackets, while Ring Road, whose name is unique, keeps its bare
                // name.
                Assert.Equal(new[] { "Harbour Wall (12)", "Harbour Wall (15)", "Ring Road" },
                    Directory.GetDirectories(local).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.True(Directory.Exists(Path.Combine(local, "Harbour Wall (15)", "Drone")));
                // The existing Ring Road folder is matched to project 21, so r.txt is sent into
                // that project.
                Assert.Equal(new[] { "Field/r.txt" }, Paths(api, 21));
            }
        }

        [Fact]
        public void Offline_and_refused_key_end_the_pass()
        {
            using (Cloud c = new Cloud())
            {
                Settings s = c.SignedIn(Cloud.Pair(c.Folder("export", "a.txt"), 12, "Field", false));
                s.ApiKey = "unknown";
                s.Save();
                // A refused key ends the pass as NotSignedIn, and the reload after it shows the
                // saved key was cleared.
                Cloud.Run("--once");
                Assert.EndsWith("once: NotSignedIn sign in again", File.ReadAllLines(Settings.LogPath).Last());
                Assert.Equal("", Settings.Load().ApiKey);

                // With a closed port, the test expects a retry notice on the second-to-last log
                // line and Offline on the last.
                s.Server = Cloud.ClosedUrl();
                s.Save();
                Cloud.Run("--once");
                string[] log = File.ReadAllLines(Settings.LogPath);
                Assert.Contains("will retry in 30 s", log[log.Length - 2]);
                Assert.Contains("once: Offline", log.Last());
            }
        }
    }
}

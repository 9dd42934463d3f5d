/*
 * Saves Settings and State with every field set, reloads them and compares the JSON of both, then
 * corrupts the settings file to check that loading falls back to defaults. Comparing the
 * Json.Write output checks every serialized field in one step.
 */
using System.IO;
using Xunit;

namespace RENNERIO.Dump.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Settings_and_state_persist_across_runs()
        {
            using (Cloud c = new Cloud())
            {
                Settings s = new Settings();
                s.Server = "http://127.0.0.1:1";
                s.ApiKey = "k";
                s.UserName = "Field Crew";
                s.Source = "here";
                s.StartWithWindows = false;
                s.MaxMb = 7;
                s.RescanMinutes = 3;
                s.PullMinutes = 2;
                s.Pairs.Add(Cloud.Pair("/data/a", 12, "Office", true));
                Pair off = Cloud.Pair("/data/b", 0, Pair.WholeProject, false);
                off.Enabled = false;
                s.Pairs.Add(off);
                s.Save();
                Settings back = Settings.Load();
                Assert.Equal(Json.Write(s), Json.Write(back));

                State st = new State();
                Entry e = new Entry();
                e.Sha = "ab";
                e.Size = 5;
                // This tick count is larger than a double holds exactly (above 2^53), so it checks
                // that Mtime comes back as a long rather than rounded.
                e.Mtime = 638700000000000123;
                e.Version = 3;
                st.For(s.Pairs[0])["Field/a.txt"] = e;
                st.Save();
                Entry got = State.Load().For(s.Pairs[0])["Field/a.txt"];
                Assert.Equal(638700000000000123, got.Mtime);
                Assert.Equal(Json.Write(e), Json.Write(got));

                // Unreadable JSON makes Load return the same as a new Settings instead of
                // throwing.
                File.WriteAllText(Settings.SettingsPath, "not json {");
                Assert.Equal(Json.Write(new Settings()), Json.Write(Settings.Load()));
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share RENNERIO_DUMP_DIR and the static log, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENNERIO.Dump.Tests
{
    /// <summary>
    /// Test helper: a fresh RENNERIO_DUMP_DIR, and the cloud stand-in (stubs/cloud.py) on a free
    /// port with a fresh data folder.
    /// </summary>
    public sealed class Cloud : IDisposable
    {
        public const string Crew = "crew@example.com", Password = "survey";
        public readonly string Dir, Url;
        readonly Process stub;

        public Cloud()
        {
            Dir = Path.Combine(Path.GetTempPath(), "rdump-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("RENNERIO_DUMP_DIR", Path.Combine(Dir, "app"));
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "cloud.py"))) root = Path.GetDirectoryName(root);
            ProcessStartInfo si = new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "cloud.py")
                + "\" --port 0 --data \"" + Path.Combine(Dir, "cloud") + "\"");
            si.UseShellExecute = false;
            si.RedirectStandardOutput = si.RedirectStandardError = true;
            stub = Process.Start(si);
            stub.BeginErrorReadLine();
            string line = stub.StandardOutput.ReadLine();
            Url = line.Substring(line.IndexOf("http"));
        }

        public static string Exe { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RENNERIO.Dump.exe"); } }

        /// <summary>A new folder under this test's temporary folder, with the given files in it.</summary>
        public string Folder(string name, params string[] files)
        {
            string d = Path.Combine(Dir, name);
            Directory.CreateDirectory(d);
            foreach (string f in files)
            {
                string full = Path.Combine(d, f);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllText(full, "content of " + f);
            }
            return d;
        }

        /// <summary>Settings signed in as the seed's crew account, saved where the program reads them.</summary>
        public Settings SignedIn(params Pair[] pairs)
        {
            Settings s = new Settings();
            s.Server = Url;
            s.ApiKey = new Api(Url, "").Login(Crew, Password, "tests", out s.UserName);
            s.Pairs.AddRange(pairs);
            s.Save();
            return s;
        }

        public static Pair Pair(string local, int project, string cloudFolder, bool twoWay)
        {
            Pair p = new Pair();
            p.Local = local;
            p.Project = project;
            p.ProjectName = project == 0 ? "" : "Project " + project;
            p.CloudFolder = cloudFolder;
            p.TwoWay = twoWay;
            return p;
        }

        /// <summary>Runs the built program with the given arguments and waits for it to end.</summary>
        public static void Run(string args)
        {
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args);
            si.UseShellExecute = false;
            using (Process p = Process.Start(si))
                Assert.True(p.WaitForExit(120000), "the program did not end: " + args);
        }

        /// <summary>An address where nothing listens.</summary>
        public static string ClosedUrl()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port;
        }

        /// <summary>Waits up to a minute for a condition, handling window messages meanwhile.</summary>
        public static void Until(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddMinutes(1);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            Assert.True(done(), "timed out");
        }

        /// <summary>A private field of one of the program's forms.</summary>
        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public void Dispose()
        {
            try { stub.Kill(); } catch (Exception) { }
            Environment.SetEnvironmentVariable("RENNERIO_DUMP_DIR", null);
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}

/*
 * Starts the program in one of four modes chosen from the command line, after loading Settings and
 * State and building one Engine that every mode shares. --once runs a single sync pass, polling
 * every 200 ms until the engine is done, offline, in error or not signed in, then logs the result
 * and stops. --shot and --shotpair draw a form off-screen, save it as a PNG at the path that
 * follows the flag, and exit. Otherwise a named mutex allows only one running copy, and MainForm
 * runs with the --tray flag passed in.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace RENNERIO.Dump
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Flags are matched anywhere in args; --tray only matters in the normal interactive
            // mode.
            bool tray = false;
            bool once = false;
            foreach (string a in args)
            {
                if (a == "--tray") tray = true;
                if (a == "--once") once = true;
            }

            Settings settings = Settings.Load();
            State state = State.Load();
            Engine engine = new Engine(settings, state);

            if (once)
            {
                // one pass of everything, then exit
                Log.Write("once: start (" + settings.Pairs.Count + " folder(s))");
                engine.Start(true);
                engine.Kick();
                while (engine.Status != SyncStatus.NotSignedIn && !Done(engine)) Thread.Sleep(200);
                Log.Write("once: " + engine.Status + " " + engine.StatusText);
                engine.Stop();
                return;
            }

            // Stopping at length - 1 guarantees args[i + 1] exists; a trailing "--shot" with no
            // path is ignored and startup falls through to the next mode.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--shot")
                {
                    // renders the main window to a PNG and leaves
                    Application.EnableVisualStyles();
                    MainForm f = new MainForm(engine, false);
                    try
                    {
                        // Zero opacity and an off-screen spot keep the form invisible while Show
                        // still lays it out; the DoEvents calls and sleep let it paint before
                        // DrawToBitmap.
                        f.Opacity = 0;
                        f.ShowInTaskbar = false;
                        f.StartPosition = FormStartPosition.Manual;
                        f.Location = new System.Drawing.Point(-4000, -4000);
                        f.Show();
                        Application.DoEvents();
                        Thread.Sleep(800);
                        Application.DoEvents();
                        using (System.Drawing.Bitmap b = new System.Drawing.Bitmap(f.Width, f.Height))
                        {
                            f.DrawToBitmap(b, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                            b.Save(args[i + 1], System.Drawing.Imaging.ImageFormat.Png);
                        }
                        f.Quit();
                    }
                    finally { f.Dispose(); }
                    return;
                }
            }

            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--shotpair")
                {
                    // opens the Add folder dialog, ticks the AutoSync checkbox, renders it
                    Application.EnableVisualStyles();
                    PairForm f = new PairForm(settings, null);
                    try
                    {
                        f.Opacity = 0;
                        f.ShowInTaskbar = false;
                        f.StartPosition = FormStartPosition.Manual;
                        f.Location = new System.Drawing.Point(-4000, -4000);
                        f.Show();
                        Application.DoEvents();
                        Thread.Sleep(500);
                        Application.DoEvents();
                        // Only the form's direct child controls are searched, so a checkbox inside
                        // a panel would not be ticked.
                        foreach (Control c in f.Controls)
                        {
                            CheckBox cb = c as CheckBox;
                            if (cb != null && cb.Text.StartsWith("AutoSync")) cb.Checked = true;
                        }
                        Application.DoEvents();
                        using (System.Drawing.Bitmap b = new System.Drawing.Bitmap(f.Width, f.Height))
                        {
                            f.DrawToBitmap(b, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                            b.Save(args[i + 1], System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                    finally { f.Dispose(); }
                    return;
                }
            }

            bool first;
            // The mutex is requested with initial ownership; first is false when another process
            // already holds the name, and it stays held until Application.Run returns.
            using (Mutex one = new Mutex(true, "RENNERIO-Dump-single-instance", out first))
            {
                if (!first)
                {
                    MessageBox.Show("RENNERIO Dump is already running - look for the cloud icon by the clock.",
                        "RENNERIO Dump");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(engine, tray));
            }
        }

        /// <summary>
        /// Offline and Error count as finished, and so does Idle with nothing pending and the exact
        /// status text "up to date"; Idle with any other text keeps the loop waiting.
        /// </summary>
        private static bool Done(Engine e)
        {
            return e.Status == SyncStatus.Offline || e.Status == SyncStatus.Error
                || (e.Status == SyncStatus.Idle && e.Pending == 0 && e.StatusText == "up to date");
        }
    }
}

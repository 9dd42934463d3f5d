/*
 * Runs the main window and tray icon of the folder sync: an account box, a list of
 * local-folder-to-cloud pairs, a status line and a log view, all over a shared Engine. The
 * constructor builds the controls and the tray menu, scales them by K and subscribes to the log
 * and engine events. The Load handler then fills the view once, starts the engine and starts a
 * thread that reloads settings when another process signals a named event. Each pair or account
 * change updates engine.Settings, saves it, calls engine.ApplyPairs or a sync, and redraws through
 * FillPairs or FillAccount. Callbacks from other threads reach the controls only through
 * SafeInvoke, and a user close hides the window unless reallyClose was set by Quit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RENNERIO.Dump
{
    public class MainForm : Form
    {
        // the form is laid out at 96 dpi; everything (text, icons, dialogs)
        // is scaled together here so the window reads comfortably at 120%
        public const float K = 1.2f;
        /// <summary>
        /// Name of a system-wide named event; any process that opens and sets it makes the running
        /// window reload its settings from disk.
        /// </summary>
        public const string ReloadEvent = "RENNERIO-Dump-reload";
        readonly Engine engine;
        readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// One icon per SyncStatus, built once in the constructor, so OnStatus only swaps icons and
        /// never redraws them.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<SyncStatus, Icon> icons =
            new System.Collections.Generic.Dictionary<SyncStatus, Icon>();

        TextBox tbServer, tbEmail, tbPassword;
        Label lbAccount, lbStatus;
        Button btSign;
        ListView lv;
        Button btAdd, btEdit, btRemove, btSync, btPause, btOpen;
        ToolStripMenuItem trayPause;
        CheckBox cbStart;
        TextBox tbLog;
        /// <summary>
        /// While false, a close by the user only hides the window to the tray; Quit and the tray
        /// Quit item set it to let the close go through.
        /// </summary>
        bool reallyClose;
        /// <summary>
        /// Guards the Load handler so its one-time start-up runs only once.
        /// </summary>
        bool loaded;

        // image sizes, scaled
        internal static readonly int IconPx = (int)Math.Round(18f * K);

        public MainForm(Engine e, bool startInTray)
        {
            engine = e;
            Text = "RENNERIO Dump - survey cloud folder sync";
            Font = new System.Drawing.Font("Segoe UI", 9f * K);
            ClientSize = new System.Drawing.Size(760, 660);
            StartPosition = FormStartPosition.CenterScreen;
            // Set before the window exists: under Mono, changing it while the window is being
            // made (in Load, or the first Resize) hangs.
            ShowInTaskbar = !startInTray;
            BackColor = Icons.Paper;
            // The window gets its own Idle icon, separate from the one in the dictionary, so each
            // icon has a single owner.
            Icon = MakeIcon(SyncStatus.Idle);
            foreach (SyncStatus s in Enum.GetValues(typeof(SyncStatus)))
                icons[s] = MakeIcon(s);
            Build();
            BuildTray();
            // Runs after Build, so every bound given in 96-dpi units grows by 1.2; for example a
            // 114 x 30 button ends up about 137 x 36.
            Scale(new SizeF(K, K));      // grow the whole layout to match the larger font
            // Scale does not touch list column widths, so they are grown by hand: the 205-wide
            // folder column becomes 246.
            foreach (ColumnHeader ch in lv.Columns) ch.Width = (int)(ch.Width * K);
            // Set after Scale, so this minimum is taken in final pixels and is not multiplied
            // again.
            MinimumSize = new System.Drawing.Size(768, 624);

            // Log.Line is removed again in FormClosed so the log stops calling into a closed form.
            Log.Line += OnLog;
            engine.StatusChanged += OnStatus;
            // PairsChanged may come from another thread, so the list refill is marshalled onto the
            // UI thread.
            engine.PairsChanged += () => SafeInvoke(FillPairs);

            Load += (s, a) =>
            {
                // Mono raises Load again whenever the window is made anew (as a ShowInTaskbar
                // change does); the log, the engine and the listener start once.
                if (loaded) return;
                loaded = true;
                // The log tail is read from the file before the engine starts, so the engine's own
                // new lines are appended after it and not wiped by it.
                LoadLog();
                FillAccount();
                FillPairs();
                engine.Start(false);
                ListenForReload();
                // no autostart changes during a test run
                if (engine.Settings.StartWithWindows && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RENNERIO_DUMP_DIR")))
                    ApplyAutostart();
                // The window is minimised and hidden right after it is made; the tray icon,
                // already visible from BuildTray, is the only way back in.
                if (startInTray)
                {
                    WindowState = FormWindowState.Minimized;
                    ShowInTaskbar = false;
                    Hide();
                }
            };
            // Minimising goes to the tray instead of the taskbar; ShowWindow undoes both steps.
            Resize += (s, a) => { if (WindowState == FormWindowState.Minimized) { ShowInTaskbar = false; Hide(); } };
            FormClosing += (s, a) =>
            {
                // Only a user close without reallyClose is cancelled; other close reasons, such as
                // a Windows shutdown, go ahead.
                if (!reallyClose && a.CloseReason == CloseReason.UserClosing)
                {
                    a.Cancel = true;
                    // ShowInTaskbar first: under Mono, changing it makes the window anew, shown.
                    ShowInTaskbar = false;
                    Hide();
                    // The balloon asks for a 2000 ms timeout and tells the user how to really
                    // quit.
                    tray.ShowBalloonTip(2000, "RENNERIO Dump", "Still running here. Right-click the icon to quit.", ToolTipIcon.Info);
                }
            };
            // Clean-up on a real close: the log handler is detached, the tray icon is hidden so it
            // does not linger, and the engine is stopped.
            FormClosed += (s, a) => { Log.Line -= OnLog; tray.Visible = false; engine.Stop(); };
        }

        // designer helpers ----------------------------------------------

        static T Add<T>(Control parent, T c, int x, int y, int w, int h) where T : Control
        {
            // Bounds are given in 96-dpi units, and the constructor's Scale call grows them later;
            // the control is returned so calls can be chained.
            c.SetBounds(x, y, w, h);
            parent.Controls.Add(c);
            return c;
        }

        // Buttons get their icon drawn into a slightly wider image, which
        // leaves a little room between the icon and the text.
        internal static Button Img(Button b, Bitmap icon)
        {
            // The padded image is 7 px wider than the icon: a 22 px icon gives a 29 x 22 bitmap
            // with the icon at its left.
            Bitmap padded = new Bitmap(icon.Width + 7, icon.Height);
            using (Graphics g = Graphics.FromImage(padded))
            {
                g.Clear(Color.Transparent);
                g.DrawImageUnscaled(icon, 0, 0);
            }
            // The passed icon is disposed here, so callers hand over a fresh bitmap and must not
            // use it again.
            icon.Dispose();
            b.Image = padded;
            b.ImageAlign = ContentAlignment.MiddleLeft;
            b.TextImageRelation = TextImageRelation.ImageBeforeText;
            b.TextAlign = ContentAlignment.MiddleLeft;
            b.BackColor = Color.White;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Icons.Line;
            b.FlatAppearance.MouseOverBackColor = Icons.Tint;
            b.Padding = new Padding(4, 0, 2, 0);
            return b;
        }

        /// <summary>
        /// Draws the header by hand, sizing everything from the panel height: the logo at left, the
        /// title lines beside it and the gear chain at right.
        /// </summary>
        void PaintHeader(object sender, PaintEventArgs e)
        {
            Panel p = (Panel)sender;
            Graphics g = e.Graphics;
            int h = p.Height;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // mark
            int mark = (int)(h * 0.62);
            // For a 70 px header the mark is (int)(70 * 0.62) = 43 px and x = (70 - 43) / 2 = 13,
            // so the logo has equal top and left margins.
            int x = (h - mark) / 2;
            using (Bitmap m = Icons.Logo(mark)) g.DrawImage(m, x, x);
            using (System.Drawing.Font big = new System.Drawing.Font("Segoe UI Semibold", 13.5f * K))
            using (System.Drawing.Font small = new System.Drawing.Font("Segoe UI", 8.6f * K))
            using (SolidBrush ink = new SolidBrush(Icons.Ink))
            using (SolidBrush soft = new SolidBrush(Icons.Soft))
            {
                // The text starts 12 px to the right of the logo; the title sits near the top and
                // the subtitle in the lower half.
                int tx = x + mark + 12;
                g.DrawString("RENNERIO Dump", big, ink, tx, h * 0.10f);
                g.DrawString("Dump the collector. The office has it.", small, soft, tx + 2, h * 0.56f);
            }

            // the chain, right to left: collector - drone - scanner -> cloud
            int gl = (int)(h * 0.56);
            int gap = 9;
            // For a 70 px header the glyphs are 39 px and y = 15, which centres them vertically.
            int y = (h - gl) / 2;
            // The cloud's right edge keeps the same margin x from the panel's right edge as the
            // logo keeps on the left.
            int cx = p.Width - x - gl;
            using (Bitmap cloud = Icons.Cloud(gl, Icons.Blue)) g.DrawImage(cloud, cx, y);
            int arrow = (int)(gl * 0.6);
            // The arrow is 60% of a glyph and sits one gap to the left of the cloud, centred on
            // its own height.
            cx -= gap + arrow;
            using (Bitmap ar = Icons.Arrow(arrow)) g.DrawImage(ar, cx, (h - arrow) / 2);
            // Drawn in this order while moving left, so the collector ends up leftmost; each
            // bitmap is disposed right after it is drawn.
            Bitmap[] gear = { Icons.Scanner(gl), Icons.Drone(gl), Icons.Collector(gl) };
            foreach (Bitmap b in gear)
            {
                cx -= gap + gl;
                g.DrawImage(b, cx, y);
                b.Dispose();
            }

            // A one-pixel line along the bottom separates the header from the rest of the form.
            using (Pen line = new Pen(Icons.Line)) g.DrawLine(line, 0, h - 1, p.Width, h - 1);
        }

        void Build()
        {
            // header bar: logo, name and the cloud pipeline
            Panel header = Add(this, new Panel(), 0, 0, 760, 58);
            header.BackColor = Color.White;
            header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            header.Paint += PaintHeader;
            // The chain is laid out from the right edge, so any width change must repaint the
            // whole panel and not only the newly exposed strip.
            header.Resize += (s, a) => header.Invalidate();

            // Account
            GroupBox gAcc = Add(this, new GroupBox(), 12, 66, 736, 92);
            gAcc.Text = "Account";
            gAcc.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Add(gAcc, new Label(), 12, 26, 60, 22).Text = "Server";
            tbServer = Add(gAcc, new TextBox(), 76, 23, 330, 24);
            // The server box starts from the saved settings; the e-mail and password boxes always
            // start empty.
            tbServer.Text = engine.Settings.Server;
            lbAccount = Add(gAcc, new Label(), 420, 26, 300, 22);
            lbAccount.ForeColor = Icons.Soft;
            Add(gAcc, new Label(), 12, 58, 60, 22).Text = "E-mail";
            tbEmail = Add(gAcc, new TextBox(), 76, 55, 190, 24);
            Add(gAcc, new Label(), 276, 58, 70, 22).Text = "Password";
            tbPassword = Add(gAcc, new TextBox(), 346, 55, 150, 24);
            tbPassword.UseSystemPasswordChar = true;
            btSign = Img(Add(gAcc, new Button(), 508, 52, 104, 30), Icons.Key(IconPx));
            btSign.Text = "Sign in";
            btSign.Click += (s, a) => SignIn();
            Button btSite = Img(Add(gAcc, new Button(), 618, 52, 106, 30), Icons.Link(IconPx));
            btSite.Text = "Website";
            // Process.Start opens the server address with the system's default handler; a failure,
            // such as an empty address, is ignored.
            btSite.Click += (s, a) => { try { Process.Start(engine.Settings.Server); } catch (Exception) { } };
            // Enter in the password box signs in; SuppressKeyPress keeps the key from reaching the
            // text box.
            tbPassword.KeyDown += (s, k) => { if (k.KeyCode == Keys.Return) { k.SuppressKeyPress = true; SignIn(); } };

            // Pairs
            GroupBox gP = Add(this, new GroupBox(), 12, 166, 736, 262);
            gP.Text = "Folders that go to the cloud";
            gP.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lv = Add(gP, new ListView(), 12, 24, 588, 190);
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.HideSelection = false;
            // Single selection only; Selected, Edit, Remove and Open all act on the first selected
            // item.
            lv.MultiSelect = false;
            lv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lv.Columns.Add("Folder on this PC", 205);
            lv.Columns.Add("Project", 118);
            lv.Columns.Add("Cloud folder", 80);
            lv.Columns.Add("Mode", 68);
            lv.Columns.Add("Status", 110);
            lv.ShowItemToolTips = true;
            ImageList il = new ImageList();
            il.ColorDepth = ColorDepth.Depth32Bit;
            il.ImageSize = new Size(IconPx, IconPx);
            // The order of these images fixes the indices FillPairs uses: 0 up only, 1 both ways,
            // 2 disabled.
            il.Images.Add(Icons.Upload(IconPx));
            il.Images.Add(Icons.Sync(IconPx));
            il.Images.Add(Icons.Pause(IconPx));
            lv.SmallImageList = il;
            lv.DoubleClick += (s, a) => EditPair();

            btAdd = Img(Add(gP, new Button(), 610, 24, 114, 30), Icons.FolderPlus(IconPx));
            btAdd.Text = "Add folder...";
            btAdd.Click += (s, a) => AddPair();
            btAdd.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btEdit = Img(Add(gP, new Button(), 610, 58, 114, 30), Icons.Pencil(IconPx));
            btEdit.Text = "Edit...";
            btEdit.Click += (s, a) => EditPair();
            btEdit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btRemove = Img(Add(gP, new Button(), 610, 92, 114, 30), Icons.Cross(IconPx));
            btRemove.Text = "Remove";
            btRemove.Click += (s, a) => RemovePair();
            btRemove.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btOpen = Img(Add(gP, new Button(), 610, 126, 114, 30), Icons.Folder(IconPx));
            btOpen.Text = "Open folder";
            // The path is quoted so folders with spaces open correctly; nothing happens when no
            // pair is selected or the folder is missing.
            btOpen.Click += (s, a) => { Pair p = Selected(); if (p != null && Directory.Exists(p.Local)) Process.Start("explorer.exe", "\"" + p.Local + "\""); };
            btOpen.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btSync = Img(Add(gP, new Button(), 610, 184, 114, 30), Icons.Sync(IconPx));
            btSync.Text = "Sync now";
            btSync.Click += (s, a) => engine.SyncNow();
            btSync.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            cbStart = Add(gP, new CheckBox(), 12, 226, 200, 24);
            cbStart.Text = "Start with Windows";
            // The box is set before its handler is attached, so this first assignment neither
            // saves settings nor touches the registry.
            cbStart.Checked = engine.Settings.StartWithWindows;
            cbStart.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Each toggle saves settings and writes or deletes the Run entry right away.
            cbStart.CheckedChanged += (s, a) =>
            {
                engine.Settings.StartWithWindows = cbStart.Checked;
                SaveSettings();
                ApplyAutostart();
            };
            btPause = Img(Add(gP, new Button(), 610, 222, 114, 30), Icons.Pause(IconPx));
            btPause.Text = "Pause";
            btPause.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btPause.Click += (s, a) =>
            {
                // The button and the tray menu each flip the same engine flag; ShowPause keeps
                // both in step.
                engine.Paused = !engine.Paused;
                ShowPause();
            };
            // The status label is filled by OnStatus, which also picks its colour.
            lbStatus = Add(gP, new Label(), 220, 229, 380, 22);
            lbStatus.ForeColor = Icons.Soft;
            lbStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            // Log
            Label lLog = Add(this, new Label(), 12, 436, 200, 20);
            lLog.Text = "What happened";
            lLog.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            tbLog = Add(this, new TextBox(), 12, 458, 736, 190);
            tbLog.Multiline = true;
            tbLog.ReadOnly = true;
            tbLog.ScrollBars = ScrollBars.Vertical;
            // The log uses a monospaced font so that log columns line up.
            tbLog.Font = new System.Drawing.Font("Consolas", 8.28f * K);
            tbLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tbLog.BackColor = Color.White;
        }

        /// <summary>
        /// Relabels the pause button and the tray item from engine.Paused, so both show the same
        /// state whichever one was clicked.
        /// </summary>
        void ShowPause()
        {
            btPause.Text = engine.Paused ? "Resume" : "Pause";
            // Img replaces the button image each time, so the old padded image is not reused
            // between Pause and Resume; the replaced images are disposed.
            using (btPause.Image) Img(btPause, engine.Paused ? Icons.Play(IconPx) : Icons.Pause(IconPx));
            trayPause.Text = btPause.Text;
            // The using block holds the old tray image, the new one is assigned inside it, and the
            // old one is disposed when the block ends.
            using (trayPause.Image) trayPause.Image = engine.Paused ? Icons.Play(20) : Icons.Pause(20);
        }

        // tray ----------------------------------------------------------

        void BuildTray()
        {
            tray.Icon = icons[SyncStatus.Idle];
            tray.Text = "RENNERIO Dump";
            // The tray icon is visible at once, before the window is ever shown, which
            // start-in-tray relies on.
            tray.Visible = true;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open RENNERIO Dump", Icons.Logo(20), (s, a) => ShowWindow());
            menu.Items.Add("Sync now", Icons.Sync(20), (s, a) => engine.SyncNow());
            // Kept in a field so that ShowPause can relabel it.
            trayPause = new ToolStripMenuItem("Pause", Icons.Pause(20));
            trayPause.Click += (s, a) =>
            {
                engine.Paused = !engine.Paused;
                ShowPause();
            };
            menu.Items.Add(trayPause);
            menu.Items.Add("Open the cloud in the browser", Icons.Link(20), (s, a) => { try { Process.Start(engine.Settings.Server); } catch (Exception) { } });
            menu.Items.Add(new ToolStripSeparator());
            // Sets reallyClose so FormClosing lets the close through and FormClosed stops the
            // engine.
            menu.Items.Add("Quit", Icons.Cross(20), (s, a) => { reallyClose = true; Close(); });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, a) => ShowWindow();
        }

        /// <summary>
        /// Starts a background thread that turns each signal of the named reload event into a
        /// settings reload on the UI thread.
        /// </summary>
        void ListenForReload()
        {
            Thread listener = new Thread(() =>
            {
                try
                {
                    // The event is created or opened by name and resets itself: one Set wakes one
                    // wait, and several Sets made before the wake give a single reload.
                    using (EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.AutoReset, ReloadEvent))
                    {
                        // The 2-second timeout makes the loop re-check IsDisposed at least that
                        // often, even when no signal comes.
                        while (!IsDisposed)
                        {
                            if (ev.WaitOne(2000))
                                SafeInvoke(delegate
                                {
                                    // Only the server, key, user name and pairs are copied into
                                    // the existing Settings object; fields such as
                                    // StartWithWindows keep their in-memory values.
                                    Settings fresh = Settings.Load();
                                    engine.Settings.Server = fresh.Server;
                                    engine.Settings.ApiKey = fresh.ApiKey;
                                    engine.Settings.UserName = fresh.UserName;
                                    engine.Settings.Pairs = fresh.Pairs;
                                    tbServer.Text = fresh.Server;
                                    // The pairs are applied to the engine before the view is
                                    // refilled and a sync is started, so the sync sees the new
                                    // pairs.
                                    engine.ApplyPairs();
                                    FillAccount();
                                    FillPairs();
                                    engine.SyncNow();
                                    Log.Write("settings changed from outside (" + fresh.Pairs.Count + " folder(s)) - syncing");
                                });
                        }
                    }
                }
                catch (Exception) { }
            });
            // A background thread does not keep the process alive after the form closes.
            listener.IsBackground = true;
            listener.Name = "RENNERIO Dump reload";
            listener.Start();
        }

        /// <summary>
        /// Brings the window back from the tray, the reverse of the hide in Resize and FormClosing.
        /// </summary>
        void ShowWindow()
        {
            Show();
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Lets other code close the application for real, the same way the tray Quit item does.
        /// </summary>
        public void Quit() { reallyClose = true; Close(); }

        void SafeInvoke(Action a)
        {
            if (IsDisposed) return;
            // BeginInvoke posts the call without waiting, so engine and log threads never block on
            // the UI; a post that fails because the handle is gone is dropped.
            if (InvokeRequired) { try { BeginInvoke(a); } catch (Exception) { } }
            else a();
        }

        // account ------------------------------------------------------

        void FillAccount()
        {
            // An empty ApiKey means signed out; the server, e-mail and password boxes can be
            // edited only in that state.
            lbAccount.Text = engine.Settings.ApiKey != "" ? "Signed in as " + engine.Settings.UserName : "Not signed in";
            btSign.Text = engine.Settings.ApiKey != "" ? "Sign out" : "Sign in";
            tbEmail.Enabled = tbPassword.Enabled = tbServer.Enabled = (engine.Settings.ApiKey == "");
        }

        /// <summary>
        /// Works as a toggle: with a key present it signs out, otherwise it logs in with the typed
        /// values.
        /// </summary>
        void SignIn()
        {
            if (engine.Settings.ApiKey != "")
            {
                engine.Settings.ApiKey = "";
                engine.Settings.UserName = "";
                SaveSettings();
                FillAccount();
                // After the key is cleared, Kick lets the engine notice the sign-out.
                engine.Kick();
                Log.Write("signed out");
                return;
            }
            string server = tbServer.Text.Trim().TrimEnd('/');
            if (server == "") { MessageBox.Show("Give the server address, e.g. https://cloud.example", "RENNERIO Dump"); return; }
            if (!server.StartsWith("http")) server = "https://" + server;
            if (tbEmail.Text.Trim() == "" || tbPassword.Text == "") { MessageBox.Show("E-mail and password, please.", "RENNERIO Dump"); return; }
            // The login call runs on the UI thread, so the wait cursor shows and the button is
            // disabled until it returns.
            UseWaitCursor = true;
            btSign.Enabled = false;
            try
            {
                Api api = new Api(server, "");
                string name;
                // The login is labelled with this machine's name, and the user name comes back
                // through the out parameter.
                string key = api.Login(tbEmail.Text.Trim(), tbPassword.Text, "RENNERIO Dump on " + Environment.MachineName, out name);
                // Settings change only after Login returns; if it throws, the old values stay and
                // only the error message is shown.
                engine.Settings.Server = server;
                engine.Settings.ApiKey = key;
                engine.Settings.UserName = name;
                SaveSettings();
                // The password is cleared only on success, so after a failed attempt it can be
                // retried without retyping.
                tbPassword.Text = "";
                FillAccount();
                engine.SyncNow();
                Log.Write("signed in as " + name + " at " + server);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RENNERIO Dump - sign in");
            }
            finally
            {
                UseWaitCursor = false;
                btSign.Enabled = true;
            }
        }

        /// <summary>
        /// A failed save is logged, not thrown, so callers carry on with the settings held in
        /// memory.
        /// </summary>
        void SaveSettings()
        {
            try { engine.Settings.Save(); }
            catch (Exception ex) { Log.Write("cannot save settings: " + ex.Message); }
        }

        void ApplyAutostart()
        {
            try
            {
                // Uses the per-user Run key; the entry is the quoted executable path plus --tray,
                // and DeleteValue with false does not throw when the value is absent.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (engine.Settings.StartWithWindows)
                        rk.SetValue("RENNERIO Dump", "\"" + Application.ExecutablePath + "\" --tray");
                    else
                        rk.DeleteValue("RENNERIO Dump", false);
                }
            }
            catch (Exception ex) { Log.Write("start with Windows: " + ex.Message); }
        }

        // pairs --------------------------------------------------------

        Pair Selected()
        {
            // Each list item's Tag holds its Pair, so the selection maps straight back to the
            // settings entry.
            return lv.SelectedItems.Count > 0 ? (Pair)lv.SelectedItems[0].Tag : null;
        }

        void FillPairs()
        {
            // The list is rebuilt from scratch; the selected pair is found again by Key, because
            // EditPair replaces the Pair object itself.
            Pair sel = Selected();
            lv.BeginUpdate();
            lv.Items.Clear();
            foreach (Pair p in engine.Settings.Pairs)
            {
                string status;
                // Locked because the engine shares this dictionary; a pair with no entry gets a
                // null status and an empty Status column.
                lock (engine.PairStatus) engine.PairStatus.TryGetValue(p.Key, out status);
                // A disabled pair always shows "off", whatever the engine last reported for it.
                if (!p.Enabled) status = "off";
                ListViewItem it = new ListViewItem(new string[] {
                    p.Local, p.ProjectLabel, p.FolderLabel, p.TwoWay ? "both ways" : "up only", status ?? ""
                });
                // Picks the glyph: disabled pairs get 2, two-way pairs 1 and upload-only pairs 0.
                it.ImageIndex = !p.Enabled ? 2 : (p.TwoWay ? 1 : 0);
                it.Tag = p;
                it.ToolTipText = p.ToString() + (status != null ? "  (" + status + ")" : "");
                if (sel != null && sel.Key == p.Key) it.Selected = true;
                lv.Items.Add(it);
            }
            lv.EndUpdate();
        }

        void AddPair()
        {
            // Adding a pair is refused while signed out.
            if (engine.Settings.ApiKey == "") { MessageBox.Show("Sign in first.", "RENNERIO Dump"); return; }
            using (PairForm f = new PairForm(engine.Settings, null))
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    engine.Settings.Pairs.Add(f.Result);
                    SaveSettings();
                    engine.ApplyPairs();
                    FillPairs();
                    Log.Write("watching " + f.Result);
                }
        }

        void EditPair()
        {
            Pair p = Selected();
            if (p == null) return;
            using (PairForm f = new PairForm(engine.Settings, p))
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // The edited pair is swapped in at the same index, so the list order stays the
                    // same.
                    int i = engine.Settings.Pairs.IndexOf(p);
                    engine.Settings.Pairs[i] = f.Result;
                    SaveSettings();
                    engine.ApplyPairs();
                    FillPairs();
                }
        }

        void RemovePair()
        {
            Pair p = Selected();
            if (p == null) return;
            if (MessageBox.Show("Stop watching " + p.Local + "?\n\nNothing is deleted, here or in the cloud.",
                "RENNERIO Dump", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            // Removes only the settings entry; no files are touched, as the prompt says.
            engine.Settings.Pairs.Remove(p);
            SaveSettings();
            engine.ApplyPairs();
            FillPairs();
        }

        // events from the engine ------------------------------------------

        void OnStatus(SyncStatus s, string text)
        {
            SafeInvoke(delegate
            {
                Icon ic;
                // Every SyncStatus value gets an icon in the constructor; the lookup leaves the
                // icon unchanged for any value that has none.
                if (icons.TryGetValue(s, out ic))
                {
                    tray.Icon = ic;
                    Icon = ic;
                }
                string tip = "RENNERIO Dump - " + text;
                // NotifyIcon rejects text longer than 63 characters, so the tip is cut: a
                // 70-character tip keeps its first 63.
                tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
                lbStatus.Text = text;
                // Error and NotSignedIn show in red, Offline in orange and every other status in
                // grey.
                lbStatus.ForeColor = s == SyncStatus.Error || s == SyncStatus.NotSignedIn ? Color.Firebrick
                    : s == SyncStatus.Offline ? Color.DarkOrange : Color.DimGray;
                // When the engine reports not signed in and the key is empty, the account box is
                // refreshed back to its sign-in state.
                if (s == SyncStatus.NotSignedIn && engine.Settings.ApiKey == "") FillAccount();
            });
        }

        void OnLog(string line)
        {
            SafeInvoke(delegate
            {
                // Trimming: once the box passes 400 lines, lines from index 200 on are kept, so a
                // 401-line box drops to 201 lines before the append.
                if (tbLog.Lines.Length > 400)
                    tbLog.Text = string.Join(Environment.NewLine, tbLog.Lines, 200, tbLog.Lines.Length - 200);
                tbLog.AppendText(line + Environment.NewLine);
            });
        }

        void LoadLog()
        {
            try
            {
                if (!File.Exists(Settings.LogPath)) return;
                string[] all = File.ReadAllLines(Settings.LogPath);
                // Shows at most the last 200 lines: a 150-line file starts at 0, a 1000-line file
                // at 800.
                int from = Math.Max(0, all.Length - 200);
                tbLog.Text = string.Join(Environment.NewLine, all, from, all.Length - from) + Environment.NewLine;
                // The caret moves to the end and the box scrolls there, so the newest lines are in
                // view.
                tbLog.SelectionStart = tbLog.TextLength;
                tbLog.ScrollToCaret();
            }
            catch (Exception) { }
        }

        // the tray icon, drawn rather than imported ----------------------

        public static Icon MakeIcon(SyncStatus s)
        {
            // One colour per status; the last colour covers every status not named before it, such
            // as Error and NotSignedIn.
            Color c = s == SyncStatus.Idle ? Color.FromArgb(0x1E, 0x5A, 0x78)
                : s == SyncStatus.Syncing ? Color.FromArgb(0xB6, 0x50, 0x1E)
                : s == SyncStatus.Paused ? Color.FromArgb(0x78, 0x78, 0x78)
                : s == SyncStatus.Offline ? Color.FromArgb(0x96, 0x96, 0x96)
                : Color.FromArgb(0xBE, 0x28, 0x28);
            using (Bitmap b = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    using (System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        // The cloud is three circles joined by a base rectangle on a 32 x 32 grid,
                        // filled as one path.
                        gp.AddEllipse(3, 14, 12, 12);
                        gp.AddEllipse(9, 7, 14, 14);
                        gp.AddEllipse(17, 13, 12, 12);
                        gp.AddRectangle(new Rectangle(8, 18, 18, 8));
                        using (SolidBrush br = new SolidBrush(c)) g.FillPath(br, gp);
                    }
                    using (Pen p = new Pen(Color.White, 3f))
                    {
                        p.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        // White glyph on the cloud: Idle gets a tick, Paused two bars, and every
                        // other status an upward arrow.
                        if (s == SyncStatus.Idle)
                            g.DrawLines(p, new PointF[] { new Point(11, 18), new Point(15, 22), new Point(22, 13) });
                        else if (s == SyncStatus.Paused)
                        {
                            g.DrawLine(p, 13, 13, 13, 23);
                            g.DrawLine(p, 19, 13, 19, 23);
                        }
                        else
                        {
                            g.DrawLine(p, 16, 24, 16, 12);
                            g.DrawLines(p, new PointF[] { new Point(11, 17), new Point(16, 12), new Point(21, 17) });
                        }
                    }
                }
                // GetHicon makes a separate icon handle from the bitmap, so the bitmap can be
                // disposed when the using block ends.
                return Icon.FromHandle(b.GetHicon());
            }
        }
    }
}

/*
 * Drives the program's forms in this process under Mono on X11. Private controls are reached by
 * reflection through Cloud.Field, buttons and menu items are clicked with PerformClick, and the
 * results are read back from the controls, the saved Settings, the registry or the X server. Shown
 * builds a main window from whatever Settings and State are saved, so a test saves what it needs
 * before calling it. Most tests close the window with Quit inside their using block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RENNERIO.Dump.Tests
{
    public class FormTests
    {
        static MainForm Shown()
        {
            MainForm f = new MainForm(new Engine(Settings.Load(), State.Load()), false);
            f.Show();
            // DoEvents lets the form handle its pending show messages before the test touches its
            // controls.
            Application.DoEvents();
            return f;
        }

        // Xlib's XWindowAttributes; pointers and longs as IntPtr.
        struct XWindowAttributes
        {
            /// <summary>
            /// The fields must stay in the order and width Xlib declares, because the native call
            /// fills the struct by position, and any missing or reordered field shifts map_state.
            /// </summary>
            public int x, y, width, height, border_width, depth;
            public IntPtr visual, root;
            public int c_class, bit_gravity, win_gravity, backing_store;
            public IntPtr backing_planes, backing_pixel;
            public int save_under;
            public IntPtr colormap;
            public int map_installed, map_state;
            public IntPtr all_event_masks, your_event_mask, do_not_propagate_mask;
            public int override_redirect;
            public IntPtr screen;
        }

        /// <summary>
        /// The library is loaded by file name, so these checks need an X11 system.
        /// </summary>
        [DllImport("libX11.so.6")]
        static extern int XGetWindowAttributes(IntPtr display, IntPtr window, out XWindowAttributes attributes);

        /// <summary>Asks the X server, on Mono's own connection, whether the form's window is on screen.</summary>
        static bool OnScreen(Form f)
        {
            // Pending messages are handled first, so any map or unmap request has been sent before
            // the X server is asked.
            Application.DoEvents();
            // The display handle is read from a private static field found by reflection in the
            // Forms assembly.
            IntPtr display = (IntPtr)typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11")
                .GetField("DisplayHandle", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            XWindowAttributes a;
            // A zero return means the call failed, so the test stops here instead of reading an
            // unfilled struct.
            Assert.NotEqual(0, XGetWindowAttributes(display, f.Handle, out a));
            return a.map_state == 2; // IsViewable
        }

        [Fact]
        public void Sign_in_and_out_from_the_main_window()
        {
            using (Cloud c = new Cloud())
            using (MainForm f = Shown())
            {
                // The sign-in fields are filled directly and the button is clicked, and the second
                // click on the same button signs out.
                Cloud.Field<TextBox>(f, "tbServer").Text = c.Url;
                Cloud.Field<TextBox>(f, "tbEmail").Text = Cloud.Crew;
                Cloud.Field<TextBox>(f, "tbPassword").Text = Cloud.Password;
                Button sign = Cloud.Field<Button>(f, "btSign");
                sign.PerformClick();
                // The key and the name are read from a fresh Settings.Load, so the click must have
                // saved them to disk, not only changed the window.
                Assert.NotEqual("", Settings.Load().ApiKey);
                Assert.Equal("Field Crew", Settings.Load().UserName);
                Assert.Equal("Signed in as Field Crew", Cloud.Field<Label>(f, "lbAccount").Text);
                // Once signed in, the engine runs a pass, and the status label reaching "up to
                // date" shows that the window follows the engine.
                Cloud.Until(() => Cloud.Field<Label>(f, "lbStatus").Text == "up to date");

                sign.PerformClick();
                Assert.Equal("", Settings.Load().ApiKey);
                Assert.Equal("Not signed in", Cloud.Field<Label>(f, "lbAccount").Text);
                f.Quit();
            }
        }

        [Fact]
        public void Tray_start_open_close_to_tray_and_quit()
        {
            using (Cloud c = new Cloud())
            using (MainForm f = new MainForm(new Engine(Settings.Load(), State.Load()), true))
            {
                // With true as the second argument the window starts in the tray, so it stays
                // hidden after Show.
                f.Show();
                Application.DoEvents();
                Assert.False(f.Visible);
                ToolStripItemCollection menu = Cloud.Field<NotifyIcon>(f, "tray").ContextMenuStrip.Items;
                // The first tray menu item opens the window, which must then be in the taskbar and
                // mapped on the X server.
                menu[0].PerformClick();
                Assert.True(f.Visible);
                Assert.True(f.ShowInTaskbar);
                Assert.True(OnScreen(f));
                // Closing only hides the window: it is unmapped but not disposed, and the Quit
                // item is what disposes it.
                f.Close();
                Assert.False(f.Visible);
                Assert.False(OnScreen(f));
                Assert.False(f.IsDisposed);
                menu.Cast<ToolStripItem>().Single(i => i.Text == "Quit").PerformClick();
                Assert.True(f.IsDisposed);
            }
        }

        [Fact]
        public void Pause_button_and_tray_item_stay_in_step()
        {
            using (Cloud c = new Cloud())
            using (MainForm f = Shown())
            {
                // The button and the tray item share one paused state, so clicking either one
                // changes both labels.
                Button button = Cloud.Field<Button>(f, "btPause");
                ToolStripMenuItem item = Cloud.Field<NotifyIcon>(f, "tray").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Pause");
                button.PerformClick();
                Assert.Equal("Resume", item.Text);
                item.PerformClick();
                Assert.Equal("Pause", button.Text);
                Assert.Equal("Pause", item.Text);
                // After resuming with no account, the status is expected to settle on "not signed
                // in".
                Cloud.Until(() => Cloud.Field<Label>(f, "lbStatus").Text == "not signed in");
                f.Quit();
            }
        }

        [Fact]
        public void Add_folder_dialog_lists_projects_and_gives_the_pair()
        {
            using (Cloud c = new Cloud())
            {
                string local = c.Folder("export");
                // SignedIn with no pairs saves an account so the dialog can list projects, and
                // null is passed as the second argument.
                using (PairForm f = new PairForm(c.SignedIn(), null))
                {
                    f.Show();
                    Application.DoEvents();
                    ComboBox projects = Cloud.Field<ComboBox>(f, "cbProject");
                    // Each project item shows its name and then a bracketed field after two
                    // spaces, and the last item is the all-projects choice.
                    Assert.Equal(new[] { "Harbour Wall  (Port Authority)", "Harbour Wall  (Town Council)", "Ring Road  (County Roads)",
                        "(All my projects - each in its own folder)" }, projects.Items.Cast<object>().Select(o => o.ToString()));
                    // Index 1 is expected to be project 15, and selecting it fills the folder
                    // list.
                    projects.SelectedIndex = 1;
                    ComboBox folders = Cloud.Field<ComboBox>(f, "cbFolder");
                    Assert.Equal(new[] { "Field", "Office", "Deliverables", "Drone" }, folders.Items.Cast<string>());

                    // The local path is given with a trailing separator, and Result.Local is
                    // expected without it.
                    Cloud.Field<TextBox>(f, "tbLocal").Text = local + Path.DirectorySeparatorChar;
                    // Office is set as typed text rather than by index, so the dialog has to read
                    // the text.
                    folders.Text = "Office";
                    Cloud.Field<Button>(f, "btOk").PerformClick();
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                    Assert.Equal(local, f.Result.Local);
                    Assert.Equal(15, f.Result.Project);
                    Assert.Equal("Office", f.Result.CloudFolder);
                }
            }
        }

        [Fact]
        public void Start_with_Windows_writes_and_removes_the_Run_value()
        {
            // Registry.GetValue takes the full path under HKEY_CURRENT_USER and returns the
            // default given, null here, when the value is missing.
            const string run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
            // Windows always has the Run key; Mono's registry starts empty.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Dispose();
            using (Cloud c = new Cloud())
            using (MainForm f = Shown())
            {
                CheckBox start = Cloud.Field<CheckBox>(f, "cbStart");
                // Unchecking first leaves no Run value, and checking then has to write the quoted
                // program path followed by --tray.
                start.Checked = false;
                Assert.Null(Registry.GetValue(run, "RENNERIO Dump", null));
                start.Checked = true;
                Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", Registry.GetValue(run, "RENNERIO Dump", null));
                start.Checked = false;
                // Unchecking is also saved in Settings, not only removed from the registry.
                Assert.False(Settings.Load().StartWithWindows);
                f.Quit();
            }
        }

        [Fact]
        public void What_happened_shows_the_log_tail_then_new_lines()
        {
            using (Cloud c = new Cloud())
            {
                Directory.CreateDirectory(Settings.Dir);
                File.WriteAllLines(Settings.LogPath, Enumerable.Range(0, 250).Select(i => "line " + i));
                using (MainForm f = Shown())
                {
                    TextBox log = Cloud.Field<TextBox>(f, "tbLog");
                    Assert.Equal("line 50", log.Lines[0]);
                    // A line written after the window opened must appear too, so the window keeps
                    // following the log file instead of reading it once.
                    Log.Write("something new");
                    Cloud.Until(() => log.Text.Contains("something new"));
                    f.Quit();
                }
            }
        }

        [Fact]
        public void Settings_changed_from_outside_are_reloaded()
        {
            // The named event is opened under MainForm.ReloadEvent before the window is made, so
            // the test and the window share it.
            using (Cloud c = new Cloud())
            using (EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.AutoReset, MainForm.ReloadEvent))
            using (MainForm f = Shown())
            {
                // The settings change from outside the window: they are saved to disk and then
                // signalled through the named event.
                c.SignedIn(Cloud.Pair(c.Folder("export"), 12, "Field", false));
                // Set again until taken: a closed window's listener may still be waiting for it.
                Cloud.Until(() => ev.Set() && Cloud.Field<ListView>(f, "lv").Items.Count == 1);
                // The reload picks up the account name as well as the pairs.
                Assert.Equal("Signed in as Field Crew", Cloud.Field<Label>(f, "lbAccount").Text);
                f.Quit();
            }
        }
    }
}

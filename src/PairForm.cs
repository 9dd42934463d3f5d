/*
 * Builds one Pair from the user's choice of local folder, cloud project and cloud folder, either
 * for a new pair or to edit an existing one. The constructor lays out the controls with Add and
 * copies an edited pair's values into them. On Load it fetches the project list from the server,
 * reselects the edited pair's project and calls Sync. Changing the project reloads its folder
 * names and reruns Sync, which keeps the checkboxes and note text in step with the "all projects"
 * entry. Result stays null unless Ok passes every check, and only then is DialogResult set to OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RENNERIO.Dump
{
    /// <summary>Add or edit one folder pair.</summary>
    public class PairForm : Form
    {
        private readonly Settings settings;
        /// <summary>
        /// A single shared sentinel with Id 0, appended after the server's projects; Sync compares
        /// the selection to it by reference, and Id 0 is what Pair.AllProjects treats as "all
        /// projects".
        /// </summary>
        private static readonly Project All = MakeAll();
        public Pair Result;
        private static Project MakeAll()
        {
            Project p = new Project();
            p.Id = 0;
            p.Name = "(All my projects - each in its own folder)";
            return p;
        }

        private TextBox tbLocal;
        private ComboBox cbProject, cbFolder;
        private CheckBox cbWhole, cbTwoWay, cbEnabled;
        private Button btOk;
        private Label lbNote;

        /// <summary>
        /// Sets the bounds, adds the control to the parent and returns the same control typed as T,
        /// so the caller can keep configuring it in one expression, as with the Label texts below.
        /// </summary>
        private static T Add<T>(Control parent, T c, int x, int y, int w, int h) where T : Control
        {
            c.SetBounds(x, y, w, h);
            parent.Controls.Add(c);
            return c;
        }

        public PairForm(Settings s, Pair edit)
        {
            settings = s;
            Text = edit == null ? "Add a folder" : "Edit folder";
            Font = new Font("Segoe UI", 10.8f);
            ClientSize = new Size(560, 318);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Icons.Paper;

            Add(this, new Label(), 14, 18, 110, 22).Text = "Folder on this PC";
            tbLocal = Add(this, new TextBox(), 130, 15, 310, 24);
            var bBrowse = MainForm.Img(Add(this, new Button(), 448, 12, 98, 30), Icons.Folder(MainForm.IconPx));
            bBrowse.Text = "Browse...";
            bBrowse.Click += delegate { Browse(); };

            Add(this, new Label(), 14, 56, 110, 22).Text = "Cloud project";
            cbProject = Add(this, new ComboBox(), 130, 53, 310, 24);
            cbProject.DropDownStyle = ComboBoxStyle.DropDownList;
            var bRefresh = MainForm.Img(Add(this, new Button(), 448, 50, 98, 30), Icons.Sync(MainForm.IconPx));
            bRefresh.Text = "Refresh";
            bRefresh.Click += delegate { LoadProjects(); };
            // Folders are reloaded before Sync so the folder box already holds the new project's
            // names when Sync enables or disables it.
            cbProject.SelectedIndexChanged += delegate { LoadFolders(); Sync(); };

            cbWhole = Add(this, new CheckBox(), 130, 86, 400, 22);
            cbWhole.Text = "AutoSync the whole project: Field, Office, Deliverables, all sub-folders";
            // Ticking "whole project" forces two-way on; unticking leaves two-way as it was.
            cbWhole.CheckedChanged += delegate { if (cbWhole.Checked) cbTwoWay.Checked = true; Sync(); };
            Add(this, new Label(), 14, 118, 110, 22).Text = "Cloud folder";
            cbFolder = Add(this, new ComboBox(), 130, 115, 200, 24);
            cbFolder.Items.AddRange(new object[] { "Field", "Office", "Deliverables" });
            // The box keeps the default editable style, so a name not in the list can be typed; Ok
            // validates it.
            cbFolder.Text = "Field";

            cbTwoWay = Add(this, new CheckBox(), 130, 150, 400, 22);
            cbTwoWay.Text = "Both ways: also bring down what others put in the cloud";
            cbEnabled = Add(this, new CheckBox(), 130, 174, 200, 22);
            cbEnabled.Text = "Active"; cbEnabled.Checked = true;
            lbNote = Add(this, new Label(), 130, 202, 396, 66);
            lbNote.ForeColor = Color.DimGray;

            btOk = MainForm.Img(Add(this, new Button(), 350, 276, 94, 30), Icons.Check(MainForm.IconPx));
            btOk.Text = "OK";
            btOk.Click += delegate { Ok(); };
            var bCancel = MainForm.Img(Add(this, new Button(), 450, 276, 96, 30), Icons.Cross(MainForm.IconPx));
            bCancel.Text = "Cancel"; bCancel.DialogResult = DialogResult.Cancel;
            AcceptButton = btOk; CancelButton = bCancel;
            // Runs after every control is added, so all the pixel bounds above grow by the same
            // factor MainForm.K.
            Scale(new SizeF(MainForm.K, MainForm.K));

            if (edit != null)
            {
                tbLocal.Text = edit.Local;
                cbWhole.Checked = edit.Whole;
                // A whole-project pair stores "*" as its folder, so that is not copied into the
                // box, which keeps "Field".
                if (!edit.Whole) cbFolder.Text = edit.CloudFolder;
                cbTwoWay.Checked = edit.TwoWay;
                cbEnabled.Checked = edit.Enabled;
            }

            // Projects are fetched when the form loads, not in the constructor, and Select runs
            // after LoadProjects because it searches the freshly filled list; a pair with Project
            // 0 matches All.
            Load += delegate
            {
                LoadProjects();
                if (edit != null) Select(edit.Project);
                Sync();
            };
        }

        private void Sync()
        {
            bool all = cbProject.SelectedItem == All;
            // Picking All forces "whole" on, and setting Checked raises CheckedChanged, which
            // turns two-way on and calls Sync again, so this call returns and the nested call
            // finishes the work.
            if (all && !cbWhole.Checked) { cbWhole.Checked = true; return; }
            cbWhole.Enabled = !all;
            cbFolder.Enabled = !cbWhole.Checked;
            if (all)
                lbNote.Text = "Every project you are a member of gets its own folder here, with Field, Office and "
                    + "Deliverables inside. New projects appear by themselves. Files you put in those folders go up; "
                    + "with \"both ways\" everything in the cloud comes down.";
            else if (cbWhole.Checked)
                lbNote.Text = "This folder becomes the project: Field, Office, Deliverables and any other cloud "
                    + "folder are made here, with their sub-folders. Files you put in them go up; "
                    + "with \"both ways\" everything in the cloud comes down. A file saved again is a new version; "
                    + "nothing is ever deleted.";
            else
                lbNote.Text = "Every file in the folder (and its sub-folders) goes up to that one cloud folder. "
                    + "A file saved again becomes a new version; nothing is ever deleted from the cloud by this program.";
        }

        /// <summary>
        /// Opens at the folder already typed when it exists, and changes the text only when the
        /// user confirms with OK.
        /// </summary>
        private void Browse()
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = "The folder the crew saves into (the data collector export folder, the drone folder...), or an empty folder for AutoSync";
                if (System.IO.Directory.Exists(tbLocal.Text)) d.SelectedPath = tbLocal.Text;
                if (d.ShowDialog(this) == DialogResult.OK) tbLocal.Text = d.SelectedPath;
            }
        }

        /// <summary>
        /// Rebuilds the list from the server, then restores the previous selection by Id, else
        /// picks the first item; since All is added last, the first item is All only when the
        /// server returns no projects. Any failure is shown in a message box.
        /// </summary>
        private void LoadProjects()
        {
            try
            {
                Api api = new Api(settings.Server, settings.ApiKey);
                List<Project> list = api.Projects();
                Project keep = cbProject.SelectedItem as Project;
                cbProject.Items.Clear();
                foreach (Project p in list) cbProject.Items.Add(p);
                cbProject.Items.Add(All);
                if (keep != null) Select(keep.Id);
                if (cbProject.SelectedIndex < 0 && cbProject.Items.Count > 0) cbProject.SelectedIndex = 0;
            }
            catch (Exception e) { MessageBox.Show(e.Message, "RENNERIO Dump"); }
        }

        /// <summary>
        /// Linear search by Id; with no match the selection is left as it was, so an edited pair
        /// whose project is no longer listed shows whatever LoadProjects selected.
        /// </summary>
        private void Select(int id)
        {
            for (int i = 0; i < cbProject.Items.Count; i++)
                if (((Project)cbProject.Items[i]).Id == id) { cbProject.SelectedIndex = i; return; }
        }

        private void LoadFolders()
        {
            Project p = cbProject.SelectedItem as Project;
            // Nothing to load for the All sentinel (Id 0) or when nothing is selected.
            if (p == null || p.Id == 0) return;
            try
            {
                string keep = cbFolder.Text;
                List<string> f = new Api(settings.Server, settings.ApiKey).Folders(p.Id);
                cbFolder.Items.Clear();
                // The three standard names are appended when the server does not list them, so
                // they are always offered; server names keep their order first.
                foreach (string d in new[] { "Field", "Office", "Deliverables" })
                    if (!f.Contains(d)) f.Add(d);
                foreach (string x in f) cbFolder.Items.Add(x);
                // Keeps what the user had typed across the reload; an empty box falls back to
                // "Field".
                cbFolder.Text = keep != "" ? keep : "Field";
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Checks in order: the local folder exists, a project is chosen, and, when not whole, a
        /// usable folder name; the first failure shows a message and leaves Result unset.
        /// </summary>
        private void Ok()
        {
            Project p = cbProject.SelectedItem as Project;
            if (!System.IO.Directory.Exists(tbLocal.Text.Trim()))
            { MessageBox.Show("That folder does not exist.", "RENNERIO Dump"); return; }
            if (p == null) { MessageBox.Show("Pick a cloud project.", "RENNERIO Dump"); return; }
            // Whole pairs store the "*" marker; otherwise surrounding spaces and slashes go, e.g.
            // " /Office/ " becomes "Office".
            string cloud = cbWhole.Checked ? "*" : cbFolder.Text.Trim().Trim('/', '\\');
            // Rejects an empty name or any character not allowed in a Windows file name, which
            // includes both slashes, so "Field/Drone" is refused.
            if (!cbWhole.Checked && (cloud == "" || cloud.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0))
            { MessageBox.Show("Give a cloud folder name, e.g. Field.", "RENNERIO Dump"); return; }
            Result = new Pair();
            // Stores the full path without a trailing separator so Pair.Key matches for the same
            // folder typed in different ways.
            Result.Local = System.IO.Path.GetFullPath(tbLocal.Text.Trim()).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            Result.Project = p.Id;
            // The All sentinel's display text is not stored; Pair.ProjectLabel supplies the label
            // for Id 0.
            Result.ProjectName = p.Id == 0 ? "" : p.Name;
            Result.CloudFolder = cloud;
            Result.TwoWay = cbTwoWay.Checked;
            Result.Enabled = cbEnabled.Checked;
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }
    }
}

/*
 * Provides a dialog that lets the user tick analysis routines in a category tree and runs them one
 * after another into one combined text report. The report is cached together with the name of the
 * table it was built from. Analyze(ref) either returns the cached text or shows the dialog, and on
 * OK starts a worker thread. The worker calls the public Analyze(ref, list), which runs each
 * routine through the Analysis object and reports progress to a ProgressDialog. ProgressDialog
 * marshals its label and close calls onto the UI thread, and its Abort flag is polled by the
 * worker between routines.
 */
using System;
using System.Drawing;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Text;
using System.Threading;

namespace NavAnalysis
{
    // ====================================================================
    public class Summary : Form
    {
        public const string routineName = "<Summary Analysis>";

        /// <summary>
        /// Bundles args and the selected names into one object, because Thread.Start passes a
        /// single parameter.
        /// </summary>
        private struct ThreadParam
        {
            public AnalysisParameters args;
            public StringCollection routineList;
        }

        private Cursor oldCursor;
        private Container components;
        private Label label1;
        private Button buttonOk;
        private Button buttonCancel;
        /// <summary>
        /// Static, so it is shared across instances. It is cleared by the constructor and set when
        /// any routine reports failure.
        /// </summary>
        public static bool HasFailed;
        private Button buttonLastResults;
        private readonly Analysis analysisObj;
        /// <summary>
        /// Cached report text; valid only for the table named in tableNameForLastResults.
        /// </summary>
        private string lastResult = string.Empty;
        private string tableNameForLastResults = string.Empty;
        private TreeView treeViewAnalyses;
        /// <summary>
        /// Re-entry guard: setting Checked inside the AfterCheck handler raises AfterCheck again.
        /// </summary>
        private bool updatingTreeViewCheckmarks;
        /// <summary>
        /// True only while a dialog-started run is active. When Analyze(ref, list) is called
        /// directly it stays false, so progressDlg is never touched.
        /// </summary>
        private bool allowProgressUpdates;
        private ProgressDialog progressDlg;
        private readonly AnalysisRoutine[] RoutineList;
        private DateTime startDateTime = DateTime.MinValue;

        /// <summary>
        /// Builds a three-level tree: a root named "All Analyses", one node per category, and one
        /// leaf per routine name.
        /// </summary>
        public Summary(AnalysisRoutine[] routineList, Analysis analysisObject)
        {
            InitializeComponent();

            HasFailed = false;
            analysisObj = analysisObject;
            treeViewAnalyses.BeginUpdate();
            treeViewAnalyses.Nodes.Clear();
            TreeNode parent = treeViewAnalyses.Nodes.Add("All Analyses");
            RoutineList = routineList;

            foreach (AnalysisRoutine ar in routineList)
            {
                // Leaves itself out, so the summary never appears in its own list.
                if (ar.name == routineName)
                    continue;
                // Category enum name with underscores turned into spaces, for example System_Level
                // becoming "System Level". The inner loop finds an existing category node or
                // creates one.
                string key = ar.category.ToString().Replace('_', ' ');
                TreeNode tn = null;
                foreach (TreeNode n in parent.Nodes)
                {
                    if (n.Text == key)
                    {
                        tn = n;
                        break;
                    }
                }
                if (tn == null)
                    tn = parent.Nodes.Add(key);
                tn.Nodes.Add(ar.name);
            }
            // Sorting puts categories and names in alphabetical order. The run walks the tree in
            // this order, so each category's routines are contiguous, which keeps the category
            // headings in the report from repeating.
            treeViewAnalyses.Sort();
            treeViewAnalyses.EndUpdate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Summary));
            label1 = new Label();
            buttonOk = new Button();
            buttonCancel = new Button();
            buttonLastResults = new Button();
            treeViewAnalyses = new TreeView();
            SuspendLayout();
            //
            // label1
            //
            label1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            label1.Location = new Point(12, 9);
            label1.Name = "label1";
            label1.Size = new Size(262, 16);
            label1.TabIndex = 2;
            label1.Text = "Check the analyses to execute:";
            //
            // buttonOk
            //
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonOk.DialogResult = DialogResult.OK;
            buttonOk.Location = new Point(146, 264);
            buttonOk.Name = "buttonOk";
            buttonOk.Size = new Size(128, 24);
            buttonOk.TabIndex = 0;
            buttonOk.Text = "Get Summary";
            buttonOk.Click += new EventHandler(buttonOk_Click);
            //
            // buttonCancel
            //
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(146, 294);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(128, 24);
            buttonCancel.TabIndex = 5;
            buttonCancel.Text = "Cancel";
            //
            // buttonLastResults
            //
            buttonLastResults.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            buttonLastResults.DialogResult = DialogResult.Yes;
            buttonLastResults.Location = new Point(11, 264);
            buttonLastResults.Name = "buttonLastResults";
            buttonLastResults.Size = new Size(128, 24);
            buttonLastResults.TabIndex = 1;
            buttonLastResults.Text = "View Last Results";
            //
            // treeViewAnalyses
            //
            treeViewAnalyses.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            treeViewAnalyses.CheckBoxes = true;
            treeViewAnalyses.Location = new Point(12, 28);
            treeViewAnalyses.Name = "treeViewAnalyses";
            treeViewAnalyses.Size = new Size(262, 230);
            treeViewAnalyses.TabIndex = 6;
            treeViewAnalyses.AfterCheck += new TreeViewEventHandler(treeViewAnalyses_AfterCheck);
            //
            // Summary
            //
            AutoScaleBaseSize = new Size(5, 13);
            ClientSize = new Size(286, 325);
            Controls.Add(treeViewAnalyses);
            Controls.Add(buttonLastResults);
            Controls.Add(buttonCancel);
            Controls.Add(buttonOk);
            Controls.Add(label1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MinimumSize = new Size(294, 230);
            Name = "Summary";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Analysis Summary";
            ResumeLayout(false);
        }

        public string RoutineName
        {
            get { return routineName; }
        }
        public DateTime StartDateTime
        {
            get { return startDateTime; }
        }

        /// <summary>
        /// A cache for a different table is discarded. Otherwise, when links are active and a
        /// cached report exists, that report is returned without showing the dialog. Returns false
        /// only on Cancel, which also clears the cache.
        /// </summary>
        public bool Analyze(ref AnalysisParameters args)
        {
            if (tableNameForLastResults != args.eventTable && !string.IsNullOrEmpty(tableNameForLastResults))
            {
                tableNameForLastResults = string.Empty;
                lastResult = string.Empty;
                buttonLastResults.Enabled = false;
            }
            else
            {
                buttonLastResults.Enabled = !string.IsNullOrEmpty(lastResult);
                if (analysisObj.LinksActive && buttonLastResults.Enabled)
                {
                    args.results = lastResult;
                    args.status = "Summary analysis completed successfully.";
                    args.displayAsGrid = false;
                    return true;
                }
            }

            //---------------------- Select all analyses
            treeViewAnalyses.Nodes[0].Checked = true;
            treeViewAnalyses.ExpandAll();
            foreach (TreeNode n in treeViewAnalyses.Nodes[0].Nodes)
                n.Collapse();

            // The OK button's DialogResult closes the modal dialog. Its Click handler has already
            // switched to the wait cursor, and that cursor is restored below.
            if (ShowDialog() == DialogResult.OK)
            {
                startDateTime = DateTime.Now;
                analysisObj.LinksActive = true;
                StringCollection List = new StringCollection();
                foreach (TreeNode t1 in treeViewAnalyses.Nodes[0].Nodes)
                    foreach (TreeNode t2 in t1.Nodes)
                        if (t2.Checked)
                            List.Add(t2.Text);

                // The DataSet is cleared here only when at least one routine is selected.
                if (List.Count > 0)
                    args.ds.Reset();
                allowProgressUpdates = true;

                try
                {
                    progressDlg = new ProgressDialog("Summary Analysis Progress", List.Count);
                    progressDlg.Icon = Icon;
                    progressDlg.Update(string.Format("Analysis 0 of {0};", List.Count), 0);
                    progressDlg.Show();

                    ThreadParam ti;
                    ti.args = args;
                    ti.routineList = List;
                    // The method group resolves to Analyze(object), the only overload matching
                    // ParameterizedThreadStart.
                    Thread thrd = new Thread(Analyze);
                    thrd.Start(ti);
                    // The UI thread keeps pumping messages while the worker runs. The worker's
                    // progress updates use Control.Invoke, which waits for this thread to process
                    // them, and the Abort button click also needs pumping to be seen.
                    while (thrd.IsAlive)
                    {
                        Application.DoEvents();
                        Thread.Sleep(250);
                    }
                    allowProgressUpdates = false;
                    Cursor = oldCursor;
                    return true;
                }
                catch (Exception e)
                {
                    allowProgressUpdates = false;
                    Cursor = oldCursor;
                    throw e;
                }
            }
            // Yes comes from the View Last Results button and returns the cached text as the
            // result.
            if (DialogResult == DialogResult.Yes)
            {
                args.results = lastResult;
                args.status = "Summary analysis completed successfully.";
                args.displayAsGrid = false;
                analysisObj.LinksActive = true;
                return true;
            }
            args.status = string.Empty;
            lastResult = string.Empty;
            tableNameForLastResults = string.Empty;
            return false;
        }

        /// <summary>
        /// Worker-thread entry: unpacks ThreadParam and stores the report in args.results.
        /// </summary>
        private void Analyze(object paramIn)
        {
            ThreadParam ti = (ThreadParam)paramIn;
            AnalysisParameters args = ti.args;
            StringCollection routineList = ti.routineList;
            args.results = Analyze(ref args, routineList);
        }

        /// <summary>
        /// Runs the named routines in list order and returns the report, which is also cached with
        /// the table name. It writes a header with the event count, model and date range, then one
        /// section per routine. Can be called without the dialog.
        /// </summary>
        public string Analyze(ref AnalysisParameters args, StringCollection routineList)
        {
            System.Text.StringBuilder sbResults = new System.Text.StringBuilder(4096);
            int counter = 0;
            string lastCategory = string.Empty;
            sbResults.Append("Summary of Analysis Results:\r\n");

            int cnt = 0;
            // cnt stays 0 when the reader is null or returns no row.
            OleDbDataReader myDataReader = args.dbHandle.DataReader(args.eventTable, string.Format("SELECT Count(*) AS EventCnt FROM {0}", args.eventTable));
            if (myDataReader != null && myDataReader.HasRows && myDataReader.Read())
                cnt = (int)myDataReader[0];
            if (myDataReader != null)
                myDataReader.Close();
            myDataReader = null;
            DateTime dtbMin, dtbMax, dtbCreate;
            string tableToAnalyze;
            string filenameSource, model, UNID, notes;
            // The header line with the model and date range is written only when the table's
            // metadata can be read.
            if (args.dbHandle.TableGet(args.eventTable, out filenameSource, out dtbCreate, out dtbMin, out dtbMax, out tableToAnalyze, out model, out UNID, out notes))
            {
                sbResults.AppendFormat("   for {0} with {1} events in date range: {2} to {3}\r\n", model, cnt,
                                       dtbMin.ToString("yyyy-MMM-dd HH:mm:ss"),
                                       dtbMax.ToString("yyyy-MMM-dd HH:mm:ss"));
            }
            sbResults.Append("\r\n");

            foreach (string routineName in routineList)
            {
                string curCategory = LookupCategory(routineName);
                // A heading is written when the category changes; an empty category from
                // LookupCategory produces no heading.
                if (!string.IsNullOrEmpty(curCategory) && curCategory != lastCategory)
                {
                    sbResults.AppendFormat("\r\n\r\nAnalysis Category: {0}\r\n\r\n", curCategory);
                    lastCategory = curCategory;
                }

                counter++;
                // Each routine starts from fresh analysis variables and an empty DataSet.
                args.InitializeAnalysisVariables();
                args.ds.Reset();
                if (allowProgressUpdates)
                {
                    // Abort is polled before each routine, so the running routine always completes
                    // first. counter is already incremented, so an abort still yields the partial
                    // report rather than the "none selected" text.
                    if (progressDlg.Abort)
                    {
                        sbResults.Append("\r\n\r\nSummary Analysis aborted by user.\r\n");
                        break;
                    }
                    progressDlg.Update(string.Format("Analysis {0} of {1}; {2}",
                                                     counter, routineList.Count, routineName));
                }

                if (analysisObj.Analyze(routineName, null, null, null, null, null, true))
                    sbResults.Append(analysisObj.GetResults);
                else
                {
                    sbResults.AppendFormat("{0} analysis failed: {1}.\r\n", routineName, analysisObj.Status);
                    HasFailed = true;
                }
                if (analysisObj.LinksActive && args.displayAsGrid)
                {
                    // Replaces every "[[ file:Summary ]]" token in the text so far with a link to
                    // that routine's detail. For example "Host Port Errors" becomes "  [[
                    // file:Host_Port_Errors_Detail ]]".
                    sbResults.Replace(string.Format("[[ {0} ]]", "file:Summary"), string.Format("  [[ file:{0}_Detail ]]", routineName.Replace(' ', '_')));
                }

                sbResults.Append("\r\n");
            }

            if (allowProgressUpdates)
            {
                progressDlg.Close();
            }
            // counter is 0 only when the list was empty.
            lastResult = (counter == 0) ? "No analysis operations selected." : sbResults.ToString();
            tableNameForLastResults = args.eventTable;
            args.status = allowProgressUpdates && progressDlg.Abort ? "Summary analysis aborted." : "Summary analysis completed successfully.";
            args.displayAsGrid = false;
            return lastResult;
        }

        /// <summary>
        /// A change on any node is pushed down to its children and grandchildren, then pulled up:
        /// the parent and grandparent end up checked only when all of their children are checked.
        /// </summary>
        private void treeViewAnalyses_AfterCheck(object sender, TreeViewEventArgs e)
        {
            if (updatingTreeViewCheckmarks)
                return;
            updatingTreeViewCheckmarks = true;
            foreach (TreeNode n in e.Node.Nodes)
            {
                n.Checked = e.Node.Checked;
                foreach (TreeNode n2 in n.Nodes)
                    n2.Checked = e.Node.Checked;
            }
            if (e.Node.Parent != null)
            {
                bool allChecked = true;
                foreach (TreeNode n in e.Node.Parent.Nodes)
                    if (!n.Checked)
                        allChecked = false;
                e.Node.Parent.Checked = allChecked;

                if (e.Node.Parent.Parent != null)
                {
                    allChecked = true;
                    foreach (TreeNode n in e.Node.Parent.Parent.Nodes)
                        if (!n.Checked)
                            allChecked = false;
                    e.Node.Parent.Parent.Checked = allChecked;
                }
            }
            updatingTreeViewCheckmarks = false;
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            oldCursor = Cursor;
            Cursor = Cursors.WaitCursor;
        }

        /// <summary>
        /// Linear search by exact name. Returns an empty string when the routine is unknown or no
        /// list was given.
        /// </summary>
        private string LookupCategory(string routineNameIn)
        {
            if (RoutineList != null)
                foreach (AnalysisRoutine ar in RoutineList)
                    if (ar.name == routineNameIn)
                        return (ar.category.ToString().Replace('_', ' '));
            return string.Empty;
        }
    }


    //=====================================================================
    public class ProgressDialog : Form
    {
        private delegate void OnCloseHandler();
        private Container components;
        private ProgressBar progressBar;
        private Label label;
        private Button buttonAbort;
        private bool abortPressed;

        public ProgressDialog(string title)
        {
            InitializeComponent(title, 100);
        }
        public ProgressDialog(string title, int max)
        {
            InitializeComponent(title, max);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent(string title, int max)
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ProgressDialog));
            progressBar = new ProgressBar();
            label = new Label();
            buttonAbort = new Button();
            SuspendLayout();

            ControlBox = false;

            label.Location = new Point(12, 9);
            label.AutoSize = true;
            label.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            label.Text = "A";

            progressBar.Size = new Size(300, 23);
            progressBar.Location = new Point(label.Left, label.Bottom);
            progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            progressBar.Minimum = 0;
            progressBar.Maximum = max;
            progressBar.Value = 0;

            buttonAbort.Size = new Size(85, 24);
            buttonAbort.Location = new Point(progressBar.Right - buttonAbort.Width, progressBar.Bottom + 8);
            buttonAbort.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            buttonAbort.Text = "Abort";
            buttonAbort.Visible = true;
            buttonAbort.Enabled = true;
            buttonAbort.Click += new EventHandler(buttonAbort_Click);

            // Set the dialog size based on the sizes of the controls inside it
            ClientSize = new Size(progressBar.Right + 8, buttonAbort.Bottom + 8);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = title;

            Controls.Add(progressBar);
            Controls.Add(label);
            Controls.Add(buttonAbort);
            ResumeLayout(false);
        }

        /// <summary>
        /// May be called from the worker thread; in that case it re-invokes itself on the UI thread
        /// before closing.
        /// </summary>
        public void Close()
        {
            if (InvokeRequired)
            {
                Invoke(new OnCloseHandler(Close));
                return;
            }
            base.Close();
        }

        /// <summary>
        /// Resets the bar and label for reuse and clears the abort flag.
        /// </summary>
        public void Initialize(int max)
        {
            progressBar.Minimum = 0;
            progressBar.Value = 0;
            progressBar.Maximum = max;
            label.Text = string.Format("0 of {0}", max);
            abortPressed = false;
        }

        /// <summary>
        /// Only sets the flag; the worker notices it before its next routine.
        /// </summary>
        private void buttonAbort_Click(object sender, EventArgs e)
        {
            abortPressed = true;
            buttonAbort.Text = "Aborting...";
        }

        //Update the progress bar by increment its current position by one
        public int Update(string msg)
        {
            // Advances the bar by one.
            return Update(msg, progressBar.Value + 1);
        }

        //Update the progress bar by setting its current position
        public int Update(string msg, int newValue)
        {
            UpdateLabel(msg, newValue);
            return progressBar.Value;
        }
        private delegate void UpdateLabelHandler(string msg, int newValue);
        /// <summary>
        /// Called from any thread; marshals to the label's thread first. newValue has to lie
        /// between Minimum and Maximum, because ProgressBar.Value rejects any other value.
        /// </summary>
        private void UpdateLabel(string msg, int newValue)
        {
            if (label.InvokeRequired)
            {
                label.Invoke(new UpdateLabelHandler(UpdateLabel), msg, newValue);
                return;
            }
            progressBar.Value = newValue;
            // An empty msg falls back to a count, for example "3 of 10".
            label.Text = !string.IsNullOrEmpty(msg) ? msg : string.Format("{0} of {1}", progressBar.Value, progressBar.Maximum);
            Invalidate();
            Update();
        }

        // Set/Get the Title of this dialog
        public string Title
        {
            get { return Text; }
            set { Text = value; }
        }

        // Set/Get the notification message
        public string Message
        {
            get { return label.Text; }
            set { label.Text = value; }
        }

        //Set/Get min position of the progress bar
        public int Minimum
        {
            get { return progressBar.Minimum; }
            set { progressBar.Minimum = value; }
        }

        //Set/Get the maximum position of the progress bar
        public int Maximum
        {
            get { return progressBar.Maximum; }
            set { progressBar.Maximum = value; }
        }

        //Set/Get the current position of the progress bar
        public int Value
        {
            get { return progressBar.Value; }
            set { progressBar.Value = value; }
        }

        //Get Aborted
        public bool Abort
        {
            get { return abortPressed; }
        }
    }
}

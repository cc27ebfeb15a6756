/*
 * Runs the main window, which keeps a list of ContextEntry items, each pairing a ScheduleEntry
 * with an optional command window. Every entry's thread is started as soon as it joins the list.
 * Worker threads are never called back; instead a one-second timer copies each entry's fields into
 * the ListView. Edit, delete, open and close stop threads through one sequence: ask them to stop,
 * wait, terminate what still runs, wait again. Schedules are saved with BinaryFormatter as a list
 * of ScheduleEntry. The options dialog writes APRegistry, and ApplyOptions then restarts
 * BroadcastServer from those values. CommandWindow polls a station's ST0 every half second to show
 * and queue commands.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;

namespace AutoPoll
{
    /// <summary>
    /// The main window: the schedule as a list of ContextEntry, each entry's thread started as soon
    /// as it is added, the file, entry, options and event log commands, and shutdown of every
    /// thread when the window closes.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Kept in the same order as the ListView rows; RefreshList matches item i to
        /// contextList[i].
        /// </summary>
        private ArrayList contextList = new ArrayList();
        private ListView list;
        private System.Windows.Forms.Timer timer;
        private ContextMenuStrip menuEntry;
        /// <summary>
        /// Null until a schedule is saved or opened; while null, Save asks for a file name like
        /// Save As.
        /// </summary>
        private string setupFile;

        /// <summary>
        /// The schedule: ContextEntry items in display order.
        /// </summary>
        public ArrayList Entries { get { return contextList; } }

        public MainForm()
        {
            Text = "AutoPoll";
            ClientSize = new Size(760, 360);

            list = new ListView();
            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.HideSelection = false;
            list.MultiSelect = false;
            // These six columns match, one for one, the six texts RefreshList writes; adding a
            // column means adding its text there too.
            list.Columns.Add("Name", 140);
            list.Columns.Add("Type", 90);
            list.Columns.Add("Action", 90);
            list.Columns.Add("Next", 140);
            list.Columns.Add("Last", 140);
            list.Columns.Add("Status", 150);
            // With nothing selected this passes null, which EditEntry ignores.
            list.DoubleClick += delegate { EditEntry(Selected); };

            menuEntry = new ContextMenuStrip();
            // The context menu is rebuilt each time it opens, so enabled items and the Pause or
            // Resume label follow the current selection.
            menuEntry.Opening += OnEntryMenuOpening;
            list.ContextMenuStrip = menuEntry;

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&New Entry...", null, delegate { NewEntry(); });
            file.DropDownItems.Add("&Open...", null, delegate { OnOpen(); });
            file.DropDownItems.Add("&Save", null, delegate { OnSave(false); });
            file.DropDownItems.Add("Save &As...", null, delegate { OnSave(true); });
            file.DropDownItems.Add("&Import SDRPoll Setup...", null, delegate { OnImport(); });
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("E&xit", null, delegate { Close(); });
            ToolStripMenuItem entry = new ToolStripMenuItem("&Entry");
            // Rebuilt on every opening for the same reason; the first fill with null keeps the
            // menu from being empty before then, with all entry commands disabled.
            entry.DropDownOpening += delegate { FillEntryMenu(entry.DropDownItems, Selected); };
            FillEntryMenu(entry.DropDownItems, null);
            ToolStripMenuItem tools = new ToolStripMenuItem("&Tools");
            tools.DropDownItems.Add("&Options...", null, delegate { OnOptions(); });
            ToolStripMenuItem logStart = new ToolStripMenuItem("&Start Event Log...", null, delegate { EventLog.Start(true); });
            ToolStripMenuItem logStop = new ToolStripMenuItem("S&top Event Log", null, delegate { EventLog.Stop(); });
            tools.DropDownItems.Add(logStart);
            tools.DropDownItems.Add(logStop);
            // Exactly one of the two log commands is enabled, depending on whether the log is
            // running when the menu opens.
            tools.DropDownOpening += delegate { logStart.Enabled = !EventLog.Enabled; logStop.Enabled = EventLog.Enabled; };
            menu.Items.Add(file);
            menu.Items.Add(entry);
            menu.Items.Add(tools);

            // Added in this order so the top-docked menu strip takes its band first and the
            // fill-docked list takes only what remains, rather than lying under the menu.
            Controls.Add(list);
            Controls.Add(menu);
            MainMenuStrip = menu;

            // Worker threads change what is shown and raise no events, so the list is polled.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 1000;
            timer.Tick += delegate { RefreshList(); };
            timer.Start();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs before any schedule is loaded, so the broadcast server is configured before the
            // first entries start.
            ApplyOptions();
            if (APRegistry.AutoEventLog)
                EventLog.Start(false);
            string last = APRegistry.LastSetupFile;
            // Only when the option is on and the last file still exists; a file that fails to load
            // is reported by TryFile and the window opens anyway.
            if (APRegistry.AutoLoadSetup && !string.IsNullOrEmpty(last) && File.Exists(last))
                TryFile(delegate { OpenSchedule(last); });
            RefreshList();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // base.OnFormClosing raises the FormClosing handlers, which may cancel; threads are
            // shut down only when the close goes ahead.
            if (!e.Cancel)
                Shutdown();
        }

        #region entries

        private ContextEntry Selected
        {
            // Tag holds the row's ContextEntry, assigned in RefreshList.
            get { return list.SelectedItems.Count > 0 ? (ContextEntry)list.SelectedItems[0].Tag : null; }
        }

        /// <summary>
        /// A new schedule entry holding a new task of the given device type.
        /// </summary>
        public static ScheduleEntry CreateEntry(EDeviceTypes type)
        {
            ScheduleEntry sched = new ScheduleEntry();
            // Alpha1, Alpha2 and any enum member without its own case fall to the default branch,
            // which passes the type on to AlphaTask.
            switch (type)
            {
                case EDeviceTypes.Xpert: sched.Task = new XpertTask(sched); break;
                case EDeviceTypes.Satlink: sched.Task = new SatlinkTask(sched); break;
                case EDeviceTypes.Satlink3: sched.Task = new Satlink3Task(sched); break;
                case EDeviceTypes.SDR: sched.Task = new SDRTask(sched); break;
                case EDeviceTypes.WaterMonitor: sched.Task = new WaterMonitorTask(sched); break;
                case EDeviceTypes.DitchMaster: sched.Task = new DitchMasterTask(sched); break;
                case EDeviceTypes.Radar: sched.Task = new RadarTask(sched); break;
                case EDeviceTypes.Bubbler: sched.Task = new BubblerTask(sched); break;
                default: sched.Task = new AlphaTask(sched, type); break;
            }
            return sched;
        }

        /// <summary>
        /// The task dialog that edits this entry; derived task types are tested first.
        /// </summary>
        public static Form CreateTaskDialog(ScheduleEntry sched)
        {
            Task task = sched.Task;
            if (task is WaterMonitorTask) return new WaterMonitorTaskDlg(sched);
            if (task is DitchMasterTask) return new DitchMasterTaskDlg(sched);
            if (task is SDRTask) return new SDRTaskDlg(sched);
            if (task is SatlinkTask) return new SatlinkTaskDlg(sched);
            if (task is Satlink3Task) return new Satlink3TaskDlg(sched);
            if (task is RadarTask) return new RadarTaskDlg(sched);
            if (task is BubblerTask) return new BubblerTaskDlg(sched);
            // Xpert and Alpha tasks.
            return new MonitorTaskDlg(sched);
        }

        /// <summary>
        /// Asks for a device type, shows that type's dialog and adds the entry on OK.
        /// </summary>
        public ContextEntry NewEntry()
        {
            // Enum.GetValues lists members in value order, the same order used to fill the combo
            // box, so SelectedIndex maps back with types.GetValue; index 0 is Xpert and index 9 is
            // Bubbler.
            Array types = Enum.GetValues(typeof(EDeviceTypes));
            using (Form dlg = new Form())
            {
                dlg.Text = "New Entry";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = dlg.MaximizeBox = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ClientSize = new Size(260, 80);
                ComboBox cb = new ComboBox();
                cb.DropDownStyle = ComboBoxStyle.DropDownList;
                cb.SetBounds(10, 10, 240, 21);
                foreach (EDeviceTypes t in types)
                    cb.Items.Add(DeviceTypes.GetName(t));
                // Something is always selected, so OK always yields a type.
                cb.SelectedIndex = 0;
                Button ok = new Button();
                ok.Text = "OK";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(94, 45, 75, 23);
                Button cancel = new Button();
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(175, 45, 75, 23);
                dlg.Controls.AddRange(new Control[] { cb, ok, cancel });
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return null;
                return NewEntry((EDeviceTypes)types.GetValue(cb.SelectedIndex));
            }
        }

        /// <summary>
        /// Creates an entry of this type, shows its dialog and adds and starts it on OK.
        /// </summary>
        public ContextEntry NewEntry(EDeviceTypes type)
        {
            // The dialog edits this ScheduleEntry in place; on Cancel it is dropped without ever
            // being started.
            ScheduleEntry sched = CreateEntry(type);
            using (Form dlg = CreateTaskDialog(sched))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return null;
            }
            return AddEntry(sched);
        }

        /// <summary>
        /// Adds the entry to the schedule and starts its thread at once, enabled or not, so Run
        /// Now works.
        /// </summary>
        public ContextEntry AddEntry(ScheduleEntry sched)
        {
            ContextEntry context = new ContextEntry();
            // form stays null until a command window is opened for the entry.
            context.sched = sched;
            contextList.Add(context);
            // The thread starts before the list refresh, so the first row already shows the
            // running entry's status.
            sched.Start();
            RefreshList();
            return context;
        }

        /// <summary>
        /// Shows the entry's dialog; after OK its thread is restarted, since the schedule is read
        /// only when the thread computes its next wait.
        /// </summary>
        public void EditEntry(ContextEntry context)
        {
            if (context == null)
                return;
            using (Form dlg = CreateTaskDialog(context.sched))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
            }
            RestartEntry(context);
        }

        public void RestartEntry(ContextEntry context)
        {
            // The old thread is stopped, waited for and, if needed, terminated before Start
            // creates the new one.
            StopEntries(new ContextEntry[] { context });
            context.sched.Start();
            RefreshList();
        }

        public void DeleteEntry(ContextEntry context)
        {
            if (context == null)
                return;
            // The thread is stopped before anything else; the command window is closed too,
            // because it keeps polling the task's ST0.
            StopEntries(new ContextEntry[] { context });
            if (context.form != null)
                context.form.Close();
            contextList.Remove(context);
            RefreshList();
        }

        public void RunNow(ContextEntry context)
        {
            if (context != null)
                context.sched.ExecuteNow();
        }

        public void PauseResume(ContextEntry context)
        {
            if (context != null)
                context.sched.Paused = !context.sched.Paused;
        }

        public void ShowStatistics(ContextEntry context)
        {
            if (context == null)
                return;
            TaskStats s = context.sched.Task.Stats;
            string text = string.Format("Attempts: {0}\nSuccessful: {1} ({2:0.0}%)\nFailed: {3} ({4:0.0}%)\nRetried: {5} ({6:0.0}%)\nBytes transferred: {7}\nAverage bytes: {8}\n\nReset these statistics?",
                s.TotalAttempts, s.TotalSuccessful, s.PercentageSuccess, s.TotalFailed, s.PercentageFailed,
                s.TotalRetried, s.PercentageRetried, s.BytesTransferred, s.AvgBytesTransferred);
            // Button2 (No) is the default, so pressing Enter leaves the counters alone; only Yes
            // calls Init.
            if (MessageBox.Show(this, text, "Statistics - " + context.sched.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                s.Init();
        }

        /// <summary>
        /// Stops the entries' threads, waiting up to 5 seconds, then terminates what still runs.
        /// </summary>
        public static void StopEntries(ICollection entries)
        {
            // Every entry is told to stop before any waiting begins, so all of them wind down at
            // the same time.
            foreach (ContextEntry c in entries)
                c.sched.Stop();
            // One shared deadline: after 5 s of waiting in total, whatever still runs is
            // terminated, and that gets 2 s more. The worst case is therefore about 7 s in all,
            // not 7 s per entry.
            WaitStopped(entries, 5000);
            foreach (ContextEntry c in entries)
                if (c.sched.IsRunning)
                    c.sched.Terminate();
            WaitStopped(entries, 2000);
        }

        private static void WaitStopped(ICollection entries, int ms)
        {
            // The deadline is fixed once for the whole collection: with three entries still
            // running, the call returns after at most ms, not three times ms. IsRunning is checked
            // every 50 ms.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            foreach (ContextEntry c in entries)
                while (c.sched.IsRunning && DateTime.Now < end)
                    Thread.Sleep(50);
        }

        /// <summary>
        /// Stops every entry, the broadcast server and the event log, so no thread keeps the
        /// process alive.
        /// </summary>
        public void Shutdown()
        {
            // Stopped first so no tick redraws rows while entries are being torn down.
            timer.Stop();
            RemoveAll();
            BroadcastServer.Stop();
            EventLog.Stop();
        }

        private void RemoveAll()
        {
            // Iterates a copy; command windows are closed before the threads they poll are
            // stopped.
            foreach (ContextEntry c in contextList.ToArray())
                if (c.form != null)
                    c.form.Close();
            StopEntries(contextList.ToArray());
            // Cleared only after every thread has been stopped or terminated.
            contextList.Clear();
            RefreshList();
        }

        #endregion

        #region list and menus

        public void RefreshList()
        {
            // Rows are rebuilt only when the count differs, as after an add or a delete; otherwise
            // the existing rows are updated in place.
            if (list.Items.Count != contextList.Count)
            {
                list.BeginUpdate();
                list.Items.Clear();
                foreach (ContextEntry c in contextList)
                {
                    // Six empty strings create the item text plus five subitems, so SubItems[0] to
                    // SubItems[5] all exist below.
                    ListViewItem item = new ListViewItem(new string[6]);
                    item.Tag = c;
                    list.Items.Add(item);
                }
                list.EndUpdate();
            }
            for (int i = 0; i < contextList.Count; i++)
            {
                ContextEntry c = (ContextEntry)contextList[i];
                ListViewItem item = list.Items[i];
                // Set again on every pass, so row i always refers to contextList[i], even if an
                // entry was swapped without changing the count.
                item.Tag = c;
                ScheduleEntry s = c.sched;
                string[] texts = new string[] { s.Name, s.Task.TypeID, s.Task.ActionID, s.NextTime, s.LastTime, s.Status };
                for (int j = 0; j < texts.Length; j++)
                    if (item.SubItems[j].Text != texts[j])
                        item.SubItems[j].Text = texts[j];
                // Rows of entries whose Error flag is set are drawn in red.
                Color color = s.Error ? Color.Red : SystemColors.WindowText;
                if (item.ForeColor != color)
                    item.ForeColor = color;
            }
        }

        private void FillEntryMenu(ToolStripItemCollection items, ContextEntry c)
        {
            items.Clear();
            // Each delegate captures c at the moment the menu is filled, so a command acts on the
            // entry selected when the menu opened.
            bool any = c != null;
            items.Add("&New...", null, delegate { NewEntry(); });
            items.Add("&Edit...", null, delegate { EditEntry(c); }).Enabled = any;
            items.Add("&Delete", null, delegate { DeleteEntry(c); }).Enabled = any;
            items.Add("&Run Now", null, delegate { RunNow(c); }).Enabled = any;
            // The label reflects Paused at the moment the menu opens; with no selection it reads
            // Pause and is disabled.
            items.Add(any && c.sched.Paused ? "Res&ume" : "&Pause", null, delegate { PauseResume(c); }).Enabled = any;
            items.Add("&Statistics...", null, delegate { ShowStatistics(c); }).Enabled = any;
            // The separator and the extra command appear only when the task supplies non-empty
            // text for them.
            string extra = any ? c.sched.Task.ContextMenuItemText : "";
            if (!string.IsNullOrEmpty(extra))
            {
                items.Add(new ToolStripSeparator());
                items.Add(extra, null, delegate { ShowCommandWindow(c); });
            }
        }

        private void OnEntryMenuOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            FillEntryMenu(menuEntry.Items, Selected);
            // A ContextMenuStrip with no items starts Opening with Cancel set, and items are added
            // only in this handler, so the cancel is cleared to let the menu show.
            e.Cancel = false;
        }

        /// <summary>
        /// The modeless "Send Command..." window of an entry, kept in its ContextEntry.form.
        /// </summary>
        public Form ShowCommandWindow(ContextEntry c)
        {
            // Only an XpertTask whose ST0 exists gets a window; in every other case nothing opens
            // and null is returned.
            XpertTask task = c.sched.Task as XpertTask;
            if (task == null || task.ST0 == null)
                return null;
            // At most one window per entry: a live one is brought to the front, and FormClosed
            // clears the field so the next call creates a new one.
            if (c.form == null || c.form.IsDisposed)
            {
                c.form = new CommandWindow(c.sched.Name, task.ST0);
                c.form.FormClosed += delegate { c.form = null; };
                c.form.Show(this);
            }
            else
                c.form.Activate();
            return c.form;
        }

        #endregion

        #region files and options

        private delegate void FileAction();

        /// <summary>
        /// Any exception from the action is traced and shown in a message box, then swallowed, so a
        /// failed file command leaves the window running.
        /// </summary>
        private void TryFile(FileAction action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("File error: " + ex.Message);
                MessageBox.Show(this, ex.Message, "AutoPoll", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void OnOpen()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "AutoPoll setups (*.pol)|*.pol|All files (*.*)|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    TryFile(delegate { OpenSchedule(dlg.FileName); });
            }
        }

        private void OnSave(bool askName)
        {
            string path = setupFile;
            // Uses the current file unless Save As was chosen or nothing has been saved or opened
            // yet; the dialog is prefilled with the current path.
            if (askName || path == null)
            {
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Filter = "AutoPoll setups (*.pol)|*.pol|All files (*.*)|*.*";
                    dlg.DefaultExt = "pol";
                    if (path != null)
                        dlg.FileName = path;
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                        return;
                    path = dlg.FileName;
                }
            }
            TryFile(delegate { SaveSchedule(path); });
        }

        private void OnImport()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "SDRPoll setups (*.rcl)|*.rcl|All files (*.*)|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    TryFile(delegate { ImportSDRPollSetup(dlg.FileName); });
            }
        }

        /// <summary>
        /// Saves the ScheduleEntry list (not the ContextEntry items, which hold forms) with
        /// BinaryFormatter.
        /// </summary>
        public void SaveSchedule(string path)
        {
            // Only the ScheduleEntry objects go to the file, in list order, so the file holds no
            // forms.
            ArrayList scheds = new ArrayList();
            foreach (ContextEntry c in contextList)
                scheds.Add(c.sched);
            // FileMode.Create overwrites an existing file.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                new BinaryFormatter().Serialize(fs, scheds);
            // Runs only when Serialize did not throw, so a failed save leaves the current file
            // name and the registry unchanged.
            setupFile = path;
            APRegistry.LastSetupFile = path;
            Trace.WriteLine("Saved setup " + path + ".");
        }

        /// <summary>
        /// Replaces the schedule with the one in the file and starts every loaded entry.
        /// </summary>
        public void OpenSchedule(string path)
        {
            ArrayList scheds;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                scheds = (ArrayList)new BinaryFormatter().Deserialize(fs);
            // The current schedule is removed only after the file has been read in full, so a file
            // that fails to load leaves the running entries untouched.
            RemoveAll();
            // Each loaded entry goes through AddEntry, so its thread starts as soon as it is
            // added.
            foreach (ScheduleEntry s in scheds)
                AddEntry(s);
            setupFile = path;
            APRegistry.LastSetupFile = path;
            Trace.WriteLine("Opened setup " + path + ".");
        }

        /// <summary>
        /// Adds the entries of an SDRPoll setup file: its setup version as an Int32, then the
        /// records, which SDRTask reads (it closes the stream).
        /// </summary>
        public void ImportSDRPollSetup(string path)
        {
            ArrayList imported = new ArrayList();
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // The reader is not disposed, which keeps fs open; after the 4-byte version,
                // LoadSDRPollSetupFile reads on from that position.
                int version = new BinaryReader(fs).ReadInt32();
                SDRTask.LoadSDRPollSetupFile(imported, version, fs);
            }
            // Imported entries are appended to the current ones; each is wrapped in a new
            // ContextEntry by AddEntry.
            foreach (ContextEntry c in imported)
                AddEntry(c.sched);
        }

        private void OnOptions()
        {
            using (OptionsDlg dlg = new OptionsDlg())
            {
                // The dialog starts from the stored values, so Cancel changes nothing.
                dlg.AutoLoadSetup = APRegistry.AutoLoadSetup;
                dlg.AutoEventLog = APRegistry.AutoEventLog;
                dlg.CustomRedirectorAddress = APRegistry.CustomRedirectorAddress;
                dlg.CustomRedirectorPort = APRegistry.CustomRedirectorPort;
                dlg.CustomRedirectorAddressAndPort = APRegistry.CustomRedirectorAddressAndPort;
                dlg.BroadcastIPPort = APRegistry.BroadcastIPPort;
                dlg.UseTextBroadcastHeaders = APRegistry.UseTextBroadcastHeaders;
                dlg.SuppressBroadcastHeader = APRegistry.SuppressBroadcastHeader;
                dlg.EnableBroadcast = APRegistry.EnableBroadcast;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                APRegistry.AutoLoadSetup = dlg.AutoLoadSetup;
                APRegistry.AutoEventLog = dlg.AutoEventLog;
                APRegistry.CustomRedirectorAddressAndPort = dlg.CustomRedirectorAddressAndPort;
                APRegistry.CustomRedirectorAddress = dlg.CustomRedirectorAddress;
                APRegistry.EnableBroadcast = dlg.EnableBroadcast;
                APRegistry.SuppressBroadcastHeader = dlg.SuppressBroadcastHeader;
                APRegistry.UseTextBroadcastHeaders = dlg.UseTextBroadcastHeaders;
                // The port boxes throw on text that is no number; the stored port is kept then.
                try { APRegistry.CustomRedirectorPort = dlg.CustomRedirectorPort; } catch (Exception) { }
                // Handled on its own, so a bad broadcast port does not stop the redirector port
                // from being saved, and the reverse.
                try { APRegistry.BroadcastIPPort = dlg.BroadcastIPPort; } catch (Exception) { }
            }
            // Reached only after OK, and then always, even when no broadcast setting changed.
            ApplyOptions();
        }

        /// <summary>
        /// Restarts the broadcast server with the stored settings (a port change needs a new
        /// listener).
        /// </summary>
        public void ApplyOptions()
        {
            // Stopped before the new values are set, so the next Start uses the new port and
            // header settings.
            BroadcastServer.Stop();
            BroadcastServer.Enabled = APRegistry.EnableBroadcast;
            BroadcastServer.IPPort = APRegistry.BroadcastIPPort;
            BroadcastServer.SuppressHeader = APRegistry.SuppressBroadcastHeader;
            BroadcastServer.UseTextHeader = APRegistry.UseTextBroadcastHeaders;
            try
            {
                BroadcastServer.Start();
            }
            catch (Exception ex)
            {
                // A start failure is only traced: no message is shown, and loading or the options
                // dialog carries on.
                Trace.WriteLine("Broadcast server did not start: " + ex.Message);
            }
        }

        #endregion
    }

    /// <summary>
    /// Queues commands for a cloud-protocol station (sent on its next connection, or at once while
    /// it is in command mode) and shows the session as it goes.
    /// </summary>
    public class CommandWindow : Form
    {
        private ST0 st0;
        /// <summary>
        /// Passed by reference to SessionHistory and kept between ticks, so each UpdateView appends
        /// only what SessionHistory returns this time.
        /// </summary>
        private int historyIdx;
        private TextBox textHistory;
        private TextBox textCommand;
        private Label lblMode;
        private System.Windows.Forms.Timer timer;

        public CommandWindow(string name, ST0 st0)
        {
            this.st0 = st0;
            Text = "Send Command - " + name;
            ClientSize = new Size(480, 320);
            textHistory = new TextBox();
            textHistory.Multiline = true;
            textHistory.ReadOnly = true;
            textHistory.ScrollBars = ScrollBars.Vertical;
            textHistory.SetBounds(8, 8, 464, 240);
            textHistory.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lblMode = new Label();
            lblMode.SetBounds(8, 256, 464, 20);
            lblMode.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            textCommand = new TextBox();
            textCommand.SetBounds(8, 284, 380, 21);
            textCommand.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Button send = new Button();
            send.Text = "Send";
            send.SetBounds(396, 283, 76, 23);
            send.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // The box is cleared even when the text was blank and nothing was queued.
            send.Click += delegate { Queue(textCommand.Text); textCommand.Text = ""; };
            Controls.AddRange(new Control[] { textHistory, lblMode, textCommand, send });
            // Pressing Enter in the command box sends the command.
            AcceptButton = send;
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 500;
            timer.Tick += delegate { UpdateView(); };
            timer.Start();
            // Stopping the timer on close keeps ticks from touching the window's controls after it
            // is gone.
            FormClosed += delegate { timer.Stop(); };
            UpdateView();
        }

        /// <summary>
        /// Adds a command to the ST0 queue of commands to send once (CR LF separated).
        /// </summary>
        public void Queue(string command)
        {
            // Blank input is ignored; otherwise the trimmed text is appended with CR LF, so "
            // STATUS " adds "STATUS\r\n".
            if (command.Trim().Length > 0)
                st0.CommandsToSendOnce = st0.CommandsToSendOnce + command.Trim() + "\r\n";
            UpdateView();
        }

        private void UpdateView()
        {
            string added = st0.SessionHistory(ref historyIdx);
            if (added.Length > 0)
                textHistory.AppendText(added.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n"));
            // The queue is shown on one line: "A\r\nB\r\n" becomes "A B".
            string pending = st0.CommandsToSendOnce.Replace("\r\n", " ").Trim();
            lblMode.Text = "Mode: " + st0.Mode + "   Seconds till disconnect: " + st0.SecondsTillDisconnect
                + (pending.Length > 0 ? "   Queued: " + pending : "");
        }
    }
}

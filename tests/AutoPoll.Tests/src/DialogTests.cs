/*
 * Opens task dialogs through MainForm's factories and runs each one modally, with a WinForms timer
 * working through a list of steps. Each step is retried on every tick until it returns true.
 * Button clicks are queued with BeginInvoke, so a click that opens a nested dialog runs only after
 * the tick handler has advanced to the next step. The registry values captured at construction are
 * written back in Dispose. Because xUnit builds and disposes one instance per test, each test's
 * registry writes are undone.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Garvevex.SerialComm;
using Xunit;

namespace AutoPoll.Tests
{
    /// <summary>
    /// Opens the task dialogs through MainForm's factories, as the program does, and drives them
    /// modally from a UI timer: one step per tick, clicks posted so a nested modal dialog never
    /// blocks a step.
    /// </summary>
    public class DialogTests : IDisposable
    {
        // The connection dialogs save IP defaults and the download folder in the registry.
        private readonly string ipAddress = APRegistry.IPAddress;
        private readonly int ipPort = APRegistry.IPPort;
        private readonly int timeout = APRegistry.Timeout;
        private readonly string downloadDir = APRegistry.DefaultDownloadDir;

        /// <summary>
        /// xUnit calls this after every test, so registry values changed by a connection dialog's
        /// OK do not leak into later tests.
        /// </summary>
        public void Dispose()
        {
            APRegistry.IPAddress = ipAddress;
            APRegistry.IPPort = ipPort;
            APRegistry.Timeout = timeout;
            APRegistry.DefaultDownloadDir = downloadDir;
        }

        /// <summary>
        /// Searches nested containers too. Indexing [0] throws when no control has that name, so a
        /// misspelt name fails the test at once instead of acting on the wrong control.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Filtering on Visible gives null before the dialog appears and again once it has been
        /// hidden by closing. The EditIPPort steps use both cases to wait.
        /// </summary>
        private static T Shown<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
        }

        /// <summary>
        /// The click is only queued. The tick handler returns and increments `next` first, so a
        /// modal dialog opened by the click cannot make the same step run again from inside its own
        /// message loop.
        /// </summary>
        private static void Click(Form form, string button)
        {
            Button b = Find<Button>(form, button);
            form.BeginInvoke(new MethodInvoker(b.PerformClick));
        }

        /// <summary>
        /// Reads the port from the task's SerialPortIP, which is where the connection dialog stores
        /// it.
        /// </summary>
        private static int IPPortOf(Task task)
        {
            return TestSupport.PortIP(task).IPPort;
        }

        /// <summary>
        /// Shows dlg modally; each step runs on a timer tick until it returns true. Gives up after
        /// 20 s by closing every dialog.
        /// </summary>
        private static DialogResult Drive(Form dlg, params Func<bool>[] steps)
        {
            // Index of the first step not yet finished. A step that returns false is retried about
            // 50 ms later, on the next tick.
            int next = 0;
            DateTime deadline = DateTime.Now.AddSeconds(20);
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                // On timeout, every open form is given DialogResult.Abort, most recently opened
                // first. The modal loops then unwind and ShowDialog returns Abort, so a test
                // expecting OK fails instead of hanging.
                if (DateTime.Now > deadline)
                {
                    timer.Stop();
                    // Copied to an array first, so forms leaving OpenForms during the loop do not
                    // disturb it.
                    foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToArray())
                        f.DialogResult = DialogResult.Abort;
                }
                else if (next < steps.Length && steps[next]())
                {
                    next++;
                }
            };
            timer.Start();
            try
            {
                // ShowDialog's modal loop runs on this thread and dispatches the timer's ticks. It
                // returns when a posted click or the timeout sets DialogResult.
                return dlg.ShowDialog();
            }
            finally
            {
                // Disposing stops the timer, so it cannot tick into a later test's dialog.
                timer.Dispose();
            }
        }

        /// <summary>
        /// Steps that select TCP/IP, open its dialog, type port into it and press button there.
        /// </summary>
        private static Func<bool>[] EditIPPort(Form dlg, string port, string button)
        {
            // First, choose TCP/IP by casting the enum to an item index and queue the button that
            // opens the connection dialog. Next, wait until that dialog is visible, type the port
            // and queue the chosen button. Last, wait until it has closed, so later steps only
            // touch the task dialog.
            return new Func<bool>[] {
                delegate
                {
                    Find<ComboBox>(dlg, "cbConnection").SelectedIndex = (int)EConnections.TCPIP;
                    Click(dlg, "btnConnection");
                    return true;
                },
                delegate
                {
                    SerialPortIPDlg ip = Shown<SerialPortIPDlg>();
                    if (ip == null)
                        return false;
                    Find<TextBox>(ip, "textIPPort").Text = port;
                    Click(ip, button);
                    return true;
                },
                delegate { return Shown<SerialPortIPDlg>() == null; }
            };
        }

        [Theory]
        [InlineData(EDeviceTypes.SDR)]
        [InlineData(EDeviceTypes.WaterMonitor)]
        [InlineData(EDeviceTypes.DitchMaster)]
        [InlineData(EDeviceTypes.Satlink)]
        [InlineData(EDeviceTypes.Satlink3)]
        [InlineData(EDeviceTypes.Radar)]
        [InlineData(EDeviceTypes.Bubbler)]
        [InlineData(EDeviceTypes.Xpert)]
        [InlineData(EDeviceTypes.Alpha1)]
        public void OkStoresScheduleConnectionAndTypeValues(EDeviceTypes type)
        {
            // The same path the program uses: the entry comes first, then the dialog is built for
            // it.
            ScheduleEntry s = MainForm.CreateEntry(type);
            using (Form dlg = MainForm.CreateTaskDialog(s))
            {
                Task task = s.Task;
                // Filled inside the step, while the dialog and its combo box are still alive.
                string[] actions = null;
                Func<bool> edit = delegate
                {
                    actions = Find<ComboBox>(dlg, "cbAction").Items.Cast<string>().ToArray();
                    Find<TextBox>(dlg, "textName").Text = "Changed";
                    Find<CheckBox>(dlg, "checkEnabled").Checked = true;
                    // Only the time of day counts. Today plus 2 hours shows as 02:00 and is
                    // expected back as an Interval of exactly two hours.
                    Find<DateTimePicker>(dlg, "dtpInterval").Value = DateTime.Today.AddHours(2);
                    if (task is SDRTask)
                    {
                        Find<TextBox>(dlg, "textRightDigits").Text = "3";
                        // Modbus with its default RTU framing: 8 data bits, 1 stop bit.
                        Find<ComboBox>(dlg, "cbProtocol").SelectedIndex = (int)Garvevex.SDR.EProtocols.Modbus;
                    }
                    if (task is SatlinkTask)
                    {
                        Find<CheckBox>(dlg, "checkRequiresLogin").Checked = true;
                        Find<TextBox>(dlg, "textPassword").Text = "pw";
                    }
                    if (task is MonitorTask)
                        Find<ComboBox>(dlg, "cbContent").SelectedIndex = 3;
                    if (task is Satlink3Task)
                        Find<CheckBox>(dlg, "checkGroupFormat").Checked = true;
                    if (task is XpertTask && !(task is MonitorTask))
                    {
                        ComboBox cb = Find<ComboBox>(dlg, "cbProtocol");
                        // The protocol is chosen by its item text, not by an enum index.
                        cb.SelectedIndex = cb.FindStringExact("Modbus");
                    }
                    return true;
                };
                Func<bool> ok = delegate { Click(dlg, "btnOk"); return true; };

                // Order: the common and type-specific edits, then the three connection-dialog
                // steps with port 5123 and OK, then the task dialog's OK.
                Assert.Equal(DialogResult.OK, Drive(dlg,
                    new[] { edit }.Concat(EditIPPort(dlg, "5123", "btnOk")).Concat(new[] { ok }).ToArray()));

                Assert.Same(task, s.Task);
                // The action list must match the EDeviceActions names one for one, in declaration
                // order.
                Assert.Equal(Enum.GetNames(typeof(EDeviceActions)), actions);
                Assert.Equal("Changed", s.Name);
                Assert.True(s.Enabled);
                Assert.Equal(TimeSpan.FromHours(2), s.Interval);
                DeviceTask dt = (DeviceTask)task;
                Assert.Equal(EConnections.TCPIP, dt.Connection);
                Assert.Equal(5123, IPPortOf(task));
                if (task is SDRTask)
                {
                    Assert.Equal(3, ((SDRTask)task).RightDigits);
                    // Choosing Modbus in the edit step is expected to set the port's framing to 8
                    // data bits and one stop bit.
                    SerialPort port = TestSupport.Port(task, "port");
                    Assert.Equal(8, port.Settings.ByteSize);
                    Assert.Equal(StopBits.One, port.Settings.StopBits);
                }
                if (task is SatlinkTask)
                    Assert.Equal("pw", dt.Password);
                if (task is SatlinkTask)
                    Assert.True(dt.RequiresLogin);
                if (task is MonitorTask)
                    Assert.Equal(3, ((MonitorTask)task).Content);
                if (task is Satlink3Task)
                    Assert.True(((Satlink3Task)task).GroupFormat);
                if (task is XpertTask && !(task is MonitorTask))
                    Assert.Equal(Garvevex.Xpert.EProtocols.Modbus, dt.Protocol);
            }
        }

        /// <summary>
        /// A cancelled connection dialog leaves its value out of the task at OK, and a cancelled
        /// task dialog leaves the entry and task as they were, even after a connection dialog's OK.
        /// </summary>
        [Theory]
        [InlineData(EDeviceTypes.SDR)]
        [InlineData(EDeviceTypes.Satlink)]
        [InlineData(EDeviceTypes.Radar)]
        public void CancelChangesNothing(EDeviceTypes type)
        {
            ScheduleEntry s = MainForm.CreateEntry(type);
            // This variable is reassigned for the second pass, so each dialog is disposed
            // explicitly rather than with using.
            Form dlg = MainForm.CreateTaskDialog(s);
            Task task = s.Task;
            // Read before either dialog runs; both passes compare against it.
            int port = IPPortOf(task);
            Func<bool> rename = delegate { Find<TextBox>(dlg, "textName").Text = "Changed"; return true; };

            // First pass: rename, cancel the connection dialog after typing 5124, then OK. The
            // name must change but the port must not.
            Assert.Equal(DialogResult.OK, Drive(dlg, new[] { rename }.Concat(EditIPPort(dlg, "5124", "btnCancel"))
                .Concat(new Func<bool>[] { delegate { Click(dlg, "btnOk"); return true; } }).ToArray()));
            dlg.Dispose();
            Assert.Equal("Changed", s.Name);
            Assert.Equal(port, IPPortOf(task));
            // Read after the first pass, whose TCP/IP choice was kept by OK. The second pass must
            // leave this value as it is.
            EConnections connection = ((DeviceTask)task).Connection;

            // A distinct name, so that a rename leaking through the second pass's Cancel would
            // show.
            s.Name = "Station";
            dlg = MainForm.CreateTaskDialog(s);
            // Second pass: rename and confirm port 5124 in the connection dialog, then cancel the
            // task dialog. Name, port and connection must all stay as they were.
            Assert.Equal(DialogResult.Cancel, Drive(dlg, new[] { rename }.Concat(EditIPPort(dlg, "5124", "btnOk"))
                .Concat(new Func<bool>[] { delegate { Click(dlg, "btnCancel"); return true; } }).ToArray()));
            dlg.Dispose();
            Assert.Equal("Station", s.Name);
            Assert.Equal(port, IPPortOf(task));
            Assert.Equal(connection, ((DeviceTask)task).Connection);
        }

        [Fact]
        public void OptionsDlgOpensAndReturnsItsValues()
        {
            using (OptionsDlg dlg = new OptionsDlg())
            {
                // Values set through properties before showing must reach the controls and come
                // back out unchanged unless a step edits them.
                dlg.EnableBroadcast = true;
                dlg.BroadcastIPPort = 3271;
                dlg.CustomRedirectorAddressAndPort = true;
                dlg.CustomRedirectorAddress = "127.0.0.1";
                dlg.CustomRedirectorPort = 4000;

                Assert.Equal(DialogResult.OK, Drive(dlg,
                    delegate { Find<CheckBox>(dlg, "checkAutoEventLog").Checked = true; return true; },
                    delegate { Find<TextBox>(dlg, "textRedirIPPort").Text = "4001"; return true; },
                    delegate { Click(dlg, "btnOk"); return true; }));

                Assert.True(dlg.AutoEventLog);
                // Never set here, so it is expected to keep false.
                Assert.False(dlg.AutoLoadSetup);
                Assert.True(dlg.EnableBroadcast);
                Assert.Equal(3271, dlg.BroadcastIPPort);
                Assert.Equal("127.0.0.1", dlg.CustomRedirectorAddress);
                // The typed text 4001 replaces the 4000 set before showing.
                Assert.Equal(4001, dlg.CustomRedirectorPort);
            }
        }
    }
}

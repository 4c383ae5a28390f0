/*
 * Drives the real window as Program.Main makes it: its private handlers are called by reflection,
 * Application.DoEvents pumps, and a timer closes the modal Erweitert dialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Watch = BlueFriendWatch.BlueFriendWatch;

namespace BlueFriendWatch.Tests
{
    /// <summary>
    /// Each test gets a fresh instance, so the constructor and Dispose run around every test. The
    /// watch list and living file sit beside the program's assembly, which is where the window is
    /// expected to read and write them.
    /// </summary>
    public class BlueFriendWatchTests : IDisposable
    {
        /// <summary>
        /// The two watched addresses differ only in their last byte. The constructor lists the
        /// Headset device between them, so Ben is the third line of the device file and index 2 in
        /// a search.
        /// </summary>
        const string Anna = "00:11:22:33:44:55";
        const string Ben = "00:11:22:33:44:77";
        static readonly string folder = Path.GetDirectoryName(typeof(Watch).Assembly.Location);
        static readonly string watchList = Path.Combine(folder, "watcheddevices.xml");
        static readonly string livingFile = Path.Combine(folder, "living.liv");
        /// <summary>
        /// GetTempFileName creates a new empty file with a unique name, so each instance gets its
        /// own device file.
        /// </summary>
        readonly string deviceFile = Path.GetTempFileName();
        Watch window;

        public BlueFriendWatchTests()
        {
            // The variable is process-wide. Setting it makes BluetoothRadio.IsSupported true and
            // points BluetoothClient.DiscoverDevices at this file.
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", deviceFile);
            Devices(Anna + " Handy Anna", "00:11:22:33:44:66 Headset", Ben + " Laptop Ben");
            // File.Delete does not throw for a missing file, so a test starts with no watch list
            // unless it writes one itself.
            File.Delete(watchList);
            File.Delete(livingFile);
        }

        public void Dispose()
        {
            // ToArray copies the collection first, because closing a form removes it from
            // Application.OpenForms during the loop. DoEvents then lets the close messages run
            // before the files are deleted.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                form.Close();
            }
            Application.DoEvents();
            File.Delete(watchList);
            File.Delete(livingFile);
            File.Delete(deviceFile);
        }

        /// <summary>
        /// DiscoverDevices reads the file again on each search, so rewriting it changes what the
        /// next scan finds.
        /// </summary>
        void Devices(params string[] lines)
        {
            File.WriteAllLines(deviceFile, lines);
        }

        static void WatchList(string cycle, string devices)
        {
            File.WriteAllText(watchList, "<Settings cycle=\"" + cycle + "\">" + devices + "</Settings>");
        }

        /// <summary>
        /// Concatenating a bool writes "True" or "False". lastStatus -1 is the value the exit test
        /// later expects to find saved.
        /// </summary>
        static string Device(string address, string name, bool coming, bool going)
        {
            return "<BTDevice Address=\"" + address + "\" Name=\"" + name + "\" OnComing=\"" + coming
                + "\" OnGoing=\"" + going + "\" lastStatus=\"-1\" />";
        }

        /// <summary>
        /// The window is kept in a field so Dispose can reach it through OpenForms. DoEvents lets
        /// the messages from showing it run before the test inspects it.
        /// </summary>
        Watch Open()
        {
            window = new Watch();
            window.Show();
            Application.DoEvents();
            return window;
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field ends in a
        /// NullReferenceException. For T = int the cast unboxes the field's value.
        /// </summary>
        static T Get<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// The owner is passed as sender along with EventArgs.Empty, which fits the (object,
        /// EventArgs) signature of the handlers.
        /// </summary>
        static void Call(object owner, string name)
        {
            owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, new object[] { owner, EventArgs.Empty });
        }

        /// <summary>
        /// Reaching the time limit is not a failure here; each caller asserts on the state
        /// afterwards.
        /// </summary>
        static void PumpUntil(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // Calls the handler that opens Erweitert; a timer reads what the dialog shows, edits it and closes it.
        static string[] ThroughDialog(Watch owner, string handler, string name, bool coming, bool going)
        {
            string[] shown = null;
            // A Windows Forms timer ticks on the UI thread. While the modal dialog is open, Call
            // is blocked, so the ticks are delivered by the dialog's own message loop.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                Erweitert dialog = Application.OpenForms.OfType<Erweitert>().FirstOrDefault();
                // Ticks that come before the dialog appears just wait 200 ms for the next one.
                if (dialog == null)
                {
                    return;
                }
                // The timer is switched off first, so the dialog is read and edited only once.
                timer.Enabled = false;
                // The values are captured before they are edited. shown stays null if no dialog
                // ever opened.
                shown = new string[] { dialog.get_Devname(), dialog.get_evt_coming().ToString(), dialog.get_evt_going().ToString() };
                dialog.put_Devname(name);
                Get<CheckBox>(dialog, "cBalmcoming").Checked = coming;
                Get<CheckBox>(dialog, "cBalmGoing").Checked = going;
                dialog.Close();
            };
            timer.Enabled = true;
            Call(owner, handler);
            // Once Call returns the dialog is closed, so the timer is no longer needed.
            timer.Dispose();
            return shown;
        }

        static ListViewItem Watched(Watch owner, int index)
        {
            return Get<ListView>(owner, "lvDevicesToWatch").Items[index];
        }

        static BTWatchInfo Info(Watch owner, int index)
        {
            return (BTWatchInfo)Watched(owner, index).Tag;
        }

        /// <summary>
        /// NotifyDialog titles its form with the title it is given, so alarms are the forms with
        /// this title. Controls[0] is the label that holds their text.
        /// </summary>
        static Form[] Alarms()
        {
            return Application.OpenForms.Cast<Form>().Where(form => form.Text == "BlueFriendsWatch").ToArray();
        }

        [Fact]
        public void StartShowsTabsAndStartWhenThereIsBluetooth()
        {
            Watch watch = Open();
            Assert.Equal(3, Get<TabControl>(watch, "tabControl1").TabPages.Count);
            MenuItem action = Get<MenuItem>(watch, "mnuAction");
            Assert.Equal("Start", action.Text);
            Assert.True(action.Enabled);
            Assert.Contains("watcheddevices.xml", Get<TextBox>(watch, "logBox").Text);

            // With the variable unset, BluetoothRadio.IsSupported is false. A window built now
            // should disable Start and log that Bluetooth is missing.
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", null);
            Watch without = new Watch();
            Assert.False(Get<MenuItem>(without, "mnuAction").Enabled);
            Assert.Contains("kein Bluetooth gefunden", Get<TextBox>(without, "logBox").Text);
            without.Dispose();
        }

        [Fact]
        public void SecondStartFindsTheShownWindow()
        {
            // IsInstanceRunning is a public static method, so it is invoked with a null target. It
            // should return a non-zero handle while the window is shown and IntPtr.Zero once it is
            // closed, with up to 5 s of pumping for each state.
            MethodInfo isInstanceRunning = typeof(Watch).Assembly.GetType("BlueFriendWatch.Program").GetMethod("IsInstanceRunning");
            Watch watch = Open();
            PumpUntil(() => (IntPtr)isInstanceRunning.Invoke(null, null) != IntPtr.Zero, 5);
            Assert.NotEqual(IntPtr.Zero, (IntPtr)isInstanceRunning.Invoke(null, null));
            watch.Close();
            PumpUntil(() => (IntPtr)isInstanceRunning.Invoke(null, null) == IntPtr.Zero, 5);
            Assert.Equal(IntPtr.Zero, (IntPtr)isInstanceRunning.Invoke(null, null));
        }

        [Fact]
        public void PropertiesEditNameAndAlarms()
        {
            WatchList("20000", Device(Anna, "Handy Anna", true, false));
            Watch watch = Open();
            Watched(watch, 0).Selected = true;
            // The dialog should show the saved name and alarms ("Handy Anna", coming on, going
            // off). The test then sets the name to "Anna" with the alarms swapped.
            string[] shown = ThroughDialog(watch, "mnuItemProperties_Click", "Anna", false, true);
            Assert.Equal(new string[] { "Handy Anna", "True", "False" }, shown);
            Assert.Equal("Anna", Watched(watch, 0).Text);
            Assert.False(Info(watch, 0).get_evt_coming());
            Assert.True(Info(watch, 0).get_evt_going());
        }

        [Fact]
        public void ContextMenuAlarmsFollowTheSelectedDevice()
        {
            WatchList("20000", Device(Anna, "Handy Anna", true, false));
            Watch watch = Open();
            Watched(watch, 0).Selected = true;
            // The handler is called directly so the menu check marks match the selected device
            // before they are read.
            Call(watch, "lvDevicesToWatch_SelectedIndexChanged_1");
            MenuItem coming = Get<MenuItem>(watch, "mnuItemcoming");
            MenuItem going = Get<MenuItem>(watch, "mnuItemGoing");
            Assert.True(coming.Checked);
            Assert.False(going.Checked);

            // Each click toggles its alarm: coming goes from on to off and going from off to on,
            // both in the menu and in the device's BTWatchInfo.
            Call(watch, "mnuItemcoming_Click");
            Call(watch, "mnuItemGoing_Click");
            Assert.False(coming.Checked);
            Assert.True(going.Checked);
            Assert.False(Info(watch, 0).get_evt_coming());
            Assert.True(Info(watch, 0).get_evt_going());
        }

        [Fact]
        public void DeleteRemovesTheSelectedDevice()
        {
            WatchList("20000", Device(Anna, "Handy Anna", true, false) + Device(Ben, "Laptop Ben", true, true));
            Watch watch = Open();
            // Index 1 is Ben, the second device in the file, so only Anna should remain.
            Watched(watch, 1).Selected = true;
            Call(watch, "menuItemDelete_Click");
            ListView watched = Get<ListView>(watch, "lvDevicesToWatch");
            Assert.Equal("Handy Anna", Assert.Single(watched.Items.Cast<ListViewItem>()).Text);
        }

        [Fact]
        public void SearchIntervalIsSaved()
        {
            Watch watch = Open();
            // A value of 30 should be saved as cycle="30000", i.e. milliseconds.
            Get<NumericUpDown>(watch, "numericUpDown1").Value = 30;
            watch.Close();
            Assert.Contains("cycle=\"30000\"", File.ReadAllText(watchList));
        }

        [Fact]
        public void ExitClosesDeletesLivingFileAndSavesUnknownStatus()
        {
            WatchList("20000", Device(Anna, "Handy Anna", true, false));
            File.WriteAllText(livingFile, ".");
            Watch watch = Open();
            // Although the status is set to 1, exit is expected to save lastStatus as -1.
            Info(watch, 0).status = 1;
            Call(watch, "mnuExit_Click");
            Application.DoEvents();
            Assert.True(watch.IsDisposed);
            Assert.False(File.Exists(livingFile));
            Assert.Contains("lastStatus=\"-1\"", File.ReadAllText(watchList));
        }

        [Fact]
        public void TrialClosesTheWindowAfterFifteenMinutes()
        {
            Watch watch = Open();
            // The first tick leaves 14 minutes. The loop adds 13 more ticks (14 in all) and the
            // window stays open, then the 15th tick closes it once DoEvents runs.
            Call(watch, "swtime_Tick");
            Assert.StartsWith("Sharewareversion: noch 14 Minuten", Get<Label>(watch, "label1").Text);
            for (int minute = 2; minute < 15; minute++)
            {
                Call(watch, "swtime_Tick");
            }
            Assert.False(watch.IsDisposed);
            Call(watch, "swtime_Tick");
            Application.DoEvents();
            Assert.True(watch.IsDisposed);
        }

        [Fact]
        public void SearchListsTheDevicesInRange()
        {
            Watch watch = Open();
            // Switching to the second tab is expected to search. It finds the three lines the
            // constructor wrote, in file order.
            Get<TabControl>(watch, "tabControl1").SelectedIndex = 1;
            ListView found = Get<ListView>(watch, "lvDevices");
            Assert.Equal(3, found.Items.Count);
            Assert.Equal(Ben, found.Items[2].Text);
            Assert.Equal("Laptop Ben", found.Items[2].SubItems[1].Text);

            MenuItem watchItem = Get<MenuItem>(watch, "mnuItemWatch");
            found.Items[2].Selected = true;
            Call(watch, "lvDevices_SelectedIndexChanged");
            Assert.True(watchItem.Enabled);
            found.Items[2].Selected = false;
            Call(watch, "lvDevices_SelectedIndexChanged");
            Assert.False(watchItem.Enabled);
        }

        [Fact]
        public void WatchingAFoundDeviceAddsAndSavesIt()
        {
            Watch watch = Open();
            TabControl tabs = Get<TabControl>(watch, "tabControl1");
            tabs.SelectedIndex = 1;
            Get<ListView>(watch, "lvDevices").Items[2].Selected = true;
            // A newly found device opens with its device name and no alarms set. After the test's
            // edit it should be listed grey with image 2, and the window should return to the
            // first tab.
            string[] shown = ThroughDialog(watch, "mnuItemWatch_Click", "Ben", true, false);
            Assert.Equal(new string[] { "Laptop Ben", "False", "False" }, shown);

            ListViewItem item = Watched(watch, 0);
            Assert.Equal("Ben", item.Text);
            Assert.Equal(2, item.ImageIndex);
            Assert.Equal(Color.Gray, item.ForeColor);
            Assert.Equal(Ben, Info(watch, 0).get_address());
            Assert.True(Info(watch, 0).get_evt_coming());
            Assert.False(Info(watch, 0).get_evt_going());
            Assert.Equal(0, tabs.SelectedIndex);
            Assert.Contains("Address=\"" + Ben + "\" Name=\"Ben\" OnComing=\"True\" OnGoing=\"False\"", File.ReadAllText(watchList));
        }

        [Theory]
        [InlineData("2000", 5000)]
        [InlineData("4000", 4000)]
        public void WatchListIsReadBack(string cycle, int cycletime)
        {
            WatchList(cycle, Device(Ben, "Laptop Ben", false, true));
            Watch watch = Open();
            Assert.Equal("Laptop Ben", Watched(watch, 0).Text);
            Assert.Equal(Ben, Info(watch, 0).get_address());
            Assert.False(Info(watch, 0).get_evt_coming());
            Assert.True(Info(watch, 0).get_evt_going());
            Assert.Equal(cycletime, Get<int>(watch, "cycletime"));
        }

        [Fact]
        public void MonitoringAlarmsWhenWatchedDevicesComeAndGo()
        {
            WatchList("3000", Device(Anna, "Handy Anna", true, true) + Device(Ben, "Laptop Ben", true, true));
            // Anna is in range and Ben is not. The other two lines are devices that are not
            // watched.
            Devices(Anna + " Handy Anna", "00:11:22:33:44:66 Headset", "00:11:22:33:44:88 Drucker");
            Watch watch = Open();
            MenuItem action = Get<MenuItem>(watch, "mnuAction");
            // Start is expected to create the living file, whose presence keeps IsPowerOff
            // looping.
            Call(watch, "mnuAction_Click");
            Assert.Equal("Stop", action.Text);
            Assert.True(File.Exists(livingFile));

            PumpUntil(() => Watched(watch, 0).ImageIndex == 1, 15);
            Assert.Equal(Color.Green, Watched(watch, 0).ForeColor);
            Assert.Equal(0, Watched(watch, 1).ImageIndex);
            Assert.Equal(Color.Red, Watched(watch, 1).ForeColor);

            // Anna leaves and Ben arrives, so both going and coming alarms should fire. The texts
            // are sorted so the check does not depend on which window opened first.
            Devices(Ben + " Laptop Ben");
            PumpUntil(() => Alarms().Length == 2, 20);
            Assert.Equal(Color.Red, Watched(watch, 0).ForeColor);
            Assert.Equal(Color.Green, Watched(watch, 1).ForeColor);
            Assert.Equal(new string[] { "Handy Anna hat Ihre Reichweite verlassen!", "Laptop Ben wurde in Ihrer Reichweite gefunden" },
                Alarms().Select(alarm => alarm.Controls[0].Text).OrderBy(text => text).ToArray());

            // Turning off exactly the two alarms that swapping back would raise means no new alarm
            // should appear.
            Info(watch, 0).put_evt_coming(false);
            Info(watch, 1).put_evt_going(false);
            Devices(Anna + " Handy Anna");
            PumpUntil(() => Watched(watch, 0).ImageIndex == 1 && Watched(watch, 1).ImageIndex == 0, 15);
            // The extra 3 s of pumping gives a late alarm time to show before the count is
            // checked.
            PumpUntil(() => false, 3);
            Assert.Equal(2, Alarms().Length);

            // Stop is expected to delete the living file, which lets the power helper end.
            Call(watch, "mnuAction_Click");
            Assert.Equal("Start", action.Text);
            Assert.False(File.Exists(livingFile));
        }
    }
}

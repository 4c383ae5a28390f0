/*
 * Watches a list of chosen Bluetooth devices and reports when each one comes into range or leaves
 * it. While the running flag is set, a background thread repeatedly runs a discovery, stores the
 * found addresses in the shared addresses list under a lock and raises the check flag. A
 * two-second UI timer then matches each watched entry's address against that list and updates its
 * status, icon and colour, showing a notification when the status changes. Watched entries live in
 * a list view whose item tags hold BTWatchInfo objects, and they are loaded from and saved to
 * watcheddevices.xml next to the executable. A second tab lists discovered devices that can be
 * added to the watch list, and a third holds the log and the cycle setting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


using System.Diagnostics;
using System.Threading;
using InTheHand.Net.Bluetooth;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using System.ComponentModel;
using System.Collections.Generic;
using Microsoft.WindowsCE.Forms;

namespace BlueFriendWatch
{
    public class BlueFriendWatch : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem mnuAction;
        private System.Windows.Forms.MenuItem mnuExit;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.Panel panel2Fill;
        private System.Windows.Forms.Panel panel1Top;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.TextBox logBox;
        private ImageList imageList1;
        private TabPage tabPage3;
        private Panel panel4;
        private ListView lvDevices;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader5;
        private Panel panel3Top;
        private Label label2;
        private ContextMenu ctMenuDevList;
        private MenuItem mnuItemWatch;
        private ContextMenu ctMenuWatchedDevList;
        private MenuItem menuItemDelete;
        private MenuItem mnuItemProperties;
        private MenuItem mnuItemcoming;
        private MenuItem mnuItemGoing;
        private System.Windows.Forms.Timer AfterDeviceCheckTimer;
        /// <summary>
        /// Created and closed by the background thread on each discovery cycle, so it is replaced
        /// every cycle.
        /// </summary>
        public InTheHand.Net.Sockets.BluetoothClient btc;
        /// <summary>
        /// Result of the latest background discovery; it is reassigned on each doubling pass, so
        /// between passes it can hold a capped result.
        /// </summary>
        public InTheHand.Net.Sockets.BluetoothDeviceInfo[] bdi;
        /// <summary>
        /// Thirty-second timer, enabled after a device-tab discovery, that sets
        /// deviceUpdateIsNeeded again and then switches itself off.
        /// </summary>
        private System.Windows.Forms.Timer deviceUpdateNeeded;
        private ListView lvDevicesToWatch;
        private Label label3;
        private NumericUpDown numericUpDown1;
        private Label label4;
        private ColumnHeader columnHeader1;
        /// <summary>
        /// Runs checkAvailibleDevices for the life of the form; IsBackground lets the process end
        /// while it is sleeping or discovering.
        /// </summary>
        private System.Threading.Thread myThread;
        /// <summary>
        /// Addresses from the latest discovery; the background thread writes them and
        /// AfterDeviceCheckTimer_Tick reads them, and both lock on this list.
        /// </summary>
        private List<string> addresses;
        private System.Windows.Forms.Timer swtime;
        private Label label5;
        /// <summary>
        /// Set and cleared by mnuAction_Click; the background loop only discovers while it is true.
        /// </summary>
        private bool running;
        private CheckBox ScanOnPowerOff;
        /// <summary>
        /// Raised by the background thread after its first completed discovery; until then the
        /// comparison timer returns at once, so entries are not marked absent against a still-empty
        /// address list.
        /// </summary>
        private bool check;
        /// <summary>
        /// Path of a file that is rewritten every ten seconds while watching and deleted on Stop or
        /// on closing.
        /// </summary>
        private string livingfile;

        private System.Windows.Forms.Timer living;


        /// <summary>
        /// Disposes the designer components only on an explicit Dispose, not from finalization.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code
        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung. 
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BlueFriendWatch));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.mnuAction = new System.Windows.Forms.MenuItem();
            this.mnuExit = new System.Windows.Forms.MenuItem();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.panel2Fill = new System.Windows.Forms.Panel();
            this.lvDevicesToWatch = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.ctMenuWatchedDevList = new System.Windows.Forms.ContextMenu();
            this.menuItemDelete = new System.Windows.Forms.MenuItem();
            this.mnuItemProperties = new System.Windows.Forms.MenuItem();
            this.mnuItemcoming = new System.Windows.Forms.MenuItem();
            this.mnuItemGoing = new System.Windows.Forms.MenuItem();
            this.imageList1 = new System.Windows.Forms.ImageList();
            this.panel1Top = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.panel4 = new System.Windows.Forms.Panel();
            this.lvDevices = new System.Windows.Forms.ListView();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.ctMenuDevList = new System.Windows.Forms.ContextMenu();
            this.mnuItemWatch = new System.Windows.Forms.MenuItem();
            this.panel3Top = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.label5 = new System.Windows.Forms.Label();
            this.ScanOnPowerOff = new System.Windows.Forms.CheckBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.numericUpDown1 = new System.Windows.Forms.NumericUpDown();
            this.logBox = new System.Windows.Forms.TextBox();
            this.AfterDeviceCheckTimer = new System.Windows.Forms.Timer();
            this.deviceUpdateNeeded = new System.Windows.Forms.Timer();
            this.swtime = new System.Windows.Forms.Timer();
            this.living = new System.Windows.Forms.Timer();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.panel2Fill.SuspendLayout();
            this.panel1Top.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.panel4.SuspendLayout();
            this.panel3Top.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.mnuAction);
            this.mainMenu1.MenuItems.Add(this.mnuExit);
            // 
            // mnuAction
            // 
            resources.ApplyResources(this.mnuAction, "mnuAction");
            this.mnuAction.Click += new System.EventHandler(this.mnuAction_Click);
            // 
            // mnuExit
            // 
            resources.ApplyResources(this.mnuExit, "mnuExit");
            this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Controls.Add(this.tabPage2);
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.panel2Fill);
            this.tabPage1.Controls.Add(this.panel1Top);
            resources.ApplyResources(this.tabPage1, "tabPage1");
            this.tabPage1.Name = "tabPage1";
            // 
            // panel2Fill
            // 
            this.panel2Fill.Controls.Add(this.lvDevicesToWatch);
            resources.ApplyResources(this.panel2Fill, "panel2Fill");
            this.panel2Fill.Name = "panel2Fill";
            // 
            // lvDevicesToWatch
            // 
            this.lvDevicesToWatch.Columns.Add(this.columnHeader1);
            this.lvDevicesToWatch.ContextMenu = this.ctMenuWatchedDevList;
            resources.ApplyResources(this.lvDevicesToWatch, "lvDevicesToWatch");
            this.lvDevicesToWatch.FullRowSelect = true;
            this.lvDevicesToWatch.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvDevicesToWatch.LargeImageList = this.imageList1;
            this.lvDevicesToWatch.Name = "lvDevicesToWatch";
            this.lvDevicesToWatch.SmallImageList = this.imageList1;
            this.lvDevicesToWatch.SelectedIndexChanged += new System.EventHandler(this.lvDevicesToWatch_SelectedIndexChanged_1);
            // 
            // columnHeader1
            // 
            resources.ApplyResources(this.columnHeader1, "columnHeader1");
            // 
            // ctMenuWatchedDevList
            // 
            this.ctMenuWatchedDevList.MenuItems.Add(this.menuItemDelete);
            this.ctMenuWatchedDevList.MenuItems.Add(this.mnuItemProperties);
            this.ctMenuWatchedDevList.MenuItems.Add(this.mnuItemcoming);
            this.ctMenuWatchedDevList.MenuItems.Add(this.mnuItemGoing);
            this.ctMenuWatchedDevList.Popup += new System.EventHandler(this.ctMenuWatchedDevList_Popup);
            // 
            // menuItemDelete
            // 
            resources.ApplyResources(this.menuItemDelete, "menuItemDelete");
            this.menuItemDelete.Click += new System.EventHandler(this.menuItemDelete_Click);
            // 
            // mnuItemProperties
            // 
            resources.ApplyResources(this.mnuItemProperties, "mnuItemProperties");
            this.mnuItemProperties.Click += new System.EventHandler(this.mnuItemProperties_Click);
            // 
            // mnuItemcoming
            // 
            resources.ApplyResources(this.mnuItemcoming, "mnuItemcoming");
            this.mnuItemcoming.Click += new System.EventHandler(this.mnuItemcoming_Click);
            // 
            // mnuItemGoing
            // 
            resources.ApplyResources(this.mnuItemGoing, "mnuItemGoing");
            this.mnuItemGoing.Click += new System.EventHandler(this.mnuItemGoing_Click);
            // 
            // imageList1
            // 
            resources.ApplyResources(this.imageList1, "imageList1");
            this.imageList1.Images.Clear();
            this.imageList1.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource"))));
            this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
            this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource2"))));
            // 
            // panel1Top
            // 
            this.panel1Top.Controls.Add(this.label1);
            resources.ApplyResources(this.panel1Top, "panel1Top");
            this.panel1Top.Name = "panel1Top";
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.SystemColors.ActiveBorder;
            resources.ApplyResources(this.label1, "label1");
            this.label1.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.label1.Name = "label1";
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.panel4);
            this.tabPage3.Controls.Add(this.panel3Top);
            resources.ApplyResources(this.tabPage3, "tabPage3");
            this.tabPage3.Name = "tabPage3";
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.lvDevices);
            resources.ApplyResources(this.panel4, "panel4");
            this.panel4.Name = "panel4";
            // 
            // lvDevices
            // 
            this.lvDevices.Columns.Add(this.columnHeader4);
            this.lvDevices.Columns.Add(this.columnHeader5);
            this.lvDevices.ContextMenu = this.ctMenuDevList;
            resources.ApplyResources(this.lvDevices, "lvDevices");
            this.lvDevices.FullRowSelect = true;
            this.lvDevices.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvDevices.Name = "lvDevices";
            this.lvDevices.View = System.Windows.Forms.View.Details;
            this.lvDevices.SelectedIndexChanged += new System.EventHandler(this.lvDevices_SelectedIndexChanged);
            // 
            // columnHeader4
            // 
            resources.ApplyResources(this.columnHeader4, "columnHeader4");
            // 
            // columnHeader5
            // 
            resources.ApplyResources(this.columnHeader5, "columnHeader5");
            // 
            // ctMenuDevList
            // 
            this.ctMenuDevList.MenuItems.Add(this.mnuItemWatch);
            this.ctMenuDevList.Popup += new System.EventHandler(this.ctMenuDevList_Popup);
            // 
            // mnuItemWatch
            // 
            resources.ApplyResources(this.mnuItemWatch, "mnuItemWatch");
            this.mnuItemWatch.Click += new System.EventHandler(this.mnuItemWatch_Click);
            // 
            // panel3Top
            // 
            this.panel3Top.Controls.Add(this.label2);
            resources.ApplyResources(this.panel3Top, "panel3Top");
            this.panel3Top.Name = "panel3Top";
            // 
            // label2
            // 
            this.label2.BackColor = System.Drawing.SystemColors.ActiveBorder;
            resources.ApplyResources(this.label2, "label2");
            this.label2.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.label2.Name = "label2";
            this.label2.ParentChanged += new System.EventHandler(this.label2_ParentChanged);
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.label5);
            this.tabPage2.Controls.Add(this.ScanOnPowerOff);
            this.tabPage2.Controls.Add(this.label4);
            this.tabPage2.Controls.Add(this.label3);
            this.tabPage2.Controls.Add(this.numericUpDown1);
            this.tabPage2.Controls.Add(this.logBox);
            resources.ApplyResources(this.tabPage2, "tabPage2");
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Click += new System.EventHandler(this.tabPage2_Click);
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // ScanOnPowerOff
            // 
            resources.ApplyResources(this.ScanOnPowerOff, "ScanOnPowerOff");
            this.ScanOnPowerOff.Name = "ScanOnPowerOff";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // numericUpDown1
            // 
            this.numericUpDown1.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
            resources.ApplyResources(this.numericUpDown1, "numericUpDown1");
            this.numericUpDown1.Maximum = new decimal(new int[] {
            3600,
            0,
            0,
            0});
            this.numericUpDown1.Minimum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.numericUpDown1.Name = "numericUpDown1";
            this.numericUpDown1.Value = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.numericUpDown1.ValueChanged += new System.EventHandler(this.numericUpDown1_ValueChanged);
            // 
            // logBox
            // 
            this.logBox.BackColor = System.Drawing.Color.Black;
            resources.ApplyResources(this.logBox, "logBox");
            this.logBox.ForeColor = System.Drawing.Color.Lime;
            this.logBox.Name = "logBox";
            // 
            // AfterDeviceCheckTimer
            // 
            this.AfterDeviceCheckTimer.Enabled = true;
            this.AfterDeviceCheckTimer.Interval = 2000;
            this.AfterDeviceCheckTimer.Tick += new System.EventHandler(this.AfterDeviceCheckTimer_Tick);
            // 
            // deviceUpdateNeeded
            // 
            this.deviceUpdateNeeded.Interval = 30000;
            this.deviceUpdateNeeded.Tick += new System.EventHandler(this.deviceUpdateNeeded_Tick);
            // 
            // swtime
            // 
            this.swtime.Enabled = true;
            this.swtime.Interval = 60000;
            this.swtime.Tick += new System.EventHandler(this.swtime_Tick);
            // 
            // living
            // 
            this.living.Interval = 10000;
            this.living.Tick += new System.EventHandler(this.living_Tick);
            // 
            // BlueFriendWatch
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.tabControl1);
            this.Menu = this.mainMenu1;
            this.Name = "BlueFriendWatch";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.BlueFriendWatch_Closing);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.panel2Fill.ResumeLayout(false);
            this.panel1Top.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.panel4.ResumeLayout(false);
            this.panel3Top.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Switches the primary radio off when the form is finalized; any exception, such as one
        /// caused by missing Bluetooth hardware, is ignored.
        /// </summary>
        ~BlueFriendWatch()
        {
            try
            {
                BluetoothRadio.PrimaryRadio.Mode = RadioMode.PowerOff;
            }
            catch
            {}
            
        }
        #endregion

        /// <summary>
        /// Milliseconds between background discoveries. It is set from numericUpDown1 (seconds
        /// times 1000) and from the Settings element of the XML file, and it is passed to
        /// IsPowerOff.exe in whole seconds.
        /// </summary>
        private int cycletime = 20000;
        /// <summary>
        /// Minutes left on the countdown; swtime_Tick lowers it once per 60-second tick.
        /// </summary>
        private int sw_time = 15;
        /// <summary>
        /// While true, the countdown closes the application when it reaches zero; the constructor's
        /// file check can clear it.
        /// </summary>
        private bool sw = true;

        /// <summary>
        /// Gates the blocking discovery on the device tab: the discovery clears it, and
        /// deviceUpdateNeeded sets it again 30 seconds later, so flipping between tabs does not
        /// rescan every time.
        /// </summary>
        private bool deviceUpdateIsNeeded = true;

        /// <summary>
        /// The thread starts last, after ReadWatchedDevices, so its first sleep already uses any
        /// cycle time saved in the XML file.
        /// </summary>
        public BlueFriendWatch()
        {
            cycletime = 20000;
            running = false;
            addresses = new List<string>();
            //
            // Erforderlich für die Unterstützung des Windows Form-Designer
            //
            InitializeComponent();
            string exPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            livingfile = exPath + "\\"+"living.liv";

            try
            {
                // A match between the first line of blauwurst.dll beside the executable and the
                // fixed string below clears sw; a missing or unreadable file falls into the empty
                // catch and leaves sw true.
                System.IO.TextReader reader = new System.IO.StreamReader(exPath + "\\blauwurst.dll");
                string s = reader.ReadLine();
                if(s == "function blauwurst::run durch::end function")
                {
                    sw = false;
                }

                reader.Close();
            }catch
            {
                ;
            }

           
            // With no Bluetooth stack, Start/Stop is disabled, so running never becomes true and
            // the background thread only sleeps.
            if (!BluetoothRadio.IsSupported)
            {
                mnuAction.Enabled = false;

                InfoLog("kein Bluetooth gefunden");
            }
            else
            {
                // A powered-off radio is switched to connectable so that discovery can run.
                if (BluetoothRadio.PrimaryRadio.Mode == RadioMode.PowerOff)
                {
                    BluetoothRadio.PrimaryRadio.Mode = RadioMode.Connectable;
                }
            }
            ReadWatchedDevices();

            myThread = new Thread(new ThreadStart(checkAvailibleDevices));
            myThread.IsBackground = true;
            myThread.Start();

        }





        private void menuItem2_Click(object sender, System.EventArgs e)
        {
        }


        /// <summary>
        /// With a radio present, disables both Start/Stop and Exit; without one, it logs a message
        /// and disables only Start/Stop.
        /// </summary>
        private void SearchDevices()
        {
            if (!BluetoothRadio.IsSupported)
            {
                mnuAction.Enabled = false;

                InfoLog("kein Bluetooth gefunden");
                return;
            }
            mnuAction.Enabled = false;
            mnuExit.Enabled = false;

            


        }

            


        /// <summary>
        /// Close raises Closing, which stops the living timer, deletes the living file and saves
        /// the list before Application.Exit runs.
        /// </summary>
        private void mnuExit_Click(object sender, System.EventArgs e)
        {
            this.Close();
            Application.Exit();

        }

        /// <summary>
        /// Appends one line and moves the caret to the end so the box scrolls to the newest entry;
        /// Refresh repaints at once, even during blocking work on the UI thread.
        /// </summary>
        public void InfoLog(string info)
        {
            logBox.Text = logBox.Text + info + "\r\n";
            logBox.SelectionStart = logBox.Text.Length -1;
            logBox.ScrollToCaret();
            logBox.Refresh();
        }

        private void label2_ParentChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Watching is offered only while at least one discovered device is selected.
        /// </summary>
        private void lvDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lvDevices.SelectedIndices.Count > 0)
            {
                mnuItemWatch.Enabled = true;
            }
            else
            {
                mnuItemWatch.Enabled = false;
            }
        }

        /// <summary>
        /// New entries start grey with image 2 until AfterDeviceCheckTimer_Tick records a status
        /// for them and switches them to green with image 1 or red with image 0.
        /// </summary>
        private void AddItemToWatchList(ref string address, ref string name, bool evt_going, bool evt_coming)
        {
            BTWatchInfo info = new BTWatchInfo(address, evt_going, evt_coming);
            ListViewItem item = new ListViewItem();
            item.Text = name;
            item.Tag = info;
            item.ImageIndex = 2;
            item.ForeColor = Color.Gray;
            lvDevicesToWatch.Items.Add(item);
        }

        /// <summary>
        /// For each selected discovered device, column 0 holds the address and column 1 the name.
        /// The dialog starts with both events off and lets the user edit the name, and the result
        /// becomes a new entry. An address already on the watch list is added again as a second
        /// entry. Afterwards the watch tab is shown and the list is saved with current statuses.
        /// </summary>
        private void mnuItemWatch_Click(object sender, EventArgs e)
        {
            ListView.SelectedIndexCollection indices = lvDevices.SelectedIndices;
            foreach (int index in indices)
            {
                string dev_prop_name = lvDevices.Items[index].SubItems[1].Text;
                string dev_prop_address = lvDevices.Items[index].SubItems[0].Text;
                

                Erweitert p = new Erweitert(false, false);
                p.put_Devname(dev_prop_name);
                p.ShowDialog();

                dev_prop_name = p.get_Devname();

                // baue Tag
                AddItemToWatchList(ref dev_prop_address, ref dev_prop_name, p.get_evt_going(), p.get_evt_coming());
            }

            tabControl1.SelectedIndex = 0;
            SaveWatchedDevices(false, false);
        }

        /// <summary>
        /// The check marks mirror only the first selected entry. If its tag is not a BTWatchInfo,
        /// the cast throws, which disables just the two event toggles while Delete and Properties
        /// stay enabled.
        /// </summary>
        private void lvDevicesToWatch_SelectedIndexChanged_1(object sender, EventArgs e)
        {

            ListView.SelectedIndexCollection indices = lvDevicesToWatch.SelectedIndices;

            if (indices.Count > 0)
            {

                try
                {
                    BTWatchInfo info = (BTWatchInfo)lvDevicesToWatch.Items[indices[0]].Tag;
                    mnuItemcoming.Checked = info.get_evt_coming();
                    mnuItemGoing.Checked = info.get_evt_going();
                    mnuItemcoming.Enabled = true;
                    mnuItemGoing.Enabled = true;
                }
                catch
                {
                    mnuItemcoming.Enabled = false;
                    mnuItemGoing.Enabled = false;
                }

                menuItemDelete.Enabled = true;
                mnuItemProperties.Enabled = true;


            }
            else
            {

                menuItemDelete.Enabled = false;
                mnuItemcoming.Enabled = false;
                mnuItemGoing.Enabled = false;
                mnuItemProperties.Enabled = false;

            }
        }

        /// <summary>
        /// The dialog is preloaded with the entry's name and both event flags, and the edited
        /// values are written back; changes stay in memory until the next save.
        /// </summary>
        private void mnuItemProperties_Click(object sender, EventArgs e)
        {
            ListView.SelectedIndexCollection indices = lvDevicesToWatch.SelectedIndices;
            
            foreach (int index in indices)
            {
                string dev_prop_name = lvDevicesToWatch.Items[index].Text;
                BTWatchInfo info = (BTWatchInfo)lvDevicesToWatch.Items[index].Tag;

                Erweitert p = new Erweitert(info.get_evt_coming(), info.get_evt_going());
                p.put_Devname(dev_prop_name);
                p.ShowDialog();
                lvDevicesToWatch.Items[index].Text = p.get_Devname();
                info.put_evt_coming(p.get_evt_coming());
                info.put_evt_going(p.get_evt_going());
                lvDevicesToWatch.Items[index].Tag = info;
                
            }
            tabControl1.SelectedIndex = 0;

        }

        private void ctMenuWatchedDevList_Popup(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The mark is flipped first and its new state is then copied to every selected entry, so a
        /// multi-selection ends with one shared value even if the entries differed before.
        /// </summary>
        private void mnuItemcoming_Click(object sender, EventArgs e)
        {
            mnuItemcoming.Checked = !mnuItemcoming.Checked;
            ListView.SelectedIndexCollection indices = lvDevicesToWatch.SelectedIndices;
            foreach (int index in indices)
            {
                BTWatchInfo info = (BTWatchInfo)lvDevicesToWatch.Items[index].Tag;
                info.put_evt_coming(mnuItemcoming.Checked);
                lvDevicesToWatch.Items[index].Tag = info;
            }
        }

        /// <summary>
        /// Same as for coming: flip the mark, then give every selected entry its new value.
        /// </summary>
        private void mnuItemGoing_Click(object sender, EventArgs e)
        {
            mnuItemGoing.Checked = !mnuItemGoing.Checked;
            ListView.SelectedIndexCollection indices = lvDevicesToWatch.SelectedIndices;
            foreach (int index in indices)
            {
                BTWatchInfo info = (BTWatchInfo)lvDevicesToWatch.Items[index].Tag;
                info.put_evt_going(mnuItemGoing.Checked);
                lvDevicesToWatch.Items[index].Tag = info;
            }

        }

        /// <summary>
        /// Discovery loop for the background thread; when running is false, it only sleeps.
        /// </summary>
        private void checkAvailibleDevices()
        {
            while (true)
            {
                if (running)
                {
                    // Initialisiere BT Device
                    btc = new BluetoothClient();
                    // Discovery is capped at count devices, including remembered and unknown ones.
                    // When exactly count come back, there may be more, so the cap doubles and
                    // discovery repeats. With 5 devices in range, cap 2 returns 2, cap 4 returns
                    // 4, cap 8 returns 5, and the loop ends.
                    int count = 2;
                    bdi = btc.DiscoverDevices(count, false, true, true);

                    while (bdi.Length == count)
                    {
                        count = count * 2;
                        bdi = btc.DiscoverDevices(count, false, true, true);
                    }
                    btc.Close();

                    // The list is cleared and refilled inside one lock, so the UI timer never
                    // reads a half-filled list.
                    lock (addresses)
                    {
                        addresses.Clear();
                        foreach (BluetoothDeviceInfo dev in bdi)
                        {
                            addresses.Add(dev.DeviceAddress.ToString());
                        }
                    }


                    check = true;
                }
                // The thread sleeps even while stopped, so after Start it can take up to one cycle
                // before the first discovery.
                Thread.Sleep(cycletime);
            }
        }

        private void cycle_Tick(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Runs only when page index 1 is selected, which is tabPage3 by the order the pages were
        /// added, and only while deviceUpdateIsNeeded is set. The uncapped DiscoverDevices call
        /// blocks the UI thread, so Update repaints first and a wait cursor is shown.
        /// </summary>
        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (tabControl1.SelectedIndex != 1)
            {
                return;
            }
            if (!deviceUpdateIsNeeded) { return; }
            deviceUpdateIsNeeded = false;
            Update();
            BluetoothClient client = new BluetoothClient();
            lvDevices.Items.Clear();
            Cursor.Current = Cursors.WaitCursor;
            BluetoothDeviceInfo[] found = client.DiscoverDevices();
            client.Close();

            foreach (BluetoothDeviceInfo dev in found)
            {
                String address_str = dev.DeviceAddress.ToString();
                String address_name = dev.DeviceName;
                bool isDevOnWatch = false;
                if (!isDevOnWatch)
                {
                    ListViewItem item = new ListViewItem(address_str);
                    item.SubItems.Add(address_name);
                    lvDevices.Items.Add(item);
                }

            }
            Update();
            Cursor.Current = Cursors.Default;
            // Starts the 30-second hold-off after which the next visit to this tab rescans.
            this.deviceUpdateNeeded.Enabled = true;
        }

        /// <summary>
        /// Saving with close set to true writes lastStatus -1 for every entry; File.Delete does not
        /// throw if the living file does not exist.
        /// </summary>
        private void BlueFriendWatch_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            living.Enabled = false;
            System.IO.File.Delete(livingfile);
            SaveWatchedDevices(true,true);
        }


        /// <summary>
        /// Each BTDevice element with at least four attributes becomes a watch entry, and missing
        /// OnGoing or OnComing attributes convert to false. The Settings element sets cycletime: a
        /// missing attribute converts to 0 and anything under 3000 becomes 5000, while unparsable
        /// text falls back to 20000. Any other failure, such as a missing file, is logged and keeps
        /// the entries read up to that point.
        /// </summary>
        private void ReadWatchedDevices()
        {
            System.Xml.XmlTextReader reader = null;
            try
            {
                string exPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                reader = new System.Xml.XmlTextReader(exPath + "\\"+"watcheddevices.xml");
                while (reader.Read())
                {
                    if (reader.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        if (reader.Name == "BTDevice")
                        {
                            if (reader.AttributeCount >= 4)
                            {
                                string dev_addr = reader.GetAttribute("Address");
                                string dev_name = reader.GetAttribute("Name");
                                bool dev_evt_going = Convert.ToBoolean(reader.GetAttribute("OnGoing"));
                                bool dev_evt_comming = Convert.ToBoolean(reader.GetAttribute("OnComing"));

                                AddItemToWatchList(ref dev_addr, ref dev_name, dev_evt_going, dev_evt_comming);
                            }
                        }
                        if (reader.Name == "Settings")
                        {
                            try
                            {
                                cycletime = Convert.ToInt32(reader.GetAttribute("cycle"));
                                if (cycletime < 3000) { cycletime = 5000; }
                            }
                            catch
                            {
                                cycletime = 20000;
                            }

                        }
                        

                    }
                }
            }
            catch (Exception e)
            {
                InfoLog(e.Message);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Overwrites watcheddevices.xml with a Settings root that carries the cycle and has one
        /// BTDevice child per entry in list order. lastStatus is -1 when close is true and the
        /// entry's current status otherwise. Any failure is shown in a message box.
        /// </summary>
        private void SaveWatchedDevices(bool close, bool stop)
        {
            try
            {
                string exPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(exPath + "\\" + "watcheddevices.xml", System.Text.Encoding.UTF8);
                writer.Formatting = System.Xml.Formatting.Indented;
                writer.Indentation = 3;
                writer.IndentChar = ' ';
                writer.WriteStartDocument(true);
                writer.WriteStartElement("Settings");
                writer.WriteAttributeString("cycle", cycletime.ToString());

                foreach (ListViewItem item in lvDevicesToWatch.Items)
                {
                    BTWatchInfo watchdata = (BTWatchInfo)item.Tag;
                    writer.WriteStartElement("BTDevice");
                    writer.WriteAttributeString("Address", watchdata.get_address());
                    writer.WriteAttributeString("Name", item.Text);
                    writer.WriteAttributeString("OnComing", watchdata.get_evt_coming().ToString());
                    writer.WriteAttributeString("OnGoing", watchdata.get_evt_going().ToString());
                    if (close)
                    {
                        writer.WriteAttributeString("lastStatus", "-1");
                    }
                    else
                    {
                        writer.WriteAttributeString("lastStatus", watchdata.status.ToString());
                    }
                    writer.WriteEndElement();

                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Close();


            }
            catch (Exception e)
            {
                MessageBox.Show("Speichern fehlgeschlagen " + e.Message);
            }
        }

        /// <summary>
        /// Switches on the menu text. Start sets running, enables the living timer and writes the
        /// living file at once, launches IsPowerOff.exe with the cycle in whole seconds (20000 ms
        /// gives "20", 2500 ms gives "2"), and saves. Stop removes the living file and saves.
        /// </summary>
        private void mnuAction_Click(object sender, EventArgs e)
        {
            if (mnuAction.Text == "Start")
            {
                mnuAction.Text = "Stop";
                running = true;
                living.Enabled = true;
                ActualizeLivingFile();
                string exPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                int waittime = cycletime / 1000;
                System.Diagnostics.Process.Start(exPath + "\\"+"IsPowerOff.exe", waittime.ToString());
                SaveWatchedDevices(false, false);
            }
            else
            {
                living.Enabled = false;
                System.IO.File.Delete(livingfile);
                mnuAction.Text = "Start";
                running = false;
                SaveWatchedDevices(false, true);
            }
        }

        /// <summary>
        /// The timer is switched off during the pass, which can show notifications and save the
        /// file, and switched back on afterwards. Status 1 means in range and 0 out of range; -1
        /// marks an entry whose next change is recorded without a notification.
        /// </summary>
        private void AfterDeviceCheckTimer_Tick(object sender, EventArgs e)
        {
            if (!check)
            {
                return;
            }

            if (!running)
            {
                return;
            }
            AfterDeviceCheckTimer.Enabled = false;
            foreach (ListViewItem item in lvDevicesToWatch.Items)
            {
                bool deviceFounded = false;
                BTWatchInfo info = (BTWatchInfo)item.Tag;
                lock (addresses)
                {
                    foreach (string address in addresses)
                    {
                        if (info.get_address() == address)
                        {
                            deviceFounded = true;
                            break;
                        }
                    }
                }

                if (deviceFounded) // Gerät ist in Reichweite
                {
                    // The icon, colour and status change only on a transition; an entry already at
                    // 1 is left untouched.
                    if (info.status != 1)// gerät war nicht in Reichweite
                    {
                        // An entry at -1 moves to 1 silently. An entry at 0 moves to 1 and, if the
                        // coming event is on, triggers a notification and a save.
                        if (info.status != -1)
                        {
                            if (info.get_evt_coming())
                            {

                                UserNotifications.UserNotifications.NotifyDialog("BlueFriendsWatch", item.Text + " wurde in Ihrer Reichweite gefunden", DateTime.Now.AddSeconds(2));
                                SaveWatchedDevices(false, false);

                            }
                        }
                        info.status = 1;
                        item.Tag = info;
                        item.ImageIndex = 1;
                        item.ForeColor = Color.Green;


                    }
                }
                else // Gerät ist nicht in Reichweite
                {
                    // Mirror of the in-range case: a drop from 1 to 0 notifies when the going
                    // event is on, and a drop from -1 is recorded silently.
                    if (info.status != 0)// gerät war in Reichweite
                    {
                        if (info.status != -1)
                        {
                            if (info.get_evt_going())
                            {



                                UserNotifications.UserNotifications.NotifyDialog("BlueFriendsWatch", item.Text + " hat Ihre Reichweite verlassen!", DateTime.Now.AddSeconds(2));
                                SaveWatchedDevices(false,false);

                            }
                        }
                        info.status = 0;
                        item.Tag = info;
                        item.ImageIndex = 0;
                        item.ForeColor = Color.Red;

                    }

                }
                
            
            
            }
            AfterDeviceCheckTimer.Enabled = true;

        }

        /// <summary>
        /// One-shot: re-allows the device-tab discovery and then stops until that discovery enables
        /// it again.
        /// </summary>
        private void deviceUpdateNeeded_Tick(object sender, EventArgs e)
        {
            deviceUpdateNeeded.Enabled = false;
            deviceUpdateIsNeeded = true;
        }

        private void mnuItemcoming_Click_1(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Removes from the highest selected index down, so each removal leaves the indices still
        /// to be removed unchanged; the file is updated only at the next save.
        /// </summary>
        private void menuItemDelete_Click(object sender, EventArgs e)
        {

            ListView.SelectedIndexCollection indices = lvDevicesToWatch.SelectedIndices;
            for (int i = indices.Count - 1; i >= 0; i--)
            {
                lvDevicesToWatch.Items.RemoveAt(indices[i]);
            }

        }

        /// <summary>
        /// Hides the notification that sent a response.
        /// </summary>
        private void notification1_ResponseSubmitted(object sender, ResponseSubmittedEventArgs e)
        {
            Notification notification1 = (Notification)sender;
            notification1.Visible = false;
        }

        private void tabPage2_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The spinner's seconds (10 to 3600 in steps of 10) become milliseconds; the background
        /// thread uses the new value from its next sleep, and the file gets it at the next save.
        /// </summary>
        private void numericUpDown1_ValueChanged(object sender, EventArgs e)
        {
            cycletime = (int)numericUpDown1.Value * 1000;
        }

        /// <summary>
        /// With sw_time starting at 15, the fifteenth one-minute tick brings it to 0, stops the
        /// timer and, while sw is set, closes the application. While sw is set, each tick also
        /// shows the remaining minutes above the watch list.
        /// </summary>
        private void swtime_Tick(object sender, EventArgs e)
        {
            sw_time--;
            if (sw_time < 1)
            {
                swtime.Enabled = false;
                if(sw)
                {
                    this.Close();
                    Application.Exit();
                }
            }

            if (sw)
            {
                label1.Text = "Sharewareversion: noch " + sw_time + " Minuten"+"\nÜberwachte Geräte:";
                panel1Top.Height = 30;
            }

        }

        private void ctMenuDevList_Popup(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// A failed write is logged, and the timer keeps trying every ten seconds.
        /// </summary>
        private void living_Tick(object sender, EventArgs e)
        {
            try
            {
                ActualizeLivingFile();
            }
            catch
            {
                InfoLog("livingfile creation error");
            }
        }

        /// <summary>
        /// Overwrites the file with a single dot; the using block releases the file even if the
        /// write throws.
        /// </summary>
        private void ActualizeLivingFile()
        {

            using(System.IO.StreamWriter writer = new System.IO.StreamWriter(livingfile))
            {
                writer.Write(".");
                writer.Close();
            }
        }

    }
}

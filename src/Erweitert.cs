/*
 * Settings dialog with an editable device name and two alarm check boxes. The caller sets the
 * check boxes through the constructor and the name through put_Devname, then reads the edited
 * values back through the getters once the dialog closes. The OK menu item only closes the form,
 * so nothing is saved inside the dialog itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BlueFriendWatch
{
    public class Erweitert : System.Windows.Forms.Form
    {
        /// <summary>
        /// The check boxes are set after InitializeComponent because the controls do not exist
        /// until it has run.
        /// </summary>
        public Erweitert(bool evt_coming, bool evt_going)
        {
            //
            // Required for Windows Form Designer support
            //            
            InitializeComponent();
            cBalmcoming.Checked = evt_coming;
            cBalmGoing.Checked = evt_going;

        }

        public void put_Devname(String Device) {
            tBDevName.Text = Device;
        }

        /// <summary>
        /// Returns the text exactly as typed, so it may be empty.
        /// </summary>
        public String get_Devname()
        {
            return tBDevName.Text;
        }

        public Boolean get_evt_coming() {
             return cBalmcoming.Checked;
        }

        public Boolean get_evt_going() {
            return cBalmGoing.Checked;
        }

        private void menuItem2_Click(object sender, EventArgs e)
        {

        }

        private void menuItemOK_Click(object sender, EventArgs e)
        {
            Close();
        }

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

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Erweitert));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemOK = new System.Windows.Forms.MenuItem();
            this.lblDevName = new System.Windows.Forms.Label();
            this.tBDevName = new System.Windows.Forms.TextBox();
            this.cBalmcoming = new System.Windows.Forms.CheckBox();
            this.cBalmGoing = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItemOK);
            // 
            // menuItemOK
            // 
            this.menuItemOK.Text = "OK";
            this.menuItemOK.Click += new System.EventHandler(this.menuItemOK_Click);
            // 
            // lblDevName
            // 
            this.lblDevName.Location = new System.Drawing.Point(3, 14);
            this.lblDevName.Name = "lblDevName";
            this.lblDevName.Size = new System.Drawing.Size(234, 20);
            this.lblDevName.Text = "Gerätename ändern:";
            // 
            // tBDevName
            // 
            this.tBDevName.Location = new System.Drawing.Point(3, 34);
            this.tBDevName.Name = "tBDevName";
            this.tBDevName.Size = new System.Drawing.Size(234, 21);
            this.tBDevName.TabIndex = 1;
            // 
            // cBalmcoming
            // 
            this.cBalmcoming.Location = new System.Drawing.Point(3, 77);
            this.cBalmcoming.Name = "cBalmcoming";
            this.cBalmcoming.Size = new System.Drawing.Size(234, 20);
            this.cBalmcoming.TabIndex = 2;
            this.cBalmcoming.Text = "Alarm wenn Gerät in Reichweite";
            // 
            // cBalmGoing
            // 
            this.cBalmGoing.Location = new System.Drawing.Point(3, 103);
            this.cBalmGoing.Name = "cBalmGoing";
            this.cBalmGoing.Size = new System.Drawing.Size(234, 20);
            this.cBalmGoing.TabIndex = 3;
            this.cBalmGoing.Text = "Alarm wenn Gerät außer Reichweite";
            // 
            // Erweitert
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.cBalmGoing);
            this.Controls.Add(this.cBalmcoming);
            this.Controls.Add(this.tBDevName);
            this.Controls.Add(this.lblDevName);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Menu = this.mainMenu1;
            this.Name = "Erweitert";
            this.Text = "Erweitert";
            this.ResumeLayout(false);
        }

        private System.ComponentModel.IContainer components;

        private MainMenu mainMenu1;

        private MenuItem menuItemOK;

        private Label lblDevName;

        private TextBox tBDevName;

        private CheckBox cBalmcoming;

        private CheckBox cBalmGoing;
    }
}

/*
 * Shows four index sources as checkboxes in stacked group boxes: local files, network files,
 * e-mail and recently viewed web pages. Each has a normal and a greyed picture drawn at the same
 * spot, and all four start checked. Any checkbox change, whether by the user or through the Index*
 * setters, runs OnSelectionChanged. That raises SelectionChanged unless SuspendEvents was called,
 * then swaps each picture pair to match. Hosts can also disable the e-mail and network choices,
 * replace their descriptions, or lock the whole control with setDisplayOnly.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Synopsis.Globals;

namespace Synopsis.Wizards
{
    public class InformationSources : System.Windows.Forms.UserControl
    {
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.CheckBox chkIeCache;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox chkMails;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.CheckBox chkServerFiles;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox chkFiles;
        private System.Windows.Forms.PictureBox pbIE;
        private System.Windows.Forms.PictureBox pbEmail;
        private System.Windows.Forms.PictureBox pbFolderNetwork;
        private System.Windows.Forms.PictureBox pbFolderLocal;
        private System.Windows.Forms.PictureBox pbFolderLocalDis;
        private System.Windows.Forms.PictureBox pbFolderNetworkDis;
        private System.Windows.Forms.PictureBox pbEmailDis;
        private System.Windows.Forms.PictureBox pbIeDis;
        private System.Windows.Forms.Label lblIe;
        private System.Windows.Forms.Label lblEmails;
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.Label lblFiles;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// When true, checkbox changes still update the pictures but SelectionChanged is not
        /// raised; only SuspendEvents and ResumeEvents change it.
        /// </summary>
        private bool suspendEvents=false;
        public InformationSources()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }
        

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(InformationSources));
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.pbIeDis = new System.Windows.Forms.PictureBox();
            this.lblIe = new System.Windows.Forms.Label();
            this.pbIE = new System.Windows.Forms.PictureBox();
            this.chkIeCache = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.pbEmailDis = new System.Windows.Forms.PictureBox();
            this.lblEmails = new System.Windows.Forms.Label();
            this.pbEmail = new System.Windows.Forms.PictureBox();
            this.chkMails = new System.Windows.Forms.CheckBox();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.pbFolderNetworkDis = new System.Windows.Forms.PictureBox();
            this.chkServerFiles = new System.Windows.Forms.CheckBox();
            this.lblServer = new System.Windows.Forms.Label();
            this.pbFolderNetwork = new System.Windows.Forms.PictureBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.pbFolderLocalDis = new System.Windows.Forms.PictureBox();
            this.pbFolderLocal = new System.Windows.Forms.PictureBox();
            this.lblFiles = new System.Windows.Forms.Label();
            this.chkFiles = new System.Windows.Forms.CheckBox();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox3
            // 
            this.groupBox3.BackColor = System.Drawing.Color.White;
            this.groupBox3.Controls.Add(this.pbIeDis);
            this.groupBox3.Controls.Add(this.lblIe);
            this.groupBox3.Controls.Add(this.pbIE);
            this.groupBox3.Controls.Add(this.chkIeCache);
            this.groupBox3.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.groupBox3.Location = new System.Drawing.Point(0, 312);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(632, 94);
            this.groupBox3.TabIndex = 7;
            this.groupBox3.TabStop = false;
            // 
            // pbIeDis
            // 
            this.pbIeDis.Image = ((System.Drawing.Image)(resources.GetObject("pbIeDis.Image")));
            this.pbIeDis.Location = new System.Drawing.Point(16, 16);
            this.pbIeDis.Name = "pbIeDis";
            this.pbIeDis.Size = new System.Drawing.Size(55, 55);
            this.pbIeDis.TabIndex = 9;
            this.pbIeDis.TabStop = false;
            this.pbIeDis.Visible = false;
            // 
            // lblIe
            // 
            this.lblIe.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lblIe.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.lblIe.Location = new System.Drawing.Point(99, 40);
            this.lblIe.Name = "lblIe";
            this.lblIe.Size = new System.Drawing.Size(485, 40);
            this.lblIe.TabIndex = 4;
            this.lblIe.Text = "Check this to search for information you have seen on recently viewed web pages.";
            // 
            // pbIE
            // 
            this.pbIE.Image = ((System.Drawing.Image)(resources.GetObject("pbIE.Image")));
            this.pbIE.Location = new System.Drawing.Point(16, 16);
            this.pbIE.Name = "pbIE";
            this.pbIE.Size = new System.Drawing.Size(55, 55);
            this.pbIE.TabIndex = 1;
            this.pbIE.TabStop = false;
            // 
            // chkIeCache
            // 
            this.chkIeCache.BackColor = System.Drawing.Color.White;
            this.chkIeCache.Checked = true;
            this.chkIeCache.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkIeCache.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.chkIeCache.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.chkIeCache.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.chkIeCache.Location = new System.Drawing.Point(80, 16);
            this.chkIeCache.Name = "chkIeCache";
            this.chkIeCache.Size = new System.Drawing.Size(512, 16);
            this.chkIeCache.TabIndex = 8;
            this.chkIeCache.Text = "Recently viewed web pages";
            this.chkIeCache.CheckedChanged += new System.EventHandler(this.chkIeCache_CheckedChanged);
            // 
            // groupBox2
            // 
            this.groupBox2.BackColor = System.Drawing.Color.White;
            this.groupBox2.Controls.Add(this.pbEmailDis);
            this.groupBox2.Controls.Add(this.lblEmails);
            this.groupBox2.Controls.Add(this.pbEmail);
            this.groupBox2.Controls.Add(this.chkMails);
            this.groupBox2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.groupBox2.Location = new System.Drawing.Point(0, 208);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(632, 94);
            this.groupBox2.TabIndex = 5;
            this.groupBox2.TabStop = false;
            // 
            // pbEmailDis
            // 
            this.pbEmailDis.Image = ((System.Drawing.Image)(resources.GetObject("pbEmailDis.Image")));
            this.pbEmailDis.Location = new System.Drawing.Point(16, 16);
            this.pbEmailDis.Name = "pbEmailDis";
            this.pbEmailDis.Size = new System.Drawing.Size(55, 55);
            this.pbEmailDis.TabIndex = 7;
            this.pbEmailDis.TabStop = false;
            this.pbEmailDis.Visible = false;
            // 
            // lblEmails
            // 
            this.lblEmails.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lblEmails.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.lblEmails.Location = new System.Drawing.Point(99, 40);
            this.lblEmails.Name = "lblEmails";
            this.lblEmails.Size = new System.Drawing.Size(485, 40);
            this.lblEmails.TabIndex = 4;
            this.lblEmails.Text = "Check this to enable searching through all your e-mail messages including attachm" +
                "ents, tasks and contacts in Outlook.";
            // 
            // pbEmail
            // 
            this.pbEmail.Image = ((System.Drawing.Image)(resources.GetObject("pbEmail.Image")));
            this.pbEmail.Location = new System.Drawing.Point(16, 16);
            this.pbEmail.Name = "pbEmail";
            this.pbEmail.Size = new System.Drawing.Size(55, 55);
            this.pbEmail.TabIndex = 1;
            this.pbEmail.TabStop = false;
            // 
            // chkMails
            // 
            this.chkMails.Checked = true;
            this.chkMails.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkMails.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.chkMails.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.chkMails.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.chkMails.Location = new System.Drawing.Point(80, 8);
            this.chkMails.Name = "chkMails";
            this.chkMails.Size = new System.Drawing.Size(512, 24);
            this.chkMails.TabIndex = 6;
            this.chkMails.Text = "Emails";
            this.chkMails.CheckedChanged += new System.EventHandler(this.chkMails_CheckedChanged);
            // 
            // groupBox4
            // 
            this.groupBox4.BackColor = System.Drawing.Color.White;
            this.groupBox4.Controls.Add(this.pbFolderNetworkDis);
            this.groupBox4.Controls.Add(this.chkServerFiles);
            this.groupBox4.Controls.Add(this.lblServer);
            this.groupBox4.Controls.Add(this.pbFolderNetwork);
            this.groupBox4.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.groupBox4.Location = new System.Drawing.Point(0, 104);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(632, 94);
            this.groupBox4.TabIndex = 3;
            this.groupBox4.TabStop = false;
            // 
            // pbFolderNetworkDis
            // 
            this.pbFolderNetworkDis.Image = ((System.Drawing.Image)(resources.GetObject("pbFolderNetworkDis.Image")));
            this.pbFolderNetworkDis.Location = new System.Drawing.Point(16, 16);
            this.pbFolderNetworkDis.Name = "pbFolderNetworkDis";
            this.pbFolderNetworkDis.Size = new System.Drawing.Size(55, 55);
            this.pbFolderNetworkDis.TabIndex = 5;
            this.pbFolderNetworkDis.TabStop = false;
            this.pbFolderNetworkDis.Visible = false;
            // 
            // chkServerFiles
            // 
            this.chkServerFiles.Checked = true;
            this.chkServerFiles.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkServerFiles.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.chkServerFiles.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.chkServerFiles.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.chkServerFiles.Location = new System.Drawing.Point(80, 16);
            this.chkServerFiles.Name = "chkServerFiles";
            this.chkServerFiles.Size = new System.Drawing.Size(200, 16);
            this.chkServerFiles.TabIndex = 4;
            this.chkServerFiles.Text = "Files on local network";
            this.chkServerFiles.CheckedChanged += new System.EventHandler(this.chkServerFiles_CheckedChanged);
            // 
            // lblServer
            // 
            this.lblServer.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lblServer.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.lblServer.Location = new System.Drawing.Point(99, 40);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(493, 40);
            this.lblServer.TabIndex = 4;
            this.lblServer.Text = "Check this to search through network drives server computers within your local ne" +
                "twork.";
            // 
            // pbFolderNetwork
            // 
            this.pbFolderNetwork.Image = ((System.Drawing.Image)(resources.GetObject("pbFolderNetwork.Image")));
            this.pbFolderNetwork.Location = new System.Drawing.Point(16, 16);
            this.pbFolderNetwork.Name = "pbFolderNetwork";
            this.pbFolderNetwork.Size = new System.Drawing.Size(55, 55);
            this.pbFolderNetwork.TabIndex = 1;
            this.pbFolderNetwork.TabStop = false;
            // 
            // groupBox1
            // 
            this.groupBox1.BackColor = System.Drawing.Color.White;
            this.groupBox1.Controls.Add(this.pbFolderLocalDis);
            this.groupBox1.Controls.Add(this.pbFolderLocal);
            this.groupBox1.Controls.Add(this.lblFiles);
            this.groupBox1.Controls.Add(this.chkFiles);
            this.groupBox1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(632, 94);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            // 
            // pbFolderLocalDis
            // 
            this.pbFolderLocalDis.Image = ((System.Drawing.Image)(resources.GetObject("pbFolderLocalDis.Image")));
            this.pbFolderLocalDis.Location = new System.Drawing.Point(16, 16);
            this.pbFolderLocalDis.Name = "pbFolderLocalDis";
            this.pbFolderLocalDis.Size = new System.Drawing.Size(36, 33);
            this.pbFolderLocalDis.TabIndex = 5;
            this.pbFolderLocalDis.TabStop = false;
            this.pbFolderLocalDis.Visible = false;
            // 
            // pbFolderLocal
            // 
            this.pbFolderLocal.Image = ((System.Drawing.Image)(resources.GetObject("pbFolderLocal.Image")));
            this.pbFolderLocal.Location = new System.Drawing.Point(16, 16);
            this.pbFolderLocal.Name = "pbFolderLocal";
            this.pbFolderLocal.Size = new System.Drawing.Size(32, 32);
            this.pbFolderLocal.TabIndex = 1;
            this.pbFolderLocal.TabStop = false;
            // 
            // lblFiles
            // 
            this.lblFiles.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lblFiles.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.lblFiles.Location = new System.Drawing.Point(99, 40);
            this.lblFiles.Name = "lblFiles";
            this.lblFiles.Size = new System.Drawing.Size(496, 40);
            this.lblFiles.TabIndex = 4;
            this.lblFiles.Text = "Check this to have files on your computer indexed. You can search on local hard " +
                "disk volumes, mobile disks and usb memory sticks. ";
            // 
            // chkFiles
            // 
            this.chkFiles.Checked = true;
            this.chkFiles.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkFiles.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.chkFiles.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.chkFiles.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.chkFiles.Location = new System.Drawing.Point(80, 16);
            this.chkFiles.Name = "chkFiles";
            this.chkFiles.Size = new System.Drawing.Size(512, 16);
            this.chkFiles.TabIndex = 2;
            this.chkFiles.Text = "Files on my computer";
            this.chkFiles.CheckedChanged += new System.EventHandler(this.chkFiles_CheckedChanged);
            // 
            // InformationSources
            // 
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox1);
            this.Name = "InformationSources";
            this.Size = new System.Drawing.Size(632, 408);
            this.groupBox3.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
        /// <summary>
        /// Call before setting several Index* properties from code, since each setter that changes
        /// a value fires CheckedChanged and would otherwise raise SelectionChanged once per change.
        /// </summary>
        public void SuspendEvents()
        {
            suspendEvents=true;
        }
        /// <summary>
        /// Changes made while events were suspended are not reported afterwards; listeners must
        /// read the Index* properties if they need the current state.
        /// </summary>
        public void ResumeEvents()
        {
            suspendEvents=false;
        }
        /// <summary>
        /// Shared by all four CheckedChanged handlers. setPics runs even while events are
        /// suspended, so the pictures always follow the checkboxes.
        /// </summary>
        private void OnSelectionChanged()
        {
            if(SelectionChanged!=null && !suspendEvents)SelectionChanged();
            setPics();

        }

        private void chkFiles_CheckedChanged(object sender, System.EventArgs e)
        {
            OnSelectionChanged();
        }

        private void chkServerFiles_CheckedChanged(object sender, System.EventArgs e)
        {
            OnSelectionChanged();
        }

        private void chkMails_CheckedChanged(object sender, System.EventArgs e)
        {
            OnSelectionChanged();
        }

        private void chkIeCache_CheckedChanged(object sender, System.EventArgs e)
        {
            OnSelectionChanged();
        }
        /// <summary>
        /// Assigning a value different from the current one fires CheckedChanged and so
        /// OnSelectionChanged; assigning the current value does nothing.
        /// </summary>
        public bool IndexFilesLocal
        {
            get
            {
                return chkFiles.Checked;
            }
            set
            {
                chkFiles.Checked=value;
            }
        }
        public bool IndexEmails
        {
            get
            {
                return chkMails.Checked;
            }
            set
            {
                chkMails.Checked=value;
            }
        }

        public bool IndexIeCache
        {
            get
            {
                return chkIeCache.Checked;
            }
            set
            {
                chkIeCache.Checked=value;
            }
        }

        public bool IndexFilesServer
        {
            get
            {
                return chkServerFiles.Checked;
            }
            set
            {
                chkServerFiles.Checked=value;
            }
        }
        /// <summary>
        /// Only enables or disables the checkbox. Its Checked value and picture are left as they
        /// are, so a disabled choice can still report true from IndexEmails.
        /// </summary>
        public bool EnableEmail
        {
            set
            {
                chkMails.Enabled=value;
            }
        }
        public bool EnableFilesServer
        {
            set
            {
                chkServerFiles.Enabled=value;
            }
        }
        /// <summary>
        /// A null value leaves the current description in place.
        /// </summary>
        public string EmailText
        {
            set
            {
                if(value!=null)
                    lblEmails.Text=value;
            }
        }
        public string FilesServerText
        {
            set
            {
                if(value!=null)
                    lblServer.Text=value;
            }
        }
        /// <summary>
        /// Raised with no arguments; subscribers read the Index* properties to learn the new state.
        /// </summary>
        public event SelectionChangedHandler SelectionChanged;
        /// <summary>
        /// Each normal and greyed picture pair shares a location, so after this runs exactly one of
        /// the two is visible, chosen by the checkbox.
        /// </summary>
        private void setPics()
        {
            pbEmail.Visible=IndexEmails;
            pbEmailDis.Visible=!IndexEmails;
            pbFolderLocal.Visible=IndexFilesLocal;
            pbFolderLocalDis.Visible=!IndexFilesLocal;
            pbFolderNetwork.Visible=IndexFilesServer;
            pbFolderNetworkDis.Visible=!IndexFilesServer;
            pbIE.Visible=IndexIeCache;
            pbIeDis.Visible=!IndexIeCache;
        }
        /// <summary>
        /// Hides the four descriptions and disables the four checkboxes, leaving their checked
        /// state and pictures unchanged. EnableEmail and EnableFilesServer can still re-enable two
        /// of them.
        /// </summary>
        public void setDisplayOnly()
        {
            lblEmails.Visible=false;
            lblFiles.Visible=false;
            lblIe.Visible=false;
            lblServer.Visible=false;
            chkFiles.Enabled=false;
            chkIeCache.Enabled=false;
            chkMails.Enabled=false;
            chkServerFiles.Enabled=false;
        }
    }
}

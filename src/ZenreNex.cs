/*
 * Provides the main settings window and the program entry point. MainForm hosts one settings page
 * at a time in the right panel of a split container. Each link label disposes the current page,
 * marks only its own link visited, creates its page and wires the page's OnStatusChange to
 * PublishNewStatus, which shows the text in the description box and logs it. Main reads the
 * product name, starts logging, then runs MainForm directly for Download Service installs or the
 * login form otherwise.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZenreNex.Utils;


namespace ZenreNex
{
    public class MainForm : Form
    {
        /// <summary>
        /// The page currently hosted in Panel2; ResetControl removes and disposes it before the
        /// next page is added.
        /// </summary>
        System.Windows.Forms.UserControl mUC = null;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.LinkLabel mLinkLabelSSL;
        private System.Windows.Forms.LinkLabel mLinkLabelVC;
        private System.Windows.Forms.LinkLabel mLinkLabelDB;
        private System.Windows.Forms.LinkLabel mLinkLabelProxy;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.PictureBox mPictureBanner;
        private System.Windows.Forms.TextBox mTextDescription;
        /// <summary>
        /// Connection spec handed to the VC and SSL pages; the spec constructor replaces this new
        /// instance with the caller's.
        /// </summary>
        private VCConnectionSpec mSpec = new VCConnectionSpec();

        public MainForm()
        {
            InitializeComponent();
            // The proxy page is the first page shown.
            LinkLabelProxy_LinkClicked(null, null);
            this.mPictureBanner.SizeMode = PictureBoxSizeMode.StretchImage;
            this.mPictureBanner.Image = Properties.Resources.ImageUtilityBanner;
            this.Icon = Properties.Resources.IconUtility;

            //If the product name contains Download Service, we are running on a server having UMDS.
            // Hence diabling the VC linkbutton and the SSL link button
            if (Util.GetVUMInstallInfo("ProductName").Contains("Download Service"))
            {
                mLinkLabelVC.Enabled = false;
                mLinkLabelSSL.Enabled = false;
            }

            // Starts as the init-failed text. On a utility failure InitializeSetup appends the
            // utility's message, while a missing install path leaves the text unchanged.
            string status = Properties.Resources.InitFailed;
            if (Util.InitializeSetup(ref status) == false)
            {
                MessageBox.Show(status, Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Used with an existing connection spec; it skips the product check and InitializeSetup,
        /// and loads the proxy page after the banner and icon are set.
        /// </summary>
        public MainForm(VCConnectionSpec spec)
        {
            InitializeComponent();
            mSpec = spec;
            this.mPictureBanner.SizeMode = PictureBoxSizeMode.StretchImage;
            this.mPictureBanner.Image = Properties.Resources.ImageUtilityBanner;
            this.Icon = Properties.Resources.IconUtility;
            LinkLabelProxy_LinkClicked(null, null);
        }

        /// <summary>
        /// Also called directly from both constructors with null arguments, which it does not use.
        /// </summary>
        private void LinkLabelProxy_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The old page is removed first and every link is cleared, so afterwards only this
            // link shows as visited.
            ResetControl();
            ResetClicked();
            this.mLinkLabelProxy.LinkVisited = true;
            this.mUC = new ProxySettings();
            ((ProxySettings)this.mUC).OnStatusChange += new Util.StatusChangeEventHandler(PublishNewStatus);
            splitContainer1.Panel2.Controls.Add(this.mUC);
        }

        private void ResetControl()
        {
            if (mUC != null)
            {
                splitContainer1.Panel2.Controls.Remove(mUC);
                mUC.Dispose();
                mUC = null;
            }
        }

        private void LinkLabelDB_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ResetControl();
            ResetClicked();
            this.mLinkLabelDB.LinkVisited = true;
            this.mUC = new DBSettings();
            ((DBSettings)this.mUC).OnStatusChange += new Util.StatusChangeEventHandler(PublishNewStatus);
            splitContainer1.Panel2.Controls.Add(this.mUC);
        }

        private void ResetClicked()
        {
            this.mLinkLabelProxy.LinkVisited = false;
            this.mLinkLabelDB.LinkVisited = false;
            this.mLinkLabelVC.LinkVisited = false;
            this.mLinkLabelSSL.LinkVisited = false;
        }

        private void LinkLabelVC_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ResetControl();
            ResetClicked();
            this.mLinkLabelVC.LinkVisited = true;
            this.mUC = new RegisterVC(mSpec);
            ((RegisterVC)this.mUC).OnStatusChange += new Util.StatusChangeEventHandler(PublishNewStatus);
            splitContainer1.Panel2.Controls.Add(this.mUC);
        }

        private void LinkLabelSSL_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ResetControl();
            ResetClicked();
            this.mLinkLabelSSL.LinkVisited = true;
            this.mUC = new ImportSSL(mSpec);
            ((ImportSSL)this.mUC).OnStatusChange += new Util.StatusChangeEventHandler(PublishNewStatus);
            splitContainer1.Panel2.Controls.Add(this.mUC);
        }

        private void PublishNewStatus(string status)
        {
            this.mTextDescription.Text = "";
            this.mTextDescription.Text = status;
            Log.Trace(status);
            // DoEvents lets the text box repaint while a page runs a long operation on the UI
            // thread; the status is also logged at QuickInfo level.
            Application.DoEvents();
        }

        #region generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.panel1 = new System.Windows.Forms.Panel();
            this.mPictureBanner = new System.Windows.Forms.PictureBox();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.mLinkLabelProxy = new System.Windows.Forms.LinkLabel();
            this.mLinkLabelSSL = new System.Windows.Forms.LinkLabel();
            this.mLinkLabelDB = new System.Windows.Forms.LinkLabel();
            this.mLinkLabelVC = new System.Windows.Forms.LinkLabel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.mTextDescription = new System.Windows.Forms.TextBox();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mPictureBanner)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.mPictureBanner);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // mPictureBanner
            // 
            resources.ApplyResources(this.mPictureBanner, "mPictureBanner");
            this.mPictureBanner.InitialImage = null;
            this.mPictureBanner.Name = "mPictureBanner";
            this.mPictureBanner.TabStop = false;
            // 
            // splitContainer1
            // 
            resources.ApplyResources(this.splitContainer1, "splitContainer1");
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.groupBox1);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.mLinkLabelProxy);
            this.groupBox1.Controls.Add(this.mLinkLabelSSL);
            this.groupBox1.Controls.Add(this.mLinkLabelDB);
            this.groupBox1.Controls.Add(this.mLinkLabelVC);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // mLinkLabelProxy
            // 
            resources.ApplyResources(this.mLinkLabelProxy, "mLinkLabelProxy");
            this.mLinkLabelProxy.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(128)))), ((int)(((byte)(255)))));
            this.mLinkLabelProxy.Name = "mLinkLabelProxy";
            this.mLinkLabelProxy.TabStop = true;
            this.mLinkLabelProxy.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkLabelProxy_LinkClicked);
            // 
            // mLinkLabelSSL
            // 
            resources.ApplyResources(this.mLinkLabelSSL, "mLinkLabelSSL");
            this.mLinkLabelSSL.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(128)))), ((int)(((byte)(255)))));
            this.mLinkLabelSSL.Name = "mLinkLabelSSL";
            this.mLinkLabelSSL.TabStop = true;
            this.mLinkLabelSSL.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkLabelSSL_LinkClicked);
            // 
            // mLinkLabelDB
            // 
            resources.ApplyResources(this.mLinkLabelDB, "mLinkLabelDB");
            this.mLinkLabelDB.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(128)))), ((int)(((byte)(255)))));
            this.mLinkLabelDB.Name = "mLinkLabelDB";
            this.mLinkLabelDB.TabStop = true;
            this.mLinkLabelDB.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkLabelDB_LinkClicked);
            // 
            // mLinkLabelVC
            // 
            resources.ApplyResources(this.mLinkLabelVC, "mLinkLabelVC");
            this.mLinkLabelVC.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(128)))), ((int)(((byte)(255)))));
            this.mLinkLabelVC.Name = "mLinkLabelVC";
            this.mLinkLabelVC.TabStop = true;
            this.mLinkLabelVC.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkLabelVC_LinkClicked);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.mTextDescription);
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.Name = "panel2";
            // 
            // mTextDescription
            // 
            resources.ApplyResources(this.mTextDescription, "mTextDescription");
            this.mTextDescription.Name = "mTextDescription";
            this.mTextDescription.ReadOnly = true;
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.mPictureBanner)).EndInit();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
        #endregion

    }

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Both calls must come before any window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Can be null when the registry key exists without this value, hence the null check
            // below.
            string productName = Util.GetVUMInstallInfo("ProductName");
            // Logging starts here so the traces written while MainForm runs InitializeSetup reach
            // the file, since lines traced before this point are dropped.
            Log.InitLogs();
           
            // If the product name contains Download Service, we are running
            // on a the Windows machine on which UMDS is installed
            // hence no need to show the Login Form.
            if (productName != null && productName.Contains("Download Service"))
            {
                // Download Service installs skip the login form and open the settings form
                // directly. A failed setup has already closed, and so disposed, the form.
                MainForm mainForm = new MainForm();
                if (!mainForm.IsDisposed)
                {
                    Application.Run(mainForm);
                }
                // Returning here keeps the login form from also being shown.
                return;
            }

            // All other installs start at the login form.
            Application.Run(new LoginForm());
        }
    }
}

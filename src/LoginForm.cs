/*
 * Collects a server address, user name and password, checks the address format, then authenticates
 * by launching an external helper executable whose reported outcome decides whether the main
 * window opens. A login click runs ValidateHost, InitializeSpec and Authenticate in that order,
 * and each failure re-enables the button and clears the password. Authenticate builds the helper's
 * command line from the connection spec and the install and log directories, passing the password
 * DPAPI-encrypted and the user name escaped by QuoteArgument. Saved install info pre-fills the
 * server and user fields when the form opens.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using ZenreNex.Utils;

namespace ZenreNex
{
   public class LoginForm : Form
   {
      /// <summary>
      /// Command name passed to the helper as the -O argument.
      /// </summary>
      const string INSTALL_VCCHECK_COMMAND = "vccred";
      /// <summary>
      /// Helper executable launched by Authenticate, named without a directory.
      /// </summary>
      const string VCIINSTALLUTILS_EXE = "vciInstallUtils.exe";

      /// <summary>
      /// Created on the first successful login and reused if a later click gets that far again.
      /// </summary>
      private MainForm mMainForm;

      private System.ComponentModel.IContainer components;
      private Panel panel1;
      private PictureBox mPictureBoxBanner;
      private Panel panel2;
      private Label mLabelVCipGuidance;
      private Button mBtnClose;
      private Button mBtnLogin;
      private TextBox mTextVC;
      private Label mLabelVC;
      private Label mLabelPassword;
      private TextBox mTextUser;
      private Label mLabelUser;
      private TextBox mTextPassword;

      public LoginForm()
      {
         InitializeComponent();
         // Banner and icon are set after InitializeComponent has created the controls.
         mPictureBoxBanner.Image = ZenreNex.Properties.Resources.ImageUtilityLogin;
         this.Icon = ZenreNex.Properties.Resources.IconUtility;
         // Must follow InitializeComponent because it writes into mTextVC and mTextUser.
         PopulateControls();
      }

      void LoginButton_Click(object sender, EventArgs e)
      {
         // Disabled for the whole attempt so a second click or Enter press cannot start another
         // launch; every failure path turns it back on.
         mBtnLogin.Enabled = false;
         if (!ValidateHost()) {
            MessageBox.Show(
               ZenreNex.Properties.Resources.HostUnreachable,
               ZenreNex.Properties.Resources.MessageBoxTitle,
               MessageBoxButtons.OK,
               MessageBoxIcon.Error);
            mTextPassword.Text = "";
            mBtnLogin.Enabled = true;
            return;
         }

         VCConnectionSpec spec = new VCConnectionSpec();
         InitializeSpec(ref spec);
         if (!Authenticate(ref spec)) {
            mBtnLogin.Enabled = true;
            mTextPassword.Text = "";
            return;
         }

         if (mMainForm == null) {
            mMainForm = new MainForm(spec);
         }

         // The login form stays hidden while MainForm runs modally, then closes once MainForm
         // returns.
         Hide();
         mMainForm.ShowDialog();
         Close();
      }

      /// <summary>
      /// Checks only the text format of host or host:port through IsValidNoConnect; no DNS lookup
      /// or connection happens here.
      /// </summary>
      private bool ValidateHost()
      {
         bool valid = true;
         string host = mTextVC.Text;
         HostNameValidater validator = new HostNameValidater(host);
         if (!validator.IsValidNoConnect()) {
            valid = false;
         }

         return valid;
      }

      /// <summary>
      /// Port defaults to 80 and is replaced only when the text carries one: "[fe80::1]:443" gives
      /// host fe80::1 and port 443, while "vc01" gives vc01 and 80.
      /// </summary>
      private void InitializeSpec(ref VCConnectionSpec spec)
      {
         spec.UserName = mTextUser.Text;
         spec.Password = mTextPassword.Text;
         string tmpHost = mTextVC.Text;
         string host = "";
         int port = 80;
         HostNameValidater.ParseConnInfo(tmpHost, ref host, ref port);
         spec.Server = host;
         spec.Port = port;
      }

      /// <summary>
      /// Returns true only when setup succeeds and the helper reports success through the ref
      /// result; every failure except a missing install path also shows a message box.
      /// </summary>
      private bool Authenticate(ref VCConnectionSpec spec)
      {
         bool result = false;
         string installPath = Util.GetVUMInstallInfo("InstallPath");

         // With no install path the attempt fails with only a trace line and no message to the
         // user.
         if (string.IsNullOrEmpty(installPath)) {
            Log.Trace(Properties.Resources.missingInstallInfo);
            return result;
         }

         ProcessStartInfo startInfo = new ProcessStartInfo();
         startInfo.CreateNoWindow = true;
         startInfo.UseShellExecute = true;
         startInfo.FileName = VCIINSTALLUTILS_EXE;
         startInfo.WindowStyle = ProcessWindowStyle.Hidden;
         // Dropping the trailing backslash keeps it from escaping the closing quote of -C "...",
         // which would merge it with the following arguments.
         string installDir = Util.RemoveTrailingSlash(installPath);
         string logdir = Log.GetLogDir();
         string error = Properties.Resources.InitFailed;
         // error starts as the default message, and a failed InitializeSetup adds the helper's
         // message to it. Setup has to succeed before the tool is launched.
         if (!Util.InitializeSetup(ref error)) {
            MessageBox.Show(error,
               ZenreNex.Properties.Resources.MessageBoxTitle,
               MessageBoxButtons.OK,
               MessageBoxIcon.Error);
            return false;
         }
         // Base64 DPAPI output under CurrentUser scope, so only the same Windows account can
         // decrypt it; if Protect returns null the -P value formats as empty.
         string encryptedPassword = EncryptUtil.Protect(spec.Password);
         // The user name may hold spaces, quotes or backslashes, so it is escaped rather than
         // wrapped in plain quotes like the other values.
         string quotedUser = QuoteArgument(spec.UserName);

         string argument = " -v {0} -p {1} -U {2} -P \"{3}\" -C \"{4}\" -L \"{5}\" -O {6} -g {7}";
         startInfo.Arguments = string.Format(argument,
                                             spec.Server,
                                             spec.Port,
                                             quotedUser,
                                             encryptedPassword,
                                             installDir,
                                             logdir,
                                             INSTALL_VCCHECK_COMMAND,
                                             Util.UTILITY);
         // log the command without password
         // Same arguments as the real launch except the password, so the log shows what was run
         // without the secret.
         string traceMsg = string.Format(argument,
                                         spec.Server,
                                         spec.Port,
                                         quotedUser,
                                         "****",
                                         installDir,
                                         logdir,
                                         INSTALL_VCCHECK_COMMAND,
                                         Util.UTILITY);
         Log.Trace(traceMsg);
         // The helper's outcome comes back through the ref result; the returned string is the
         // message shown when it failed.
         error = Util.LaunchInstallUtility(startInfo, ref result);
          
         if (!result) {
            MessageBox.Show(error, ZenreNex.Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
         }

         return result;
      }

      // Quote a value so that it is passed as a single command line argument
      private static string QuoteArgument(string value)
      {
         if (value == null) {
            value = "";
         }
         StringBuilder quoted = new StringBuilder("\"");
         // Counts a run of backslashes, held back until the next character shows whether they
         // precede a quote.
         int backslashes = 0;
         foreach (char c in value) {
            if (c == '\\') {
               backslashes++;
               continue;
            }
            // Before a quote the run is doubled and one more backslash escapes the quote, so a\"b
            // becomes "a\\\"b"; elsewhere backslashes stay literal, so a\b becomes "a\b".
            if (c == '"') {
               quoted.Append('\\', backslashes * 2 + 1);
            } else {
               quoted.Append('\\', backslashes);
            }
            backslashes = 0;
            quoted.Append(c);
         }
         // Trailing backslashes are doubled so they do not escape the closing quote: a\ becomes
         // "a\\".
         quoted.Append('\\', backslashes * 2);
         quoted.Append('"');
         return quoted.ToString();
      }

      private void OnVCText_Changed(object sender, EventArgs e)
      {
         // Login is enabled only while the server box has text.
         mBtnLogin.Enabled = mTextVC.Text.Length > 0;
      }

      /// <summary>
      /// Bracketing an IPv6 address lets the joined host:port text be split again by ParseConnInfo;
      /// the server box is filled only when both host and port are non-empty.
      /// </summary>
      private void PopulateControls()
      {
         string host = Util.GetVUMInstallInfo("VCServer");
         string port = Util.GetVUMInstallInfo("VCServerPort");
         host = HostNameValidater.EncloseIpAddress(host);
        
         if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(port)) {
            mTextVC.Text = host + ":" + port;
         }

         string user = Util.GetVUMInstallInfo("VCUserName");
         if (user != null) {
            mTextUser.Text = user;
         }
      }

      private void BtnClose_Click(object sender, EventArgs e)
      {
         Close();
      }

      protected override void Dispose(bool disposing)
      {
         if (disposing && components != null) {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// Text, positions and sizes come from the form's resource file through ApplyResources;
      /// AcceptButton and CancelButton map Enter and Esc to login and close.
      /// </summary>
      private void InitializeComponent()
      {
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoginForm));
         this.panel1 = new Panel();
         this.mPictureBoxBanner = new PictureBox();
         this.panel2 = new Panel();
         this.mBtnClose = new Button();
         this.mBtnLogin = new Button();
         this.mTextVC = new TextBox();
         this.mLabelVC = new Label();
         this.mLabelPassword = new Label();
         this.mTextUser = new TextBox();
         this.mLabelUser = new Label();
         this.mTextPassword = new TextBox();
         this.mLabelVCipGuidance = new Label();
         this.panel1.SuspendLayout();
         ((System.ComponentModel.ISupportInitialize)(this.mPictureBoxBanner)).BeginInit();
         this.panel2.SuspendLayout();
         this.SuspendLayout();
         //
         // panel1
         //
         this.panel1.Controls.Add(this.mPictureBoxBanner);
         resources.ApplyResources(this.panel1, "panel1");
         this.panel1.Name = "panel1";
         //
         // mPictureBoxBanner
         //
         resources.ApplyResources(this.mPictureBoxBanner, "mPictureBoxBanner");
         this.mPictureBoxBanner.Name = "mPictureBoxBanner";
         this.mPictureBoxBanner.TabStop = false;
         //
         // panel2
         //
         this.panel2.Controls.Add(this.mBtnClose);
         this.panel2.Controls.Add(this.mBtnLogin);
         this.panel2.Controls.Add(this.mTextVC);
         this.panel2.Controls.Add(this.mLabelVC);
         this.panel2.Controls.Add(this.mLabelPassword);
         this.panel2.Controls.Add(this.mTextUser);
         this.panel2.Controls.Add(this.mLabelUser);
         this.panel2.Controls.Add(this.mTextPassword);
         this.panel2.Controls.Add(this.mLabelVCipGuidance);
         resources.ApplyResources(this.panel2, "panel2");
         this.panel2.Name = "panel2";
         //
         // mBtnClose
         //
         this.mBtnClose.DialogResult = DialogResult.Cancel;
         resources.ApplyResources(this.mBtnClose, "mBtnClose");
         this.mBtnClose.Name = "mBtnClose";
         this.mBtnClose.UseVisualStyleBackColor = true;
         this.mBtnClose.Click += new EventHandler(this.BtnClose_Click);
         //
         // mBtnLogin
         //
         resources.ApplyResources(this.mBtnLogin, "mBtnLogin");
         this.mBtnLogin.Name = "mBtnLogin";
         this.mBtnLogin.UseVisualStyleBackColor = true;
         this.mBtnLogin.Click += new EventHandler(this.LoginButton_Click);
         //
         // mTextVC
         //
         resources.ApplyResources(this.mTextVC, "mTextVC");
         this.mTextVC.Name = "mTextVC";
         this.mTextVC.TextChanged += new EventHandler(this.OnVCText_Changed);
         //
         // mLabelVC
         //
         resources.ApplyResources(this.mLabelVC, "mLabelVC");
         this.mLabelVC.Name = "mLabelVC";
         //
         // mLabelPassword
         //
         resources.ApplyResources(this.mLabelPassword, "mLabelPassword");
         this.mLabelPassword.Name = "mLabelPassword";
         //
         // mTextUser
         //
         resources.ApplyResources(this.mTextUser, "mTextUser");
         this.mTextUser.Name = "mTextUser";
         //
         // mLabelUser
         //
         resources.ApplyResources(this.mLabelUser, "mLabelUser");
         this.mLabelUser.Name = "mLabelUser";
         //
         // mTextPassword
         //
         resources.ApplyResources(this.mTextPassword, "mTextPassword");
         this.mTextPassword.Name = "mTextPassword";
         this.mTextPassword.UseSystemPasswordChar = true;
         //
         // mLabelVCipGuidance
         //
         resources.ApplyResources(this.mLabelVCipGuidance, "mLabelVCipGuidance");
         this.mLabelVCipGuidance.Name = "mLabelVCipGuidance";
         //
         // LoginForm
         //
         this.AcceptButton = this.mBtnLogin;
         resources.ApplyResources(this, "$this");
         this.AutoScaleMode = AutoScaleMode.Font;
         this.CancelButton = this.mBtnClose;
         this.Controls.Add(this.panel2);
         this.Controls.Add(this.panel1);
         this.FormBorderStyle = FormBorderStyle.FixedDialog;
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "LoginForm";
         this.panel1.ResumeLayout(false);
         ((System.ComponentModel.ISupportInitialize)(this.mPictureBoxBanner)).EndInit();
         this.panel2.ResumeLayout(false);
         this.panel2.PerformLayout();
         this.ResumeLayout(false);
      }
   }
}

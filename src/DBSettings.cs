/*
 * Lets the user change the database login or reset the database, by running vciInstallUtils.exe in
 * a hidden window. On load, PopulateControls fills the data source and user name from install info
 * and clears both password boxes. The reInitializeDB flag follows the reset checkbox and decides
 * which branch ApplyButton_Click takes. In normal mode it runs dbcheck and then, only if that
 * succeeded, dbencrypt. In reset mode it asks for confirmation, stops the service, runs dbcreate
 * and starts the service again. Progress and errors go out through OnStatusChange.
 */
using ZenreNex.Properties;
using ZenreNex.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenreNex
{
   public class DBSettings : UserControl
   {
      /// <summary>
      /// Named without a directory, so the shell locates the executable at launch.
      /// </summary>
      const string VCIINSTALLUTILS_EXE = "vciInstallUtils.exe";
      /// <summary>
      /// Values passed after -O; dbencrypt runs only after dbcheck reports success.
      /// </summary>
      const string DBENCRYPT_COMMAND  = "dbencrypt";
      const string DBCHECK_COMMAND    = "dbcheck";

      /// <summary>
      /// Receives every progress, result and error string; an empty or single-space string blanks
      /// the status.
      /// </summary>
      public event ZenreNex.Utils.Util.StatusChangeEventHandler OnStatusChange;

      /// <summary>
      /// True while the reset checkbox is checked; ApplyButton_Click reads it to choose between
      /// updating credentials and recreating the database.
      /// </summary>
      private bool reInitializeDB;

      private System.ComponentModel.IContainer components = null;
      private System.Windows.Forms.GroupBox groupBox2;
      private System.Windows.Forms.Label mLabelConfig;
      private System.Windows.Forms.Label mLabelConfPassword;
      private System.Windows.Forms.TextBox mTextConfPassword;
      private System.Windows.Forms.Button mBtnApply;
      private System.Windows.Forms.TextBox mTextDataSource;
      private System.Windows.Forms.Label mLabelDataSource;
      private System.Windows.Forms.Label mLabelPassword;
      private System.Windows.Forms.TextBox mTextUser;
      private System.Windows.Forms.Label mLabelUser;
      private System.Windows.Forms.TextBox mTextPassword;
      private System.Windows.Forms.CheckBox mCheckBoxResetDB;

      public DBSettings()
      {
         InitializeComponent();
      }

      /// <summary>
      /// Does nothing when no handler is attached.
      /// </summary>
      protected void RaiseStatusChanged(string status)
      {
         if (OnStatusChange != null)
         {
            OnStatusChange(status);
         }
      }

      /// <summary>
      /// Follows the Windows command-line convention: backslashes before a quote are doubled and
      /// the quote is escaped, trailing backslashes are doubled, and the whole value is wrapped in
      /// quotes. For example, a"b becomes "a\"b", and c:\x\ becomes "c:\x\\". Null gives "".
      /// </summary>
      private static string QuoteArgument(string value)
      {
         string escaped = Regex.Replace(value ?? "", "(\\\\*)\"", "$1$1\\\"");
         escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
         return "\"" + escaped + "\"";
      }

      /// <summary>
      /// Shared TextChanged handler for the user and both password boxes. The data source box is
      /// read-only and not wired here. Matching passwords is not required to enable Apply; that is
      /// checked on click.
      /// </summary>
      private void OnUIFieldTextChanged(object sender, EventArgs e)
      {
         if (!String.IsNullOrEmpty(mTextUser.Text)
             && !String.IsNullOrEmpty(mTextPassword.Text)
             && !String.IsNullOrEmpty(mTextConfPassword.Text)
             && !String.IsNullOrEmpty(mTextDataSource.Text))
         {
            mBtnApply.Enabled = true;
         }
         else
         {
            this.mBtnApply.Enabled = false;
         }
      }
      
      /// <summary>
      /// Called on load and after a successful update. A missing DSN is logged and reported, but
      /// the method carries on. An empty user name leaves the box's current text unchanged.
      /// </summary>
      private void PopulateControls()
      {
         string dataSource = ZenreNex.Utils.Util.GetVUMDBInstallInfo(VUMRegistry.REG_VUM_DB_DSN);
         if (!String.IsNullOrEmpty(dataSource))
         {
            mTextDataSource.Text = dataSource;
         }
         else
         {
            Log.Trace(Resources.missingInstallInfo);
            RaiseStatusChanged(Resources.missingInstallInfo);
         }

         string username = ZenreNex.Utils.Util.GetVUMDBInstallInfo(VUMRegistry.REG_VUM_DB_USER);

         if (!String.IsNullOrEmpty(username))
         {
            mTextUser.Text = username;
         }

         // Clearing these fires OnUIFieldTextChanged, and Apply is then disabled explicitly, so
         // the user must type both passwords again.
         mTextPassword.Text = "";
         mTextConfPassword.Text = "";
         this.mBtnApply.Enabled = false;
      }

      private void ApplyButton_Click(object sender, EventArgs e)
      {
         // Disabled first so a second click, or Enter in the confirm box, cannot start another run
         // while this one is in progress.
         mBtnApply.Enabled = false;
         string password;
         if (reInitializeDB==false)
         {
            RaiseStatusChanged(Resources.ProcessingOn);
            // Compared only at click time; on a mismatch both password boxes are cleared and
            // nothing is launched.
            if (mTextPassword.Text != mTextConfPassword.Text)
            {
               MessageBox.Show(Resources.PasswordMismatch, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Stop);
               ResetControlsOnError(Resources.utilityOperationFailed + " " + Resources.PasswordMismatch);
               return;
            }

            string instPath = ZenreNex.Utils.Util.GetVUMInstallInfo("InstallPath");
            string dbType = ZenreNex.Utils.Util.GetVUMDBInstallInfo(VUMRegistry.REG_VUM_DB_TYPE);
            // Both are needed because the install path feeds -C and -I, and the database type
            // feeds -T.
            if( String.IsNullOrEmpty( instPath) || String.IsNullOrEmpty( dbType))
            {
               Log.Trace(Resources.missingInstallInfo);
               ResetControlsOnError(Resources.utilityOperationFailed + " " + Resources.missingInstallInfo);
               return;
            }

            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.CreateNoWindow = true;
            processInfo.UseShellExecute = true;
            processInfo.FileName = VCIINSTALLUTILS_EXE;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;

            string destPath = Util.RemoveTrailingSlash(instPath);
            string logDir = Log.GetLogDir();
            string user = QuoteArgument(mTextUser.Text);
            
            // Protected once; the same protected value is passed to both runs.
            password = EncryptUtil.Protect(mTextPassword.Text);
            string cmdFmt = " -D \"{0}\" -U {1} -P {2} -C \"{3}\" -L \"{4}\" -T \"{5}\" -O {6} -g {7}";
            processInfo.Arguments = String.Format(cmdFmt, mTextDataSource.Text, user, password, destPath, logDir, dbType, DBCHECK_COMMAND, Util.UTILITY);
            // The same format with "****" in the password slot, so the trace never holds the
            // credential.
            string logCmd = string.Format(cmdFmt, mTextDataSource.Text, user, "****", destPath, logDir, dbType, DBCHECK_COMMAND, Util.UTILITY);
            Log.Trace(logCmd);
                  
            bool succeeded = false;

            // Returns the message to show and reports success through the ref flag. If dbcheck
            // fails, this message is the one reported.
            string err = ZenreNex.Utils.Util.LaunchInstallUtility(processInfo, ref succeeded);
            if (succeeded)
            {
               // Differs from the dbcheck format: -T and the database type are replaced by -I and
               // the install path.
               cmdFmt = " -D \"{0}\" -U {1} -P {2} -C \"{3}\" -L \"{4}\" -I \"{5}\" -O {6} -g {7}";
               processInfo.Arguments = String.Format(cmdFmt, mTextDataSource.Text, user, password, destPath, logDir, destPath, DBENCRYPT_COMMAND, Util.UTILITY);
               logCmd = string.Format(cmdFmt, mTextDataSource.Text, user, "****", destPath, logDir, destPath, DBENCRYPT_COMMAND, Util.UTILITY);
               Log.Trace(logCmd);

               // Reset so the flag reflects only the dbencrypt run.
               succeeded = false;
               err = ZenreNex.Utils.Util.LaunchInstallUtility(processInfo, ref succeeded);
            }
            RaiseStatusChanged(err);
            if (!succeeded)
            {
               ResetControlsOnError(err);
               return;
            }
            else
            {
               // Reloads the fields, which clears the passwords and leaves Apply disabled.
               PopulateControls();
               string productName = ZenreNex.Utils.Util.GetVUMInstallInfo("ProductName");
               // The restart notice is shown when the product name is missing or does not contain
               // "Download Service".
               if (productName == null || !productName.Contains("Download Service"))
               {
                  System.Windows.Forms.MessageBox.Show(Resources.RestartVUM, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
               }
            }

            
         }
         
         else
         {
            // This branch does not validate the install path or read the credential fields.
            string installPath = ZenreNex.Utils.Util.GetVUMInstallInfo("InstallPath");
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.CreateNoWindow = true;
            processInfo.UseShellExecute = true;
            processInfo.FileName = VCIINSTALLUTILS_EXE;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            Log.Trace("Resetting VUM Database");
            DialogResult result = MessageBox.Show(Resources.ResetDBConfirmMsg, "Reset Database", MessageBoxButtons.YesNo, MessageBoxIcon.Warning); 
            
            
            if ( result== DialogResult.Yes)
            {
                RaiseStatusChanged(Resources.ProcessingOn);
                // The service must stop before dbcreate runs; if stopping fails, the utility is
                // never launched.
                if (Util.StopVUMService() == true)
               {
                  bool ret = false;
                  String err = "";
                  //LogPath is the current directory
                  String logDir = ".";
                  // Unlike the credential commands, this passes no data source, user, password,
                  // database type or -g value.
                  processInfo.Arguments = "-O dbcreate -C \"" + Util.RemoveTrailingSlash(installPath) + "\" -L " + logDir;
                  err = ZenreNex.Utils.Util.LaunchInstallUtility(processInfo, ref ret);
                  // Raised after every run; the failure message or the success message that
                  // follows replaces it.
                  RaiseStatusChanged(Resources.ResetDB);
                  if (ret == false)
                  {
                     ResetControlsOnError(err);
                     return;
                  }
                  else
                  {
                     Util.StartVUMService();
                     RaiseStatusChanged(Resources.ResetDBSuccessful);
                     MessageBox.Show(Resources.RestartVUM, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                  }
               }
               else
               {
                  // Apply ends disabled while the checkbox stays checked, so a retry requires
                  // toggling the checkbox.
                  ResetControlsOnError("Error occured while stopping service.");
                  MessageBox.Show(Resources.ServiceStopFailed, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
               }                     
            }
            else
            { 
                // Declining changes nothing, so Apply is re-enabled and the status is blanked.
                this.mBtnApply.Enabled = true;
                RaiseStatusChanged(" ");
                return;
            }
         }
      }

      /// <summary>
      /// Joins the two parts with a space; ("Failed", "Timeout") gives "Failed Timeout".
      /// </summary>
      private void ResetControlsOnError(string error, string errorEx)
      {
         string err = error + " " + errorEx;
         ResetControlsOnError(err);
      }

      /// <summary>
      /// Reports the error, then clears both passwords and disables Apply. Typing the passwords
      /// again re-enables Apply through OnUIFieldTextChanged.
      /// </summary>
      private void ResetControlsOnError(string error)
      {
         RaiseStatusChanged(error);
         mTextConfPassword.Text = "";
         mTextPassword.Text = "";
         this.mBtnApply.Enabled = false;
      }

      /// <summary>
      /// Enter in the confirm field runs the same handler as the Apply button, while it is enabled.
      /// </summary>
      private void OnConfPassKeyDown(object sender, KeyEventArgs e)
      {
         if (e.KeyCode == System.Windows.Forms.Keys.Return && mBtnApply.Enabled)
         {
            ApplyButton_Click(sender, e);
         }
      }

      private void OnDBSettingsLoad(object sender, EventArgs e)
      {
         PopulateControls();
         RaiseStatusChanged("");
      }

      /// <summary>
      /// Checked enables Apply with no credentials and locks the user and password boxes. Unchecked
      /// disables Apply even if every box is filled, until an edit fires OnUIFieldTextChanged.
      /// </summary>
      private void CheckBoxResetDB_CheckedChanged(object sender, EventArgs e)
      {
         if (mCheckBoxResetDB.Checked == true)
         {
            this.mBtnApply.Enabled = true;
            this.mTextConfPassword.Enabled = false;
            this.mTextPassword.Enabled = false;
            this.mTextUser.Enabled = false;
            reInitializeDB = true;
         }
         else
         {
             this.mBtnApply.Enabled = false;
             this.mTextConfPassword.Enabled = true;
             this.mTextPassword.Enabled = true;
             this.mTextUser.Enabled = true;
             reInitializeDB = false;
         }
      }

      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// Builds the controls and wires the handlers: TextChanged on the user and both password
      /// boxes, KeyDown on the confirm box, Apply's Click, the checkbox, and Load. The data source
      /// box is read-only.
      /// </summary>
      private void InitializeComponent()
      {
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DBSettings));
         this.groupBox2 = new System.Windows.Forms.GroupBox();
         this.mLabelConfig = new System.Windows.Forms.Label();
         this.mLabelConfPassword = new System.Windows.Forms.Label();
         this.mTextConfPassword = new System.Windows.Forms.TextBox();
         this.mBtnApply = new System.Windows.Forms.Button();
         this.mTextDataSource = new System.Windows.Forms.TextBox();
         this.mLabelDataSource = new System.Windows.Forms.Label();
         this.mLabelPassword = new System.Windows.Forms.Label();
         this.mTextUser = new System.Windows.Forms.TextBox();
         this.mLabelUser = new System.Windows.Forms.Label();
         this.mTextPassword = new System.Windows.Forms.TextBox();
         this.mCheckBoxResetDB = new System.Windows.Forms.CheckBox();
         this.groupBox2.SuspendLayout();
         this.SuspendLayout();
         // 
         // groupBox2
         // 
         this.groupBox2.Controls.Add(this.mCheckBoxResetDB);
         this.groupBox2.Controls.Add(this.mLabelConfig);
         this.groupBox2.Controls.Add(this.mLabelConfPassword);
         this.groupBox2.Controls.Add(this.mTextConfPassword);
         this.groupBox2.Controls.Add(this.mBtnApply);
         this.groupBox2.Controls.Add(this.mTextDataSource);
         this.groupBox2.Controls.Add(this.mLabelDataSource);
         this.groupBox2.Controls.Add(this.mLabelPassword);
         this.groupBox2.Controls.Add(this.mTextUser);
         this.groupBox2.Controls.Add(this.mLabelUser);
         this.groupBox2.Controls.Add(this.mTextPassword);
         resources.ApplyResources(this.groupBox2, "groupBox2");
         this.groupBox2.Name = "groupBox2";
         this.groupBox2.TabStop = false;
         // 
         // mLabelConfig
         // 
         resources.ApplyResources(this.mLabelConfig, "mLabelConfig");
         this.mLabelConfig.Name = "mLabelConfig";
         // 
         // mLabelConfPassword
         // 
         resources.ApplyResources(this.mLabelConfPassword, "mLabelConfPassword");
         this.mLabelConfPassword.Name = "mLabelConfPassword";
         // 
         // mTextConfPassword
         // 
         resources.ApplyResources(this.mTextConfPassword, "mTextConfPassword");
         this.mTextConfPassword.Name = "mTextConfPassword";
         this.mTextConfPassword.UseSystemPasswordChar = true;
         this.mTextConfPassword.TextChanged += new System.EventHandler(this.OnUIFieldTextChanged);
         this.mTextConfPassword.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnConfPassKeyDown);
         // 
         // mBtnApply
         // 
         resources.ApplyResources(this.mBtnApply, "mBtnApply");
         this.mBtnApply.Name = "mBtnApply";
         this.mBtnApply.UseVisualStyleBackColor = true;
         this.mBtnApply.Click += new System.EventHandler(this.ApplyButton_Click);
         // 
         // mTextDataSource
         // 
         this.mTextDataSource.BackColor = System.Drawing.SystemColors.Control;
         resources.ApplyResources(this.mTextDataSource, "mTextDataSource");
         this.mTextDataSource.Name = "mTextDataSource";
         this.mTextDataSource.ReadOnly = true;
         // 
         // mLabelDataSource
         // 
         resources.ApplyResources(this.mLabelDataSource, "mLabelDataSource");
         this.mLabelDataSource.Name = "mLabelDataSource";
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
         this.mTextUser.TextChanged += new System.EventHandler(this.OnUIFieldTextChanged);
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
         this.mTextPassword.TextChanged += new System.EventHandler(this.OnUIFieldTextChanged);
         // 
         // mCheckBoxResetDB
         // 
         resources.ApplyResources(this.mCheckBoxResetDB, "mCheckBoxResetDB");
         this.mCheckBoxResetDB.Name = "mCheckBoxResetDB";
         this.mCheckBoxResetDB.UseVisualStyleBackColor = true;
         this.mCheckBoxResetDB.CheckedChanged += new System.EventHandler(this.CheckBoxResetDB_CheckedChanged);
         // 
         // DBSettings
         // 
         resources.ApplyResources(this, "$this");
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.Controls.Add(this.groupBox2);
         this.Name = "DBSettings";
         this.Load += new System.EventHandler(this.OnDBSettingsLoad);
         this.groupBox2.ResumeLayout(false);
         this.groupBox2.PerformLayout();
         this.ResumeLayout(false);
      }
   }
}

/*
 * Runs vciInstallUtils.exe twice with the server, port, user and password from the
 * VCConnectionSpec given at construction. The first run is install-keystore. Only after it
 * succeeds does extupdate follow, pointing at extension.xml in the install directory. Apply is
 * enabled only while the steps checkbox is checked. Every click ends with the status set to the
 * last utility message, the checkbox cleared and Apply disabled.
 */
using ZenreNex.Utils;
using ZenreNex.Properties;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace ZenreNex
{
   public class ImportSSL : UserControl
   {
      /// <summary>
      /// Appended directly to the install path, so the leading backslash supplies the separator:
      /// C:\App becomes C:\App\extension.xml.
      /// </summary>
      const string EXTENSION_XML = "\\extension.xml";
      const string EXTUPDATE_COMMAND = "extupdate";
      const string INSTALL_KEYSTORE_COMMAND = "install-keystore";
      const string VCIINSTALLUTILS_EXE = "vciInstallUtils.exe";

      public event ZenreNex.Utils.Util.StatusChangeEventHandler OnStatusChange;
      /// <summary>
      /// Read only when Apply is clicked; supplies host, port, user and password for both runs.
      /// </summary>
      private ZenreNex.Utils.VCConnectionSpec mSpec;

      private System.ComponentModel.IContainer components = null;
      private System.Windows.Forms.GroupBox groupBox2;
      private System.Windows.Forms.TextBox mTextImportSteps;
      private System.Windows.Forms.Label mLabelConfig;
      private System.Windows.Forms.CheckBox mCheckSteps;
      private System.Windows.Forms.Button mBtnApply;

      public ImportSSL(ZenreNex.Utils.VCConnectionSpec spec)
      {
         InitializeComponent();
         mSpec = spec;
         this.mTextImportSteps.Text = Resources.ImportSSL_Steps;
      }

      protected void RaiseStatusChanged(string status)
      {
         if (OnStatusChange != null)
         {
            OnStatusChange(status);
         }
      }

      /// <summary>
      /// Same quoting as in DBSettings; a host of srv"1 becomes "srv\"1".
      /// </summary>
      private static string QuoteArgument(string value)
      {
         string escaped = Regex.Replace(value ?? "", "(\\\\*)\"", "$1$1\\\"");
         escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
         return "\"" + escaped + "\"";
      }
 
      /// <summary>
      /// Apply is usable only while the user confirms the steps by checking this box.
      /// </summary>
      private void CheckSteps_CheckedChanged(object sender, EventArgs e)
      {
         if(mCheckSteps.CheckState == CheckState.Checked)
         {
            mBtnApply.Enabled = true;
         }
         else
         {
            this.mBtnApply.Enabled = false;
         }
      }

      private void ApplyButton_Click(object sender, EventArgs e)
      {
         mBtnApply.Enabled = false;
         RaiseStatusChanged(Resources.ProcessingOn);
         string instPath = ZenreNex.Utils.Util.GetVUMInstallInfo("InstallPath");
         // On a missing install path only a generic failure is shown. The checkbox stays checked
         // with Apply disabled, so retrying requires toggling it.
         if( String.IsNullOrEmpty( instPath))
         {
            Log.Trace(Resources.missingInstallInfo);
            RaiseStatusChanged(Resources.utilityOperationFailed);
            mBtnApply.Enabled = false;
            return;
         }

         ProcessStartInfo processInfo = new ProcessStartInfo();
         processInfo.CreateNoWindow = true;
         processInfo.UseShellExecute = true;
         processInfo.FileName = VCIINSTALLUTILS_EXE;
         processInfo.WindowStyle = ProcessWindowStyle.Hidden;
         
         string username = QuoteArgument(mSpec.UserName);
         string host = QuoteArgument(mSpec.Server);
         // Formatted unquoted because it is a number.
         int port = mSpec.Port;
         string destPath = Util.RemoveTrailingSlash(instPath);
         string encryptedPassword = EncryptUtil.Protect(mSpec.Password);
         string logDir = Log.GetLogDir();

         // install-keystore
         string cmdFmt = " -v {0} -p {1} -U {2} -P {3} -C \"{4}\" -L \"{5}\" -I \"{6}\" -O {7} -g {8}";
         // The password slot gets the protected value here, and "****" in the logged copy.
         processInfo.Arguments = String.Format(cmdFmt, host, port, username, encryptedPassword, destPath, logDir, destPath, INSTALL_KEYSTORE_COMMAND, Util.UTILITY);
         string logCmd = string.Format(cmdFmt, host, port, username, "****", destPath, logDir, destPath, INSTALL_KEYSTORE_COMMAND, Util.UTILITY);
         Log.Trace( logCmd );

         bool succeeded = false;
         string err = ZenreNex.Utils.Util.LaunchInstallUtility(processInfo, ref succeeded);
         // extupdate runs only when install-keystore succeeded; otherwise the keystore error is
         // reported.
         if( succeeded)
         {
            // call extupdate
            string extXmlPath = destPath + EXTENSION_XML;
            cmdFmt = " -v {0} -p {1} -U {2} -P {3} -S \"{4}\" -C \"{5}\" -L \"{6}\" -I \"{7}\" -O {8} -g {9}";
            processInfo.Arguments = String.Format(cmdFmt, host, port, username, encryptedPassword, extXmlPath, destPath, logDir, destPath, EXTUPDATE_COMMAND, Util.UTILITY);
            logCmd = string.Format(cmdFmt, host, port, username, "****", extXmlPath, destPath, logDir, destPath, EXTUPDATE_COMMAND, Util.UTILITY);
            Log.Trace(logCmd);

            // Reset so the restart notice below depends on the extupdate result alone.
            succeeded = false;
            err = ZenreNex.Utils.Util.LaunchInstallUtility(processInfo, ref succeeded);
         }
         if( succeeded)
         {
            string productName = ZenreNex.Utils.Util.GetVUMInstallInfo("ProductName");
            if (productName == null || !productName.Contains("Download Service"))
            {
               System.Windows.Forms.MessageBox.Show(Resources.RestartVUM, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
         }
         // The last utility message is shown on success and failure alike. Unchecking the box also
         // disables Apply through CheckSteps_CheckedChanged.
         RaiseStatusChanged(err);
         mCheckSteps.CheckState = CheckState.Unchecked;
         this.mBtnApply.Enabled = false;
      }
      
      /// <summary>
      /// Blanks any status left by the previously shown control.
      /// </summary>
      private void OnSSLSettingsLoad(object sender, EventArgs e)
      {
         RaiseStatusChanged("");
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
      /// Builds the controls and wires the checkbox, Apply's Click and Load; the steps text itself
      /// is set in the constructor.
      /// </summary>
      private void InitializeComponent()
      {
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ImportSSL));
         this.groupBox2 = new System.Windows.Forms.GroupBox();
         this.mCheckSteps = new System.Windows.Forms.CheckBox();
         this.mTextImportSteps = new System.Windows.Forms.TextBox();
         this.mLabelConfig = new System.Windows.Forms.Label();
         this.mBtnApply = new System.Windows.Forms.Button();
         this.groupBox2.SuspendLayout();
         this.SuspendLayout();
         // 
         // groupBox2
         // 
         this.groupBox2.Controls.Add(this.mCheckSteps);
         this.groupBox2.Controls.Add(this.mTextImportSteps);
         this.groupBox2.Controls.Add(this.mLabelConfig);
         this.groupBox2.Controls.Add(this.mBtnApply);
         resources.ApplyResources(this.groupBox2, "groupBox2");
         this.groupBox2.Name = "groupBox2";
         this.groupBox2.TabStop = false;
         // 
         // mCheckSteps
         // 
         resources.ApplyResources(this.mCheckSteps, "mCheckSteps");
         this.mCheckSteps.Name = "mCheckSteps";
         this.mCheckSteps.UseVisualStyleBackColor = true;
         this.mCheckSteps.CheckedChanged += new System.EventHandler(this.CheckSteps_CheckedChanged);
         // 
         // mTextImportSteps
         // 
         this.mTextImportSteps.BackColor = System.Drawing.SystemColors.Control;
         resources.ApplyResources(this.mTextImportSteps, "mTextImportSteps");
         this.mTextImportSteps.Name = "mTextImportSteps";
         // 
         // mLabelConfig
         // 
         resources.ApplyResources(this.mLabelConfig, "mLabelConfig");
         this.mLabelConfig.Name = "mLabelConfig";
         // 
         // mBtnApply
         // 
         resources.ApplyResources(this.mBtnApply, "mBtnApply");
         this.mBtnApply.Name = "mBtnApply";
         this.mBtnApply.UseVisualStyleBackColor = true;
         this.mBtnApply.Click += new System.EventHandler(this.ApplyButton_Click);
         // 
         // ImportSSL
         // 
         this.Controls.Add(this.groupBox2);
         this.Name = "ImportSSL";
         this.Load += new System.EventHandler(this.OnSSLSettingsLoad);
         resources.ApplyResources(this, "$this");
         this.groupBox2.ResumeLayout(false);
         this.groupBox2.PerformLayout();
         this.ResumeLayout(false);
      }
   }
}

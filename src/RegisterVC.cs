/*
 * Lets a user re-register the update service with a VC server. Three text boxes (server with
 * optional port, user, password) gate the Apply button. ApplyButton_Click validates and parses the
 * typed server and warns if it differs from the expected connection given to the constructor. It
 * then calls IsMatchingVCVersion, UpdateExtensionXML and ReRegisterToVC in order; each overwrites
 * the Arguments of one shared ProcessStartInfo and stores the external utility's status text in
 * mStatus. Results and errors go to subscribers through OnStatusChange, and on success the fields
 * are refilled from the registry.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using ZenreNex.Utils;
using ZenreNex.Properties;
using System.Diagnostics;

namespace ZenreNex
{
    public partial class RegisterVC : UserControl
    {
        /// <summary>
        /// Raised with user-facing status text; loading the control raises it with an empty string
        /// to clear any earlier status.
        /// </summary>
        public event Util.StatusChangeEventHandler OnStatusChange;
        /// <summary>
        /// Expected server and port; a typed server that differs triggers a confirm dialog rather
        /// than a hard failure.
        /// </summary>
        private VCConnectionSpec mSpec;
        private int mVCPort;
        /// <summary>
        /// Built once per apply and reused by all three utility runs; only Arguments changes
        /// between them, so the runs must stay sequential.
        /// </summary>
        private ProcessStartInfo mStartInfo;
        /// <summary>
        /// Status text returned by the most recent utility run, reported to subscribers after the
        /// steps.
        /// </summary>
        private string mStatus = "";
        private string mVCServer = "";
        private string mConfigDir = "";
        private string mLogDir = "";
        private string mExtensionPath = "";
        /// <summary>
        /// Starts with a backslash because it is appended to mConfigDir after its trailing slash is
        /// removed, so C:\X plus this gives C:\X\extension.xml.
        /// </summary>
        private const string EXTENSION_XML = "\\extension.xml";
        private const string EXTUPDATE_COMMAND = "extupdate";
        private const string VCVERSION_COMMAND = "vcversion";
        private const string UPDATEEXTENSION_COMMAND = "updateextensionxml";
        private const string INSTALL_KEYSTORE_COMMAND = "install-keystore";
        private const string VCIINSTALLUTILS_EXE = "vciInstallUtils.exe";
        public RegisterVC(VCConnectionSpec spec)
        {
            InitializeComponent();
            mSpec = spec;
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        protected void RaiseStatusChanged(string status)
        {
            if (OnStatusChange != null )
            {
                OnStatusChange(status);
            }
        }

        private void OnUITextChanged(object sender, EventArgs e)
        {
            // All three fields must be non-empty; clearing any one, including the password
            // clearing done by reset and populate, disables Apply again.
            if (mTextVC.Text.Length > 0 && mTextUser.Text.Length > 0 && mTextPassword.Text.Length > 0)
            {
                mBtnApply.Enabled = true;
            }
            else
            {
                mBtnApply.Enabled = false;
            }
        }
        private void ApplyButton_Click(object sender, EventArgs e)
        {
            // Disabled first so Enter or a second click cannot start another run while this one is
            // busy.
            mBtnApply.Enabled = false;
            RaiseStatusChanged(Resources.ProcessingOn);
            HostNameValidater hostNameValidater = new HostNameValidater(mTextVC.Text);
            // Checks the host text without opening a connection.
            if (!hostNameValidater.IsValidNoConnect())
            {
                MessageBox.Show(Resources.HostUnreachable, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                ResetControlsOnError(Resources.utilityOperationFailed, Resources.HostUnreachable);
                return;
            }
            string userInput = mTextVC.Text;

            //default to 80 if any of either (vCenter FQDN/IP or VC port) is invalid
            mVCPort = 80;
            // Writes the parsed host and port back through ref into the fields that the utility
            // steps read later.
            HostNameValidater.ParseConnInfo(userInput, ref mVCServer, ref mVCPort);

            // Choosing OK keeps the typed server and continues; only Cancel aborts.
            if (mVCServer != mSpec.Server || mVCPort != mSpec.Port)
            {
                string errorMsg = string.Format(Resources.UnMatchedVC, userInput, mSpec.Server + ":" + mSpec.Port, userInput);
                if (DialogResult.Cancel == MessageBox.Show(errorMsg, Resources.MessageBoxTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning))
                {
                    ResetControlsOnError(Resources.utilityOperationFailed);
                    return;
                }
            }

            // The install path becomes the config directory passed as -C, and the location of
            // extension.xml passed as -S.
            string configDir = Util.GetVUMInstallInfo(VUMRegistry.REG_VUM_INSTALLPATH);
            if (String.IsNullOrEmpty(configDir))
            {
                Log.Trace(Resources.missingInstallInfo);
                ResetControlsOnError(Resources.utilityOperationFailed, Resources.missingInstallInfo);
                return;
            }
            mConfigDir = Util.RemoveTrailingSlash(configDir);

            mStartInfo = new ProcessStartInfo();
            mStartInfo.CreateNoWindow = true;
            mStartInfo.UseShellExecute = true;
            mStartInfo.FileName = VCIINSTALLUTILS_EXE;
            mStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Protected once here and handed by ref to each step; it goes on the command line only
            // in this protected form.
            string encryptedPassword = EncryptUtil.Protect(mTextPassword.Text);
            mExtensionPath = mConfigDir + EXTENSION_XML;
            mLogDir = Log.GetLogDir();
            // A failed version check skips the extension.xml update and the re-registration and
            // falls through to report mStatus.
            bool res = IsMatchingVCVersion(ref encryptedPassword);
            if (res)
            {
                res = UpdateExtensionXML(ref encryptedPassword);
                if (!res)
                {
                    RaiseStatusChanged(mStatus);
                    MessageBox.Show(Resources.FailedExtensionUpdate, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    ResetControlsOnError(mStatus);
                    return;
                }
                res = ReRegisterToVC(ref encryptedPassword); 
           }
            RaiseStatusChanged(mStatus);
            if (!res)
            {
                ResetControlsOnError(mStatus);
                return;
            }
            // Refills the fields from the registry, which also clears the password and disables
            // Apply.
            PopulateControls();

            string productName = Util.GetVUMInstallInfo(VUMRegistry.REG_PRODUCT_NAME);
            // A missing product name also gets the restart prompt; only a name containing the
            // download-service marker skips it.
            if (productName == null || !productName.Contains(VUMRegistry.UMDS_PRODUCT_NAME))
            {
                MessageBox.Show(Resources.RestartVUM, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Wraps a value in double quotes using Windows command-line escaping: backslashes stay
        /// literal unless they come before a quote or the closing quote, where they are doubled.
        /// For the input a\"b the loop counts one backslash, then at the quote writes three
        /// backslashes and the quote, giving "a\\\"b". For C:\dir\ the trailing backslash is
        /// doubled, giving "C:\dir\\". Null becomes an empty pair of quotes.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
            {
                value = "";
            }
            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    // Backslashes are held back until the next character shows whether they need
                    // doubling.
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Doubles the pending run and adds one more backslash to escape the quote
                    // itself.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                backslashes = 0;
                sb.Append(c);
            }
            // A trailing run is doubled so the closing quote is not escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        /// <summary>
        /// Uses the same arguments as the version check plus -I and the extupdate command.
        /// Util.LaunchInstallUtility sets succeeded through ref, and its returned text is kept in
        /// mStatus for the caller to report.
        /// </summary>
        private bool ReRegisterToVC(ref string encryptedPassword)
        {
            string arg = " -v {0} -p {1} -U {2} -P {3} -S \"{4}\" -C \"{5}\" -L \"{6}\" -I \"{7}\" -g {8} -O {9}";
            mStartInfo.Arguments = String.Format(arg, mVCServer, mVCPort, QuoteArgument(mTextUser.Text), encryptedPassword, mExtensionPath, mConfigDir, mLogDir, mConfigDir, Util.UTILITY, EXTUPDATE_COMMAND);
            // The trace gets a copy with **** in place of the password.
            string msg = String.Format(arg, mVCServer, mVCPort, QuoteArgument(mTextUser.Text), "****", mExtensionPath, mConfigDir, mLogDir, mConfigDir, Util.UTILITY, EXTUPDATE_COMMAND); 
            Log.Trace(msg);
            bool succeeded = false;
            mStatus = Util.LaunchInstallUtility(mStartInfo, ref succeeded);
            return succeeded;
        }
        private bool UpdateExtensionXML(ref string encryptedPassword)
        {
            // Uses the server address recorded in the registry and passes no VC credentials.
            string ip = Util.GetVUMInstallInfo(VUMRegistry.REG_VUMSERVER);
            if (String.IsNullOrEmpty(ip))
            {
                Log.Trace(Resources.missingInstallInfo);
                RaiseStatusChanged(Resources.missingInstallInfo);
                return false;
            }
            HostNameValidater hostNameValidater = new HostNameValidater(ip);
            AddressFamily ipType = hostNameValidater.GetIPAddressType(ip); 
            // Looks up an address of the same family as the stored value; an empty result aborts
            // the step.
            string serverIP = hostNameValidater.GetHostIPAddress(ipType.ToString()); 
            if (String.IsNullOrEmpty(serverIP))
            {
                Log.Trace(Resources.ErrorRetrievingVUMIP);
                ResetControlsOnError(Resources.utilityOperationFailed, Resources.missingInstallInfo);
                return false;
            }
            // IPv6 addresses are wrapped in the bracketed form used for IPv6 literals.
            if (hostNameValidater.GetIPAddressType(serverIP) == AddressFamily.InterNetworkV6)
            {
                serverIP = "[" + serverIP + "]";
            }
            string arg = " -v {0} -C \"{1}\" -L \"{2}\" -O {3} -g {4}";
            mStartInfo.Arguments = String.Format(arg, serverIP, mConfigDir, mLogDir, UPDATEEXTENSION_COMMAND, Util.UTILITY);
            Log.Trace(mStartInfo.Arguments);
            bool succeeded = false;
            mStatus = Util.LaunchInstallUtility(mStartInfo, ref succeeded);
            return succeeded;
        }
        /// <summary>
        /// Runs the utility's vcversion command with the typed credentials; its success decides
        /// whether the update steps run at all.
        /// </summary>
        private bool IsMatchingVCVersion(ref string encryptedPassword)
        {
            string arg = " -v {0} -p {1} -U {2} -P {3} -S \"{4}\" -C \"{5}\" -L \"{6}\" -O {7} -g {8}";
            mStartInfo.Arguments = String.Format(arg, mVCServer, mVCPort, QuoteArgument(mTextUser.Text), encryptedPassword, mExtensionPath, mConfigDir, mLogDir, VCVERSION_COMMAND, Util.UTILITY);
            string msg = String.Format(arg, mVCServer, mVCPort, QuoteArgument(mTextUser.Text), "****", mExtensionPath, mConfigDir, mLogDir, VCVERSION_COMMAND, Util.UTILITY); 
            Log.Trace(msg);
            bool succeeded = false;
            mStatus = Util.LaunchInstallUtility(mStartInfo, ref succeeded);
            return succeeded;
        }
        /// <summary>
        /// Joins the two messages with a space, a failure line followed by its cause.
        /// </summary>
        private void ResetControlsOnError(string error, string errorEx)
        {
            string status = error + " " + errorEx;
            ResetControlsOnError(status);
        }
        /// <summary>
        /// Clears only the password and leaves server and user for a retry.
        /// </summary>
        private void ResetControlsOnError(string error)
        {
            RaiseStatusChanged(error);
            mTextPassword.Text = "";
            mBtnApply.Enabled = false;
        }
        private void PopulateControls()
        {
            string server = Util.GetVUMInstallInfo(VUMRegistry.REG_VCSERVER);
            string port = Util.GetVUMInstallInfo(VUMRegistry.REG_VCSERVER_PORT);
            server = HostNameValidater.EncloseIpAddress(server);
            //combine server:port together in the textbox
            if (!String.IsNullOrEmpty(server) && !String.IsNullOrEmpty(port))
            {
                // The server field is left unchanged unless both a server and a port are stored.
                mTextVC.Text = server + ":" + port;
            }
            string userName = Util.GetVUMInstallInfo(VUMRegistry.REG_VCUSER);
            // A null user name leaves the current text; an empty one clears it.
            if (userName != null)
            {
                mTextUser.Text = userName;
            }
            mTextPassword.Text = "";
            mBtnApply.Enabled = false;
        }
        private void mTextPassword_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies only when the button is enabled, so it follows the same
            // all-fields-filled rule as a click.
            if (e.KeyCode == Keys.Enter && mBtnApply.Enabled)
            {
                ApplyButton_Click(sender, e); 
            }
        }
        private void OnVCFormLoad(object sender, EventArgs e)
        {
            // Runs on Load so the fields show the stored connection before the user edits them.
            PopulateControls(); 
            RaiseStatusChanged("");
        }
    }
}

/*
 * A settings panel that shows the stored proxy configuration and saves edits by running an
 * external utility process twice. On load, PopulateControls reads stored values through
 * Util.GetVUMInstallInfo, fills the fields and disables Apply. Each text edit reruns
 * HandleApplyButton to decide whether Apply is available. Apply validates its input, runs a
 * credential check when a proxy is in use, and then runs a second command that stores the
 * settings. It reports progress to listeners through OnStatusChange. mUseProxy holds the stored
 * on/off flag, and EnableProxyControls reads it when the checkbox is cleared.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using ZenreNex.Properties;
using ZenreNex.Utils;

namespace ZenreNex
{
   public partial class ProxySettings : UserControl
   {
      #region Constants
      private const string INSTALL_VCCHECK_COMMAND = "vccred";
      private const string VCIINSTALLUTILS_EXE = "vciInstallUtils.exe";
      /// <summary>
      /// Passed as the -O value for the first run, which only checks the credentials.
      /// PROXY_ENCRYPT_COMMAND is used for the second run, which stores the settings.
      /// </summary>
      private const string PROXY_CHECK_COMMAND = "proxycheck";
      private const string PROXY_ENCRYPT_COMMAND = "proxyencrypt";
      // registry setting for enabling proxy will be set to 1
      private const string REG_USE_PROXY_ENABLED = "1";
      // registry setting for enabling proxy will be set to 0
      private const string REG_USE_PROXY_DISABLED = "0";
      #endregion Constants

      #region Members
      /// <summary>
      /// True only when the stored UseProxy value equals "1". Any other value, including null,
      /// means false. It is refreshed in the constructor and in PopulateControls.
      /// </summary>
      private bool mUseProxy;
      #endregion Members

      #region Events
      /// <summary>
      /// Receives status text through RaiseStatusChanged. The form load sends an empty string to
      /// clear any earlier status.
      /// </summary>
      public event Util.StatusChangeEventHandler OnStatusChange;
      #endregion Events

      #region Constructor
      public ProxySettings()
      {
         InitializeComponent();

         string regUseProxy = Util.GetVUMInstallInfo("UseProxy");
         mUseProxy = regUseProxy == REG_USE_PROXY_ENABLED;
      }
      #endregion Constructor

      #region RaiseEvents
      /// <summary>
      /// Raise the StatusChanged event
      /// </summary>
      /// <param name="status">pass the status info</param>
      protected void RaiseStatusChanged( string status )
      {
         // The event is null while it has no subscribers, so it is checked before it is invoked.
         if ( OnStatusChange != null ) {
            OnStatusChange( status );
         }
      }
      #endregion RaiseEvents

      #region UIEventHandlers
      /// <summary>
      /// handle button click
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void ApplyButton_Click( object sender, EventArgs e )
      {
         // Disabled at once so the action cannot start twice. Every early return below either
         // leaves it disabled or sets it again.
         mBtnApply.Enabled = false;

         RaiseStatusChanged( Resources.ProcessingOn );

         string installPath = Util.GetVUMInstallInfo( "InstallPath" );
         if ( String.IsNullOrEmpty( installPath ) ) {
            Log.Trace( Resources.missingInstallInfo );
            ResetControlsOnError( Resources.utilityOperationFailed + Resources.missingInstallInfo );
            return;
         }

         // The password match is checked only when a proxy is in use. With the proxy off, the
         // password fields are disabled and are not compared.
         if ( mCheckUseProxy.Checked ) {
            if ( mTextPassword.Text != mTextConfPassword.Text ) {
               MessageBox.Show( Resources.PasswordMismatch, Resources.MessageBoxTitle,
                                                                  MessageBoxButtons.OK, MessageBoxIcon.Error );
               ResetControlsOnError( Resources.utilityOperationFailed,
                                     Resources.PasswordMismatch );
               return;
            }
         }

         string regProxy = mTextProxy.Text;
         string proxyName = "";
         // When the proxy is off or the field is empty, the empty host and port 80 are still
         // passed to both commands.
         int proxyPort = 80;

         if ( mCheckUseProxy.Checked && !String.IsNullOrEmpty( mTextProxy.Text ) ) {
            HostNameValidater hostNameValidater = new HostNameValidater( mTextProxy.Text );
            if ( !hostNameValidater.IsValidNoConnect() ) {
               MessageBox.Show( Resources.HostUnreachable, Resources.MessageBoxTitle,
                                                               MessageBoxButtons.OK, MessageBoxIcon.Error );
               ResetControlsOnError( Resources.HostUnreachable );
               return;
            }
            // Splits the typed text into host and port through the ref parameters. The port keeps
            // 80 unless the parser assigns one.
            HostNameValidater.ParseConnInfo( regProxy, ref proxyName, ref proxyPort );
         }

         ProcessStartInfo procInfo = new ProcessStartInfo();
         procInfo.CreateNoWindow = true;
         procInfo.UseShellExecute = true;
         procInfo.FileName = VCIINSTALLUTILS_EXE;
         procInfo.WindowStyle = ProcessWindowStyle.Hidden;

         string filePath = Util.RemoveTrailingSlash( installPath );
         string logPath = Log.GetLogDir();
         // Placeholders in order: host, port, quoted user, quoted encrypted password, install path
         // without trailing slash, log directory, command, and Util.UTILITY.
         string formatArgs = " -v {0} -p {1} -U \"{2}\" -P \"{3}\" -C \"{4}\" -L \"{5}\" -O {6} -g {7}";

         bool installSucceeded = false;

         // lets first check the credentials
         string statusMessage = Resources.ProcessingOn;
         // The password is encrypted before it goes on the command line, even when the proxy is
         // off.
         string encryptPassword = EncryptUtil.Protect( mTextPassword.Text );
         // The user name sits inside quotes in the arguments, so it is escaped so that quotes or
         // backslashes in it cannot end the argument early.
         string userArg = EscapeArgument( mTextUser.Text );
         if ( mCheckUseProxy.Checked ) {
            procInfo.Arguments = string.Format( formatArgs, proxyName, proxyPort, userArg, encryptPassword,
                                  filePath, logPath, PROXY_CHECK_COMMAND, Util.UTILITY );
            // The trace copy uses the raw user name and "****" in place of the password, so the
            // encrypted value never reaches the log.
            string fmtLogMsg = string.Format( formatArgs, proxyName, proxyPort, mTextUser.Text, "****",
                                  filePath, logPath, PROXY_CHECK_COMMAND, Util.UTILITY );
            Log.Trace( fmtLogMsg );
            statusMessage = Util.LaunchInstallUtility( procInfo, ref installSucceeded );
         }

         // if the proxycheck succeeded and/or proxy not in use then set the
         if ( !mCheckUseProxy.Checked || installSucceeded ) {
            formatArgs = " -v {0} -p {1} -U \"{2}\" -P \"{3}\" -C \"{4}\" -L \"{5}\" -y {6} -O {7} -g {8}";
            string isProxyInUse = mCheckUseProxy.Checked ? REG_USE_PROXY_ENABLED : REG_USE_PROXY_DISABLED;
            procInfo.Arguments = string.Format( formatArgs, proxyName, proxyPort, userArg, encryptPassword,
                                                filePath, logPath, isProxyInUse, PROXY_ENCRYPT_COMMAND, Util.UTILITY );
            string fmtLogMsg = string.Format( formatArgs, proxyName, proxyPort, mTextUser.Text, "****",
                                                filePath, logPath, isProxyInUse, PROXY_ENCRYPT_COMMAND, Util.UTILITY );
            Log.Trace( fmtLogMsg );
            // Reset so that the final result reflects only this second run.
            installSucceeded = false;     // reset
            statusMessage = Util.LaunchInstallUtility( procInfo, ref installSucceeded );
         }

         RaiseStatusChanged( statusMessage );

         // On failure the passwords are cleared. Apply comes back when the proxy is off, or when a
         // proxy is on with no user. That matches HandleApplyButton now that the password fields
         // are empty.
         if ( !installSucceeded ) {
            mTextPassword.Text = "";
            mTextConfPassword.Text = "";
            mBtnApply.Enabled = ( mCheckUseProxy.Checked ) ? String.IsNullOrEmpty( mTextUser.Text ) : true;
            return;            // make him check the text and re-enter
         }

         // On success the fields are reloaded from the stored values, which also clears the
         // passwords and disables Apply.
         PopulateControls();
         string productName = Util.GetVUMInstallInfo( "ProductName" );
         // no need to notify UMDS service
         if ( productName == null || !productName.Contains( "Download Service" ) )
             MessageBox.Show( Resources.RestartVUM, Resources.MessageBoxTitle,
                                      MessageBoxButtons.OK, MessageBoxIcon.Information );
      }

      /// <summary>
      /// Escape a value so it stays a single quoted command line argument
      /// </summary>
      /// <param name="value"></param>
      /// <returns></returns>
      private static string EscapeArgument( string value )
      {
         // Follows the Windows command-line quoting rule: backslashes are literal unless they come
         // before a quote. Before a quote, a run of n backslashes becomes 2n+1. A trailing run is
         // doubled because a closing quote follows it. For example, a\"b becomes a\\\"b and ab\
         // becomes ab\\. Null or empty input is returned unchanged.
         if ( String.IsNullOrEmpty( value ) ) {
            return value;
         }
         StringBuilder escaped = new StringBuilder();
         int backslashes = 0;
         foreach ( char ch in value ) {
            if ( ch == '\\' ) {
               backslashes++;
               continue;
            }
            escaped.Append( '\\', ( ch == '"' ) ? backslashes * 2 + 1 : backslashes );
            escaped.Append( ch );
            backslashes = 0;
         }
         escaped.Append( '\\', backslashes * 2 );
         return escaped.ToString();
      }

      /// <summary>
      /// reset controls
      /// </summary>
      /// <param name="error"></param>
      /// <param name="errorEx"></param>
      private void ResetControlsOnError( string error, string errorEx )
      {
         string fullErrorMessage = error + " " + errorEx;
         ResetControlsOnError( fullErrorMessage );
      }

      /// <summary>
      /// Leaves Apply disabled. It becomes available again only when a text edit reruns
      /// HandleApplyButton.
      /// </summary>
      private void ResetControlsOnError( string error )
      {
         RaiseStatusChanged( error );

         mBtnApply.Enabled = false;
         mTextPassword.Text = "";
         mTextConfPassword.Text = "";
      }

      /// <summary>
      /// /populate controls
      /// </summary>
      private void PopulateControls()
      {
         string proxyServer = Util.GetVUMInstallInfo( "ProxyServer" );
         string proxyPort = Util.GetVUMInstallInfo( "ProxyPort" );
         string regUseProxy = Util.GetVUMInstallInfo( "UseProxy" );
         mUseProxy = regUseProxy == REG_USE_PROXY_ENABLED;

         // bug 77572 , enclose the ipv6 address within [ ]
         proxyServer = HostNameValidater.EncloseIpAddress( proxyServer );

         // This can only clear the checkbox, which the designer starts as checked. Clearing it
         // raises CheckedChanged, and that disables the proxy fields.
         if ( !mUseProxy ) {
            mCheckUseProxy.CheckState = CheckState.Unchecked;
         }

         // The field becomes host:port only when both parts are non-empty. Otherwise it keeps its
         // current text.
         if ( proxyServer.Length > 0 && proxyPort.Length > 0 ) {
            proxyServer = proxyServer + ":" + proxyPort;
            mTextProxy.Text = proxyServer;

         }

         string userName = Util.GetVUMInstallInfo( "ProxyUserName" );
         if ( userName != null ) {
            mTextUser.Text = userName;
         }

         // Bug fix 764488 reset the passwords
         mTextConfPassword.Text = "";
         mTextPassword.Text = "";
         // This must come after the fields are cleared. Setting each Text raises OnUITextChanged,
         // which may enable Apply again.
         mBtnApply.Enabled = false;
      }

      /// <summary>
      /// Handle the apply button
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void OnConfPassKeyDown( object sender, KeyEventArgs e )
      {
         // Enter in the confirmation box runs the same path as an enabled Apply button.
         if ( e.KeyCode == Keys.Return && mBtnApply.Enabled ) {
            // Passes the key event through as the EventArgs of the click handler.
            ApplyButton_Click( sender, e );
         }
      }

      /// <summary>
      /// handles text change
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void OnUITextChanged( object sender, EventArgs e )
      {
         HandleApplyButton();
      }

      /// <summary>
      /// Handle the apply button
      /// </summary>
      private void HandleApplyButton()
      {
         // Enabled when all four fields are filled, since the match is checked only on Apply. It
         // is also enabled when a proxy is given with no user, for example "host:8080" with an
         // empty user. Every other case is disabled.
         if ( !String.IsNullOrEmpty( mTextProxy.Text ) && !String.IsNullOrEmpty( mTextUser.Text )
            && !String.IsNullOrEmpty( mTextPassword.Text ) && !String.IsNullOrEmpty( mTextConfPassword.Text ) ) {
            mBtnApply.Enabled = true;
         } else if ( !String.IsNullOrEmpty( mTextProxy.Text ) && String.IsNullOrEmpty( mTextUser.Text ) ) {
            mBtnApply.Enabled = true;
         } else {
            mBtnApply.Enabled = false;
         }
      }

      /// <summary>
      /// check use proxy server
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void CheckUseProxy_CheckedChanged( object sender, EventArgs e )
      {
         EnableProxyControls( mCheckUseProxy.Checked );
      }

      /// <summary>
      /// Enable proxy controls
      /// </summary>
      /// <param name="enable"></param>
      private void EnableProxyControls( bool enable )
      {
         mTextConfPassword.Enabled = enable;
         mTextPassword.Enabled = enable;
         mTextUser.Enabled = enable;
         mTextProxy.Enabled = enable;

         // Clearing the checkbox enables Apply only when a proxy is currently stored, so that it
         // can be switched off. If none is stored, the button is left as it is. Checking it again
         // re-evaluates the fields.
         if ( !enable && mUseProxy ) {
            mBtnApply.Enabled = true;
         } else if ( enable ) {
            HandleApplyButton();
         }
      }

      /// <summary>
      /// Handle the form load
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void OnProxyFormLoad( object sender, EventArgs e )
      {
         // Loads the stored values, then clears any status text left from before.
         PopulateControls();
         RaiseStatusChanged( "" );
      }
      #endregion UIHandlers
   }
}

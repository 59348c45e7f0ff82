/*
 * Starts the program through RunProgram, or builds MainForm directly, under different installed
 * settings, then checks which window opens, what it shows and what it writes. With the settings of
 * the first test a LoginForm appears, filled from the installed values. The download service
 * product name opens MainForm on the proxy panel instead, with the VC and SSL links disabled. Key
 * generation at start is covered both when it succeeds and when a file blocks the SSL folder.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using ZenreNex.Utils;
using static ZenreNex.Tests.Harness;

namespace ZenreNex.Tests
{
   public class StartTests : FormTest
   {
      [Fact]
      public void StartOpensLoginWindowFilledFromRegistry()
      {
         // An IPv6 server and its port are shown as [::1]:8443; the brackets separate the address
         // from the port.
         Install("VCServer=::1", "VCServerPort=8443", "VCUserName=admin");
         string logFile = Log.LOG_FILE_STARTUP_PATH + "/EvteTo/vpx/Logs/vmum-utility.log";
         // The startup log is deleted, so its content afterwards comes from this run.
         File.Delete(logFile);
         bool closed = false;
         RunProgram(form =>
         {
            Assert.IsType<LoginForm>(form);
            Assert.NotNull(form.Icon);
            Assert.NotNull(Find<PictureBox>(form, "mPictureBoxBanner").Image);
            Assert.Equal("[::1]:8443", Text(form, "mTextVC"));
            Assert.Equal("admin", Text(form, "mTextUser"));
            Assert.True(Find<Button>(form, "mBtnLogin").Enabled);
            // Emptying the server field disables Login.
            Find<TextBox>(form, "mTextVC").Text = "";
            Assert.False(Find<Button>(form, "mBtnLogin").Enabled);
            // The flag is set only by FormClosed, proving the Close button closed the form.
            form.FormClosed += delegate { closed = true; };
            Click(form, "mBtnClose");
         });
         Assert.True(closed);
         Assert.Contains("[startup ]", File.ReadAllText(logFile));
      }

      [Fact]
      public void DownloadServiceStartOpensSettingsWithProxyPanel()
      {
         Install("ProductName=EvteTo Update Manager Download Service");
         // The key file is deleted, so startup must create it with a non-empty first line.
         File.Delete(InstallDir + "/SSL/vum-utility.key");
         RunProgram(form =>
         {
            Assert.IsType<MainForm>(form);
            Assert.IsType<ProxySettings>(Panel(form));
            Assert.True(Find<LinkLabel>(form, "mLinkLabelProxy").Enabled);
            Assert.True(Find<LinkLabel>(form, "mLinkLabelDB").Enabled);
            Assert.False(Find<LinkLabel>(form, "mLinkLabelVC").Enabled);
            Assert.False(Find<LinkLabel>(form, "mLinkLabelSSL").Enabled);
            Assert.True(Find<TextBox>(form, "mTextDescription").Visible);
            form.Close();
         });
         Assert.NotEmpty(File.ReadAllLines(InstallDir + "/SSL/vum-utility.key")[0]);
      }

      [Fact]
      public void GenerateKeyFailureShowsInitFailed()
      {
         // A plain file named SSL occupies the folder's path, so the SSL directory cannot be made
         // and key generation fails.
         string installDir = Path.Combine(Path.GetTempPath(), "zenrenex-nossl");
         Directory.CreateDirectory(installDir);
         File.WriteAllText(Path.Combine(installDir, "SSL"), "a file where the SSL folder should be");
         Install("ProductName=EvteTo Update Manager Download Service");
         // InstallPath is set after Install so that it points at the blocked folder.
         SetValue("InstallPath", installDir);
         string text = Answering("OK", () => RunProgram(form => form.Close())).Single();
         // Exactly one message is expected: InitFailed followed directly by KeystoreKeyGenFailed,
         // with no separator.
         Assert.Equal(R("InitFailed") + R("KeystoreKeyGenFailed"), text);
      }

      [Fact]
      public void LinksShowOnePanelAtATimeAndItsStatus()
      {
         Install("ProductName=EvteTo Update Manager Download Service");
         using (MainForm form = new MainForm())
         {
            form.Show();
            Call(form, "LinkLabelDB_LinkClicked", null, null);
            DBSettings db = Assert.IsType<DBSettings>(Panel(form));
            // Mismatched passwords fail with PasswordMismatch; switching to the proxy panel then
            // clears the status line.
            Find<TextBox>(db, "mTextPassword").Text = "one";
            Find<TextBox>(db, "mTextConfPassword").Text = "two";
            Answering("OK", () => Click(db, "mBtnApply"));
            Assert.Equal(R("utilityOperationFailed") + " " + R("PasswordMismatch"), Text(form, "mTextDescription"));
            Call(form, "LinkLabelProxy_LinkClicked", null, null);
            Assert.IsType<ProxySettings>(Panel(form));
            Assert.Equal("", Text(form, "mTextDescription"));
         }
      }
   }
}

/*
 * Drives the VC registration and certificate import panels of MainForm from a logged-in window,
 * then checks the messages, status line, stored values, extension file and log that each apply
 * leaves behind. Each test opens the window through LoggedIn, which builds a connection spec for
 * the fixture's VC port and invokes a link handler by name. The test then works the returned panel
 * through its named controls. The constructor installs with that same port, and mLoggedIn holds
 * the matching host:port text the panel should show. The Listeners fixture is shared across the
 * class, so a test that stops its VC listener restarts it in a finally block.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;
using ZenreNex.Utils;
using static ZenreNex.Tests.Harness;

namespace ZenreNex.Tests
{
   /// <summary>
   /// IClassFixture makes xUnit create one Listeners instance for the whole class and pass it to
   /// every test's constructor.
   /// </summary>
   public class RegisterSSLTests : FormTest, IClassFixture<Listeners>
   {
      readonly Listeners mListeners;
      readonly string mLoggedIn;
      /// <summary>
      /// Tests rewrite or delete this file, so each test that depends on its content sets it up
      /// first.
      /// </summary>
      readonly string mExtension = InstallDir + "/extension.xml";

      public RegisterSSLTests(Listeners listeners)
      {
         mListeners = listeners;
         // The same host:port text is expected in mTextVC and is the logged-in address in the
         // mismatch prompt.
         mLoggedIn = "localhost:" + listeners.VCPort;
         Install("VCServerPort=" + listeners.VCPort);
      }

      // The settings window as the login opens it, for the VC stand-in on port.
      MainForm LoggedIn(string link, out Control panel, int port = 0)
      {
         VCConnectionSpec spec = new VCConnectionSpec();
         spec.Server = "localhost";
         // A port of 0 selects the fixture's VC port; RegistrationErrors passes an unused port
         // instead to log into a server that is not there.
         spec.Port = port == 0 ? mListeners.VCPort : port;
         spec.UserName = "administrator";
         spec.Password = "secret";
         MainForm form = new MainForm(spec);
         form.Show();
         Call(form, link, null, null);
         panel = Panel(form);
         return form;
      }

      [Fact]
      public void RegisteringAgainUpdatesTheExtensionAndRecordsTheServer()
      {
         // Holds two url elements, one nested under server with a named host and one with an IPv6
         // literal, so the rewrite is checked on both.
         File.WriteAllText(mExtension, "<extension><server><url>https://old-host:9084/a.xml</url></server><url>http://[fe80::1]/b</url></extension>");
         Control panel;
         MainForm form = LoggedIn("LinkLabelVC_LinkClicked", out panel);
         Assert.Equal(mLoggedIn, Text(panel, "mTextVC"));
         Assert.Equal("administrator", Text(panel, "mTextUser"));
         // Apply is disabled right after login, before any field is edited.
         Assert.False(Find<Button>(panel, "mBtnApply").Enabled);
         Find<TextBox>(panel, "mTextUser").Text = "admin2";
         Find<TextBox>(panel, "mTextPassword").Text = "secret";
         // Only one prompt, RestartVUM, is expected, and it is answered with OK.
         Assert.Equal(new[] { R("RestartVUM") }, Answering("OK", () => Click(panel, "mBtnApply")));

         string address = new HostNameValidater().GetHostIPAddress("InterNetwork");
         Assert.Equal(new[] { "https://" + address + ":9084/a.xml", "http://" + address + "/b" },
            XDocument.Load(mExtension).Descendants("url").Select(url => url.Value));
         Assert.Equal("localhost", Value("VCServer"));
         Assert.Equal(mListeners.VCPort.ToString(), Value("VCServerPort"));
         Assert.Equal("admin2", Value("VCUserName"));
         Assert.Equal("admin2", Text(panel, "mTextUser"));
         // After a successful apply the new user name stays and the password box is emptied.
         Assert.Equal("", Text(panel, "mTextPassword"));
         Assert.Equal(R("UtilityOperationSucceeded"), Text(form, "mTextDescription"));

         // Enter in the password box does the same.
         Find<TextBox>(panel, "mTextUser").Text = "admin3";
         Find<TextBox>(panel, "mTextPassword").Text = "secret";
         // The KeyDown handler is called directly with Enter and must register just as the Apply
         // button does.
         Answering("OK", () => Call(panel, "mTextPassword_KeyDown", null, new KeyEventArgs(Keys.Enter)));
         Assert.Equal("admin3", Value("VCUserName"));
      }

      [Fact]
      public void RegistrationErrors()
      {
         Control panel;
         MainForm form = LoggedIn("LinkLabelVC_LinkClicked", out panel);
         TextBox vc = Find<TextBox>(panel, "mTextVC");
         TextBox password = Find<TextBox>(panel, "mTextPassword");

         // A host containing a space gives one HostUnreachable message; the status line joins
         // utilityOperationFailed and that reason with a space.
         vc.Text = "a b";
         password.Text = "secret";
         Assert.Equal(new[] { R("HostUnreachable") }, Answering("OK", () => Click(panel, "mBtnApply")));
         Assert.Equal(R("utilityOperationFailed") + " " + R("HostUnreachable"), Text(form, "mTextDescription"));

         string other = "127.0.0.1:" + mListeners.VCPort;
         string unmatched = string.Format(R("UnMatchedVC"), other, mLoggedIn, other);
         vc.Text = other;
         password.Text = "secret";
         // The log length is recorded first, so LogSince sees only this attempt; answering Cancel
         // stops before any vcversion query is logged.
         long log = LogLength();
         Assert.Equal(new[] { unmatched }, Answering("Cancel", () => Click(panel, "mBtnApply")));
         Assert.Equal(R("utilityOperationFailed"), Text(form, "mTextDescription"));
         Assert.DoesNotContain("vcversion", LogSince(log));
         // The fields are filled again for the retry, and this time OK lets registration go on and
         // store 127.0.0.1.
         vc.Text = other;
         password.Text = "secret";
         Assert.Equal(new[] { unmatched, R("RestartVUM") }, Answering("OK", () => Click(panel, "mBtnApply")));
         Assert.Equal("127.0.0.1", Value("VCServer"));

         // Without extension.xml the update fails with FailedExtensionUpdate, and no extupdate
         // command is logged.
         File.Delete(mExtension);
         vc.Text = mLoggedIn;
         password.Text = "secret";
         log = LogLength();
         Assert.Equal(new[] { R("FailedExtensionUpdate") }, Answering("OK", () => Click(panel, "mBtnApply")));
         Assert.DoesNotContain("-O extupdate", LogSince(log));

         int closed = FreePort();
         form = LoggedIn("LinkLabelVC_LinkClicked", out panel, closed);
         Find<TextBox>(panel, "mTextVC").Text = "localhost:" + closed;
         Find<TextBox>(panel, "mTextPassword").Text = "secret";
         // Against a port with no listener no message box appears, and only the status line
         // reports VcNotReachable.
         Assert.Empty(Answering("OK", () => Click(panel, "mBtnApply")));
         Assert.Equal(R("VcNotReachable"), Text(form, "mTextDescription"));
      }

      [Fact]
      public void ImportingTheCertificateSavesItAndRegisters()
      {
         // The certificate is deleted first, so the read at the end proves this import wrote it.
         File.Delete(InstallDir + "/SSL/vc.crt");
         Control panel;
         MainForm form = LoggedIn("LinkLabelSSL_LinkClicked", out panel);
         Assert.Equal(R("ImportSSL_Steps"), Text(panel, "mTextImportSteps"));
         // Every step can be read: the last character's line lies within the box's height.
         TextBox box = Find<TextBox>(panel, "mTextImportSteps");
         // Line indexes are zero-based, hence the +1. For example, a last character on index 8
         // needs 9 lines times the font height to fit in the client height.
         Assert.True((box.GetLineFromCharIndex(box.TextLength - 1) + 1) * box.Font.Height <= box.ClientSize.Height);
         Button apply = Find<Button>(panel, "mBtnApply");
         CheckBox steps = Find<CheckBox>(panel, "mCheckSteps");
         Assert.False(apply.Enabled);
         // Apply stays disabled until the steps checkbox is ticked.
         steps.Checked = true;
         Assert.True(apply.Enabled);
         long log = LogLength();
         Assert.Equal(new[] { R("RestartVUM") }, Answering("OK", () => Click(panel, "mBtnApply")));
         Assert.Contains("-O extupdate", LogSince(log));
         Assert.Equal(R("UtilityOperationSucceeded"), Text(form, "mTextDescription"));
         // After success both the checkbox and Apply are reset.
         Assert.False(steps.Checked);
         Assert.False(apply.Enabled);
         string pem = File.ReadAllText(InstallDir + "/SSL/vc.crt");
         // PEM marker lines are dropped and the rest is joined into base64 and decoded, so the
         // saved certificate's subject can be compared.
         string base64 = string.Concat(pem.Split('\n').Where(line => !line.StartsWith("-----")));
         Assert.Equal("CN=localhost", new X509Certificate2(System.Convert.FromBase64String(base64)).Subject);
      }

      [Fact]
      public void ImportFromAStoppedServerShowsItsStatus()
      {
         Control panel;
         MainForm form = LoggedIn("LinkLabelSSL_LinkClicked", out panel);
         // The listener is stopped only after login, so the window opens normally; the finally
         // block restarts it because other tests share the fixture.
         mListeners.StopVC();
         try
         {
            Find<CheckBox>(panel, "mCheckSteps").Checked = true;
            long log = LogLength();
            // No message box, a VcNotReachable status and no extupdate in the log show the import
            // stopped before registering.
            Assert.Empty(Answering("OK", () => Click(panel, "mBtnApply")));
            Assert.Equal(R("VcNotReachable"), Text(form, "mTextDescription"));
            Assert.DoesNotContain("-O extupdate", LogSince(log));
         }
         finally
         {
            mListeners.StartVC();
         }
      }
   }
}

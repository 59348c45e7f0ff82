/*
 * Tests the login window and the proxy settings against one Listeners fixture per class: a TLS
 * listener process on VCPort and a TCP listener that answers as the proxy. The login success test
 * runs Program.Main through RunProgram. It reads the settings window that login opens modally via
 * Answering's onDialog hook, which then closes it. The proxy tests build MainForm directly and
 * search its whole control tree. Results are read from the registry, the description text and the
 * helper command lines in the log, for example "-O proxyencrypt".
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;
using ZenreNex.Utils;
using static ZenreNex.Tests.Harness;

namespace ZenreNex.Tests
{
   public class LoginProxyTests : FormTest, IClassFixture<Listeners>
   {
      /// <summary>
      /// xUnit creates the fixture once for the class and passes it to each test instance's
      /// constructor.
      /// </summary>
      readonly Listeners mListeners;

      public LoginProxyTests(Listeners listeners)
      {
         mListeners = listeners;
      }

      [Fact]
      public void LoginOpensSettingsForThatConnection()
      {
         // The default install sets VCUserName to administrator, which spec.UserName is checked
         // against below.
         Install();
         VCConnectionSpec spec = null;
         bool loginClosed = false;
         RunProgram(login =>
         {
            // The helper counts any answering listener as reachable, and any non-empty user and
            // password as a login.
            Find<TextBox>(login, "mTextVC").Text = "localhost:" + mListeners.VCPort;
            Find<TextBox>(login, "mTextPassword").Text = "secret";
            // Set before the click, so the assertion after RunProgram shows that the login window
            // closed once settings closed.
            login.FormClosed += delegate { loginClosed = true; };
            // The settings window opens modally while login is hidden; its private mSpec is read
            // by reflection before Answering closes it.
            var texts = Answering("OK", () => Click(login, "mBtnLogin"), settings =>
            {
               Assert.IsType<MainForm>(settings);
               Assert.False(login.Visible);
               spec = (VCConnectionSpec)typeof(MainForm).GetField("mSpec", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(settings);
            });
            // No message box means the login went through.
            Assert.Empty(texts);
         });
         Assert.True(loginClosed);
         // Host and port are split from the typed "localhost:port"; the user comes from the
         // install.
         Assert.Equal("localhost", spec.Server);
         Assert.Equal(mListeners.VCPort, spec.Port);
         Assert.Equal("administrator", spec.UserName);
      }

      /// <summary>
      /// "vc" has no port and fails before the helper runs. "closed" is a port with nothing
      /// listening, giving E_VC_NOT_REACHABLE. "listening" with an empty password gives
      /// VcLoginFailed.
      /// </summary>
      [Theory]
      [InlineData("vc", "secret", "HostUnreachable")]
      [InlineData("closed", "secret", "VcNotReachable")]
      [InlineData("listening", "", "VcLoginFailed")]
      public void LoginErrorsShowTheirMessage(string host, string password, string message)
      {
         Install();
         using (LoginForm login = new LoginForm())
         {
            login.Show();
            // FreePort binds a loopback port and releases it, so nothing listens there.
            if (host == "closed")
               host = "localhost:" + FreePort();
            else if (host == "listening")
               host = "localhost:" + mListeners.VCPort;
            Find<TextBox>(login, "mTextVC").Text = host;
            Find<TextBox>(login, "mTextPassword").Text = password;
            long log = LogLength();
            Assert.Equal(new[] { R(message) }, Answering("OK", () => Click(login, "mBtnLogin")));
            // The helper is logged as called with vccred in every case except HostUnreachable.
            Assert.Equal(message != "HostUnreachable", LogSince(log).Contains("-O vccred"));
            // After any failure the password is cleared and the window stays usable for another
            // try.
            Assert.Equal("", Text(login, "mTextPassword"));
            Assert.True(Find<Button>(login, "mBtnLogin").Enabled);
            Assert.True(login.Visible);
         }
      }

      /// <summary>
      /// Controls are searched through the whole form, and Find requires exactly one match for each
      /// name.
      /// </summary>
      static MainForm Settings()
      {
         VCConnectionSpec spec = new VCConnectionSpec();
         MainForm form = new MainForm(spec);
         form.Show();
         return form;
      }

      /// <summary>
      /// Checks Use proxy first, then fills in the proxy fields.
      /// </summary>
      static void Type(Control panel, string proxy, string user, string password, string confirm)
      {
         Find<CheckBox>(panel, "mCheckUseProxy").Checked = true;
         Find<TextBox>(panel, "mTextProxy").Text = proxy;
         Find<TextBox>(panel, "mTextUser").Text = user;
         Find<TextBox>(panel, "mTextPassword").Text = password;
         Find<TextBox>(panel, "mTextConfPassword").Text = confirm;
      }

      [Fact]
      public void ProxyApplyChecksAndRecordsTheProxy()
      {
         Install();
         MainForm form = Settings();
         Type(form, "127.0.0.1:" + mListeners.ProxyPort, "puser", "pw", "pw");
         // proxycheck connects to the TCP listener, then proxyencrypt records the host and port
         // separately, the user, and UseProxy "1".
         Assert.Equal(new[] { R("RestartVUM") }, Answering("OK", () => Click(form, "mBtnApply")));
         Assert.Equal("127.0.0.1", Value("ProxyServer"));
         Assert.Equal(mListeners.ProxyPort.ToString(), Value("ProxyPort"));
         Assert.Equal("puser", Value("ProxyUserName"));
         Assert.Equal("1", Value("UseProxy"));
         Assert.Equal("127.0.0.1:" + mListeners.ProxyPort, Text(form, "mTextProxy"));
         Assert.Equal("", Text(form, "mTextPassword"));
         Assert.Equal("", Text(form, "mTextConfPassword"));
         // After the reload both password boxes are empty, so Apply is disabled again.
         Assert.False(Find<Button>(form, "mBtnApply").Enabled);
         Assert.Equal(R("UtilityOperationSucceeded"), Text(form, "mTextDescription"));
      }

      [Fact]
      public void ProxyErrorsChangeNothing()
      {
         Install();
         MainForm form = Settings();

         Type(form, "127.0.0.1:" + mListeners.ProxyPort, "puser", "pw", "other");
         Assert.Equal(new[] { R("PasswordMismatch") }, Answering("OK", () => Click(form, "mBtnApply")));
         Assert.Equal("", Text(form, "mTextPassword"));
         Assert.Equal("", Text(form, "mTextConfPassword"));

         // "a b" is not a usable host, so a HostUnreachable box is shown.
         Type(form, "a b", "puser", "pw", "pw");
         Assert.Equal(new[] { R("HostUnreachable") }, Answering("OK", () => Click(form, "mBtnApply")));

         Type(form, "127.0.0.1:" + FreePort(), "puser", "pw", "pw");
         long log = LogLength();
         // proxycheck finds nothing listening, so no box appears, proxyencrypt is not logged, and
         // the install's empty ProxyServer and UseProxy 0 remain.
         Assert.Empty(Answering("OK", () => Click(form, "mBtnApply")));
         Assert.Equal(R("proxyConnectFailed"), Text(form, "mTextDescription"));
         Assert.DoesNotContain("-O proxyencrypt", LogSince(log));
         Assert.Equal("", Value("ProxyServer"));
         Assert.Equal("0", Value("UseProxy"));

         // Enter in the confirm box does nothing while Apply is disabled.
         Type(form, "127.0.0.1:" + mListeners.ProxyPort, "puser", "", "");
         Assert.Empty(Answering("OK", () => Call(Panel(form), "OnConfPassKeyDown", null, new KeyEventArgs(Keys.Return))));
         Assert.Equal("", Value("ProxyServer"));
      }

      [Fact]
      public void TurningTheProxyOffRecordsOnlyThat()
      {
         // The install already records a proxy on the IPv6 loopback address, with use turned on.
         Install("ProductName=EvteTo Update Manager Download Service", "ProxyServer=::1", "ProxyPort=3128", "ProxyUserName=puser", "UseProxy=1");
         MainForm form = Settings();
         // The brackets separate the address's own colons from the port separator; the helper's
         // Connect trims them off again.
         Assert.Equal("[::1]:3128", Text(form, "mTextProxy"));
         Assert.Equal("puser", Text(form, "mTextUser"));
         CheckBox useProxy = Find<CheckBox>(form, "mCheckUseProxy");
         Assert.True(useProxy.Checked);
         useProxy.Checked = false;
         long log = LogLength();
         // Unchecking skips proxycheck entirely; only proxyencrypt runs with -y 0, and no box is
         // shown.
         Assert.Empty(Answering("OK", () => Click(form, "mBtnApply")));
         string logged = LogSince(log);
         Assert.DoesNotContain("-O proxycheck", logged);
         Assert.Contains("-y 0 -O proxyencrypt", logged);
         Assert.Equal("0", Value("UseProxy"));
         Assert.False(useProxy.Checked);
      }
   }
}

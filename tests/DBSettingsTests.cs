/*
 * Drives the settings window's database panel: it opens the panel through the private link
 * handler, types passwords, presses Apply and answers each message box through Answering. It then
 * checks the DB subkey values, the description text and the service status. Each test first runs
 * Install, which deletes and rewrites the product key, so registry state does not carry over
 * between tests. Service statuses live in a static dictionary for the whole test process, so a
 * test that leaves a service stopped starts it again itself.
 */
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using Xunit;
using ZenreNex.Utils;
using static ZenreNex.Tests.Harness;

namespace ZenreNex.Tests
{
   /// <summary>Against the PostgreSQL database of stubs/db/setup.sh, role vum.</summary>
   public class DBSettingsTests : FormTest
   {
      /// <summary>
      /// The password that the dbcheck connection accepts for user vum; "wrong" is refused in
      /// CredentialErrorsRecordNothing.
      /// </summary>
      const string PASSWORD = "vum-password";

      /// <summary>
      /// Panel fails unless exactly one control sits in splitContainer1.Panel2, so this also checks
      /// that the link swapped in a single panel.
      /// </summary>
      static DBSettings OpenPanel(MainForm form)
      {
         form.Show();
         Call(form, "LinkLabelDB_LinkClicked", null, null);
         return (DBSettings)Panel(form);
      }

      /// <summary>
      /// Apply's enabled state follows these boxes: with an empty confirm box it stays disabled.
      /// </summary>
      static void Type(Control panel, string password, string confirm)
      {
         Find<TextBox>(panel, "mTextPassword").Text = password;
         Find<TextBox>(panel, "mTextConfPassword").Text = confirm;
      }

      /// <summary>
      /// Holds both on first open and after a successful Apply, when the panel has reloaded.
      /// </summary>
      static void AssertReloaded(DBSettings panel)
      {
         Assert.Equal("", Text(panel, "mTextPassword"));
         Assert.Equal("", Text(panel, "mTextConfPassword"));
         Assert.False(Find<Button>(panel, "mBtnApply").Enabled);
      }

      [Fact]
      public void ChangingTheCredentialsRecordsThem()
      {
         // The default install writes DB values 1, 2 and 4 but no value 3, so no protected
         // password is stored yet.
         Install();
         MainForm form = new MainForm(new VCConnectionSpec());
         DBSettings panel = OpenPanel(form);
         Assert.Equal("VUM", Text(panel, "mTextDataSource"));
         Assert.True(Find<TextBox>(panel, "mTextDataSource").ReadOnly);
         Assert.Equal("vum", Text(panel, "mTextUser"));
         AssertReloaded(panel);
         Type(panel, PASSWORD, "");
         Assert.False(Find<Button>(panel, "mBtnApply").Enabled);
         Type(panel, PASSWORD, PASSWORD);
         // The single RestartVUM box is answered OK, after which dbencrypt records the user as DB
         // value 2 and the protected password as value 3.
         Assert.Equal(new[] { R("RestartVUM") }, Answering("OK", () => Click(panel, "mBtnApply")));
         Assert.Equal("vum", Value("2", @"\DB"));
         // The stored value is not the typed text, is Base64, and opens back to the typed
         // password: the form the helper's OpenPassword reads.
         string stored = Value("3", @"\DB");
         Assert.NotEqual(PASSWORD, stored);
         Assert.NotEmpty(System.Convert.FromBase64String(stored));
         Assert.Equal(PASSWORD, EncryptUtil.Unprotect(stored));
         AssertReloaded(panel);
         Assert.Equal(R("UtilityOperationSucceeded"), Text(form, "mTextDescription"));

         // Enter in the confirm box does the same.
         SetValue("3", null, @"\DB");
         Type(panel, PASSWORD, PASSWORD);
         Answering("OK", () => Call(panel, "OnConfPassKeyDown", null, new KeyEventArgs(Keys.Return)));
         Assert.NotNull(Value("3", @"\DB"));
         AssertReloaded(panel);
      }

      [Fact]
      public void CredentialErrorsRecordNothing()
      {
         Install("ProductName=EvteTo Update Manager Download Service");
         MainForm form = new MainForm();
         DBSettings panel = OpenPanel(form);

         Type(panel, "wrong", "wrong");
         long log = LogLength();
         // dbcheck refuses the password, so no box is shown, no dbencrypt is logged, value 3 stays
         // absent and the password box is cleared.
         Assert.Empty(Answering("OK", () => Click(panel, "mBtnApply")));
         Assert.Equal(R("DbConnectFailed"), Text(form, "mTextDescription"));
         Assert.DoesNotContain("-O dbencrypt", LogSince(log));
         Assert.Null(Value("3", @"\DB"));
         Assert.Equal("", Text(panel, "mTextPassword"));

         // With DB value 4 removed, Apply reports missing install info and still records nothing,
         // even with the right password.
         SetValue("4", null, @"\DB");
         Type(panel, PASSWORD, PASSWORD);
         Answering("OK", () => Click(panel, "mBtnApply"));
         Assert.Equal(R("utilityOperationFailed") + " " + R("missingInstallInfo"), Text(form, "mTextDescription"));
         Assert.Null(Value("3", @"\DB"));
      }

      [Fact]
      public void ResettingTheDatabaseStopsAndStartsTheService()
      {
         Install();
         // An install folder other than the working folder, with a keystore key of its own.
         SetValue("InstallPath", Path.Combine(Path.GetTempPath(), "zenrenex-install"));
         string status = "";
         // Run again after the path change so the key file of the new folder exists before Protect
         // and the helper use it.
         Util.InitializeSetup(ref status);
         MainForm form = new MainForm(new VCConnectionSpec());
         DBSettings panel = OpenPanel(form);
         // dbcreate reads DB values 1, 2 and 3 from the registry, so the reset needs this
         // protected password stored.
         SetValue("3", EncryptUtil.Protect(PASSWORD), @"\DB");
         // A new instance sees the program's Stop and Start, because statuses are shared by name;
         // a name never set reads Running.
         ServiceController service = new ServiceController("evteto-ufad-vci");
         CheckBox reset = Find<CheckBox>(panel, "mCheckBoxResetDB");
         reset.Checked = true;
         Assert.False(Find<TextBox>(panel, "mTextUser").Enabled);
         Assert.False(Find<TextBox>(panel, "mTextPassword").Enabled);
         Assert.False(Find<TextBox>(panel, "mTextConfPassword").Enabled);

         long log = LogLength();
         // Answering No stops the reset: dbcreate is not logged, Apply stays enabled and the
         // service is still Running.
         Assert.Equal(new[] { R("ResetDBConfirmMsg") }, Answering("No", () => Click(panel, "mBtnApply")));
         Assert.DoesNotContain("dbcreate", LogSince(log));
         Assert.True(Find<Button>(panel, "mBtnApply").Enabled);
         Assert.Equal(ServiceControllerStatus.Running, service.Status);

         // Yes brings the confirm box and then RestartVUM; the service reads Running afterwards,
         // unlike the failed reset below, which leaves it Stopped.
         Assert.Equal(new[] { R("ResetDBConfirmMsg"), R("RestartVUM") }, Answering("Yes", () => Click(panel, "mBtnApply")));
         Assert.Equal(R("ResetDBSuccessful"), Text(form, "mTextDescription"));
         Assert.Equal(ServiceControllerStatus.Running, service.Status);
         Assert.True(reset.Checked);
      }

      [Fact]
      public void ResetWithoutAStoredPasswordLeavesTheServiceStopped()
      {
         Install();
         MainForm form = new MainForm(new VCConnectionSpec());
         DBSettings panel = OpenPanel(form);
         Find<CheckBox>(panel, "mCheckBoxResetDB").Checked = true;
         // With no DB value 3 the helper's dbcreate fails, so the description shows
         // DbConnectFailed and the service stays Stopped.
         Assert.Equal(new[] { R("ResetDBConfirmMsg") }, Answering("Yes", () => Click(panel, "mBtnApply")));
         Assert.Equal(R("DbConnectFailed"), Text(form, "mTextDescription"));
         Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("evteto-ufad-vci").Status);
         // Sets the shared status back to Running, so later tests in this process see the service
         // running.
         new ServiceController("evteto-ufad-vci").Start();
      }
   }
}

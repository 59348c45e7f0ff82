using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;
using Xunit;
using ZenreNex;
using ZenreNex.Utils;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenreNex.Tests
{
   /// <summary>Each test ends with no window of its own left open.</summary>
   public abstract class FormTest : IDisposable
   {
      public void Dispose()
      {
         foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            form.Dispose();
         Application.DoEvents();
      }
   }

   /// <summary>
   /// The VC server stand-in (stubs/listener.sh, TLS on loopback) and a proxy stand-in (a TCP
   /// listener), for the tests of one class.
   /// </summary>
   public class Listeners : IDisposable
   {
      public readonly int VCPort = Harness.FreePort();
      public readonly TcpListener Proxy = new TcpListener(IPAddress.Loopback, 0);
      Process mVCServer;

      public Listeners()
      {
         Proxy.Start();
         StartVC();
      }

      public int ProxyPort { get { return ((IPEndPoint)Proxy.LocalEndpoint).Port; } }

      public void StartVC()
      {
         mVCServer = Process.Start(new ProcessStartInfo("bash", "\"" + Harness.InstallDir + "/../stubs/listener.sh\" " + VCPort) { UseShellExecute = false });
         for (int i = 0; i < 100 && !Harness.Listening(VCPort); i++)
            Thread.Sleep(100);
      }

      public void StopVC()
      {
         mVCServer.Kill();
         mVCServer.WaitForExit();
      }

      public void Dispose()
      {
         if (!mVCServer.HasExited)
            StopVC();
         Proxy.Stop();
      }
   }

   /// <summary>
   /// Runs the program's forms as the program joins them, from the install folder (build/, where
   /// the stand-ins lie), against the registry in MONO_REGISTRY_PATH.
   /// </summary>
   static class Harness
   {
      public const string REG_VUM = @"SOFTWARE\EvteTo, Inc.\EvteTo Update Manager";
      public static readonly string InstallDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
      static readonly ResourceManager Strings = new ResourceManager("ZenreNex.Properties.Resources", typeof(MainForm).Assembly);

      static Harness()
      {
         Directory.SetCurrentDirectory(InstallDir);
         // The DSN of stubs/db/setup.sh's database, for the helper that the program starts.
         Environment.SetEnvironmentVariable("ODBCINI", InstallDir + "/../stubs/db/odbc.ini");
         Log.InitLogs();
      }

      /// <summary>Runs the installer stand-in: a fresh install with these Name=Value settings.</summary>
      public static void Install(params string[] values)
      {
         Run("install.exe", "\"" + InstallDir + "\" " + string.Join(" ", values.Select(v => "\"" + v + "\"")));
         // The keystore key, as the login or the Download Service start makes it before the
         // settings window opens.
         string status = "";
         Util.InitializeSetup(ref status);
      }

      public static string Run(string exe, string arguments)
      {
         ProcessStartInfo psi = new ProcessStartInfo("mono", exe + " " + arguments);
         psi.UseShellExecute = false;
         psi.RedirectStandardOutput = true;
         using (Process process = Process.Start(psi))
         {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
         }
      }

      /// <summary>A loopback port with nothing listening on it.</summary>
      public static int FreePort()
      {
         TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
         listener.Start();
         int port = ((IPEndPoint)listener.LocalEndpoint).Port;
         listener.Stop();
         return port;
      }

      public static bool Listening(int port)
      {
         try
         {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
               return true;
         }
         catch (SocketException)
         {
            return false;
         }
      }

      /// <summary>The lines the program has logged since the log was at length start.</summary>
      public static string LogSince(long start)
      {
         using (FileStream log = new FileStream(Log.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
         {
            log.Seek(start, SeekOrigin.Begin);
            return new StreamReader(log).ReadToEnd();
         }
      }

      public static long LogLength()
      {
         return new FileInfo(Log.FileName).Length;
      }

      public static string Value(string name, string subKey = "")
      {
         using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_VUM + subKey))
            return key == null ? null : key.GetValue(name) as string;
      }

      public static void SetValue(string name, string value, string subKey = "")
      {
         using (RegistryKey key = Registry.LocalMachine.CreateSubKey(REG_VUM + subKey))
         {
            if (value == null)
               key.DeleteValue(name, false);
            else
               key.SetValue(name, value);
         }
      }

      public static string R(string name)
      {
         return Strings.GetString(name);
      }

      public static T Find<T>(Control root, string name) where T : Control
      {
         return (T)root.Controls.Find(name, true).Single();
      }

      /// <summary>The one panel that the settings window shows.</summary>
      public static Control Panel(Form form)
      {
         return Find<SplitContainer>(form, "splitContainer1").Panel2.Controls.Cast<Control>().Single();
      }

      public static string Text(Control root, string name)
      {
         return Find<Control>(root, name).Text;
      }

      public static void Click(Control root, string name)
      {
         Button button = Find<Button>(root, name);
         Assert.True(button.Enabled, name + " is disabled");
         button.PerformClick();
      }

      public static void Call(object target, string method, params object[] args)
      {
         target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
      }

      /// <summary>
      /// Runs act. Each message box it shows is answered with the button named answer (else its
      /// first), and each other modal window is handed to onDialog, then closed. Returns the
      /// message boxes' texts.
      /// </summary>
      public static List<string> Answering(string answer, Action act, Action<Form> onDialog = null)
      {
         List<string> texts = new List<string>();
         Timer timer = new Timer();
         timer.Interval = 100;
         timer.Tick += delegate
         {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
               if (form.GetType().Name == "MessageBoxForm")
               {
                  texts.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form));
                  List<Button> buttons = form.Controls.OfType<Button>().ToList();
                  (buttons.FirstOrDefault(b => b.Text.Replace("&", "") == answer) ?? buttons.First()).PerformClick();
               }
               else if (form.Modal)
               {
                  if (onDialog != null)
                     onDialog(form);
                  form.Close();
               }
            }
         };
         timer.Start();
         try
         {
            act();
         }
         finally
         {
            timer.Stop();
            timer.Dispose();
         }
         return texts;
      }

      /// <summary>Runs Program.Main; whileOpen gets its first window once shown, and must close it.</summary>
      public static void RunProgram(Action<Form> whileOpen)
      {
         List<Form> before = Application.OpenForms.Cast<Form>().ToList();
         int ticks = 0;
         Timer timer = new Timer();
         timer.Interval = 100;
         timer.Tick += delegate
         {
            Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !before.Contains(f) && (f is LoginForm || f is MainForm));
            if (form == null && ++ticks > 200)
               Application.Exit();
            if (form == null)
               return;
            timer.Stop();
            whileOpen(form);
         };
         timer.Start();
         typeof(MainForm).Assembly.GetType("ZenreNex.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
         timer.Dispose();
      }
   }
}

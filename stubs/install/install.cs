// Stand-in for the product's installer, which can't be had here. It writes the install info that
// ZenreNex reads from HKLM (mono's registry, MONO_REGISTRY_PATH) and an extension.xml in the install
// folder, as a fresh install leaves them.
//
//   mono install.exe [InstallFolder] [Name=Value ...]
//
// The folder defaults to the one this program lies in. Name=Value sets a value of the product's key,
// or of its DB subkey when the name is a number (1 = ODBC DSN, 2 = user, 4 = database type).
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Install
{
   static class Program
   {
      const string REG_VUM = @"SOFTWARE\EvteTo, Inc.\EvteTo Update Manager";

      static int Main(string[] args)
      {
         string installPath = AppDomain.CurrentDomain.BaseDirectory;
         Dictionary<string, string> values = new Dictionary<string, string>
         {
            { "ProductName", "EvteTo Update Manager" },
            { "VCServer", "localhost" }, { "VCServerPort", "8443" }, { "VCUserName", "administrator" },
            { "VUMServer", "127.0.0.1" },
            { "ProxyServer", "" }, { "ProxyPort", "" }, { "ProxyUserName", "" }, { "UseProxy", "0" },
            { "1", "VUM" }, { "2", "vum" }, { "4", "PostgreSQL" },
         };
         foreach (string arg in args)
         {
            int equals = arg.IndexOf('=');
            if (equals > 0)
               values[arg.Substring(0, equals)] = arg.Substring(equals + 1);
            else
               installPath = Path.GetFullPath(arg);
         }
         values["InstallPath"] = installPath.TrimEnd('/');

         Registry.LocalMachine.DeleteSubKeyTree(REG_VUM, false);
         using (RegistryKey product = Registry.LocalMachine.CreateSubKey(REG_VUM))
         using (RegistryKey db = product.CreateSubKey("DB"))
         {
            foreach (KeyValuePair<string, string> value in values)
            {
               RegistryKey key = char.IsDigit(value.Key[0]) ? db : product;
               key.SetValue(value.Key, value.Value);
            }
         }

         Directory.CreateDirectory(installPath);
         File.WriteAllText(Path.Combine(installPath, "extension.xml"),
            "<extension>\n  <key>com.evteto.vcIntegrity</key>\n" +
            "  <server>\n    <url>https://" + values["VUMServer"] + ":9084/vci/downloads/health.xml</url>\n  </server>\n" +
            "</extension>\n");
         Console.WriteLine("Installed " + values["ProductName"] + " in " + values["InstallPath"]);
         return 0;
      }
   }
}

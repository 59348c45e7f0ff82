// Stand-in for vciInstallUtils.exe, the product's install helper, which can't be had here. It has
// only the commands and options that ZenreNex passes, does each command's work for real where this
// machine can, and exits with the codes of Util.ErrorCode. Written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace vciInstallUtils
{
   static class Program
   {
      // The exit codes of Util.ErrorCode that the commands answer with.
      const int E_NONE = 0, E_WRONGOPTION = 1,
         E_VC_LOGIN_FAILED = 102, E_VC_NOT_REACHABLE = 105, E_VC_FILE_NOT_FOUND = 107,
         E_DB_CONNECT_FAILED = 203, E_PROXY_CONNECTFAILED = 401,
         E_KEYSTORE_KEYGEN_FAILED = 501, E_KEYSTORE_CERTIMP_FAILED = 502, E_DECRYPT_FAILED = 604;

      const string REG_VUM = @"SOFTWARE\EvteTo, Inc.\EvteTo Update Manager";

      // The options each command needs; a missing one exits with E_WRONGOPTION.
      static readonly Dictionary<string, string> Needs = new Dictionary<string, string>
      {
         { "generatekey", "C" },
         { "vccred", "vpUPC" },
         { "vcversion", "vpUPC" },
         { "updateextensionxml", "vC" },
         { "extupdate", "vpUPSC" },
         { "install-keystore", "vpI" },
         { "proxycheck", "vpC" },
         { "proxyencrypt", "vpUyC" },
         { "dbcheck", "DUPC" },
         { "dbencrypt", "UPC" },
         { "dbcreate", "C" },
      };

      static Dictionary<char, string> mOptions = new Dictionary<char, string>();

      static int Main(string[] args)
      {
         // "-X value" pairs; an option followed directly by another option has an empty value.
         for (int i = 0; i < args.Length; i++)
         {
            if (!IsOption(args[i]))
               return E_WRONGOPTION;
            bool hasValue = i + 1 < args.Length && !IsOption(args[i + 1]);
            mOptions[args[i][1]] = hasValue ? args[++i] : "";
         }
         string command = Option('O');
         if (command == null || !Needs.ContainsKey(command))
            return E_WRONGOPTION;
         foreach (char option in Needs[command])
         {
            if (Option(option) == null)
               return E_WRONGOPTION;
         }
         switch (command)
         {
            case "generatekey": return GenerateKey();
            case "vccred":
            case "vcversion": return LogIn();
            case "updateextensionxml": return UpdateExtensionXml();
            case "extupdate": return ExtUpdate();
            case "install-keystore": return InstallKeystore();
            case "proxycheck": return CanConnect(Option('v'), Option('p')) ? E_NONE : E_PROXY_CONNECTFAILED;
            case "proxyencrypt":
               Record("", "ProxyServer", Option('v'), "ProxyPort", Option('p'), "ProxyUserName", Option('U'), "UseProxy", Option('y'));
               return E_NONE;
            case "dbcheck": return OpenDatabase(Option('D'), Option('U'), Option('P'));
            case "dbencrypt":
               Record("\\DB", "2", Option('U'), "3", Option('P'));
               return E_NONE;
            case "dbcreate": return CreateDatabase();
         }
         return E_WRONGOPTION;
      }

      static bool IsOption(string arg)
      {
         return arg.Length == 2 && arg[0] == '-' && char.IsLetter(arg[1]);
      }

      static string Option(char name)
      {
         string value;
         return mOptions.TryGetValue(name, out value) ? value : null;
      }

      static string KeyFile(string installDir)
      {
         return Path.Combine(installDir, "SSL", "vum-utility.key");
      }

      // Records values in the product's registry key (or its subkey), where the program reads them.
      static void Record(string subKey, params string[] namesAndValues)
      {
         using (RegistryKey key = Registry.LocalMachine.CreateSubKey(REG_VUM + subKey))
         {
            for (int i = 0; i < namesAndValues.Length; i += 2)
               key.SetValue(namesAndValues[i], namesAndValues[i + 1]);
         }
      }

      // Opens a password as EncryptUtil.Protect made it: Base64 of DPAPI (CurrentUser) output, with
      // the key file's first line as entropy, over UTF-8 text. Null when it can't.
      static string OpenPassword(string protectedPassword)
      {
         try
         {
            string key = File.ReadLines(KeyFile(Option('C'))).First();
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword),
               Encoding.ASCII.GetBytes(key), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
         }
         catch (Exception e)
         {
            Console.Error.WriteLine(e.Message);
            return null;
         }
      }

      // A TCP connection to host:port, trying each of the host's addresses for a few seconds; null
      // when none answers.
      static TcpClient Connect(string host, string port)
      {
         IPAddress[] addresses;
         int portNumber;
         try
         {
            addresses = Dns.GetHostAddresses(host.Trim('[', ']'));
            portNumber = int.Parse(port);
         }
         catch (Exception)
         {
            return null;
         }
         foreach (IPAddress address in addresses)
         {
            TcpClient client = new TcpClient(address.AddressFamily);
            try
            {
               if (client.ConnectAsync(address, portNumber).Wait(3000))
                  return client;
            }
            catch (Exception)
            {
            }
            client.Close();
         }
         return null;
      }

      static bool CanConnect(string host, string port)
      {
         using (TcpClient client = Connect(host, port))
            return client != null;
      }

      // Connects to the VC server at -v:-p and logs in as -U with the opened -P. The VC server is
      // not rebuilt here: any listener stands in for it, and a login needs a user and a password.
      static int LogIn()
      {
         string password = OpenPassword(Option('P'));
         if (password == null)
            return E_DECRYPT_FAILED;
         if (!CanConnect(Option('v'), Option('p')))
            return E_VC_NOT_REACHABLE;
         if (Option('U') == "" || password == "")
            return E_VC_LOGIN_FAILED;
         return E_NONE;
      }

      // Opens the ODBC data source as user with the protected password. The data source's schema
      // is the product server's own, so dbcheck and dbcreate go no further than the connection.
      static int OpenDatabase(string dataSource, string user, string protectedPassword)
      {
         string password = OpenPassword(protectedPassword);
         if (password == null)
            return E_DECRYPT_FAILED;
         try
         {
            using (OdbcConnection connection = new OdbcConnection("DSN=" + dataSource + ";UID=" + user + ";PWD=" + password))
               connection.Open();
            return E_NONE;
         }
         catch (Exception e)
         {
            Console.Error.WriteLine(e.Message);
            return E_DB_CONNECT_FAILED;
         }
      }

      // Opens the data source in DB value 1 with DB values 2 and 3, as dbencrypt recorded them.
      static int CreateDatabase()
      {
         using (RegistryKey db = Registry.LocalMachine.OpenSubKey(REG_VUM + "\\DB"))
         {
            if (db == null)
               return E_DB_CONNECT_FAILED;
            string dataSource = db.GetValue("1") as string;
            string user = db.GetValue("2") as string;
            string password = db.GetValue("3") as string;
            if (dataSource == null || user == null || password == null)
               return E_DB_CONNECT_FAILED;
            return OpenDatabase(dataSource, user, password);
         }
      }

      // Sets the host of every url element in <C>\extension.xml to -v.
      static int UpdateExtensionXml()
      {
         string file = Path.Combine(Option('C'), "extension.xml");
         if (!File.Exists(file))
            return E_VC_FILE_NOT_FOUND;
         XDocument extension = XDocument.Load(file);
         foreach (XElement url in extension.Descendants("url"))
            url.Value = Regex.Replace(url.Value, @"^(\w+://)(\[[^\]]*\]|[^/:]*)", match => match.Groups[1].Value + Option('v'));
         extension.Save(file);
         return E_NONE;
      }

      // Logs in, checks the extension file -S, and records the VC server that it registers with.
      static int ExtUpdate()
      {
         int result = LogIn();
         if (result != E_NONE)
            return result;
         if (!File.Exists(Option('S')))
            return E_VC_FILE_NOT_FOUND;
         Record("", "VCServer", Option('v'), "VCServerPort", Option('p'), "VCUserName", Option('U'));
         return E_NONE;
      }

      // A TLS handshake with the VC server; its certificate is saved as PEM in <I>\SSL\vc.crt.
      static int InstallKeystore()
      {
         using (TcpClient client = Connect(Option('v'), Option('p')))
         {
            if (client == null)
               return E_VC_NOT_REACHABLE;
            try
            {
               using (SslStream tls = new SslStream(client.GetStream(), false, delegate { return true; }))
               {
                  tls.AuthenticateAsClient(Option('v').Trim('[', ']'));
                  if (tls.RemoteCertificate == null)
                     return E_KEYSTORE_CERTIMP_FAILED;
                  string base64 = Convert.ToBase64String(tls.RemoteCertificate.GetRawCertData());
                  StringBuilder pem = new StringBuilder("-----BEGIN CERTIFICATE-----\n");
                  for (int i = 0; i < base64.Length; i += 64)
                     pem.Append(base64.Substring(i, Math.Min(64, base64.Length - i))).Append('\n');
                  pem.Append("-----END CERTIFICATE-----\n");
                  string folder = Path.Combine(Option('I'), "SSL");
                  Directory.CreateDirectory(folder);
                  File.WriteAllText(Path.Combine(folder, "vc.crt"), pem.ToString());
                  return E_NONE;
               }
            }
            catch (Exception e)
            {
               Console.Error.WriteLine(e.Message);
               return E_KEYSTORE_CERTIMP_FAILED;
            }
         }
      }

      // Writes a random ASCII key as the first line of <C>\SSL\vum-utility.key. An existing key is
      // kept, so what was protected with it still opens.
      static int GenerateKey()
      {
         string keyFile = KeyFile(Option('C'));
         try
         {
            if (File.Exists(keyFile) && !String.IsNullOrEmpty(File.ReadAllText(keyFile).Trim()))
               return E_NONE;
            Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
            byte[] random = new byte[24];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
               rng.GetBytes(random);
            File.WriteAllText(keyFile, Convert.ToBase64String(random) + Environment.NewLine, Encoding.ASCII);
            return E_NONE;
         }
         catch (Exception e)
         {
            Console.Error.WriteLine(e.Message);
            return E_KEYSTORE_KEYGEN_FAILED;
         }
      }
   }
}

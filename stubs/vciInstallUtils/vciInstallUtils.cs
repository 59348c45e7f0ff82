// Stand-in for vciInstallUtils.exe, the product's install helper, which can't be had here. It has
// only the commands and options that ZenreNex passes, does each command's work for real where this
// machine can, and exits with the codes of Util.ErrorCode. Written from its callers in src/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace vciInstallUtils
{
   static class Program
   {
      const int E_NONE = 0, E_WRONGOPTION = 1, E_KEYSTORE_KEYGEN_FAILED = 501;

      const string REG_VUM = @"SOFTWARE\EvteTo, Inc.\EvteTo Update Manager";

      // The options each command needs; a missing one exits with E_WRONGOPTION.
      static readonly Dictionary<string, string> Needs = new Dictionary<string, string>
      {
         { "generatekey", "C" },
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

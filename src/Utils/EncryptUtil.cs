/*
 * Encrypts and decrypts strings with Windows DPAPI under the current user's scope, using the first
 * line of a key file below the install path as extra entropy. Protect turns UTF-8 text into Base64
 * ciphertext, and Unprotect reverses it only with the same key line and user account. Both log the
 * reason and return null after a cryptographic failure.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZenreNex.Utils
{
   public class EncryptUtil
   {
      const string KEY_FILE_PATH = "\\SSL\\vum-utility.key";

      /// <summary>
      /// Only the first line is read; its ASCII bytes are the entropy, so changing that line makes
      /// earlier ciphertext unreadable.
      /// </summary>
      private static string GetKey()
      {
         string key = Util.GetVUMInstallInfo("InstallPath") + KEY_FILE_PATH;
         using (System.IO.StreamReader sr = new System.IO.StreamReader(key)) {
            return string.Copy(sr.ReadLine());
         }
      }

      // Encrypt the password using DPAPI
      public static string Protect(string data)
      {
         string encryptedString;
         try {
            byte[] encryptedData = ProtectedData.Protect(
               Encoding.UTF8.GetBytes(data),
               Encoding.ASCII.GetBytes(GetKey()),
               DataProtectionScope.CurrentUser);
            encryptedString = Convert.ToBase64String(encryptedData);
         } catch (CryptographicException e) {
            Log.Trace(ZenreNex.Properties.Resources.EncryptError + e.Message);
            return null;
         }
         return encryptedString;
      }

      // Decrypt using DPAPI
      public static string Unprotect(string encryptedString)
      {
         string data;
         try {
            byte[] encryptedData = Convert.FromBase64String(encryptedString);
            byte[] unencryptedData = ProtectedData.Unprotect(
               encryptedData,
               Encoding.ASCII.GetBytes(GetKey()),
               DataProtectionScope.CurrentUser);
            data = Encoding.UTF8.GetString(unencryptedData);
         } catch (CryptographicException e) {
            Log.Trace(ZenreNex.Properties.Resources.DecryptError + e.Message);
            return null;
         }
         return data;
      }
   }
}

using System;
using ZenreNex.Utils;
using Microsoft.Win32;
using ZenreNex.Properties;
using System.Diagnostics;
using System.Windows.Forms;
using System.ServiceProcess;

namespace ZenreNex.Utils
{
   public class Util
   {
        /// <summary>
        /// The numeric values must match the exit codes of vciInstallUtils.exe, because
        /// LaunchInstallUtility casts the raw exit code to this enum. Renumbering a member changes
        /// which message a code maps to. The hundreds group the codes: 1xx VC login, 2xx database,
        /// 4xx proxy, 5xx keystore, 6xx encryption.
        /// </summary>
        private enum ErrorCode {
           /* General errors             */
           E_NONE                            = 0,
           E_WRONGOPTION                     = 1,
           E_RUNTIME                         = 2, 

           /* VC Login related errors    */
           E_VC_LOGIN_FAILED                 = 102,
           E_VC_VERSION_NOT_COMPATIBLE       = 103,
           E_VC_UNICODE_CONVERSION_FAIL      = 104,
           E_VC_NOT_REACHABLE                = 105,
           E_VC_INVALID_PARAMETER            = 106,
           E_VC_FILE_NOT_FOUND               = 107,
           E_VC_SERVICE_EXISTS               = 108,
           E_VC_OSTYPE_NOT_COMPATIBLE        = 109,
           E_VC_UNKNOWN                      = 199, 

           /* DB Setup related errors    */
           E_DB_FAILLOGGING                  = 201,
           E_DB_WRONGOPTION                  = 202,
           E_DB_CONNECT_FAILED               = 203,
           E_DB_SQLSCRIPT_ERROR              = 204,
           E_DB_ODBC_ERROR                   = 205,
           E_DB_DBCONFIG_FAILED              = 206,
           E_DB_NEED_SCHEMAUPGRADE           = 207,
           E_DB_UPGRADE_NOTSUPPORTED         = 208,
           E_DB_RUNTIME                      = 298,
           E_DB_UNKNOWN                      = 299, 

           /* Proxy settings related errors */
           E_PROXY_CONNECTFAILED             = 401, 

           /* Keystore related errors */
           E_KEYSTORE_KEYGEN_FAILED          = 501,
           E_KEYSTORE_CERTIMP_FAILED         = 502,
           E_KEYSTORE_DELETE_FAILED          = 503,
           E_KEYSTORE_KEYENC_FAILED          = 504,
           E_KEYSTORE_REGWRITE_FAILED        = 505,
           E_KEYSTORE_THUMBREAD_FAILED       = 506,

           /* Encrypt/Decrypt Password related errors */
           E_ENCRYPT_NOTSUPPORTED            = 601,
           E_ENCRYPT_RUNTIME                 = 602,
           E_DECRYPT_SYSTEM_ERROR            = 603,
           E_DECRYPT_FAILED                  = 604,
           E_DECRYPT_RUNTIME                 = 605
      };

      /// <summary>
      /// Signature of the OnStatusChange events that MainForm wires to PublishNewStatus.
      /// </summary>
      public delegate void StatusChangeEventHandler(string status);

      private const string INSTALL_GENKEY_COMMAND = "generatekey";
      private const string VCIINSTALLUTILS_EXE = "vciInstallUtils.exe";
      public const string MASK_PASSWORD = "****";
      public const string UTILITY = "1";


      // Registry keys
      private const string WOW6432 = "PROCESSOR_ARCHITEW6432";
      private const string REG_WOW6432VUM = "SOFTWARE\\Wow6432Node\\EvteTo, Inc.\\EvteTo Update Manager";
      private const string REG_VUM = @"SOFTWARE\EvteTo, Inc.\EvteTo Update Manager";
      private const string REG_WOW6432VUM_DB = @"SOFTWARE\Wow6432Node\EvteTo, Inc.\EvteTo Update Manager\DB";
      private const string REG_VUM_DB = @"SOFTWARE\EvteTo, Inc.\EvteTo Update Manager\DB";


      /// <summary>
      /// Retrieves the VUM install info from the registry
      /// If the key could not be found "" is returned to the
      /// caller
      /// </summary>
      /// <param name="installKey"></param>
      /// <returns></returns>
      public static string GetVUMInstallInfo(string installKey)
      {
         string installInfo = "";
         RegistryKey rk = Registry.LocalMachine.OpenSubKey(GetProductInstallRegKey());
         if (rk != null)
         {
            installInfo = rk.GetValue(installKey) as string;
            rk.Close();
         }
         return installInfo;
      }


      /// <summary>
      /// Return the appropiate registry key location based on the 
      /// architecture of the system
      /// </summary>
      /// <returns></returns>
      private static string GetProductInstallRegKey()
      {
         string productRegKey = "";

         String wow6432 = System.Environment.GetEnvironmentVariable(WOW6432);
         if (!String.IsNullOrEmpty(wow6432))
         {
            // We are running on a 64 bit machine
            productRegKey = REG_WOW6432VUM;
         }
         else
         {
            productRegKey = REG_VUM;
         }
         return productRegKey;
      }

      /// <summary>
      /// Return the appropiate registry key location based on the 
      /// architecture of the system
      /// </summary>
      /// <returns></returns>
      private static string GetProductInstallDBRegKey()
      {
         string productDBRegKey = "";

         String wow6432 = System.Environment.GetEnvironmentVariable(WOW6432);
         if (!String.IsNullOrEmpty(wow6432))
         {
            // We are running on a 64 bit machine
            productDBRegKey = REG_WOW6432VUM_DB;
         }
         else
         {
            productDBRegKey = REG_VUM_DB;
         }
         return productDBRegKey;
      }


      /// <summary>
      /// Retrieves the VUM database install info from the registry
      /// </summary>
      /// <param name="dbInstallKey"></param>
      /// <returns></returns>
      public static string GetVUMDBInstallInfo(string dbInstallKey)
      {
         string installInfo = "";
         RegistryKey rk = Registry.LocalMachine.OpenSubKey(GetProductInstallDBRegKey());
         if (rk != null)
         {
            installInfo = rk.GetValue(dbInstallKey) as string;
            rk.Close();
         }
         return installInfo;
      }

      /// <summary>
      /// Remove the last \ in the string
      /// </summary>
      /// <param name="inputStr"></param>
      /// <returns></returns>
      public static string RemoveTrailingSlash(string inputStr)
      {
         string whackedString = "";
         if (!String.IsNullOrEmpty(inputStr))
         {
            int lastSlashIndex = inputStr.LastIndexOf("\\");
            if ((lastSlashIndex != -1) && (lastSlashIndex == (inputStr.Length-1)))
            {
               whackedString = inputStr.Substring(0,lastSlashIndex);
            }
            else
            {
               whackedString = inputStr;
            }
         }
         return whackedString;
      }

      /// <summary>
      /// Create the keystore files after un-installation.
      /// 
      /// This is done as the keystore files are created at the beginning
      /// of UI and needs to be restored during uninstallation
      /// 32 bit and 64 bit installer use the same vcInstallUtils.exe 
      /// actual location does not matter
      /// </summary>
      /// <returns></returns>
      public static bool InitializeSetup(ref string status)
      {
         bool bRet = false;

         // 1. find where the utility is installed.
         string vumInstallPath = GetVUMInstallInfo("InstallPath");
		// check the vumInstallPath variable to determine if the
      // utility exists before trying to execute.  
      if (String.IsNullOrEmpty(vumInstallPath))
      {
         Log.Trace(Properties.Resources.missingInstallInfo);
         return false;
      }

		// get rid of trailing slash
		string modifiedVUMInstallPath = RemoveTrailingSlash(vumInstallPath);

         // 2. run vciInstallUtils.exe -c path to install folder -O generatekey
         ProcessStartInfo psi = new ProcessStartInfo();
         
         psi.CreateNoWindow = true;
         // The executable is named without a path, so the shell must locate it. With shell
         // execute, output cannot be redirected, so the exit code is the only result.
         psi.UseShellExecute = true;
         psi.FileName = VCIINSTALLUTILS_EXE;
         psi.WindowStyle = ProcessWindowStyle.Hidden;

         // This is the 8.3 short form of the log folder. The lookup needs the folder to exist,
         // which Log.InitLogs ensures before any form is built.
         string logDir = Log.GetLogDir();
		   // The trailing backslash was stripped because a backslash right before the closing
		   // quote would escape that quote under standard Windows argument parsing. Example
		   // result: -C "C:\Program Files\X" -L "<short log dir>" -O generatekey -g 1
		   psi.Arguments = " -C \"" + modifiedVUMInstallPath + "\" -L \"" + logDir + "\" -O " + INSTALL_GENKEY_COMMAND + " -g "+ UTILITY;
         Log.Trace(psi.Arguments);

         string logText = LaunchInstallUtility(psi, ref bRet);
         if (bRet == false)
         {
            status = status + logText;
         }
         
         // 4 Return status
         return bRet;
      }

	/// <summary>
	/// Stops the service and returns true only if it ends up Stopped. A pending state such as
	/// StopPending skips the loop and returns false. WaitForStatus throws on its 5-minute timeout,
	/// which returns false. Another pass happens only if the service stops and is Running again at
	/// the next check.
	/// </summary>
	public static bool StopVUMService()
	{
		 int tryCount = 3;

     using (ServiceController serviceControllerVUMService = new
         ServiceController("evteto-ufad-vci"))
     {
     while(ServiceControllerStatus.Running == (serviceControllerVUMService.Status) && 
             tryCount > 0)
     {
         try
		   {
                serviceControllerVUMService.Stop();
                serviceControllerVUMService.WaitForStatus(
            ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(5));
	          tryCount--;
          }
		  catch (Exception e)
		  {
              Log.Trace("ERROR: Exception while stopping service Message: " + e.Message +  "\nStack Trace :\n" + e.StackTrace);
			 return false;
		  }
     }

     if(ServiceControllerStatus.Stopped == serviceControllerVUMService.Status)
     {
          return true;
     }

     return false;
     }
	}

	/// <summary>
	/// Starts the service only from Stopped, without waiting for Running. Pending states are left
	/// alone, and exceptions from Start reach the caller.
	/// </summary>
	public static void StartVUMService()
	{
		using (ServiceController serviceControllerVUMService = new
         ServiceController("evteto-ufad-vci"))
     {
     if(ServiceControllerStatus.Stopped == (serviceControllerVUMService.Status))
     {
          serviceControllerVUMService.Start();
     }
     }
	}

      /// <summary>
      /// Launch the vciInstallUtils program.
      /// Continue to wait for 10 mins for the program to return.
      /// </summary>
      /// <param name="startInfo"></param>
      /// <param name="ret"></param>
      /// <returns></returns>
      public static string LaunchInstallUtility(ProcessStartInfo startInfo, ref bool ret)
      {
         // ret is only ever assigned true here, so on any failure it keeps whatever value the
         // caller passed in. A message is returned in every case.
         ErrorCode Errorcode = ErrorCode.E_NONE;
         string message = Properties.Resources.UtilityOperationSucceeded;

         try
         {
            using (Process process = Process.Start(startInfo))
            {
               // Waits at most 600000 ms, which is 10 minutes. A process still running after that
               // is killed, and the exit code is read either way.
               process.WaitForExit(600000); // 10 mins
               if (! process.HasExited)
               {
                  process.Kill(); // kill it
               }

               Errorcode = (ErrorCode)process.ExitCode;
               // Outside Windows a parent gets only the low 8 bits of a child's exit code, so a
               // code equal to the low byte of a named code above 255 is taken as that code.
               if (Environment.OSVersion.Platform != PlatformID.Win32NT)
               {
                  foreach (ErrorCode code in Enum.GetValues(typeof(ErrorCode)))
                  {
                     if ((int)code > 255 && ((int)code & 0xFF) == process.ExitCode)
                     {
                        Errorcode = code;
                     }
                  }
               }
               Log.Trace("vciInstallUtils returned :" + Convert.ToString(Errorcode));
               switch(Errorcode)
               {
                   case ErrorCode.E_NONE:
                        message = Properties.Resources.UtilityOperationSucceeded;
                        ret = true;
                        break;

                   case ErrorCode.E_WRONGOPTION: //Incorrect options.
                        message = Properties.Resources.WrongOption;
                        break;

                   case ErrorCode.E_DB_CONNECT_FAILED :
                        message = Properties.Resources.DbConnectFailed;
                        break;
                
                   case ErrorCode.E_DB_DBCONFIG_FAILED :
                        message = Properties.Resources.DbConfigFailed;
                        break;
                
                   case ErrorCode.E_DB_NEED_SCHEMAUPGRADE :
                        message = Properties.Resources.DbNeedSchemaUpgrade;
                        break;
                
                   case ErrorCode.E_DB_ODBC_ERROR :
                        message = Properties.Resources.DbOdbc;
                        break;
                
                   case ErrorCode.E_DB_RUNTIME :
                        message = Properties.Resources.DbRunTime;
                        break;
                
                   case ErrorCode.E_DB_SQLSCRIPT_ERROR :
                        message = Properties.Resources.DbSqlScript;
                        break;
                
                   case ErrorCode.E_DB_UNKNOWN :	
                        message = Properties.Resources.DbUnknown;
                        break;
                
                   case ErrorCode.E_PROXY_CONNECTFAILED :
                        message = Properties.Resources.proxyConnectFailed;
                        break;
                
                   case ErrorCode.E_RUNTIME : //Internal run time error.
                        message = Properties.Resources.Runtime;
		                break;
                
                   case ErrorCode.E_VC_LOGIN_FAILED :	//Could not login into VC with the Given credentials.
				        message = Properties.Resources.VcLoginFailed;
				        break;
                
                   case ErrorCode.E_VC_NOT_REACHABLE : //VC is unreachable with given IP address.
                     	message = Properties.Resources.VcNotReachable;
                        break;
                
                   case ErrorCode.E_VC_UNKNOWN	: //Unknown VC Login error.
                        message = Properties.Resources.VcUnknown;
                        break;
                
                   case ErrorCode.E_VC_VERSION_NOT_COMPATIBLE : //VC version is not compatible with VUM
                        message = Properties.Resources.VcVersionNotCompatible;
                        break;

                   case ErrorCode.E_VC_OSTYPE_NOT_COMPATIBLE : //OSType of VC is not compatible with VUM
                        message = Properties.Resources.VcOsTypeNotCompatible;
                        break;

                   case ErrorCode.E_ENCRYPT_NOTSUPPORTED :	//Encryption not supported during SSL link up
                        message = Properties.Resources.EncryptNotSupported;
                        break;
                
                   case ErrorCode.E_ENCRYPT_RUNTIME :	//Runtime error during Encryption
                        message = Properties.Resources.EncryptRunTime;
                        break;
                
                   // All three decryption codes share one message.
                   case ErrorCode.E_DECRYPT_SYSTEM_ERROR :		//System error
                   case ErrorCode.E_DECRYPT_FAILED :		    //Decryption failed.
                   case ErrorCode.E_DECRYPT_RUNTIME :		    //Runtime error during Decryption
                        message = Properties.Resources.DecryptFailed;
                        break;

                   case ErrorCode.E_KEYSTORE_CERTIMP_FAILED :	//Keystore certificate import failed.
                        message = Properties.Resources.KeystoreCertImportFailed;
                        break;
                
                   case ErrorCode.E_KEYSTORE_DELETE_FAILED :	//Keystore delete failed.
                        message = Properties.Resources.KeystoreDeleteFailed;
                        break;
                
                   case ErrorCode.E_KEYSTORE_KEYGEN_FAILED :	//Keystore key generation failed.
                        message = Properties.Resources.KeystoreKeyGenFailed;
                        break;
                
                   case ErrorCode.E_KEYSTORE_REGWRITE_FAILED :	//Keystore registry rewrite failed.
                        message = Properties.Resources.KeystoreRegRewriteFailed;
                        break;
                
                   case ErrorCode.E_KEYSTORE_THUMBREAD_FAILED :	//Keystore certificate thumbprint read failed.
                        message = Properties.Resources.KeystoreThumbprintReadFailed;
                        break;
                    // This branch takes exit codes with no enum member, since the cast never
                    // fails. It also takes named codes with no case above:
                    // E_VC_UNICODE_CONVERSION_FAIL, E_VC_INVALID_PARAMETER, E_VC_FILE_NOT_FOUND,
                    // E_VC_SERVICE_EXISTS, E_DB_FAILLOGGING, E_DB_WRONGOPTION,
                    // E_DB_UPGRADE_NOTSUPPORTED and E_KEYSTORE_KEYENC_FAILED.
                    default:
				        message = Properties.Resources.VcUnknown;
                        break;
                }  
               
               Log.Trace(message);
            }
         }
         catch (Exception e)
         {
            Log.Trace(e, Properties.Resources.ErrorLaunchVciInstallUtils);
            message = Properties.Resources.ErrorLaunchVciInstallUtils;
            Errorcode = ErrorCode.E_RUNTIME;
         }
         if (Errorcode == ErrorCode.E_NONE)
         {
            ret = true;
         }
         return message;
      }
   }
}

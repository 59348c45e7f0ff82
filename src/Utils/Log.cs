/*
 * Static file logger that writes a line only when its trace level's bit is set in the enabled
 * mask. Every Trace overload ends in Trace(text, caption, type), which filters the line, fixes the
 * caption to eight characters, adds a timestamp and passes the line to LogLine to append.
 * InitLogs, or setting FileName, must run first, because until then mFilename is null and every
 * line is dropped.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;

namespace ZenreNex.Utils
{
   public class Log
   {
      /// <summary>
      /// The default mask is 0x0F, so ServerMessages, ChannelMessages, Profiling and DetailedInfo
      /// lines are dropped until Enabled is changed.
      /// </summary>
      private static TraceType msEnabled = TraceType.Error | TraceType.Warning | 
         TraceType.CriticalInfo | TraceType.QuickInfo;

      /// <summary>
      /// Each level is one bit, so levels combine with | and a line passes when its bits overlap
      /// the enabled mask.
      /// </summary>
      [Flags]
      public enum TraceType
      {
         None =              0x00,
         Error =             0x01,
         Warning =           0x02,
         CriticalInfo =      0x04,
         QuickInfo =         0x08,
         ServerMessages =    0x10,
         ChannelMessages =   0x20,
         Profiling =         0x40,
         DetailedInfo =      0x80
      }

      public static TraceType Enabled
      {
         set { msEnabled = value;  }
         get { return msEnabled;   }
      }
      
      public static readonly string LOG_FILE_STARTUP_PATH = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      private const int MAX_LOG_FILES = 10;
      private const string LOG_FILE_INDEX_REG_KEY = "LOG_FILE_INDEX";
      private const string LOG_FOLDER = @"EvteTo\vpx\Logs";
      
      [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
      static extern int GetShortPathName
        ([MarshalAs(UnmanagedType.LPTStr)] string longPath,
          [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath,
          int bufSize);
       
      static String NEW_LINE = Environment.NewLine;

      /// <summary>
      /// Creates the log folder if it is absent, then points the logger at a fixed file name inside
      /// it.
      /// </summary>
      public static void InitLogs()
      {
         string startUpLogsPath = LOG_FILE_STARTUP_PATH + @"\" + LOG_FOLDER;
         if (!System.IO.Directory.Exists(startUpLogsPath))
         {
            System.IO.Directory.CreateDirectory(startUpLogsPath);
         }

         Init(startUpLogsPath + @"\vmum-utility.log");
      }

      #region private methods
      private static string mFilename = null;
      /// <summary>
      /// Guards each open, append and close in LogLine, so only one thread writes the file at a
      /// time.
      /// </summary>
      private static object mQueueLock = new object();

      /// <summary>
      /// The file name is set before tracing so the startup line (assembly name, process id,
      /// version) lands in it, and CriticalInfo passes the default mask.
      /// </summary>
      private static void Init(string filename)
      {
         mFilename = filename;
         
         AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
         String curVer = assemblyName.Version.ToString();
         string startupCaption = "Log for " + assemblyName.ToString() + 
             ", pid=" + Process.GetCurrentProcess().Id +
             ", version=" + curVer;
         Trace(startupCaption, "startup", TraceType.CriticalInfo);
      }

      public static string FileName
      {
          get { return mFilename; }
          // Setting a new name runs Init again, which writes another startup line into the new
          // file.
          set {  Init(value); }
      }
      #endregion

      /// <summary>
      /// Returns whatever GetShortPathName wrote into a 260-character buffer for the log folder.
      /// </summary>
      public static string GetLogDir()
      {
         string longPath = LOG_FILE_STARTUP_PATH + @"\" + LOG_FOLDER;

         StringBuilder shortPath = new StringBuilder(260);
         GetShortPathName(longPath, shortPath, shortPath.Capacity);
         return shortPath.ToString();
      }

      public static void Trace(string text)
      {
         Trace(text, TraceType.QuickInfo.ToString(), TraceType.QuickInfo);
      }

      public static void Trace(string text, string caption)
      {
         Trace(text, caption, TraceType.QuickInfo);
      }

      /// <summary>
      /// Writes the type and message, then recurses into the inner exception, indented one space
      /// and closed by an end marker, before this exception's stack trace, so inner stack traces
      /// appear above outer ones.
      /// </summary>
      public static void TraceException(StringBuilder sb, Exception exp)
      {
         if (exp == null)
            return;
         
         sb.AppendFormat("{0}: {1}", exp.GetType().FullName, exp.Message);
         sb.Append(NEW_LINE);
         if (exp.InnerException != null)
         {
            sb.Append(" ");
            TraceException(sb, exp.InnerException);
            sb.Append(NEW_LINE);
            sb.Append("   --- End of inner exception stack trace ---");
            sb.Append(NEW_LINE);
         }
         sb.Append(exp.StackTrace);
      }


      public static void Trace(string message, Exception e, string caption)
      {
         StringBuilder sb = new StringBuilder();

         sb.Append(message);
         sb.Append(NEW_LINE);

         TraceException(sb, e);
         
         Trace(sb.ToString(), caption, TraceType.Error);
      }

      public static void Trace(Exception e, string caption)
      {
         StringBuilder sb = new StringBuilder();

         TraceException(sb, e);
         
         Trace(sb.ToString(), caption, TraceType.Error);
      }

      public static void Trace(Exception e)
      {
         Trace(e, TraceType.Error.ToString());
      }

      public static void Trace(string text, TraceType type)
      {
         Trace(text, type.ToString(), type);
      }

      public static void Trace(string text, string caption, TraceType type)
      {
         // For example, DetailedInfo (0x80) masked with the default 0x0F gives 0, so the line is
         // dropped.
         if ((msEnabled & type) == 0)
            return;

         // For example, "startup" (7 characters) becomes "startup " and "CriticalInfo" becomes
         // "Critical", which keeps the bracketed column a fixed width.
         if (caption.Length < 8)
            caption = caption.PadRight(8, ' ');
         else
            caption = caption.Substring(0, 8);

         // Only Profiling lines get milliseconds.
         string fmt = (type & TraceType.Profiling) != 0 ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss" ;
         string outStr = "[" + caption + "] " +
                           DateTime.Now.ToString(fmt) + "  " + text;

         LogLine(outStr);
      }

      internal static void LogLine(string line)
      {
         lock (mQueueLock)
         {
            if (mFilename == null)
               return;

            // The file is opened in append mode, and created if absent, for each line, then closed
            // at once.
            FileStream fs = new FileStream(mFilename, FileMode.Append);
            StreamWriter sw = new StreamWriter(fs);
            sw.WriteLine(line);
            sw.Close();
         }
      }

      /// <summary>
      /// True only when a file is set and ServerMessages is enabled, which the default mask does
      /// not include.
      /// </summary>
      internal static bool CanLog
      {
         get { return mFilename != null && ((msEnabled & TraceType.ServerMessages) != 0); }
      }
   }
}

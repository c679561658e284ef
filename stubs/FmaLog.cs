// Stand-in for the maker's logging SDK (Obrotro.Fma.Sdk.Utilities), which can't be had here.
// Only the members Utilities/Logger.cs calls. On Init it reads the switches the service wrote
// into appSettings (LogToConsole, LogToDebug, LogToFile, LogFileName; LogToCDF has no
// counterpart here) and then writes each trace line to the console, the debugger and/or the
// log file. It never throws, and formats a message only when arguments are given.
using System;
using Obrotro.LTSRAssistant.Stubs;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Obrotro.Fma.Sdk.Utilities
{
    public interface ILogPrefixer
    {
        void PrefixTrace(StringBuilder message);
    }

    public static class Log
    {
        private static readonly object mLock = new object();
        private static bool mToConsole;
        private static bool mToDebug;
        private static StreamWriter mFile;

        public static void Init(string baseModuleName, string cdfModuleName, string cdfModuleGuid)
        {
            lock (mLock)
            {
                try
                {
                    mToConsole = StandInSettings.Get("LogToConsole") == "1";
                    mToDebug = StandInSettings.Get("LogToDebug") == "1";
                    string fileName = StandInSettings.Get("LogFileName");
                    if (mFile != null)
                    {
                        mFile.Dispose();
                        mFile = null;
                    }
                    if (StandInSettings.Get("LogToFile") == "1" && !string.IsNullOrEmpty(fileName))
                    {
                        // Shared read, so the file can be zipped into the upload package while open.
                        FileStream stream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Read);
                        mFile = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Log.Init: " + ex.Message);
                }
            }
        }

        public static void TraceEntryExit(string message, params object[] args)
        {
            Write("EE", message, args);
        }

        public static void TraceMsg(string message, params object[] args)
        {
            Write("MSG", message, args);
        }

        public static void TraceMsg(int level, string message, params object[] args)
        {
            Write("L" + level, message, args);
        }

        public static void TraceErr(string message, params object[] args)
        {
            Write("ERR", message, args);
        }

        private static void Write(string kind, string message, object[] args)
        {
            try
            {
                string text = (args != null && args.Length > 0) ? string.Format(CultureInfo.InvariantCulture, message, args) : message;
                string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}",
                    DateTime.Now, Thread.CurrentThread.ManagedThreadId, kind, text);
                lock (mLock)
                {
                    if (mToConsole)
                    {
                        Console.Error.WriteLine(line);
                    }
                    if (mToDebug)
                    {
                        Debug.WriteLine(line);
                    }
                    if (mFile != null)
                    {
                        mFile.WriteLine(line);
                    }
                }
            }
            catch (Exception)
            {
                // A log line that can't be formatted or written is dropped.
            }
        }
    }
}

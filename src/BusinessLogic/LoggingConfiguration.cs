/*
 * Holds the logging targets, with every target off and no file by default; Validate requires a
 * file name whenever file logging is on.
 */
using System;

namespace Obrotro.LTSRAssistant.BusinessLogic
{
    public class LoggingConfiguration
    {
        public LoggingConfiguration()
        {
            LogToCDF = false;
            LogToFile = false;
            LogToConsole = false;
            LogFile = String.Empty;
            LogToDebug = false;
        }

        public bool LogToCDF { get; set; }
        public bool LogToFile { get; set; }
        public bool LogToConsole { get; set; }
        public bool LogToDebug { get; set; }
        public String LogFile { get; set; }

        public void Validate()
        {
            // An empty string counts as missing, the same as null.
            if (LogToFile && String.IsNullOrEmpty(LogFile))
            {
                throw new MissingLoggingParameterException("LogFile", "LogToFile");
            }
        }
    }
}

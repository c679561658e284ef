using System;
using System.Diagnostics;
using System.Text;
using System.Security.Permissions;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// improved logger and invoked as a proxy to logging utility(ref: FMAUtils.Log)
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// change log level
        /// </summary>
        private static readonly TraceSwitch mLevelSwitch = new TraceSwitch("LogLevel", "TraceSwitch to set logging level", "Verbose");

        /// <summary>
        /// This LogPrefixer class writes log message
        /// </summary>
        private class LogPrefixer : Obrotro.Fma.Sdk.Utilities.ILogPrefixer
        {
            /// <summary>
            /// PrefixTrace
            /// </summary>
            /// <param name="message"></param>
            public void PrefixTrace(StringBuilder message)
            {
                if (!string.IsNullOrEmpty(PrefixMessage))
                {
                    // The prefix is written once and then cleared, so it applies only to the next
                    // traced message.
                    message.Append(PrefixMessage + " - ");
                    PrefixMessage = string.Empty;
                }
            }
        }


        private static string PrefixMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Tracing level
        /// </summary>
        public static TraceLevel Level
        {
            get { return mLevelSwitch.Level; }
            [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
            set
            {
                // A change is logged only when the level really changes. The message is written
                // after the switch is updated, so it is suppressed when the new level is below
                // Info.
                if (mLevelSwitch.Level != value)
                {
                    TraceLevel prevLevel = mLevelSwitch.Level;
                    mLevelSwitch.Level = value;

                    TraceMsgNoSrc("Logging level changed from {0} to {1}", prevLevel, mLevelSwitch.Level);
                }
            }
        }

        /// <summary>
        /// Inits the specified base module name.
        /// </summary>
        /// <param name="baseModuleName">Name of the base module.</param>
        /// <param name="cdfModuleName">Name of the CDF module.</param>
        /// <param name="cdfModuleGuid">The CDF module unique identifier.</param>
        public static void Init(string baseModuleName, string cdfModuleName, string cdfModuleGuid)
        {
            Obrotro.Fma.Sdk.Utilities.Log.Init(baseModuleName, cdfModuleName, cdfModuleGuid);
        }


        /// <summary>
        /// Traces a message with entry exit identifier
        /// </summary>
        /// <param name="source">source </param>
        /// <param name="traceMessage">message</param>
        /// <param name="args">parameters</param>
        public static void TraceEntryExit(object source, string traceMessage, params object[] args)
        {
            if (mLevelSwitch.TraceVerbose)
            {
                // Every public trace method first checks its level on the switch, so the prefix
                // string is never formatted for a message that would be dropped.
                string srcMsg = (source == null) ? "|EE  | " : string.Format("|EE  | {0} - ", source);
                Obrotro.Fma.Sdk.Utilities.Log.TraceEntryExit(srcMsg + traceMessage, args);
            }
        }

        /// <summary>
        /// Traces a message with info identifier
        /// </summary>
        /// <param name="source">source</param>
        /// <param name="traceMessage">message</param>
        /// <param name="args">parameters</param>
        public static void TraceMsg(object source, string traceMessage, params object[] args)
        {
            if (mLevelSwitch.TraceInfo)
            {
                string srcMsg = (source == null) ? "|INFO| " : string.Format("|INFO| {0} - ", source);
                Obrotro.Fma.Sdk.Utilities.Log.TraceMsg(srcMsg + traceMessage, args);
            }
        }

        /// <summary>
        /// Traces a message with info identifier but without source name
        /// </summary>
        /// <param name="traceMessage">message</param>
        /// <param name="args">parameter</param>
        public static void TraceMsgNoSrc(string traceMessage, params object[] args)
        {
            if (mLevelSwitch.TraceInfo)
            {
                // The outer level check repeats the one inside TraceMsg. Removing it changes
                // nothing but saves a call.
                TraceMsg(null, traceMessage, args);
            }
        }

        /// <summary>
        /// Traces a message with warning identification
        /// </summary>
        /// <param name="source">source</param>
        /// <param name="traceMessage">message</param>
        /// <param name="args">parameter</param>
        public static void TraceWarning(object source, string traceMessage, params object[] args)
        {
            if (mLevelSwitch.TraceWarning)
            {
                string srcMsg = (source == null) ? "|WARN| " : string.Format("|WARN| {0} - ", source);
                // Warnings go out through the SDK's plain message call; only the "|WARN|" prefix
                // tells them apart in the log.
                Obrotro.Fma.Sdk.Utilities.Log.TraceMsg(srcMsg + traceMessage, args);
            }
        }

        /// <summary>
        /// Traces a message with warning identification but without source name
        /// </summary>
        /// <param name="traceMessage">message</param>
        /// <param name="args">parameter</param>
        public static void TraceWarningNoSrc(string traceMessage, params object[] args)
        {
            if (mLevelSwitch.TraceWarning)
            {
                TraceWarning(null, traceMessage, args);
            }
        }

        /// <summary>
        /// Builds a trace message for errors 
        /// </summary>
        /// <param name="source">used as a prefix</param>
        /// <param name="traceMessage">message to be traced</param>
        /// <param name="args">arguments for message formatting</param>
        public static void TraceErr(object source, string traceMessage, params object[] args)
        {
            if (mLevelSwitch.TraceError)
            {
                string srcMsg = (source == null) ? "|ERR | " : string.Format("|ERR | {0} - ", source);
                Obrotro.Fma.Sdk.Utilities.Log.TraceErr(srcMsg + traceMessage, args);
            }
        }

        /// <summary>
        /// Builds a trace message for errors without source name
        /// </summary>
        /// <param name="traceMessage">message</param>
        /// <param name="args">parameter</param>
        public static void TraceErrNoSrc(string traceMessage, params object[] args)
        {
            if (mLevelSwitch.TraceError)
            {
                TraceErr(null, traceMessage, args);
            }
        }

        /// <summary>
        /// Builds a trace message for verbose
        /// </summary>
        /// <param name="source">used as a prefix</param>
        /// <param name="traceMessage">message</param>
        /// <param name="args">arguments for message formatting</param>
        public static void TraceVerbose(object source, string traceMessage, params object[] args)
        {
            if (mLevelSwitch.TraceVerbose)
            {
                string srcMsg = (source == null) ? "|VERB| " : string.Format("|VERB| {0} - ", source);
                // Verbose messages use the SDK overload that takes a numeric level, here 5, unlike
                // the other info-type calls.
                Obrotro.Fma.Sdk.Utilities.Log.TraceMsg(5, srcMsg + traceMessage, args);
            }
        }

        /// <summary>
        /// Builds a trace message for verbose without source name
        /// </summary>
        /// <param name="traceMessage">message</param>
        /// <param name="args">parameter</param>
        public static void TraceVerboseNoSrc(string traceMessage, params object[] args)
        {
            if (mLevelSwitch.TraceVerbose)
            {
                TraceVerbose(null, traceMessage, args);
            }
        }

        /// <summary>
        /// Traces a general exception. 
        /// </summary>
        /// <param name="source">Source name</param>
        /// <param name="description">Exception description</param>
        /// <param name="ex">This exception</param>
        /// <param name="bIncludeCallStack">include call stack or not</param>
        /// <param name="bInnerException"></param>
        public static void TraceException(object source, string description, Exception ex, bool bIncludeCallStack = true, bool bInnerException = false)
        {
            // Exceptions are written regardless of the switch level, and a null exception writes
            // nothing.
            if (ex != null)
            {
                string exceptionPrefix = (source == null) ? "|EXCP| " : string.Format("|EXCP| {0} - ", source);
                string exceptionString = string.IsNullOrEmpty(description) ? ex.Message : string.Format("{0}\r\n{1}", description, ex.Message);
                StringBuilder msg = new StringBuilder(exceptionPrefix + exceptionString);
                msg.Append("\r\nEXCEPTION: ");
                msg.Append(ex.GetType().FullName);

                if (bIncludeCallStack && !string.IsNullOrEmpty(ex.StackTrace))
                {
                    msg.Append("\r\n");
                    msg.Append(ex.StackTrace);
                }
                // The finished text is passed with no format arguments, so braces in the message
                // or the stack trace are not treated as format items.
                Obrotro.Fma.Sdk.Utilities.Log.TraceErr(msg.ToString());

                if (bInnerException && ex.InnerException != null)
                {
                    // Only one inner level is written, because the nested call passes false for
                    // inner exceptions.
                    TraceException(source, string.Empty, ex.InnerException, true, false);
                }
            }
        }

        /// <summary>
        /// An overloaded function for calling the above function using only exception. 
        /// </summary>
        /// <param name="source">Source name</param>
        /// <param name="ex">This exception</param>
        /// <param name="bIncludeCallStack">include call stack or not</param>
        /// <param name="bInnerException"></param>
        public static void TraceException(object source, Exception ex, bool bIncludeCallStack = true, bool bInnerException = false)
        {
            TraceException(source, string.Empty, ex, bIncludeCallStack, bInnerException);
        }
    }
}

/*
 * Signals that a logging setting is missing although another enabled setting needs it.
 */
using System;

namespace Obrotro.LTSRAssistant.BusinessLogic
{
    public class MissingLoggingParameterException : Exception
    {
        public MissingLoggingParameterException()
            : base()
        {
        }

        public MissingLoggingParameterException(String message)
            : base(message)
        {
        }

        /// <summary>
        /// ("LogFile", "LogToFile") gives "The LogFile parameter is required when the LogToFile
        /// parameter is true."
        /// </summary>
        public MissingLoggingParameterException(String missingParameter, string conditionalParameter)
            : base(String.Format("The {0} parameter is required when the {1} parameter is true.", missingParameter, conditionalParameter))
        {
        }
    }
}

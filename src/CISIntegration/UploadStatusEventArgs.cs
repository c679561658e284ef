using System;

namespace Obrotro.LTSRAssistant.CISIntegration
{
    /// <summary>
    ///  This class will contain usefull information about upload status and progress.
    /// </summary>
    public class UploadStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Message
        /// </summary>
        private string mMessage;

        /// <summary>
        /// State
        /// </summary>
        private UPLOADSTATUS mState;

        /// <summary>
        /// Progress
        /// </summary>
        private int mProgress;

        /// <summary>
        /// Upload status event args
        /// </summary>
        /// <param name="message"></param>
        /// <param name="state"></param>
        /// <param name="progress"></param>
        public UploadStatusEventArgs(string message, UPLOADSTATUS state, int progress)
        {
            // A null message becomes an empty string, so Message never returns null.
            this.mMessage = message == null ? string.Empty : message;
            this.mState = state;
            // Stored as given, with no range check; callers must not assume it lies between 0 and
            // 100.
            this.mProgress = progress;
        }

        /// <summary>
        /// Message
        /// </summary>
        public string Message
        {
            get { return this.mMessage; }
        }

        /// <summary>
        /// UploadState
        /// </summary>
        public UPLOADSTATUS UploadState
        {
            get { return this.mState; }
        }

        /// <summary>
        /// Upload Progress
        /// </summary>
        public int Progress
        {
            get { return this.mProgress; }
        }
    }
}

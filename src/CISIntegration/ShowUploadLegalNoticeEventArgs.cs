using System;

namespace Obrotro.LTSRAssistant.CISIntegration
{
    /// <summary>
    ///  This class will contain the legal notice text to show before an upload.
    /// </summary>
    public class ShowUploadLegalNoticeEventArgs : EventArgs
    {
        /// <summary>
        /// Text
        /// </summary>
        private string mText;

        /// <summary>
        /// Show upload legal notice event args
        /// </summary>
        /// <param name="text"></param>
        public ShowUploadLegalNoticeEventArgs(string text)
        {
            // Stored as given; null is not replaced, so Text can return null.
            this.mText = text;
        }
        /// <summary>
        /// Text property
        /// </summary>
        public string Text
        {
            // Read-only after construction, so every handler of one event sees the same notice
            // text.
            get { return this.mText; }
        }
    }
}

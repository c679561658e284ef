namespace Obrotro.LTSRAssistant.CISIntegration
{
    /// <summary>
    /// Represents the method that will handle a request to show the upload legal notice.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A <see cref="ShowUploadLegalNoticeEventArgs"/> that contains the event data.</param>
    public delegate bool ShowUploadLegalNoticeEventHandler(object sender, ShowUploadLegalNoticeEventArgs e);
}

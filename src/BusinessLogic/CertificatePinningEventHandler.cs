using Obrotro.LTSRAssistant.Utilities;
using System.Security;

namespace Obrotro.LTSRAssistant.BusinessLogic
{
    /// <summary>
    /// Represents the method that will handle a certificate pinning request.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A <see cref="CertificatePinningEventArgs"/> that contains the event data.</param>
    public delegate void CertificatePinningEventHandler(object sender, CertificatePinningEventArgs e);
}

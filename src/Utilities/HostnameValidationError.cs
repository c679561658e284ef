namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// A listing of possible errors when attempting to validate a hostname.
    /// </summary>
    public enum HostnameValidationError
    {
        /// <summary>
        /// Hostname was not valid.
        /// </summary>
        HostNameStringNullOrEmpty,

        /// <summary>
        /// Could not validate an IPv4 URI hostname.
        /// </summary>
        IPv4UriHostNameTypeNotAllowed, 

        /// <summary>
        /// Could not validate an IPv6 URI hostname.
        /// </summary>
        IPv6UriHostNameTypeNotAllowed,

        /// <summary>
        /// Could not validate a URI hostname type for another unknown reason.
        /// </summary>
        UnknownUriHostNameTypeNotAllowed,

        /// <summary>
        /// Port number was not valid.
        /// </summary>
        PortNumberArgumentException,

        /// <summary>
        /// Port number was not valid.
        /// </summary>
        PortNumberFormatException,

        /// <summary>
        /// Port number was not valid.
        /// </summary>
        PortNumberOverflowException,

        /// <summary>
        /// Not allowed since localhost cannot be added by user.
        /// </summary>
        DnsNameLocalhostNotAllowed
    }
}

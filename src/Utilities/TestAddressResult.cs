namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// List of results from testing an address.
    /// </summary>
    public enum TestAddressResult
    {
        /// <summary>
        /// Controller was found.
        /// </summary>
        ControllerFound, 
        
        /// <summary>
        /// DNS name provided is a bare machine name that could have a domain name.
        /// </summary>
        InvalidDomainName,

        /// <summary>
        /// Host specified could not be found.
        /// </summary>
        UnknownHost,

        /// <summary>
        /// Host is known but there is no service running on the specified port.
        /// </summary>
        NotAController,

        /// <summary>
        /// Something strange and unexpected has occurred.
        /// </summary>
        UnknownError,

        /// <summary>
        /// Host connects but never responds.
        /// </summary>
        Timeout,

        /// <summary>
        /// An IP address was entered instead of a DNS name.
        /// </summary>
        IPAddress
    };
}

using System;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net;


namespace Obrotro.LTSRAssistant.Utilities
{
    public static class HostnameUtilities
    {
        public static string ConvertHostnameValidationErrorToString(HostnameValidationError error)
        {
            string errorMessage = string.Empty;

            switch (error)
            {
                case HostnameValidationError.DnsNameLocalhostNotAllowed:
                    errorMessage = Messages.Message.InvalidDeliveryControllerAddress_DnsNameLocalhostNotAllowed;
                    break;

                case HostnameValidationError.IPv4UriHostNameTypeNotAllowed:
                    errorMessage = Messages.Message.InvalidDeliveryControllerAddress_IPv4UriHostNameTypeNotAllowed;
                    break;

                case HostnameValidationError.IPv6UriHostNameTypeNotAllowed:
                    errorMessage = Messages.Message.InvalidDeliveryControllerAddress_IPv6UriHostNameTypeNotAllowed;
                    break;

                case HostnameValidationError.PortNumberArgumentException:
                    errorMessage = Messages.Message.InvalidDeliveryControllerAddress_PortNumberArgumentException;
                    break;

                case HostnameValidationError.PortNumberFormatException:
                    errorMessage = Messages.Message.InvalidDeliveryControllerAddress_PortNumberFormatException;
                    break;

                case HostnameValidationError.PortNumberOverflowException:
                    errorMessage = Messages.Message.InvalidDeliveryControllerAddress_PortNumberOverflowException;
                    break;

                case HostnameValidationError.UnknownUriHostNameTypeNotAllowed:
                    errorMessage = Messages.Message.InvalidDeliveryControllerAddress_UnknownUriHostNameTypeNotAllowed;
                    break;

                default:
                    errorMessage = Messages.Message.InvalidDeliveryControllerAddress;
                    break;

            }

            return errorMessage;
        }

        /// <summary>
        /// Pattern that captures a "host" and a ":port".  "host" is a fully qualified domain name.
        /// This pattern enforces the /host:port/ form.  This pattern does not attempt to validate the syntax of
        /// "host".
        /// </summary>
        private static readonly Regex DnsHostAndPortPattern = new Regex(@"^([^\:]+)\:([^\:]+)$", RegexOptions.Singleline);

        /// <summary>
        /// Pattern that matches a DNS hostname label, but not a fully qualified domain name.  A hostname label will:
        /// 1) be between 1 and 63 characters in length
        /// 2) not contain any of the characters excluded by this expression
        /// 3) assume all other characters are legal in a DNS hostname label, even some that are illegal per the DNS
        /// guidelines.
        /// </summary>
        private static readonly Regex DnsLabelPattern = new Regex(@"^([^,~:!@#$%\^&'.(){} ]{1,63})$", RegexOptions.Singleline);

        /// <summary>
        /// Pattern that matches a DNS fully qualified domain name.  A fully-qualified domain name will:
        /// 1) be between 1 and 255 characters long,
        /// 2) not contain any of the characters excluded by this expression, and
        /// 3) assume all other characters are legal in a hostname label.
        /// </summary>
        private static readonly Regex FullyQualifiedDomainNamePattern = new Regex(@"^([^,~:!@#$%\^&'(){} ]{1,255})$", RegexOptions.Singleline);

        /// <summary>
        /// Pattern matching legal leading characters for a DNS FQDN in the LTSR assistant.  Characters legal for
        /// DNS hostnames will be valid if they appear at the beginning of the fully qualified domain name.  Valid
        /// characters can include:
        /// 1) a-zA-Z0-9
        /// </summary>
        private static readonly Regex AllowedLeadingCharacterPattern = new Regex(@"^[A-Za-z0-9].*$", RegexOptions.Singleline);

        /// <summary>
        /// Pattern matching legal trailing characters for a DNS FQDN in the LTSR assistant.  Characters legal for
        /// DNS hostnames will be valid if they appear at the end of the fully qualified domain name.  Valid
        /// characters can include:
        /// 1) Any single character except hyphen or dot
        /// </summary>
        private static readonly Regex AllowedTrailingCharacterPattern = new Regex(@"^.*[^-.]$", RegexOptions.Singleline);

        /// <summary>
        /// Checks if a string parameter could represent a hostname (and optionally, a port number).
        /// </summary>
        /// <param name="hostAndPort">
        /// Contains the hostname (and optional port) to check.
        /// { hostname } / { : port }
        /// </param>
        /// <param name="host">
        /// Contains the result of the hostname check (if true).
        /// </param>
        /// <param name="port">
        /// Contains the port number (only set if a port is given and this method is successful).
        /// </param>
        /// <param name="error">
        /// Error if method fails (only set if this method is unsuccessful).
        /// </param>
        /// <returns>
        /// True if the parameter is a valid DNS hostname.
        /// </returns>
        public static bool TryParseDnsHostnameAndPort(string hostAndPort, out string host, out int? port, out HostnameValidationError? error)
        {
            // Basic initialization
            host = null;
            port = null;
            error = null;

            // Validate hostAndPort.  It must be non-null and non-empty
            if (String.IsNullOrEmpty(hostAndPort))
            {
                error = HostnameValidationError.HostNameStringNullOrEmpty;
                return false;
            }

            // Item 1): Check if there is a hostname and a port
            var hostAndPortMatch = DnsHostAndPortPattern.Match(hostAndPort);
            // This branch is taken only for the host:port form; input without a colon is checked
            // as a bare hostname.
            if ((hostAndPortMatch.Success) && (hostAndPortMatch.Groups != null) && 
                (hostAndPortMatch.Groups.Count == 3))
            {
                // 1.a) DNS Hostname
                if (!TryParseDnsHostname(hostAndPortMatch.Groups[1].Value, out error)) return false;

                // 1.b) Port number
                try
                {
                    // Going through UInt16 limits the port to 0 to 65535, so "70000" overflows and
                    // "-1" is rejected; port 0 is accepted.
                    port = Convert.ToUInt16(hostAndPortMatch.Groups[2].Value, 10);
                    // The host is assigned only after the port parses, so on a port error host
                    // stays null.
                    host = hostAndPortMatch.Groups[1].Value;
                }
                // Below should not occur, because the base is valid
                catch (ArgumentException)
                {
                    // PortNumber has an unknown argument exception
                    port = null;
                    error = HostnameValidationError.PortNumberArgumentException;
                    return false;
                }
                catch (OverflowException)
                {
                    // PortNumber provided is larger than an unsigned 16-bit integer (e.g. 70000 > 65535)
                    port = null;
                    error = HostnameValidationError.PortNumberOverflowException;
                    return false;
                }
                catch (FormatException)
                {
                    // PortNumber provided is not formatted correctly (e.g. "x" as opposed to "4")
                    port = null;
                    error = HostnameValidationError.PortNumberFormatException;
                    return false;
                }
            }
            // Item 2) Check the hostname alone passes the hostname parsing
            else if (TryParseDnsHostname(hostAndPort, out error))
            {
                // On this path port stays null, which callers read as meaning no port was given.
                host = hostAndPort;
            }
            else
            {
                return false;
            }
            return true;

        }

        /// <summary>
        /// Converts the input string to an IPv4 or IPv6 address.  If the current string can be converted, the
        /// results are stored in the out parameter.  Otherwise, null is stored in the out parameter.  In both cases,
        /// the fuction returns true/false to indicate if the string can be converted to an IP address.  If no
        /// exceptions occur, this method will return true.
        /// </summary>
        /// <param name="s">
        /// The string to convert into an IP address.
        /// </param>
        /// <param name="address">
        /// The address instance that contains the results of this parsing.
        /// </param>
        /// <returns>
        /// True if the string argument can be converted to an IP address; otherwise, false.
        /// </returns>
        public static bool TryParseIPAddress(string s, out IPAddress address)
        {
            address = null;

            // Validate input parameter s.  It must be non-null and non-empty.
            if (String.IsNullOrEmpty(s)) return false;

            // Convert string into address
            try
            {
                address = IPAddress.Parse(s);
                return true;
            }
            // s is not a valid IP address
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// Parses a string to see if it is a valid dns hostname.
        /// </summary>
        /// <param name="name">Hostname string to check</param>
        /// <param name="error">Error (if false)</param>
        /// <returns>True if the string is a valid hostname</returns>
        public static bool TryParseDnsHostname(string name, out HostnameValidationError? error)
        {
            error = null;

            // Item 1.1: Check hostname cannot be the null or empty
            if (String.IsNullOrEmpty(name))
            {
                error = HostnameValidationError.HostNameStringNullOrEmpty;
                return false;
            }

            // Item 1.2: Check IPv4 and IPv6 sub-items
            IPAddress address = null;
            // IP literals are rejected before Uri.CheckHostName, so the address family decides
            // which error is reported.
            if (TryParseIPAddress(name, out address))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    error = HostnameValidationError.IPv4UriHostNameTypeNotAllowed;
                    return false;
                }
                else if (address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    error = HostnameValidationError.IPv6UriHostNameTypeNotAllowed;
                    return false;
                }
            }

            // Item 1.3: Check URI formatting, inluding:
            // 1.3.1) Basic or DNS
            // 1.3.2) Verify legal characters AND verify correct labeling of DNS (illegal leading/trailing characters)
            var uriHostNameType = Uri.CheckHostName(name);
            switch (uriHostNameType)
            {
                // Check hostname type
                case UriHostNameType.Basic:
                case UriHostNameType.Dns:
                    // Check host name continas FQDN or leading/trailing pattern
                    if (!FullyQualifiedDomainNamePattern.IsMatch(name) || 
                        !AllowedLeadingCharacterPattern.IsMatch(name) || 
                        !AllowedTrailingCharacterPattern.IsMatch(name))
                    {
                        error = HostnameValidationError.UnknownUriHostNameTypeNotAllowed;
                        return false;
                    }
                    break;
                case UriHostNameType.IPv4:
                    error = HostnameValidationError.IPv4UriHostNameTypeNotAllowed;
                    return false;
                case UriHostNameType.IPv6:
                    error = HostnameValidationError.IPv6UriHostNameTypeNotAllowed;
                    return false;
                case UriHostNameType.Unknown:
                    error = HostnameValidationError.UnknownUriHostNameTypeNotAllowed;
                    return false;
            }

            return true;
        }

        public static bool DnsHostnameContainsLocalhost(string host)
        {
            // Only "localhost" or names beginning with "localhost." are caught; "localhost1" and
            // loopback IPs are not matched here.
            return host.Equals(@"localhost", StringComparison.CurrentCultureIgnoreCase) ||
                           host.StartsWith(@"localhost.", StringComparison.CurrentCultureIgnoreCase);
        }


        /// <summary>
        /// Parses a LTSR Assistant delivery controller admin address.  A delivery controller admin address
        /// specifies a valid DNS hostname and a valid TCP port number to connect to the Delivery Controller's admin
        /// service.
        /// </summary>
        /// <param name="adminAddress">
        /// Contains the admin address string to check - /{ hostname } : port/
        /// </param>
        /// <param name="host">
        /// On success, contains the parsed hostname.  On failure this method will set its to null.
        /// </param>
        /// <param name="port">
        /// On success, contains the parsed port number or null.  On failure, this method will set it to null.
        /// </param>
        /// <param name="error">
        /// On failure, contains the parse error through a HostnameValidationError value.  If
        /// parsing succeeds, this method will store null here.
        /// </param>
        /// <returns>
        /// True if the value stored in adminAddress has the correct format.  False if the value
        /// stored in adminAddress does not have the correct format.
        /// </returns>
        public static bool TryParseDeliveryControllerAdminAddress(string adminAddress, out string host, out int? port, out HostnameValidationError? error, out string errorMessage)
        {
            errorMessage = string.Empty;
            // Aggregates the TryParseDnsHostnameAndPort method
            if (!HostnameUtilities.TryParseDnsHostnameAndPort(adminAddress, out host, out port, out error))
            {
                if (error != null)
                {
                    errorMessage = HostnameUtilities.ConvertHostnameValidationErrorToString((HostnameValidationError)error);
                }
                return false;
            }

            // The localhost check runs only after parsing succeeds, so host is non-null here.
            if (DnsHostnameContainsLocalhost(host))
            {
                error = HostnameValidationError.DnsNameLocalhostNotAllowed;
                errorMessage = HostnameUtilities.ConvertHostnameValidationErrorToString((HostnameValidationError)error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses a non-empty string to see if it is a valid dns hostname and provide an error message
        /// </summary>
        /// <param name="name">Hostname string to check</param>
        /// <param name="error">Error (if false)</param>
        /// <param name="errorMessage">Error message if invalid</param>
        /// <returns>True if the string is a valid hostname</returns>
        public static bool TryParseLTSRComponentMachineName(string name, out HostnameValidationError? error, out string errorMessage)
        {
            errorMessage = string.Empty;
            // Aggregates the TryParseDnsHostname method
            if (!HostnameUtilities.TryParseDnsHostname(name, out error))
            {
                if (error != null)
                {
                    errorMessage = HostnameUtilities.ConvertHostnameValidationErrorToString((HostnameValidationError)error);
                }
                return false;
            }

            // This mirrors the admin-address check, but for a bare name with no port.
            if (DnsHostnameContainsLocalhost(name))
            {
                error = HostnameValidationError.DnsNameLocalhostNotAllowed;
                errorMessage = HostnameUtilities.ConvertHostnameValidationErrorToString((HostnameValidationError)error);
                return false;
            }

            return true;
        }

    }
    
}

/*
 * Finds a Delivery Controller's listening ports and checks whether an address answers like one.
 * QueryDDCAddressWithPort runs a PowerShell script on the parsed host over Kerberos to read two
 * port numbers. It passes them to HandleDDCAddressWithPort, which builds "host:port" strings with
 * GenerateHostPortAddress and returns them through the ref parameters. TestAddress parses an admin
 * address, replaces the name with its canonical DNS host name, and calls PingWcf. PingWcf connects
 * through ConnectSocket and sends a bare SOAP 1.2 POST header, expecting an HTTP "100 Continue"
 * reply. Most failures come back as log entries, false results or localized messages rather than
 * exceptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// Provides logic for testing connections to the Delivery Controller. 
    /// </summary>
    public static class DDCConnectionTester
    {
        /// <summary>
        /// Parsing related enums.
        /// </summary>
        private enum ParseAction
        {
            /// <summary>
            /// Trim makes ParseString strip spaces, braces, quotes, tabs, parentheses and periods
            /// from both ends of the input.
            /// </summary>
            Trim = 0x00,
            /// <summary>
            /// Delimit makes ParseString split on space, comma, semicolon, tab and colon and rejoin
            /// the pieces with the caller's delimiter.
            /// </summary>
            Delimit = 0x01
        }

        /// <summary>
        /// Queries the Delivery Controller for its admin and host port information.
        /// </summary>
        /// <param name="address">The address to be queried</param>
        public static void QueryDDCAddressWithPort(string address, ref string registerHostPort, ref string adminHostPort)
        {
            try 
            {
                int? port = 80;
                string actualHost = null;
                HostnameValidationError? validationError;
                // The parse result is only logged, so actualHost is used as the remote computer
                // name whether or not parsing succeeded.
                bool hostnameValidationResult = HostnameUtilities.TryParseDnsHostnameAndPort(address, out actualHost, out port, out validationError);
                Logger.TraceMsg(MethodInfo.GetCurrentMethod().Name, "Address: {0}, Host: {1}, Port: {2}, Result: {3}, Error: {4}", address, actualHost, port, hostnameValidationResult, validationError);
                // adminHostPort is cleared before the remote call. If no ports come back, it stays
                // empty while registerHostPort keeps the caller's value.
                adminHostPort = string.Empty;

                string strError = null;
                using (var ctxPSCmdHelper = new CtxPSCommand())
                {
                    // Run is only reached after Initialize succeeds. The thrown exception is
                    // caught by this method's own handler, so the caller never sees it.
                    if (!ctxPSCmdHelper.Initialize())
                    {
                        throw new GenericLTSRAssistantException("Could not initialize runspace configuration");
                    }

                    // The script reads the service install folder from the registry and runs its
                    // executable with /show. It returns the digits after "SDK Port:" and then
                    // those after "VDA Port:". A success therefore yields two objects, SDK port
                    // first. A label that does not match gives an empty string, not a missing
                    // item.
                    Collection<PSObject> results = ctxPSCmdHelper.Run(ps =>
                    {
                        ps.AddCommand("Invoke-Command")
                            .AddParameter("ComputerName", actualHost)
                            .AddParameter("ScriptBlock", ScriptBlock.Create(@"$rootPath = Get-ItemProperty 'HKLM:Software\\Obrotro\\Broker\\Service'; $tempPath = $rootPath.InstallLocation + 'BrokerService.exe'; $result = cmd /c $tempPath /show; $portSDK = [regex]::Match($result,'SDK Port: (\d+)').Groups[1].Value;$portVDA = [regex]::Match($result,'VDA Port: (\d+)').Groups[1].Value;return $portSDK,$portVDA"))
                            .AddParameter("Authentication", "Kerberos");
                    }, out strError);

                    // An error text is only logged; any results that did come back are still
                    // processed.
                    if (!string.IsNullOrEmpty(strError))
                    {
                        Logger.TraceErr(MethodInfo.GetCurrentMethod().Name, "Get Broker SDK Port error: {0}", strError);
                    }

                    if (results.Count > 0)
                    {
                        Collection<string> dataList = new Collection<string>();
                        foreach(PSObject result in results)
                        {
                            // Null entries are skipped, so the list passed on can be shorter than
                            // the result collection and then fails the two-item check.
                            if(!(result is null))
                            {
                                string portText = result.ToString();
                                Logger.TraceVerbose(MethodInfo.GetCurrentMethod().Name, "Port Found: {0}", portText);
                                dataList.Add(portText);
                            }
                        }

                        HandleDDCAddressWithPort(dataList, ref registerHostPort, ref adminHostPort, actualHost, port);
                    }
                    else
                    {
                        Logger.TraceErr(MethodInfo.GetCurrentMethod().Name, "GetBrokerSDKPort returned 0 results");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(MethodInfo.GetCurrentMethod().Name, "Caught exception during check port address", ex);
                // This is best effort. If this fails, we just continue on.
            }
        }

        /// <summary>
        /// Handle address and port returned from Invoke-Command
        /// Pass registerHostPort and adminHostPort using ref keyword to get value back
        /// </summary>
        /// <param name="ports"></param>
        /// <param name="registerHostPort"></param>
        /// <param name="adminHostPort"></param>
        /// <param name="actualHost"></param>
        /// <param name="actualPort"></param>
        /// <returns></returns>
        public static bool HandleDDCAddressWithPort(Collection<string> ports, ref string registerHostPort, ref string adminHostPort, string actualHost, int? actualPort)
        {
            try 
            {
                // Exactly two values are required. The first becomes the admin address and the
                // second the registration address, in the order the remote script returns the SDK
                // and VDA ports.
                if(ports.Count == 2)
                {
                    Logger.TraceVerbose(MethodInfo.GetCurrentMethod().Name, "AdminPort: {0}, RegisterPort: {1}", ports[0], ports[1]);
                    // For example, host "ddc01" with ports "80" and "8080" gives adminHostPort
                    // "ddc01:80" and registerHostPort "ddc01:8080".
                    adminHostPort = GenerateHostPortAddress(ports[0], actualHost);
                    // If this second conversion throws, adminHostPort is already assigned while
                    // registerHostPort keeps its previous value, and the method returns false.
                    registerHostPort = GenerateHostPortAddress(ports[1], actualHost);
                    return true;
                }
                Logger.TraceWarning(MethodInfo.GetCurrentMethod().Name, "Get Host and Port script execution result is not correct. Result Collection count: {0}", ports.Count);
                return false;
            }
            catch(Exception ex)
            {
                Logger.TraceException(MethodInfo.GetCurrentMethod().Name, "Caught exception during handle port address", ex, true, true);
                return false;
            }
        }

        /// <summary>
        /// Generate host and port address format for testing
        /// </summary>
        /// <param name="portStr"></param>
        /// <param name="actualHost"></param>
        /// <returns></returns>
        private static string GenerateHostPortAddress(string portStr, string actualHost)
        {
            int actualPort = 80;
            string hostPortAddress = "";
            // Non-numeric or empty text makes TryParse store 0, which the check below turns into a
            // FormatException. A literal "0" is rejected the same way, but a negative number
            // passes.
            Int32.TryParse(portStr, out actualPort);
            if(actualPort == 0)
            {
                Logger.TraceVerbose(MethodInfo.GetCurrentMethod().Name, "Wrong format parse for port.");
                throw new System.FormatException();
            }
            // The original text is placed after the colon, not the parsed integer, so "0080"
            // yields "host:0080".
            hostPortAddress = String.Format("{0}:{1}", actualHost, portStr);
            Logger.TraceVerbose(MethodInfo.GetCurrentMethod().Name, "Change address to " + hostPortAddress);
            return hostPortAddress;
        }

        /// <summary>
        /// Tests that one can connect to the Delivery Controller to register.
        /// </summary>
        /// <param name="address">IP address or DNS name</param>
        /// <param name="errorMessage">Details about the connection error</param>
        /// <returns>Returns true if given address is a Delivery Controller</returns>
        public static bool TestAddress(string address, out string errorMessage)
        {
            errorMessage = string.Empty;
            string hostName = null;
            int? port = null;
            HostnameValidationError? validationError = null;

            // On a parse failure, the message comes from TryParseDeliveryControllerAdminAddress.
            // On success port may still be null, which is treated as 80 when probing.
            if (!HostnameUtilities.TryParseDeliveryControllerAdminAddress(address, out hostName, out port, out validationError, out errorMessage))
            {
                Logger.TraceErr(MethodInfo.GetCurrentMethod().Name, errorMessage);
                return false;
            }

            try
            {
                // The parsed name is replaced by the canonical host name from DNS, so the probe
                // and the Host header use the resolved name.
                hostName = Dns.GetHostEntry(hostName).HostName;
            }
            catch (Exception ex)
            {
                // Types are compared exactly, so subclasses of these exceptions reach the final
                // branch and are rethrown. Because ArgumentOutOfRangeException and
                // ArgumentNullException both derive from ArgumentException, exact matching is what
                // keeps their messages apart.
                if (ex.GetType() == typeof(SocketException))
                {
                    int errorCode = ((SocketException)ex).ErrorCode;
                    // HostNotFound gets a message naming the address as the caller gave it. Other
                    // socket errors report the DNS error text with the parsed host name.
                    if (errorCode == (int)SocketError.HostNotFound)
                    {
                        errorMessage = string.Format(CultureInfo.CurrentCulture, Messages.Message.TestAddressErrorAddressNotFound, address);
                    }
                    else
                    {
                        errorMessage = string.Format(CultureInfo.CurrentCulture, Messages.Message.TestAddressErrorDNSError, ex.Message, hostName);
                    }
                }
                else if (ex.GetType() == typeof(ArgumentOutOfRangeException))
                {
                    errorMessage = string.Format(CultureInfo.CurrentCulture, Messages.Message.TestErrorNameTooLong, hostName);
                }
                else if (ex.GetType() == typeof(ArgumentException))
                {
                    errorMessage = string.Format(CultureInfo.CurrentCulture, Messages.Message.TestAddressErrorInvalidIPAddress, hostName, ex);
                }
                else if (ex.GetType() == typeof(ArgumentNullException))
                {
                    errorMessage = string.Format(CultureInfo.CurrentCulture, Messages.Message.TestAddressErrorUnexpectedError, ex.Message, address);
                }
                else
                {
                    // Any exception type not listed above propagates to the caller with its stack
                    // intact.
                    throw;
                }

                Logger.TraceErr(MethodInfo.GetCurrentMethod().Name, errorMessage);
                return false;
            }

            // Only ControllerFound counts as success; Timeout and NotAController both return false
            // with errorMessage set by PingWcf. The registrar service path is the request target
            // of the probe.
            return (PingWcf(hostName, port == null ? 80 : (int)port, "/Obrotro/CdsController/IRegistrar", out errorMessage) == TestAddressResult.ControllerFound);
        }

        /// <summary>
        /// Pings the given wcf service
        /// </summary>
        /// <param name="host">DNS hostname</param>
        /// <param name="port">Port</param>
        /// <param name="service">WCF service name</param>
        /// <param name="errorMessage">Details about the connection error</param>
        /// <returns>TestAddressResult is ControllerFound if remote host is listening on the WCF service</returns>
        private static TestAddressResult PingWcf(string host, int port, string service, out string errorMessage)
        {
            Logger.TraceMsg(MethodInfo.GetCurrentMethod().Name, "Ping Service: {0}", service);

            // create HTTP header request for create connection - just a SOAP v1.2 POST request
            var httpHeader = string.Format(
                "POST {0} HTTP/1.1\r\n" +
                "Content-Type: application/soap+xml; charset=utf-8\r\n" +
                "Host: {1}:{2}\r\n" +
                "Content-Length: 1\r\n" +
                "Expect: 100-continue\r\n" +
                "Connection: Close\r\n\r\n",
                service, host, port);

            errorMessage = string.Empty;
            Socket socket;

            // try to connect using standard socket - raise proper error code on connection failure
            try
            {
                // ConnectSocket resolves the host again and tries each address. Any
                // SocketException, including a DNS failure inside it, is turned into an error
                // message here.
                socket = ConnectSocket(host, port);
            }
            catch (SocketException ex)
            {
                Logger.TraceException(MethodInfo.GetCurrentMethod().Name, ex, true, false);

                errorMessage = string.Format(CultureInfo.CurrentCulture, Messages.Message.TestAddressErrorUnableToOpenConnection, host);

                // specific case when the connection timed out
                if (ex.ErrorCode == (int)SocketError.TimedOut)
                {
                    Logger.TraceMsg(MethodInfo.GetCurrentMethod().Name, "Connection timed out");
                    // A timeout gets its own result value so it can be told apart from a refused
                    // connection, but TestAddress treats both as failure.
                    return TestAddressResult.Timeout;
                }

                Logger.TraceMsg(MethodInfo.GetCurrentMethod().Name, "Not a controller");
                return TestAddressResult.NotAController;
            }

            // A null socket means no connection was made and no socket error was recorded, for
            // example when DNS returned an empty address list.
            if (socket == null)
            {
                errorMessage = string.Format(CultureInfo.CurrentCulture, Messages.Message.TestAddressErrorUnableToOpenConnection, host);
                Logger.TraceErr(MethodInfo.GetCurrentMethod().Name, errorMessage);

                return TestAddressResult.NotAController;
            }

            // The using block disposes the socket on every path, including after the explicit
            // Close below and when send or receive throws.
            using (socket)
            {
                Logger.TraceMsg(MethodInfo.GetCurrentMethod().Name, "Connection established to {1} using protocol {0}", socket.ProtocolType, socket.RemoteEndPoint);

                // try to send the SOAP request and get the 100 Continue expected response on success
                try
                {
                    Byte[] bytesSent = Encoding.ASCII.GetBytes(httpHeader);
                    // Only the header goes out at first. With Expect: 100-continue and
                    // Content-Length 1, an HTTP listener is expected to send an interim status
                    // line before the body.
                    socket.Send(bytesSent, bytesSent.Length, 0);

                    // catch the server response
                    Byte[] bytesReceived = new Byte[21];
                    // The 21-byte buffer is exactly the length of "HTTP/1.1 100 Continue", so only
                    // the status line is compared. The 5000 ms timeout turns a silent server into
                    // a SocketException instead of a hang.
                    socket.ReceiveTimeout = 5000;
                    // One Receive can return fewer bytes than the buffer holds; unfilled bytes
                    // stay zero and the comparison below then fails.
                    socket.Receive(bytesReceived);
                    string resp = Encoding.ASCII.GetString(bytesReceived);

                    // The single space byte is the one-byte body promised by Content-Length, sent
                    // before closing.
                    socket.Send(new byte[] { 0x20 }, 1, 0);
                    socket.Close();

                    if (resp == "HTTP/1.1 100 Continue")
                    {
                        Logger.TraceMsg(MethodInfo.GetCurrentMethod().Name, "XenDesktop Controller found on {0}", host);
                        return TestAddressResult.ControllerFound;
                    }

                    // Any other reply, such as a different status line, is reported as an invalid
                    // response.
                    errorMessage = string.Format(CultureInfo.CurrentCulture, Messages.Message.TestAddressErrorInvalidResponse, host);
                }
                catch (SocketException exc)
                {
                    // Socket failures during send or receive, including the receive timeout, are
                    // reported with their numeric error code and the host.
                    errorMessage = string.Format(CultureInfo.CurrentCulture, Messages.Message.TestAddressErrorCommunicationError, (int)exc.SocketErrorCode, host);
                }
            }

            Logger.TraceErr(MethodInfo.GetCurrentMethod().Name, errorMessage);
            return TestAddressResult.NotAController;
        }

        /// <summary>
        /// Returns the first TCP socket that connects to any of the server's resolved addresses.
        /// The caller owns the returned socket and must dispose it.
        /// </summary>
        private static Socket ConnectSocket(string server, int port)
        {
            var hostEntry = Dns.GetHostEntry(server);

            // Addresses are tried in DNS order. A failed Connect closes its socket and the next
            // address is tried; the last failure is thrown when none connects.
            SocketException lastFailure = null;
            foreach (IPAddress address in hostEntry.AddressList)
            {
                var endPoint = new IPEndPoint(address, port);
                var tempSocket =
                    new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                try
                {
                    tempSocket.Connect(endPoint);
                }
                catch (SocketException ex)
                {
                    tempSocket.Close();
                    lastFailure = ex;
                    continue;
                }

                if (tempSocket.Connected)
                {
                    return tempSocket;
                }
            }

            if (lastFailure != null)
            {
                // The exception from the last address tried is thrown, so earlier failures are
                // only visible through their closed sockets.
                throw lastFailure;
            }
            return null;
        }

        /// <summary>
        /// For example, Delimit on "a, b" with "|" gives "a||b": the comma and the space each cause
        /// a split, leaving an empty piece between them.
        /// </summary>
        private static string ParseString(string stringToParse, ParseAction action, string delimiter)
        {
            char[] delimiters = new char[] { ' ', ',', ';', '\t', ':' };
            char[] trimmers = new char[] { ' ', '{', '}', '"', '\t', '\'', '(', ')', '.' };
            string parsedString = null;
            int i;

            switch (action)
            {
                case ParseAction.Trim:
                    {
                        parsedString = stringToParse.Trim(trimmers);
                        break;
                    }

                case ParseAction.Delimit:
                    {
                        string[] parts = stringToParse.Split(delimiters);
                        // After the loop i equals parts.Length - 1. Split always returns at least
                        // one element, even for an empty string, so the last piece is appended
                        // without a trailing delimiter.
                        for (i = 0; i < parts.Length - 1; i++)
                        {
                            parsedString = parsedString + parts[i] + delimiter;
                        }
                        parsedString = parsedString + parts[i];
                        break;
                    }

                default:
                    {
                        // An unknown action leaves parsedString null, and null is returned.
                        Logger.TraceErr(MethodInfo.GetCurrentMethod().Name, "ParseString: Unknown Action.");
                        break;
                    }

            }

            return parsedString;
        }
    }
}

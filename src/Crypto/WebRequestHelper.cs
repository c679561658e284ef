/*
 * Sends HTTP GET or POST requests and turns responses and WebExceptions into a status code plus a
 * message. Each SendWebRequest overload uses GET when dataLength is zero or less, and otherwise
 * POST with the first dataLength bytes of data. The response body goes to a stream, a SecureString
 * or a string. Failures go through HandleWebException, which rethrows trust failures and otherwise
 * returns the HTTP status with a message built from the error body. It returns -1 when no response
 * arrived. SecureStringExtensions copies a SecureString's contents out through an unmanaged buffer
 * that is zeroed when freed.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using Obrotro.LTSRAssistant.Utilities;
using System.Reflection;
using System.Security;
using Obrotro.LTSRAssistant.Messages;

namespace Obrotro.LTSRAssistant.Crypto
{
    public static class SecureStringExtensions
    {
        /// <summary>
        /// The unmanaged UTF-16 copy is zeroed and freed in the finally block whether or not the
        /// copy into output succeeds.
        /// </summary>
        public static void Unpack(this SecureString secureString, out String output)
        {
            var valuePtr = System.Runtime.InteropServices.Marshal.SecureStringToCoTaskMemUnicode(secureString);
            if (valuePtr == IntPtr.Zero)
            {
                throw new ArgumentNullException("buf");
            }
            try
            {
                output = System.Runtime.InteropServices.Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeCoTaskMemUnicode(valuePtr);
                valuePtr = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Copies exactly length characters from the unmanaged copy, so length must not exceed
        /// secureString.Length; for example, length 8 yields an 8-element array.
        /// </summary>
        public static void Unpack(this SecureString secureString, out char[] output, int length)
        {
            var valuePtr = System.Runtime.InteropServices.Marshal.SecureStringToCoTaskMemUnicode(secureString);
            if (valuePtr == IntPtr.Zero)
            {
                throw new ArgumentNullException("buf");
            }
            try
            {
                output = new char[length];
                System.Runtime.InteropServices.Marshal.Copy(valuePtr, output, 0, length);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeCoTaskMemUnicode(valuePtr);
                valuePtr = IntPtr.Zero;
            }
        }
    }

    public class WebRequestHelper
    {
        /// <summary>
        /// HTTP 200, for callers comparing the returned status codes.
        /// </summary>
        public const Int32 SUCCESS = 200;

        private const SecurityProtocolType Tls13Protocol = (SecurityProtocolType)12288;

        public static Int32 SendWebRequest(
            HttpWebRequest request, 
            Byte[] data, 
            Int32 dataLength, 
            Stream responseStream, 
            out String errorMsg)
        {
            errorMsg = string.Empty;

            // The body is written before the try block, so a WebException from GetRequestStream or
            // Write reaches the caller instead of HandleWebException.
            if (0 >= dataLength)
            {
                request.Method = "GET";
            }
            else
            {
                request.Method = "POST";
                request.ContentLength = dataLength;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, dataLength);
                }
            }

            try
            {
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    // Copies the body into the caller's stream with a 4 KB buffer size. On errors,
                    // nothing is written to responseStream and the error text goes to errorMsg.
                    CommonUtils.CopyStream(response.GetResponseStream(), responseStream, 4 * 1024);
                    return (Int32)response.StatusCode;
                }
            }
            catch (WebException exception)
            {
                return HandleWebException(exception, request, out errorMsg);
            }
        }

        public static Int32 SendWebRequest(
            HttpWebRequest request,
            Byte[] data,
            Int32 dataLength,
            out SecureString responseMsg,
            out String errorMsg)
        {
            errorMsg = null;
            responseMsg = null;
            try
            {
                if (0 >= dataLength)
                {
                    request.Method = "GET";
                }
                else
                {
                    request.Method = "POST";
                    request.ContentLength = dataLength;
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, dataLength);
                    }
                }

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    using (var responseReader = new StreamReader(response.GetResponseStream()))
                    {
                        // The body is read into an ordinary string first, then appended to the
                        // SecureString one character at a time.
                        responseMsg = new SecureString();
                        var responseString = responseReader.ReadToEnd();
                        for (int i = 0; i < responseString.Length; i++)
                        {
                            char c = responseString[i];
                            responseMsg.AppendChar(c);
                        }

                        return (Int32)response.StatusCode;
                    }
                }
            }
            catch (WebException exception)
            {
                // The retry applies only when the configured protocol is Tls13Protocol or Tls12
                // alone and the inner exception is a Win32Exception.
                if (CryptoConfiguration.ProtocolType == Tls13Protocol ||
                    CryptoConfiguration.ProtocolType == SecurityProtocolType.Tls12)
                {
                    if (exception.InnerException != null && exception.InnerException.GetType() == typeof(System.ComponentModel.Win32Exception))
                    {
                        Logger.TraceErrNoSrc("Fail over to Tls1.2 or Tls1.1 in case the current CLR supports Tls1.2 or Tls1.3 but it is disabled in registry or not supported by OS.");
                        // Changes the process-wide ServicePointManager setting, which affects
                        // every later request. The new value is also recorded, so the check above
                        // no longer matches and the recursive call retries at most once.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
                        CryptoConfiguration.ProtocolType = ServicePointManager.SecurityProtocol;
                        // A submitted request can't be sent again, so the retry sends a new one.
                        var retryRequest = (HttpWebRequest)WebRequest.Create(request.RequestUri);
                        // Only the URI and ContentType carry over to the new request; other
                        // settings of the original request are not copied.
                        retryRequest.ContentType = request.ContentType;
                        return SendWebRequest(retryRequest, data, dataLength, out responseMsg, out errorMsg);
                    }
                }
                return HandleWebException(exception, request, out errorMsg);
            }
        }

        public static Int32 SendWebRequest(
            HttpWebRequest request,
            Byte[] data,
            Int32 dataLength,
            out String responseMsg)
        {
            // Synchronous form of BeginSendWebRequest and EndSendWebRequest. Errors from writing
            // the body or starting the request are handled here; errors from the response are
            // handled in EndSendWebRequest.
            IAsyncResult asyncResult = null;
            try
            {
                asyncResult = BeginSendWebRequest(request,
                                                  data,
                                                  dataLength,
                                                  null, null);
            }
            catch (WebException exception)
            {
                return HandleWebException(exception, request, out responseMsg);
            }

            // EndGetResponse blocks until the response arrives.
            return EndSendWebRequest(request,
                                     asyncResult,
                                     out responseMsg);
        }

        public static IAsyncResult BeginSendWebRequest(
            HttpWebRequest request,
            Byte[] data,
            Int32 dataLength,
            AsyncCallback asyncCallback,
            Object userState)
        {
            // The request body is written synchronously; only getting the response is
            // asynchronous.
            if (0 >= dataLength)
            {
                request.Method = "GET";
            }
            else
            {
                request.Method = "POST";
                request.ContentLength = dataLength;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, dataLength);
                }
            }

            // Callers must pass the returned IAsyncResult, together with the same request, to
            // EndSendWebRequest.
            return request.BeginGetResponse(asyncCallback, userState);
        }

        public static Int32 EndSendWebRequest(
            HttpWebRequest request,
            IAsyncResult asyncResult,
            out String responseMsg)
        {
            responseMsg = string.Empty;

            try
            {
                using (var response = request.EndGetResponse(asyncResult) as HttpWebResponse)
                {
                    using (var responseReader = new StreamReader(response.GetResponseStream()))
                    {
                        responseMsg = responseReader.ReadToEnd();
                        return (Int32)response.StatusCode;
                    }
                }
            }
            catch (WebException exception)
            {
                return HandleWebException(exception, request, out responseMsg);
            }
        }

        /// <summary>
        /// Maps a WebException to a status code and message. A 400 reply with a short JSON body
        /// returns 400 with that body. A 500 reply whose body contains &lt;html returns 500 with
        /// exception.Message. A failure with no response returns -1.
        /// </summary>
        static private Int32 HandleWebException( 
            WebException exception,
            HttpWebRequest request,
            out String responseMsg)
        {
            responseMsg = string.Empty;

            if (exception.Status == WebExceptionStatus.TrustFailure)
            {
                // Trust failures are not turned into a code; they are rethrown with the scheme,
                // host and port so that callers see a certificate problem.
                throw new WebException(String.Format(Message.Exception_WebRequestFailedDueToTrustFailure, request.RequestUri.Scheme.ToUpperInvariant(), request.RequestUri.Host, request.RequestUri.Port), exception);
            }
            Logger.TraceException(MethodBase.GetCurrentMethod().Name, exception);
            using (var response = exception.Response as HttpWebResponse)
            {
                if (response != null)
                {
                    using (var responseReader = new StreamReader(response.GetResponseStream()))
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            string errorResponse = string.Empty;
                            // Reads at most 80 characters, so errorResponse is never longer than
                            // that.
                            bool isErrorPage = CheckErrorPageInWebResponse(responseReader, 80, out errorResponse);
                            Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Web Response: {0}", errorResponse);
                            if (!isErrorPage &&
                                response.StatusCode == HttpStatusCode.BadRequest)
                            {
                                //Normal response for webrequest is 400 BadRequest,
                                //Reset it to responseMsg and return response code
                                responseMsg = errorResponse;
                            }
                            else if (isErrorPage)
                            {
                                responseMsg = exception.Message;
                            }
                            else
                            {
                                responseMsg = errorResponse;
                            }
                        }
                        else
                        {
                            responseMsg = responseReader.ReadToEnd();
                        }

                        // Ensures a non-empty message for every non-OK status; for example, an
                        // empty 404 body yields the formatted message with the URI and 404.
                        if (response.StatusCode != HttpStatusCode.OK &&
                            0 == responseMsg.Length)
                        {
                            responseMsg =
                                string.Format(
                                    Message.Exception_HttpWebRequestFailedWithStatusCode,
                                    request.RequestUri,
                                    (Int32)response.StatusCode);
                        }

                        return (Int32)response.StatusCode;
                    }
                }
                else
                {
                    // With no HTTP response at all, such as on a name-resolution failure, the
                    // exception text is returned with -1.
                    responseMsg = exception.Message;
                    return -1;
                }
            } 
        }

        /// <summary>
        /// Reads up to count characters. A body that fills the buffer with more still unread counts
        /// as an error page without further checks. A shorter body counts as one only if its
        /// lower-cased text contains &lt;html. With count 80, a 120-character body returns its
        /// first 80 characters and true, and a 30-character JSON body returns all 30 characters and
        /// false.
        /// </summary>
        private static Boolean CheckErrorPageInWebResponse(StreamReader reader, int count, out string response)
        {
            //Check if the response is error web page
            char[] buf = new char[count];
            int length = reader.Read(buf, 0, buf.Length);
            bool isErrorPage = false;
            if ((length == buf.Length) &&
                (reader.Peek() != -1))
            {
                isErrorPage = true;
                response = new string(buf, 0, length);
            }
            else
            {
                var sb = new StringBuilder(length);
                for (int i = 0; i < length; ++i)
                {
                    sb.Append(Char.ToLowerInvariant(buf[i]));
                }
                // response keeps the original casing; only the search copy is lower-cased.
                response = new string(buf, 0, length);
                if (sb.ToString().Contains("<html"))
                {
                    isErrorPage = true;
                }
            }
            return isErrorPage;
        }
    }
}

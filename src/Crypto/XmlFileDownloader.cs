/*
 * Every overload ends in one of two Uri-based methods that build an HttpWebRequest marked as
 * text/xml and pass it to WebRequestHelper.SendWebRequest. One path copies the response into a
 * caller-supplied stream and reports error text; the other returns an int and the body as a
 * string. String URLs are parsed into a Uri first.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;

namespace Obrotro.LTSRAssistant.Crypto
{
    /// <summary>
    /// Downloads an XML file from the specified URL.
    /// </summary>
    public class XmlFileDownloader
    {
        [SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "0#")]
        public static void DownloadFile(System.Uri uri, Stream stream, out string errorMsg)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.ContentType = "text/xml";

            WebRequestHelper.SendWebRequest(request, null, 0, stream, out errorMsg);
        }

        public static void DownloadFile(string urlString, Stream stream, out string errorMsg)
        {
            // A malformed string makes the Uri constructor throw before any request is sent.
            DownloadFile(new System.Uri(urlString), stream, out errorMsg);
        }

        public static void DownloadFile(string urlString, string downloadFileName, out string errorMsg)
        {            
            // FileMode.Create creates or truncates the file before the request is sent, and the
            // using block closes it even if the download throws.
            using (var fileStream = new FileStream(downloadFileName, FileMode.Create))
            {
                DownloadFile(urlString, fileStream, out errorMsg);
            }
        }

        public static int DownloadFile(string urlString, out string contents)
        {
            return DownloadFile(new System.Uri(urlString), out contents);
        }

        [SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "0#")]
        public static int DownloadFile(System.Uri url, out string contents)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "text/xml";

            return WebRequestHelper.SendWebRequest(request, null, 0, out contents);
        }
    }
}

// Stand-in for the client of the maker's rules download service (CommonLib.ToolsConifgService),
// which can't be had here. GetTextConfig fetches <base>/<ToolName>/<path>, where <base> is the
// appSettings value "ToolsConfigServiceUrl": a file: or http: URL, or a folder relative to the
// program's own folder. The repository's stubs/toolsconfig/ holds the files it serves.
using System;
using Obrotro.LTSRAssistant.Stubs;
using System.Net;
using System.Text;

namespace CommonLib.ToolsConifgService
{
    public class ToolsConifgResult
    {
        public bool Success { get; set; }
        public string Url { get; set; }
        public string ErrorString { get; set; }
        public string StringContent { get; set; }
    }

    public static class ToolsConfigServiceProxy
    {
        public static string ToolName { get; set; }

        /// <param name="path">The document's path below the tool's folder.</param>
        /// <param name="options">Not used by this stand-in.</param>
        public static ToolsConifgResult GetTextConfig(string path, object options = null)
        {
            ToolsConifgResult result = new ToolsConifgResult();
            try
            {
                string baseUrl = StandInSettings.Get("ToolsConfigServiceUrl") ?? string.Empty;
                Uri root = new Uri(new Uri(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/"), baseUrl.TrimEnd('/') + "/");
                Uri url = new Uri(root, ToolName + "/" + path);
                result.Url = url.AbsoluteUri;
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    result.StringContent = client.DownloadString(url);
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorString = ex.Message;
            }
            return result;
        }
    }
}

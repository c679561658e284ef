// Stands in for the support upload service (CIS upload) that CISIntegration/CISUploader.cs talks to: plain http on loopback,
// JSON POSTs, the token chain create_identity -> create_grant -> create_upload -> bundle -> upload_chunk. Each received
// bundle is written to <dir>/<bundle id>.zip so it can be compared with the package that was uploaded.
// Start:  mono UploadService.exe --port 8765 --user alice --password secret --dir /tmp/uploads
// It prints one line when listening and runs until it is killed (Ctrl+C, or kill <pid>); it does not read stdin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Obrotro.LTSRAssistant.Stubs.UploadService
{
    /// <summary>
    /// The upload service: checks the credentials and tokens, issues the next token, and assembles the chunks of a bundle.
    /// </summary>
    public class UploadServer
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length && args[i].StartsWith("--", StringComparison.Ordinal); i += 2)
            {
                options[args[i].Substring(2)] = args[i + 1];
            }

            int port;
            if (options.Count * 2 != args.Length || options.Count != 4 || !options.ContainsKey("port") || !int.TryParse(options["port"], out port)
                || !options.ContainsKey("user") || !options.ContainsKey("password") || !options.ContainsKey("dir"))
            {
                Console.Error.WriteLine("Usage: UploadService.exe --port <port> --user <name> --password <password> --dir <folder for bundles>");
                return 2;
            }

            var server = new UploadServer(port, options["user"], options["password"], options["dir"]);
            server.Start();
            Console.WriteLine("UploadService listening on {0} (bundles in {1})", server.Prefix, server.Directory);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private readonly HttpListener mListener = new HttpListener();
        private readonly string mUser;
        private readonly string mPassword;
        private readonly object mLock = new object();
        private readonly HashSet<string> mTokens = new HashSet<string>();   // "kind:token"
        private readonly Dictionary<string, Bundle> mBundles = new Dictionary<string, Bundle>();

        private class Bundle
        {
            public string Token, Path;
            public long Size;
            public readonly SortedDictionary<long, long> Ranges = new SortedDictionary<long, long>();   // offset -> end
        }

        /// <summary>A failed request: its http status and the "reason" of its JSON reply.</summary>
        private class Failure : Exception
        {
            public readonly int Status;
            public readonly string Field;

            public Failure(int status, string reason, string field = null) : base(reason)
            {
                Status = status;
                Field = field;
            }
        }

        public UploadServer(int port, string user, string password, string directory)
        {
            mUser = user;
            mPassword = password;
            Directory = System.IO.Path.GetFullPath(directory);
            Prefix = "http://localhost:" + port + "/";
        }

        /// <summary>The address the service listens on, e.g. http://localhost:8765/ (http://127.0.0.1:8765/ works too).</summary>
        public string Prefix { get; private set; }

        /// <summary>The folder that receives the bundles.</summary>
        public string Directory { get; private set; }

        public void Start()
        {
            System.IO.Directory.CreateDirectory(Directory);
            mListener.Prefixes.Add(Prefix);
            mListener.Prefixes.Add(Prefix.Replace("localhost", "127.0.0.1"));
            mListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Close();
        }

        private void Listen()
        {
            while (mListener.IsListening)
            {
                try
                {
                    HttpListenerContext context = mListener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Handle(context));
                }
                catch (Exception)
                {
                    return;   // stopped
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var reply = new Dictionary<string, object>();
            try
            {
                reply = Dispatch(context.Request);
            }
            catch (Failure f)
            {
                context.Response.StatusCode = f.Status;
                reply["reason"] = f.Message;
                if (f.Field != null)
                {
                    reply[f.Field] = "missing or empty";
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, context.Request.Url, ex);
                context.Response.StatusCode = 500;
                reply["reason"] = "internal_error";
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("reply to {0} failed: {1}", context.Request.Url, ex.Message);
            }
        }

        private Dictionary<string, object> Dispatch(HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST")
            {
                throw new Failure(405, "method_not_allowed");
            }

            Dictionary<string, object> json = null;
            try
            {
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(body) as Dictionary<string, object>;
            }
            catch (ArgumentException)
            {
            }
            if (json == null)
            {
                throw new Failure(400, "invalid_json");
            }

            switch (request.Url.AbsolutePath)
            {
                case "/auth/api/create_identity/":
                    if (Text(json, "username") != mUser || Text(json, "password") != mPassword)
                    {
                        throw new Failure(403, "invalid_credentials");
                    }
                    return NewToken("identity", "token");

                case "/feeds/api/create_grant/":
                    CheckToken("identity", Text(json, "identity_token"));
                    Number(json, "expiration");
                    Number(json, "max_expiration");
                    return NewToken("grant", "token");

                case "/feeds/api/create_upload/":
                    CheckToken("grant", Text(json, "grant_token"));
                    Text(json, "product_key");
                    Number(json, "expiration");
                    return NewToken("upload", "token");

                case "/feeds/api/bundle/":
                    return CreateBundle(request.QueryString, UploadToken(request));

                case "/feeds/api/upload_chunk/":
                    return UploadChunk(json, UploadToken(request));

                default:
                    throw new Failure(404, "not_found");
            }
        }

        private Dictionary<string, object> CreateBundle(System.Collections.Specialized.NameValueCollection query, string uploadToken)
        {
            long size;
            if (!long.TryParse(query["size"], out size) || size < 0)
            {
                throw new Failure(400, "bad_value");
            }

            Dictionary<string, object> reply = NewToken("bundle", "id");
            string id = (string)reply["id"];
            var bundle = new Bundle { Token = uploadToken, Size = size, Path = System.IO.Path.Combine(Directory, id + ".zip") };
            File.WriteAllBytes(bundle.Path, new byte[0]);
            lock (mLock)
            {
                mBundles.Add(id, bundle);
            }

            Console.WriteLine("bundle {0}: {1} bytes, sr '{2}', desc '{3}'", id, size, query["sr"], query["desc"]);
            return reply;
        }

        private Dictionary<string, object> UploadChunk(Dictionary<string, object> json, string uploadToken)
        {
            string id = Text(json, "id");
            long offset = Number(json, "offset");
            long size = Number(json, "size");
            string md5 = Text(json, "md5");
            byte[] data;
            try
            {
                data = Convert.FromBase64String(Text(json, "data", true));
            }
            catch (FormatException)
            {
                throw new Failure(400, "bad_value");
            }

            Bundle bundle;
            lock (mLock)
            {
                mBundles.TryGetValue(id, out bundle);
            }
            if (bundle == null || data.Length != size || offset < 0 || offset + size > bundle.Size)
            {
                throw new Failure(400, "bad_value");
            }
            if (bundle.Token != uploadToken)
            {
                throw new Failure(403, "invalid_token");
            }
            using (MD5 hash = MD5.Create())
            {
                if (!string.Equals(BitConverter.ToString(hash.ComputeHash(data)).Replace("-", ""), md5, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Failure(400, "md5_mismatch");
                }
            }

            // Chunks come in parallel and in any order: each is written at its offset, and the bundle is complete
            // once the received ranges cover [0, Size) without a gap.
            long covered = 0;
            lock (bundle)
            {
                using (var file = new FileStream(bundle.Path, FileMode.Open, FileAccess.Write, FileShare.Read))
                {
                    file.Seek(offset, SeekOrigin.Begin);
                    file.Write(data, 0, data.Length);
                }

                long end;
                if (!bundle.Ranges.TryGetValue(offset, out end) || end < offset + size)
                {
                    bundle.Ranges[offset] = offset + size;
                }
                foreach (var range in bundle.Ranges)
                {
                    if (range.Key > covered)
                    {
                        break;
                    }
                    covered = Math.Max(covered, range.Value);
                }
            }

            bool complete = covered >= bundle.Size;
            if (complete)
            {
                Console.WriteLine("bundle {0}: complete, {1}", id, bundle.Path);
            }
            return new Dictionary<string, object> { { "status", complete ? "COMPLETE" : "RECEIVED" } };
        }

        /// <summary>Issues a random token (or bundle id) of the given kind, as the reply { field: token }.</summary>
        private Dictionary<string, object> NewToken(string kind, string field)
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            string token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            lock (mLock)
            {
                mTokens.Add(kind + ":" + token);
            }
            return new Dictionary<string, object> { { field, token } };
        }

        private void CheckToken(string kind, string token)
        {
            lock (mLock)
            {
                if (!mTokens.Contains(kind + ":" + token))
                {
                    throw new Failure(403, "invalid_token");
                }
            }
        }

        /// <summary>The upload token of the "Authorization: BT &lt;token&gt;" header, checked.</summary>
        private string UploadToken(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? string.Empty;
            string token = header.StartsWith("BT ", StringComparison.Ordinal) ? header.Substring(3) : string.Empty;
            CheckToken("upload", token);
            return token;
        }

        private static string Text(Dictionary<string, object> json, string field, bool mayBeEmpty = false)
        {
            object value;
            json.TryGetValue(field, out value);
            string text = value as string;
            if (text == null || (text.Length == 0 && !mayBeEmpty))
            {
                throw new Failure(400, "missing_field", field);
            }
            return text;
        }

        private static long Number(Dictionary<string, object> json, string field)
        {
            object value;
            json.TryGetValue(field, out value);
            if (value == null)
            {
                throw new Failure(400, "missing_field", field);
            }
            if (!(value is int || value is long))   // the serializer gives int or long for whole numbers
            {
                throw new Failure(400, "bad_value");
            }
            return Convert.ToInt64(value);
        }
    }
}

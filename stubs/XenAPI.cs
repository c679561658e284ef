// Stand-in for the XenServer management API client (namespace XenAPI), which is not here. Only the
// members src/ uses. A session talks to no server: it answers for the XenServer hosts of the stand-in
// site file (see StandInSite.cs), checking their user name and password.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Obrotro.LTSRAssistant.Stubs;

namespace XenAPI
{
    /// <summary>A session with a XenServer host, "https://address".</summary>
    public class Session
    {
        private readonly string mAddress;
        private XElement mHost;
        private string mHostRef;

        public Session(string url)
        {
            mAddress = new Uri(url).Host;
        }

        /// <summary>
        /// Logs in. The password is compared here and not kept: the caller zeroes the string afterwards.
        /// </summary>
        public void login_with_password(string username, string password)
        {
            XElement host = StandInSite.LoadSite().Elements("xenServer")
                .FirstOrDefault(x => string.Equals((string)x.Attribute("address"), mAddress, StringComparison.OrdinalIgnoreCase));
            if (host == null)
            {
                throw new WebException(string.Format("The remote name could not be resolved: '{0}'", mAddress), WebExceptionStatus.NameResolutionFailure);
            }
            if (username != (string)host.Attribute("username") || password != (string)host.Attribute("password"))
            {
                throw new Failure("SESSION_AUTHENTICATION_FAILED", username, "Authentication failure");
            }
            mHost = host;
            mHostRef = "OpaqueRef:" + Guid.NewGuid();
        }

        public void logout()
        {
            mHost = null;
            mHostRef = null;
        }

        internal XElement GetHost(string opaqueRef)
        {
            if (mHost == null)
            {
                throw new Failure("SESSION_INVALID", mAddress);
            }
            if (opaqueRef != null && opaqueRef != mHostRef)
            {
                throw new Failure("HANDLE_INVALID", "host", opaqueRef);
            }
            return mHost;
        }

        internal string HostRef
        {
            get { return mHostRef; }
        }
    }

    /// <summary>A reference to a server object.</summary>
    public class XenRef<T>
    {
        public XenRef(string opaqueRef)
        {
            opaque_ref = opaqueRef;
        }

        public string opaque_ref { get; private set; }
    }

    /// <summary>A XenServer host record.</summary>
    public class Host
    {
        public string address { get; set; }

        public string hostname { get; set; }

        public Dictionary<string, string> software_version { get; set; }

        /// <summary>The hosts of the pool; a host of the site file is a pool of one.</summary>
        public static List<XenRef<Host>> get_all(Session session)
        {
            session.GetHost(null);
            return new List<XenRef<Host>> { new XenRef<Host>(session.HostRef) };
        }

        public static Host get_record(Session session, string host)
        {
            XElement record = session.GetHost(host);
            XElement versions = record.Element("software_version") ?? new XElement("software_version");
            return new Host
            {
                address = (string)record.Attribute("address"),
                hostname = (string)record.Attribute("hostname"),
                software_version = versions.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value),
            };
        }
    }

    /// <summary>An error the server returns, e.g. SESSION_AUTHENTICATION_FAILED.</summary>
    internal class Failure : Exception
    {
        private static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>
        {
            { "SESSION_AUTHENTICATION_FAILED", "The credentials given by the user are incorrect, so access has been denied, and you have not been issued a session handle." },
            { "SESSION_INVALID", "You gave an invalid session reference. It may have been invalidated by a server restart, or timed out. Get a new session handle, using one of the session.login_ calls." },
            { "HANDLE_INVALID", "You gave an invalid object reference. The object may have recently been deleted." },
        };

        public Failure(params string[] errorDescription)
            : base(errorDescription[0] + ": " + Descriptions[errorDescription[0]])
        {
            ErrorDescription = errorDescription.ToList();
        }

        public List<string> ErrorDescription { get; private set; }
    }
}

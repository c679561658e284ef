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
                throw new Failure("SESSION_AUTHENTICATION_FAILED", "wrong user name or password for " + username + ".");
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
                throw new Failure("SESSION_INVALID", "no session is logged in to " + mAddress + ".");
            }
            if (opaqueRef != null && opaqueRef != mHostRef)
            {
                throw new Failure("HANDLE_INVALID", "no host " + opaqueRef + ".");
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

    /// <summary>An error the server returns, e.g. SESSION_AUTHENTICATION_FAILED, with its code first.</summary>
    internal class Failure : Exception
    {
        public Failure(string code, string message)
            : base(code + ": " + message)
        {
        }
    }
}

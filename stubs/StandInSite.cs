// Stand-in for the remote side of PowerShell: a site's Delivery Controllers (Broker SDK cmdlets) and
// the Windows machines reached by Invoke-Command (WinRM). It answers, from the site file named by the
// appSettings key "StandInSiteFile", the pipelines the project sends; it runs no PowerShell.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using System.Text;
using System.Xml.Linq;

namespace Obrotro.LTSRAssistant.Stubs
{
    /// <summary>One command of a pipeline (or one script) with its parameters.</summary>
    internal sealed class StandInCommand
    {
        /// <summary>The value of a switch given by name only.</summary>
        public static readonly object SwitchPresent = true;

        private readonly List<KeyValuePair<string, object>> mParameters = new List<KeyValuePair<string, object>>();

        public StandInCommand(string text, bool isScript)
        {
            Text = text;
            IsScript = isScript;
            Positional = new List<object>();
        }

        /// <summary>The command name, or the script text.</summary>
        public string Text { get; private set; }

        public bool IsScript { get; private set; }

        /// <summary>Values given without a parameter name (only from script text).</summary>
        public List<object> Positional { get; private set; }

        /// <summary>As PowerShell does, a leading '-' and a trailing ':' are not part of the name.</summary>
        public void AddParameter(string name, object value)
        {
            // A name written together with its value, as in -Name:value, keeps 'Name:value' as its
            // name here, whereas PowerShell binds value to Name.
            mParameters.Add(new KeyValuePair<string, object>(name.TrimStart('-').TrimEnd(':'), value));
        }

        public object Get(string name)
        {
            // Names must match in full, ignoring case, and the first of a repeated name wins;
            // PowerShell also takes an unambiguous prefix such as -Max and rejects a parameter
            // given twice.
            return mParameters.Where(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Value).FirstOrDefault();
        }

        /// <summary>Splits a one-line script like "Get-X -A 'v' | Select A, B" into its commands.</summary>
        public static List<StandInCommand> ParseScript(string script)
        {
            var commands = new List<StandInCommand>();
            var tokens = new List<string>();
            var quoted = new List<bool>();
            int i = 0;
            while (i <= script.Length)
            {
                char c = i < script.Length ? script[i] : '|';
                // Only single-quoted strings, with '' for a quote, are read as strings; unlike
                // PowerShell, double quotes, variables, braces, parentheses and # comments mean
                // nothing here, so a '|' or ';' inside them still ends a command.
                if (c == '|' || c == ';' || c == '\n')
                {
                    if (tokens.Count > 0)
                    {
                        commands.Add(FromTokens(tokens, quoted));
                    }
                    tokens.Clear();
                    quoted.Clear();
                    i++;
                }
                else if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == ',')
                {
                    tokens.Add(",");
                    quoted.Add(false);
                    i++;
                }
                else if (c == '\'')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (i < script.Length && !(script[i] == '\'' && (i + 1 >= script.Length || script[i + 1] != '\'')))
                    {
                        sb.Append(script[i]);
                        i += script[i] == '\'' ? 2 : 1;
                    }
                    i++;
                    tokens.Add(sb.ToString());
                    quoted.Add(true);
                }
                else
                {
                    int start = i;
                    while (i < script.Length && !char.IsWhiteSpace(script[i]) && "|;,'\n".IndexOf(script[i]) < 0)
                    {
                        i++;
                    }
                    tokens.Add(script.Substring(start, i - start));
                    quoted.Add(false);
                }
            }
            return commands;
        }

        private static StandInCommand FromTokens(List<string> tokens, List<bool> quoted)
        {
            var command = new StandInCommand(tokens[0], false);
            string name = null;
            var values = new List<object>();
            Action flush = () =>
            {
                object value = values.Count == 0 ? SwitchPresent : values.Count == 1 ? values[0] : values.ToArray();
                if (name != null)
                {
                    command.AddParameter(name, value);
                }
                else if (values.Count > 0)
                {
                    command.Positional.Add(value);
                }
                name = null;
                values = new List<object>();
            };
            for (int t = 1; t < tokens.Count; t++)
            {
                // Any unquoted token of two or more characters starting with '-' becomes a
                // parameter name, so -5 is taken as a name, where PowerShell reads it as a
                // negative number.
                bool isName = !quoted[t] && tokens[t].StartsWith("-") && tokens[t].Length > 1;
                bool continuesList = t > 1 && tokens[t - 1] == ",";
                if (tokens[t] == "," && !quoted[t])
                {
                    continue;
                }
                if (isName || (values.Count > 0 && !continuesList))
                {
                    flush();
                }
                if (isName)
                {
                    name = tokens[t];
                }
                else
                {
                    values.Add(tokens[t]);
                }
            }
            flush();
            return command;
        }
    }

    /// <summary>Runs a pipeline against the site file.</summary>
    internal static class StandInSite
    {
        /// <summary>The module that brings the Get-Broker* cmdlets.</summary>
        public const string BrokerModule = "Obrotro.Broker.Admin.V2";

        /// <summary>A line of LTSRComponentScanner.ps1 that tells it apart.</summary>
        public const string ComponentScannerMarker = "function Get-LTSRComponent";

        /// <summary>A line of RemoteScanSOMMPServer.ps1 that tells it apart.</summary>
        public const string ManagementPackScannerMarker = "function Get-ManagementPackVersion";

        /// <summary>Names of the five management-pack versions, with the site file's attribute for each.</summary>
        private static readonly string[][] ManagementPacks =
        {
            new[] { "SCOMMPXSVersion", "xs" }, new[] { "SCOMMPSTVersion", "st" }, new[] { "SCOMMPLSVersion", "ls" },
            new[] { "SCOMMPXAXDVersion", "xaxd" }, new[] { "SCOMMPPVSVersion", "pvs" },
        };

        public static void Run(List<StandInCommand> commands, string[] modules, IOutputSink output, PSDataCollection<ErrorRecord> errors)
        {
            var pipeline = new List<StandInCommand>();
            foreach (StandInCommand command in commands)
            {
                if (command.IsScript)
                {
                    pipeline.AddRange(StandInCommand.ParseScript(command.Text));
                }
                else
                {
                    pipeline.Add(command);
                }
            }

            XElement site = LoadSite();
            bool brokerLoaded = modules.Contains(BrokerModule, StringComparer.OrdinalIgnoreCase)
                && site.Elements("module").Any(m => string.Equals((string)m.Attribute("name"), BrokerModule, StringComparison.OrdinalIgnoreCase));

            List<PSObject> objects = new List<PSObject>();
            foreach (StandInCommand command in pipeline)
            {
                string name = command.Text;
                if (name.StartsWith("Get-Broker", StringComparison.OrdinalIgnoreCase) && !brokerLoaded)
                {
                    throw new CommandNotFoundException(name);
                }
                switch (name.ToLowerInvariant())
                {
                    case "invoke-command": objects = InvokeCommand(site, command, errors); break;
                    case "get-brokersite": objects = GetBrokerSite(site, command, errors); break;
                    case "get-brokercontroller": objects = GetBrokerController(site, command, errors); break;
                    case "get-brokermachine": objects = GetBrokerMachine(site, command, errors); break;
                    case "select":
                    case "select-object": objects = SelectObject(objects, command, errors); break;
                    // Only these cmdlets are known; built-ins such as Where-Object or Sort-Object,
                    // which PowerShell would run, throw CommandNotFoundException here.
                    default: throw new CommandNotFoundException(name);
                }
            }
            // Objects reach the output only after the whole pipeline has run, whereas PowerShell
            // passes each object on as it is written.
            foreach (PSObject item in objects)
            {
                output.Add(item);
            }
        }

        /// <summary>Reads the site file, with {MACHINE} replaced by this machine's name.</summary>
        public static XElement LoadSite()
        {
            string path = StandInSettings.Get("StandInSiteFile");
            if (string.IsNullOrEmpty(path))
            {
                throw new ConfigurationErrorsException("The appSettings key 'StandInSiteFile' (the stand-in site file) is not set.");
            }
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            string text = File.ReadAllText(path).Replace("{MACHINE}", Environment.MachineName);
            return XDocument.Parse(text).Root;
        }

        /// <summary>
        /// The site's host of that name: its full name, its first label, or one of its addresses,
        /// ignoring case, as name resolution in a domain would.
        /// </summary>
        public static XElement FindHost(XElement site, string name)
        {
            return site.Elements("host").FirstOrDefault(h =>
            {
                string hostName = (string)h.Attribute("name");
                return string.Equals(hostName, name, StringComparison.OrdinalIgnoreCase)
                    || (name.IndexOf('.') < 0 && string.Equals(hostName.Split('.')[0], name, StringComparison.OrdinalIgnoreCase))
                    || Addresses(h).Contains(name);
            });
        }

        private static string[] Addresses(XElement host)
        {
            return ((string)host.Attribute("ip") ?? string.Empty).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The controller answering at "host:port" (port 80 when none is given), or null.</summary>
        private static XElement FindController(XElement site, string adminAddress)
        {
            string address = adminAddress ?? string.Empty;
            int colon = address.LastIndexOf(':');
            string hostName = colon < 0 ? address : address.Substring(0, colon);
            string port = colon < 0 ? "80" : address.Substring(colon + 1);
            XElement host = hostName.Length == 0 ? null : FindHost(site, hostName);
            XElement controller = host == null ? null : host.Element("controller");
            return controller != null && (string)controller.Attribute("sdkPort") == port ? controller : null;
        }

        /// <summary>The error the Broker SDK gives when no controller answers at the address.</summary>
        private static bool CheckAdminAddress(XElement site, StandInCommand command, PSDataCollection<ErrorRecord> errors)
        {
            string address = (string)command.Get("AdminAddress");
            if (FindController(site, address) != null)
            {
                return true;
            }
            var exception = new InvalidOperationException(string.Format(
                "Error communicating with the service: Unable to connect to the remote server at '{0}'.", address));
            errors.Add(new ErrorRecord(exception, "Obrotro.Broker.CouldNotContactService," + command.Text, ErrorCategory.ConnectionError, address));
            return false;
        }

        private static List<PSObject> GetBrokerSite(XElement site, StandInCommand command, PSDataCollection<ErrorRecord> errors)
        {
            var result = new List<PSObject>();
            if (CheckAdminAddress(site, command, errors))
            {
                result.Add(Bag("Name", (string)site.Attribute("name")));
            }
            return result;
        }

        private static List<PSObject> GetBrokerController(XElement site, StandInCommand command, PSDataCollection<ErrorRecord> errors)
        {
            var result = new List<PSObject>();
            if (CheckAdminAddress(site, command, errors))
            {
                foreach (XElement host in site.Elements("host").Where(h => h.Element("controller") != null))
                {
                    XElement controller = host.Element("controller");
                    // State is fixed at Active for every controller, where the real cmdlet reports
                    // each controller's own state.
                    result.Add(Bag(
                        "DNSName", (string)host.Attribute("name"),
                        "ControllerVersion", (string)controller.Attribute("version"),
                        "OSType", (string)controller.Attribute("osType"),
                        "OSVersion", (string)host.Attribute("osVersion"),
                        "State", "Active"));
                }
            }
            return result;
        }

        /// <summary>The site's machines, a page of -MaxRecordCount (default 250) after -Skip.</summary>
        private static List<PSObject> GetBrokerMachine(XElement site, StandInCommand command, PSDataCollection<ErrorRecord> errors)
        {
            var result = new List<PSObject>();
            if (CheckAdminAddress(site, command, errors))
            {
                int max = Convert.ToInt32(command.Get("MaxRecordCount") ?? 250);
                int skip = Convert.ToInt32(command.Get("Skip") ?? 0);
                foreach (XElement machine in site.Elements("machine").Skip(skip).Take(max))
                {
                    var item = new PSObject();
                    foreach (XAttribute attribute in machine.Attributes())
                    {
                        bool flag;
                        // Attribute values become bool when they parse as one and stay strings
                        // otherwise, so numbers and dates that the real cmdlet gives as typed
                        // values arrive here as text.
                        object value = bool.TryParse(attribute.Value, out flag) ? (object)flag : attribute.Value;
                        item.Properties.Add(new PSNoteProperty(attribute.Name.LocalName, value));
                    }
                    result.Add(item);
                }
            }
            return result;
        }

        private static List<PSObject> SelectObject(List<PSObject> input, StandInCommand command, PSDataCollection<ErrorRecord> errors)
        {
            var result = new List<PSObject>();
            string expand = (string)command.Get("ExpandProperty");
            object property = command.Get("Property") ?? command.Positional.FirstOrDefault();
            string[] names = property == null ? new string[0]
                : property is string ? new[] { (string)property }
                : ((IEnumerable)property).Cast<object>().Select(o => o.ToString()).ToArray();
            foreach (PSObject item in input)
            {
                // With -ExpandProperty, any -Property names are ignored, while PowerShell adds
                // those properties to each expanded object.
                if (expand != null)
                {
                    PSPropertyInfo info = item.Properties[expand];
                    if (info == null)
                    {
                        errors.Add(new ErrorRecord(new ArgumentException(string.Format("Property \"{0}\" cannot be found.", expand)),
                            "ExpandPropertyNotFound,Microsoft.PowerShell.Commands.SelectObjectCommand", ErrorCategory.InvalidArgument, item));
                    }
                    else if (info.Value is IEnumerable && !(info.Value is string))
                    {
                        result.AddRange(((IEnumerable)info.Value).Cast<object>().Select(v => new PSObject(v)));
                    }
                    else if (info.Value != null)
                    {
                        result.Add(new PSObject(info.Value));
                    }
                }
                else
                {
                    var selected = new PSObject();
                    foreach (string name in names)
                    {
                        PSPropertyInfo info = item.Properties[name];
                        selected.Properties.Add(new PSNoteProperty(name, info == null ? null : info.Value));
                    }
                    result.Add(selected);
                }
            }
            return result;
        }

        /// <summary>Invoke-Command -ComputerName with -ScriptBlock or -FilePath, answered by the host of the site file.</summary>
        private static List<PSObject> InvokeCommand(XElement site, StandInCommand command, PSDataCollection<ErrorRecord> errors)
        {
            object computers = command.Get("ComputerName");
            string[] computerNames = computers is string ? new[] { (string)computers }
                : ((IEnumerable)computers).Cast<object>().Select(o => o.ToString()).ToArray();
            string script;
            if (command.Get("ScriptBlock") != null)
            {
                script = command.Get("ScriptBlock").ToString();
            }
            else
            {
                string file = (string)command.Get("FilePath");
                if (!File.Exists(file))
                {
                    throw new RuntimeException(string.Format("Cannot find path '{0}' because it does not exist.", file),
                        "PathNotFound,Microsoft.PowerShell.Commands.InvokeCommandCommand", ErrorCategory.ObjectNotFound, file);
                }
                script = File.ReadAllText(file);
            }

            var result = new List<PSObject>();
            foreach (string computer in computerNames)
            {
                XElement host = FindHost(site, computer);
                if (host == null)
                {
                    string message = string.Format("Connecting to remote server {0} failed with the following error message : WinRM cannot process the request: the computer {0} is not on the network.", computer);
                    var record = new ErrorRecord(new PSRemotingTransportException(message), "NetworkPathNotFound,PSSessionStateBroken", ErrorCategory.OpenError, computer);
                    record.ErrorDetails = new ErrorDetails("[" + computer + "] " + message);
                    errors.Add(record);
                    continue;
                }
                foreach (PSObject item in RunOnHost(host, script, errors))
                {
                    // Only PSComputerName is added; PowerShell remoting also adds RunspaceId and
                    // PSShowComputerName and returns deserialized copies rather than live objects.
                    item.Properties.Add(new PSNoteProperty("PSComputerName", computer));
                    result.Add(item);
                }
            }
            return result;
        }

        /// <summary>What the script gives on that host: the port query, or one of the two scanner scripts.</summary>
        private static List<PSObject> RunOnHost(XElement host, string script, PSDataCollection<ErrorRecord> errors)
        {
            var result = new List<PSObject>();
            string hostName = (string)host.Attribute("name");
            int dot = hostName.IndexOf('.');
            object[] machineData =
            {
                "ComputerName", dot < 0 ? hostName : hostName.Substring(0, dot),
                "ComputerDomain", dot < 0 ? string.Empty : hostName.Substring(dot + 1),
                "ComputerIPAddress", Addresses(host),
                "OSName", (string)host.Attribute("os"),
                "OSVersion", (string)host.Attribute("osVersion"),
            };
            // The script itself is never run: its text is only matched against the port query and
            // the two scanner markers, and the reply is built from the host's entry in the site
            // file; any other script throws.
            if (script.Contains("BrokerService.exe") && script.Contains("/show"))
            {
                XElement controller = host.Element("controller");
                if (controller == null)
                {
                    errors.Add(new ErrorRecord(new ItemNotFoundException("Cannot find path 'HKLM:\\Software\\Obrotro\\Broker\\Service' because it does not exist."),
                        "PathNotFound,Microsoft.PowerShell.Commands.GetItemPropertyCommand", ErrorCategory.ObjectNotFound, "HKLM:\\Software\\Obrotro\\Broker\\Service"));
                }
                result.Add(new PSObject(controller == null ? string.Empty : (string)controller.Attribute("sdkPort")));
                result.Add(new PSObject(controller == null ? string.Empty : (string)controller.Attribute("vdaPort")));
            }
            else if (script.Contains(ComponentScannerMarker))
            {
                foreach (XElement component in host.Elements("component"))
                {
                    result.Add(Bag(new object[] { "LTSRComponent", (string)component.Attribute("key"), "VersionString", (string)component.Attribute("version") }
                        .Concat(machineData).ToArray()));
                }
            }
            else if (script.Contains(ManagementPackScannerMarker))
            {
                XElement packs = host.Element("managementPacks") ?? new XElement("managementPacks");
                result.Add(Bag(machineData.Concat(ManagementPacks.SelectMany(mp => new object[] { mp[0], (string)packs.Attribute(mp[1]) ?? string.Empty })).ToArray()));
            }
            else
            {
                throw new RuntimeException(string.Format("The stand-in site cannot run this script on {0}: {1}", hostName, script.Split('\n')[0]),
                    "ScriptNotSupported", ErrorCategory.NotImplemented, hostName);
            }
            return result;
        }

        /// <summary>A property bag from name, value, name, value, ...</summary>
        private static PSObject Bag(params object[] namesAndValues)
        {
            var item = new PSObject();
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                item.Properties.Add(new PSNoteProperty((string)namesAndValues[i], namesAndValues[i + 1]));
            }
            return item;
        }
    }

    internal sealed class ItemNotFoundException : Exception
    {
        public ItemNotFoundException(string message) : base(message)
        {
        }
    }
}

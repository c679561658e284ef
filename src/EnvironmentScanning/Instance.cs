/*
 * Holds one scan result: a component found on a machine, its version, optional key/value extras,
 * and any scan errors gathered for it. The three-argument constructor makes an error entry for a
 * host with component Any and no version. Clone copies the extras dictionary and the error text,
 * but shares the Machine, Component and Version objects. ToString and GetFormatString use the same
 * column layout so that rows line up under the header.
 */
using System;
using Obrotro.LTSRAssistant.Utilities;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    public class Instance : ICloneable
    {
        public Instance()
        {
        }

        /// <summary>
        /// Error entry: only the host name is set, the component is Any and the version stays null.
        /// </summary>
        public Instance(string hostName, ProductType productType, string errorMessage)
        {
            HostMachine = new Machine
            {
                HostName = hostName,
            };
            HostComponent = new Component
            {
                ProductID = productType,
                ComponentID = ComponentType.Any
            };
            mErrorMessage = new StringBuilder(errorMessage);
        }

        public Machine HostMachine { get; set; }

        public Component HostComponent { get; set; }

        public Version ComponentVersion { get; set; }


        public Dictionary<string, string> ExtraInfo { get; private set; }

        /// <summary>
        /// Returns an empty string rather than null when no error was recorded.
        /// </summary>
        public string ScanErrorMessage 
        { 
            get
            {
                if (mErrorMessage == null)
                    return string.Empty;

                return mErrorMessage.ToString();
            }
        }

        public object Clone()
        {
            // These three are shared by reference, so changing the clone's Machine or Component
            // also changes the original.
            var clone = new Instance
            {
                HostMachine = HostMachine,
                HostComponent = HostComponent,
                ComponentVersion = ComponentVersion,
            };

            if (ExtraInfo != null)
                clone.ExtraInfo = new Dictionary<string, string>(ExtraInfo);

            // AddErrorMessage ignores an empty string, so a clone of an entry with no errors keeps
            // a null builder.
            clone.AddErrorMessage(ScanErrorMessage);

            return clone;
        }

        /// <summary>
        /// Newer messages go in front, separated by a space: adding "A" and then "B" reads "B A"; a
        /// null or empty message is skipped.
        /// </summary>
        public void AddErrorMessage(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage))
                return;

            if (mErrorMessage == null)
                mErrorMessage = new StringBuilder(errorMessage);
            else
                mErrorMessage.Insert(0, errorMessage + " ");
        }

        public void AddExtraInfo(string key, string value)
        {
            if (ExtraInfo == null)
                ExtraInfo = new Dictionary<string, string>();

            // Dictionary.Add throws ArgumentException if the key is already present, so a key can
            // only be set once.
            ExtraInfo.Add(key, value);
        }

        public bool GetExtraInfo(string key, out string value)
        {
            if ((ExtraInfo != null) && ExtraInfo.ContainsKey(key))
            {
                value = ExtraInfo[key];
                return true;
            }

            // On a miss the value is an empty string, not null.
            value = string.Empty;
            return false;
        }

        public override string ToString()
        {
            // Negative widths left-align and pad each column; a null ComponentVersion prints as an
            // empty column.
            return string.Format("{0,-20} {1,-18} {2,-17} {3,-42} {4,-18} {5,-45} {6}",
                HostComponent.ProductID.ToString(),
                HostComponent.ComponentID.ToString(),
                ComponentVersion,
                HostMachine.HostName,
                HostMachine.Ipv4Address,
                HostMachine.OSName,
                CtxVersion.ConvertOSVersionString(HostMachine.OSVersion));
        }

        public static string GetFormatString()
        {
            return string.Format("{0,-20} {1,-18} {2,-17} {3,-42} {4,-18} {5,-45} {6}",
                "Product",
                "Component",
                "ComponentVersion",
                "Host Name",
                "IP Address",
                "Operating System",
                "OS Version");
        }

        private StringBuilder mErrorMessage;
    }
}

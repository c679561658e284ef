/*
 * Holds the scan results of one environment as a list of Instance entries, plus a count of Windows
 * 10 VDA entries. Derived classes supply NewInstance so that the base Clone can build the right
 * concrete type, then add their own fields. The count is only refreshed by EvaluateWin10VDACount,
 * so it should run after the list is final, e.g. after RemoveDuplicateScanResults.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obrotro.LTSRAssistant.Utilities;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    public abstract class CtxEnvironment : ICloneable
    {
        /// <summary>
        /// Factory hook for Clone; each subclass returns a fresh object of its own type.
        /// </summary>
        protected abstract CtxEnvironment NewInstance();

        public List<Instance> InstanceList { get; set; }
  
        /// <summary>
        /// Adding to or deduplicating the list does not update this value; only
        /// EvaluateWin10VDACount and Clone set it.
        /// </summary>
        public int Win10VDACount { get; set; }

        public CtxEnvironment()
        {
            InstanceList = new List<Instance>();
            Win10VDACount = 0;
        }

        public virtual object Clone()
        {
            var clone = NewInstance();

            // Each entry is cloned, so the new list can be changed freely; each Instance clone
            // still shares its Machine, Component and Version objects with the original.
            clone.InstanceList = CloneInstanceList();
            clone.Win10VDACount = Win10VDACount;

            return clone;
        }

        protected virtual List<Instance> CloneInstanceList()
        {
            var list = new List<Instance>(InstanceList.Count);

            foreach (var instance in InstanceList)
            {
                var clone = (Instance)instance.Clone();
                list.Add(clone);
            }

            return list;
        }

        public void RemoveDuplicateScanResults()
        {
            // Distinct keeps the first of each group of equal entries. Two entries are equal when
            // the host name matches ignoring case, the IPv4 text matches exactly, the component
            // matches, and either both versions are null or Major, Minor and Build agree. E.g.
            // 7.15.2000.5 and 7.15.2000.8 on one host merge into the first, while a null version
            // never matches a non-null one.
            InstanceList = InstanceList.Distinct(new LambdaComparer<Instance>((x, y) =>
            {
                if ((x.ComponentVersion == null) && (y.ComponentVersion == null))
                    return x.HostMachine.HostName.Equals(y.HostMachine.HostName, StringComparison.InvariantCultureIgnoreCase) && x.HostMachine.Ipv4Address.Equals(y.HostMachine.Ipv4Address) && x.HostComponent.ComponentID == y.HostComponent.ComponentID;
                else if ((x.ComponentVersion == null) || (y.ComponentVersion == null))
                    return false;
                else
                {
                    //The revision numbers are not compared
                    //because there can be two different patches on the same product which needs them to be mapped together.
                    return x.HostMachine.HostName.Equals(y.HostMachine.HostName, StringComparison.InvariantCultureIgnoreCase) && x.HostMachine.Ipv4Address.Equals(y.HostMachine.Ipv4Address) && x.HostComponent.ComponentID == y.HostComponent.ComponentID
                        && x.ComponentVersion.Major == y.ComponentVersion.Major && x.ComponentVersion.Minor == y.ComponentVersion.Minor && x.ComponentVersion.Build == y.ComponentVersion.Build;
                }
            })).ToList();
        }

        public void EvaluateWin10VDACount()
        {
            // Counts BrokerAgentWS10 entries, duplicates included if the list has not been
            // deduplicated first.
            Win10VDACount = InstanceList.Count(x => x.HostComponent.ComponentID.Equals(ComponentType.BrokerAgentWS10));
        }

        public override string ToString()
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            var sb = new StringBuilder();

            // The header comes from Instance.GetFormatString, which uses the same column widths as
            // Instance.ToString, so every row lines up under it.
            sb.AppendLine(Instance.GetFormatString());

            // The list setter is public, so a null list still prints the header alone.
            if (InstanceList != null)
            {
                foreach (var instance in InstanceList)
                {
                    sb.AppendLine(instance.ToString());
                }
            }

            return sb.ToString();
        }
    }
}

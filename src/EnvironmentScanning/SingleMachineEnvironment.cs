/*
 * Environment for a scan of one machine, adding the target address to the base results.
 * NewInstance makes the base Clone build this type, so the cast in Clone holds before the address
 * is copied. ToString prints the address above the base table.
 */
using System.Text;

namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    public class SingleMachineEnvironment : CtxEnvironment
    {
        public string HostNameOrIpv4Address { get; set; }

        protected override CtxEnvironment NewInstance()
        {
            return new SingleMachineEnvironment();
        }

        public override object Clone()
        {
            var clone = (SingleMachineEnvironment)base.Clone();
            clone.HostNameOrIpv4Address = HostNameOrIpv4Address;
            return clone;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            // The address line comes right before the base header and rows.
            sb.AppendFormat("Machine Address: {0}", HostNameOrIpv4Address);
            sb.AppendLine();

            sb.Append(base.ToString());
            return sb.ToString();
        }
    }
}

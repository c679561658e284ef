/*
 * Environment for a site scan, adding a site name and a controller address to the base results.
 * NewInstance makes the base Clone return a SiteEnvironment, which Clone then fills with these two
 * strings. ToString prints both above the base table.
 */
using System.Text;

namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    public class SiteEnvironment : CtxEnvironment
    {
        public string SiteName { get; set; }

        public string ControllerAddress { get; set; }

        protected override CtxEnvironment NewInstance()
        {
            return new SiteEnvironment();
        }

        public override object Clone()
        {
            var clone = (SiteEnvironment)base.Clone();

            clone.SiteName = SiteName;
            clone.ControllerAddress = ControllerAddress;

            return clone;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.AppendFormat("Site Name: {0}", SiteName);
            sb.AppendLine();
            sb.AppendFormat("ControllerAddress: {0}", ControllerAddress);
            sb.AppendLine();
            // A blank line separates the two header lines from the results table.
            sb.AppendLine();
            sb.Append(base.ToString());

            return sb.ToString();
        }
    }
}

using Obrotro.LTSRAssistant.EnvironmentScanning;
using System.Collections.Generic;

namespace Obrotro.LTSRAssistant.Reporting
{
    /// <summary>
    /// One updateMatrix element: the component versions it covers and the update IDs that apply to
    /// them.
    /// </summary>
    public class UpdateMatrix
    {
        /// <summary>
        /// Update matrix ID
        /// </summary>
        public string UpdateMatrixID { get; set; }

        /// <summary>
        /// The component to which the update range applies
        /// </summary>
        public Component Component { get; set; }

        /// <summary>
        /// Description of update being applied to the component
        /// </summary>
        public string ComponentDescription { get; set; }

        /// <summary>
        /// Version range for the component in which all the required or optional updates are included
        /// </summary>
        public VersionMatrix VersionMatrix { get; set; }

        /// <summary>
        /// List of all required Update IDs that need to be installed on the
        /// given component to have a given version
        /// </summary>
        public List<string> RequiredUpdates { get; set; }

        /// <summary>
        /// List of optional updates that should be installed on top of the required updates.
        /// Optional updates are recommended updates that are well tested, but cannot be enabled by default
        /// due to some restrictions. For example, some updates are not compatible with all the XenApp and
        /// Xendeskop versions
        /// </summary>
        public List<string> RecommendedUpdates { get; set; }
    }
}

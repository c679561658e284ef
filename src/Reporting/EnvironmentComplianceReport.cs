using Obrotro.LTSRAssistant.ComplianceValidation;
using Obrotro.LTSRAssistant.EnvironmentScanning;
using Obrotro.LTSRAssistant.Messages;
using Obrotro.LTSRAssistant.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.LTSRAssistant.Reporting
{
    public class EnvironmentComplianceReport
    {
        /// <summary>
        /// The time when this environment compliance is generated
        /// </summary>
        public DateTime CreationTime { get; private set; }

        /// <summary>
        /// The user that requests this environment compliance
        /// </summary>
        public string RequestedBy { get; private set; }

        /// <summary>
        /// Site Name
        /// </summary>
        public string SiteName { get; set; }

        /// <summary>
        /// Compliance Status
        /// </summary>
        public ComplianceStatus ComplianceStatus { get; set; }

        /// <summary>
        /// Host name or IPv4 address of the validated controller or machine
        /// </summary>
        public string HostNameOrIpv4Address { get; set; }

        /// <summary>
        /// LTSR version
        /// </summary>
        public string LTSRVersion { get; set; }

        /// <summary>
        /// A dictionary to record the required LTSR Product Version for each component
        /// </summary>
        public Dictionary<ComponentType, string> ComponentsRequiredLtsrVersionDictionary { get; set; }

        /// <summary>
        /// Contains compliance report for list of instances
        /// </summary>
        private List<InstanceComplianceReport> mInstanceComplianceReports;
        private readonly object mInstanceLock = new object();

        /// <summary>
        /// Link to product page with feedback form
        /// </summary>
        public string FeedbackUrl { get; set; }

        /// <summary>
        /// List of all packages
        /// </summary>
        public List<PackageInfo> PackageList { get; set; }

        /// <summary>
        /// Stamps local time and the current user at construction, not at report generation.
        /// </summary>
        public EnvironmentComplianceReport() : this (DateTime.Now, CommonUtils.GetCurrentUser())
        { }

        public EnvironmentComplianceReport(DateTime createdOn, string user)
        {
            CreationTime = createdOn;
            RequestedBy = user;
            mInstanceComplianceReports = new List<InstanceComplianceReport>();
            PackageList = new List<PackageInfo>();
        }

        /// <summary>
        /// Add instance compliance report in the list
        /// </summary>
        public void AddInstanceComplianceReport(InstanceComplianceReport report)
        {
            // Shares one lock with AddPackageListFromCUMatrixConfiguration so instances and
            // packages are not changed together.
            lock(mInstanceLock)
            {
                mInstanceComplianceReports.Add(report);
            }

        }

        /// <summary>
        /// Use the cumulativeUpdateMatrixConfiguration object to get package list which are required and recommended for the environment
        /// </summary>
        /// <param name="packageList">list of all packages in the CUMatrix</param>
        public void AddPackageListFromCUMatrixConfiguration(List<PackageInfo> packageList)
        {
            // IDs are de-duplicated first, then added only if not already present, so calling this
            // again adds only new packages.
            lock (mInstanceLock)
            {
                HashSet<string> requiredAndRecommendedPackageIdSet = new HashSet<string>();
                foreach (var report in mInstanceComplianceReports)
                {
                    if (report.RequiredPackages != null)
                    {
                        requiredAndRecommendedPackageIdSet.AddRangeToHashSet(report.RequiredPackages);
                    }
                    if (report.RecommendedPackages != null)
                    {
                        requiredAndRecommendedPackageIdSet.AddRangeToHashSet(report.RecommendedPackages);
                    }
                }

                foreach (var packageId in requiredAndRecommendedPackageIdSet)
                {
                    //check if the package already exist the package list
                    if (PackageList.Exists(x => x.PackageID == packageId))
                    {
                        continue;
                    }
                    else
                    {
                        var package = packageList.Find(x => x.PackageID == packageId);
                        if (package == null)
                        {
                            // Every package ID named by an update matrix must be defined in the
                            // packages element, or the whole report fails.
                            throw new ArgumentException(Message.Exception_PackageNotFoundInCUMatrixXml);
                        }
                        PackageList.Add(package);
                    }
                }
            }
        }

        /// <summary>
        /// To return the current instance compliance report list in the object
        /// </summary>
        public IEnumerable<InstanceComplianceReport> GetInstanceComplianceReports()
        {
            // Returns the live list without taking the lock, so adding reports while enumerating
            // it throws.
            return mInstanceComplianceReports;
        }

        /// <summary>
        /// to get total machine count for the productType
        /// </summary>
        public int GetTotalMachinesCount(ProductType productType)
        {
            int machineCount = 0;
            if (mInstanceComplianceReports != null)
            {
                // Each instance counts once, so this is a count of instances of the product, not
                // of distinct machines.
                machineCount = mInstanceComplianceReports.Where(c => c.Instance.HostComponent.ProductID.Equals(productType)).Count();
            }
            return machineCount;
        }

        /// <summary>
        /// to get total machine count for the componentType
        /// </summary>
        public int GetTotalMachinesCount(ComponentType componentType)
        {
            int machineCount = 0;
            if (mInstanceComplianceReports != null)
            {
                machineCount = mInstanceComplianceReports.Where(c => c.Instance.HostComponent.ComponentID.Equals(componentType)).Count();
            }
            return machineCount;
        }


    }
}

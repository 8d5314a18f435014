/*
 * Holds GPU inventory split by vendor, each vendor an array of device records with name,
 * identifiers and location path.
 */
using System.Text.Json.Serialization;

namespace JalnoNia._Common.CommandResults.System_Report
{
    public class GpuInfo
    {
        /// <summary>
        /// Vendor arrays start empty rather than null.
        /// </summary>
        public GpuDetails[] Amd { get; set; } = [];
        public GpuDetails[] Intel { get; set; } = [];
        public GpuDetails[] Nvidia { get; set; } = [];
    }

    public class GpuDetails
    {
        public string InstanceId { get; set; }
        public string Name { get; set; }
        public string DeviceId { get; set; }
        public string LocationPath { get; set; }
    }
} 

/*
 * Input objects for operations on VMs and disk templates.
 * InputDtoConverter.CreateDictFromObjProperties can flatten any of them into name-to-string pairs,
 * where property names become keys and null values are dropped.
 */
namespace JalnoNia._Common.Dto
{
    public class LoginParsecUserInputDto
    {
        public string VMName { get; set; } = string.Empty;
        public string VMPassword { get; set; } = string.Empty;
        public string ParsecEmail { get; set; } = string.Empty;
        public string ParsecPassword { get; set; } = string.Empty;
    }

    public class LogoutCurrentParsecUserInputDto
    {
        public string VMName { get; set; } = string.Empty;
        public string VMPassword { get; set; } = string.Empty;
        public bool RestartVM { get; set; }
    }

    public class ParsecLoginHistoryInputDto
    {
        public string VMName { get; set; } = string.Empty;
        public string VMPassword { get; set; } = string.Empty;
    }

    public class ShowGuiMessageInputDto
    {
        public string VMName { get; set; } = string.Empty;
        public string VMPassword { get; set; } = string.Empty;
        public string MessageText { get; set; } = string.Empty;
        /// <summary>
        /// These are nullable, so when flattened an unset color or display time is left out instead
        /// of being sent.
        /// </summary>
        public string? MessageColor { get; set; }
        public uint? MessageDisplayTimeSeconds { get; set; }
    }

    public class SyncGamesDiskTemplateInputDto
    {
        /// <summary>
        /// When null, the key is dropped on flattening, and true or false become $True or $False.
        /// </summary>
        public bool? UseCompression { get; set; }
        public string CustomArguments { get; set; } = string.Empty;
    }

    public class SyncSystemDiskTemplateInputDto
    {
        public bool? UseCompression { get; set; }
        public string CustomArguments { get; set; } = string.Empty;
    }

    public class CreateSystemReportInputDto
    {
        /// <summary>
        /// Both default to false, so when flattened they always appear, as $False unless set.
        /// </summary>
        public bool IncludeDismountedGPUs { get; set; } = false;
        public bool GetGpuNamesOnline { get; set; } = false;
    }

    /// <summary>
    /// This class has no properties, so flattening it yields an empty dictionary.
    /// </summary>
    public class ListAssignedDevicesInputDto
    {
    }

    public class ReportGPUsInputDto
    {
    }
}

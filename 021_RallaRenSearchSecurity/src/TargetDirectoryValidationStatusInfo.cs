/*
 * Result of a directory configuration check; a new instance reports success with an empty message
 * until a reader sets otherwise.
 */
namespace RallaRen.Search.Security
{
    public class TargetDirectoryValidationStatusInfo
    {
        public TargetDirectoryValidationStatusInfo()
        {
            this.Status = TargetDirectoryValidationStatus.Success;
            this.ValidationMessage = string.Empty;
        }

        public TargetDirectoryValidationStatus Status { get; set; }
        public string ValidationMessage { get; set; }
    }
}

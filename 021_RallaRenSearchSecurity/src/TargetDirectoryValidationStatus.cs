/*
 * Result levels for validating a target directory configuration.
 */
namespace RallaRen.Search.Security
{
    public enum TargetDirectoryValidationStatus
    {
        Success,
        Error,
        Warning
    }
}

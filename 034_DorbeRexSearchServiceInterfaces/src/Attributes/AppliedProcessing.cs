/*
 * Attribute that attaches one ProcessingTypeFlags value to a class, read back through Types; a
 * class carries at most one, subclasses inherit it, and only this assembly can change the value
 * after construction.
 */
using System;

namespace DorbeRex.Search.Service.Interfaces.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class AppliedProcessing : System.Attribute
    {
        public ProcessingTypeFlags Types { get; internal set; }
        public AppliedProcessing(ProcessingTypeFlags processingTypeFlags)
        {
            Types = processingTypeFlags;
        }
    }

    [Flags]
    public enum ProcessingTypeFlags
    {
        BlobProcessing = 0,
        SecurityProcessing = 2,
        MetadataProcessing = 4
    }
}

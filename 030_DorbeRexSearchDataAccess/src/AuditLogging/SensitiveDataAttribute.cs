/*
 * Marker for properties whose values AuditSanitizer replaces with salted hashes.
 */
using System;

namespace DorbeRex.Search.DataAccess.AuditLogging
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SensitiveDataAttribute : Attribute
    {
    }
}

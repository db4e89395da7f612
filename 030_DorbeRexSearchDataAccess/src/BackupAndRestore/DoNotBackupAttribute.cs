/*
 * Marker attribute; BackupContractResolver skips serializing any property that carries it.
 */
using System;

namespace DorbeRex.Search.DataAccess.BackupAndRestore
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DoNotBackupAttribute : Attribute
    {
    }
}

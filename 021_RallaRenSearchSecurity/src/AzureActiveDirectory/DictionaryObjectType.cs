/*
 * Flags enum of directory object kinds, combinable bitwise as User | Group.
 */
using System;

namespace RallaRen.Search.Security.AzureActiveDirectory
{
    [Flags]
    public enum DictionaryObjectType
    {
        User = 1,
        Group = 2
    }
}

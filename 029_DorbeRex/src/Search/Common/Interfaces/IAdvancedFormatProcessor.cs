/*
 * Declares a contract that runs scripts against an AdvancedFormatContext. Most members return
 * results as typed arrays (strings, numbers, integers, dates, booleans, tables), a blob script
 * returns one byte array, and a filter script returns a single boolean.
 */
using DorbeRex.Search.Common.Processors;
using DorbeRex.Search.DataAccess;
using System.Data;
using System;

namespace DorbeRex.Search.Common.Interfaces
{
    /// <summary>
    /// Represents a generic contract describing advanced format processing
    /// </summary>
    public interface IAdvancedFormatProcessor
    {
        /// <summary>
        /// Takes a ScriptableProperty instead of a script string, unlike every other member of this
        /// contract.
        /// </summary>
        string[] ProcessAdvancedFormat(ScriptableProperty val, AdvancedFormatContext context);

        double[] ProcessScriptReturnsNumbers(string script, AdvancedFormatContext context);

        string[] ProcessScriptReturnsStrings(string script, AdvancedFormatContext context);

        DataTable[] ProcessScriptReturnsTables(string script, AdvancedFormatContext context);

        DateTime[] ProcessScriptReturnsDates(string script, AdvancedFormatContext context);

        int[] ProcessScriptReturnsIntegers(string script, AdvancedFormatContext context);

        bool[] ProcessScriptReturnsBooleans(string script, AdvancedFormatContext context);

        /// <summary>
        /// Has the same signature shape as ProcessScriptReturnsStrings; the contract alone does not
        /// say how their results differ.
        /// </summary>
        string[] ExecuteScript(string script, AdvancedFormatContext context);

        byte[] ExecuteBlobScript(string script, AdvancedFormatContext context);

        bool ExecuteFilterScript(string script, AdvancedFormatContext context);

    }
}

/*
 * Produces the values of a configured field for the item at the context's current row. It does
 * this either by running a compiled user script or by filling bracketed placeholders from crawl
 * constants and row columns. Script paths compile through ScriptingMethods.CompileIScript with
 * this instance's script cache, build a fresh ScriptHost from the AdvancedFormatContext and run
 * it. Except for filter scripts, they then copy the host's file extension back into the context
 * before converting the result. The context is both input and output. All hosts built by one
 * instance share its persisted-content table and lock object.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Text;

using RallaRen.Scripting;
using DorbeRex.Toolkit.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Common.Interfaces;

namespace DorbeRex.Search.Common.Processors {
    public class AdvancedFormatProcessor : IAdvancedFormatProcessor {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(AdvancedFormatProcessor));

        /// <summary>
        /// The temporary location is normalised by CommonFunctions.FixPath and handed to every host
        /// as curLogPath.
        /// </summary>
        readonly string _tempLocation;
        private readonly ConfigurationItem _configItem;

        /// <summary>
        /// This one object becomes the lockObject of every ScriptHost built here, so all hosts from
        /// this instance share one monitor.
        /// </summary>
        private readonly object _lockableObject = new object();
        /// <summary>
        /// A synchronized Hashtable passed to every CompileIScript call; single reads and writes
        /// are thread-safe, but enumerating it is not.
        /// </summary>
        internal readonly Hashtable _scriptCache = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Handed to every host as contentHT and never cleared here, so its entries live as long as
        /// the processor.
        /// </summary>
        readonly Hashtable _persistContentHT = Hashtable.Synchronized(new Hashtable());
                
        public AdvancedFormatProcessor(string temporaryLocation, ConfigurationItem configuration) {
            _tempLocation = temporaryLocation;
            _configItem = configuration;
        }

        /// <summary>
        /// Returns null for a missing definition, an empty column, or placeholders that all
        /// resolved empty. Otherwise it returns a single string, or the raw array when the first
        /// array-typed placeholder is the only entry.
        /// </summary>
        public string[] ProcessAdvancedFormat(ScriptableProperty val, AdvancedFormatContext context) {
            // Cleared first so a true left over from an earlier call does not survive the
            // non-script paths; only the array-column branch and the script path set it again.
            context.IsDataArray = false;            
            if (val == null) return null;

            // The non-empty check runs first, so a blank flag counts as unscripted instead of
            // reaching Convert.ToBoolean.
            if ((!string.IsNullOrEmpty(CommonMethods.MyToString(val.IsValueScripted).Trim()) && Convert.ToBoolean(val.IsValueScripted))) {
                try {
                    return this.ExecuteScript(val.ScriptText, context);
                }
                catch (VBNetScriptingException ex) {
                    // A scripting exception keeps its stack through the bare throw and only gains
                    // a Scope entry; any other exception is wrapped together with the script text.
                    ex.AddData("Scope", "AdvancedFormatProcessor::ProcessAdvancedFormat");
                    throw;
                }
                catch (Exception ex) {
                    throw new VBNetScriptingException(val.ScriptText, "AdvancedFormatProcessor::ProcessAdvancedFormat", ex);
                }
            }

            string col = DorbeRex.Toolkit.Common.CommonFunctions.MyToString(val.Column);
            if (string.IsNullOrEmpty(col))
                return null;

            // Rewrites the alternate placeholder syntax, so "{$Title}" becomes "[Title]"; every
            // "}" in the text turns into "]", not only those closing a "{$".
            if (col.Contains("{$"))
                col = col.Replace("{$", "[").Replace("}", "]");
            // Drops the "$" from constant placeholders, so "[$SPW_ID]" becomes "[SPW_ID]"; only
            // the all-upper and all-lower prefixes are handled.
            if (col.Contains("[$SPW_"))
                col = col.Replace("[$SPW_", "[SPW_");
            if (col.Contains("[$spw_"))
                col = col.Replace("[$spw_", "[spw_");



            // Text without a "[" is not a template and falls through to the literal return below.
            if (col.Contains("[")) {
                bool all_empty = false;
                // Always reads table 0 at CurrentPosition, so the dataset must have a first table
                // containing that row.
                Hashtable ht = GetColumnValues(context.SourceDataset.Tables[0].Rows[context.CurrentPosition], col, ref all_empty, context.ItemId, context.ItemSubId, context.FolderId, context.FolderSubId, context.Extension, context.FullCrawlUrl, context.ContentId, context.ConnectionId);
                // A template whose placeholders are all empty yields null rather than its bare
                // literal text. "[Title] - [Author]" with both empty gives null, while with Title
                // "Report" and Author empty it gives "Report - ".
                if (all_empty)
                    return null;

                // The value of an array-typed column is returned as the field's values, and the
                // surrounding template text is dropped.
                if (ht.Count == 1 && ht.Contains("!ARRAY")) {
                    context.IsDataArray = true;
                    return (string[])ht["!ARRAY"];
                }

                // Keys still carry their brackets, so "[Title] ([SPW_ID])" with Title "Report" and
                // id "42" becomes "Report (42)".
                StringBuilder sb = new StringBuilder(col);
                foreach (DictionaryEntry parva in ht) {
                    sb.Replace(parva.Key.ToString(), Convert.ToString(parva.Value));
                }
                return new string[] { sb.ToString() };
            }

            // Reached only when no rewrite applied, so the original column text equals col and is
            // returned as a single literal value.
            return new string[] { DorbeRex.Toolkit.Common.CommonFunctions.MyToString(val.Column) };
        }

        /// <summary>
        /// The number, date, integer and boolean variants add no ID or Scope data. Failures while
        /// running still arrive as VBNetScriptingException from ProcessFieldWrapper, and compile
        /// failures surface however CompileIScript throws them.
        /// </summary>
        public double[] ProcessScriptReturnsNumbers(string scrpt, AdvancedFormatContext context) {
            return ExecuteScriptNumber(scrpt, context);
        }
        public string[] ProcessScriptReturnsStrings(string scrpt, AdvancedFormatContext context) {
            try {
                return ExecuteScript(scrpt, context);
            }
            catch (VBNetScriptingException ex) {
                // Tags the exception with the item's coordinates joined by colons: item 12, sub-id
                // 3, folder F1 and an empty folder sub-id give "12:3:F1:".
                string scriptId = string.Format("{0}:{1}:{2}:{3}", context.ItemId, context.ItemSubId, context.FolderId, context.FolderSubId);
                ex.AddData("ID", scriptId);
                ex.AddData("Scope", "AdvancedFormatProcessor::ProcessScriptReturnsStrings");
                throw;
            }
            catch (Exception ex) {
                // Reached for failures outside the script run itself, such as compiling, building
                // the host or casting the result, because ProcessFieldWrapper already wraps errors
                // raised while running.
                throw new VBNetScriptingException(scrpt, "ProcessScriptReturnsStrings", ex);
            }
        }
        public DataTable[] ProcessScriptReturnsTables(string scrpt, AdvancedFormatContext context) {
            try {
                return this.ExecuteScriptTables(scrpt, context);
            }
            catch (VBNetScriptingException ex) {
                string scriptId = string.Format("{0}:{1}:{2}:{3}", context.ItemId, context.ItemSubId, context.FolderId, context.FolderSubId);
                ex.AddData("ID", scriptId);
                ex.AddData("Scope", "AdvancedFormatProcessor::ProcessScriptReturnsTable");
                throw;
            }
            catch (Exception ex) {
                throw new VBNetScriptingException(scrpt, "ProcessScriptReturnsTable", ex);
            }
        }
        public DateTime[] ProcessScriptReturnsDates(string scrpt, AdvancedFormatContext context) {
            return this.ExecuteScriptDate(scrpt, context);
        }
        public int[] ProcessScriptReturnsIntegers(string scrpt, AdvancedFormatContext context) {
            return ExecuteScriptInteger(scrpt, context);
        }

        public bool[] ProcessScriptReturnsBooleans(string scrpt, AdvancedFormatContext context) {
            _logger.Trace("[ProcessScriptReturnsBooleans] method called");

            string extrascrpt = context.ExtraScript;
            string conType = CommonMethods.GetHandlerClass(context.ConnectionType);
            // Every value-returning path compiles with ScriptFunction.TextField; only
            // ExecuteFilterScript uses Filter.
            IScript obj = ScriptingMethods.CompileIScript(
                scrpt, extrascrpt, ScriptingMethods.ScriptFunction.TextField,
                _scriptCache, _configItem, conType, null);            

            // build script host
            ScriptHost scpHost = BuildScriptHost(_persistContentHT, context);

            // run script and cast as boolean
            object scpRet = ProcessFieldWrapper(scrpt, extrascrpt, obj, scpHost);
            _logger.Trace($"[ProcessScriptReturnsBooleans] ScriptHost internal logging: {scpHost.traceSB}");
            // Copied back after the run, so a script that changed the host's fileExt passes the
            // new extension to the caller.
            context.Extension = scpHost.fileExt;

            // The out flag records whether the script returned an array and is stored in
            // IsDataArray for the caller.
            bool[] ret = DorbeRex.Toolkit.Common.CommonFunctions.ValuesCast<bool>(scpRet, out bool val_array);
            context.IsDataArray = val_array;
            return ret;
        }

        /// <summary>
        /// This is the string path, also called by ProcessAdvancedFormat for scripted definitions.
        /// It returns whatever ValuesCast&lt;string&gt; makes of the script result and sets
        /// Extension and IsDataArray on the context.
        /// </summary>
        public string[] ExecuteScript(string scrpt, AdvancedFormatContext context) {
            _logger.Trace("[ExecuteScript] Method started.");

            string extrascrpt = context.ExtraScript;
            string conType = CommonMethods.GetHandlerClass(context.ConnectionType.ToString());
            IScript obj = ScriptingMethods.CompileIScript(
                scrpt, extrascrpt, ScriptingMethods.ScriptFunction.TextField,
                _scriptCache, _configItem, conType, null);

            // call to set local script variables
            ScriptHost scpHost = BuildScriptHost(_persistContentHT, context);

            _logger.Debug("Calling ProcessFieldWrapper.");
            object scpRet = ProcessFieldWrapper(scrpt, extrascrpt, obj, scpHost);
            _logger.Debug("ProcessFieldWrapper returned value \"{0}\" of type \"{1}\".", scpRet.ToStringEx(), scpRet == null ? "<null>" : scpRet.GetType().FullName);

            context.Extension = scpHost.fileExt;

            _logger.Trace($"[ExecuteScript] ScriptHost internal logging: {scpHost.traceSB}");
            string[] ret = DorbeRex.Toolkit.Common.CommonFunctions.ValuesCast<string>(scpRet, out bool val_array);
            context.IsDataArray = val_array;
            _logger.Trace("[ExecuteScript] Method finished. Returning value \"{0}\" of type \"{1}\".", ret.ToStringEx(), ret == null ? "<null>" : ret.GetType().FullName);
            return ret;
        }
               

        /// <summary>
        /// Returns the script's result only when it is a byte array; null, scalars and arrays of
        /// other element types, such as int[], all give null. It sets Extension but leaves
        /// IsDataArray untouched.
        /// </summary>
        public byte[] ExecuteBlobScript(string scrpt, AdvancedFormatContext context) {
            _logger.Trace("[ExecuteBlobScript] method called");

            string extrascrpt = context.ExtraScript;
            string conType = CommonMethods.GetHandlerClass(context.ConnectionType);
            IScript obj = ScriptingMethods.CompileIScript(
                scrpt, extrascrpt, ScriptingMethods.ScriptFunction.TextField,
                _scriptCache, _configItem, conType, null);

            // call to set local script variables
            ScriptHost scpHost = BuildScriptHost(_persistContentHT, context);

            // run script and return the results
            object scpRet = ProcessFieldWrapper(scrpt, extrascrpt, obj, scpHost);
            _logger.Debug($"[ExecuteBlobScript] ScriptHost internal logging: {scpHost.traceSB}");
            context.Extension = scpHost.fileExt;

            if (scpRet == null || !scpRet.GetType().IsArray)
                return null;

            return scpRet as byte[];
        }

        /// <summary>
        /// Wraps every exception from running the script, including a VBNetScriptingException
        /// raised inside it, in a new VBNetScriptingException carrying both script texts. The
        /// callers above then add ID and Scope data to this wrapper.
        /// </summary>
        object ProcessFieldWrapper(string script, string extraScript, IScript iscript, ScriptHost host) {            
            try {
                return iscript.ProcessField(host);
            } 
            catch(Exception ex) {
                throw new VBNetScriptingException(script, extraScript, ex);
            }            
        }

        /// <summary>
        /// Filter scripts compile with ScriptFunction.Filter and return the script's boolean
        /// directly; Extension is not copied back and IsDataArray is not touched.
        /// </summary>
        public bool ExecuteFilterScript(string scrpt, AdvancedFormatContext context) {
            _logger.Trace("[ExecuteFilterScript] method called");

            string extrascrpt = context.ExtraScript;
            string conType = CommonMethods.GetHandlerClass(context.ConnectionType);
            IScript obj = ScriptingMethods.CompileIScript(scrpt, extrascrpt, ScriptingMethods.ScriptFunction.Filter, _scriptCache, _configItem, conType, null);

            // call to set local script variables
            ScriptHost scpHost = BuildScriptHost(_persistContentHT, context);

            try {
                return obj.ProcessFilter(scpHost);
            }
            catch (Exception ex) {
                // Filter failures are wrapped here and tagged with a Reason of "Filter" instead of
                // going through ProcessFieldWrapper.
                VBNetScriptingException e = new VBNetScriptingException(scrpt, extrascrpt, ex);
                e.AddData("Reason", "Filter");
                throw e;
            }
            finally { 
                // Placed in finally so the host's trace text is logged whether the filter passes,
                // fails or throws.
                _logger.Trace($"[ExecuteFilterScript] ScriptHost internal logging: {scpHost.traceSB}"); 
            }
        }

        /// <summary>
        /// Builds a new host for each script run from the context's current values, so only
        /// contentHT and lockObject are shared between hosts. fileExt is seeded from
        /// context.Extension so the script sees the current extension.
        /// </summary>
        ScriptHost BuildScriptHost(Hashtable persistContentHT, AdvancedFormatContext context) {
            return new ScriptHost {
                contentHT = persistContentHT,
                lockObject = _lockableObject,
                ds = context.SourceDataset,
                rawSecurityInfo = context.rawSecurityInfo,
                dsht = context.TitleCollection,
                persistHT = context.PersistHT, // persisted values
                currDSRow = context.CurrentPosition,
                id = context.ItemId,
                subid = context.ItemSubId,
                folderid = context.FolderId,
                foldersubid = context.FolderSubId,
                fullCrawlURL = context.FullCrawlUrl,
                fs = context.OutputStream,
                fileExt = context.Extension,
                curLogPath = CommonFunctions.FixPath(_tempLocation),
                bytedata = context.FileContent
            };
        }

        /// <summary>
        /// Follows the same steps as ExecuteScript but converts through RefsCast&lt;DataTable&gt;,
        /// the reference-type counterpart of ValuesCast.
        /// </summary>
        private DataTable[] ExecuteScriptTables(string scrpt, AdvancedFormatContext context) {
            _logger.Trace("[ExecuteScriptTables] Method started.");

            string extrascrpt = context.ExtraScript;
            string conType = CommonMethods.GetHandlerClass(context.ConnectionType);
            IScript obj = ScriptingMethods.CompileIScript(
                scrpt, extrascrpt, ScriptingMethods.ScriptFunction.TextField,
                _scriptCache, _configItem, conType, null);

            // call to set local script variables
            ScriptHost scpHost = BuildScriptHost(_persistContentHT, context);
            
            _logger.Debug("Calling ProcessFieldWrapper.");
            object scpRet = ProcessFieldWrapper(scrpt, extrascrpt, obj, scpHost);

            context.Extension = scpHost.fileExt;
            _logger.Trace($"[ExecuteScriptTables] ScriptHost internal logging: {scpHost.traceSB}");
            DataTable[] ret = DorbeRex.Toolkit.Common.CommonFunctions.RefsCast<DataTable>(scpRet, out bool val_array);
            context.IsDataArray = val_array;
            _logger.Trace("[ExecuteScriptTables] Method finished. Returning value \"{0}\" of type \"{1}\".", ret.ToStringEx(), ret == null ? "<null>" : ret.GetType().FullName);
            return ret;
        }

        /// <summary>
        /// The date, number and integer variants follow the ExecuteScript steps and differ only in
        /// the element type passed to ValuesCast.
        /// </summary>
        private DateTime[] ExecuteScriptDate(string scrpt, AdvancedFormatContext context) {
            _logger.Trace("[ExecuteScriptDate] method called");

            string extrascrpt = context.ExtraScript;
            string conType = CommonMethods.GetHandlerClass(context.ConnectionType);
            IScript obj = ScriptingMethods.CompileIScript(
                scrpt, extrascrpt, ScriptingMethods.ScriptFunction.TextField,
                _scriptCache, _configItem, conType, null);

            // call to set local script variables
            ScriptHost scpHost = BuildScriptHost(_persistContentHT, context);

            // run script and cast as date
            object scpRet = ProcessFieldWrapper(scrpt, extrascrpt, obj, scpHost);
            context.Extension = scpHost.fileExt;

            _logger.Trace($"[ExecuteScriptDate] ScriptHost internal logging {scpHost.traceSB}");
            DateTime[] ret = DorbeRex.Toolkit.Common.CommonFunctions.ValuesCast<DateTime>(scpRet, out bool val_array);
            context.IsDataArray = val_array;
            return ret;
        }
        private double[] ExecuteScriptNumber(string scrpt, AdvancedFormatContext context) {
            string extrascrpt = context.ExtraScript;
            string conType = CommonMethods.GetHandlerClass(context.ConnectionType);
            IScript obj = ScriptingMethods.CompileIScript(scrpt, extrascrpt, ScriptingMethods.ScriptFunction.TextField, _scriptCache, _configItem, conType, null);

            // call to set local script variables
            ScriptHost scpHost = BuildScriptHost(_persistContentHT, context);

            // run script and return as numeric
            object scpRet = ProcessFieldWrapper(scrpt, extrascrpt, obj, scpHost);
            _logger.Trace($"[ExecuteScriptNumber] ScriptHost internal logging {scpHost.traceSB}");
            context.Extension = scpHost.fileExt;

            double[] ret = DorbeRex.Toolkit.Common.CommonFunctions.ValuesCast<double>(scpRet, out bool val_array);
            context.IsDataArray = val_array;
            return ret;
        }
        private int[] ExecuteScriptInteger(string scrpt, AdvancedFormatContext context) {
            _logger.Trace("[ExecuteScriptInteger] method called");

            string extrascrpt = context.ExtraScript;
            string conType = CommonMethods.GetHandlerClass(context.ConnectionType);
            IScript obj = ScriptingMethods.CompileIScript(
                scrpt, extrascrpt, ScriptingMethods.ScriptFunction.TextField,
                _scriptCache, _configItem, conType, null);

            // call to set local script variables
            ScriptHost scpHost = BuildScriptHost(_persistContentHT, context);

            // run script and return as integer
            object scpRet = ProcessFieldWrapper(scrpt, extrascrpt, obj, scpHost);            
            _logger.Trace($"[ExecuteScriptInteger] ScriptHost internal logging: {scpHost.traceSB}");
            context.Extension = scpHost.fileExt;

            int[] ret = DorbeRex.Toolkit.Common.CommonFunctions.ValuesCast<int>(scpRet, out bool val_array);
            context.IsDataArray = val_array;
            return ret;
        }

        /// <summary>
        /// Maps each bracketed token in cl to its value, checking crawl constants first and row
        /// columns second; allEmpty ends true only if every value was empty. With no "[" or no "]"
        /// it returns an empty map and leaves allEmpty true, which ProcessAdvancedFormat turns into
        /// a null field.
        /// </summary>
        private Hashtable GetColumnValues(DataRow dr, string cl, ref bool allEmpty,
            string id, string subid, string folderid, string foldersubid, string extension, string crawlURL, int contentId, int connectionId) {
            Hashtable ret = new Hashtable();
            allEmpty = true;
            if (!cl.Contains("[") | !cl.Contains("]"))
                return ret;

            string[] cols = DorbeRex.Toolkit.Common.CommonFunctions.BreakoutParams(cl);
            if (cols == null || cols.Length == 0)
                return ret;

            for (int ctr = 0; ctr <= cols.Length - 1; ctr++) {
                // Strips one character from each end of the token and trims, so "[ Title ]" gives
                // "Title"; a token shorter than two characters makes Substring throw.
                string kt = cols[ctr].Substring(1, cols[ctr].Length - 2).Trim();
                bool found = true;
                // Constant names match case-insensitively, and found stays true only for a
                // recognised SPW_ name.
                string colval = GetCustomConstants(kt.ToUpper(), dr, id, subid, folderid, foldersubid, extension, crawlURL, ref found, contentId, connectionId);

                // Falls back to a column of the same name when the token is not a constant or the
                // constant resolved to null or empty. For example, "[SPW_SUBID]" with an empty
                // sub-id reads a SPW_SUBID column if the table has one.
                if (!found | string.IsNullOrEmpty(colval)) {
                    if (dr.Table != null && dr.Table.Columns.Contains(kt.Trim())) {
                        // An array-typed column ends the scan at once, so later tokens are not
                        // evaluated; the caller treats the map as an array only if "!ARRAY" is its
                        // single entry.
                        if (dr.Table.Columns[kt.Trim()].DataType.IsArray) {
                            if (!Convert.IsDBNull(dr[kt.Trim()]) && dr[kt.Trim()].ToString().Length > 0) {
                                ret.Add("!ARRAY", dr[kt.Trim()]);
                                allEmpty = false;
                            }
                            return ret;
                        }

                        try {
                            // Any failure reading or converting the cell leaves this token empty
                            // instead of failing the whole field.
                            colval = DorbeRex.Toolkit.Common.CommonFunctions.MyToString(dr[kt]).Trim();
                        } 
                        catch {
                            colval = "";
                        }
                    }
                }

                if (!string.IsNullOrEmpty(colval))
                    allEmpty = false;

                // Hashtable.Add throws ArgumentException if cols contains the same token twice.
                ret.Add(cols[ctr], colval);
            }

            return ret;
        }

        /// <summary>
        /// Returns the value of a built-in SPW_ constant, with the connection and content ids as
        /// decimal strings. An unknown name returns an empty string with found set to false. A
        /// known name with a null value, such as a null id, returns null with found still true.
        /// </summary>
        private string GetCustomConstants(string tcol, DataRow dr, string id, string subid, string folderid, string foldersubid, string extension, string crawlURL, ref bool found, int contentId, int connectionId) {
            string ret = "";

            switch (tcol.ToUpper()) {
                case "SPW_ID":
                    ret = id;
                    break;
                case "SPW_SUBID":
                    ret = subid;
                    break;
                case "SPW_EXTENSION":
                    ret = extension;
                    break;
                case "SPW_FOLDERID":
                    ret = folderid;
                    break;
                case "SPW_FOLDERSUBID":
                    ret = foldersubid;
                    break;
                case "SPW_CONNECTION":
                    ret = connectionId.ToString();
                    break;
                case "SPW_CONTENT":
                    ret = contentId.ToString();
                    break;
                case "SPW_CRAWLURL":
                    // Removes the "dorberex:" prefix wherever it occurs in the URL. A null crawl
                    // URL throws here.
                    ret = crawlURL.Replace("dorberex:", "");
                    break;
                default:
                    found = false;
                    break;
            }
            return ret;
        }
    }
}

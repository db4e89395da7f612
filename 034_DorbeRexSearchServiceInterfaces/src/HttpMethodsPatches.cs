/*
 * Installs Harmony hooks on HttpWebRequest and HttpWebResponse so that outgoing HTTP calls are
 * logged to the SourceSystemAPILogger logger, but only when the EnableSourceSystemAPILogging app
 * setting parses as true. A prefix starts a Stopwatch and wraps certificate validation. The
 * postfix logs status and elapsed time and, at trace level, headers with the Authorization value
 * masked. The finalizer logs exceptions from GetResponse. Body streams are swapped for buffered or
 * wrapped streams, so their text can be logged while the caller still reads the same bytes, and
 * each hook catches and logs its own failures instead of passing them to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Configuration;
using DorbeRex.Search.Logging;
using HarmonyLib;

namespace DorbeRex.Search.Service.Interfaces
{
    public class HttpMethodsPatches
    {
        /// <summary>
        /// Assigned in Patch before any hook is installed, so the hooks, which only run once
        /// installed, always see it set; it stays null when logging is disabled.
        /// </summary>
        private static ILogger _logger;
        private const string LoggerPrefix = "[HttpLogging]";
        private const string BasicAuthPrefix = "Basic ";

        /// <summary>
        /// When logging is disabled this returns early and leaves the HTTP methods untouched;
        /// otherwise it resolves each target by name through AccessTools and registers the hooks
        /// under the Harmony id PatchHttpMethods.
        /// </summary>
        public static void Patch()
        {
            if (IsPatchingDisabled())
            {
                return;
            }

            _logger = LogManager.GetLogger("SourceSystemAPILogger");

            Harmony harmony = new Harmony("PatchHttpMethods");

            MethodInfo getResponseMethodInfo = AccessTools.Method(typeof(HttpWebRequest), nameof(HttpWebRequest.GetResponse));
            MethodInfo endGetResponseMethodInfo = AccessTools.Method(typeof(HttpWebRequest), nameof(HttpWebRequest.EndGetResponse));
            MethodInfo getRequestStreamMethodInfo = AccessTools.Method(typeof(HttpWebRequest), nameof(HttpWebRequest.GetRequestStream));
            // The explicit IAsyncResult parameter list makes AccessTools pick the single-argument
            // overload of EndGetRequestStream rather than the one that also returns a
            // TransportContext.
            MethodInfo endGetRequestStreamMethodInfo = AccessTools.Method(typeof(HttpWebRequest), nameof(HttpWebRequest.EndGetRequestStream),
                new[] { typeof(IAsyncResult) });
            MethodInfo getResponseStreamMethodInfo = AccessTools.Method(typeof(HttpWebResponse), nameof(HttpWebResponse.GetResponseStream));

            // The hook methods are private static, hence the NonPublic | Static binding flags in
            // each lookup.
            var prefixMethod = new HarmonyMethod(typeof(HttpMethodsPatches).GetMethod(nameof(GetResponsePrefix), BindingFlags.NonPublic | BindingFlags.Static));
            var postfixMethod = new HarmonyMethod(typeof(HttpMethodsPatches).GetMethod(nameof(GetResponsePostfix), BindingFlags.NonPublic | BindingFlags.Static));
            var finalizerMethod = new HarmonyMethod(typeof(HttpMethodsPatches).GetMethod(nameof(GetResponseFinalizer), BindingFlags.NonPublic | BindingFlags.Static));
            var requestStreamPostfixMethod = new HarmonyMethod(typeof(HttpMethodsPatches).GetMethod(nameof(GetRequestStreamPostfix), BindingFlags.NonPublic | BindingFlags.Static));
            var responseStreamPostfixMethod = new HarmonyMethod(typeof(HttpMethodsPatches).GetMethod(nameof(GetResponseStreamPostfix), BindingFlags.NonPublic | BindingFlags.Static));

            // GetResponse and EndGetResponse share the prefix and postfix; Harmony hands the
            // Stopwatch the prefix creates to the postfix and finalizer of the same call through
            // __state, and postfixes run only when the original returns normally.
            harmony.Patch(endGetResponseMethodInfo, prefixMethod, null, null, null);
            harmony.Patch(endGetResponseMethodInfo, null, postfixMethod, null, null);
            harmony.Patch(getResponseMethodInfo, prefixMethod, null, null, null);
            harmony.Patch(getResponseMethodInfo, null, postfixMethod, null, null);
            // Only GetResponse gets the finalizer; because it returns void, Harmony rethrows the
            // original exception after it has been logged.
            harmony.Patch(getResponseMethodInfo, null, null, null, finalizerMethod);
            harmony.Patch(endGetRequestStreamMethodInfo, null, requestStreamPostfixMethod, null, null);
            harmony.Patch(getRequestStreamMethodInfo, null, requestStreamPostfixMethod, null, null);
            harmony.Patch(getResponseStreamMethodInfo, null, responseStreamPostfixMethod, null, null);
        }

        private static bool IsPatchingDisabled()
        {
            // bool.TryParse ignores case and surrounding whitespace, so " True " enables logging,
            // while a missing key, "yes" or "false" leaves patching disabled.
            return !bool.TryParse(WebConfigurationManager.AppSettings["EnableSourceSystemAPILogging"], out bool isEnabled) || !isEnabled;
        }

        /// <summary>
        /// Runs before GetResponse or EndGetResponse: it starts the timer and replaces the
        /// request's certificate callback with one that keeps the earlier decision but logs
        /// rejections.
        /// </summary>
        private static void GetResponsePrefix(HttpWebRequest __instance, out Stopwatch __state)
        {
            // Started outside the try, so the postfix and finalizer receive a running Stopwatch
            // even if replacing the callback fails.
            __state = Stopwatch.StartNew();

            try
            {
                // The callback returns the decision of the request's own callback, else of the
                // global one, else passes when there are no SSL policy errors. When the
                // certificate is rejected it logs method, address and error.
                RemoteCertificateValidationCallback requestCallback = __instance.ServerCertificateValidationCallback;
                // The request's own callback is captured now, before it is overwritten, while the
                // global ServicePointManager callback is read later, when validation actually
                // runs.
                __instance.ServerCertificateValidationCallback = (sender, cert, chain, error) =>
                {
                    RemoteCertificateValidationCallback appCallback = requestCallback ?? ServicePointManager.ServerCertificateValidationCallback;
                    bool accepted = appCallback != null ? appCallback(sender, cert, chain, error) : error == SslPolicyErrors.None;
                    if (accepted)
                    {
                        return true;
                    }

                    var httpRequestSender = (HttpWebRequest)sender;
                    var errorMessage = $"{LoggerPrefix} {httpRequestSender.Method} request to '{httpRequestSender.Address}' failed. " +
                        $"Reason: Certificate failure. Error: {error}";
                    _logger.Error(CleanString(errorMessage));

                    return false;
                };
            }
            catch (Exception ex)
            {
                _logger.Error(CleanString($"{LoggerPrefix}[GetResponsePrefix] Unhandled exception: {ex}"));
            }
        }

        /// <summary>
        /// Only status 200 counts as success here: a response that returns normally with 204, for
        /// example, is logged as a warning with the elapsed time, while a 200 is logged at debug
        /// level.
        /// </summary>
        private static void GetResponsePostfix(HttpWebRequest __instance, WebResponse __result, Stopwatch __state)
        {
            try
            {
                if (__result is HttpWebResponse httpWebResponse)
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        var warningMessage = $"{LoggerPrefix} {__instance.Method} request to '{__instance.Address}' failed. " +
                            $"Status code: {httpWebResponse.StatusCode}. Took {__state.ElapsedMilliseconds}ms";

                        _logger.Warn(CleanString(warningMessage));
                    }
                    else
                    {
                        var debugMessage = $"{LoggerPrefix} {__instance.Method} request to '{__instance.Address}' took " +
                            $"{__state.ElapsedMilliseconds}ms. Status code: {httpWebResponse.StatusCode}.";

                        _logger.Debug(CleanString(debugMessage));
                    }
                }

                // The header dump is built only at trace level, and each piece goes through
                // CleanString before the Authorization value is masked.
                if (_logger.IsTraceEnabled)
                {
                    var traceMessage = new StringBuilder();
                    traceMessage.Append(CleanString($"Request Headers: \r\n{__instance.Headers}\r\n"));
                    traceMessage.Append(CleanString($"Request timeout value: {__instance.Timeout}\r\n"));
                    traceMessage.Append(CleanString($"Response Headers: \r\n{__result.Headers}\r\n"));

                    string authHeader = __instance.Headers["Authorization"];
                    // For a header "Basic abc" the text "Basic abc" becomes "Basic *****"; any
                    // other non-empty Authorization value, such as a bearer token, is replaced
                    // whole with "*****".
                    if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith(BasicAuthPrefix))
                    {
                        var encodedAuthValue = authHeader.Substring(BasicAuthPrefix.Length);
                        traceMessage.Replace(BasicAuthPrefix + encodedAuthValue, "Basic *****");
                    }
                    else if (!string.IsNullOrEmpty(authHeader))
                    {
                        traceMessage.Replace(authHeader, "*****");
                    }

                    _logger.Trace($"{LoggerPrefix} {traceMessage}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(CleanString($"{LoggerPrefix}[GetResponsePostfix] Unhandled exception: {ex}"));
            }
        }

        /// <summary>
        /// Runs after GetResponse whether or not it threw, and __exception is null on success, so
        /// it returns at once; a WebException without a response logs an empty URI through the
        /// null-conditional.
        /// </summary>
        private static void GetResponseFinalizer(Exception __exception, Stopwatch __state)
        {
            if (__exception == null)
            {
                return;
            }

            try
            {
                if (__exception is WebException exception)
                {
                    _logger.Error(CleanString($"{LoggerPrefix} Request to '{exception.Response?.ResponseUri}' " +
                        $"failed. Took {__state.ElapsedMilliseconds}ms. Exception: {__exception}"));
                }
                else
                {
                    _logger.Error(CleanString($"{LoggerPrefix} Request failed. Took {__state.ElapsedMilliseconds}ms. " +
                        $"Exception: {__exception}"));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(CleanString($"{LoggerPrefix}[GetResponseFinalizer] Unhandled exception: {ex}"));
            }
        }

        /// <summary>
        /// Runs after GetRequestStream and EndGetRequestStream; when tracing is off at that moment
        /// the caller keeps the original stream, otherwise the ref result is replaced with a
        /// StreamWrapper around it.
        /// </summary>
        private static void GetRequestStreamPostfix(ref Stream __result)
        {
            if (!_logger.IsTraceEnabled)
            {
                return;
            }

            try
            {
                StreamWrapper wrappedStream = new StreamWrapper(__result)
                {
                    LogStream = stream =>
                    {
                        try
                        {
                            // Rewinds before reading so the whole body is logged as UTF-8, then
                            // rewinds again so the stream is left at position 0 for any later
                            // reader.
                            stream.Seek(0, SeekOrigin.Begin);
                            _logger.Trace(CleanString($"[HttpLogging] Request content: \r\n{Encoding.UTF8.GetString(stream.ToArray())}"));
                            stream.Seek(0, SeekOrigin.Begin);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(CleanString($"{LoggerPrefix}[GetRequestStreamPostfix] Cannot read request stream: {ex}"));
                        }
                    }
                };

                // Assigning the ref parameter makes the caller receive the wrapper instead of the
                // original stream.
                __result = wrappedStream;
            }
            catch (Exception ex)
            {
                _logger.Error(CleanString($"{LoggerPrefix}[GetRequestStreamPostfix] Unhandled exception: {ex}"));
            }
        }

        /// <summary>
        /// Both branches copy the whole body into a MemoryStream, log it as UTF-8 text, rewind it
        /// and hand it to the caller in place of the original, which has by then been read to its
        /// end.
        /// </summary>
        private static void GetResponseStreamPostfix(WebResponse __instance, ref Stream __result)
        {
            try
            {
                //Trying to prevent reading a stream that may break library behaviour
                //Since this stream wrapper will be enabled when there's http failure
                if (__instance is HttpWebResponse httpWebResponse && httpWebResponse.StatusCode != HttpStatusCode.OK)
                {
                    // Error bodies are logged only for Content-Type values starting with text/xml,
                    // application/json or text/html; "application/json; charset=utf-8" passes,
                    // while "application/problem+json" or a missing header leaves the stream
                    // alone.
                    if (string.IsNullOrEmpty(__instance.Headers["Content-Type"]) ||
                        !(__instance.Headers["Content-Type"].StartsWith("text/xml") ||
                        __instance.Headers["Content-Type"].StartsWith("application/json") ||
                        __instance.Headers["Content-Type"].StartsWith("text/html")))
                    {
                        return;
                    }

                    MemoryStream ms = new MemoryStream();
                    __result.CopyTo(ms);
                    ms.Seek(0, SeekOrigin.Begin);

                    // This copy is logged at error level whatever the trace setting, together with
                    // method, URI and status.
                    _logger.Error(CleanString($"{LoggerPrefix} {httpWebResponse.Method} request to '{httpWebResponse.ResponseUri}' " +
                        $"failed. Status code: {httpWebResponse.StatusCode}. ") + CleanString($"Response content: \r\n{Encoding.UTF8.GetString(ms.ToArray())}"));

                    ms.Seek(0, SeekOrigin.Begin);
                    __result = ms;
                }
                else
                {
                    // Successful or non-HTTP responses are buffered only at trace level, and
                    // unlike the error branch they do not accept text/html.
                    if (!_logger.IsTraceEnabled)
                    {
                        return;
                    }

                    if (string.IsNullOrEmpty(__instance.Headers["Content-Type"]) ||
                        !(__instance.Headers["Content-Type"].StartsWith("text/xml") ||
                        __instance.Headers["Content-Type"].StartsWith("application/json")))
                    {
                        return;
                    }

                    // Any Content-Encoding, such as gzip, means the raw bytes are not plain text,
                    // so the stream is left unbuffered and only a note is traced.
                    if (!string.IsNullOrEmpty(__instance.Headers["Content-Encoding"]))
                    {
                        _logger.Trace("[HttpLogging] Cannot read response stream. Content is encoded.");
                        return;
                    }

                    MemoryStream ms = new MemoryStream();
                    __result.CopyTo(ms);
                    ms.Seek(0, SeekOrigin.Begin);

                    _logger.Trace(CleanString($"[HttpLogging] Response content: \r\n{Encoding.UTF8.GetString(ms.ToArray())}"));
                    ms.Seek(0, SeekOrigin.Begin);
                    __result = ms;
                }
            }
            catch (Exception ex)
            {
                // If the copy fails before the assignment, the caller keeps the original stream at
                // whatever position the failed copy left it.
                _logger.Error(CleanString($"{LoggerPrefix}[GetResponseStreamPostfix] Unhandled exception: {ex}"));
            }
        }

        // Refer to: https://logging.apache.org/log4net/release/manual/configuration.html#log4net as to why we're
        // Replacing { with {{ and } with }} as a "fix" for the error when { is used without }.
        private static string CleanString(string input) => input.Replace("{", "{{").Replace("}", "}}");

    }
}

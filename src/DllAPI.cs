/*
 * Sends JSON requests to functions exported by the native IQEntAPI.DLL and turns their replies
 * into parsed JSON for the rest of the API class. MakeAPICall points the Windows DLL search path
 * at a configured directory and serializes the request. It logs a redacted preview, invokes
 * whichever native function it is handed, copies and frees the returned ANSI buffer, and then
 * returns a JObject. It returns null for an empty or error result and throws on a null, blank or
 * unparseable reply. AddPaging and IsRepeatPage serve callers that page through results: one
 * writes limit and offset fields into a request, the other spots a page whose first record matches
 * the previous page's.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TeltaVio
{
    partial class DllAPI : API
    {
        /// <summary>
        /// Adds a directory to the search path Windows uses when loading DLLs; MakeAPICall sets it
        /// before each native call, since IQEntAPI.DLL is loaded on the first call into it.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool SetDllDirectory(string directory);

        /// <summary>
        /// Releases a buffer the DLL handed back through aResult; ConvertAPIResponse calls it only
        /// after the text has been copied out.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern void IQ_API_Free_PChar(
              IntPtr aChar);
        /// <summary>
        /// Each request and submit entry point shares one shape: the request string marshalled as
        /// ANSI (LPStr overrides CharSet.Unicode), its length, an out pointer to the result buffer
        /// and a ref result length, with an int status that MakeAPICall treats as success when 0.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int IQ_API_Request_Debtor_Attributes(
            [MarshalAs(UnmanagedType.LPStr)] string aParam,
             int aParamLength,
             out IntPtr aResult,
            ref int aResultLength);
        [DllImport("IQEntAPI.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int IQ_API_Request_Stock_Attributes(
            [MarshalAs(UnmanagedType.LPStr)] string aParam,
             int aParamLength,
             out IntPtr aResult,
            ref int aResultLength);
        [DllImport("IQEntAPI.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int IQ_API_Request_Debtor_Price_List(
            [MarshalAs(UnmanagedType.LPStr)] string aParam,
             int aParamLength,
             out IntPtr aResult,
            ref int aResultLength);
        [DllImport("IQEntAPI.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int IQ_API_Request_Stock_ContractPricing(
            [MarshalAs(UnmanagedType.LPStr)] string aParam,
             int aParamLength,
             out IntPtr aResult,
            ref int aResultLength);
        [DllImport("IQEntAPI.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int IQ_API_Request_Stock_ContractPricing_Itemized(
            [MarshalAs(UnmanagedType.LPStr)] string aParam,
             int aParamLength,
             out IntPtr aResult,
            ref int aResultLength);
        [DllImport("IQEntAPI.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int IQ_API_Request_Promotion(
            [MarshalAs(UnmanagedType.LPStr)] string aParam,
             int aParamLength,
             out IntPtr aResult,
            ref int aResultLength);
        [DllImport("IQEntAPI.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int IQ_API_Request_Document_Sales_Order(
            [MarshalAs(UnmanagedType.LPStr)] string aParam,
             int aParamLength,
             out IntPtr aResult,
            ref int aResultLength);
        /// <summary>
        /// Same shape as the other entry points, so it can be passed to MakeAPICall like any of
        /// them.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int IQ_API_Request_GenericSQL(
            [MarshalAs(UnmanagedType.LPStr)] string aParam,
             int aParamLength,
             out IntPtr aResult,
            ref int aResultLength);
        [DllImport("IQEntAPI.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int IQ_API_Request_Document_Invoice(
            [MarshalAs(UnmanagedType.LPStr)] string aParam,
             int aParamLength,
             out IntPtr aResult,
            ref int aResultLength);
        [DllImport("IQEntAPI.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int IQ_API_Request_Stock_MajorDepartment_Attributes(
            [MarshalAs(UnmanagedType.LPStr)] string aParam,
             int aParamLength,
             out IntPtr aResult,
            ref int aResultLength);
        [DllImport("IQEntAPI.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int IQ_API_Submit_Document_Sales_Order(
            [MarshalAs(UnmanagedType.LPStr)] string aParam,
             int aParamLength,
             out IntPtr aResult,
            ref int aResultLength);
        [DllImport("IQEntAPI.DLL", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int IQ_API_Submit_Document_Quote(
            [MarshalAs(UnmanagedType.LPStr)] string aParam,
             int aParamLength,
             out IntPtr aResult,
            ref int aResultLength);

        /// <summary>
        /// Forwards isTesting to the base API constructor unchanged.
        /// </summary>
        public DllAPI(bool isTesting) : base(isTesting) { }

        /// <summary>
        /// Returns a JObject on success and null when the DLL reports an error or an empty result.
        /// It throws when the reply is a null pointer, blank text or invalid JSON, so callers must
        /// handle both null and exceptions.
        /// </summary>
        private dynamic MakeAPICall(object messageJson, IQ_Func<string, int, IntPtr, int, int> apiMethod)
        {
            // If the key is absent Get yields null, and SetDllDirectory(null) restores the default
            // DLL search order.
            var enterpriseDir = ConfigurationManager.AppSettings.Get("IQ Enterprise Directory");
            SetDllDirectory(enterpriseDir);

            Logger.instance.Log($"[DLL] IQ Enterprise Directory: {enterpriseDir}");
            Logger.instance.Log($"[DLL] Current directory: {Environment.CurrentDirectory}");
            Logger.instance.Log($"[DLL] Process bitness: {(Environment.Is64BitProcess ? "x64" : "x86")}");

            int callResult;
            string response;
            System.IntPtr resultPtr;
            int resultLength = 0;

            // The length passed to the DLL is a count of characters, not bytes; a request
            // containing "é" has Length 1 but 2 UTF-8 bytes, which is why both counts are logged
            // below.
            string messageText = JsonConvert.SerializeObject(messageJson);
            int messageLength = messageText.Length;

            Logger.instance.Log($"[DLL API] Calling \"{apiMethod.Method.Name}\"");
            Logger.instance.Log($"[DLL API] Request length: {messageLength}");
            Logger.instance.Log($"[DLL API] Request length (utf8 bytes): {Encoding.UTF8.GetByteCount(messageText)}");
            // Preview building sits in its own try with an empty catch, so a failure here only
            // loses the log line and never blocks the native call.
            try
            {
                // Avoid dumping full tokens/passwords into logs; redact the whole request (escaped
                // quotes included), then show the first 800 characters only
                string preview = System.Text.RegularExpressions.Regex.Replace(messageText, "(\\\"IQ_User_Password\\\"\\s*:\\s*\\\")(?:[^\\\"\\\\]|\\\\.)*(\\\")", "$1***REDACTED***$2", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // The pattern also skips escaped quotes inside the value, so
                // "IQ_Partner_Passphrase": "a\"b" is logged as "IQ_Partner_Passphrase":
                // "***REDACTED***".
                preview = System.Text.RegularExpressions.Regex.Replace(preview, "(\\\"IQ_Partner_Passphrase\\\"\\s*:\\s*\\\")(?:[^\\\"\\\\]|\\\\.)*(\\\")", "$1***REDACTED***$2", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // A 1000-character preview is cut to its first 800 characters plus "...", 803 in
                // all.
                preview = preview.Length > 800 ? preview.Substring(0, 800) + "..." : preview;
                Logger.instance.Log($"[DLL API] Request preview (redacted):\n{preview}");
            }
            catch { }

            // resultLength goes in as 0 and the DLL sets it together with resultPtr to describe
            // the buffer it allocated.
            callResult = apiMethod(messageText, messageLength, out resultPtr, ref resultLength);
            Logger.instance.Log($"[DLL API] \"{apiMethod.Method.Name}\" returned callResult={callResult}, resultLength={resultLength}, resultPtr=0x{resultPtr.ToInt64():X}");

            // Some endpoints may return an empty result when no records match, while still returning call result 0.
            // Treat that as an empty result set.
            if (callResult == 0 && resultLength == 0)
            {
                // Returning null here matches the error path below, so callers see no difference
                // between "no rows" and a failed call.
                Logger.instance.Log($"[DLL API] \"{apiMethod.Method.Name}\" returned resultLength=0 with callResult=0. Treating as empty result set.");
                // Free memory if the DLL allocated it but produced an empty string.
                try { IQ_API_Free_PChar(resultPtr); } catch { }
                return null;
            }

            try
            {
                // ConvertAPIResponse frees the native buffer itself; on an exception it is logged
                // with the method name and rethrown with its stack intact.
                response = ConvertAPIResponse(resultPtr, resultLength);
            }
            catch (Exception ex)
            {
                Logger.instance.Log($"[DLL API] Exception converting response for \"{apiMethod.Method.Name}\": {ex}");
                throw;
            }

            // If we got a null response string (ConvertAPIResponse returned null), that's a fatal shape issue for callers
            // expecting a JSON object. Log explicitly.
            if (response == null)
            {
                Logger.instance.Log($"[DLL API] \"{apiMethod.Method.Name}\" response string is NULL");
                // Reached only when resultPtr was zero while resultLength was non-zero, because
                // the zero-length case returned earlier.
                throw new Exception($"\"{apiMethod.Method.Name}\" returned a null response string.");
            }

            Logger.instance.Log($"[DLL API] \"{apiMethod.Method.Name}\" response length (string): {response.Length}");
            string responsePreview = (response.Length > 800) ? response.Substring(0, 800) : response;
            Logger.instance.Log($"[DLL API] \"{apiMethod.Method.Name}\" response preview:\n{responsePreview}");
            // A non-zero status means the response should hold error items under
            // iq_api_error[0].iq_error_data.iq_error_data_items, and each one is logged.
            if (callResult != 0)
            {
                dynamic errors;

                try
                {
                    dynamic responseJson = JsonConvert.DeserializeObject(response);
                    errors = responseJson.iq_api_error[0].iq_error_data.iq_error_data_items;
                }
                catch (Exception e)
                {
                    // If that path is missing or the text is not JSON, the raw response is wrapped
                    // as the lone item of a JArray, so the loop below logs it whole.
                    Logger.instance.Log($"Warning: Error extracting error description from response [{responsePreview}]. Encountered exception {e.Message}.");

                    // This makeshift JArray allows us to output the entire response below.
                    errors = new JArray
                    {
                        response
                    };
                }

                // Write out detailed logging for all included errors.
                foreach (var error in errors)
                {
                    string iq_error_description = null;
                    // A JObject item without iq_error_description gives null here, while the
                    // string item from the fallback throws and is caught; both then log the item's
                    // ToString().
                    try { iq_error_description = (string)error.iq_error_description; } catch { }
                    Logger.instance.Log($"Error calling DLL API method \"{apiMethod.Method.Name}\": {iq_error_description ?? error.ToString()}");
                }

                // Errors are logged but not thrown, so the caller only sees null.
                return null;
            }

            // callResult == 0: treat empty/whitespace response as a real error (DLL should always return JSON when callResult==0)
            if (string.IsNullOrWhiteSpace(response))
            {
                // Reachable only when resultLength was non-zero, for example a buffer holding
                // nothing but spaces.
                Logger.instance.Log($"[DLL API] ERROR: \"{apiMethod.Method.Name}\" returned empty/whitespace response despite callResult=0");
                throw new Exception($"\"{apiMethod.Method.Name}\" returned an empty response (callResult=0).");
            }

            // Parse JSON with an explicit guard so we can log useful diagnostics and preserve stack trace.
            try
            {
                // JObject.Parse accepts only a top-level object; a top-level array throws and is
                // rethrown after the logging below.
                return JObject.Parse(response);
            }
            catch (Exception ex)
            {
                Logger.instance.Log($"[DLL API] ERROR: JSON parse failed for \"{apiMethod.Method.Name}\". Exception: {ex.Message}");
                Logger.instance.Log($"[DLL API] \"{apiMethod.Method.Name}\" non-JSON/invalid JSON response preview:\n{responsePreview}");
                throw;
            }
        }

        // Reads the DLL's result, an ANSI char buffer of resultLength bytes, as a string and frees
        // it. Null for a zero pointer.
        private static string ConvertAPIResponse(IntPtr resultPtr, int resultLength)
        {
            if (resultPtr == IntPtr.Zero)
            {
                return null;
            }

            // Exactly resultLength bytes are copied, so the string's length comes from the DLL's
            // count rather than from a terminating null.
            string response = Marshal.PtrToStringAnsi(resultPtr, resultLength);
            IQ_API_Free_PChar(resultPtr);
            return response;
        }

        // Helper used by DLL mode to page API calls.
        private static void AddPaging(JObject innerJson, int recordLimit, int recordOffset)
        {
            // Any paging values already in the object are overwritten.
            innerJson["record_limit"] = recordLimit;
            innerJson["record_offset"] = recordOffset;

            // Some endpoints use record_Offset instead of record_offset.
            innerJson["record_Offset"] = recordOffset;
        }

        /// <summary>
        /// Returns true when this page's first record, serialized without whitespace, equals the
        /// first record of the page before; otherwise it stores the new signature for the next
        /// call. For example, if offsets 0 and 100 both start with {"id":1}, the call for offset
        /// 100 returns true.
        /// </summary>
        private static bool IsRepeatPage(dynamic rawData, ref string lastFirstRecordSig, string context, int recordOffset, int recordLimit)
        {
            try
            {
                // Null or empty pages return false and leave the stored signature unchanged, so
                // the next non-empty page is compared against the last one seen.
                if (rawData == null) return false;
                if (rawData.Count == 0) return false;

                // Use the first JSON record as a lightweight "page signature".
                // If this repeats across consecutive offsets, IQ has likely ignored paging and we must break.
                string sig = ((JToken)rawData[0]).ToString(Newtonsoft.Json.Formatting.None);

                // An empty stored signature means no earlier page, so the first page is never
                // reported as a repeat.
                if (!string.IsNullOrEmpty(lastFirstRecordSig) && sig == lastFirstRecordSig)
                {
                    Logger.instance.Log($"Warning: Paging for {context} appears stuck (same first record as previous page). Breaking to avoid duplicate exports. Offset={recordOffset}, Limit={recordLimit}.");
                    return true;
                }

                lastFirstRecordSig = sig;
                return false;
            }
            catch
            {
                // Any exception, such as data that cannot be indexed or counted, yields false, so
                // a caller keeps paging rather than stopping.
                return false;
            }
        }
    }
}

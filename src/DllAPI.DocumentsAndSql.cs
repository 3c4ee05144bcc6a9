/*
 * Sends document requests and submissions to the IQ DLL and turns its replies into results for the
 * caller. Invoice, sales-order and SQL requests put the GetAuthElements JSON into an ApiRequest
 * and hand it to MakeAPICall with the matching DLL function; each then returns one nested member
 * of the dynamic reply. Invoices and sales orders are sanitized unless isTesting is set. Order and
 * quote submissions wrap the caller's XML with auth and override elements and call the DLL
 * directly. On a non-zero return code they turn the XML reply into error strings; null means
 * success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Configuration;
using System.Reflection.PortableExecutable;

namespace TeltaVio
{
    partial class DllAPI : API
    {
        public override object RequestInvoices()
        {
            // Only the exact lowercase text "true" turns filtering on, so a missing key or "True"
            // leaves invoices unfiltered.
            bool filterInvoices = ConfigurationManager.AppSettings.Get("Filter Invoices") == "true";
            Logger.instance.Log(string.Format("[Invoices] Filter Invoices: {0}", filterInvoices));
            JObject iqAuthElements = GetAuthElements();

            if (filterInvoices)
            {
                // A missing or non-numeric "Invoice Days" value makes int.Parse throw, and the
                // process then ends with exit code 1 instead of sending an unfiltered request.
                int invoiceDays = 0;
                try
                {
                    invoiceDays = int.Parse(ConfigurationManager.AppSettings.Get("Invoice Days"));
                }
                catch (Exception)
                {
                    Logger.instance.Log("Error: Invalid number of invoice days.");
                    Environment.Exit(1);
                }

                // With Invoice Days set to 30, fromDate is the day 30 days before today as
                // yyyy-MM-dd, and the filter asks for INVDATE strictly after it. A negative
                // setting moves the date into the future.
                string fromDate = DateTime.Today.AddDays(-invoiceDays).ToString("yyyy-MM-dd");
                // The filter keys go into the same JObject as the auth elements, so the DLL gets
                // them in one payload.
                iqAuthElements.Add("Filter_Type", "EAPIFilter_Text");
                iqAuthElements.Add("Text_Filter", "INVDATE > '" + fromDate + "'");
                Logger.instance.Log(string.Format("[Invoices] Invoice Days: {0}", invoiceDays));
                Logger.instance.Log("[Invoices] Text_Filter: INVDATE > '" + fromDate + "'");
            }

            ApiRequest<RequestPayload<JObject>> request = new ApiRequest<RequestPayload<JObject>>(new RequestPayload<JObject>(iqAuthElements));
            dynamic result = MakeAPICall(request, new IQ_Func<string, int, IntPtr, int, int>(IQ_API_Request_Document_Invoice));
            // Drills into the reply only when MakeAPICall returned something; the intermediate
            // members are read without further null checks.
            result = result == null ? result : result.iq_api_result_data.iq_root_json.processing_documents;

            // In testing mode the raw processing_documents value is returned unsanitized.
            if (result != null && !isTesting)
            {
                return SanitizeInvoices(result);
            }

            return result;
        }

        public override List<string> SubmitOrder(XElement order)
        {
            // Sets where native libraries are looked up before the direct DLL call below.
            SetDllDirectory(ConfigurationManager.AppSettings.Get("IQ Enterprise Directory"));

            // The order must have a direct Document child, or doc is null and Add throws.
            // Cashier_Number is appended to the caller's own element, so the caller's order is
            // changed too.
            XElement doc = order.Element("Document");
            doc.Add(new XElement("Cashier_Number", ConfigurationManager.AppSettings.Get("Cashier Number")));

            //IQ_Overrides element can contain one or more override codes to force the processing of the order to complete event
            //if there is a critical error issue
            XElement submitOrder = new XElement("IQ_API",
                new XElement("IQ_API_Submit_Document_Sales_Order",
                    GetAuthElementsXML(),
                    new XElement("IQ_Overrides", GetOrderOverrides()),
                    new XElement("IQ_Submit_Data",
                        new XElement("IQ_Root_XML", order)
            )));

            // The length passed to the DLL is the character count of this indented XML text.
            string str = submitOrder.ToString();

            int submitOrderParamLength = str.Length;
            IntPtr submitOrderPtr;
            int submitOrderLength = 0;

            // The DLL fills the out pointer and ref length with its reply; a return code of 0
            // means the order was accepted.
            int callResult = IQ_API_Submit_Document_Sales_Order(str, submitOrderParamLength, out submitOrderPtr, ref submitOrderLength);
            string resultString = ConvertAPIResponse(submitOrderPtr, submitOrderLength);

            if (callResult != 0)
            {
                List<string> errors = new List<string>();
                // Stays empty if parsing fails before the code is read, so the first returned
                // entry can be an empty string.
                string main_err = "";

                try
                {
                    XElement xRoot = XElement.Parse(resultString);
                    // When there is no IQ_Error_Code element, First throws. Control then goes to
                    // the catch, so the raw reply becomes the only detail entry.
                    string IQ_error_code = xRoot.Descendants("IQ_Error_Code")?.First()?.Value;

                    //Retrieve error description from IQ_Error_Code
                    if (int.TryParse(IQ_error_code, out int iqErrorCode))
                    {
                        // A numeric code gets its description appended; non-numeric text is kept
                        // as it came.
                        string iqErrorDescription = IQApiErrorHelper.GetIQErrorNote(iqErrorCode);
                        main_err = $"IQ Error Code: {IQ_error_code} - {iqErrorDescription}";
                    }
                    else
                    {
                        main_err = $"IQ Error Code: {IQ_error_code}";
                    }

                    //Retrieve error description from IQ_Error_Description
                    var IQ_error_desc = from desc in xRoot.Descendants("IQ_Error_Description")
                                        select desc.Value;
                    // Each IQ_Error_Description anywhere in the reply becomes one entry, in
                    // document order.
                    foreach (string item in IQ_error_desc)
                    {
                        errors.Add("IQ Error Description: " + item);
                    }

                    //Retrieve error description from Error_Description
                    var doc_error = xRoot.Descendants("Error_Description").Zip(xRoot.Descendants("Error_Code"),
                                   (desc, code) => new
                                   {
                                       Description = desc.Value,
                                       Code = int.Parse(code.Value)
                                   });
                    // Zip pairs Error_Description and Error_Code elements by position and stops at
                    // the shorter list, so three descriptions and two codes give two lines. A
                    // non-numeric code throws here, keeping entries already added.
                    foreach (var item in doc_error)
                    {
                        string code_desc = IQApiErrorHelper.GetDocumentErrorDescription(item.Code);
                        string submissionError = $"Line Error Code: {item.Code} - {code_desc} - Details: {item.Description}";
                        errors.Add(submissionError);
                    }


                } catch (Exception e)
                {
                    // The raw reply is appended after any entries collected before the exception.
                    Logger.instance.Log($"Warning: Error extracting error description from response [{ resultString }]. Encountered exception { e.Message }.");
                    errors.Add(resultString);
                }

                //IQ_API_Submit_Document_Sales_Order specific logging
                foreach (string err in errors)
                {
                    // Logged before the main error is inserted, so that line is not in these log
                    // entries.
                    Logger.instance.Log($"Error calling DLL API method \"IQ_API_Submit_Document_Sales_Order\": {err}");
                }
                // Callers get the main error first, then the details; success returns null rather
                // than an empty list.
                errors.Insert(0, main_err);
                return errors;
            } else
            {
                return null;
            }
        }

        /// <summary>
        /// Follows the same path as SubmitOrder, but uses the quote envelope and quote overrides
        /// and logs both the quote and the raw reply on every call.
        /// </summary>
        public override List<string> SubmitQuote(XElement quote)
        {
            SetDllDirectory(ConfigurationManager.AppSettings.Get("IQ Enterprise Directory"));

            XElement doc = quote.Element("Document");
            // As with orders, a missing Document child makes Add throw, and the caller's quote is
            // changed.
            doc.Add(new XElement("Cashier_Number", ConfigurationManager.AppSettings.Get("Cashier Number")));

            //IQ_Overrides element can contain one or more override codes to force the processing of the quote to complete event
            //if there is a critical error issue
            XElement submitQuote = new XElement("IQ_API",
                new XElement("IQ_API_Submit_Document_Quote",
                    GetAuthElementsXML(),
                    new XElement("IQ_Overrides", GetQuoteOverrides()),
                    new XElement("IQ_Submit_Data",
                        new XElement("IQ_Root_XML", quote)
            )));

            string str = submitQuote.ToString();
            Logger.instance.Log($"Message xml returned:");
            // Logs only the caller's quote element, not the envelope with auth elements.
            Logger.instance.Log(quote.ToString());

            int submitQuoteParamLength = str.Length;
            IntPtr submitQuotePtr;
            int submitQuoteLength = 0;

            // Zero means success; anything else goes to the error parsing below.
            int callResult = IQ_API_Submit_Document_Quote(str, submitQuoteParamLength, out submitQuotePtr, ref submitQuoteLength);
            string resultString = ConvertAPIResponse(submitQuotePtr, submitQuoteLength);
            Logger.instance.Log($"resultString returned:");
            Logger.instance.Log(resultString);

            if (callResult != 0)
            {
                List<string> errors = new List<string>();
                string main_err = "";

                try
                {
                    XElement xRoot = XElement.Parse(resultString);
                    // With no IQ_Error_Code element, First throws and the raw reply becomes the
                    // only detail entry.
                    string IQ_error_code = xRoot.Descendants("IQ_Error_Code")?.First()?.Value;

                    //Retrieve error description from IQ_Error_Code
                    if (int.TryParse(IQ_error_code, out int iqErrorCode))
                    {
                        string iqErrorDescription = IQApiErrorHelper.GetIQErrorNote(iqErrorCode);
                        main_err = $"IQ Error Code: {IQ_error_code} - {iqErrorDescription}";
                    }
                    else
                    {
                        main_err = $"IQ Error Code: {IQ_error_code}";
                    }

                    //Retrieve error description from IQ_Error_Description
                    var IQ_error_desc = from desc in xRoot.Descendants("IQ_Error_Description")
                                        select desc.Value;
                    foreach (string item in IQ_error_desc)
                    {
                        errors.Add("IQ Error Description: " + item);
                    }

                    //Retrieve error description from Error_Description
                    var doc_error = xRoot.Descendants("Error_Description").Zip(xRoot.Descendants("Error_Code"),
                                    (desc, code) => new
                                    {
                                        Description = desc.Value,
                                        Code = int.Parse(code.Value)
                                    });
                    // Codes and descriptions are paired by position; a non-numeric code throws and
                    // ends collection.
                    foreach (var item in doc_error)
                    {
                        string code_desc = IQApiErrorHelper.GetDocumentErrorDescription(item.Code);
                        string submissionError = $"Line Error Code: {item.Code} - {code_desc} - Details: {item.Description}";
                        errors.Add(submissionError);
                    }


                }
                catch (Exception e)
                {
                    Logger.instance.Log($"Warning: Error extracting error description from response [{ resultString }]. Encountered exception { e.Message }.");
                    errors.Add(resultString);
                }

                //IQ_API_Submit_Document_Quote specific logging
                foreach (string err in errors)
                {
                    Logger.instance.Log($"Error calling DLL API method \"IQ_API_Submit_Document_Quote\": {err}");
                }
                // The main error goes first; if parsing failed early it is an empty string.
                errors.Insert(0, main_err);
                return errors;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Each setting counts only when it is exactly "true". Enabled overrides come in a fixed
        /// order, and with none enabled the envelope carries an empty IQ_Overrides element.
        /// </summary>
        private List<XElement> GetOrderOverrides()
        {
            List<XElement> overrides = new List<XElement>();
            // Setting names are shared with GetQuoteOverrides, so a change here affects quotes
            // too.
            bool overrideNS = ConfigurationManager.AppSettings.Get("Override negative stock") == "true";
            bool overrideAH = ConfigurationManager.AppSettings.Get("Override account on hold") == "true";
            bool overrideSH = ConfigurationManager.AppSettings.Get("Override stock on hold") == "true";
            bool overrideRH = ConfigurationManager.AppSettings.Get("Override sales rep on hold") == "true";
            bool overrideRI = ConfigurationManager.AppSettings.Get("Override sales rep invalid") == "true";

            if (overrideNS) {
                overrides.Add(new XElement("IQ_Import_Data_Error", "ideNegativeStock"));
            }
            if (overrideAH)
            {
                overrides.Add(new XElement("IQ_Import_Data_Error", "ideAccountOnHold"));
            }
            if (overrideSH)
            {
                overrides.Add(new XElement("IQ_Import_Data_Error", "ideStockOnHold"));
            }
            if (overrideRH)
            {
                overrides.Add(new XElement("IQ_Import_Data_Error", "ideRepOnHold"));
            }
            if (overrideRI)
            {
                overrides.Add(new XElement("IQ_Import_Data_Error", "ideInvalidLineRep"));
            }

            return overrides;
        }

        /// <summary>
        /// Reads only the first three of the order settings, so the two sales-rep settings have no
        /// effect on quotes.
        /// </summary>
        private List<XElement> GetQuoteOverrides()
        {
            List<XElement> overrides = new List<XElement>();
            bool overrideNS = ConfigurationManager.AppSettings.Get("Override negative stock") == "true";
            bool overrideAH = ConfigurationManager.AppSettings.Get("Override account on hold") == "true";
            bool overrideSH = ConfigurationManager.AppSettings.Get("Override stock on hold") == "true";

            if (overrideNS)
            {
                overrides.Add(new XElement("IQ_Import_Data_Error", "ideNegativeStock"));
            }
            if (overrideAH)
            {
                overrides.Add(new XElement("IQ_Import_Data_Error", "ideAccountOnHold"));
            }
            if (overrideSH)
            {
                overrides.Add(new XElement("IQ_Import_Data_Error", "ideStockOnHold"));
            }

            // An empty list yields an empty IQ_Overrides element in the quote envelope.
            return overrides;
        }

        public override object RequestGenericSQL(string sql)
        {
            JObject iqAuthElements = GetAuthElements();
            // The SQL text is passed unchanged as IQ_SQL_Text inside the auth payload.
            iqAuthElements.Add("IQ_SQL_Text", sql);
            ApiRequest<RequestPayload<JObject>> request = new ApiRequest<RequestPayload<JObject>>(new RequestPayload<JObject>(iqAuthElements));

            dynamic result = MakeAPICall(request, new IQ_Func<string, int, IntPtr, int, int>(IQ_API_Request_GenericSQL));
            // Returns the records member without sanitizing, or null when MakeAPICall returned
            // null.
            return result == null ? null : result.iq_api_result_data.records;
        }

        public override object RequestSalesOrders()
        {
            // Unlike invoices, no date filter is added, so the request carries only the auth
            // elements.
            JObject iqAuthElements = GetAuthElements();
            ApiRequest<RequestPayload<JObject>> request = new ApiRequest<RequestPayload<JObject>>(new RequestPayload<JObject>(iqAuthElements));

            dynamic result = MakeAPICall(request, new IQ_Func<string, int, IntPtr, int, int>(IQ_API_Request_Document_Sales_Order));
            // Reaches the same nested processing_documents member as the invoice request.
            result = result == null ? result : result.iq_api_result_data.iq_root_json.processing_documents;

            // Sanitized like invoices unless isTesting is set, in which case the raw value is
            // returned.
            if (result != null && !isTesting)
            {
                return SanitizeSalesOrders(result);
            }

            return result;
        }
    }
}

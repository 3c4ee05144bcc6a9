/*
 * Pages through the debtor attribute API, sanitizing each page unless testing and handing it to
 * the exporter as one chunk of a large export. The loop ends on a repeated page, a null result, or
 * a page with fewer debtors than requested, and that last export call carries done = true. The
 * value returned is whatever the final pass left in result.
 */
using CsvHelper;
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;


namespace TeltaVio
{
    internal partial class DllAPI: API
    {
        public override dynamic RequestContacts()
      {
         // count is both the page size and the short-page threshold; start advances by it each
         // pass, so offsets run 0, 100, 200.
         var count = 100;
         var start = 0;
                dynamic result = "";
                bool done = false;
                string lastPage = null;

        while (true)
        {
                var parameters = GetAuthElements();
                AddPaging(parameters, count, start);
                var request = new ApiRequest<RequestPayload<JObject>>(new RequestPayload<JObject>(parameters));
                
                dynamic response = MakeAPICall(request, new IQ_Func<string, int, IntPtr, int, int>(IQ_API_Request_Debtor_Attributes));
                var debtors = response?.iq_api_result_data.iq_root_json.debtors_master;

                result = debtors;

                // When testing, sanitizing is skipped and raw debtors are exported.
                result = result == null || isTesting ? result : SanitizeContacts(result);

           // A repeat page is dropped, and the final call ends the run with the pages before it
           if (IsRepeatPage(result, ref lastPage, "Contacts", start, count))
               {
                done = true;
                result = null;
                Exporter.ExportLargeData(result, "Contacts", done);
                break;
               }

           if (result == null)
            {
                done = true;
                Exporter.ExportLargeData(result, "Contacts", done);
                break;
            }
           // The short page is decided on the page's debtors, not on the contacts they gave
           else if (debtors.Count < count)
            {
                 done = true;
                 Exporter.ExportLargeData(result, "Contacts", done);
                 break;
            }
            else if (result.Count == count)
            {
                Exporter.ExportLargeData(result, "Contacts", done);
            }
            else
            {

                  Exporter.ExportLargeData(result, "Contacts", done);
            };
            start += count;
        };

        // Only the last page, or null, is returned; earlier pages reach the caller only through
        // the exporter.
        return result;
    }
}
}

/*
 * Fetches stock major departments page by page through the native request function. Each page is
 * sanitized outside testing and passed to the exporter. Paging stops on a repeated, null or short
 * page, and the final export call carries the end flag.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace TeltaVio
{
    partial class DllAPI : API
    {

        #region API Requests

        public override dynamic RequestStockDepartments()
        {
            // With 100, offsets run 0, 100, 200 and so on until a page returns fewer rows.
            int pageSize = 100;
            int offset = 0;

            dynamic result = "";
            bool breakOut = false;
            string lastPage = null;

            while (true)
            {
                JObject args = GetAuthElements();

                AddPaging(args, pageSize, offset);

                ApiRequest<RequestPayload<JObject>> iqRequest = new ApiRequest<RequestPayload<JObject>>(new RequestPayload<JObject>(args));

                dynamic response = MakeAPICall(iqRequest, new IQ_Func<string, int, IntPtr, int, int>(IQ_API_Request_Stock_MajorDepartment_Attributes));

                result = response?.iq_api_result_data.iq_root_json.stock_major_departments;

                if (result != null && !isTesting)
                {
                    result = SanitizeStockDepartment(result);
                }
                
                // A repeated page is discarded, so the exporter gets null with the end flag and
                // the method returns null.
                if (IsRepeatPage(result, ref lastPage, "StockDepartments", offset, pageSize))
                {
                    breakOut = true;
                    result = null;
                    Exporter.ExportLargeData(result, "StockDepartments", breakOut);
                    break;
                }                

                if (result == null)
                {
                    breakOut = true;
                    Exporter.ExportLargeData(result, "StockDepartments", breakOut);
                    break;
                }

                // A short page is treated as the last one. A full page is exported without the end
                // flag and the offset advances.
                if (result.Count < pageSize)
                {
                    breakOut = true;
                    Exporter.ExportLargeData(result, "StockDepartments", breakOut);
                    break;
                }

                Exporter.ExportLargeData(result, "StockDepartments", breakOut);
                offset += pageSize;
            }

            // Holds the last page read, or null when paging ended on a repeat or empty page.
            return result;
        }
        #endregion

    }
}

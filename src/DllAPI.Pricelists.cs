using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;

namespace TeltaVio
{
    partial class DllAPI : API
    {
        public override dynamic RequestPricelists()
        {
            var aPageSize = 100;
            var aOffset = 0;
            dynamic aPriceLists = "";
            bool aIsDone = false;
            string aLastPage = null;

            while (true)
            {
                //Get params
                JObject RequestParams = GetAuthElements();

                AddPaging(RequestParams, aPageSize, aOffset);

                //Make the request
                var request = new ApiRequest<RequestPayload<JObject>>(new RequestPayload<JObject>(RequestParams));
                var APIReturn = MakeAPICall(request, IQ_API_Request_Debtor_Price_List);


                // Any missing level in the result path, not just a null APIReturn, throws here
                // instead of ending the loop, because the navigation is dynamic.
                aPriceLists = APIReturn != null ? APIReturn.iq_api_result_data.iq_root_json.debtor_stock_pricelists : null;

                // Sanityse the data
                if (aPriceLists != null && !isTesting)
                    aPriceLists = SanitizePricelists(aPriceLists);

                // If it is a repeat page stop the loop
                if (IsRepeatPage(aPriceLists, ref aLastPage, "PriceLists", aOffset, aPageSize))
                {
                    aIsDone = true;
                    aPriceLists = null;
                    Exporter.ExportLargeData(aPriceLists, "PriceLists", aIsDone);
                    break;
                }

                // If it is a last page save the work with isDone = true.
                if (aPriceLists == null)
                {
                    aIsDone = true;
                    // A null page is still exported with the done flag set so the export gets
                    // finished.
                    Exporter.ExportLargeData(aPriceLists, "PriceLists", true);
                    break;
                }
                else if (aPriceLists.Count < aPageSize)
                {
                    aIsDone = true;
                    Exporter.ExportLargeData(aPriceLists, "PriceLists", aIsDone);
                    break;
                }
                else
                {
                    Exporter.ExportLargeData(aPriceLists, "PriceLists", aIsDone);
                    // aOffset counts records, so with a page size of 100 the requests start
                    // at 0, 100, 200 and so on.
                    aOffset += aPageSize;
                    continue;
                }

            }

            // After a repeat page this returns null; otherwise it returns only the last page
            // fetched.
            return aPriceLists;
        }
    }
}

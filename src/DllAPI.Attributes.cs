using Newtonsoft.Json.Linq;
using System;

namespace TeltaVio
{
    internal partial class DllAPI : API
    {
        #region API methods

        /// <summary>
        /// Fetches customer records page by page and exports each page, ending on a repeated, empty
        /// or short page.
        /// </summary>
        public override object RequestDebtorAttributes()
        {
            int nReturned = 100;   // Size of returned pages - this could be recorded in app.config or db on a per Client basis
            int offset = 0;
            dynamic debtors = "";
            bool isLastPage = false;
            string lastPage = null;

            for (;;)
            {
                // Auth elements are rebuilt on every pass, so each page request is self-contained.
                JObject jObjectBase = GetAuthElements();

                AddPaging(jObjectBase, nReturned, offset);

                var request = new ApiRequest<RequestPayload<JObject>>(new RequestPayload<JObject>(jObjectBase));

                // call the API
                var json = MakeAPICall(request, new IQ_Func<string, int, IntPtr, int, int>(IQ_API_Request_Debtor_Attributes));

                debtors = json?.iq_api_result_data.iq_root_json.debtors_master;

                // In test mode the raw page is kept unsanitized.
                if (!(debtors == null || isTesting))
                {
                    debtors = SanitizeDebtors(debtors);
                }

                // The lastPage signature carries over between passes by ref. A repeated page is
                // dropped unexported, so the method then returns null.
                if (IsRepeatPage(debtors, ref lastPage, "Customers", offset, nReturned))
                {  // Sent Response contains the same information as last time
                    isLastPage = true;
                    debtors = null;
                    Exporter.ExportLargeData(debtors, "Customers", isLastPage);
                    break;
                }
                
                if (debtors == null) // not previously aborted - export whatever data came through
                {
                    isLastPage = true;
                    // Passing true marks this as the final export call.
                    Exporter.ExportLargeData(debtors, "Customers", isLastPage);
                    break;
                }

                // A page shorter than nReturned is treated as the last one.
                if (debtors.Count < nReturned)
                {   // we have received an incomplete page - export data
                    isLastPage = true;
                    Exporter.ExportLargeData(debtors, "Customers", isLastPage);
                    break;
                }

                // Write file as is
                Exporter.ExportLargeData(debtors, "Customers", isLastPage);

                // With 100 per page, offsets run 0, 100, 200 and so on.
                offset += nReturned;
            }

            return debtors;
        }

        /// <summary>
        /// Fetches stock records page by page as RequestDebtorAttributes does, and exports each
        /// page as "Stock".
        /// </summary>
        public override object RequestStockAttributes()
        {
            int nReturned = 100;
            int offset = 0;
            dynamic stock = "";
            string lastPage = null;

            for (;;)
            {
                JObject jObjectBase = GetAuthElements();
                AddPaging(jObjectBase, nReturned, offset);
                var request = new ApiRequest<RequestPayload<JObject>>(new RequestPayload<JObject>(jObjectBase));

                var json = MakeAPICall(request, new IQ_Func<string, int, IntPtr, int, int>(IQ_API_Request_Stock_Attributes));
                stock = json?.iq_api_result_data.iq_root_json.stock_master;

                if (!(stock == null || isTesting))
                {
                    stock = SanitizeStock(stock);
                }

                // A repeated page is dropped unexported
                if (IsRepeatPage(stock, ref lastPage, "Stock", offset, nReturned))
                {
                    stock = null;
                }

                // No data, a repeated page or a short page ends the run
                if (stock == null || stock.Count < nReturned)
                {
                    Exporter.ExportLargeData(stock, "Stock", true);
                    break;
                }

                Exporter.ExportLargeData(stock, "Stock", false);
                offset += nReturned;
            }

            return stock;
        }
        #endregion
    }
}

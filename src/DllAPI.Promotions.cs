/*
 * Pages through stock promotions from a native request function, 100 records per call, and passes
 * each page to the exporter under the name "Promotions". Paging ends on a repeated page, a null
 * result or a page shorter than the requested size, and that final export is flagged as the last
 * page.
 */
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace TeltaVio
{
    partial class DllAPI : API
    {
        /// <summary>
        /// Returns the final page fetched, which is null when paging stopped on a repeated page or
        /// a missing result.
        /// </summary>
        public override dynamic RequestPromotions()
        {
            dynamic promotionsJson = "";
            bool isLastPage = false;
            string lastPageId = null;

            int take = 100;
            int skip = 0;

            while (true)
            {
                // Auth elements are rebuilt on each pass, then given the current take and skip.
                JObject authElements = GetAuthElements();
                AddPaging(authElements, take, skip);

                ApiRequest<RequestPayload<JObject>> promotionRequest = new ApiRequest<RequestPayload<JObject>>(new RequestPayload<JObject>(authElements));
                dynamic apiResult = MakeAPICall(promotionRequest, new IQ_Func<string, int, IntPtr, int, int>(IQ_API_Request_Promotion));

                promotionsJson = apiResult is null ? null : apiResult.iq_api_result_data.iq_root_json.stock_promotions;

                // Sanitizing is skipped in testing mode and for a null result.
                promotionsJson = promotionsJson == null || isTesting ? promotionsJson : SanitizePromotions(promotionsJson);

                // Checked before the null test so a repeated page stops paging without exporting
                // it again; the null export carries the last-page flag.
                if (IsRepeatPage(promotionsJson, ref lastPageId, "Promotions", skip, take))
                {
                    isLastPage = true;
                    promotionsJson = null;
                    Exporter.ExportLargeData(promotionsJson, "Promotions", isLastPage);
                    break;
                }

                if (promotionsJson == null)
                {
                    isLastPage = true;
                    Exporter.ExportLargeData(promotionsJson, "Promotions", isLastPage);
                    break;
                }

                // With take 100, a page of 37 ends paging, while a full page of 100 is exported
                // and the next pass uses skip 100.
                if (promotionsJson.Count < take)
                {
                    isLastPage = true;
                    Exporter.ExportLargeData(promotionsJson, "Promotions", isLastPage);
                    break;
                }
                else
                {
                    Exporter.ExportLargeData(promotionsJson, "Promotions", isLastPage);
                }

                skip += take;
            }

            return promotionsJson;
        }

    }
}

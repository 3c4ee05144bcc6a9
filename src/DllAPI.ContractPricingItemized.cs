/*
 * Pages through itemized contract pricing from the native request function, 100 records at a time,
 * and passes each page to the exporter under "DealsByDebtor". Pages are sanitized unless isTesting
 * is set. Paging stops on an empty result, a repeated page, or page data showing no further
 * records, and each of these exits tells the exporter it has the last page.
 */
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using System;
namespace TeltaVio
{
    partial class DllAPI : API
    {
        public override object RequestContractPricingItemized()
        {
			int limit = 100;
			int offset = 0;
			string lastPage = null;
			while (true)
			{
				JObject parms = GetAuthElements();
				// Both casings are removed first because JObject.Add throws if the key already
				// exists.
				parms.Remove("record_Offset");
				parms.Remove("record_offset");
				parms.Add("record_limit", limit);
				parms.Add("record_offset", offset);
				var request = new ApiRequest<RequestPayload<JObject>>(new RequestPayload<JObject>(parms));
				dynamic response = MakeAPICall(request, new IQ_Func<string, int, IntPtr, int, int>(IQ_API_Request_Stock_ContractPricing_Itemized));
				dynamic result = response?.iq_api_result_data?.iq_root_json?.stock_contract_pricing_itemized;
				if(result == null)
				{
					// Each exit path calls the exporter with null as the last page, so the export
					// is finalised however paging ends.
					Exporter.ExportLargeData(null, "DealsByDebtor", isLastPage: true);
					break;
				}

				result = isTesting ? result : SanitizeContractPricingItemized(result);
				if(IsRepeatPage(result, ref lastPage, "DealsByDebtor", offset, limit))
				{
					Exporter.ExportLargeData(null, "DealsByDebtor", isLastPage: true);
					break;
				}

				Exporter.ExportLargeData(result, "DealsByDebtor", false);
				int record_count = 0;
				int next_offset = -1;
				try
				{
					// A missing or unconvertible count becomes 0, which ends paging below.
					record_count = (int)(response?.iq_page_data?.record_count ?? 0);
				}
				catch
				{
					record_count = 0;
				}
				try
				{
					next_offset = (int)(response?.iq_page_data?.next_offset ?? -1);
				}
				catch
				{
					next_offset = -1;
				}
				// With limit 100, a page of 40 records ends the loop, and a next_offset that
				// doesn't move forward prevents endless looping.
				if(record_count == 0 || next_offset <= offset || record_count < limit)
				{
					Exporter.ExportLargeData(null, "DealsByDebtor", isLastPage: true);
					break;
				}

				offset = next_offset;
			}
			
			return null;
		}
    }
}

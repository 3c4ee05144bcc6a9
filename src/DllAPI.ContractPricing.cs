/*
 * Pages through the stock contract pricing API in chunks of up to 100 records, passing each page
 * to the exporter under "DealsByGroup". Every exit path makes a final call with null and true to
 * close that export. Each pass rebuilds the auth elements with the current limit and offset, then
 * advances to the next_offset the server returns.
 */
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace TeltaVio
{
	internal partial class DllAPI : API
	{

		public override object RequestContractPricing()
		{
			// Try grabbing 100 every time
			int limit = 100;   // 100 seems to take about 6 seconds max
			int offset = 0;
			string lastPage = null;

			while (true)
			{
				JObject authElements = GetAuthElements();

				// Both spellings are removed so the Add calls below cannot fail on a key that
				// already exists.
				authElements.Remove("record_Offset");
				authElements.Remove("record_offset");
				
				authElements.Add("record_limit", limit);
				authElements.Add("record_offset", offset);

				ApiRequest<RequestPayload<JObject>> request = new ApiRequest<RequestPayload<JObject>>(new RequestPayload<JObject>(authElements));

				dynamic result = MakeAPICall(request, IQ_API_Request_Stock_ContractPricing);
				dynamic json = result?.iq_api_result_data?.iq_root_json?.stock_contract_pricing;

				if (json == null)
				{
					Exporter.ExportLargeData(null, "DealsByGroup", true);
					break;
				}

				if (IsRepeatPage(json, ref lastPage, "DealsByGroup", offset, limit))
				{
					Exporter.ExportLargeData(null, "DealsByGroup", true);
					break;
				}
				
				Exporter.ExportLargeData(json, "DealsByGroup", false);

				int recordCount;
				// A missing or non-numeric record count becomes 0 and a bad next offset becomes
				// -1, and either one ends the loop below.
				try { recordCount = (int)(result?.iq_page_data?.record_count ?? 0); } catch { recordCount = 0; }

				int nextOffset;
				try { nextOffset = (int)(result?.iq_page_data?.next_offset ?? -1); } catch { nextOffset = -1; }

				// With limit 100, a page of 37 records ends the loop after it is exported, and so
				// does a next offset that is not past the current one.
				if (recordCount == 0 || nextOffset <= offset || recordCount < limit)   // No more data
				{
					Exporter.ExportLargeData(null, "DealsByGroup", true);
					break;
				}

				offset = nextOffset;    // Get next chunk
			}


			// The data has already gone to the exporter, so nothing is returned.
			return null;
		}
	}
}

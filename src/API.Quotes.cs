using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using CsvHelper;
using CsvHelper.Configuration;
using System.Security.Cryptography;

namespace TeltaVio
{
    abstract partial class API
    {
        /// <summary>
        /// Produces one row per item across all quotes, so a quote with no items contributes no
        /// rows and an empty input yields an empty array. Quote-level fields are repeated on every
        /// row of that quote.
        /// </summary>
        protected object SanitizeQuotes(dynamic rawData)
        {
            JArray data = new JArray();

            foreach(var quote in rawData)
            {   
                foreach(var item in quote.items)
                {
                    JObject row = new JObject();
                    // JObject.Add throws on a duplicate key, so each field name here must stay
                    // unique within the row.
                    row.Add("quote_date", quote.document.quote_information.quote_date);
                    row.Add("debtor_account", quote.document.debtor_account);
                    row.Add("stock_code", item.stock_code);
                    row.Add("quantity", item.quantity);
                    row.Add("line_total_inclusive", item.line_total_inclusive);
                    row.Add("line_total_exclusive", item.line_total_exclusive);
                    row.Add("postal_code", quote.document.postal_code);
                    row.Add("document_number", quote.document.document_number);
                    row.Add("quote_number", quote.document.quote_number);
                    row.Add("warehouse", quote.document.warehouse);
                    row.Add("sales_representative_number", quote.document.sales_representative_number);
                    row.Add("vat_number", quote.document.vat_number);
                    row.Add("internal_quote_number", quote.document.internal_quote_number);
                    
                    data.Add(row);
                }
            }

            // Returned as object; callers receive the JArray of rows.
            return data;
        }
    }
}

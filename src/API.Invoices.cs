/*
 * Flattens invoice data into one flat JSON record per line item, copying the invoice's header
 * fields onto each of its items. The single method walks every invoice and then every item inside
 * it, building a JArray that mixes header and line values.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace TeltaVio
{
    abstract partial class API
    {
        protected object SanitizeInvoices(object rawData)
        {
            JArray cleanData = new JArray();

            //Loop through invoices
            foreach (var iv in (dynamic)rawData)
            {
                // An invoice with an empty items collection contributes no rows at all.
                foreach(var det in iv.items)
                {
                    JObject item = new JObject();
                    // Header values repeat on every row, so an invoice with three items yields
                    // three objects sharing one document_number.
                    item.Add("invoice_date", iv.document.invoice_date);
                    item.Add("date_picked_on", iv.document.date_picked_on);
                    item.Add("debtor_account", iv.document.debtor_account);
                    item.Add("stock_code", det.stock_code);
                    item.Add("quantity", det.quantity);
                    item.Add("line_total_inclusive", det.line_total_inclusive);
                    item.Add("line_total_exclusive", det.line_total_exclusive);
                    item.Add("postal_code", iv.document.postal_code);
                    item.Add("document_number", iv.document.document_number);
                    item.Add("order_number", iv.document.order_number);
                    item.Add("warehouse", iv.document.warehouse);
                    item.Add("sales_representative_number", iv.document.sales_representative_number);
                    item.Add("vat_number", iv.document.vat_number);
                    item.Add("internal_order_number", iv.document.internal_order_number);

                    cleanData.Add(item);
                }
            }

            // The JArray is returned typed as object.
            return cleanData;
        }
    }
}

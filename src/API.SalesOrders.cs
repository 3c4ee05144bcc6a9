using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TeltaVio
{
    abstract partial class API
    {
        /// <summary>
        /// Flattens each order into one JObject per item, repeating the order-level document fields
        /// on every line. An order with three items yields three lines that share the same date,
        /// account and document number. An order with no items yields no lines.
        /// </summary>
        protected dynamic SanitizeSalesOrders(dynamic rawData)
        {
            JArray mappedData = new JArray();

            // Each element of rawData is one order, with header fields under document and lines
            // under items.
            foreach (dynamic orders in rawData)
            {
                foreach (dynamic order in orders.items)
                {
                    JObject line = new JObject();
                    line.Add("order_date", orders.document.order_information.order_date);
                    line.Add("debtor_account", orders.document.debtor_account);                    
                    line.Add("stock_code", order.stock_code);
                    line.Add("quantity", order.quantity);
                    line.Add("line_total_inclusive", order.line_total_inclusive);
                    line.Add("line_total_exclusive", order.line_total_exclusive);
                    line.Add("postal_code", orders.document.postal_code);
                    line.Add("document_number", orders.document.document_number);
                    line.Add("order_number", orders.document.order_number);
                    line.Add("warehouse", orders.document.warehouse);
                    line.Add("sales_representative_number", orders.document.sales_representative_number);
                    line.Add("vat_number", orders.document.vat_number);
                    line.Add("internal_order_number", orders.document.internal_order_number);
                    mappedData.Add(line);
                }
            }
            return mappedData;
        }
    }
}

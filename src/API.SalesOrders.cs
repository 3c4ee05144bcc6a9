/*
 * Flattens sales orders into one JSON row per line item, repeating each order's document fields on
 * every row for that order, so an order with an empty items list adds no rows.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TeltaVio
{
    abstract partial class API
    {
        /// <summary>
        /// The row count is the total number of items across all orders; for example, orders with 3
        /// and 1 items give 4 rows. Each order must expose document and items.
        /// </summary>
        protected dynamic SanitizeSalesOrders(dynamic rawData)
        {
            JArray mappedData = new JArray();

            foreach (dynamic order in rawData)
            {
                foreach (dynamic item in order.items)
                {
                    JObject line = new JObject();
                    // Order date comes from the nested order_information object, while the other
                    // document fields are read directly from document.
                    line.Add("order_date", order.document.order_information.order_date);
                    line.Add("debtor_account", order.document.debtor_account);                    
                    line.Add("stock_code", item.stock_code);
                    line.Add("quantity", item.quantity);
                    line.Add("line_total_inclusive", item.line_total_inclusive);
                    line.Add("line_total_exclusive", item.line_total_exclusive);
                    line.Add("postal_code", order.document.postal_code);
                    line.Add("document_number", order.document.document_number);
                    line.Add("order_number", order.document.order_number);
                    line.Add("warehouse", order.document.warehouse);
                    line.Add("sales_representative_number", order.document.sales_representative_number);
                    line.Add("vat_number", order.document.vat_number);
                    line.Add("internal_order_number", order.document.internal_order_number);
                    mappedData.Add(line);
                }
            }
            // Rows keep the order of orders, then items within each order.
            return mappedData;
        }
    }
}

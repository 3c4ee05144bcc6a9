/*
 * Flattens pricelist data: each raw row holds a price_list header and a list of items, and each
 * item is flattened by SanitizeData using a conversion that expands its "prices" array into
 * numbered fields. The header's number, description and is_inclusive are then added to each
 * flattened item, and the results are collected into one JArray.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TeltaVio
{
    abstract partial class API
    {
        #region Data Sanitizers
        protected dynamic SanitizePricelists(dynamic rawData)
        {
            // Numbering starts at 1 and follows array order, so two periods yield eight fields,
            // price1_start_date through price2_discount. An empty array adds no fields.
            Dictionary<string, Func<JToken, List<KeyValuePair<string, JToken>>>> conversions = new Dictionary<string, Func<JToken, List<KeyValuePair<string, JToken>>>>()
            {
                {
                    "prices",
                    token => {
                        List<KeyValuePair<string, JToken>> priceFields = new List<KeyValuePair<string, JToken>>();
                        int index = 1;
                        foreach (dynamic period in token)
                        {
                            priceFields.Add(new KeyValuePair<string, JToken>(string.Format("price{0}_start_date", index), period.start_date));
                            priceFields.Add(new KeyValuePair<string, JToken>(string.Format("price{0}_end_date", index), period.end_date));
                            priceFields.Add(new KeyValuePair<string, JToken>(string.Format("price{0}_amount", index), period.amount));
                            priceFields.Add(new KeyValuePair<string, JToken>(string.Format("price{0}_discount", index), period.discount));
                            index++;
                        }
                        return priceFields;
                    }
                }
            };

            JArray result = new JArray();

            foreach (dynamic row in rawData)
            {
                foreach (JObject flattenedRow in SanitizeData(row.items, conversions))
                {
                    // JObject.Add throws if the flattened row already contains a property with the
                    // same name.
                    flattenedRow.Add("price_list_number", row.price_list.price_list_number);
                    flattenedRow.Add("description", row.price_list.description);
                    flattenedRow.Add("is_inclusive", row.price_list.is_inclusive);
                    result.Add(flattenedRow);
                }
            }

            return result;
        }
        #endregion
    }
}

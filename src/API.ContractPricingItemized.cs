/*
 * Flattens paged contract-pricing data into one JArray holding the product objects found under
 * each page's debtor-product key, whichever of the two capitalizations that key uses.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace TeltaVio
{
    abstract partial class API
    {
        /// <summary>
        /// Utility function: Ensures the data is packaged as a proper JArray.
        /// </summary>
        protected dynamic SanitizeContractPricingItemized(dynamic rawData)
        {
            JArray result = new JArray();
            // A null input, or a token that is not an array, gives an empty array rather than an
            // error.
            if (rawData == null) return result;
            
            JToken token = rawData as JToken;
            if (token != null && token.Type != JTokenType.Array) return result;

            foreach (JToken page in (JArray)rawData)
            {
                JToken nodeUpper = page["Stock_Contract_Price_Debtor_Product"];
                JToken nodeLower = page["stock_contract_price_debtor_product"];
                
                // The capitalized key wins when both keys hold arrays; a key whose value is not an
                // array counts as absent.
                JArray targetArray = (nodeUpper as JArray) ?? (nodeLower as JArray);

                if (targetArray != null)
                {
                    // OfType skips nulls and scalar entries, so only objects are copied into the
                    // result.
                    foreach (JObject childItem in targetArray.OfType<JObject>())
                    {
                        result.Add(childItem);
                    }
                }
            }
            return result;
        }
    }
}

using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace TeltaVio
{
    abstract partial class API
    {
        /// <summary>
        /// Unique data sanitization function. Use a new case-sensitive Dictionary of Funcs as input with the data object as output as the sanitized JSON
        /// </summary>
        /// <param name="rawData"> Input as in input files. If coming from different format to CSV, then make the function appropriate </param>
        /// <returns> A sanitized JSON with the input fields as given by fn </returns>
        protected dynamic SanitizeStock(dynamic rawData)
        {
            // Keys are matched against input field names; each Func turns one field's token into
            // replacement key/value pairs, so one field can expand into several output fields.
            Dictionary<string, Func<JToken, List<KeyValuePair<string, JToken>>>> conversions = new Dictionary<string, Func<JToken, List<KeyValuePair<string, JToken>>>>
            {
                { "sell_prices", token =>
                    {
                        List<KeyValuePair<string, JToken>> kvps = new List<KeyValuePair<string, JToken>>();
                        // Each element needs index, inclusive and exclusive members; an empty
                        // array adds no price fields.
                        foreach (dynamic d in token)
                        {
                            // Field names come from the element's index, e.g. index 2 gives
                            // sell_price2_inclusive and sell_price2_exclusive. Repeated indexes
                            // give repeated keys.
                            kvps.Add(new KeyValuePair<string, JToken>(String.Format("sell_price{0}_inclusive", d.index), d.inclusive));
                            kvps.Add(new KeyValuePair<string, JToken>(String.Format("sell_price{0}_exclusive", d.index), d.exclusive));
                        }
                        return kvps;
                    }
                }
            };
            // Actual field rewriting happens in the shared SanitizeData step using this map.
            return SanitizeData(rawData, conversions);

        }
    }
}

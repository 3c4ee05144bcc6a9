/*
 * Flattens raw promotion data into one JSON row per promotion item, putting each item's code and
 * price beside its parent promotion's fields.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Debug = System.Diagnostics.Debug;

// ReSharper disable PossibleMultipleEnumeration

namespace TeltaVio
{
	internal abstract partial class API
	{
		/// <summary>
		/// Returns a JArray, and gives an empty array for empty input.
		/// </summary>
		protected dynamic SanitizePromotions(dynamic rawData)
		{
			var sanitizedPromotions = new JArray();

			// A promotion with no promo_items adds no rows; promotions with 3 and 2 items give 5
			// rows.
			foreach (var promotion in rawData)
				foreach (var promoItem in promotion.promo_items)
				{
					var row = new JObject();

					row.Add("item_code", promoItem.item_code);
					row.Add("price", promoItem.price);
					row.Add("export_class", promotion.export_class);
					row.Add("description", promotion.description);
					row.Add("start_date", promotion.start_date);
					row.Add("end_date", promotion.end_date);
					row.Add("active", promotion.active);
					// Uses quantity_buy when buy_quantity is null.
					row.Add("buy_quantity", promotion.buy_quantity ?? promotion.quantity_buy);
					row.Add("free_quantity", promotion.free_quantity);
					row.Add("discount_percentage_per_item",
						promotion.discount_percentage_per_item);

					sanitizedPromotions.Add(row);
				}

			return sanitizedPromotions;
		}
	}
}

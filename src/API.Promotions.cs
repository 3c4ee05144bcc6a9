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
		/// Flattens promotions so each promoted item becomes its own entry carrying the parent
		/// promotion's fields; a promotion with no items contributes nothing.
		/// </summary>
		protected dynamic SanitizePromotions(dynamic rawData)
		{
			var sanitizedPromotions = new JArray();

			foreach (var promotion in rawData)
				foreach (var promoItem in promotion.promo_items)
				{
					var itemendiserz = new JObject();

					itemendiserz.Add("item_code", promoItem.item_code);
					itemendiserz.Add("price", promoItem.price);
					itemendiserz.Add("export_class", promotion.export_class);
					itemendiserz.Add("description", promotion.description);
					itemendiserz.Add("start_date", promotion.start_date);
					itemendiserz.Add("end_date", promotion.end_date);
					itemendiserz.Add("active", promotion.active);
					// Records may carry the buy count as either buy_quantity or quantity_buy; the
					// first wins when both are present.
					itemendiserz.Add("buy_quantity", promotion.buy_quantity ?? promotion.quantity_buy);
					itemendiserz.Add("free_quantity", promotion.free_quantity);
					itemendiserz.Add("discount_percentage_per_item",
						promotion.discount_percentage_per_item);

					// Output order follows input promotions, then their items.
					sanitizedPromotions.Add(itemendiserz);
				}

			return sanitizedPromotions;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions
{
    public static class OrderExtensions
    {
        /// <summary>
        /// The amount of each product on the order by its SKU (Number).
        /// </summary>
        public static Dictionary<string, int> GetPositionList(this IOrder order)
        {
            return order.Items
                        .GroupBy(x => x.Product.Number)
                        .ToDictionary(x => x.Key, x => (int)x.Sum(s => s.Amount));
        }

        /// <summary>
        /// The order's item of the product, or null.
        /// </summary>
        public static IOrderProductItem Find(this IOrder order, Guid productId)
        {
            return order.Items.FirstOrDefault(x => x.Product.Id == productId);
        }
    }
}

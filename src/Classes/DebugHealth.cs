/*
 * Checks stored purchases, items and categories for consistency and writes each result to the
 * HEALTH log through Logger.Write. The stage-one check only reports. It compares each purchase
 * total with the sum of its items and with its user shares, and returns false on any mismatch. The
 * other three checks repair data: they clear category ids that MyCategories.Categories does not
 * know, delete items that point at a missing purchase, and delete purchases that no item points
 * at. Each method loads its own data from DB, and the only state they share is the tolerance
 * field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Zaldevik.Classes
{
    class DebugHealth
    {
        /// <summary>
        /// Largest difference between two money sums that still counts as equal. For example,
        /// 100.00 against 99.95 differs by 0.05 and passes, while 99.80 differs by 0.20 and is
        /// reported.
        /// </summary>
        static double allowable_error = 0.1;

        /// <summary>
        /// Builds one text block for the health log. A null payer is shown as "Неизвестно" with ID
        /// -1, so a purchase without a payer can still be reported.
        /// </summary>
        private static string FormingText(int id, DateTime dt, string name, double sum, string result, User whopaid)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("\\/\\/\\/\\/\\/\\/\\/\\/\\/\\/");
            stringBuilder.AppendLine($"Номер покупки в базе: {id}");
            stringBuilder.AppendLine($"Дата и время покупки: {dt}");
            stringBuilder.AppendLine($"Наименование покупки: {name}");
            stringBuilder.AppendLine($"Сумма покупки: {sum.ToString("C2")}");
            stringBuilder.AppendLine($"Кто оплатил: {(whopaid == null ? "Неизвестно" : whopaid.Name)} (ID:{(whopaid == null ? -1L : whopaid.Id)})");
            stringBuilder.AppendLine($"Текст: {result}");

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Makes two passes over the purchases returned for DateTime.Now and PeriodDate.Год, and
        /// only purchases with isdepended set are checked. The first pass compares each purchase's
        /// sum with its items and with all user shares. The second pass compares, for each user,
        /// that user's share of the purchase with the user's shares across its items.
        /// </summary>
        public static async Task<bool> CheckAndReturnHealthStatus_StageOne()//1й этап. Целостность покупок
        {
            var purchaseCol = await DB.GetPurchases(DateTime.Now, PeriodDate.Год);
            if (purchaseCol == null)
            {
                // A null result from DB returns false without writing anything to the log.
                return false;
            }

            string final_result = "";
            foreach (var purchase in purchaseCol)
            {
                if (purchase.isdepended)
                {
                    double sum_for_items = purchase.items.Sum(x => x.sum);
                    
                    //Сумма товаров всей покупки не равна сумме самой покупки:
                    if (Math.Abs(purchase.sum - sum_for_items) > allowable_error)
                    {
                        final_result += FormingText(purchase.id, purchase.dt, purchase.name, purchase.sum, $"Сумма товаров всей покупки не равна сумме самой покупки: {sum_for_items.ToString("C2")} != {purchase.sum.ToString("C2")}", purchase.getwhopaid);
                    }

                    //Сумма всех долей пользователей не равна сумме самой покупки:
                    double sumAllParts = purchase.PartPurchaseOfUsers.Sum(x => x.Value).ToFormatOfCurrency();
                    if (Math.Abs(purchase.sum - sumAllParts) > allowable_error)
                    {
                        final_result += FormingText(purchase.id, purchase.dt, purchase.name, purchase.sum, $"Сумма всех долей пользователей не равна сумме самой покупки: {sumAllParts.ToString("C2")} != {purchase.sum.ToString("C2")}", purchase.getwhopaid);
                    }
                }
            }

            // Runs only when users are configured. For example, if a user's purchase share is
            // 30.00 but the user's item shares add up to 10.00 + 19.50 = 29.50, the difference of
            // 0.50 exceeds the tolerance and a block naming that user is added.
            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
            {
                foreach (var user in MySettings.Settings.Users)
                {
                    foreach (var purchase in purchaseCol)
                    {
                        if (purchase.isdepended)
                        {
                            // Matching uses User equality on Key. Several entries for the same
                            // user are added together, not treated as duplicates.
                            double purchaseUserSum = purchase.PartPurchaseOfUsers.Where(x => x.Key == user).Sum(x => x.Value).ToFormatOfCurrency();
                            double sum_items = 0;

                            foreach (ItemClass item in purchase.items)
                            {
                                sum_items += item.PartPurchaseOfUsers.Where(x => x.Key == user).Sum(x => x.Value).ToFormatOfCurrency();
                            }

                            //Сумма долей покупки пользователя не равна сумме товаров
                            if (Math.Abs(purchaseUserSum - sum_items) > allowable_error)
                            {
                                final_result += FormingText(purchase.id, purchase.dt, purchase.name, purchase.sum, $"Сумма долей покупки пользователя \"{ user.Name} (ID: {user.Id})\" не равна сумме товаров: {purchaseUserSum.ToString("C2")} != {sum_items.ToString("C2")}", purchase.getwhopaid);
                            }
                        }
                    }
                }
            }

            // All mismatches from both passes go into a single log entry. An empty result logs the
            // all-clear message and returns true.
            if (!string.IsNullOrEmpty(final_result))
            {
                Logger.Write(Logger.TypeLogs.HEALTH, final_result);
                return false;
            }
            else
            {
                Logger.Write(Logger.TypeLogs.HEALTH, "Проверка целостности покупок/товаров: Проблем не обнаружено.");
                return true;
            }    
        }

        public static async Task CheckUndefindedCategories()
        {
            // Without any known categories, every item would count as undefined and have its
            // category cleared, so the check stops here without logging.
            if (MyCategories.Categories == null || MyCategories.Categories.Count() == 0)
            {
                return;
            }

            var itemWithCategories = await DB.GetAllItemsForCheckCategories();
            if (itemWithCategories == null)
            {
                return;
            }

            List<int> undefinded_items_in_db = new List<int>();

            // Each pair's Key is treated as the item id that gets fixed, and its Value as the
            // category id looked up among the known categories.
            foreach (KeyValuePair<int, int> item_pair in itemWithCategories)
            {
                bool isfinded = false;

                foreach (MyCategoryClass myCategoryClass in MyCategories.Categories)
                {
                    if (myCategoryClass.Id == item_pair.Value)
                    {
                        isfinded = true;
                        break;
                    }
                }

                if (!isfinded)
                {
                    undefinded_items_in_db.Add(item_pair.Key);
                }
            }

            // Updates run one at a time, one awaited call per item.
            foreach (var undefindedItem in undefinded_items_in_db)
            {
                await DB.UndefindedToNull(undefindedItem);
            }

            if (undefinded_items_in_db.Count() != 0)
            {
                // Reports the fixed count against the total number of item/category pairs checked,
                // for example 3/120.
                Logger.Write(Logger.TypeLogs.HEALTH, $"Проверка категорий в базе: Исправлено {undefinded_items_in_db.Count()}/{itemWithCategories.Count()} неопределенных категорий в базе");
            }
            else
            {
                Logger.Write(Logger.TypeLogs.HEALTH, "Проверка категорий в базе: Проблем не обнаружено.");
            }
        }

        //Поиск товаров без привязки к покупкам
        public static async Task CheckItemWithoutPurchase()
        {
            // Item1 holds purchase ids, and each Item2 pair maps an item id (Key) to its purchase
            // id (Value). Every item whose purchase id is missing from Item1 is collected and then
            // deleted through DB.DeleteItem.
            List<int> to_delete = new List<int>();

            var dbItems = await DB.GetAllPurchaseAndItems();

            if (dbItems == null)
                return;
            if (dbItems != null)
            {
                if (dbItems.Item1 != null && dbItems.Item2 != null)
                {
                    var idPurchases = dbItems.Item1.ToList();
                    foreach (var item in dbItems.Item2.ToList())
                    {
                        if (!idPurchases.Exists(x => x == item.Value))
                            to_delete.Add(item.Key);
                    }
                    foreach (var item in to_delete)
                    {
                        await DB.DeleteItem(item);
                    }
                }
            }

            if (to_delete.Count() != 0)
            {
                // The total shown is the number of item pairs loaded, not the number of purchases.
                Logger.Write(Logger.TypeLogs.HEALTH, $"Удалено {to_delete.Count()}/{dbItems.Item2.Count()} бессвязных товаров в базе.");
            }
            else
            {
                Logger.Write(Logger.TypeLogs.HEALTH, "Проверка бессвязных товаров в базе: Проблем не обнаружено.");
            }
        }

        //Поиск покупок без привязки к товарам
        public static async Task CheckPurchasesWithoutItems()
        {
            // Works in the opposite direction to the item check. Every purchase id that no item
            // pair refers to is collected, whatever kind of purchase it is, and is removed through
            // DB.DeleteOnlyPurchase.
            List<int> to_delete = new List<int>();

            var dbItems = await DB.GetAllPurchaseAndItems();
            
            if (dbItems == null)
                return;
            if (dbItems != null)
            {
                if (dbItems.Item1 != null && dbItems.Item2 != null)
                {
                    var idPurchases = dbItems.Item1.ToList();
                    var idItemsWithPurchase = dbItems.Item2.ToList();

                    foreach (var purchase in idPurchases)
                    {
                        if (!idItemsWithPurchase.Exists(x => x.Value == purchase))
                        {
                            to_delete.Add(purchase);
                        }
                    }

                    foreach (var item in to_delete)
                    {
                        await DB.DeleteOnlyPurchase(item);
                    }
                }
            }

            if (to_delete.Count() != 0)
            {
                // The total shown is the number of purchase ids loaded.
                Logger.Write(Logger.TypeLogs.HEALTH, $"Удалено {to_delete.Count()}/{dbItems.Item1.Count()} бессвязных покупок в базе.");
            }
            else
            {
                Logger.Write(Logger.TypeLogs.HEALTH, "Проверка бессвязных покупок в базе: Проблем не обнаружено.");
            }

        }
    }
}

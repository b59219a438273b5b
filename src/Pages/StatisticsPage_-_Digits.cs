/*
 * Computes the page's yearly figures and pushes them into ss and the summary labels.
 * Fill_Stat_Digits queries per-user income and purchase sums for the year of ss.dateTime and
 * derives each user's net result. The other two methods work only on the already loaded
 * list_incomes: one groups income by payer and comment, the other averages it over months that had
 * income. Those two list-based methods run synchronously and return completed tasks.
 */
using Zaldevik.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zaldevik.Pages
{
    public partial class StatisticsPage
    {
        /// <summary>
        /// Заполнение статистических данных
        /// </summary>
        /// <returns></returns>
        private async Task Fill_Stat_Digits()
        {
            //доходы
            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
            {
                // Reached only when at least one user exists; with none, the method changes
                // nothing and earlier figures stay shown.
                Dictionary<User, double> result_incomes_dictionary = new Dictionary<User, double>();

                foreach (var user in MySettings.Settings.Users)
                {
                    // Queries run one at a time, each awaited before the next user; Dictionary.Add
                    // throws if the same user appears twice in the settings list.
                    double sum_incomes = await DB.GetSumIncomesYearOfUser(ss.dateTime, user.Id);

                    result_incomes_dictionary.Add(user, sum_incomes);
                }

                ss.IncomesOfUsersDigits = result_incomes_dictionary;
                // The label shows the total over all users, e.g. 1200 and 800 give 2000 formatted
                // as currency.
                this.SummaryIncomesDigits.Content = result_incomes_dictionary.Sum(x => x.Value).ToFormatOfCurrency();
                //---------------------------------------------



                //расходы
                Dictionary<User, double> result_outgoes_dictionary = new Dictionary<User, double>();

                foreach (var user in MySettings.Settings.Users)
                {
                    double sum_purchases = await DB.GetSumPurchasesYearOfUser(ss.dateTime, user.Id);

                    result_outgoes_dictionary.Add(user, sum_purchases);
                }

                ss.OutGoesOfUsersDigits = result_outgoes_dictionary;
                this.SummaryOutGoesDigits.Content = result_outgoes_dictionary.Sum(x => x.Value).ToFormatOfCurrency();
                //---------------------------------------------

                //чистая прибыль и убытки
                Dictionary<User, double> result_delta_dictionary = new Dictionary<User, double>();

                // Pairs each user's income with the outgo entry whose key equals it, so a user
                // with income 1000 and purchases 400 gets 600. Both dictionaries come from the
                // same user list, giving one match per user.
                foreach (var incomes in result_incomes_dictionary)
                {
                    foreach (var outgoes in result_outgoes_dictionary)
                    {
                        if (incomes.Key == outgoes.Key)
                        {
                            result_delta_dictionary.Add(incomes.Key, incomes.Value - outgoes.Value);
                        }
                    }
                }
                ss.DeltaOfUsersDigits = result_delta_dictionary;
                // The net total equals total income minus total outgo.
                this.SummaryDeltaDigits.Content = result_delta_dictionary.Sum(x => x.Value).ToFormatOfCurrency();
                //---------------------------------------------
            }
        }

        /// <summary>
        /// Метод для получения таблицы сгруппированных доходов
        /// </summary>
        /// <returns></returns>
        private Task Fill_Incomes_Groupped_Digits()
        {
            if (list_incomes != null && list_incomes.Count() > 0)
            {
                // Skips incomes with no payer and groups the rest by payer. Within each payer it
                // groups by comment ignoring case, so "Rent" and "rent" merge under the first
                // spelling met. The outer key is a new two-element array of payer and formatted
                // total, compared by reference.
                var listResult = list_incomes
                    .Where(x => x.getwhopaid != null)
                    .GroupBy(x => x.getwhopaid)
                    .Select(x => new
                    {
                        x.Key,
                        Sum = x.Sum(y => y.sum).ToFormatOfCurrency(),
                        List = x
                            .GroupBy(y => y.comment, StringComparer.InvariantCultureIgnoreCase)
                            .Select(g => new { Comment = g.Key, Sum = g.Sum(t => t.sum.ToFormatOfCurrency()) })
                    }).ToDictionary(x => new object[] { x.Key, x.Sum },
                    x => x.List
                        .OrderByDescending(e => e.Sum)
                        .ToDictionary(y => y.Comment, t => t.Sum));

                ss.IncomesOfUsersDigitsGroupped = listResult;
            }
            else
            {
                // Clears the grouped table when nothing is loaded, unlike the average, which keeps
                // its previous value.
                ss.IncomesOfUsersDigitsGroupped = null;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Метод для расчёта среднего дохода пользователей
        /// </summary>
        private Task Fill_Incomes_Average()
        {
            //высчитываем среднее(на доходы)
            if (list_incomes != null && list_incomes.Count() > 0)
            {
                // Counts distinct month numbers whose total income across all users is positive;
                // January of two different years falls into one group, and months totalling zero
                // or less are excluded.
                int pass_month = list_incomes
                    .GroupBy(x => x?.dt.Month)
                    .Select(x => new
                    {
                        x.Key,
                        sum = x.Sum(d => d?.sum)
                    })
                    .Where(x => x?.sum > 0)
                    .Count();

                // Each payer's total is divided by the shared month count, not by the months that
                // payer earned in. With income of 100 in January, 50 in March and nothing in
                // February, pass_month is 2, so a payer totalling 150 averages 75.
                var res = list_incomes
                    .Where(x => x.getwhopaid != null)
                    .GroupBy(x => x.getwhopaid)
                    .Select(x => new { user = x.Key, average = (x.Sum(y => y.sum) / pass_month).ToFormatOfCurrency() })
                    ?.ToDictionary(x => x.user, y => y.average);
                if (res != null)
                {
                    ss.AverageIncomesOfUsers = res;
                }
            }

            return Task.CompletedTask;
        }
    }
}

/*
 * Tests of the program's logic that loads without WPF (run under Mono): receipt QR text, the
 * proverkacheka answer, the money and date rules, inventory expiry, quick commands and settings.
 * One class, so the tests that share MySettings.Settings never run at the same time.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using Zaldevik.Classes;

namespace Zaldevik.Tests
{
    public class ZaldevikTests
    {
        // As DispatcherControls.InitializeCultures does at start-up.
        public ZaldevikTests()
        {
            // xUnit creates a new instance for each test, so every test starts with the current
            // thread and the default thread cultures taken from whatever MySettings.Settings holds
            // at that moment. The default values also cover threads that have not set a culture of
            // their own.
            CultureInfo ci = MySettings.Settings.CultureLanguage;
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
        }

        [Fact]
        public void ReceiptQrTextDecodes()
        {
            var p = new PROVERKACHEKA();

            // The text is padded with spaces, and the test expects them to be ignored. It also
            // expects the i field to land in fd, and t, in yyyyMMddTHHmm form, to become a
            // DateTime.
            KktClass k = p.decodeStringCode(" t=20200924T1837&s=349.93&fn=9282440300682838&i=46534&fp=1273019065&n=1 ");
            Assert.Equal(new DateTime(2020, 9, 24, 18, 37, 0), k.t);
            Assert.Equal(349.93, k.s);
            Assert.Equal("9282440300682838", k.fn);
            Assert.Equal("46534", k.fd);
            Assert.Equal("1273019065", k.fp);
            Assert.Equal("1", k.n);

            // Empty input, a dashed date and a non-numeric sum each give null rather than an
            // exception.
            Assert.Null(p.decodeStringCode(""));
            Assert.Null(p.decodeStringCode("t=2020-09-24&s=349.93&fn=1&i=2&fp=3&n=1"));
            Assert.Null(p.decodeStringCode("t=20200924T1837&s=abc&fn=1&i=2&fp=3&n=1"));
        }

        [Fact]
        public async Task ProverkachekaAnswerBecomesPurchase()
        {
            var p = new PROVERKACHEKA();
            // Money arrives in kopecks: totalSum 34993 is expected as 349.93, price 4550 as 45.5
            // and sum 9100 as 91, so each amount is divided by 100.
            const string good = @"{""code"":1,""data"":{""json"":{""user"":""ООО Ромашка"",""dateTime"":""2020-09-24T18:37:00"",""totalSum"":34993,
                ""items"":[{""name"":""Хлеб"",""price"":4550,""quantity"":2,""sum"":9100},{""name"":""Молоко"",""price"":25893,""quantity"":1,""sum"":25893}]}}}";

            // Success is a pair with a null Key. The purchase's date, seller name and total are
            // expected to be copied onto each item.
            var ok = (await p.DecodeJsonFromProverkacheka(good)).Value;
            Assert.Null(ok.Key);
            PurchaseClass purchase = ok.Value;
            Assert.Equal("ООО Ромашка", purchase.name);
            Assert.Equal(new DateTime(2020, 9, 24, 18, 37, 0), purchase.dt);
            Assert.Equal(349.93, purchase.sum);
            Assert.Equal(2, purchase.items.Count);
            ItemClass bread = purchase.items[0];
            Assert.Equal("Хлеб", bread.name);
            Assert.Equal(45.5, bread.price);
            Assert.Equal(2, bread.quantity);
            Assert.Equal(91, bread.sum);
            Assert.Equal(purchase.dt, bread.dt);
            Assert.Equal("ООО Ромашка", bread.purchasename);
            Assert.Equal(349.93, bread.totalsum);
            Assert.Equal(258.93, purchase.items[1].sum);

            // A code other than 1 comes back as the Key string, with no purchase.
            var other = (await p.DecodeJsonFromProverkacheka(@"{""code"":3,""data"":""too many requests""}")).Value;
            Assert.Equal("3", other.Key);
            Assert.Null(other.Value);

            // Text that is not JSON still yields a pair rather than a throw, with some error text
            // in Key.
            var broken = (await p.DecodeJsonFromProverkacheka("{not json")).Value;
            Assert.False(string.IsNullOrEmpty(broken.Key));
            Assert.Null(broken.Value);
        }

        [Fact]
        public void CurrencyKeepsTwoDecimals()
        {
            // Digits past the second decimal are cut off toward zero, not rounded: 12.349 gives
            // 12.34, and -1.239 gives -1.23, not -1.24.
            Assert.Equal(12.34, 12.349.ToFormatOfCurrency());
            Assert.Equal(-1.23, (-1.239).ToFormatOfCurrency());
            Assert.Equal(0.5, 0.5.ToFormatOfCurrency());
            Assert.Equal(7, 7.0.ToFormatOfCurrency());
            // In doubles 0.1 + 0.2 - 0.3 is about 5.6e-17, and it must come out as exactly 0.
            Assert.Equal(0, (0.1 + 0.2 - 0.3).ToFormatOfCurrency());

            // Both comma and dot work as the decimal mark, and the same two-decimal cut applies,
            // so 7,129 gives 7.12. Text with no number, or an empty string, gives null.
            Assert.Equal(12.5, "12,5".TryParseToCurrency());
            Assert.Equal(12.5, "12.5".TryParseToCurrency());
            Assert.Equal(7.12, "7,129".TryParseToCurrency());
            Assert.Null("abc".TryParseToCurrency());
            Assert.Null("".TryParseToCurrency());

            // a culture chosen in the settings before the thread takes it; then a group separator
            CultureInfo ru = MySettings.Settings.CultureLanguage;
            // The setting changes first while the thread keeps its earlier culture, so both marks
            // must still parse. Only after the thread also switches to en-US is the comma in
            // 1,234.56 read as a group separator.
            MySettings.Settings.CultureLanguage = new CultureInfo("en-US");
            try
            {
                Assert.Equal(12.5, "12,5".TryParseToCurrency());
                Assert.Equal(12.5, "12.5".TryParseToCurrency());
                Thread.CurrentThread.CurrentCulture = MySettings.Settings.CultureLanguage;
                Assert.Equal(1234.56, "1,234.56".TryParseToCurrency());
            }
            finally
            {
                // MySettings.Settings is static and shared by every test, so both the setting and
                // the thread culture are restored even when an assert fails.
                MySettings.Settings.CultureLanguage = ru;
                Thread.CurrentThread.CurrentCulture = ru;
            }
        }

        [Fact]
        public void DatesFromReceiptsAndUnixTime()
        {
            // Both minute and second precision are read, and a dotted date gives null.
            Assert.Equal(new DateTime(2020, 9, 24, 18, 37, 0), "20200924T1837".SpecialFormatDate());
            Assert.Equal(new DateTime(2020, 9, 24, 18, 37, 5), "20200924T183705".SpecialFormatDate());
            Assert.Null("24.09.2020 18:37".SpecialFormatDate());

            // 2020-09-24 15:37 UTC, shown three hours ahead (Moscow time)
            Assert.Equal(new DateTime(2020, 9, 24, 18, 37, 0), new JValue(1600961820).ConvertFromUNIXDateTime());
        }

        /// <summary>
        /// Dates are set relative to DateTime.Now. When openedDaysAgo is left null, the item stays
        /// unopened and DateOfOpened keeps its default.
        /// </summary>
        private static MyInventoriesClass Item(int expiresInDays, int? openedDaysAgo = null, int monthsAfterOpening = 0)
        {
            var item = new MyInventoriesClass { ExpirationDate = DateTime.Now.AddDays(expiresInDays) };
            item.ExpirationDateAfterOpening_Month = monthsAfterOpening;
            if (openedDaysAgo.HasValue)
            {
                item.DateOfOpened = DateTime.Now.AddDays(-openedDaysAgo.Value);
                item.IsOpened = true;
            }
            return item;
        }

        [Fact]
        public void InventoryExpiry()
        {
            var unopened = Item(10);
            // An unopened item is limited by its expiry date alone, and Value is the number of
            // whole days left.
            Assert.Equal(unopened.ExpirationDate, unopened.ExpirationDateResult.Key);
            Assert.Equal(10, unopened.ExpirationDateResult.Value);
            Assert.False(unopened.IsExpired);

            // opened ten days ago, good for a month after opening, long before the expiry date
            var inside = Item(100, 10, 1);
            DateTime opened = inside.DateOfOpened.Value;
            // The limit here is the opening date plus one month. For a 30-day month that leaves 30
            // - 10 = 20 days, well before the 100-day expiry.
            Assert.Equal(opened.AddMonths(1), inside.ExpirationDateResult.Key);
            Assert.Equal((opened.AddMonths(1) - opened).Days - 10, inside.ExpirationDateResult.Value);
            Assert.False(inside.IsExpired);

            // a month after opening would pass the expiry date, which stays the limit
            var past = Item(5, 1, 1);
            // The earlier of the two limits wins. A month after opening lies about four weeks
            // ahead, past the 5-day expiry, so the expiry date and 5 days remain.
            Assert.Equal(past.ExpirationDate, past.ExpirationDateResult.Key);
            Assert.Equal(5, past.ExpirationDateResult.Value);
            Assert.False(past.IsExpired);

            var expired = Item(-3);
            // A past expiry gives a negative count, here -3, together with IsExpired true.
            Assert.Equal(-3, expired.ExpirationDateResult.Value);
            Assert.True(expired.IsExpired);
        }

        [Fact]
        public void QuickCommandIsAdded()
        {
            // The collection is shared settings state that other tests also add to, so the checks
            // count from its size before the adds.
            var collection = MySettings.Settings.FastAnswersCollection;
            int before = collection.Count;

            FastAnswers.Add("Купить хлеб");
            FastAnswers.Add("Купить молоко");

            Assert.Equal(before + 2, collection.Count);
            var added = collection.Skip(before).ToList();
            Assert.Equal(new[] { "Купить хлеб", "Купить молоко" }, added.Select(x => x.description));
            // Each added entry gets a Guid string as its command, and no command repeats anywhere
            // in the collection.
            Assert.All(added, x => Assert.True(Guid.TryParse(x.command, out _)));
            Assert.Equal(collection.Count, collection.Select(x => x.command).Distinct().Count());
        }

        [Fact]
        public async Task SettingsSurviveSaveAndLoad()
        {
            // This edits the live settings object itself, which is why the finally block replaces
            // it whatever the outcome.
            SettingsClass saved = MySettings.Settings;
            saved.KeysAndSessions.ProverkachekaKey = "proverkacheka-key";
            saved.PathToDataBase = "C:\\Zaldevik\\Zaldevik.mdf";
            saved.IsGodMode = true;
            saved.CultureLanguage = new CultureInfo("en-US");
            FastAnswers.Add("Сохранённая команда");
            // The new entry's command is kept so that exactly that entry can be found again after
            // loading, because the collection may hold entries from other tests.
            string command = saved.FastAnswersCollection.Last().command;
            try
            {
                await MySettings.Save();
                // A fresh SettingsClass replaces the saved one before Load, so the asserts below
                // pass only if the values really come back from what Save wrote.
                MySettings.Settings = new SettingsClass();
                MySettings.Load();

                SettingsClass loaded = MySettings.Settings;
                Assert.Equal("proverkacheka-key", loaded.KeysAndSessions.ProverkachekaKey);
                Assert.Equal("C:\\Zaldevik\\Zaldevik.mdf", loaded.PathToDataBase);
                Assert.True(loaded.IsGodMode);
                Assert.Equal("en-US", loaded.CultureLanguage.Name);
                Assert.Equal("Сохранённая команда", loaded.FastAnswersCollection.Single(x => x.command == command).description);
            }
            finally
            {
                // A new SettingsClass is put in place so that god mode, en-US and the test key do
                // not carry over into the other tests.
                MySettings.Settings = new SettingsClass();
            }
        }

        [Fact]
        public void HistoryEntryWithBracesBecomesText()
        {
            // The note contains braces, and the test expects them to appear literally in ToString,
            // after the type name and before an opening square bracket.
            var entry = new HistoryClass { Type = TypeHistory.Приход, Note = "Скидка {5%}", DateTime = new DateTime(2020, 9, 24, 18, 37, 0) };
            Assert.StartsWith("Приход Скидка {5%} [", entry.ToString());
        }
    }
}

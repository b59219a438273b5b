/*
 * Runs a Telegram bot that records household incomes and purchases and sends monthly statistics to
 * a fixed list of users from the settings. SetStateOfTelegramBot starts or stops one shared static
 * client. StartBot attaches BotOnMessageReceived and Client_OnCallbackQuery to that client. Text
 * commands, receipt codes and photographed QR codes go through TryAddPurchase; inline fast-answer
 * buttons go through FA_QueryAddPurchase. Each successful write to DB is pushed to the desktop UI
 * through DispatcherControls and broadcast to every user with SendMessageToAllUsers. Every handler
 * reads the same static client, so StartBot must have created it before any message arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Telegram.Bot;
using Telegram.Bot.Args;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using Zaldevik;
using Zaldevik.Classes;
using System.Drawing;

namespace Zaldevik.Classes
{
    class TBC
    {
        /// <summary>
        /// The single bot instance shared by every method. It is created once by StartBot and kept
        /// after StopReceiving, so a later start resumes the same object instead of building a new
        /// one.
        /// </summary>
        private static TelegramBotClient client;
        /// <summary>
        /// Hours added to message.Date before it is stored for text purchases and incomes.
        /// Fast-answer purchases use DateTime.Now instead and get no shift.
        /// </summary>
        private static int dt_hour = 3;
        /// <summary>
        /// async void, so callers cannot await it and its exceptions are not returned to them. true
        /// delegates to StartBot and ignores the bool it returns. false stops polling if a client
        /// exists and always shows the "disabled" notification, even when no client was ever
        /// created.
        /// </summary>
        public static async void SetStateOfTelegramBot(bool state)
        {
            if (state == true)
            {
                await StartBot();
            }
            else
            {
                if (client != null)
                    client.StopReceiving();
                await DispatcherControls.ShowNotifyStreamDispatcher("Telegram бот", "Отключен.", MyNotify.TypeViewBox.robot, TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// Returns true only when polling was actually started on this call. It returns false for
        /// an empty key and for a client that is already receiving, and it also returns false after
        /// an exception, once the retry has finished.
        /// </summary>
        private static async Task<bool> StartBot()
        {
            try
            {
                var key = MySettings.Settings.KeysAndSessions.TelegramBotKey;

                // Without a token nothing is created and no notification is shown, so the bot
                // stays silent.
                if (string.IsNullOrEmpty(key)) return false;

                // On an existing client only polling is restarted. The handlers are not attached a
                // second time, so each message still raises one event per handler.
                if (client != null)
                {
                    // If the client is already receiving, the method returns false without a
                    // notification.
                    if (!client.IsReceiving)
                    {
                        client.StartReceiving();
                        await DispatcherControls.ShowNotifyStreamDispatcher("Telegram бот", "Соединение установлено.", MyNotify.TypeViewBox.robot, TimeSpan.FromSeconds(5));
                        return true;
                    }

                    return false;
                }

                // The client is assigned before GetMeAsync. If that call throws, the retry in the
                // catch block finds a non-null client and goes down the restart branch, which
                // calls StartReceiving without calling GetMeAsync again.
                client = new TelegramBotClient(key);

                client.OnMessage += BotOnMessageReceived;
                client.OnCallbackQuery += Client_OnCallbackQuery;

                // A round trip to the Bot API checks the token before polling starts. A bad token
                // or a network error throws here and lands in the catch block.
                await client.GetMeAsync();
                client.StartReceiving();

                return true;
            }
            catch (Exception ex)
            {
                // The retry waits ten seconds, while the error notification itself stays on screen
                // for five.
                var timeout = TimeSpan.FromSeconds(10);
                await DispatcherControls.ShowNotifyStreamDispatcher("Telegram бот", ex.Message, MyNotify.TypeViewBox.robot, TimeSpan.FromSeconds(5), true);
                await Task.Delay(timeout);
                // The method calls itself again after the delay. As long as StartBot keeps
                // throwing, this repeats without an upper limit, and each failure shows a new
                // notification.
                await StartBot();
                return false;
            }
        }

        /// <summary>
        /// Sends the same text to each configured user id in turn. A failure for one user is logged
        /// and the loop goes on with the next user, so one blocked chat does not stop the others.
        /// If the client has not been created yet, nothing is sent.
        /// </summary>
        public static async Task SendMessageToAllUsers(string text)
        {
            if (client == null)
                return;

            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
                foreach (var user in MySettings.Settings.Users)
                {
                    try
                    {
                        await client.SendTextMessageAsync(user.Id, text);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(Logger.TypeLogs.TBC, ex.ToString());
                    }
                }
        }

        /// <summary>
        /// Builds a purchase with exactly one item from a fast-answer entry: quantity 1 and price,
        /// sum and totalsum all equal to fa.cost. The item name gets the payer's name added in
        /// parentheses. The purchase is stored for the user who pressed the button.
        /// </summary>
        private static async Task FA_QueryAddPurchase(Telegram.Bot.Types.CallbackQuery message, FastAnswers.FastAnswersClass fa)
        {
            // The Telegram user id is mapped to a configured user. Client_OnCallbackQuery only
            // calls this method after it has checked that the id is in Settings.Users.
            var who = message.From.Id.GetUserFromId();
            var dt = DateTime.Now;
            PurchaseClass purchase = new PurchaseClass()
            {
                setwhopaid = message.From.Id,
                dt = dt,
                sum = fa.cost,
                name = fa.description,

                items = new System.Collections.ObjectModel.ObservableCollection<ItemClass>
                {
                        new ItemClass()
                        {
                            quantity = 1,
                            name = $"{fa.description} ({who.Name})",
                            price = fa.cost,
                            sum = fa.cost,
                            totalsum = fa.cost,
                            setwhopaid = message.From.Id,
                            purchasename = fa.description,
                            dt = dt
                        }
                },
            };

            // DB.AddPurchase returns a pair: the Key is the outcome and the Value is the stored
            // purchase. Only the stored Value is passed on to the UI.
            var dbQuery = await DB.AddPurchase(who, purchase);

            string result_message = "";

            if (dbQuery.Key == CallbackPurchasesAdding.Success)
            {
                // The interpolation appends the feminine verb ending "а" for female users; for
                // other users null adds nothing. The same pattern is used in every broadcast
                // message below.
                result_message = $"🔸 {who.Name} добавил{(who.Gender == GenderEnum.Female ? "а" : null)} \"{fa.description}\" - {fa.cost.ToTextOfCurrency()}";

                await DispatcherControls.AddPurchaseStreamDispatcher(dbQuery.Value);
            }
            else
            {
                // On failure the message contains the ToString of the whole result pair, not just
                // its Key.
                result_message = $"Не удалось добавить покупку, по причине: {dbQuery.ToString()}";
            }

            // Success and failure messages both go to every user and to the desktop notification.
            await SendMessageToAllUsers(result_message);
            await DispatcherControls.ShowNotifyStreamDispatcher("Покупка", result_message, MyNotify.TypeViewBox.purchase, TimeSpan.FromSeconds(5), true);
        }

        /// <summary>
        /// Handles presses on the inline buttons built by the /fa command. The button data has the
        /// form "{command}-{cost}", and a press adds every fast answer whose command and cost
        /// rebuild that exact string.
        /// </summary>
        private static async void Client_OnCallbackQuery(object sender, CallbackQueryEventArgs e)
        {
            try
            {
                // The callback is answered first, so the Telegram client stops showing its loading
                // state. If that fails, the error is logged and sent back to the presser, and
                // processing still goes on.
                try
                {
                    await client.AnswerCallbackQueryAsync(e.CallbackQuery.Id);
                }
                catch (Exception ex)
                {
                    Logger.Write(Logger.TypeLogs.TBC, $"Client_OnCallbackQuery: {ex.Message}");
                    await client.SendTextMessageAsync(e.CallbackQuery.From.Id, ex.Message);
                }

                var callback = e.CallbackQuery;

                // Callbacks from ids that are not in Settings.Users are dropped after they have
                // been answered.
                if (callback?.From == null || MySettings.Settings.Users == null || !MySettings.Settings.Users.Any(x => x.Id == callback.From.Id))
                    return;

                await client.SendChatActionAsync(e.CallbackQuery.From.Id, ChatAction.Typing);

                if (MySettings.Settings.FastAnswersCollection.Count() > 0)
                    foreach (var fa in MySettings.Settings.FastAnswersCollection)
                    {
                        // The match uses double.ToString() with the current culture, the same
                        // formatting the /fa handler used when it built the button data, so both
                        // sides must run under the same culture. Example: command "coffee" and
                        // cost 150 give "coffee-150". Matching goes on after the first hit, so two
                        // entries that build the same string each add a purchase.
                        if ((fa.command + "-" + fa.cost.ToString()) == callback.Data)
                        {
                            await FA_QueryAddPurchase(callback, fa);
                        }
                    }
            }
            catch (Exception ex)
            {
                Logger.Write(Logger.TypeLogs.TBC, $"Client_OnCallbackQuery: {ex}");
            }
        }

        /// <summary>
        /// Builds a Markdown report for the current month, using DB.GetInComes and DB.GetPurchases
        /// with PeriodDate.Месяц. It then replies in the requesting chat.
        /// </summary>
        private static async Task GetStatistics(Telegram.Bot.Types.Message message)
        {
            var dt = DateTime.Now;
            var incomes = await DB.GetInComes(dt, PeriodDate.Месяц);
            // Incomes are summed per payer.
            var incomes_groupped = from x in incomes
                                   group x by x.getwhopaid into g
                                   select new { who = g.Key, sum = g.Sum(x => x.sum) };
            var purchases = await DB.GetPurchases(dt, PeriodDate.Месяц);
            // Purchases are flattened into their per-user shares (PartPurchaseOfUsers, where the
            // Key is the user and the Value is the amount), and the shares are summed per user.
            // Any part of a purchase that is not split to a user does not appear here.
            var purchases_groupped = from x in purchases.SelectMany(x => x.PartPurchaseOfUsers)
                                     group x by x.Key into g
                                     select new { who = g.Key, sum = g.Sum(x => x.Value) };
            // Per-user remainder, income minus share. A user gets an entry only if they appear in
            // both groupings: a user with income but no purchases, or the other way round, gets no
            // remainder line. Example: income 50000 and share 20000 give 30000.
            Dictionary<User, double> remains = new Dictionary<User, double>();
            foreach (var income in incomes_groupped)
                foreach (var purchase in purchases_groupped)
                {
                    if (income.who == purchase.who)
                    {
                        var remain = (income.sum - purchase.sum).ToFormatOfCurrency();
                        remains.Add(income.who, remain);
                    }
                }

            // The grand totals use each purchase's full sum, unsplit parts included. The remainder
            // built from them can therefore differ from the sum of the per-user remainders. The
            // report labels this with "(+ нерассч.)".
            var sum_incomes = incomes.Sum(x => x.sum);
            var sum_purchases = purchases.Sum(x => x.sum);
            var remain_total = (sum_incomes - sum_purchases).ToFormatOfCurrency();


            StringBuilder sb = new StringBuilder();
            var strDivider = "➖➖➖➖➖➖➖➖➖";
            // The month name is formatted with the current culture.
            sb.AppendLine($"{dt.ToString("MMMM yyyy")}");
            sb.AppendLine(strDivider);
            sb.AppendLine($"💰 Доход");
            foreach (var income in incomes_groupped)
            {
                sb.AppendLine($"{GetTextFormatUserStatistics(income.who, income.sum)}");
            }
            sb.AppendLine($"{GetTextFormatUserStatistics(null, incomes.Sum(x => x.sum), "💠 Общий")}");
            sb.AppendLine(strDivider);
            sb.AppendLine($"💸 Расход");
            foreach (var purchase in purchases_groupped)
            {
                sb.AppendLine($"{GetTextFormatUserStatistics(purchase.who, purchase.sum)}");
            }
            sb.AppendLine($"{GetTextFormatUserStatistics(null, purchases.Sum(x => x.sum), "💠 Общий (+ нерассч.)")}");
            sb.AppendLine(strDivider);
            sb.AppendLine($"🌙 Остаток");
            foreach (var remain in remains)
            {
                sb.AppendLine($"{GetTextFormatUserStatistics(remain.Key, remain.Value)}");
            }

            var sum_incomes_and_purchases = remains.Sum(x => x.Value);
            sb.AppendLine($"{GetTextFormatUserStatistics(null, sum_incomes_and_purchases, "💠 Общий")}");
            sb.AppendLine(strDivider);
            // Days left in the month, counting today. Example: in a 30-day month on the 28th, 30 -
            // 28 + 1 = 3. The result is always at least 1, so the divisions below cannot divide by
            // zero.
            var remaining_month_days = DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month) - DateTime.Now.Day + 1;
            sb.AppendLine($"🍀 Рекомендуемые траты в день (осталось: {remaining_month_days} дн.)");
            foreach (var remain in remains)
            {
                // The daily recommendation is the remainder spread over the days left. Example:
                // 30000 over 3 days gives 10000 per day.
                var day_value = remain.Value / remaining_month_days;
                sb.AppendLine($"{GetTextFormatUserStatistics(remain.Key, day_value, null, true)}");
            }

            var sum_incomes_and_purchases_day_value = remains.Sum(x => x.Value) / remaining_month_days;
            sb.AppendLine($"{GetTextFormatUserStatistics(null, sum_incomes_and_purchases_day_value, "💠 Совместные", true)}");
            // The last line divides the total remainder, unsplit purchases included, by the same
            // day count.
            sb.AppendLine($"{GetTextFormatUserStatistics(null, remain_total / remaining_month_days, "⚠️ Совместные (+ нерассч.)", true)}");

            // Markdown parse mode turns the backtick-wrapped values from
            // GetTextFormatUserStatistics into inline code.
            await client.SendTextMessageAsync(message.Chat.Id,
                               $"{sb.ToString()}",
                               parseMode: ParseMode.Markdown);
        }

        /// <summary>
        /// Formats one report line. With a user, the prefix is a gender emoji plus the user's name;
        /// without one, previewtext is used. Normally a negative sum is shown with a warning mark
        /// in front. With ShowIfNotRecommended, a negative sum is replaced by a "recommendation not
        /// kept" text and no number is shown. The value is wrapped in backticks for Markdown.
        /// </summary>
        private static string GetTextFormatUserStatistics(User user, double sum, string previewtext = null, bool ShowIfNotRecommended = false)
        {
            string result_value = "";

            if (user != null)
            {
                if (!ShowIfNotRecommended)
                    result_value = $"{(sum < 0 ? "❗️" : "")}{(sum).ToFormatOfCurrency().ToTextOfCurrency()}";
                else
                    result_value = $"{(sum < 0 ? "‼️ Рекомендация не соблюдена!" : $"{(sum).ToFormatOfCurrency().ToTextOfCurrency()}")}";
                return $"{(user.Gender == GenderEnum.Female ? "👩🏻" : "🧔🏻")} {user.Name}: `{result_value}`";
            }
            else
            {
                if (!ShowIfNotRecommended)
                    result_value = $"{(sum < 0 ? "❗️" : "")}{(sum).ToFormatOfCurrency().ToTextOfCurrency()}";
                else
                    result_value = $"{(sum < 0 ? "‼️ Рекомендация не соблюдена!" : $"{(sum).ToFormatOfCurrency().ToTextOfCurrency()}")}";
                return $"{previewtext}: `{result_value}`";
            }
        }

        /// <summary>
        /// Parses free text into one or more purchases and replies with a single result. Text
        /// shorter than three characters, or text that starts with "/", is ignored without any
        /// reply. Text that starts with "t=" in any letter case is read as receipt codes; anything
        /// else is read as "description amount".
        /// </summary>
        private static async Task TryAddPurchase(Telegram.Bot.Types.Message message, string command)
        {
            if (command == null || command.Length < 3 || command.StartsWith("/")) return;

            string result_purchase = "";
            string result_for_message = "";
            // The default is Error, so any path that never reaches DB.AddPurchase ends up in the
            // Error reply together with reason_error.
            KeyValuePair<CallbackPurchasesAdding, PurchaseClass> result = new KeyValuePair<CallbackPurchasesAdding, PurchaseClass>(CallbackPurchasesAdding.Error, null);
            string reason_error = null;

            if (command.Substring(0, 2).ToLower() == "t=")
            {
                // Several receipt codes may come in one message, separated by spaces or line
                // breaks. Empty pieces from repeated separators are skipped.
                string[] command_arrays = command.Split(new char[] { ' ', '\n', '\r' });

                foreach (var command_text in command_arrays)
                {
                    if (!string.IsNullOrEmpty(command_text))
                    {
                        var c = command_text.Trim();

                        IRKKT irkkt = new IRKKT();

                        // IRKKT is tried first, and a new instance is created for each code. Its
                        // result pair has a status Key and a purchase Value; only a Value that has
                        // items counts as a hit.
                        var irkkt_response = await irkkt.ReturnPurchase(c);

                        if (irkkt_response.Value != null && irkkt_response.Value.items != null)
                        {
                            var who = message.From.Id.GetUserFromId();

                            // result and the message strings are overwritten for each code. The
                            // final reply therefore describes only the last code that set them,
                            // and earlier successes have already been stored and pushed to the UI.
                            result = await DB.AddPurchase(who, irkkt_response.Value);

                            if (result.Key == CallbackPurchasesAdding.Success)
                            {
                                await DispatcherControls.AddPurchaseStreamDispatcher(result.Value);
                                result_purchase = $"🌈 {who.Name} добавил{(who.Gender == GenderEnum.Female ? "а" : null)} покупку:\n[{irkkt_response.Value.name}]\n[{"IRKKT: " + irkkt_response.Key}]\nСписок товаров [{irkkt_response.Value.sum.ToTextOfCurrency()}]:\n";
                                result_for_message = result_purchase;

                                foreach (var item in irkkt_response.Value.items)
                                {
                                    result_for_message += $"🔸 {item.name.Trim()} - {item.sum.ToTextOfCurrency()}\n";
                                }
                            }
                        }
                        else
                        {
                            // Fallback when IRKKT returns no purchase with items. The code is
                            // decoded locally first, and a null decode skips this code without
                            // setting reason_error.
                            PROVERKACHEKA proverkacheka = new PROVERKACHEKA();
                            var kkt = proverkacheka.decodeStringCode(c);
                            if (kkt != null)
                            {
                                var proverkacheka_online = await proverkacheka.GetInformationsAboutPurchase(kkt);
                                if (proverkacheka_online.Value != null)
                                {
                                    var response = await proverkacheka.DecodeJsonFromProverkacheka(proverkacheka_online.Value);

                                    // response is nullable and wraps another pair, so the purchase
                                    // is response.Value.Value. The null-conditional in the error
                                    // text covers the case where response itself is null.
                                    if (response != null && response.Value.Value != null)
                                    {
                                        var who = message.From.Id.GetUserFromId();

                                        result = await DB.AddPurchase(who, response.Value.Value);

                                        if (result.Key == CallbackPurchasesAdding.Success)
                                        {
                                            await DispatcherControls.AddPurchaseStreamDispatcher(result.Value);
                                            // The success text here includes IRKKT's failure
                                            // status, because this branch is only reached after
                                            // IRKKT has failed.
                                            result_purchase = $"🌈 {who.Name} добавил{(who.Gender == GenderEnum.Female ? "а" : null)} покупку:\n[{response.Value.Value.name}]\n[{"❌ IRKKT (неудача): " + irkkt_response.Key}]\nСписок товаров [{response.Value.Value.sum.ToTextOfCurrency()}]:\n";
                                            result_for_message = result_purchase;

                                            foreach (var item in response.Value.Value.items)
                                            {
                                                result_for_message += $"🔸 {item.name.Trim()} - {item.sum.ToTextOfCurrency()}\n";
                                            }
                                        }
                                    }
                                    else
                                        reason_error = $"IRKKT: {irkkt_response.Key}\nProverkacheka: {response?.Key}";
                                }
                                else
                                    reason_error = $"IRKKT: {irkkt_response.Key}\nProverkacheka: {proverkacheka_online.Key}";
                            }
                        }
                    }
                }
            }
            else
            {
                // Example: "Milk bread 12.50" splits into three tokens. The last token becomes
                // "12,50" and is parsed as the amount; "Milk bread" becomes the description. Both
                // a period and a comma are therefore read as the decimal separator.
                string[] command_arrays = command.Split(new char[] { '\n', '\r', ' ' });
                double? value = command_arrays.Last().Replace(".", ",").TryParseToCurrency();
                if (value.HasValue)
                {
                    var sum = value.Value;
                    // All tokens except the last are joined with single spaces, so line breaks in
                    // the description become spaces. A message made of only an amount gives an
                    // empty description and is rejected.
                    var comment = string.Join(" ", command_arrays.Take(command_arrays.Count() - 1));
                    if (!string.IsNullOrEmpty(comment))
                    {
                        var who = message.From.Id.GetUserFromId();
                        var dt = message.Date.AddHours(dt_hour);
                        PurchaseClass purchase = new PurchaseClass()
                        {
                            setwhopaid = message.From.Id,
                            dt = dt,
                            sum = sum,
                            name = comment,

                            items = new System.Collections.ObjectModel.ObservableCollection<ItemClass>
                            {
                                new ItemClass()
                                {
                                    quantity = 1,
                                    name = comment,
                                    price = sum,
                                    sum = sum,
                                    dt = dt,
                                    totalsum = sum,
                                    setwhopaid = message.From.Id
                                },
                            },
                        };

                        result = await DB.AddPurchase(who, purchase);
                        if (result.Key == CallbackPurchasesAdding.Success)
                        {

                            await DispatcherControls.AddPurchaseStreamDispatcher(result.Value);
                        }

                        // This text is built whatever the DB outcome, but the switch below only
                        // uses it for Success.
                        result_purchase = $"🔸 {who.Name} добавил{(who.Gender == GenderEnum.Female ? "а" : null)} покупку [{comment}] - {sum.ToTextOfCurrency()}";
                        result_for_message = result_purchase;
                    }
                    else reason_error = "Не удалось расшифровать формат.";
                }
                else reason_error = "Не удалось расшифровать формат.";
            }

            // AlreadyExist and Error are answered as a reply to the original message only. Success
            // is broadcast to all users and shown on the desktop. The default branch catches any
            // other outcome value.
            switch (result.Key)
            {
                case CallbackPurchasesAdding.AlreadyExist:
                    await client.SendTextMessageAsync(message.Chat,
                        $"❌ По этому коду уже была ранее добавлена покупка.",
                        replyToMessageId: message.MessageId);
                    break;
                case CallbackPurchasesAdding.Error:
                    await client.SendTextMessageAsync(message.Chat,
                        $"❌ Не удалось добавить покупку.\nКоды:\n" + reason_error,
                        replyToMessageId: message.MessageId);
                    break;
                case CallbackPurchasesAdding.Success:
                    await SendMessageToAllUsers(result_for_message);
                    await DispatcherControls.ShowNotifyStreamDispatcher("Покупка", result_purchase, MyNotify.TypeViewBox.purchase, TimeSpan.FromSeconds(5), true);
                    break;
                default:
                    await client.SendTextMessageAsync(message.Chat, $"❌ Неверный формат.");
                    break;
            }
        }

        /// <summary>
        /// Entry point for every incoming message. If Settings.Users is null or empty, no message
        /// gets any answer, /start included. Senders who are not in the list only get their id back
        /// from /start. For known users, text is routed by its first word, stickers are only
        /// logged, and photos are scanned for a QR code.
        /// </summary>
        private async static void BotOnMessageReceived(object sender, MessageEventArgs messageEventArgs)
        {
            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
            {
                var message = messageEventArgs.Message;

                if (message == null) return;

                try
                {
                    await client.SendChatActionAsync(message.Chat, ChatAction.Typing);

                    // Unknown senders are told their numeric id, which has to be added to the
                    // users in the settings before any other command will work.
                    if (MySettings.Settings.Users.Select(x => x.Id).Where(x => x == message.From.Id).Count() == 0)
                    {
                        if (message.Type == MessageType.Text && message.Text == "/start")
                            await client.SendTextMessageAsync(message.Chat,
                                                        $"Привет {message.From.FirstName}!\nТвой ID: ```{message.From.Id}```",
                                                        parseMode: ParseMode.Markdown);

                        return;
                    }

                    switch (message.Type)
                    {
                        case MessageType.Text:
                            System.Console.WriteLine($"TBC: {message.Date}: {message.Text},{message.From}");
                            // Only the first word, in lower case, selects the command, so "/N
                            // Salary 100" and "/n Salary 100" are treated the same. Any text that
                            // is not a command, plain purchases included, goes to the default
                            // branch.
                            switch (message.Text.ToLower().Split(new char[] { '\n', '\r', ' ' }).First())
                            {
                                case "/start":
                                    await client.SendTextMessageAsync(message.Chat,
                                                    $"Привет {message.From.FirstName}!\nТвой ID: ```{message.From.Id}```\nДоступ разрешен.",
                                                    parseMode: ParseMode.Markdown);
                                    break;
                                case "/fa":
                                    {
                                        await client.SendChatActionAsync(message.Chat, ChatAction.Typing);
                                        if (MySettings.Settings.FastAnswersCollection.Count() == 0)
                                        {
                                            await client.SendTextMessageAsync(message.Chat,
                                                        "Список быстрых ответов FA пуст, проверьте настройки.");

                                        }
                                        else
                                        {
                                            // Buttons are laid out two per row. With buttons A, B
                                            // and C, A waits in _tempButtons, B completes the row
                                            // [A, B], and C is left over and added as its own row
                                            // after the loop.
                                            List<InlineKeyboardButton> _tempButtons = new List<InlineKeyboardButton>();
                                            List<List<InlineKeyboardButton>> buttons = new List<List<InlineKeyboardButton>>();
                                            foreach (var fa in MySettings.Settings.FastAnswersCollection)
                                            {
                                                // Entries with a zero cost or no description get no
                                                // button, though they remain in the collection that
                                                // callbacks are matched against.
                                                if (fa.cost != 0.0 && !string.IsNullOrEmpty(fa.description))
                                                {
                                                    // The callback data must match the string that
                                                    // Client_OnCallbackQuery rebuilds. Telegram limits
                                                    // callback data in length, so long command names can
                                                    // make sending the keyboard fail.
                                                    var button = InlineKeyboardButton.WithCallbackData($"{fa.description} - {fa.cost.ToTextOfCurrency()}", $"{fa.command}-{fa.cost}");
                                                    if (_tempButtons.Count() % 2 != 0)
                                                    {
                                                        _tempButtons.Add(button);
                                                        buttons.Add(_tempButtons);
                                                        _tempButtons = new List<InlineKeyboardButton>();
                                                    }
                                                    else
                                                    {
                                                        _tempButtons.Add(button);
                                                    }
                                                }
                                            }

                                            if (_tempButtons.Count() != 0)
                                                buttons.Add(_tempButtons);

                                            await client.SendTextMessageAsync(
                                                        message.Chat,
                                                        "Выберите быструю команду покупки",
                                                        replyMarkup: new InlineKeyboardMarkup(buttons)
                                                        );
                                        }
                                    }
                                    break;
                                case "/n":
                                    {
                                        // The original text is split, not the lower-cased one, so
                                        // the case of the description is kept. At least three
                                        // tokens are needed: the command, at least one description
                                        // word and the amount. Example: "/n Salary 21450.99" gives
                                        // the amount 21450.99 and the description "Salary".
                                        var command_text = message.Text.Split(new char[] { '\n', '\r', ' ' });
                                        if (command_text.Count() >= 3)
                                        {
                                            command_text = command_text.Skip(1).ToArray();
                                            var value = command_text.Last().Replace(".", ",").TryParseToCurrency();
                                            if (value.HasValue)
                                            {
                                                var sum = value.Value;
                                                var comment = string.Join(" ", command_text.Take(command_text.Count() - 1));
                                                if (!string.IsNullOrEmpty(comment))
                                                {
                                                    var user = message.From.Id.GetUserFromId();
                                                    var dt = message.Date.AddHours(dt_hour);
                                                    var income = new InComesClass()
                                                    {
                                                        setwhopaid = user.Id,
                                                        dt = dt,
                                                        sum = sum,
                                                        comment = comment
                                                    };

                                                    // A returned value is taken as the new income's id.
                                                    // It is stored on the object before the income is
                                                    // pushed to the UI.
                                                    var query_db = await DB.AddInCome(income);

                                                    if (query_db.HasValue)
                                                    {
                                                        income.Id = query_db.Value;
                                                        await DispatcherControls.AddIncomeStreamDispatcher(income);

                                                        // Successful incomes also get a history record of
                                                        // type Приход.
                                                        await DB.AddHistory(user, sum, dt, TypeHistory.Приход);

                                                        string result_of_list = $"{user.Name} добавил{(user.Gender == GenderEnum.Female ? "а" : null)} начисление: {sum.ToTextOfCurrency()}, {comment}";

                                                        if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
                                                        {
                                                            foreach (var s_user in MySettings.Settings.Users)
                                                            {
                                                                try
                                                                {
                                                                    await client.SendTextMessageAsync(s_user.Id,
                                                                       "💎 " + result_of_list);
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    Logger.Write(Logger.TypeLogs.TBC, ex.ToString());
                                                                }
                                                            }
                                                        }

                                                        await DispatcherControls.ShowNotifyStreamDispatcher("Начисление", result_of_list, MyNotify.TypeViewBox.income, TimeSpan.FromSeconds(5), true);
                                                        result_of_list = null;

                                                    }
                                                    else
                                                    {
                                                        await client.SendTextMessageAsync(message.Chat,
                                                    $"❌ Ошибка при добавлении начисления.");
                                                    }
                                                    // This break leaves the switch after a stored or a
                                                    // failed income, which skips the usage example
                                                    // below. Every earlier exit, such as too few tokens,
                                                    // a bad amount or an empty description, falls
                                                    // through to the example instead.
                                                    break;
                                                }
                                            }
                                        }
                                        await client.SendTextMessageAsync(message.Chat,
                                                    $"Пример начисления:\n/n Газпром 21450.99");
                                    }
                                    break;
                                case "/sm":
                                    {
                                        await GetStatistics(message);
                                        break;
                                    }
                                default:
                                    {
                                        await TryAddPurchase(message, message.Text);
                                    }
                                    break;
                            }
                            break;
                        case MessageType.Sticker:
                            System.Console.WriteLine($"TBC: {message.Date}: {message.Sticker.FileId},{message.From}");
                            break;
                        case MessageType.Photo:
                            {
                                if (message.Photo.Length == 0) return;

                                // The last entry of the photo array is downloaded; an empty array
                                // or a missing file id ends handling without a reply.
                                var file_id = message.Photo.Last();
                                if (file_id == null || string.IsNullOrEmpty(file_id.FileId)) return;

                                var stream = new MemoryStream();
                                await client.GetInfoAndDownloadFileAsync(file_id.FileId, stream);
                                // The stream is rewound after the download, so Image.FromStream
                                // reads from the start.
                                stream.Position = 0;

                                System.Drawing.Image img = System.Drawing.Image.FromStream(stream);

                                // The image is copied into a Bitmap because an Image made with
                                // FromStream needs its stream kept alive. The copy lets the image
                                // and the stream be disposed before decoding.
                                Bitmap myBitmap = new Bitmap(img);

                                img.Dispose();
                                stream.Dispose();
                                stream.Close();

                                // The decoded text is passed to TryAddPurchase as if the user had
                                // typed it, so it only adds a purchase if it starts with "t=" or
                                // ends in an amount.
                                var result = BarCode.DecodeBarCode(myBitmap);
                                myBitmap.Dispose();
                                if (!string.IsNullOrEmpty(result))
                                {
                                    await TryAddPurchase(message, result);

                                }
                                else
                                {
                                    await client.SendTextMessageAsync(message.Chat,
                                     "❌ QR-код не распознан.", replyToMessageId: message.MessageId);
                                }
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.ToString());
                    Logger.Write(Logger.TypeLogs.TBC, ex.ToString());
                    try
                    {
                        await client.SendTextMessageAsync(message.Chat, $"❌ {ex.Message}");
                    }
                    catch (Exception ex_reply)
                    {
                        Logger.Write(Logger.TypeLogs.TBC, ex_reply.ToString());
                    }
                }
            }
        }
    }
}

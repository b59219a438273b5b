/*
 * Fetches a receipt for a scanned QR text from the receipt service's mobile API and turns it into
 * a PurchaseClass with its items. One HttpClient carries fixed device headers, and the sign-in
 * reply's sessionId is added to those same headers, so the ticket calls must come after sign-in.
 * The QR text is posted as a ticket, and the ticket is then read up to three times until its
 * receipt part appears. The result pairs a status text with the purchase, or with null when a step
 * fails or throws, and each failure is logged.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Zaldevik.Classes
{
    /// <summary>
    /// Receipt check of the tax service (its mobile API): signs in with the INN and password from
    /// the settings, sends the QR text and reads the receipt. On any failure Value is null.
    /// </summary>
    public class IRKKT
    {
        /// <summary>
        /// Base address; each request appends its own path to it.
        /// </summary>
        private const string url = "https://irkkt-mobile.nalog.ru:8888/v2";
        private const string device_id = "a2ab3e3f-9080-439f-9937-d728b7d8f3a1";

        public async Task<KeyValuePair<string, PurchaseClass>> ReturnPurchase(string qr)
        {
            try
            {
                using HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("Device-OS", "Android");
                client.DefaultRequestHeaders.Add("Device-Id", device_id);
                client.DefaultRequestHeaders.Add("clientVersion", "2.9.0");
                client.DefaultRequestHeaders.Add("Accept-Language", "ru-RU");

                #region sign in

                JObject auth = new JObject
                {
                    { "inn", MySettings.Settings.KeysAndSessions.irkkt_inn },
                    { "client_secret", "IytkBaBs5w/1y2n5AKn1uklCET3=" },
                    { "password", MySettings.Settings.KeysAndSessions.irkkt_password }
                };
                // A non-success sign-in ends the call early, with its status and body logged.
                HttpResponseMessage response = await client.PostAsync(url + "/mobile/users/lkfl/auth",
                    new StringContent(auth.ToString(), Encoding.UTF8, "application/json"));
                if (!response.IsSuccessStatusCode)
                    return Fail("auth " + response.StatusCode, await response.Content.ReadAsStringAsync());

                // Later requests are recognised by this header. A reply without sessionId makes
                // ToString throw, and the catch turns that into a null result.
                client.DefaultRequestHeaders.Add("sessionId", JObject.Parse(await response.Content.ReadAsStringAsync())["sessionId"].ToString());

                #endregion

                #region ticket

                response = await client.PostAsync(url + "/ticket",
                    new StringContent(new JObject { { "qr", qr } }.ToString(), Encoding.UTF8, "application/json"));
                if (!response.IsSuccessStatusCode)
                    return Fail("ticket " + response.StatusCode, await response.Content.ReadAsStringAsync());

                string id = JObject.Parse(await response.Content.ReadAsStringAsync())["id"].ToString();

                JToken j = null;
                // At most three GETs are made, with a two-second pause before the second and
                // third, so the worst case waits about four seconds. The loop stops as soon as the
                // receipt path is present.
                for (int attempt = 0; attempt < 3 && j == null; attempt++) //the receipt may not be ready at once
                {
                    if (attempt > 0)
                        await Task.Delay(2000);
                    response = await client.GetAsync(url + "/tickets/" + id);
                    if (response.IsSuccessStatusCode)
                        j = JObject.Parse(await response.Content.ReadAsStringAsync())["ticket"]?["document"]?["receipt"];
                }
                if (j == null)
                    return Fail("tickets " + response.StatusCode, await response.Content.ReadAsStringAsync());

                #endregion

                PurchaseClass p = new PurchaseClass();

                p.name = j["user"] == null ? "<Без наименования>" : j["user"].ToString();
                p.dt = j["dateTime"].ConvertFromUNIXDateTime();
                // Amounts arrive in hundredths, so a totalSum of 12345 becomes 123.45. A missing
                // field makes the cast throw, which the catch handles.
                p.sum = (double)j["totalSum"] / 100.0;

                p.items = new ObservableCollection<ItemClass>();
                foreach (JToken item in j["items"])
                {
                    ItemClass i = new ItemClass();

                    i.sum = (double)item["sum"] / 100.0;
                    i.name = item["name"] == null ? "<Без наименования>" : item["name"].ToString();
                    i.price = (double)item["price"] / 100.0;
                    // Quantity is taken as is, without the division by 100.
                    i.quantity = (double)item["quantity"];
                    // Each item carries its purchase's date, name and total, so it can be shown
                    // apart from the purchase.
                    i.dt = p.dt;
                    i.purchasename = p.name;
                    i.totalsum = p.sum;

                    p.items.Add(i);
                }

                // The key is the status of the reply that held the receipt, such as OK.
                return new KeyValuePair<string, PurchaseClass>(response.StatusCode.ToString(), p);
            }
            catch (Exception ex)
            {
                Logger.Write(Logger.TypeLogs.IRKKT, ex.ToString());
                return new KeyValuePair<string, PurchaseClass>(ex.Message, null);
            }
        }

        /// <summary>
        /// Logs the failed step together with the reply body, and returns the status text paired
        /// with a null purchase.
        /// </summary>
        private static KeyValuePair<string, PurchaseClass> Fail(string status, string text)
        {
            Logger.Write(Logger.TypeLogs.IRKKT, status + ": " + text);
            return new KeyValuePair<string, PurchaseClass>(status, null);
        }
    }
}

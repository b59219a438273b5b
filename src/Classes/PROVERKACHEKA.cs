/*
 * Turns a receipt QR query string into a KktClass, posts its fields to the proverkacheka.com check
 * API, and parses the JSON reply into a PurchaseClass with its items. The three methods form a
 * pipeline. decodeStringCode builds the KktClass, GetInformationsAboutPurchase sends it and
 * returns the status and body, and DecodeJsonFromProverkacheka reads that body. Most failures come
 * back as null or as a message in the returned pair, but network exceptions from PostAsync are not
 * caught.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace Zaldevik.Classes
{
    /// <summary>
    /// Values read from the QR string: fd holds the i= value, s the parsed total, t the parsed
    /// date.
    /// </summary>
    public class KktClass
    {
        public string fn { get; set; }
        public string fd { get; set; }
        public string fp { get; set; }
        public string n { get; set; }
        public double s { get; set; }
        public DateTime t { get; set; }

    }
    public class PROVERKACHEKA
    {
        public KktClass decodeStringCode(string stringkkt)
        {
            #region decodingkktcode

            if (string.IsNullOrEmpty(stringkkt))
                return null;
            stringkkt = stringkkt.Trim();

            DateTime? dtt = DateTime.MinValue;

            // Each part is matched by its key prefix. Unknown keys are ignored, and a repeated key
            // overwrites the earlier value.
            string[] katrsplited = stringkkt.Split('&'); //t,s,fn,i,fp,n
            string pureTime = "";
            string pureS = "";
            string pureFn = "";
            string pureI = "";
            string pureFp = "";
            string pureN = "";
            double pureS_Currency = 0.0;
            foreach (string item in katrsplited)
            {
                if (item.StartsWith("t="))
                    pureTime = item.Replace("t=", "");
                else if (item.StartsWith("s="))
                    pureS = item.Replace("s=", "").Replace(".", ",");
                else if (item.StartsWith("fn="))
                    pureFn = item.Replace("fn=", "");
                else if (item.StartsWith("i="))
                    pureI = item.Replace("i=", "");
                else if (item.StartsWith("fp="))
                    pureFp = item.Replace("fp=", "");
                else if (item.StartsWith("n="))
                    pureN = item.Replace("n=", "");
            }

            // A missing t= leaves pureTime empty, and a null result here makes the whole decode
            // return null.
            dtt = pureTime.SpecialFormatDate();
            if (!dtt.HasValue)
            {
                return null;
            }

            // A sum that fails to parse also rejects the whole string with null.
            double? parsedS = pureS.TryParseToCurrency();
            if (parsedS.HasValue)
                pureS_Currency = parsedS.Value;
            else
            {
                return null;
            }

            // fd, fn, fp and n are copied as raw strings and stay empty when their key was absent.
            return new KktClass()
            {
                t = dtt.Value,
                fd = pureI,
                fn = pureFn,
                fp = pureFp,
                n = pureN,
                s = pureS_Currency
            };

            #endregion
        }
        public async Task<KeyValuePair<string,string>> GetInformationsAboutPurchase(KktClass t)
        {
            // A null input returns a pair of nulls without sending a request.
            if (t == null)
                return new KeyValuePair<string, string>(null,null);

            using HttpClient client = new HttpClient();

            #region formurlencoded

            // s is formatted with two decimals in the current culture, e.g. 123.4 becomes "123.40"
            // or "123,40". t uses DateTime's default current-culture text.
            FormUrlEncodedContent formUrlEncodedContent = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "fn",    t.fn},           //<-  nomer fiskal
                    { "fd",    t.fd},            //<- number purchase
                    { "fp",    t.fp},            //<- fiskalprizn
                    { "n",    t.n},
                    { "s",    string.Format("{0:f2}",t.s)},
                    { "t", t.t.ToString()},
                    { "qr", "0"},
                    { "token", MySettings.Settings.KeysAndSessions.ProverkachekaKey }
                });

            #endregion

            using HttpResponseMessage response = await client.PostAsync(
                "https://proverkacheka.com/api/v1/check/get",
                formUrlEncodedContent);

            // On 200 the result is ("OK", body). On any other status it is the status name with a
            // null body.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var status = response.StatusCode.ToString();
                string responseString = await response.Content.ReadAsStringAsync();

                return new KeyValuePair<string, string>(status, responseString);
            }

            return new KeyValuePair<string, string>(response.StatusCode.ToString(), null);
        }
        /// <summary>
        /// The key carries the error: the API code when it is not "1", or the exception message.
        /// The value holds the purchase only on success. No real asynchronous work happens here.
        /// </summary>
        public async Task<KeyValuePair<string,PurchaseClass>?> DecodeJsonFromProverkacheka(string str)
        {
            try
            {
                PurchaseClass p = new PurchaseClass();


                string code = JObject.Parse(str)["code"].ToString();

                if (code != "1")
                {
                    return await Task.FromResult(new KeyValuePair<string, PurchaseClass>(code, null));
                }

                // The string is parsed a second time to reach data.json, which holds the receipt
                // itself.
                JToken j = JObject.Parse(str)["data"]["json"];

                // A missing user gets a placeholder name; item names are handled the same way
                // below.
                p.name = j["user"] == null ? "<Без наименования>" : j["user"].ToString();
                p.dt = DateTime.Parse(j["dateTime"].ToString());
                // Amounts come in hundredths, so totalSum 12345 becomes 123.45. Item sum and price
                // are scaled the same way, but quantity is kept as it is.
                p.sum = double.Parse(j["totalSum"].ToString()) / 100.0;

                JToken IJs = j["items"];
                p.items = new ObservableCollection<ItemClass>();
                foreach (JToken item in IJs)
                {
                    ItemClass i = new ItemClass();

                    i.sum = double.Parse(item["sum"].ToString()) / 100.0;
                    i.name = item["name"] == null ? "<Без наименования>" : item["name"].ToString();
                    i.price = double.Parse(item["price"].ToString()) / 100.0;
                    i.quantity = double.Parse(item["quantity"].ToString());
                    // Each item copies the purchase date, name and total so it can be shown
                    // without its parent.
                    i.dt = p.dt;
                    i.purchasename = p.name;
                    i.totalsum = p.sum;

                    p.items.Add(i);
                }

                return await Task.FromResult(new KeyValuePair<string, PurchaseClass>(null, p));
            }
            catch (Exception ex)
            {
                // Any failure, such as a null string, a missing field or a bad number, is logged
                // to the PROVERKACHEKA file.
                Logger.Write(Logger.TypeLogs.PROVERKACHEKA, ex.ToString());
                return await Task.FromResult(new KeyValuePair<string, PurchaseClass>(ex.Message, null));
            }
        }

    }
}

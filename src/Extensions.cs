using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;

namespace Zaldevik
{
    public static class Extensions
    {
        /// <summary>
        /// Get a normal Currency double from a string
        /// </summary>
        /// <param name="str">Currency double</param>
        /// <returns></returns>
        private static double GetCurrency(string str)
        {
            var strarr = str.Split('.', ',');
            string res = "";
            char _decimalSeparator = MySettings.Settings.CultureLanguage.NumberFormat.NumberDecimalSeparator[0];
            if (strarr.Length > 1)
                if (strarr[1].Length >= 2)
                    res = strarr[0] + _decimalSeparator + strarr[1].Substring(0, 2);
                else
                    res = strarr[0] + _decimalSeparator + strarr[1].Substring(0, strarr[1].Length);
            else
                res = strarr[0] + _decimalSeparator + "00";
            return double.Parse(res, NumberStyles.Any, MySettings.Settings.CultureLanguage);
        }

        /// <summary>
        /// Preparing a number in a currency format (2 characters after a dot or comma)
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static double ToFormatOfCurrency(this double value)
        {
            return GetCurrency(value.ToString("0.###############"));
        }

        /// <summary>
        /// Convert your double to text in format of Currency
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ToTextOfCurrency(this double value)
        {
            return value.ToString("C2", MySettings.Settings.CultureLanguage);
        }

        /// <summary>
        /// Detects a special date format
        /// </summary>
        /// <param name="dtstring"></param>
        /// <returns></returns>
        public static DateTime? SpecialFormatDate(this string dtstring)
        {
            string[] formats = { "yyyyMMddTHHmm", "yyyyMMddTHHmmss" };
            if (DateTime.TryParseExact(dtstring, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate))
                return parsedDate;
            return null;
        }

        /// <summary>
        /// Get a User from the local repository using the id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static User GetUserFromId(this int id)
        {
            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
            {
                var o = MySettings.Settings.Users.Where(x => x.Id == id);
                if (o.Count() > 0)
                    return o.First();
            }
            return null;
        }

        /// <summary>
        /// Get a User from the local repository using the id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static User GetUserFromId(this long id)
        {
            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
            {
                var o = MySettings.Settings.Users.Where(x => x.Id == id);
                if (o.Count() > 0)
                    return o.First();
            }
            return null;
        }

        /// <summary>
        /// Formatted DateTime from Unix/Json->JToken
        /// </summary>
        /// <param name="j"></param>
        /// <returns></returns>
        public static DateTime ConvertFromUNIXDateTime(this JToken j)
        {
            var s = Convert.ToDouble(j.ToString()) * 1000; //convert second to milliseconds
            var d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(s);

            return d.AddHours(3); //add 3 hours
        }

        /// <summary>
        /// Convert int to a name of the month - for charts
        /// </summary>
        /// <param name="_month"></param>
        /// <returns></returns>
        public static string ReturnFromIntToMonthName(this double _month)
        {
            if (_month >= 1) //min 1
            {
                int i = (Convert.ToInt32(_month) - 1);
                return new DateTime().AddMonths(i).ToString("MMM");
            }
            return "0";
        }
        public static double? TryParseToCurrency(this string text)
        {
            //First check for an empty expression
            if (!string.IsNullOrEmpty(text))
            {
                if (double.TryParse(MySettings.Settings.CultureLanguage.IetfLanguageTag == "ru" ? text.Replace(".", ",") : text, NumberStyles.Float | NumberStyles.AllowThousands, MySettings.Settings.CultureLanguage, out double result2))
                    return text.Count(c => c == '.' || c == ',') > 1 ? result2.ToFormatOfCurrency() : GetCurrency(text); //several separators: the culture tells the group ones apart
            }
            return null;
        }
    }
}

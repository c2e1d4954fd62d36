/*
 * Builds the short texts shown on in-world boards. Every line passes through Fit, which keeps it
 * within SignLimit characters.
 */
using System.Globalization;

namespace OrderBoard.Core
{
    /// <summary>Pure text rendering for the in-world boards.</summary>
    public static class OrderTexts
    {
        public const int SignLimit = 50;
        public const string None = "Заказов нет";

        public static string Open(Order o, string itemName, string until)
            => Fit("Заказ: " + o.Amount.ToString(CultureInfo.InvariantCulture) + " " + itemName + " · до " + until);

        public static string Done(Order o, string itemName, string by)
            => Fit("Выполнено: " + by + " · " + itemName);

        /// <summary>
        /// A 60-character string becomes its first 49 characters plus the ellipsis, 50 in total;
        /// strings of 50 or fewer characters are returned unchanged.
        /// </summary>
        public static string Fit(string s) => s.Length > SignLimit ? s.Substring(0, SignLimit - 1) + "…" : s;
    }
}

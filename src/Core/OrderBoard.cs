using System;
using System.Collections.Generic;
using System.Globalization;

// Order Board logic: pure, no game types.

namespace OrderBoard.Core
{
    /// <summary>
    /// What the admin command prints — three orders, each with its amount, item,
    /// tier and, once done, who did it. Pure: no game types.
    /// </summary>
    public static class OrderReport
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>The server's clock — UTC+3, DST ignored.</summary>
        public const double ServerUtcOffsetHours = 3;
        /// <summary>
        /// Times are computed from the unix epoch plus a fixed offset, so they do not depend on the
        /// host's time zone.
        /// </summary>
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Server real time in the server's zone (UTC+3): the cycle counts in
        /// unix seconds.
        /// </summary>
        public static string ServerTime(double unixSeconds)
        {
            return Epoch.AddSeconds(unixSeconds)
                .AddHours(ServerUtcOffsetHours).ToString("dd.MM HH:mm", Inv);
        }

        public static List<string> Lines(IList<Order> orders, Func<string, string> itemName)
        {
            var lines = new List<string>();
            for (int i = 0; i < orders.Count; i++)
            {
                Order o = orders[i];
                string state = o.Done ? "выполнен: " + (string.IsNullOrEmpty(o.DoneBy)
                    ? "?" : o.DoneBy) : "открыт";
                lines.Add((i + 1).ToString(Inv) + ". " + o.Amount.ToString(Inv) + " "
                    + itemName(o.Item) + " (уровень " + o.Tier.ToString(Inv) + ") — " + state);
            }
            if (orders.Count == 0) lines.Add("заказов нет");
            return lines;
        }

        /// <summary>The cycle, when it ends for a watcher, and the three orders.</summary>
        public static string Status(OrderState s, double periodSeconds, int openTier,
            bool stallFound, Func<string, string> itemName)
        {
            string open = "открытый уровень " + openTier.ToString(Inv)
                + "; торговый ряд " + (stallFound ? "найден"
                    : "не найден (нужен Portal Hall 0.2.0+)");
            if (s.Cycle < 0) return "цикл ещё не начат; " + open;
            return "цикл " + s.Cycle.ToString(Inv) + ": " + ServerTime(s.CycleStart)
                + " – " + ServerTime(s.CycleStart + periodSeconds)
                + " (время сервера, UTC+" + ServerUtcOffsetHours.ToString(Inv) + "); "
                + open + "\n" + string.Join("\n", Lines(s.Orders, itemName));
        }

        public static string Refreshed(OrderState s, int burnt, Func<string, string> itemName)
        {
            return "новый цикл " + s.Cycle.ToString(Inv)
                + (burnt > 0 ? ", сгорело невыполненных " + burnt.ToString(Inv) : "")
                + "; вещи в сундуках остались\n"
                + string.Join("\n", Lines(s.Orders, itemName));
        }
    }

    /// <summary>
    /// One catalog line: an item, the quantity asked, and the tier of the order.
    /// </summary>
    public sealed class OrderTemplate
    {
        public OrderTemplate(string item, int amount, int tier)
        {
            Item = item; Amount = amount; Tier = tier;
        }
        public string Item { get; }
        public int Amount { get; }
        public int Tier { get; }
    }

    /// <summary>
    /// The catalog, parsed: «Item:amount:tier» lines, comma, semicolon or newline
    /// separated. Lines that are not a known-shape line — or repeat an item already
    /// read — are reported and skipped; the rest is used.
    /// </summary>
    public static class OrderCatalog
    {
        /// <summary>The eight tiers, from meadows to the Deep North.</summary>
        public const int MaxTier = 8;

        public const string Default =
            "Wood:250:1, Flint:100:1, LeatherScraps:100:1, DeerHide:60:1, "
            + "Copper:100:2, Tin:60:2, Bronze:60:2, RoundLog:200:2, TrollHide:30:2, "
            + "Iron:100:3, Guck:50:3, ElderBark:200:3, Bloodbag:50:3, "
            + "Silver:100:4, Obsidian:150:4, WolfPelt:60:4, FreezeGland:50:4, "
            + "BlackMetal:100:5, LinenThread:80:5, Barley:200:5, Needle:80:5, "
            + "Sap:80:6, Eitr:40:6, Carapace:80:6, RoyalJelly:40:6, "
            + "FlametalNew:60:7, CharredBone:120:7, AskHide:50:7, Grausten:200:7";

        public static List<OrderTemplate> Parse(string text, List<string> errors)
        {
            var result = new List<OrderTemplate>();
            // Item names are compared case-insensitively, so "wood" repeats "Wood" and the later
            // line is dropped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (text ?? "").Split(new[] { ',', ';', '\n' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = part.Trim();
                if (entry.Length == 0) continue;
                string[] f = entry.Split(':');
                int amount, tier;
                // A line needs exactly three fields, an amount of at least 1 and a tier from 1 to
                // MaxTier; any other line is reported and skipped.
                if (f.Length != 3 || f[0].Trim() == ""
                    || !int.TryParse(f[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) || amount < 1
                    || !int.TryParse(f[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out tier) || tier < 1 || tier > MaxTier)
                {
                    errors.Add("строка «" + entry + "» пропущена: нужно Предмет:количество:уровень 1–"
                        + MaxTier);
                    continue;
                }
                if (!seen.Add(f[0].Trim()))
                {
                    errors.Add("предмет " + f[0].Trim() + " указан повторно, оставлена первая строка");
                    continue;
                }
                result.Add(new OrderTemplate(f[0].Trim(), amount, tier));
            }
            return result;
        }
    }

    public sealed class Order
    {
        public string Item = "";
        public int Amount;
        public int Tier;
        public bool Done;
        public string DoneBy = "";
    }
}

/*
 * Holds the active orders and the current cycle, and converts them to and from a line-based,
 * tab-separated text. Serialize writes a "cycle" header line, then one line per order. Parse reads
 * that format back, skipping lines it can't read.
 */
using System.Collections.Generic;
using System.Globalization;

namespace OrderBoard.Core
{
    /// <summary>Active orders + cycle marker. Serialized simply — no JSON.</summary>
    public sealed class OrderState
    {
        /// <summary>
        /// Stays -1 when no header line is parsed.
        /// </summary>
        public int Cycle = -1;
        public double CycleStart = 0;
        public List<Order> Orders = new List<Order>();

        public string Serialize()
        {
            var sb = new System.Text.StringBuilder();
            // The "R" format round-trips the double, so CycleStart parses back to the same value.
            sb.Append("cycle\t").Append(Cycle.ToString(CultureInfo.InvariantCulture)).Append('\t')
              .Append(CycleStart.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            foreach (var o in Orders)
            {
                // DoneBy has its tabs and newlines replaced by spaces so it can't split a field or
                // a record; Item is written as is.
                sb.Append(string.Join("\t", new[]
                {
                    o.Item, o.Amount.ToString(CultureInfo.InvariantCulture), o.Tier.ToString(CultureInfo.InvariantCulture),
                    o.Done ? "1" : "0", (o.DoneBy ?? "").Replace("\t", " ").Replace("\n", " ")
                })).Append('\n');
            }
            return sb.ToString();
        }

        public static OrderState Parse(string text)
        {
            var state = new OrderState();
            // Null input yields an empty state with Cycle -1.
            foreach (var line in (text ?? "").Split('\n'))
            {
                // Removing a trailing carriage return lets CRLF text parse.
                var p = line.TrimEnd('\r').Split('\t');
                if (p.Length >= 3 && p[0] == "cycle")
                {
                    // A failed parse leaves 0 here, not the default -1.
                    int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out state.Cycle);
                    double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out state.CycleStart);
                }
                else if (p.Length >= 4 && p[0] != ""
                         && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount)
                         && int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var tier))
                {
                    state.Orders.Add(new Order
                    {
                        Item = p[0], Amount = amount, Tier = tier,
                        Done = p[3] == "1", DoneBy = p.Length > 4 ? p[4] : ""
                    });
                }
            }
            return state;
        }
    }
}

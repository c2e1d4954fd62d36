/*
 * Plans and maintains a world's order board from a catalog of templates. OpenTier turns the
 * world's boss keys into the highest unlocked tier, and Plan uses that tier to draw up to three
 * orders from low, middle and top tier bands, never repeating an item. Refresh copies current
 * catalog amounts onto orders that are still active. CycleAt maps a time onto a numbered period
 * since a start time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OrderBoard.Core
{
    /// <summary>Pure functions: catalog x boss keys -> the world's three orders.</summary>
    public static class OrderPlanner
    {
        /// <summary>
        /// Indexed by tier minus one; the T1 slot is null because OpenTier starts at tier 2 and
        /// never reads it. An OrderCatalog.MaxTier above 8 would index past the end.
        /// </summary>
        public static readonly string[] OpeningKeys = {
            null, "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        public static readonly string[] BiomeBossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3"
        };

        /// <summary>Active orders take the catalog amount for the same item; done orders stand.</summary>
        public static int Refresh(List<Order> orders, List<OrderTemplate> catalog)
        {
            int updated = 0;
            foreach (var o in orders)
            {
                // Items match case-insensitively, and if the catalog repeats an item, the first
                // entry wins.
                var entry = catalog.FirstOrDefault(c => string.Equals(c.Item, o.Item, StringComparison.OrdinalIgnoreCase));
                // Completed orders keep their amount, and only real changes are counted in the
                // return value.
                if (!o.Done && entry != null && entry.Amount != o.Amount) { o.Amount = entry.Amount; updated++; }
            }
            return updated;
        }

        /// <summary>The highest tier T1.. whose opening key the world has — T1 always counts.</summary>
        public static int OpenTier(ICollection<string> worldKeys)
        {
            int open = 1;
            for (int tier = 2; tier <= OrderCatalog.MaxTier; tier++)
            {
                // Stops at the first missing key, so a later boss key doesn't unlock a tier while
                // an earlier one is absent.
                if (!worldKeys.Contains(OpeningKeys[tier - 1])) break;
                open = tier;
            }
            return open;
        }

        /// <summary>Epoch index containing <paramref name="now"/>.</summary>
        public static int CycleAt(double now, double firstStart, double period)
            => period <= 0 ? 0 : (int)Math.Floor((now - firstStart) / period);

        public static List<Order> Plan(IList<OrderTemplate> catalog, int openTier,
                                       Func<OrderTemplate, bool> deliverable, Random rng)
        {
            var result = new List<Order>();
            var used = new HashSet<string>();
            // With openTier 7: hi1 = round(2.33) = 2, hi2 = round(4.67) = 5, mid = 3, giving bands
            // [1,2], [3,5] and [7,7]. With openTier 1, every band collapses to [1,1].
            int hi1 = Math.Max(1, (int)Math.Round(openTier / 3.0));
            int hi2 = Math.Max(1, (int)Math.Round(openTier * 2.0 / 3.0));
            int mid = Math.Min(hi1 + 1, openTier);
            var ranges = new[] { new[] { 1, hi1 }, new[] { mid, Math.Max(hi2, mid) }, new[] { openTier, openTier } };
            foreach (var range in ranges)
            {
                int lo = range[0], hi = range[1];
                OrderTemplate pick = null;
                // retry a tier below until something is deliverable
                for (int tier = hi; tier >= 1 && pick == null; tier--)
                {
                    // Once tier drops below lo, the pool is that single tier. For band [3,5], the
                    // searches run over 3–5, 3–4, 3, then 2, then 1.
                    int bottom = Math.Min(lo, tier);
                    var pool = catalog.Where(t => t.Tier >= bottom && t.Tier <= tier
                                                  && !used.Contains(t.Item) && deliverable(t)).ToList();
                    if (pool.Count > 0) pick = pool[rng.Next(pool.Count)];
                }
                // A band with nothing deliverable is skipped, so the result can have fewer than
                // three orders.
                if (pick == null) continue;
                // The set uses exact string comparison, which keeps later bands from picking the
                // same item.
                used.Add(pick.Item);
                result.Add(new Order { Item = pick.Item, Amount = pick.Amount, Tier = pick.Tier });
            }
            return result;
        }
    }
}

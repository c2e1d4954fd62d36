/*
 * These tests check the pure rules in OrderBoard.Core directly, without the host: catalog parsing,
 * the open tier, drawing orders, the saved board format, sign length and report text. Each test
 * feeds small literal input and checks the exact result, so a change in those rules shows up here
 * before the plug-in tests fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrderBoard.Core;
using Xunit;

namespace OrderBoard.Tests
{
    /// <summary>The rules of src/Core that the jobs rest on.</summary>
    public class CoreTests
    {
        [Fact]
        public void CatalogSkipsBadLinesAndRepeats()
        {
            var errors = new List<string>();
            // Entries are split on semicolons, newlines and commas. Only Wood and Stone survive,
            // and each of the other four entries adds one error: the repeated Wood, X with amount
            // 0, Y with tier 9 and Z with only two fields.
            var catalog = OrderCatalog.Parse("Wood:1:1; Wood:2:1\nX:0:1, Y:1:9, Z:1, Stone:3:8", errors);
            Assert.Equal(new[] { "Wood", "Stone" }, catalog.Select(t => t.Item));
            Assert.Equal(4, errors.Count);
            Assert.Contains("предмет Wood указан повторно, оставлена первая строка", errors);
        }

        [Fact]
        public void OpenTierStopsAtAGap()
        {
            Assert.Equal(1, OrderPlanner.OpenTier(new string[0]));
            // Eikthyr alone would open tier 2. Bonemass does not open more because the boss
            // between them is missing, so the tier stops at the gap.
            Assert.Equal(2, OrderPlanner.OpenTier(new[] { "defeated_eikthyr", "defeated_bonemass" }));
        }

        [Fact]
        public void PlanDrawsByRangesAndFallsBackWithoutRepeats()
        {
            // The catalog has five templates, T1 to T5, each with amount 10 and a tier equal to
            // its number.
            var catalog = Enumerable.Range(1, 5).Select(t => new OrderTemplate("T" + t, 10, t)).ToList();
            var rng = new Random(1);
            for (int i = 0; i < 20; i++)
            {
                // With every template deliverable and five tiers open, the three slots always draw
                // from the tier ranges 1–2, 3 and 5, in that order, across 20 seeded draws.
                var orders = OrderPlanner.Plan(catalog, 5, t => true, rng);
                Assert.InRange(orders[0].Tier, 1, 2);
                Assert.Equal(new[] { 3, 5 }, orders.Skip(1).Select(o => o.Tier));
            }
            // Nothing above tier 2 is deliverable: the slots fall back to lower tiers, no item twice.
            var fallback = OrderPlanner.Plan(catalog, 5, t => t.Tier <= 2, rng);
            // Only T1 and T2 pass the filter. The higher slots fall back to them, and since no
            // item may appear twice, only two orders come out.
            Assert.Equal(new[] { 1, 2 }, fallback.Select(o => o.Tier).OrderBy(t => t));
        }

        [Fact]
        public void StateRoundTripsAndSkipsBadLines()
        {
            var state = new OrderState { Cycle = 7, CycleStart = 1797315385.25, Orders = {
                new Order { Item = "Wood", Amount = 50, Tier = 1, Done = true, DoneBy = "Bj\torn" },
                new Order { Item = "Iron", Amount = 10, Tier = 3 } } };
            // Two bad lines are appended to the serialized text. "Flint" has a non-numeric amount
            // and "short" has too few fields, so both are dropped while the two good orders load.
            var back = OrderState.Parse(state.Serialize() + "Flint\tmany\t1\t0\nshort\t1\n");
            Assert.Equal(7, back.Cycle);
            Assert.Equal(1797315385.25, back.CycleStart);
            Assert.Equal(new[] { "Wood", "Iron" }, back.Orders.Select(o => o.Item));
            // The tab inside the name becomes a space, because tabs separate the fields of a saved
            // line.
            Assert.Equal("Bj orn", back.Orders[0].DoneBy);
            Assert.False(back.Orders[1].Done);
        }

        [Fact]
        public void SignTextsFit()
        {
            // The 60-letter name pushes the text past SignLimit. It is cut to exactly SignLimit
            // characters, and the last kept character is followed by an ellipsis.
            string text = OrderTexts.Open(new Order { Amount = 100 }, new string('Ж', 60), "18.12");
            Assert.Equal(OrderTexts.SignLimit, text.Length);
            Assert.EndsWith("Ж…", text);
        }

        [Fact]
        public void ReportLines()
        {
            var orders = new List<Order> { new Order { Item = "Wood", Amount = 5, Tier = 1, Done = true } };
            // A done order with no DoneBy name shows "?" for who fulfilled it.
            Assert.Equal("1. 5 wood (уровень 1) — выполнен: ?", OrderReport.Lines(orders, s => s.ToLower()).Single());
            Assert.Equal("заказов нет", OrderReport.Lines(new List<Order>(), s => s).Single());
            // Server time is shown as UTC+3, so time 0 reads as 03:00 on 01.01.
            Assert.Equal("01.01 03:00", OrderReport.ServerTime(0));
            Assert.StartsWith("цикл ещё не начат; открытый уровень 1; торговый ряд не найден",
                OrderReport.Status(new OrderState(), 86400, 1, false, s => s));
        }
    }
}

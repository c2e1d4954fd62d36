/*
 * Handles the "orders" admin commands. Handle dispatches the verbs: status reports the board
 * through OrderReport, and refresh forces a new cycle through Board.NewCycle. Status still answers
 * when the module is disabled, with a prefix saying so; refresh needs it enabled and the board
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrderBoard.Core;
using Elralix.Admin;
using Elralix.Clock;

namespace OrderBoard
{
    internal static class OrdersAdmin
    {
        internal static readonly string[] Verbs = { "status", "help", "refresh" };

        const string HelpText = "status — цикл (начало и конец по времени сервера), "
            + "три заказа, открытый уровень, найден ли торговый ряд\n"
            + "refresh — новый цикл сейчас: невыполненные заказы сгорают, "
            + "вещи в сундуках остаются";
        const string NotLoaded = "доска ещё не запущена: мир загружается";

        public static string Handle(string line, string admin, string adminId)
        {
            AdminCommand cmd = AdminCommand.Parse(line);
            switch (cmd.Verb)
            {
                case "help": return HelpText;
                case "status": return Status();
                // Leaves the switch only when enabled; the loaded check follows.
                case "refresh":
                    if (!Plugin.Enabled.Value) return "модуль выключен в настройках (Enabled = false)";
                    break;
                default: return AdminProtocol.Unknown(cmd.Verb, Verbs);
            }
            if (!Board.Loaded) return NotLoaded;
            return Refresh(admin);
        }

        static string Status()
        {
            string switched = Plugin.Enabled.Value ? "" : "выключена в настройках; ";
            if (!Board.Loaded) return switched + NotLoaded;
            int tier = OrderPlanner.OpenTier(
                new HashSet<string>(ZoneSystem.instance.GetGlobalKeys()));
            double period = Math.Max(0.01, Plugin.CycleDays.Value) * 86400d;
            return switched + OrderReport.Status(Board.State, period, tier,
                Board.Stall().Count > 0, ItemNames.Of);
        }

        static string Refresh(string admin)
        {
            // Counted before NewCycle replaces the state, because afterwards only the new orders
            // remain.
            int burnt = Board.State.Orders.Count(o => !o.Done);
            Plugin.Log.LogInfo("Доска заказов: новый цикл по команде ("
                + AdminProtocol.ForLog(admin) + ").");
            Board.NewCycle(Board.State.Cycle + 1, RealClock.Now);
            return OrderReport.Refreshed(Board.State, burnt, ItemNames.Of);
        }
    }
}

/*
 * Runs a three-slot order board on the server: each order is filled from a chest near a fixed
 * anchor, and its sign above shows the order's state. Load reads the per-world state file, Tick
 * starts new cycles when they come due, TryDeliver closes orders whose chest holds enough, and
 * NewCycle redraws orders from the catalog. All of these share the static _state and _path, and
 * every change is persisted through Save. Load must run before Tick, because Save writes to _path,
 * which stays null until Load sets it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using OrderBoard.Core;
using Elralix.Chronicle;
using Elralix.Clock;
using UnityEngine;

namespace OrderBoard
{
    /// <summary>
    /// The stall inside Portal Hall's Fame Hall (Portal Hall 0.2.0): three chests
    /// marked role=elralix.PortalHall.role/order.chest.N with a sign above each.
    /// The order's amount is taken from a chest holding enough of it in the
    /// delivering player's name; the reward goes to the delivery inbox through
    /// Event Rewards. The state lives in BepInEx/config/elralix.OrderBoard/(world).orders.
    /// </summary>
    internal static class Board
    {
        /// <summary>
        /// ZDO key naming each piece of the stall; Stall keeps only values starting with "order.",
        /// such as "order.chest.0" or "order.sign.2".
        /// </summary>
        private const string RoleKey = "elralix.PortalHall.role";
        private static readonly System.Random Rng = new System.Random();
        /// <summary>The search anchor — Portal Hall's Fame Hall.</summary>
        private static Vector3 FameAnchor
        {
            get { return new Vector3(10820f, 0f, 300f); }
        }
        /// <summary>
        /// Reusable search buffer, cleared at the start of every Stall call.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();

        private static string _path;
        /// <summary>
        /// NewCycle replaces this object rather than editing it, so callers must read State again
        /// after a new cycle.
        /// </summary>
        private static OrderState _state = new OrderState();

        /// <summary>The board's state for the admin command.</summary>
        internal static OrderState State { get { return _state; } }
        /// <summary>Whether the board has been loaded for the world yet.</summary>
        internal static bool Loaded { get { return _path != null; } }

        public static void Load()
        {
            string dir = Path.Combine(Paths.ConfigPath, "elralix.OrderBoard");
            Directory.CreateDirectory(dir);
            // Strips characters that are not allowed in file names, so "My/World" becomes
            // "MyWorld.orders".
            string world = string.Concat(ZNet.instance.GetWorldName()
                .Split(Path.GetInvalidFileNameChars()));
            _path = Path.Combine(dir, world + ".orders");
            _state = File.Exists(_path)
                ? OrderState.Parse(File.ReadAllText(_path)) : new OrderState();
            // A cycle start stored in world seconds is moved onto the real clock once; saving
            // right away stops it from being converted again.
            if (RealClock.IsWorldTime(_state.CycleStart))
            {
                _state.CycleStart = RealClock.FromWorld(
                    _state.CycleStart, ZNet.instance.GetTimeSeconds(), RealClock.Now);
                Save();
                Plugin.Log.LogInfo("Доска заказов: начало цикла переведено на реальное время.");
            }
            // Saves only when the catalog actually changed the amount on some open order.
            int refreshed = OrderPlanner.Refresh(_state.Orders, Plugin.Templates);
            if (refreshed > 0)
            {
                Save();
                Plugin.Log.LogInfo("Доска заказов: количество в открытых заказах обновлено "
                    + "по каталогу: " + refreshed + ".");
            }
            Plugin.Log.LogInfo("Доска заказов: цикл " + _state.Cycle + ", заказов "
                + _state.Orders.Count + ", выполнено "
                + _state.Orders.Count(o => o.Done) + ".");
        }
        private static void Save() { File.WriteAllText(_path, _state.Serialize()); }

        public static void Tick()
        {
            double now = RealClock.Now;
            // Floored at 0.01 day (864 s); the default 3 days gives 259200 s.
            double period = Math.Max(0.01, Plugin.CycleDays.Value) * 86400.0;
            // A negative cycle means none has started yet, a CycleAt of 1 or more means a full
            // period has passed, and a start later than now means the clock went backwards. Only
            // one cycle is added however many periods passed, and the new start is now.
            if (_state.Cycle < 0
                || OrderPlanner.CycleAt(now, _state.CycleStart, period) >= 1
                || _state.CycleStart > now)
            {
                NewCycle(_state.Cycle + 1, now);
            }

            Dictionary<string, ZDO> stall = Stall();
            if (stall.Count == 0)
            {
                // Logs once per absence; the flag is cleared once the stall is found again.
                if (!_stallMissingReported)
                {
                    _stallMissingReported = true;
                    Plugin.Log.LogInfo("Доска заказов: торгового ряда Чертога славы "
                        + "(Portal Hall 0.2.0) не найдено — жду.");
                }
                return;
            }
            _stallMissingReported = false;
            // Adds the seconds that remain to UtcNow. A 259200 s cycle that started 86400 s ago
            // closes 172800 s from now.
            DateTime closesUtc = DateTime.UtcNow.AddSeconds(
                _state.CycleStart + period - now);
            for (int slot = 0; slot < 3; slot++)
            {
                ZDO chest;
                stall.TryGetValue("order.chest." + slot, out chest);
                ZDO sign;
                stall.TryGetValue("order.sign." + slot, out sign);
                Order order = slot < _state.Orders.Count ? _state.Orders[slot] : null;
                // Delivery runs before the sign is built, so an order closed on this tick already
                // shows as done.
                if (order != null && !order.Done && chest != null) TryDeliver(slot, order, chest);
                if (sign != null)
                {
                    string name = order != null ? ItemNames.Of(order.Item) : "";
                    string text = order == null ? OrderTexts.None
                        : order.Done ? OrderTexts.Done(order, name, order.DoneBy)
                        : OrderTexts.Open(order, name,
                            closesUtc.ToString("dd.MM", CultureInfo.InvariantCulture));
                    text = "<color=white>" + text + "</color>";
                    // The sign is rewritten only when its text changes, so unchanged signs are not
                    // claimed and resent every few seconds.
                    if (sign.GetString(ZDOVars.s_text, "") != text)
                    {
                        // The server takes ownership before writing, then forces the ZDO out
                        // instead of waiting for normal sync.
                        sign.SetOwner(ZDOMan.GetSessionID());
                        sign.Set(ZDOVars.s_text, text);
                        ZDOMan.instance.ForceSendZDO(sign.m_uid);
                    }
                }
            }
        }

        /// <summary>A new cycle: the board filled from the catalog by the open tier.</summary>
        internal static void NewCycle(int cycle, double now)
        {
            // One snapshot of global keys sets both the open tier and the Deliverable filter.
            var keys = new HashSet<string>(ZoneSystem.instance.GetGlobalKeys());
            int tier = OrderPlanner.OpenTier(keys);
            var orders = OrderPlanner.Plan(Plugin.Templates, tier,
                t => Deliverable(t, keys), Rng);
            // Counted before _state is replaced and used only in the log; completed orders from
            // the old cycle are dropped as well.
            int burnt = _state.Orders.Count(o => !o.Done);
            _state = new OrderState { Cycle = cycle, CycleStart = now, Orders = orders };
            Save();
            Plugin.Log.LogInfo("Доска заказов: цикл " + cycle + ", открытый уровень " + tier
                + ", заказы: " + string.Join(", ", orders.Select(
                    o => o.Amount + " " + o.Item + " (уровень " + o.Tier + ")"))
                + (burnt > 0 ? "; сгорело невыполненных " + burnt + "." : "."));
        }

        /// <summary>An order is drawn only with a way to reach its biome now.</summary>
        private static bool Deliverable(OrderTemplate t, ICollection<string> keys)
        {
            // An unknown prefab gives a null teleportable flag and falls through to the boss-key
            // check. For a non-teleportable tier 3 item, key index 2 must be present.
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(t.Item)?.GetComponent<ItemDrop>();
            bool? teleportable = drop?.m_itemData.m_shared.m_teleportable;
            return teleportable == true
                || keys.Contains(OrderPlanner.BiomeBossKeys[t.Tier - 1]);
        }
        internal static Dictionary<string, ZDO> Stall()
        {
            Found.Clear();
            // The first ZDO found for each role wins, and later duplicates are ignored.
            ZDOMan.instance.FindSectorObjects(
                ZoneSystem.GetZone(FameAnchor), new SimulationDistance(1, 0, true), Found, null);
            var result = new Dictionary<string, ZDO>();
            foreach (ZDO zdo in Found)
            {
                string role = zdo.GetString(RoleKey, "");
                if (role.StartsWith("order.", StringComparison.Ordinal)
                    && !result.ContainsKey(role)) result[role] = zdo;
            }
            return result;
        }

        private static bool _stallMissingReported;

        // ---- delivery ------------------------------------------------------------

        /// <summary>
        /// The order's amount is taken from a full pile and the order closed; a short
        /// pile is left alone.
        /// </summary>
        private static void TryDeliver(int slot, Order order, ZDO chest)
        {
            // A chest flagged as in use is left alone, so its items are not rewritten while it is
            // open.
            if (chest.GetInt(ZDOVars.s_inUse, 0) == 1) return;
            byte[] data = chest.GetByteArray(ZDOVars.s_items, null);
            if (data == null || data.Length == 0) return;
            // Counts by the item's name token, which is what Inventory matches on, not by prefab
            // name.
            string token = ItemNames.Token(order.Item);
            var pile = new Inventory("order", null, 8, 20);
            pile.Load(new ZPackage(data));
            // A short pile is left untouched, and the next tick tries again: an order for 100 with
            // 99 in the chest removes nothing.
            if (pile.CountItems(token) < order.Amount) return;
            // If no deliverer is found, the chest is not changed.
            if (!Deliverer(chest, out long playerId, out string name)) return;
            // Only the ordered amount is removed; 130 in the chest against an order of 100 leaves
            // 30.
            pile.RemoveItem(token, order.Amount);
            var save = new ZPackage();
            pile.Save(save);
            chest.SetOwner(ZDOMan.GetSessionID());
            chest.Set(ZDOVars.s_items, save.GetArray());
            ZDOMan.instance.ForceSendZDO(chest.m_uid);
            // The order is marked done and saved before the reward, so a failed reward does not
            // reopen it.
            order.Done = true;
            order.DoneBy = name;
            Save();
            bool paid = Reward(slot, order, playerId);
            Message(playerId, "Заказ выполнен: " + order.Amount + " " + ItemNames.Of(order.Item)
                + "." + (paid ? " Награда ждёт." : ""));
            Chronicle(order, playerId, name);
            Plugin.Log.LogInfo("Доска заказов: заказ " + slot + " (" + order.Amount + " "
                + order.Item + ") выполнил " + name + " (" + playerId + ")"
                + (paid ? ", награда поставлена" : "") + ".");
        }

        /// <summary>
        /// The owner of the chest when he is among the server's players, else the
        /// nearest player within ten metres.
        /// </summary>
        private static bool Deliverer(ZDO chest, out long playerId, out string name)
        {
            playerId = 0;
            name = "";
            // Only players within 10 m count unless one of them owns the chest. Because of the <=,
            // a later peer at equal distance replaces an earlier one.
            float best = 10f;
            long owner = chest.GetOwner();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO character = peer.m_characterID.IsNone()
                    ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character == null) continue;
                // The chest's owner wins at once, whatever the distance.
                if (peer.m_uid == owner)
                {
                    playerId = character.GetLong(ZDOVars.s_playerID, 0);
                    name = peer.m_playerName;
                    return playerId != 0;
                }
                float d = Vector3.Distance(character.GetPosition(), chest.GetPosition());
                if (d <= best)
                {
                    best = d;
                    playerId = character.GetLong(ZDOVars.s_playerID, 0);
                    name = peer.m_playerName;
                }
            }
            return playerId != 0;
        }

        private static System.Reflection.MethodInfo _enqueue;
        private static bool _apiChecked;

        /// <summary>Event Rewards' own enqueue, reached through its integration API.</summary>
        private static bool Reward(int slot, Order order, long playerId)
        {
            // "A, B;C" splits into three entries. An empty pool pays nothing, but the order stays
            // done.
            string[] pool = Plugin.RewardPool[order.Tier].Value.Split(
                new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (pool.Length == 0)
            {
                Plugin.Log.LogWarning("Доска заказов: награда не выдана — RewardPool уровня "
                    + order.Tier + " пуст.");
                return false;
            }
            if (!_apiChecked)
            {
                // Set even when the lookup fails, so the type search runs at most once.
                _apiChecked = true;
                Type api = HarmonyLib.AccessTools.TypeByName("EventRewards.ExternalRewards");
                _enqueue = api == null ? null : HarmonyLib.AccessTools.Method(api,
                    "Enqueue", new[] { typeof(long), typeof(string), typeof(string) });
            }
            if (_enqueue == null)
            {
                Plugin.Log.LogError("Доска заказов: награда не выдана — нет Event Rewards "
                    + "(ExternalRewards.Enqueue).");
                return false;
            }
            bool any = false;
            // At least one reward. Each pick draws from the whole pool, so repeats are possible.
            int count = Math.Max(1, Plugin.RewardCount[order.Tier].Value);
            for (int i = 1; i <= count; i++)
            {
                string reward = pool[Rng.Next(pool.Length)];
                // Distinct for each cycle, slot and pick: cycle 4, slot 1, two rewards gives
                // "order:4:1" and "order:4:1/2".
                string dedupe = "order:" + _state.Cycle + ":" + slot
                    + (i > 1 ? "/" + i : "");
                try
                {
                    string error = (string)_enqueue.Invoke(null,
                        new object[] { playerId, reward, dedupe });
                    // A non-null return is an error message; that pick is logged and skipped.
                    if (error != null)
                    {
                        Plugin.Log.LogError("Доска заказов: награда " + reward + " не выдана: "
                            + error + ".");
                        continue;
                    }
                    any = true;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Доска заказов: ошибка выдачи награды: " + e);
                }
            }
            // True if at least one pick was queued.
            return any;
        }

        private static void Message(long playerId, string text)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO character = peer.m_characterID.IsNone()
                    ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                // Matches peers by the player id on their character ZDO; if no peer matches, no
                // message is sent.
                if (character != null && character.GetLong(ZDOVars.s_playerID, 0) == playerId)
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ShowMessage",
                        new object[] { 2, text });
            }
        }

        /// <summary>The worldwide chronicle.</summary>
        private static void Chronicle(Order order, long playerId, string name)
        {
            try
            {
                ChronicleFile.Append(
                    ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()),
                    new ChronicleEntry
                    {
                        Time = ZNet.instance.GetTimeSeconds(),
                        Date = DateTime.UtcNow.ToString("yyyy-MM-dd",
                            CultureInfo.InvariantCulture),
                        Kind = "order", Id = order.Item, Result = "victory",
                        Players = new List<ChroniclePlayer>
                            { new ChroniclePlayer(playerId, name) },
                    });
            }
            catch (Exception e)
            {
                // Chronicle failures are only logged, so the delivery still stands.
                Plugin.Log.LogError("Доска заказов: ошибка записи в летопись: " + e);
            }
        }
    }
}

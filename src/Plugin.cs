/*
 * Plugin entry point. Awake binds the config and registers the admin channel. Update polls admin
 * input every frame, and every 5 s on a ready server it runs the board. On the first run, Update
 * parses the catalog, drops items the game lacks, then loads names and the board before the first
 * Board.Tick.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using OrderBoard.Core;
using Elralix.Admin;
using UnityEngine;

namespace OrderBoard
{
    /// <summary>
    /// Order Board — the three orders of the Fame Hall's stall, taken from a chest
    /// put with the material.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.OrderBoard";
        public const string Name = "Order Board";
        public const string Version = "0.1.3";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> CycleDays;
        internal static ConfigEntry<string> Catalog;
        /// <summary>
        /// Indexed by tier 1 to 8, so index 0 is never bound.
        /// </summary>
        internal static readonly ConfigEntry<string>[] RewardPool = new ConfigEntry<string>[9];
        internal static readonly ConfigEntry<int>[] RewardCount = new ConfigEntry<int>[9];
        internal static List<OrderTemplate> Templates = new List<OrderTemplate>();

        private float _nextTick;
        private bool _started;

        void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Доска заказов в Чертоге славы.");
            CycleDays = Config.Bind("General", "CycleDays", 3f,
                "Через сколько дней (реальных) доска обновляется; невыполненные "
                + "заказы сгорают.");
            Catalog = Config.Bind("General", "Catalog", OrderCatalog.Default,
                "Предмет:количество:уровень "
                + "(1 Луга … " + OrderCatalog.MaxTier + " Дальний Север) через "
                + "запятую — из чего выбираются заказы.");
            for (int tier = 1; tier <= OrderCatalog.MaxTier; tier++)
            {
                RewardPool[tier] = Config.Bind("Tier" + tier, "RewardPool", "",
                    "Награды Event Rewards за заказ этого уровня через запятую; "
                    + "пусто — без награды.");
                RewardCount[tier] = Config.Bind("Tier" + tier, "RewardCount", 1,
                    "Наград за один заказ.");
            }
            AdminChannel.Register("orders", OrdersAdmin.Verbs, OrdersAdmin.Handle, Log);
            Log.LogInfo(Name + " " + Version + " загружен.");
        }

        void Update()
        {
            AdminChannel.Tick();
            // Runs only on the server once networking, objects and locations are ready.
            if (!Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || ZNetScene.instance == null
                || ObjectDB.instance == null || ZoneSystem.instance == null
                || !ZoneSystem.instance.LocationsGenerated) return;
            if (Time.time < _nextTick) return;
            // Limits board work to once per 5 s of game time.
            _nextTick = Time.time + 5f;
            try
            {
                if (!_started)
                {
                    _started = true;
                    var errors = new List<string>();
                    // Parse errors are logged as warnings; the valid lines are still used.
                    Templates = OrderCatalog.Parse(Catalog.Value, errors);
                    errors.ForEach(e => Log.LogWarning("Доска заказов: Catalog — " + e));
                    // Drops catalog entries whose prefab does not exist, so orders are drawn only
                    // for real items.
                    Templates.RemoveAll(t =>
                    {
                        bool gone = ObjectDB.instance.GetItemPrefab(t.Item) == null;
                        if (gone) Log.LogWarning("Доска заказов: предмета " + t.Item
                            + " нет в игре — строка пропущена.");
                        return gone;
                    });
                    ItemNames.Load();
                    // Loaded after Templates, because Board.Load refreshes open orders from the
                    // catalog.
                    Board.Load();
                    Log.LogInfo("Доска заказов: в каталоге " + Templates.Count + " предметов.");
                }
                AdminChannel.CheckFile(Guid, "Доска заказов", OrdersAdmin.Handle);
                Board.Tick();
            }
            catch (Exception e) { Log.LogError("Доска заказов: ошибка: " + e); }
        }
    }
}

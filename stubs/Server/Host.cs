// The stand-in server: builds a world of stand-ins (the default catalog's items, a localization
// CSV with English and Russian columns, the Fame Hall's stall), loads the plug-in as the loader
// does, runs its frames and takes the typed host events. The tests use the same world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace StandIn
{
    public sealed class Host
    {
        public const string Usage = "события: join <игрок> [admin], put <игрок> <ячейка> <предмет> <количество>, "
            + "key <глобальный ключ>, admin <игрок> <строка>, wait <секунды>, signs, quit";
        public const string RoleKey = "elralix.PortalHall.role";
        const float Step = 0.1f;
        /// <summary>Prefab|English|Russian; a leading * marks an item that can't be teleported.</summary>
        static readonly string[] Items =
        {
            "Wood|Wood|Дерево", "Flint|Flint|Кремень", "LeatherScraps|Leather scraps|Обрывки кожи",
            "DeerHide|Deer hide|Оленья шкура", "*Copper|Copper|Медь", "*Tin|Tin|Олово",
            "*Bronze|Bronze|Бронза", "RoundLog|Core wood|Смолистое дерево", "TrollHide|Troll hide|Шкура тролля",
            "*Iron|Iron|Железо", "Guck|Guck|Слизь", "ElderBark|Ancient bark|Древняя кора",
            "Bloodbag|Bloodbag|Мешочек крови", "*Silver|Silver|Серебро", "Obsidian|Obsidian|Обсидиан",
            "WolfPelt|Wolf pelt|Волчья шкура", "FreezeGland|Freeze gland|Морозная железа",
            "*BlackMetal|Black metal|Чёрный металл", "LinenThread|Linen thread|Льняная нить",
            "Barley|Barley|Ячмень", "Needle|Needle|Игла", "Sap|Sap|Живица", "Eitr|Eitr|Эйтр",
            "Carapace|Carapace|Панцирь", "RoyalJelly|Royal jelly|Маточное молочко",
            "*FlametalNew|Flametal|Пламенный металл", "CharredBone|Charred bone|Обугленная кость",
            "AskHide|Askvin hide|Шкура асквина", "Grausten|Grausten|Граустен",
        };
        static readonly Vector3 Fame = new Vector3(10820f, 0f, 300f);
        readonly GameObject _plugins = new GameObject();

        /// <summary>The world under root, with or without the stall, and the plug-in's first frame.</summary>
        public Host(string root, bool stall = true)
        {
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            ZNet.instance = new ZNet { m_worldName = "Dedicated", m_netTime = 3600 };
            ZDOMan.instance = new ZDOMan();
            ZoneSystem.instance = new ZoneSystem();
            ZNetScene.instance = new ZNetScene();
            ObjectDB.instance = new ObjectDB();
            ZRoutedRpc.instance = new ZRoutedRpc();
            var csv = new StringBuilder("Key,English,Russian\n");
            var english = new Dictionary<string, string>();
            foreach (string[] f in Items.Select(i => i.Split('|')))
            {
                string prefab = f[0].TrimStart('*'), token = "item_" + prefab.ToLowerInvariant();
                var drop = (ItemDrop)(ObjectDB.instance.m_items[prefab] = new GameObject()).AddComponent(typeof(ItemDrop));
                drop.m_itemData.m_shared.m_name = "$" + token;
                drop.m_itemData.m_shared.m_teleportable = !f[0].StartsWith("*");
                csv.Append(token + "," + f[1] + "," + f[2] + "\n");
                english[token] = f[1];
            }
            Localization.instance = new Localization(new[] { new TextAsset(csv.ToString()) }, english);
            for (int slot = 0; stall && slot < 3; slot++)
            {
                Place(new Vector3(Fame.x + (slot - 1) * 2f, 0f, Fame.z), "order.chest." + slot);
                Place(new Vector3(Fame.x + (slot - 1) * 2f, 1.5f, Fame.z), "order.sign." + slot);
            }
            // As the loader does: each plug-in class of the plug-in's assembly becomes a component.
            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "OrderBoard.dll"));
            foreach (Type t in plugin.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))
                && t.IsDefined(typeof(BepInPlugin))))
                _plugins.AddComponent(t);
            // Unity's Time.time can only be read, but this stub lets it be set, so every host
            // starts its clock at zero before the first frames run.
            Time.time = 0f;
            Frames(Step);
        }

        static void Place(Vector3 position, string role)
        {
            ZDOMan.instance.CreateNewZDO(position).Set(RoleKey, role);
        }

        public static ZDO Stall(string role)
        {
            var found = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Fame), new SimulationDistance(1, 0, true), found, null);
            return found.First(z => z.GetString(RoleKey, "") == role);
        }

        public void Frames(float seconds)
        {
            // Unity calls Update once per real frame. Here each loop step instead advances
            // Time.time and the world's net time by a fixed 0.1 s and sends Update to every
            // plug-in component. A wait of 6 seconds therefore gives about 60 Update calls, with
            // float rounding deciding the last one.
            for (float t = 0f; t < seconds; t += Step)
            {
                Time.time += Step;
                ZNet.instance.m_netTime += Step;
                _plugins.SendMessage("Update");
            }
        }

        /// <summary>One typed host event; false on quit.</summary>
        public bool Run(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            switch (w.Length > 0 ? w[0] : "")
            {
                case "join": Join(w[1], w.Length > 2 && w[2] == "admin"); break;
                case "put":
                    string[] p = w[2].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Put(Peer(w[1]), int.Parse(p[0]), p[1], int.Parse(p[2]));
                    break;
                case "key": ZoneSystem.instance.m_globalKeys.Add(w[1]); break;
                case "admin": ZRoutedRpc.instance.Receive(Peer(w[1]).m_uid, "ElralixAdmin", w.Length > 2 ? w[2] : ""); break;
                case "wait": Frames(float.Parse(w[1], CultureInfo.InvariantCulture)); break;
                case "signs":
                    for (int slot = 0; slot < 3; slot++)
                        Console.WriteLine("табличка " + slot + ": " + Stall("order.sign." + slot).GetString(ZDOVars.s_text, ""));
                    break;
                case "quit": return false;
                default: Console.WriteLine(Usage); break;
            }
            return true;
        }

        static ZNetPeer Peer(string name) => ZNet.instance.m_peers.First(p => p.m_playerName == name);

        /// <summary>The player's character stands by the stall; an admin's host name goes on the admin list.</summary>
        static void Join(string name, bool admin)
        {
            long uid = 100 + ZNet.instance.m_peers.Count;
            ZDO character = ZDOMan.instance.CreateNewZDO(new Vector3(Fame.x, 0f, Fame.z + 3f));
            character.Set(ZDOVars.s_playerID, uid * 1000);
            var peer = new ZNetPeer { m_uid = uid, m_playerName = name, m_characterID = character.m_uid,
                m_socket = new Socket("host-" + name) };
            ZNet.instance.m_peers.Add(peer);
            if (admin) ZNet.instance.m_adminList.Add(peer.m_socket.GetHostName());
            Console.WriteLine(name + " на сервере" + (admin ? " (администратор)" : "") + ", id " + uid * 1000);
        }

        /// <summary>As a client does: opens the chest (and so owns it), puts the items in, closes it.</summary>
        static void Put(ZNetPeer peer, int slot, string item, int count)
        {
            ZDO chest = Stall("order.chest." + slot);
            chest.SetOwner(peer.m_uid);
            chest.Set(ZDOVars.s_inUse, 1);
            var inventory = new Inventory("chest", null, 5, 4);
            byte[] data = chest.GetByteArray(ZDOVars.s_items, null);
            if (data != null) inventory.Load(new ZPackage(data));
            inventory.AddItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, count);
            var pkg = new ZPackage();
            inventory.Save(pkg);
            chest.Set(ZDOVars.s_items, pkg.GetArray());
            chest.Set(ZDOVars.s_inUse, 0);
        }

        sealed record Socket(string Host) : ISocket
        {
            public string GetHostName() => Host;
        }
    }
}

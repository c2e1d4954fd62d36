// Stand-in of the Event Rewards mod's integration API, which the plug-in finds by name: a small
// working delivery inbox. Not the mod: nothing is handed out to the players.
using System;
using System.IO;
using System.Linq;
using BepInEx;

namespace EventRewards
{
    public static class ExternalRewards
    {
        /// <summary>
        /// Puts the reward into the player's inbox, &lt;config&gt;/EventRewards.inbox, one line
        /// "player, reward, dedupe key" tab-separated; null, or the error when the key was taken before.
        /// </summary>
        public static string Enqueue(long playerId, string reward, string dedupe)
        {
            string path = Path.Combine(Paths.ConfigPath, "EventRewards.inbox");
            if (File.Exists(path) && File.ReadLines(path).Any(l => l.Split('\t')[2] == dedupe))
                return "ключ " + dedupe + " уже принят";
            File.AppendAllText(path, playerId + "\t" + reward + "\t" + dedupe + "\n");
            Console.WriteLine("[Event Rewards] " + playerId + ": " + reward + " (" + dedupe + ")");
            return null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;

namespace Elralix.Admin
{
    /// <summary>An admin's line, without the channel's word: the verb is its first word.</summary>
    public sealed class AdminCommand
    {
        public string Verb { get; private set; }

        public static AdminCommand Parse(string line)
        {
            return new AdminCommand { Verb = Words(line).FirstOrDefault() ?? "" };
        }

        internal static string[] Words(string line)
        {
            return (line ?? "").Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public static class AdminProtocol
    {
        /// <summary>The answer to a verb the channel does not have, an empty one included.</summary>
        public static string Unknown(string verb, IEnumerable<string> verbs)
        {
            return (string.IsNullOrEmpty(verb) ? "нет команды" : "неизвестная команда «" + verb + "»")
                + "; есть: " + string.Join(", ", verbs);
        }

        /// <summary>An admin's name for one log line: no line breaks or other control characters.</summary>
        public static string ForLog(string admin)
        {
            string safe = new string((admin ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
            return safe == "" ? "?" : safe;
        }
    }

    /// <summary>
    /// Admin commands of the maker's mods. In game an admin's client sends "channel verb …" by the
    /// routed call Rpc; the server answers by ReplyRpc. On a server without a game client the
    /// admin writes the lines into &lt;config&gt;/&lt;guid&gt;.commands, and the replies go to
    /// &lt;guid&gt;.replies beside it.
    /// </summary>
    public static class AdminChannel
    {
        public const string Rpc = "ElralixAdmin";
        public const string ReplyRpc = "ElralixAdminReply";

        private static readonly Dictionary<string, (Func<string, string, string, string> Handler, ManualLogSource Log)>
            Channels = new Dictionary<string, (Func<string, string, string, string>, ManualLogSource)>();
        private static ZRoutedRpc _rpc;

        /// <summary>The handler takes the line without the channel's word, the admin's name and id.</summary>
        public static void Register(string name, string[] verbs,
            Func<string, string, string, string> handler, ManualLogSource log)
        {
            Channels[name] = (handler, log);
        }

        /// <summary>Each new routed-call instance (a new world) gets the channel registered on it.</summary>
        public static void Tick()
        {
            if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == _rpc) return;
            _rpc = ZRoutedRpc.instance;
            _rpc.Register<string>(Rpc, OnLine);
        }

        private static void OnLine(long sender, string line)
        {
            ZNetPeer peer = ZNet.instance?.GetPeer(sender);
            string[] words = AdminCommand.Words(line);
            // A line for a channel this server does not have is left to whoever has it.
            if (peer == null || words.Length == 0 || !Channels.TryGetValue(words[0], out var channel)) return;
            string id = peer.m_socket.GetHostName();
            string reply;
            if (ZNet.instance.IsAdmin(id))
                reply = channel.Handler(words.Length > 1 ? words[1] : "", peer.m_playerName, id);
            else
            {
                channel.Log.LogWarning("Команда «" + AdminProtocol.ForLog(line) + "» от "
                    + AdminProtocol.ForLog(peer.m_playerName) + " отклонена: не администратор.");
                reply = "команда только для администраторов сервера";
            }
            _rpc.InvokeRoutedRPC(sender, ReplyRpc, reply);
        }

        /// <summary>
        /// Handles the command file's lines, with or without the channel's word, and writes the
        /// replies headed by the title; the command file is removed first, so a failing line is
        /// not run again.
        /// </summary>
        public static void CheckFile(string guid, string title, Func<string, string, string, string> handler)
        {
            string path = Path.Combine(Paths.ConfigPath, guid + ".commands");
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            File.Delete(path);
            var replies = new List<string> { title };
            foreach (string line in lines.Select(l => l.Trim()).Where(l => l != ""))
            {
                string[] words = AdminCommand.Words(line);
                string command = Channels.ContainsKey(words[0]) ? (words.Length > 1 ? words[1] : "") : line;
                replies.Add("> " + line + "\n" + handler(command, "файл команд", "file"));
            }
            File.WriteAllText(Path.Combine(Paths.ConfigPath, guid + ".replies"), string.Join("\n", replies) + "\n");
        }
    }
}

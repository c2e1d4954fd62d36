using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Elralix.Chronicle
{
    public sealed class ChroniclePlayer
    {
        public ChroniclePlayer(long id, string name) { Id = id; Name = name; }
        public long Id { get; }
        public string Name { get; }
    }

    /// <summary>One event of the world: when, what kind, which one, how it ended, and who.</summary>
    public sealed class ChronicleEntry
    {
        public double Time;
        public string Date = "";
        public string Kind = "";
        public string Id = "";
        public string Result = "";
        public List<ChroniclePlayer> Players = new List<ChroniclePlayer>();
    }

    /// <summary>
    /// The world's chronicle: a plain text file, one line an entry, tab-separated: time, date,
    /// kind, id, result, then each player's id and name.
    /// </summary>
    public static class ChronicleFile
    {
        public static string PathFor(string configPath, string world)
        {
            return Path.Combine(configPath, "elralix.Chronicle",
                string.Concat(world.Split(Path.GetInvalidFileNameChars())) + ".chronicle");
        }

        public static void Append(string path, ChronicleEntry entry)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var fields = new List<string> { entry.Time.ToString("R", CultureInfo.InvariantCulture),
                entry.Date, entry.Kind, entry.Id, entry.Result };
            foreach (ChroniclePlayer p in entry.Players)
            {
                fields.Add(p.Id.ToString(CultureInfo.InvariantCulture));
                fields.Add(p.Name);
            }
            File.AppendAllText(path, string.Join("\t",
                fields.Select(f => (f ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '))) + "\n");
        }
    }
}

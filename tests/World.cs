using System;
using System.IO;
using OrderBoard.Core;
using StandIn;
using Xunit;

// The plug-in's statics and the stand-in world are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OrderBoard.Tests
{
    /// <summary>A stand-in server under a new folder, with what it prints.</summary>
    public abstract class World : IDisposable
    {
        readonly StringWriter _out = new StringWriter();
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "orderboard-" + Guid.NewGuid().ToString("N"));
        protected Host Host;

        protected World() { Console.SetOut(_out); }

        protected string Config => Path.Combine(Root, "BepInEx", "config");
        protected string BoardFile => Path.Combine(Config, "elralix.OrderBoard", "Dedicated.orders");
        protected OrderState Board => OrderState.Parse(File.ReadAllText(BoardFile));
        /// <summary>A catalog of three tier-1 items: each cycle draws all three, in any order.</summary>
        protected const string Woods = "[General]\nCatalog = Wood:50:1, Flint:20:1, DeerHide:10:1\n";

        protected int SlotOf(string item) => Board.Orders.FindIndex(o => o.Item == item);

        /// <summary>What the server printed since the last call.</summary>
        protected string Printed()
        {
            string s = _out.ToString();
            _out.GetStringBuilder().Clear();
            return s;
        }

        protected void Start(string settings = "", bool stall = true)
        {
            Directory.CreateDirectory(Config);
            File.WriteAllText(Path.Combine(Config, "elralix.OrderBoard.cfg"), settings);
            Host = new Host(Root, stall);
        }

        protected void Run(params string[] events)
        {
            foreach (string e in events) Host.Run(e);
        }

        public void Dispose()
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Directory.Delete(Root, true);
        }
    }
}

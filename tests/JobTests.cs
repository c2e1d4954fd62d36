using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace OrderBoard.Tests
{
    /// <summary>The jobs, each through the plug-in as the stand-in server loads and runs it.</summary>
    public class JobTests : World
    {
        [Fact]
        public void Load_BindsSettingsAndLogs()
        {
            Start();
            string log = Printed();
            Assert.Contains("[Info   :Order Board] Order Board 0.1.3 загружен.", log);
            // A new board's start (0) is no world time to convert.
            Assert.DoesNotContain("переведено", log);
            string cfg = File.ReadAllText(Path.Combine(Config, "elralix.OrderBoard.cfg"));
            Assert.Contains("[General]", cfg);
            Assert.Contains("## Доска заказов в Чертоге славы.\nEnabled = True", cfg);
            Assert.Contains("[Tier8]", cfg);
            Assert.Contains("RewardCount = 1", cfg);
        }

        [Fact]
        public void BoardStart_ReadsCatalogNamesAndSavedBoard()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BoardFile));
            // A start in world seconds, 2600 s before the world's 3600.
            File.WriteAllText(BoardFile, "cycle\t4\t1000\nWood\t99\t1\t0\t\n");
            // "Bad" has no fields. The lowercase "wood" counts as a repeat of Wood, and
            // Unobtainium has no prefab, so only Wood and Flint remain.
            Start("[General]\nCatalog = Wood:10:1, Bad, wood:5:1, Unobtainium:5:1, Flint:20:1\n");
            string log = Printed();
            Assert.Contains("Catalog — строка «Bad» пропущена", log);
            Assert.Contains("предмет wood указан повторно", log);
            Assert.Contains("предмета Unobtainium нет в игре", log);
            Assert.Contains("в каталоге 2 предметов", log);
            // The host's item list has 29 entries, so its localization CSV has 29 Russian lines.
            Assert.Contains("строк русской локализации 29", log);
            Assert.Contains("начало цикла переведено на реальное время", log);
            // The saved Wood order's amount of 99 is replaced by the catalog's 10, which the
            // assert below checks.
            Assert.Contains("обновлено по каталогу: 1", log);
            Assert.Equal(4, Board.Cycle);
            Assert.Equal(10, Board.Orders[0].Amount);
            // World time is 3600, so the start at 1000 lay 2600 s in the past. After conversion it
            // should be about Now − 2600, hence the range of ±100 s.
            Assert.InRange(Board.CycleStart, Elralix.Clock.RealClock.Now - 2700, Elralix.Clock.RealClock.Now - 2500);
        }

        [Theory]
        [InlineData(-4)]
        [InlineData(1)]
        public void Cycle_TurnsOverWhenDueOrInTheFuture(int days)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BoardFile));
            // A start four days ago and a start one day ahead both count as wrong for the saved
            // cycle 2.
            double start = Elralix.Clock.RealClock.Now + days * 86400;
            File.WriteAllText(BoardFile, "cycle\t2\t" + start.ToString(CultureInfo.InvariantCulture) + "\nWood\t250\t1\t0\t\n");
            Start();
            string log = Printed();
            Assert.Contains("цикл 3, открытый уровень 1, заказы: ", log);
            Assert.Contains("сгорело невыполненных 1.", log);
            Assert.Equal(3, Board.Cycle);
            // The cycle becomes 3, the single saved order burns, and three new orders fill the
            // slots.
            Assert.Equal(3, Board.Orders.Count);
        }

        [Fact]
        public void Cycle_OpenTierAndUnteleportableItems()
        {
            Start("[General]\nCatalog = Wood:5:1, Copper:10:2, TrollHide:3:2\n");
            // Eikthyr opens tier 2. Copper is tier 2 but cannot be teleported, so it is left out
            // while its biome's boss is alive.
            Run("join Bjorn admin", "key defeated_eikthyr", "admin Bjorn orders refresh");
            // Copper can't be teleported: it waits for its biome's boss.
            Assert.Equal(new[] { "Wood", "TrollHide" }, Board.Orders.Select(o => o.Item));
            // The second refresh makes cycle 2, and the defeated_gdking key opens tier 3, which
            // lets Copper in.
            Run("key defeated_gdking", "admin Bjorn orders refresh");
            Assert.Contains("цикл 2, открытый уровень 3", Printed());
            Assert.Contains("Copper", Board.Orders.Select(o => o.Item));
        }

        [Fact]
        public void Signs_ShowOrdersInRussianWithClosingDate()
        {
            Start(Woods);
            Printed();
            Run("signs");
            // A new board's orders run until three days from now, shown as day.month in UTC.
            string until = DateTime.UtcNow.AddDays(3).ToString("dd.MM", CultureInfo.InvariantCulture);
            Assert.Contains("табличка " + SlotOf("Wood") + ": <color=white>Заказ: 50 Дерево · до " + until + "</color>", Printed());
        }

        [Fact]
        public void Signs_MissingStallLoggedOnce()
        {
            Start(stall: false);
            // Twelve seconds of frames without a stall still log the missing stall only once.
            Host.Frames(12);
            Assert.Single(Printed().Split('\n'), l => l.Contains("торгового ряда Чертога славы"));
        }
    }
}

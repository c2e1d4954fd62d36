using System.IO;
using System.Linq;
using StandIn;
using Xunit;

namespace OrderBoard.Tests
{
    public class DeliveryTests : World
    {
        int InChest(int slot, string token)
        {
            // The chest's saved item bytes are loaded into a large inventory just to count one
            // item token.
            var pile = new Inventory("test", null, 8, 20);
            pile.Load(new ZPackage(Host.Stall("order.chest." + slot).GetByteArray(ZDOVars.s_items, null)));
            return pile.CountItems(token);
        }

        [Fact]
        public void FullAmountClosesPaysMessagesAndWritesChronicle()
        {
            // The Woods config gives a Wood order of 50 (see the message below). Tier 1 rewards
            // pay Coins twice.
            Start(Woods + "[Tier1]\nRewardPool = Coins\nRewardCount = 2\n");
            int slot = SlotOf("Wood");
            Run("join Bjorn", "put Bjorn " + slot + " Wood 70", "wait 6", "signs");
            string log = Printed();
            // Of the 70 Wood put in, exactly the ordered 50 are taken and 20 remain.
            Assert.Equal(20, InChest(slot, "$item_wood"));
            Assert.True(Board.Orders[slot].Done);
            Assert.Equal("Bjorn", Board.Orders[slot].DoneBy);
            // 100000 is Bjorn's player ID: as the first peer he gets uid 100, and the host
            // multiplies it by 1000. The second payout's key adds "/2" to the order key
            // "order:cycle:slot".
            Assert.Equal(new[] { "100000\tCoins\torder:0:" + slot, "100000\tCoins\torder:0:" + slot + "/2" },
                File.ReadAllLines(Path.Combine(Config, "EventRewards.inbox")));
            Assert.Contains("[→ Bjorn] ShowMessage: 2 Заказ выполнен: 50 Дерево. Награда ждёт.", log);
            Assert.Contains("табличка " + slot + ": <color=white>Выполнено: Bjorn · Дерево</color>", log);
            Assert.EndsWith("\torder\tWood\tvictory\t100000\tBjorn\n",
                File.ReadAllText(Path.Combine(Config, "elralix.Chronicle", "Dedicated.chronicle")));
        }

        [Fact]
        public void ShortPileStays()
        {
            Start(Woods);
            int slot = SlotOf("Wood");
            // 49 is one short of the 50 ordered, so nothing is taken and the order stays open.
            Run("join Bjorn", "put Bjorn " + slot + " Wood 49", "wait 6");
            Assert.Equal(49, InChest(slot, "$item_wood"));
            Assert.False(Board.Orders[slot].Done);
        }

        [Fact]
        public void UnpaidOrdersStillClose()
        {
            Start(Woods + "[Tier1]\nRewardPool = Coins\n");
            int wood = SlotOf("Wood"), flint = SlotOf("Flint");
            // The key is taken already: Event Rewards refuses it.
            EventRewards.ExternalRewards.Enqueue(1, "Coins", "order:0:" + wood);
            Run("join Bjorn", "put Bjorn " + wood + " Wood 50", "wait 6");
            string log = Printed();
            Assert.Contains("награда Coins не выдана: ключ order:0:" + wood + " уже принят.", log);
            Assert.Contains("[→ Bjorn] ShowMessage: 2 Заказ выполнен: 50 Дерево.\n", log);
            Assert.True(Board.Orders[wood].Done);

            // Starting again with Woods alone leaves tier 1 without a RewardPool. The empty pool
            // is logged and the Flint order still closes.
            Start(Woods);
            Run("join Bjorn", "put Bjorn " + flint + " Flint 20", "wait 6");
            Assert.Contains("RewardPool уровня 1 пуст", Printed());
            Assert.True(Board.Orders[flint].Done);
        }

        [Fact]
        public void NearestPlayerDeliversForAnOwnerWhoLeft()
        {
            Start(Woods);
            int slot = SlotOf("Wood");
            Run("join Bjorn", "put Bjorn " + slot + " Wood 50");
            // Owner 999 matches no peer. Bjorn, whose character stands three units from the stall,
            // is credited instead.
            Host.Stall("order.chest." + slot).SetOwner(999);
            Host.Frames(6);
            Assert.Equal("Bjorn", Board.Orders[slot].DoneBy);
        }
    }
}

using System.IO;
using Xunit;

namespace OrderBoard.Tests
{
    /// <summary>`orders status|help|refresh`, in game through the admin channel and through the command file.</summary>
    public class AdminTests : World
    {
        string Admin(string line)
        {
            // Output printed before this command is read off and dropped, so the returned text
            // holds only this command's reply.
            Printed();
            Host.Run("admin Bjorn " + line);
            return Printed();
        }

        [Fact]
        public void Status()
        {
            Start();
            // The defeated_eikthyr global key raises the open tier from 1 to 2, as the status line
            // below expects.
            Run("join Bjorn admin", "key defeated_eikthyr");
            string reply = Admin("orders status");
            Assert.Contains("[→ Bjorn] ElralixAdminReply: цикл 0: ", reply);
            Assert.Contains("(время сервера, UTC+3); открытый уровень 2; торговый ряд найден\n1. ", reply);
            // The stall has three slots, so a board with its orders drawn lists entries up to "3.
            // ".
            Assert.Contains("3. ", reply);
        }

        [Fact]
        public void Help()
        {
            Start();
            Run("join Bjorn admin");
            Assert.Contains("ElralixAdminReply: status — цикл (начало и конец по времени сервера)", Admin("orders help"));
        }

        [Fact]
        public void Refresh()
        {
            Start();
            Run("join Bjorn admin");
            string reply = Admin("orders refresh");
            Assert.Contains("новый цикл по команде (Bjorn)", reply);
            // Refresh moves the board from cycle 0 to cycle 1. The three unfinished orders of
            // cycle 0 burn, while items already in the chests stay where they are.
            Assert.Contains("ElralixAdminReply: новый цикл 1, сгорело невыполненных 3; вещи в сундуках остались\n1. ", reply);
            Assert.Equal(1, Board.Cycle);
        }

        [Fact]
        public void DisabledBoardRefusesRefresh()
        {
            // The config text given to Start turns the board off. Status then still answers, but
            // refresh refuses and no board file is ever written.
            Start("[General]\nEnabled = false\n");
            Run("join Bjorn admin");
            Assert.Contains("модуль выключен в настройках (Enabled = false)", Admin("orders refresh"));
            Assert.Contains("ElralixAdminReply: выключена в настройках; ", Admin("orders status"));
            Assert.False(File.Exists(BoardFile));
        }

        [Fact]
        public void UnknownVerbsAndNonAdmins()
        {
            Start();
            Run("join Bjorn admin", "join Ulf");
            Assert.Contains("ElralixAdminReply: нет команды; есть: status, help, refresh", Admin("orders"));
            Assert.Contains("неизвестная команда «burn»; есть: status, help, refresh", Admin("orders burn"));
            Printed();
            // Ulf joined without the admin flag, so his host name is not on the admin list. He
            // gets a refusal and the cycle stays at 0.
            Run("admin Ulf orders refresh");
            Assert.Contains("[→ Ulf] ElralixAdminReply: команда только для администраторов сервера", Printed());
            Assert.Equal(0, Board.Cycle);
        }

        [Fact]
        public void CommandFile()
        {
            Start();
            string commands = Path.Combine(Config, "elralix.OrderBoard.commands");
            // The second line is a bare `refresh` without the `orders` prefix. The replies file
            // shows that it is still run.
            File.WriteAllText(commands, "orders status\nrefresh\nburn\n");
            // Six seconds of frames give the plug-in's Update time to find the file, answer each
            // line and delete the file.
            Host.Frames(6);
            string replies = File.ReadAllText(Path.Combine(Config, "elralix.OrderBoard.replies"));
            Assert.StartsWith("Доска заказов\n> orders status\nцикл 0: ", replies);
            Assert.Contains("> refresh\nновый цикл 1, сгорело невыполненных 3", replies);
            Assert.Contains("> burn\nнеизвестная команда «burn»", replies);
            Assert.False(File.Exists(commands));
        }
    }
}

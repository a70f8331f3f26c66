/*
 * Each test starts a TestGame, feeds the mod host commands that set text on objects, wait or press
 * menu buttons, and then checks either the files the mod exports or the text it shows. Translation
 * files are written before start through prepare, or after an export and reloaded with the Load
 * Translations button. Together the tests pin the file rules: escaping, {{A}} templates, numbers,
 * reverse lookup, conflicts between files and which category file an export lands in.
 */
using Xunit;

namespace LabLocalizer.Tests
{
    // The rules the jobs rest on, through the files as a translator writes them.
    [Collection("Core")]
    public class RuleTests
    {
        /// <summary>
        /// ReadOnly = false lets the mod write seen text into the category files, and the wait
        /// gives that export time to happen.
        /// </summary>
        [Fact]
        public void EscapedValuesReadBackTheSame()
        {
            using TestGame game = new TestGame("ReadOnly = false");
            game.Run("text Canvas/Help = Press A => jump\\nC:\\Save", "wait 2.2");

            // In the exported form the " => " inside the value becomes \=> with its spaces
            // dropped, the lone backslash of C:\Save is doubled, and the \n pair is kept; key and
            // value are then joined by " => ".
            const string exported = "Press A\\=>jump\\nC:\\\\Save";
            Assert.Contains(exported + " => " + exported, game.Read(TestGame.Global + "UI.txt"));

            game.Write(TestGame.Global + "UI.txt", exported + " => 按 A\\=>跳\\nC:\\\\存档\n");
            // Reloading reads the same escapes back, so \=> shows as " => " again and \\ as one
            // backslash.
            Assert.Contains("Canvas/Help = 按 A => 跳\\nC:\\存档 [", game.Run("press Lab Localizer/Load Translations", "wait 0.1", "show"));
        }

        [Fact]
        public void NamedTemplatesTakeThePlayerAndTheCode()
        {
            using TestGame game = new TestGame(prepare: g => g.Write(TestGame.Global + "Dynamic.txt",
                "{{A}} joined the server => {{A}} 加入了服务器\n{{A}} left the server => {{A}} 离开了服务器\nLobby code: {{A}} => 大厅代码:{{A}}\n"));

            // The first text ends with a period the template lacks and still matches, with no
            // period in the result; {{A}} takes two words, "Bob 2", and a code mixing letters and
            // digits, "AB12X".
            string shown = game.Run("text Canvas/A = Bob 2 joined the server.", "text Canvas/B = Alice left the server", "text Canvas/C = Lobby code: AB12X", "show");

            Assert.Contains("Canvas/A = Bob 2 加入了服务器 [", shown);
            Assert.Contains("Canvas/B = Alice 离开了服务器 [", shown);
            Assert.Contains("Canvas/C = 大厅代码:AB12X [", shown);
        }

        [Fact]
        public void NumbersInTagsStayAndNumbersAlonePass()
        {
            using TestGame game = new TestGame(prepare: g => g.Write(TestGame.Global + "Dynamic.txt",
                "<size=120%>Score {{A}}</size> => <size=120%>得分 {{A}}</size>\n{{A}} => 数字\n"));

            // The 120% inside the tag must survive while 7 fills {{A}}, and a template that is
            // only {{A}} must leave "12:30" untouched.
            string shown = game.Run("text Canvas/Score = <size=120%>Score 7</size>", "text Canvas/Clock = 12:30", "show");

            Assert.Contains("Canvas/Score = <size=120%>得分 7</size> [", shown);
            Assert.Contains("Canvas/Clock = 12:30 [", shown);
        }

        [Fact]
        public void TranslatedTextSetAgainIsNotTranslatedTwice()
        {
            using TestGame game = new TestGame(prepare: g => g.Write(TestGame.Global + "UI.txt", "Start => Go\nGo => 出发\n"));

            // Setting "Go" after "Start" was shown as "Go" must be taken as the mod's own output
            // and not run through "Go => 出发".
            Assert.Contains("Canvas/Button = Go [", game.Run("text Canvas/Button = Start", "text Canvas/Button = Go", "show"));
        }

        [Fact]
        public void TranslationOfTwoOriginalsIsLeftUnresolved()
        {
            using TestGame game = new TestGame(prepare: g => g.Write(TestGame.Global + "UI.txt", "Start => 开始\nBegin => 开始\nEnd => 结束\n"));

            // Two originals share one translation, so no single original can be given back for it.
            Assert.False(Core.TryResolveOriginalFromTranslatedText("开始", out _));
            Assert.True(Core.TryResolveOriginalFromTranslatedText("结束", out string original));
            Assert.Equal("End", original);
        }

        [Fact]
        public void FirstFileByNameWinsAConflict()
        {
            using TestGame game = new TestGame(prepare: g =>
            {
                g.Write("UserData/LabLocalizer/Translations/a.txt", "Play => 开始\n");
                // An ordinal sort puts uppercase B.txt before a.txt, yet a.txt's value is expected
                // to win.
                g.Write("UserData/LabLocalizer/Translations/B.txt", "Play => 玩\n");
            });

            Assert.Contains("Translation conflict detected", game.Output);
            Assert.Contains("Canvas/Play = 开始 [", game.Run("text Canvas/Play = Play", "show"));
        }

        [Fact]
        public void ExportGoesToTheFirstCategoryThatMatches()
        {
            using TestGame game = new TestGame("ReadOnly = false");
            // 95 letters plus " 1 of 2" makes 102 characters.
            string longText = new string('x', 95) + " 1 of 2";

            game.Run("level Hub",
                "text Player/Head_Titles/Text = Saved the game",
                "text Lab/ClipboardProxy/Menu = Tools",
                "text Canvas/Info = " + longText,
                "text Canvas/Ammo = Ammo 30",
                "text Canvas/Menu/Play = Play",
                "text World/Board = Loading level",
                "text World/Sign = Welcome to the lab",
                "wait 2.2");

            Assert.Contains("Saved the game => Saved the game", game.Read(TestGame.Global + "Notification.txt"));
            Assert.Contains("Tools => Tools", game.Read(TestGame.Global + "ClipboardProxy.txt"));
            // The numbers of the long text are replaced in order, 1 by {{A}} and 2 by {{B}}.
            Assert.Contains(new string('x', 95) + " {{A}} of {{B}} =>", game.Read(TestGame.Global + "LongText.txt"));
            Assert.Contains("Ammo {{A}} => Ammo {{A}}", game.Read(TestGame.Global + "Dynamic.txt"));
            Assert.Contains("Play => Play", game.Read(TestGame.Global + "UI.txt"));
            // Both World texts fall past the earlier categories; the loading text goes to Common
            // and the sign to Scenes.
            Assert.Contains("Loading level => Loading level", game.Read(TestGame.Global + "Common.txt"));
            Assert.Contains("Welcome to the lab => Welcome to the lab", game.Read(TestGame.Global + "Scenes.txt"));
        }
    }
}

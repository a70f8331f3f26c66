/*
 * Startup with one user file outside Global is checked for what it creates: the Font and
 * FontBundles folders, seven empty category files, a commented Ignore.txt, Version.txt, read-only
 * mode without any ReadOnly preference, and the Lab Localizer menu page.
 */
using System.IO;
using BoneLib.BoneMenu;
using Xunit;

namespace LabLocalizer.Tests
{
    [Collection("Core")]
    public class StartupTests
    {
        [Fact]
        public void StartCreatesTheFoldersDefaultFilesMenuAndPatch()
        {
            using TestGame game = new TestGame(prepare: g => g.Write("UserData/LabLocalizer/Translations/Menu.txt", "Play => 开始\n"));

            Assert.True(Directory.Exists(game.ModPath("Font")));
            Assert.True(Directory.Exists(game.ModPath("FontBundles")));
            foreach (string name in new[] { "UI", "Common", "Notification", "ClipboardProxy", "LongText", "Dynamic", "Scenes" })
                Assert.Equal("", File.ReadAllText(game.ModPath("Translations/Global/" + name + ".txt")));
            Assert.StartsWith("# One ignored text per line.", File.ReadAllText(game.ModPath("Translations/Global/Ignore.txt")));
            Assert.Equal("1.0.0", File.ReadAllText(game.ModPath("Version.txt")));
            Assert.True(Core.ReadOnlyMode);
            Assert.Contains(Page.Root.Elements, element => element.Name == "Lab Localizer");

            // Menu.txt sits outside Global, yet its entry is applied.
            Assert.Contains("Canvas/Title = 开始 [", game.Run("text Canvas/Title = Play", "show"));
        }
    }
}

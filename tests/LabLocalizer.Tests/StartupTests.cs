using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppTMPro;
using UnityEngine;
using Xunit;

namespace LabLocalizer.Tests
{
    [Collection("Core")]
    public class StartupTests
    {
        [Fact]
        public void StartCreatesTheFoldersDefaultFilesMenuAndPatch()
        {
            using TestGame game = new TestGame(folder =>
            {
                Directory.CreateDirectory(Path.Combine(folder, "UserData", "LabLocalizer", "Translations"));
                File.WriteAllText(Path.Combine(folder, "UserData", "LabLocalizer", "Translations", "Menu.txt"), "Play => 开始\n");
            });

            Assert.True(Directory.Exists(game.ModPath("Font")));
            Assert.True(Directory.Exists(game.ModPath("FontBundles")));
            foreach (string name in new[] { "UI", "Common", "Notification", "ClipboardProxy", "LongText", "Dynamic", "Scenes" })
                Assert.Equal("", File.ReadAllText(game.ModPath("Translations/Global/" + name + ".txt")));
            Assert.StartsWith("# One ignored text per line.", File.ReadAllText(game.ModPath("Translations/Global/Ignore.txt")));
            Assert.Equal("1.0.0", File.ReadAllText(game.ModPath("Version.txt")));
            Assert.True(Core.ReadOnlyMode);
            Assert.Contains(Page.Root.Elements, element => element.Name == "Lab Localizer");

            TMP_Text text = new GameObject("Title").AddComponent<TMP_Text>();
            text.text = "Play";
            Assert.Equal("开始", text.text);
        }
    }
}

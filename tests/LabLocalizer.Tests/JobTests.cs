/*
 * Exercises the mod end to end through TestGame: each test prepares files in a game folder, sends
 * host commands, then checks show or menu output, the log and the translation and preference
 * files. The wait commands set how much frame time passes before a check. Tests share the Core
 * collection, which xUnit runs one at a time, as Core keeps static state such as ReadOnlyMode.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace LabLocalizer.Tests
{
    // One test a job of the mod, through the host as a player or translator uses it.
    [Collection("Core")]
    public class JobTests
    {
        /// <summary>
        /// A preference line in the cfg format that turns read-only off.
        /// </summary>
        private const string Writable = "ReadOnly = false";

        [Fact]
        public void LegacyFolderAndSettingsAreImported()
        {
            using TestGame game = new TestGame(prepare: g =>
            {
                // Legacy layout: a LabLocalizer folder in the game root with a key=value settings
                // file.
                g.Write("LabLocalizer/settings.txt", "LastUsedFontPath=\nLockState=false\n");
                g.Write("LabLocalizer/Translations/Old.txt", "Play => 开始\n");
            });

            Assert.True(File.Exists(game.ModPath("Translations/Old.txt")));
            Assert.False(Core.ReadOnlyMode);
            Assert.Contains("Canvas/Play = 开始 [", game.Run("text Canvas/Play = Play", "show"));
        }

        [Fact]
        public void SetTextIsTranslatedPlainAndThroughATemplate()
        {
            using TestGame game = new TestGame(prepare: g => g.Write(TestGame.Global + "UI.txt", "Play => 开始\nScore {{A}} of {{B}} => {{B}} 局中得 {{A}} 分\nAmmo 30 => 弹药 30\n"));

            // {{A}} and {{B}} capture 5 and 9 and may swap: "Score 5 of 9" becomes "9 局中得 5 分".
            string shown = game.Run("text Canvas/Play = Play", "text Canvas/Score = Score 5 of 9", "text Canvas/Ammo = Ammo 12", "show");

            Assert.Contains("Canvas/Play = 开始 [", shown);
            Assert.Contains("Canvas/Score = 9 局中得 5 分 [", shown);
            // A line with concrete numbers is a template for the same text with other numbers.
            Assert.Contains("Canvas/Ammo = 弹药 12 [", shown);
        }

        [Fact]
        public void NewTextIsExportedAfterTheFlushButNotAnIgnoredOne()
        {
            using TestGame game = new TestGame(Writable, g => g.Write(TestGame.Global + "Ignore.txt", "Debug build\n"));

            // Debug build is listed in Ignore.txt, so only Play reaches UI.txt once the wait lets
            // the export run.
            game.Run("text Canvas/Menu/Play = Play", "text Canvas/Menu/Debug = Debug build", "wait 2.2");
            Assert.Contains("Play => Play", game.Read(TestGame.Global + "UI.txt"));

            // A tagged form on the same text object replaces the untagged line.
            game.Run("text Canvas/Menu/Play = <b>Play</b>", "wait 2.2");
            string exported = game.Read(TestGame.Global + "UI.txt");
            // The file may start with a byte order mark; after trimming, exactly one line is left.
            Assert.Equal(new[] { "<b>Play</b> => <b>Play</b>" }, exported.Trim('\uFEFF', '\n').Split('\n'));
        }

        [Fact]
        public void LevelLoadScanPicksUpPlacedTexts()
        {
            using TestGame game = new TestGame(Writable, g => g.Write(TestGame.Global + "Scenes.txt", "Welcome to the lab => 欢迎来到实验室\n"));

            // place skips the setter, so only the level-load scan sees these: Sign is translated,
            // and untranslated Note is exported after the further wait.
            game.Run("level Hub", "place World/Sign = Welcome to the lab", "place World/Note = Mind the gap", "wait 0.7");

            Assert.Contains("World/Sign = 欢迎来到实验室 [", game.Run("show"));
            game.Run("wait 1.6");
            Assert.Contains("Mind the gap => Mind the gap", game.Read(TestGame.Global + "Scenes.txt"));
        }

        [Fact]
        public void SavedTranslationFileIsAppliedWithoutARestart()
        {
            using TestGame game = new TestGame(Writable, g => g.Write(TestGame.Global + "UI.txt", "Play => 开始\nQuit => 退出\n"));
            game.Run("text Canvas/Menu/Play = Play", "text Canvas/Menu/Quit = Quit");

            game.Write(TestGame.Global + "UI.txt", "Play => 开始游戏\n");
            // The watcher's thread only hands the change on; the reload waits for a frame.
            Thread.Sleep(500);
            Assert.DoesNotContain("Translation file changed", game.Output);

            string shown = game.Run("wait 1", "show");
            Assert.Contains("Canvas/Menu/Play = 开始游戏 [", shown);
            Assert.Contains("Canvas/Menu/Quit = Quit [", shown);
            game.Run("wait 2.2");
            // The next export writes the missing Quit back as an identity line after the file's
            // own lines.
            Assert.Equal("Play => 开始游戏\nQuit => Quit\n", game.Read(TestGame.Global + "UI.txt").TrimStart('\uFEFF'));
        }

        [Fact]
        public void LoadTranslationsAppliesEditsAndPutsBackRemovedOnes()
        {
            using TestGame game = new TestGame(prepare: g => g.Write(TestGame.Global + "Scenes.txt", "Welcome => 欢迎\nExit => 出口\n"));
            game.Run("level Hub", "place World/Sign = Welcome", "place World/Door = Exit", "wait 0.7");

            game.Write(TestGame.Global + "Scenes.txt", "Welcome => 欢迎光临\n");
            // The menu's Load Translations rereads the file: the edited line applies and Door,
            // whose line was removed, is put back to its source text.
            string shown = game.Run("press Lab Localizer/Load Translations", "wait 0.1", "show");

            Assert.Contains("World/Sign = 欢迎光临 [", shown);
            Assert.Contains("World/Door = Exit [", shown);
        }

        [Fact]
        public void ReadOnlyToggleStartsAndStopsExports()
        {
            using TestGame game = new TestGame();

            // The mod starts read-only here, so the first press turns exports on.
            game.Run("text Canvas/Menu/Play = Play", "press Lab Localizer/Read-Only", "wait 2.2");
            Assert.Contains("Play => Play", game.Read(TestGame.Global + "UI.txt"));

            // The second press turns them off again: Quit is not exported and the cfg holds
            // ReadOnly = true.
            game.Run("press Lab Localizer/Read-Only", "text Canvas/Menu/Quit = Quit", "wait 2.2");
            Assert.DoesNotContain("Quit", game.Read(TestGame.Global + "UI.txt"));
            Assert.Contains("ReadOnly = true", game.Read("UserData/MelonPreferences.cfg"));
        }

        [Fact]
        public void AndroidForcesReadOnlyAndScansAtOnce()
        {
            using TestGame game = new TestGame(Writable, g => g.Write(TestGame.Global + "Scenes.txt", "Welcome => 欢迎\n"), android: true);

            // Android overrides the Writable preference and hides the Read-Only toggle.
            Assert.True(Core.ReadOnlyMode);
            Assert.DoesNotContain("Read-Only", game.Run("menu"));
            // No level command here: the sign is still scanned and translated within 0.7 seconds.
            Assert.Contains("World/Sign = 欢迎 [", game.Run("place World/Sign = Welcome", "wait 0.7", "show"));
        }

        [Fact]
        public void FontsAreChosenAtStartAndFromTheMenuAppliedAndSaved()
        {
            using TestGame game = new TestGame(prepare: g =>
            {
                // Starts with the bytes 00 01 00 00, the TrueType signature the stub's
                // CreateFontAsset accepts.
                g.Write("UserData/LabLocalizer/Font/Alpha.ttf", "\0\u0001\0\0glyphs");
                // The stub gives this bundle font the Standard shader, which the mod replaces as
                // the log line checks.
                g.Write("UserData/LabLocalizer/FontBundles/fonts.ab", "UnityFS\nTMP_FontAsset Noto SDF\nTexture2D Noto Atlas\n");
            });

            Assert.Contains("Font material shader fixed: Noto SDF -> TextMeshPro/Distance Field", game.Output);
            // With no font saved, the bundle font is chosen at start and stored as
            // "bundle:FILE|ASSET".
            Assert.Contains("LastUsedFontPath = \"bundle:fonts.ab|Noto SDF\"", game.Read("UserData/MelonPreferences.cfg"));
            string menu = game.Run("menu");
            Assert.Contains("AB: Noto SDF [fonts.ab] (Current)", menu);
            Assert.Contains("File: Alpha.ttf", menu);
            Assert.Contains("Canvas/Title = Hello [Noto SDF]", game.Run("text Canvas/Title = Hello", "show"));

            // A file font chosen from the menu applies to texts already shown, including placed
            // ones.
            string shown = game.Run("place World/Sign = Hi", "press Lab Localizer/Font Settings/File: Alpha.ttf", "show");

            Assert.Contains("Canvas/Title = Hello [Alpha]", shown);
            Assert.Contains("World/Sign = Hi [Alpha]", shown);
            Assert.Contains("LastUsedFontPath = \"Alpha.ttf\"", game.Read("UserData/MelonPreferences.cfg"));
            Assert.Contains("File: Alpha.ttf (Current)", game.Run("menu"));
            // The next start keeps the saved file, bundle fonts or not.
            Core.LoadFont();
            Assert.Contains("Canvas/Title = Hello [Alpha]", game.Run("show"));
            Assert.Contains("Canvas/Title = Hello [Noto SDF]", game.Run("press Lab Localizer/Font Settings/AB: Noto SDF [fonts.ab]", "show"));
        }

        [Fact]
        public void UnloadWritesQueuedExportsAndUnhooks()
        {
            using TestGame game = new TestGame(Writable);
            game.Run("text Canvas/Menu/Play = Play");

            // Quit runs OnDeinitializeMelon directly, so the export must be written during unload.
            game.Host.Quit();

            Assert.Contains("Play => Play", game.Read(TestGame.Global + "UI.txt"));
            // No Force scanning line after a level load shows the level hook was removed.
            Assert.DoesNotContain("Force scanning", game.Run("level Hub", "wait 0.7"));
        }
    }
}

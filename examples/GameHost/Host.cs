// A host stand-in: plays MelonLoader's and the game's part for the mod, which cannot run here.
// Started in the game folder, it loads the mod as MelonLoader does, then reads one command a line
// from standard input (see README.md).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppTMPro;
using LabLocalizer;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GameHost
{
    /// <summary>
    /// Holds the one mod instance for the whole run; the engine objects, preferences and menu it
    /// drives are static, so a second Host in the same process would share them.
    /// </summary>
    public sealed class Host
    {
        private readonly Core mod = new Core();

        public Host(bool android)
        {
            // Both must be set before Load and OnInitializeMelon: Load finds MelonPreferences.cfg
            // under UserDataDirectory, and HelperMethods.IsAndroid reads CurrentPlatform.
            MelonEnvironment.UserDataDirectory = Path.Combine(Environment.CurrentDirectory, "UserData");
            MelonUtils.CurrentPlatform = android ? MelonPlatformAttribute.CompatiblePlatforms.ANDROID : MelonPlatformAttribute.CompatiblePlatforms.UNIVERSAL;
            // Load clears the categories, so it comes before the mod creates its entries, which
            // then pick up the stored values.
            MelonPreferences.Load();
            mod.OnInitializeMelon();
        }

        public static void Main(string[] args)
        {
            Host host = new Host(args.Contains("--android"));
            string line;
            // Ends at end of input or at quit; either way Quit runs and the preferences are saved.
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
            host.Quit();
        }

        /// <summary>
        /// Runs one command; false for quit.
        /// </summary>
        public bool Execute(string line)
        {
            // Splits at the first space only: "text Canvas/Play = Play" gives command "text" and
            // argument "Canvas/Play = Play". Commands match case-sensitively.
            string[] parts = line.Trim().Split(' ', 2);
            string argument = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "level":
                    SceneManager.LoadScene(argument);
                    // Raised after LoadScene has destroyed the old level's objects, so handlers
                    // only find objects made afterwards.
                    Hooking.LevelLoaded(new LevelInfo());
                    break;
                case "place":
                    // A loaded scene fills the text in without the setter.
                    FindOrCreateText(argument, out string placed).m_text = placed;
                    break;
                case "text":
                    // Goes through the setter, unlike place, so a patch on the setter sees the
                    // change.
                    FindOrCreateText(argument, out string text).text = text;
                    break;
                case "show":
                    foreach (TMP_Text shown in UnityEngine.Object.FindObjectsOfType<TMP_Text>(true))
                        Console.WriteLine(Core.GetHierarchyPath(shown.transform) + " = " + shown.text.Replace("\n", "\\n") + " [" + (shown.font != null ? shown.font.name : "default font") + "]");
                    break;
                case "menu":
                    PrintMenu(Page.Root, "");
                    break;
                case "press":
                    Press(argument);
                    break;
                case "wait":
                    // Invariant culture, so "2.2" parses the same under any locale; a malformed
                    // number throws and ends the program.
                    Wait(double.Parse(argument, CultureInfo.InvariantCulture));
                    break;
                case "quit":
                    return false;
                case "":
                    break;
                default:
                    Console.WriteLine("Unknown command: " + parts[0]);
                    break;
            }
            return true;
        }

        public void Quit()
        {
            mod.OnDeinitializeMelon();
            // MelonLoader saves the preferences when the game quits.
            MelonPreferences.Save();
        }

        /// <summary>
        /// Runs frames for that many real seconds: each sets Time.deltaTime, calls OnUpdate, then
        /// steps the coroutines.
        /// </summary>
        public void Wait(double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            // A zero or negative time runs no frame; otherwise the last frame overshoots a little.
            while (last < seconds)
            {
                Thread.Sleep(10);
                double now = clock.Elapsed.TotalSeconds;
                // deltaTime is the real time since the previous frame, so the deltas add up to the
                // stopwatch time and a WaitForSeconds lasts real seconds.
                Time.deltaTime = (float)(now - last);
                last = now;
                // OnUpdate goes first, so a coroutine it starts takes its first step in this same
                // Process call.
                mod.OnUpdate();
                MelonCoroutines.Process();
            }
        }

        // "PATH = TEXT": the TMP text at PATH, its objects created where missing.
        private static TMP_Text FindOrCreateText(string argument, out string text)
        {
            // The command line is trimmed, so "PATH = " with an empty TEXT arrives as "PATH =".
            if (argument.EndsWith(" =", StringComparison.Ordinal)) argument += " ";
            // Splits at the first " = ": "Sign = a = b" gives path "Sign" and text "a = b"; with
            // no separator the whole argument is the path and the text is empty.
            int separator = argument.IndexOf(" = ", StringComparison.Ordinal);
            string path = separator < 0 ? argument : argument.Substring(0, separator);
            text = separator < 0 ? "" : argument.Substring(separator + 3).Replace("\\n", "\n");

            Transform parent = null;
            // Each name is matched among live objects with exactly that parent (null at the root),
            // so "Canvas/Menu/Play" reuses or creates up to three nested objects.
            foreach (string name in path.Split('/'))
            {
                GameObject found = UnityEngine.Object.FindObjectsOfType<GameObject>(true).FirstOrDefault(g => g.name == name && g.transform.parent == parent);
                if (found == null)
                {
                    found = new GameObject(name);
                    found.transform.parent = parent;
                }
                parent = found.transform;
            }

            // Reuses the leaf's first TMP_Text, so repeated commands on one path change the same
            // component.
            return parent.gameObject.GetComponents<TMP_Text>().FirstOrDefault() ?? parent.gameObject.AddComponent<TMP_Text>();
        }

        private static void PrintMenu(Page page, string indent)
        {
            foreach (Element element in page.Elements)
            {
                BoolElement toggle = element as BoolElement;
                // A toggle prints its state, e.g. "Read-Only: True"; page links recurse two spaces
                // deeper.
                Console.WriteLine(indent + element.Name + (toggle != null ? ": " + toggle.Value : ""));
                if (element is PageLinkElement link) PrintMenu(link.Page, indent + "  ");
            }
        }

        private static void Press(string path)
        {
            Page page = Page.Root;
            Element element = null;
            foreach (string name in path.Split('/'))
            {
                // A name after the first must follow a page link; after any other element the page
                // becomes null and the lookup reports no element.
                if (element is PageLinkElement link) page = link.Page;
                else if (element != null) page = null;

                element = page?.Elements.FirstOrDefault(e => e.Name == name);
                if (element == null)
                {
                    Console.WriteLine("No menu element: " + path);
                    return;
                }
            }
            element.Press();
        }
    }
}

/*
 * Translates TextMeshPro texts at runtime from plain-text files of "original => translated" lines,
 * and appends texts that have no translation yet to those files for translators. OnInitializeMelon
 * sets up the folders and preferences, loads translations and a font, starts a watcher on the
 * translation folder, builds the BoneMenu pages and patches TMP_Text.set_text with a Harmony
 * prefix. After level loads, file reloads and menu actions, ForceScanAllTexts walks every
 * TMP_Text. For each one it works out the source text, reversing a translation already on screen
 * when needed, and translates it through exact entries or number-templated entries. Per-object
 * state is kept in dictionaries keyed by Unity instance ID. Exports are queued and written every
 * two seconds on the main thread, and watcher events from a worker thread reach OnUpdate through
 * one shared field. A font from a .ttf/.otf file or a TMP AssetBundle is applied to texts, and a
 * manifest fetch drives update notifications.
 */
using MelonLoader;
using HarmonyLib;
using Il2CppTMPro;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BoneLib;
using BoneLib.BoneMenu;
using UnityEngine;

namespace LabLocalizer
{
    /// <summary>
    /// All shared state is static, so the static helpers and the set_text prefix type can reach it
    /// without an instance. Only the root BoneMenu page, SetupBoneMenu and ExecuteScanOnMainThread
    /// belong to the instance.
    /// </summary>
    public class Core : MelonMod
    {
        /// <summary>
        /// Written to Version.txt on every start by EnsureVersionFile.
        /// GetInstalledLocalizationVersion reads that file back and compares it with the manifest,
        /// so changing this constant changes which releases count as newer.
        /// </summary>
        public const string ModVersion = "1.0.0";
        /// <summary>
        /// Root data folder under the MelonLoader UserData directory, assigned in
        /// OnInitializeMelon. The translation, font and bundle folders are derived from it, and
        /// EnsureModFileStructure does nothing while any of them is still empty.
        /// </summary>
        public static string ModFolder;

        /// <summary>
        /// Every *.txt under this folder, searched recursively, is read as a translation file. The
        /// Global subfolder holds the export targets and Ignore.txt.
        /// </summary>
        public static string TranslationFolder;

        /// <summary>
        /// Only top-level .ttf and .otf files here are offered. A saved font setting stores just
        /// the file name and is resolved against this folder.
        /// </summary>
        public static string FontFolder;
        /// <summary>
        /// Every file here is tried as an AssetBundle, except those ending in .manifest, .meta or
        /// .txt.
        /// </summary>
        public static string FontBundleFolder;
        /// <summary>
        /// Font assigned to texts by ApplyFont. While it is null, ApplyFont leaves fonts untouched.
        /// </summary>
        public static TMP_FontAsset CustomFont;
        /// <summary>
        /// True when CustomFont came from an AssetBundle; ApplyFont then runs the material shader
        /// fix before assigning the font.
        /// </summary>
        private static bool CustomFontFromBundle = false;
        /// <summary>
        /// Holds either a bare file name inside FontFolder, such as "a.ttf", or a bundle setting in
        /// the form "bundle:&lt;bundle file name&gt;|&lt;font asset name&gt;", as produced by
        /// BundleFontEntry.SettingValue.
        /// </summary>
        public static string LastUsedFontPath = "";
        /// <summary>
        /// When true, ExportText returns at once, FlushPendingExports discards the queue, and
        /// SetupFileWatcher disposes the watcher instead of starting it.
        /// </summary>
        public static bool ReadOnlyMode = false;
        /// <summary>
        /// Set on Android in SetupPreferences. SetReadOnlyMode then keeps ReadOnlyMode true
        /// whatever value it is given, and the menu toggle is not created.
        /// </summary>
        public static bool ForceReadOnlyMode = false;
        /// <summary>
        /// Time of the last accepted reload. ScheduleTranslationReload drops any change that
        /// arrives within reloadCooldown (one second) of it.
        /// </summary>
        private static System.DateTime lastReloadTime = System.DateTime.MinValue;
        private static readonly System.TimeSpan reloadCooldown = System.TimeSpan.FromSeconds(1);
        /// <summary>
        /// Frame time summed in OnUpdate. It is reset and the export queue flushed each time it
        /// reaches 2.0 seconds.
        /// </summary>
        private static float exportFlushTimer = 0f;
        /// <summary>
        /// Keeps a second DelayedPostLevelScan from starting while one is still waiting; the
        /// coroutine clears it after its second scan.
        /// </summary>
        private static bool scanScheduled = false;
        /// <summary>
        /// Set while DelayedReload is pending, so file events during that wait start no second
        /// reload.
        /// </summary>
        private static bool reloadScheduled = false;
        /// <summary>
        /// Written by FileSystemWatcher callbacks on a worker thread and taken with
        /// Interlocked.Exchange in OnUpdate. Several events before the next frame overwrite each
        /// other, so only the last file name is logged, and they cause a single reload.
        /// </summary>
        private static string changedTranslationFileName;
        /// <summary>
        /// Matches a placeholder such as "{{A}}": a single letter in double braces. Matching
        /// ignores case, so "{{a}}" also matches; NormalizeTemplateTokens uppercases such tokens
        /// before any dictionary lookup.
        /// </summary>
        private static readonly Regex TemplateTokenRegex = new Regex(@"\{\{(?<ARG>[A-Z])\}\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Zero-width spaces, joiners, direction marks and the byte-order mark. SanitizeText
        /// deletes them, so a file saved with a BOM or a game text with hidden marks still matches
        /// its plain key.
        /// </summary>
        private static readonly Regex InvisibleCharsRegex = new Regex(@"[\u200B\u200C\u200D\u200E\u200F\uFEFF]", RegexOptions.Compiled);
        /// <summary>
        /// The lazy PLAYER group takes everything before the first whitespace run that is followed
        /// by "joined the server", with an optional final period. For example, "Alex joined the
        /// server." captures "Alex".
        /// </summary>
        private static readonly Regex JoinedServerRegex = new Regex(@"^(?<PLAYER>.+?)\s+joined\s+the\s+server\.?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Same shape as JoinedServerRegex, for "left the server". For example, "Sam left the
        /// server" captures "Sam".
        /// </summary>
        private static readonly Regex LeftServerRegex = new Regex(@"^(?<PLAYER>.+?)\s+left\s+the\s+server\.?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// PREFIX runs up to and including "code:" and any spaces after it; STRING is a trailing
        /// token of at least three letters, digits, '_' or '-'. For example, "Lobby code: AB12-X"
        /// gives PREFIX "Lobby code: " and STRING "AB12-X".
        /// </summary>
        private static readonly Regex CodeStringRegex = new Regex(@"^(?<PREFIX>.*?\bcode\s*:\s*)(?<STRING>[A-Za-z0-9][A-Za-z0-9_\-]{2,})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches a tag that opens with '&lt;', an optional '/', and a letter, then runs to the
        /// next '&gt;' on the same line. "&lt;b&gt;", "&lt;/color&gt;" and "&lt;color=#fff&gt;"
        /// match; "&lt; 5" does not, because no letter follows the '&lt;'.
        /// </summary>
        private static readonly Regex RichTextTagRegex = new Regex(@"</?[A-Za-z][^>\r\n]*>", RegexOptions.Compiled);

        /// <summary>
        /// Keys are sanitized originals from the files, both as written and in their templated
        /// form, such as "Ammo {{A}}". Values are the translations, with escapes decoded.
        /// </summary>
        public static Dictionary<string, string> Translations = new Dictionary<string, string>();
        /// <summary>
        /// Memo of Translate results per sanitized input, including misses stored as the input
        /// itself. LoadTranslations does not clear it, so every reload path clears it after
        /// reloading.
        /// </summary>
        public static Dictionary<string, string> TranslationCache = new Dictionary<string, string>();
        /// <summary>
        /// Maps a translated text, or its templated form, back to its original. An entry exists
        /// only while exactly one original produces that translation.
        /// </summary>
        public static Dictionary<string, string> ReverseTranslations = new Dictionary<string, string>();
        /// <summary>
        /// Every original seen for each translated text. RegisterReverseTranslation uses the set
        /// size to decide whether the reverse mapping is unique.
        /// </summary>
        public static Dictionary<string, HashSet<string>> ReverseTranslationCandidates = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Translated texts shared by two or more originals. Reverse lookups refuse them rather
        /// than guess, and they still count as translations when deciding what to export.
        /// </summary>
        public static HashSet<string> AmbiguousTranslatedTexts = new HashSet<string>();
        /// <summary>
        /// Escaped template keys already present in a translation file or queued this session. It
        /// stops the same text from being exported twice, and LoadTranslations replaces the whole
        /// set.
        /// </summary>
        public static HashSet<string> ExportedTexts = new HashSet<string>();
        /// <summary>
        /// Queue of lines waiting to be written. The key is the target file path, a newline, then
        /// the escaped text; the value is the line "escaped =&gt; escaped".
        /// </summary>
        private static Dictionary<string, string> PendingExportLines = new Dictionary<string, string>();
        /// <summary>
        /// Translated texts in raw, templated, tag-stripped and stripped-templated forms.
        /// IsTranslationOfOtherText checks it so that text already shown in translation is not
        /// exported as a new original.
        /// </summary>
        public static HashSet<string> KnownTranslatedTexts = new HashSet<string>();
        /// <summary>
        /// Entries from Ignore.txt, each stored in the same four forms, so IsIgnoredText matches a
        /// text with or without tags and with any numbers.
        /// </summary>
        public static HashSet<string> IgnoredTexts = new HashSet<string>();

        /// <summary>
        /// Instance IDs of components whose text was replaced with a translation. A scan that
        /// restores the original removes the ID.
        /// </summary>
        public static HashSet<int> TranslatedObjectIDs = new HashSet<int>();
        /// <summary>
        /// Instance IDs that have gone through RegisterNewTextComponent. ForceScanAllTexts sends
        /// IDs not in this set through registration, and later scans take the retranslation path.
        /// </summary>
        public static HashSet<int> RegisteredTexts = new HashSet<int>();
        public static Dictionary<int, bool> ClipboardProxyTextCache = new Dictionary<int, bool>();
        public static Dictionary<int, bool> NotificationTextCache = new Dictionary<int, bool>();
        /// <summary>
        /// Source text last recorded per component instance ID. Scans use it to translate again, or
        /// to restore the text, after the component already shows a translation.
        /// </summary>
        public static Dictionary<int, string> OriginalTexts = new Dictionary<int, string>();
        /// <summary>
        /// Text pairs per instance ID. Within the code shown they are only cleared: on every
        /// translation reload, when Read-Only is turned off, and per ID when a scan restores an
        /// original.
        /// </summary>
        public static Dictionary<int, string> LastSetTextInputs = new Dictionary<int, string>();
        public static Dictionary<int, string> LastSetTextOutputs = new Dictionary<int, string>();
        /// <summary>
        /// For each component, the plain export keys of rich-text texts it has exported. ExportText
        /// uses this to skip exporting the same text again without its tags.
        /// </summary>
        public static Dictionary<int, HashSet<string>> RichTextPlainExportKeys = new Dictionary<int, HashSet<string>>();
        /// <summary>
        /// For each component, maps a plain export key to the pending key of the file and line
        /// where that plain text was queued. A later export of the tagged form can then withdraw
        /// the plain line.
        /// </summary>
        public static Dictionary<int, Dictionary<string, string>> PlainTextExportLocations = new Dictionary<int, Dictionary<string, string>>();
        /// <summary>
        /// Components added at registration. It is emptied together with RegisteredTexts so the two
        /// stay in step.
        /// </summary>
        public static List<TMP_Text> ActiveTexts = new List<TMP_Text>();

        /// <summary>
        /// Null whenever watching is off. DisableFileWatcher and SetupFileWatcher rely on this to
        /// know whether a watcher exists.
        /// </summary>
        private static FileSystemWatcher fileWatcher;
        private Page _page;
        /// <summary>
        /// Font submenu. RefreshFontMenu empties and rebuilds it after each font selection, and
        /// does nothing while it is null.
        /// </summary>
        private static Page _fontPage;
        /// <summary>
        /// Old key=value settings file. It is only read, by SetupPreferences, to seed the
        /// MelonPreferences entries.
        /// </summary>
        private static string _settingsFile;
        private static MelonPreferences_Category _preferencesCategory;
        private static MelonPreferences_Entry<string> _lastUsedFontPathEntry;
        private static MelonPreferences_Entry<bool> _readOnlyModeEntry;
        private static MelonPreferences_Entry<string> _updateManifestUrlEntry;
        /// <summary>
        /// Bundles kept open so ReloadFontBundles can unload them. It calls Unload(false), which
        /// leaves font assets already loaded from them in memory.
        /// </summary>
        private static readonly List<AssetBundle> LoadedFontBundles = new List<AssetBundle>();
        /// <summary>
        /// One entry per TMP_FontAsset found, in load order. LoadFont's fallback and the font menu
        /// both use this order.
        /// </summary>
        private static readonly List<BundleFontEntry> BundleFonts = new List<BundleFontEntry>();
        /// <summary>
        /// Full paths compared without case. A bundle file already in this set is skipped, so
        /// repeated scans only load files added since the last one.
        /// </summary>
        private static readonly HashSet<string> LoadedFontBundlePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Instance IDs of materials that already had their shader swapped, so each material is
        /// changed at most once even when it is shared or prepared repeatedly.
        /// </summary>
        private static readonly HashSet<int> QuestFixedFontMaterials = new HashSet<int>();
        private const string BundleFontPrefix = "bundle:";
        /// <summary>
        /// A font asset found in a bundle, together with the bundle path. It provides both the
        /// saved setting string and the menu label.
        /// </summary>
        private sealed class BundleFontEntry
        {
            public string BundlePath;
            public string FontName;
            public TMP_FontAsset FontAsset;

            /// <summary>
            /// For example, a bundle at FontBundles/fonts.ab containing "Main SDF" gives
            /// "bundle:fonts.ab|Main SDF". Only the file name is kept, so the setting still matches
            /// if the mod folder moves.
            /// </summary>
            public string SettingValue
            {
                get { return BundleFontPrefix + Path.GetFileName(BundlePath) + "|" + FontName; }
            }

            /// <summary>
            /// Menu label, for example "Main SDF [fonts.ab]".
            /// </summary>
            public string DisplayName
            {
                get { return FontName + " [" + Path.GetFileName(BundlePath) + "]"; }
            }
        }
        /// <summary>
        /// Set on the first call to LoadFontBundles, which never scans again. Bundles added later
        /// come in through ScanNewFontBundles, which RefreshFontMenu calls, or through
        /// ReloadFontBundles.
        /// </summary>
        private static bool FontBundlesLoaded = false;
        /// <summary>
        /// Cached TMP shader found by GetRuntimeTmpShader. Only a successful lookup is cached, so a
        /// failed search is retried on the next call.
        /// </summary>
        private static UnityEngine.Shader RuntimeTmpShader;
        /// <summary>
        /// Used only as the default value of the UpdateManifestUrl preference; the fetch reads the
        /// preference value.
        /// </summary>
        private const string LocalizationManifestDownloadUrl = "https://updates.example/lablocalizer/releases/latest/download/manifest.json";
        /// <summary>
        /// Shared by the automatic and manual update checks, so only one fetch runs at a time. A
        /// manual request made during an automatic check is ignored.
        /// </summary>
        private static bool localizationUpdateCheckScheduled = false;

        /// <summary>
        /// Version and optional title parsed from the manifest's "version" and "title" properties.
        /// </summary>
        private sealed class LocalizationReleaseInfo
        {
            public Version Version { get; set; } = new Version(0, 0, 0);
            public string Title { get; set; } = "";
        }

        /// <summary>
        /// NetworkFailed is true only when the request threw. A non-success HTTP status or an
        /// unreadable manifest gives false with a null ReleaseInfo, and then no notification is
        /// shown.
        /// </summary>
        private sealed class LocalizationReleaseFetchResult
        {
            public LocalizationReleaseInfo ReleaseInfo { get; set; }
            public bool NetworkFailed { get; set; }
        }

        /// <summary>
        /// Decides whether a text is a new source text worth exporting. It refuses blanks, pure
        /// numbers, ignored texts and texts that are themselves known translations; any exception
        /// counts as "do not export".
        /// </summary>
        public static bool ShouldExportText(string text, TMP_Text textComponent = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text)) return false;

                text = SanitizeText(text, true);

                // Exclude texts that have digits but no letters
                bool hasDigit = false;
                bool hasLetter = false;
                foreach (char c in text)
                {
                    if (char.IsDigit(c)) hasDigit = true;
                    if (char.IsLetter(c)) hasLetter = true;
                }
                // For example, "120 / 300" is refused, while "Level 3" passes because it also
                // contains letters.
                if (hasDigit && !hasLetter) return false;

                if (IsIgnoredText(text)) return false;

                // The templated form, such as "Ammo {{A}}" for "Ammo 12", is checked against
                // ReverseTranslations. Its keys are translated texts, so this catches a
                // translation whose numbers differ from any seen so far.
                string templatedText = NormalizeTemplateTokens(SanitizeText(NormalizeTextTemplate(text), true));
                if (ReverseTranslations.ContainsKey(templatedText)) return false;

                // This covers the raw, tag-stripped and template reverse lookups, plus the
                // known-translation sets.
                if (IsTranslationOfOtherText(text)) return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the same four forms RegisterIgnoredText stores: as given, templated,
        /// tag-stripped, and stripped then templated. For example, an ignore line "Score 10" also
        /// blocks "Score 25", because both template to "Score {{A}}".
        /// </summary>
        public static bool IsIgnoredText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            text = SanitizeText(text, true);
            if (IgnoredTexts.Contains(text)) return true;

            string templatedText = NormalizeTemplateTokens(SanitizeText(NormalizeTextTemplate(text), true));
            if (IgnoredTexts.Contains(templatedText)) return true;

            // The tag-stripped forms are checked only when the text actually contains tags.
            string stripped = StripRichTextTags(text);
            if (stripped != text)
            {
                stripped = SanitizeText(stripped, true);
                if (IgnoredTexts.Contains(stripped)) return true;

                string strippedTemplate = NormalizeTemplateTokens(SanitizeText(NormalizeTextTemplate(stripped), true));
                if (IgnoredTexts.Contains(strippedTemplate)) return true;
            }

            return false;
        }

        /// <summary>
        /// True when the text already contains a placeholder, or when normalizing adds one: a digit
        /// run, a joined/left-server line or a code string. "HP 100" is dynamic; "Options" is not.
        /// </summary>
        public static bool IsDynamicText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            if (TemplateTokenRegex.IsMatch(text)) return true;

            string normalized = NormalizeTextTemplate(text);
            return TemplateTokenRegex.IsMatch(normalized);
        }

        /// <summary>
        /// Classifies a text as UI by substring tests on its lowercased hierarchy path. These are
        /// plain substring tests, so a path such as "World/GuideSign" also matches "ui". Failures,
        /// such as a destroyed component, return false.
        /// </summary>
        public static bool IsGlobalUI(TMP_Text textComponent)
        {
            try
            {
                string hierarchyPath = GetHierarchyPath(textComponent.transform).ToLower();

                if (hierarchyPath.Contains("dontdestroyonload")) return true;

                if (hierarchyPath.Contains("menu")) return true;

                if (hierarchyPath.Contains("canvas")) return true;

                if (hierarchyPath.Contains("ui")) return true;

                if (hierarchyPath.Contains("button")) return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A text counts as common when its object has no scene name or sits in DontDestroyOnLoad,
        /// or when the text contains any keyword below, ignoring case. For example, "Loading
        /// level..." matches "Loading".
        /// </summary>
        public static bool IsGlobalCommon(TMP_Text textComponent, string text)
        {
            try
            {
                string sceneName = textComponent.gameObject.scene.name;

                if (sceneName == "DontDestroyOnLoad") return true;

                if (string.IsNullOrEmpty(sceneName)) return true;

                string[] commonKeywords = new string[]
                {
                    "Loading", "Save", "Server", "Notification", "Fusion",
                    "LAVA-GANG", "Subtitle", "Title", "Disconnected", "Started",
                    "AutoUpdater", "spawnables", "Loaded", "Please wait", "Successfully",
                    "New Notification"
                };

                string lowerText = text.ToLower();
                foreach (string keyword in commonKeywords)
                {
                    if (lowerText.Contains(keyword.ToLower())) return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a path with the root first by walking up through the parents. For example, a
        /// label under Panel under Canvas gives "Canvas/Panel/Label".
        /// </summary>
        public static string GetHierarchyPath(Transform transform)
        {
            string path = transform.name;
            while (transform.parent != null)
            {
                transform = transform.parent;
                path = transform.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// The hierarchy and component search is cached per instance ID. OnLevelLoaded and
        /// ClearTextRuntimeCaches clear the cache, so a component whose parents change keeps its
        /// first answer until then.
        /// </summary>
        public static bool IsClipboardProxyText(TMP_Text textComponent)
        {
            try
            {
                if (textComponent == null) return false;

                int id = textComponent.GetInstanceID();
                if (ClipboardProxyTextCache.TryGetValue(id, out bool cached)) return cached;

                bool result = HasClipboardProxyInHierarchy(textComponent.transform);
                ClipboardProxyTextCache[id] = result;
                return result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The answer is cached per instance ID, with the same clearing rules as
        /// IsClipboardProxyText.
        /// </summary>
        public static bool IsNotificationText(TMP_Text textComponent)
        {
            try
            {
                if (textComponent == null) return false;

                int id = textComponent.GetInstanceID();
                if (NotificationTextCache.TryGetValue(id, out bool cached)) return cached;

                bool result = HasHeadTitlesInHierarchy(textComponent.transform);
                NotificationTextCache[id] = result;
                return result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// First checks whether the transform lies under the tutorial rig's headTitles object; any
        /// exception there is swallowed. It then falls back to looking for a headtitles-like name
        /// on the transform or any ancestor.
        /// </summary>
        private static bool HasHeadTitlesInHierarchy(Transform transform)
        {
            if (transform == null) return false;

            try
            {
                Il2CppSLZ.Bonelab.TutorialRig tutorialRig = Il2CppSLZ.Bonelab.TutorialRig.Instance;
                if (tutorialRig != null && tutorialRig.headTitles != null && tutorialRig.headTitles.transform != null)
                {
                    if (transform.IsChildOf(tutorialRig.headTitles.transform))
                        return true;
                }
            }
            catch { }

            for (Transform current = transform; current != null; current = current.parent)
            {
                if (LooksLikeHeadTitlesName(current.name))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Spaces, underscores and hyphens are removed and case is ignored, so "Head_Titles", "head
        /// titles" and "HEAD-TITLES" all match.
        /// </summary>
        private static bool LooksLikeHeadTitlesName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;

            string normalized = name.Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
            return normalized.Contains("headtitles");
        }

        /// <summary>
        /// Walks from the text up to the root. At each level it tests the transform name, the
        /// GameObject name and the full type name of every MonoBehaviour on it, and stops at the
        /// first match.
        /// </summary>
        private static bool HasClipboardProxyInHierarchy(Transform transform)
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (LooksLikeClipboardProxyName(current.name)) return true;

                GameObject go = current.gameObject;
                if (go != null && LooksLikeClipboardProxyName(go.name)) return true;

                MonoBehaviour[] components = go.GetComponents<MonoBehaviour>();
                foreach (MonoBehaviour component in components)
                {
                    if (component == null) continue;

                    string typeName = "";
                    try
                    {
                        // The IL2CPP type gives the game-side class name. If that call throws, the
                        // managed wrapper's type name is used instead. A null name is rejected by
                        // LooksLikeClipboardProxyName.
                        typeName = component.GetIl2CppType()?.FullName;
                    }
                    catch
                    {
                        typeName = component.GetType().FullName ?? component.GetType().Name;
                    }

                    if (LooksLikeClipboardProxyName(typeName)) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same normalization as LooksLikeHeadTitlesName, so "Clip_Board", "Info Board"
        /// and "ClipboardProxy" all match.
        /// </summary>
        private static bool LooksLikeClipboardProxyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;

            string normalized = name.Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
            return normalized.Contains("clipboardproxy") || normalized.Contains("clipboard") || normalized.Contains("infoboard");
        }

        /// <summary>
        /// Chooses the export file by the first rule that matches, in this order. For example, a
        /// 120-character notification goes to Notification.txt, not LongText.txt. ExportText passes
        /// the templated text, so the 100-character limit applies to that form.
        /// </summary>
        public static string GetExportFile(TMP_Text textComponent, string text)
        {
            string globalFolder = Path.Combine(TranslationFolder, "Global");

            if (IsNotificationText(textComponent)) return Path.Combine(globalFolder, "Notification.txt");
            if (IsClipboardProxyText(textComponent)) return Path.Combine(globalFolder, "ClipboardProxy.txt");
            if (!string.IsNullOrEmpty(text) && text.Length >= 100) return Path.Combine(globalFolder, "LongText.txt");
            if (IsDynamicText(text)) return Path.Combine(globalFolder, "Dynamic.txt");
            if (IsGlobalUI(textComponent)) return Path.Combine(globalFolder, "UI.txt");
            if (IsGlobalCommon(textComponent, text)) return Path.Combine(globalFolder, "Common.txt");

            return Path.Combine(globalFolder, "Scenes.txt");
        }

        /// <summary>
        /// Creates the mod folders if they are missing; CreateDirectory does nothing for folders
        /// that already exist. Most file entry points call this first, so folders deleted while the
        /// game runs are recreated.
        /// </summary>
        private static void EnsureModFileStructure()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ModFolder) || string.IsNullOrWhiteSpace(TranslationFolder) || string.IsNullOrWhiteSpace(FontFolder) || string.IsNullOrWhiteSpace(FontBundleFolder)) return;

                Directory.CreateDirectory(ModFolder);
                Directory.CreateDirectory(TranslationFolder);
                Directory.CreateDirectory(FontFolder);
                Directory.CreateDirectory(FontBundleFolder);
                Directory.CreateDirectory(Path.Combine(TranslationFolder, "Global"));
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to ensure file structure: " + ex.Message);
            }
        }

        /// <summary>
        /// Overwrites Version.txt with ModVersion on every start; the update check compares against
        /// this file.
        /// </summary>
        private static void EnsureVersionFile()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ModFolder)) return;

                File.WriteAllText(Path.Combine(ModFolder, "Version.txt"), ModVersion);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Failed to ensure version file: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies a "LabLocalizer" folder from the working directory into the UserData location,
        /// once. It runs only when the two paths differ and the target is absent or empty. The
        /// source folder is left in place.
        /// </summary>
        private static void MigrateLegacyModFolder()
        {
            try
            {
                string legacyFolder = Path.Combine(System.Environment.CurrentDirectory, "LabLocalizer");
                if (!Directory.Exists(legacyFolder)) return;

                string legacyFullPath = Path.GetFullPath(legacyFolder).TrimEnd(Path.DirectorySeparatorChar);
                string currentFullPath = Path.GetFullPath(ModFolder).TrimEnd(Path.DirectorySeparatorChar);
                // Full paths are compared ignoring case, with any trailing separator removed, so
                // "X\LabLocalizer\" and "x\labLocalizer" count as the same folder.
                if (string.Equals(legacyFullPath, currentFullPath, StringComparison.OrdinalIgnoreCase)) return;
                // A target with any entry blocks the copy, so existing data is never overwritten.
                // This is why OnInitializeMelon calls this method before EnsureModFileStructure
                // creates the subfolders.
                if (Directory.Exists(ModFolder) && Directory.GetFileSystemEntries(ModFolder).Length > 0) return;

                CopyDirectory(legacyFolder, ModFolder);
                MelonLogger.Msg("Migrated LabLocalizer data to UserData: " + ModFolder);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Failed to migrate legacy LabLocalizer folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Recreates every subfolder, then copies every file. File.Copy is called with overwrite
        /// false, so an existing target file throws; MigrateLegacyModFolder catches this, logs a
        /// warning and stops partway.
        /// </summary>
        private static void CopyDirectory(string sourceDirectory, string targetDirectory)
        {
            Directory.CreateDirectory(targetDirectory);

            foreach (string directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                string relativePath = Path.GetRelativePath(sourceDirectory, directory);
                Directory.CreateDirectory(Path.Combine(targetDirectory, relativePath));
            }

            foreach (string file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                string relativePath = Path.GetRelativePath(sourceDirectory, file);
                string targetFile = Path.Combine(targetDirectory, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                File.Copy(file, targetFile, false);
            }
        }

        /// <summary>
        /// Creates the MelonPreferences entries and loads Read-Only and the font setting from them.
        /// Values found in the legacy settings.txt are passed only as the defaults for CreateEntry.
        /// </summary>
        private static void SetupPreferences()
        {
            try
            {
                string savedFont = "";
                // With no legacy file and no stored preference, a fresh install starts in
                // Read-Only, with exporting off.
                bool savedReadOnly = true;

                // Backward compatibility: old settings.txt is read once only to fill the new MelonPreferences entries.
                if (File.Exists(_settingsFile))
                {
                    string[] lines = File.ReadAllLines(_settingsFile);
                    foreach (string line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        // Splits at the first '=' only. For example,
                        // "LastUsedFontPath=Fonts/a.ttf" gives key "LastUsedFontPath" and value
                        // "Fonts/a.ttf", which is normalized to "a.ttf".
                        string[] parts = line.Split(new string[] { "=" }, 2, StringSplitOptions.None);
                        if (parts.Length < 2) continue;

                        string key = parts[0].Trim();
                        string val = parts[1].Trim();

                        // Either legacy key sets the Read-Only default. bool.TryParse writes false
                        // when it fails, so a value such as "yes" turns Read-Only off.
                        if (key == "LastUsedFontPath")
                            savedFont = NormalizeFontSettingValue(val);
                        else if (key == "LockState" || key == "ReadOnly")
                            bool.TryParse(val, out savedReadOnly);
                    }
                }

                _preferencesCategory = MelonPreferences.CreateCategory("LabLocalizer", "Lab Localizer");
                _lastUsedFontPathEntry = _preferencesCategory.CreateEntry("LastUsedFontPath", savedFont, "Last Used Font File");
                _readOnlyModeEntry = _preferencesCategory.CreateEntry("ReadOnly", savedReadOnly, "Read-Only");
                _updateManifestUrlEntry = _preferencesCategory.CreateEntry("UpdateManifestUrl", LocalizationManifestDownloadUrl, "Update Manifest URL");

                LastUsedFontPath = NormalizeFontSettingValue(_lastUsedFontPathEntry.Value);

                // On Android the stored value is ignored and Read-Only is always on.
                ForceReadOnlyMode = IsAndroidPlatform();
                ReadOnlyMode = ForceReadOnlyMode || _readOnlyModeEntry.Value;

                // If normalization changed the stored font value, for example from "Fonts/a.ttf"
                // to "a.ttf", the cleaned value is written back and saved.
                if (_lastUsedFontPathEntry.Value != LastUsedFontPath)
                {
                    _lastUsedFontPathEntry.Value = LastUsedFontPath;
                    MelonPreferences.Save();
                }

                if (ForceReadOnlyMode) MelonLogger.Msg("Android platform detected. Read-Only mode is forced and the Read-Only menu toggle is hidden.");

                MelonLogger.Msg($"Preferences loaded. LastUsedFont: {LastUsedFontPath}, ReadOnly: {ReadOnlyMode}");
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to setup preferences: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops events before disposing, then sets the field to null so SetupFileWatcher can
        /// create a fresh watcher later.
        /// </summary>
        private static void DisableFileWatcher()
        {
            if (fileWatcher == null) return;

            fileWatcher.EnableRaisingEvents = false;
            fileWatcher.Dispose();
            fileWatcher = null;
        }

        /// <summary>
        /// Writes the current font and Read-Only values into the preference entries and saves. If
        /// SetupPreferences failed and the entries are null, only MelonPreferences.Save runs.
        /// </summary>
        public static void SaveSettings()
        {
            try
            {
                LastUsedFontPath = NormalizeFontSettingValue(LastUsedFontPath);

                if (_lastUsedFontPathEntry != null) _lastUsedFontPathEntry.Value = LastUsedFontPath;
                if (_readOnlyModeEntry != null) _readOnlyModeEntry.Value = ReadOnlyMode;

                MelonPreferences.Save();
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to save preferences: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses BoneLib's check and falls back to MelonLoader's platform value if that throws.
        /// </summary>
        private static bool IsAndroidPlatform()
        {
            try
            {
                return BoneLib.HelperMethods.IsAndroid();
            }
            catch
            {
                return MelonUtils.CurrentPlatform == MelonPlatformAttribute.CompatiblePlatforms.ANDROID;
            }
        }

        /// <summary>
        /// The order matters. Migration runs before EnsureModFileStructure, which would otherwise
        /// fill the target and block it. Preferences are read before LoadFont and SetupFileWatcher,
        /// which read LastUsedFontPath and ReadOnlyMode. Default files exist before translations
        /// load. The menu is built after ForceReadOnlyMode is known.
        /// </summary>
        public override void OnInitializeMelon()
        {
            ModFolder = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "LabLocalizer");
            TranslationFolder = Path.Combine(ModFolder, "Translations");
            FontFolder = Path.Combine(ModFolder, "Font");
            FontBundleFolder = Path.Combine(ModFolder, "FontBundles");
            _settingsFile = Path.Combine(ModFolder, "settings.txt");

            MigrateLegacyModFolder();
            EnsureModFileStructure();
            EnsureVersionFile();
            SetupPreferences();
            CreateDefaultFiles();
            LoadTranslations();
            LoadFont();
            SetupFileWatcher();
            SetupBoneMenu();
            // Each level load clears the per-object caches and schedules scans and an update
            // check.
            Hooking.OnLevelLoaded += OnLevelLoaded;

            try
            {
                // Patches the set_text setter of TMP_Text with a prefix from TMP_set_text_Patch.
                // If the method cannot be found or patching throws, only a log entry is written
                // and scans alone keep texts translated.
                MethodInfo targetMethod = AccessTools.Method(typeof(TMP_Text), "set_text");
                if (targetMethod != null)
                {
                    HarmonyInstance.Patch(targetMethod,
                        new HarmonyLib.HarmonyMethod(typeof(TMP_set_text_Patch), "Prefix"));
                    MelonLogger.Msg("Patched TMP_Text.set_text");
                }
                else
                {
                    MelonLogger.Warning("Could not find TMP_Text.set_text method");
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to patch: " + ex.Message);
            }

            LoggerInstance.Msg("LabLocalizer Initialized. Version: " + ModVersion);
            // On Android a first scan is scheduled at start-up as well as after level loads.
            if (ForceReadOnlyMode) SchedulePostLevelScan();
        }

        /// <summary>
        /// Runs on the main thread. It flushes the export queue about every two seconds of frame
        /// time and turns a pending watcher event into a reload, so file I/O and coroutine starts
        /// happen off the watcher thread.
        /// </summary>
        public override void OnUpdate()
        {
            exportFlushTimer += Time.deltaTime;
            if (exportFlushTimer >= 2.0f)
            {
                exportFlushTimer = 0f;
                FlushPendingExports();
            }

            // Interlocked.Exchange reads the field and clears it in one step, so an event that
            // lands between a read and a clear is not lost.
            string changedFile = System.Threading.Interlocked.Exchange(ref changedTranslationFileName, null);
            if (changedFile != null) ScheduleTranslationReload(changedFile);
        }

        /// <summary>
        /// Flushes before unhooking so lines queued in the last seconds still reach disk.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            FlushPendingExports();
            Hooking.OnLevelLoaded -= OnLevelLoaded;
            DisableFileWatcher();
        }

        /// <summary>
        /// Assigns CustomFont only when the component uses a different font. The bundle material
        /// fix is skipped after the first time for a material, so calling this on every scan costs
        /// little.
        /// </summary>
        public static void ApplyFont(TMP_Text textComponent)
        {
            try
            {
                if (CustomFont == null) return;
                if (textComponent == null) return;

                if (textComponent.font != CustomFont)
                {
                    if (CustomFontFromBundle)
                        PrepareBundleFontForRuntime(CustomFont, textComponent);

                    textComponent.font = CustomFont;
                }
            }
            catch { }
        }

        public static void LoadFont()
        {
            try
            {
                // Bundles are loaded first so a saved "bundle:" setting can be resolved against
                // them.
                EnsureModFileStructure();
                LoadFontBundles();

                // Font choice order: the saved bundle font, then the saved font file, then the
                // first bundle font found, then the first loadable font file by name. Choosing a
                // fallback overwrites the saved setting.
                BundleFontEntry lastBundleFont = FindBundleFont(NormalizeFontSettingValue(LastUsedFontPath));
                if (lastBundleFont != null && lastBundleFont.FontAsset != null)
                {
                    CustomFont = lastBundleFont.FontAsset;
                    CustomFontFromBundle = true;
                    PrepareBundleFontForRuntime(CustomFont);
                    ApplyFontToAllTexts();
                    MelonLogger.Msg("Loaded last used bundled TMP font: " + lastBundleFont.DisplayName);
                    return;
                }

                string lastUsedFullPath = GetLastUsedFontFullPath();

                // A saved file that exists but fails to load keeps the setting and falls through
                // to the bundle fonts and the other font files.
                if (!string.IsNullOrEmpty(lastUsedFullPath) && File.Exists(lastUsedFullPath))
                {
                    TMP_FontAsset loadedFont;
                    if (TryLoadPcFont(lastUsedFullPath, out loadedFont))
                    {
                        CustomFont = loadedFont;
                        CustomFontFromBundle = false;
                        ApplyFontToAllTexts();
                        MelonLogger.Msg("Loaded last used font: " + Path.GetFileName(lastUsedFullPath));
                        return;
                    }
                }
                else if (!string.IsNullOrEmpty(LastUsedFontPath))
                {
                    // Reached when the saved value names a file that no longer exists, or a bundle
                    // font that was not found above, since GetLastUsedFontFullPath returns "" for
                    // bundle settings. The setting is cleared and saved before the fallbacks run.
                    MelonLogger.Warning("Last used font file is missing, falling back to available fonts.");
                    LastUsedFontPath = "";
                    SaveSettings();
                }

                // The fallback takes the first font in bundle load order, which follows the order
                // the directory listing returned.
                List<BundleFontEntry> bundleFonts = GetAvailableBundleFonts();
                for (int i = 0; i < bundleFonts.Count; i++)
                {
                    BundleFontEntry bundleFont = bundleFonts[i];
                    if (bundleFont == null || bundleFont.FontAsset == null) continue;

                    CustomFont = bundleFont.FontAsset;
                    CustomFontFromBundle = true;
                    PrepareBundleFontForRuntime(CustomFont);
                    LastUsedFontPath = bundleFont.SettingValue;
                    SaveSettings();
                    ApplyFontToAllTexts();
                    MelonLogger.Msg("Loaded bundled TMP font: " + bundleFont.DisplayName);
                    return;
                }

                // Font files are sorted by name ignoring case, so the first file alphabetically
                // that loads becomes the font.
                List<string> fonts = GetAvailableFontFiles();
                foreach (string font in fonts)
                {
                    TMP_FontAsset loadedFont;
                    if (TryLoadPcFont(font, out loadedFont))
                    {
                        CustomFont = loadedFont;
                        CustomFontFromBundle = false;
                        LastUsedFontPath = NormalizeFontSettingValue(font);
                        SaveSettings();
                        ApplyFontToAllTexts();
                        MelonLogger.Msg("Loaded Font: " + Path.GetFileName(font));
                        return;
                    }
                }

                // If nothing loads, CustomFont keeps its previous value, which is null at
                // start-up.
                MelonLogger.Warning("No custom font found.");
            }
            catch (Exception e)
            {
                MelonLogger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Builds a Unity Font from the file and wraps it with TMP_FontAsset.CreateFontAsset. It
        /// returns false for a blank or missing path or a null result, and logs a warning before
        /// returning false on an exception.
        /// </summary>
        private static bool TryLoadPcFont(string fontPath, out TMP_FontAsset fontAsset)
        {
            fontAsset = null;

            try
            {
                if (string.IsNullOrWhiteSpace(fontPath) || !File.Exists(fontPath)) return false;

                Font runtimeFont = new Font(fontPath);
                if (runtimeFont == null) return false;

                fontAsset = TMP_FontAsset.CreateFontAsset(runtimeFont);
                return fontAsset != null;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Failed to load font '" + fontPath + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns full paths of the top-level .ttf and .otf files, extensions compared without
        /// case, sorted by name ignoring case. On error it logs and returns an empty list.
        /// </summary>
        public static List<string> GetAvailableFontFiles()
        {
            try
            {
                EnsureModFileStructure();

                List<string> fonts = new List<string>();
                if (!Directory.Exists(FontFolder)) return fonts;

                string[] files = Directory.GetFiles(FontFolder);
                foreach (string file in files)
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".ttf" || ext == ".otf") fonts.Add(file);
                }
                fonts.Sort(StringComparer.OrdinalIgnoreCase);
                return fonts;
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to get available fonts: " + ex.Message);
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns a copy, so a later rescan that appends to BundleFonts does not change a list a
        /// caller is iterating.
        /// </summary>
        private static List<BundleFontEntry> GetAvailableBundleFonts()
        {
            LoadFontBundles();
            return new List<BundleFontEntry>(BundleFonts);
        }

        /// <summary>
        /// Unloads every bundle with Unload(false), forgets all entries and paths, resets the
        /// one-shot flag and scans the folder again from scratch.
        /// </summary>
        private static void ReloadFontBundles()
        {
            foreach (AssetBundle bundle in LoadedFontBundles)
            {
                try
                {
                    if (bundle != null) bundle.Unload(false);
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("Failed to unload font AssetBundle: " + ex.Message);
                }
            }

            BundleFonts.Clear();
            LoadedFontBundlePaths.Clear();
            LoadedFontBundles.Clear();
            FontBundlesLoaded = false;
            LoadFontBundles();
        }

        /// <summary>
        /// One-shot wrapper: only the first call scans; later calls return at once.
        /// </summary>
        private static void LoadFontBundles()
        {
            if (FontBundlesLoaded) return;
            FontBundlesLoaded = true;
            ScanNewFontBundles();
        }

        /// <summary>
        /// Tries every file in the bundle folder. Paths already loaded are skipped inside
        /// TryLoadFontBundle, so calling this again only adds new files. The logged count is the
        /// total so far.
        /// </summary>
        private static void ScanNewFontBundles()
        {
            try
            {
                EnsureModFileStructure();
                if (!Directory.Exists(FontBundleFolder)) return;

                string[] bundleFiles = Directory.GetFiles(FontBundleFolder);
                foreach (string bundleFile in bundleFiles) TryLoadFontBundle(bundleFile);

                MelonLogger.Msg($"Available bundled TMP fonts: {BundleFonts.Count}.");
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to scan font bundles: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads one bundle and records every named TMP_FontAsset in it. Any failure is logged as a
        /// warning and the file is skipped.
        /// </summary>
        private static void TryLoadFontBundle(string bundlePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(bundlePath) || !File.Exists(bundlePath)) return;

                string ext = Path.GetExtension(bundlePath).ToLowerInvariant();
                // Sidecar files written next to bundles are skipped so they are not loaded as
                // bundles.
                if (ext == ".manifest" || ext == ".meta" || ext == ".txt") return;

                string fullPath = Path.GetFullPath(bundlePath);
                if (LoadedFontBundlePaths.Contains(fullPath)) return;

                AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle == null)
                {
                    MelonLogger.Warning("Failed to load font AssetBundle: " + bundlePath);
                    return;
                }

                // The bundle is recorded before its assets are read, so a bundle with no fonts
                // stays loaded and is not retried on the next scan.
                LoadedFontBundles.Add(bundle);
                LoadedFontBundlePaths.Add(fullPath);

                UnityEngine.Object[] assets = bundle.LoadAllAssets();
                int fontCount = 0;

                foreach (UnityEngine.Object asset in assets)
                {
                    if (asset == null) continue;

                    TMP_FontAsset fontAsset = null;
                    try
                    {
                        // TryCast gives null for assets that are not font assets; exceptions from
                        // it are swallowed and the asset is skipped.
                        fontAsset = asset.TryCast<TMP_FontAsset>();
                    }
                    catch { }

                    // Fonts without a name are skipped, because the name forms part of the saved
                    // setting.
                    if (fontAsset == null || string.IsNullOrWhiteSpace(fontAsset.name)) continue;

                    PrepareBundleFontForRuntime(fontAsset);
                    fontCount++;
                    BundleFonts.Add(new BundleFontEntry
                    {
                        BundlePath = bundlePath,
                        FontName = fontAsset.name,
                        FontAsset = fontAsset
                    });
                }

                MelonLogger.Msg($"Loaded font AssetBundle '{Path.GetFileName(bundlePath)}': {fontCount} TMP font(s), {assets.Length} asset(s).");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Failed to read font AssetBundle '" + bundlePath + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Bundle settings are kept whole after trimming. Anything else is reduced to its file
        /// name. For example, "  Fonts/a.ttf " becomes "a.ttf", and blank input becomes "".
        /// </summary>
        private static string NormalizeFontSettingValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";

            string trimmed = value.Trim();
            if (IsBundleFontSetting(trimmed)) return trimmed;

            string fileName = Path.GetFileName(trimmed);
            if (!string.IsNullOrWhiteSpace(fileName)) return fileName;

            return "";
        }

        /// <summary>
        /// The "bundle:" prefix is matched ignoring case.
        /// </summary>
        private static bool IsBundleFontSetting(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.StartsWith(BundleFontPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns "" for an empty or bundle setting, so only file settings are resolved against
        /// FontFolder.
        /// </summary>
        private static string GetLastUsedFontFullPath()
        {
            string setting = NormalizeFontSettingValue(LastUsedFontPath);
            if (string.IsNullOrWhiteSpace(setting) || IsBundleFontSetting(setting)) return "";

            return Path.Combine(FontFolder, setting);
        }

        /// <summary>
        /// Parses "bundle:fonts.ab|Main SDF" into "fonts.ab" and "Main SDF", splitting at the first
        /// '|' only. Returns the first loaded entry whose bundle file name and font name both
        /// match, ignoring case, or null if the format or the lookup fails.
        /// </summary>
        private static BundleFontEntry FindBundleFont(string settingValue)
        {
            if (!IsBundleFontSetting(settingValue)) return null;

            string[] parts = settingValue.Substring(BundleFontPrefix.Length).Split(new char[] { '|' }, 2);
            if (parts.Length != 2) return null;

            LoadFontBundles();

            foreach (BundleFontEntry entry in BundleFonts)
            {
                if (entry == null) continue;

                if (string.Equals(Path.GetFileName(entry.BundlePath), parts[0], StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(entry.FontName, parts[1], StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>
        /// Loads and applies a font file chosen in the menu. Every failure path rebuilds the menu
        /// too, so the "(Current)" marker keeps pointing at the font actually in use.
        /// </summary>
        public static void SelectPcFont(string fontPath)
        {
            try
            {
                EnsureModFileStructure();

                if (string.IsNullOrWhiteSpace(fontPath))
                {
                    MelonLogger.Warning("SelectPcFont called with empty font path.");
                    RefreshFontMenu();
                    return;
                }

                if (!File.Exists(fontPath))
                {
                    MelonLogger.Warning("Font file not found: " + fontPath);
                    RefreshFontMenu();
                    return;
                }

                TMP_FontAsset loadedFont;
                if (!TryLoadPcFont(fontPath, out loadedFont))
                {
                    RefreshFontMenu();
                    return;
                }

                CustomFont = loadedFont;
                CustomFontFromBundle = false;
                LastUsedFontPath = NormalizeFontSettingValue(fontPath);
                SaveSettings();
                ApplyFontToAllTexts();
                RefreshFontMenu();
                MelonLogger.Msg("Selected font file: " + Path.GetFileName(fontPath));
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to select font file: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies a bundle font chosen in the menu, preparing its material first, then saves the
        /// setting and rebuilds the menu.
        /// </summary>
        public static void SelectBundleFont(string settingValue)
        {
            try
            {
                BundleFontEntry bundleFont = FindBundleFont(settingValue);
                if (bundleFont == null || bundleFont.FontAsset == null)
                {
                    MelonLogger.Warning("Bundled TMP font not found: " + settingValue);
                    RefreshFontMenu();
                    return;
                }

                CustomFont = bundleFont.FontAsset;
                CustomFontFromBundle = true;
                PrepareBundleFontForRuntime(CustomFont);
                LastUsedFontPath = bundleFont.SettingValue;
                SaveSettings();
                ApplyFontToAllTexts();
                RefreshFontMenu();
                MelonLogger.Msg("Selected bundled TMP font: " + bundleFont.DisplayName);
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to select bundled TMP font: " + ex.Message);
            }
        }

        /// <summary>
        /// FindObjectsOfType with true includes inactive objects, so hidden panels get the font
        /// before they are shown.
        /// </summary>
        private static void ApplyFontToAllTexts()
        {
            try
            {
                TMP_Text[] texts = UnityEngine.Object.FindObjectsOfType<TMP_Text>(true);
                foreach (TMP_Text text in texts)
                {
                    if (text != null) ApplyFont(text);
                }
                MelonLogger.Msg($"Applied font to {texts.Length} text components");
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to apply font to all texts: " + ex.Message);
            }
        }

        private static void PrepareBundleFontForRuntime(TMP_FontAsset fontAsset)
        {
            if (fontAsset == null) return;

            // AssetBundle 里的 TMP 材质可能带 Standard/URP/LWRP Shader.
            // 这在 Mono / Quest 上经常会画成白字白块或方块砖. 强制换成 TMP 通用
            // distance-field shader, 能让官方 TMP 字体保留字形.
            FixQuestFontMaterial(fontAsset);
        }

        private static void PrepareBundleFontForRuntime(TMP_FontAsset fontAsset, TMP_Text sourceText)
        {
            if (fontAsset == null) return;

            // AssetBundle 里的 TMP 材质可能带 Standard/URP/LWRP Shader.
            // 这在 Mono / Quest 上经常会画成白字白块或方块砖. 强制换成 TMP 通用
            // distance-field shader, 能让官方 TMP 字体保留字形.
            FixQuestFontMaterial(fontAsset);
        }

        /// <summary>
        /// Swaps the font material's shader for a TextMeshPro distance-field shader. The atlas
        /// texture and render queue are read before the swap and written back after it, so the
        /// glyph texture and draw order survive the change.
        /// </summary>
        private static void FixQuestFontMaterial(TMP_FontAsset fontAsset)
        {
            try
            {
                Material material = fontAsset.material;
                if (material == null) return;

                int materialId = material.GetInstanceID();
                if (QuestFixedFontMaterials.Contains(materialId)) return;

                UnityEngine.Shader tmpShader = GetRuntimeTmpShader();

                // When no TMP shader is found, the material is left unchanged and not marked, so a
                // later call tries again.
                if (tmpShader == null) return;

                Texture atlas = material.mainTexture;
                int renderQueue = material.renderQueue;

                material.shader = tmpShader;
                if (atlas != null)
                {
                    material.mainTexture = atlas;
                    if (material.HasProperty("_MainTex"))
                        material.SetTexture("_MainTex", atlas);
                }
                material.renderQueue = renderQueue;

                QuestFixedFontMaterials.Add(materialId);
                MelonLogger.Msg("Font material shader fixed: " + fontAsset.name + " -> " + tmpShader.name);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Failed to fix bundled font material: " + ex.Message);
            }
        }

        /// <summary>
        /// On Android the mobile distance-field shader is tried first; elsewhere the desktop one is
        /// tried first. Each falls back to the other, and the first one found is cached.
        /// </summary>
        private static UnityEngine.Shader GetRuntimeTmpShader()
        {
            if (RuntimeTmpShader != null) return RuntimeTmpShader;

            if (IsAndroidPlatform())
            {
                RuntimeTmpShader = UnityEngine.Shader.Find("TextMeshPro/Mobile/Distance Field");
                if (RuntimeTmpShader == null)
                    RuntimeTmpShader = UnityEngine.Shader.Find("TextMeshPro/Distance Field");
            }
            else
            {
                RuntimeTmpShader = UnityEngine.Shader.Find("TextMeshPro/Distance Field");
                if (RuntimeTmpShader == null)
                    RuntimeTmpShader = UnityEngine.Shader.Find("TextMeshPro/Mobile/Distance Field");
            }

            if (RuntimeTmpShader != null) MelonLogger.Msg("TMP shader fallback: " + RuntimeTmpShader.name);
            return RuntimeTmpShader;
        }

        /// <summary>
        /// Starts watching the translation folder for *.txt changes, including subfolders. In
        /// Read-Only mode it disposes any existing watcher instead. It does nothing if a watcher
        /// already runs.
        /// </summary>
        private static void SetupFileWatcher()
        {
            try
            {
                EnsureModFileStructure();

                if (ReadOnlyMode)
                {
                    DisableFileWatcher();
                    MelonLogger.Msg("FileSystemWatcher disabled because Read-Only mode is enabled.");
                    return;
                }

                if (!Directory.Exists(TranslationFolder))
                {
                    MelonLogger.Warning("Translation folder does not exist: " + TranslationFolder);
                    return;
                }

                if (fileWatcher != null) return;

                fileWatcher = new FileSystemWatcher();
                fileWatcher.Path = TranslationFolder;
                fileWatcher.Filter = "*.txt";
                fileWatcher.IncludeSubdirectories = true;
                // Size and LastWrite catch edits; FileName and CreationTime catch new, deleted and
                // renamed files.
                fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                fileWatcher.Changed += OnTranslationFileChanged;
                fileWatcher.Created += OnTranslationFileChanged;
                fileWatcher.Deleted += OnTranslationFileChanged;
                fileWatcher.Renamed += OnTranslationFileRenamed;
                fileWatcher.EnableRaisingEvents = true;

                MelonLogger.Msg("FileSystemWatcher started. Watching: " + TranslationFolder);
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to setup FileSystemWatcher: " + ex.Message);
            }
        }

        /// <summary>
        /// Instance IDs and hierarchies change with the level, so the ID-keyed classification and
        /// export-location caches are cleared before the new scans.
        /// </summary>
        private static void OnLevelLoaded(LevelInfo levelInfo)
        {
            ClipboardProxyTextCache.Clear();
            NotificationTextCache.Clear();
            RichTextPlainExportKeys.Clear();
            PlainTextExportLocations.Clear();
            SchedulePostLevelScan();
            ScheduleLocalizationUpdateCheck();
        }

        /// <summary>
        /// Starts the two-pass scan unless one is already pending.
        /// </summary>
        private static void SchedulePostLevelScan()
        {
            if (scanScheduled) return;
            scanScheduled = true;
            MelonLoader.MelonCoroutines.Start(DelayedPostLevelScan());
        }

        /// <summary>
        /// Scans 0.5 seconds after scheduling and again 1.5 seconds later. The second pass picks up
        /// texts created or changed after the first; the flag is cleared only after both passes.
        /// </summary>
        private static IEnumerator DelayedPostLevelScan()
        {
            yield return new WaitForSeconds(0.5f);
            ForceScanAllTexts();

            yield return new WaitForSeconds(1.5f);
            ForceScanAllTexts();

            scanScheduled = false;
        }

        /// <summary>
        /// Runs on the watcher's thread and only stores a file name for OnUpdate. Paths that do not
        /// end in .txt, compared without case, are dropped; a null event is stored as "unknown".
        /// </summary>
        private static void OnTranslationFileChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (e != null && !string.IsNullOrWhiteSpace(e.FullPath) &&
                    !string.Equals(Path.GetExtension(e.FullPath), ".txt", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Watcher events arrive on a worker thread. The reload is scheduled by OnUpdate, on
                // the main thread.
                changedTranslationFileName = e != null && e.Name != null ? e.Name : "unknown";
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Error in OnTranslationFileChanged: " + ex.Message);
            }
        }

        /// <summary>
        /// The renamed event carries the new path, so a rename to another extension is dropped by
        /// the .txt check.
        /// </summary>
        private static void OnTranslationFileRenamed(object sender, RenamedEventArgs e)
        {
            OnTranslationFileChanged(sender, e);
        }

        /// <summary>
        /// Starts a delayed reload unless one is pending or the last reload started less than a
        /// second ago. A change dropped here is not retried: the name was already taken from the
        /// shared field, so the next file event is needed to reload.
        /// </summary>
        private static void ScheduleTranslationReload(string name)
        {
            if (reloadScheduled) return;
            if (System.DateTime.Now - lastReloadTime < reloadCooldown) return;

            lastReloadTime = System.DateTime.Now;
            reloadScheduled = true;
            MelonLogger.Msg("Translation file changed: " + name + " - Reloading...");
            MelonLoader.MelonCoroutines.Start(DelayedReload());
        }

        /// <summary>
        /// Waits 0.35 seconds before reading the files, giving an editor time to finish writing.
        /// </summary>
        private static IEnumerator DelayedReload()
        {
            yield return new WaitForSeconds(0.35f);
            // 先重载翻译字典, 再清缓存, 最后强制扫描
            LoadTranslations();
            // 关键: LoadTranslations 不会清 TranslationCache. 旧缓存里保留着
            // 旧译文/空译文, 直接 ForceScanAllTexts 会把"翻译文件里改过的新
            // 译文"挡在缓存后面, 导致 UI 永久显示英文/或显示旧译文.
            TranslationCache.Clear();
            // The per-object text pairs are cleared as well, so earlier pairs built from old
            // translations are gone before the scan.
            LastSetTextInputs.Clear();
            LastSetTextOutputs.Clear();
            ForceScanAllTexts();
            reloadScheduled = false;
            MelonLogger.Msg("Translations reloaded and applied.");
        }

        /// <summary>
        /// Applies the Read-Only toggle. When forced on Android, the given value is ignored and
        /// Read-Only is saved as on. Turning it on stops the watcher and drops queued exports;
        /// turning it off resets all per-object state, restarts the watcher and rescans.
        /// </summary>
        private static void SetReadOnlyMode(bool value)
        {
            if (ForceReadOnlyMode)
            {
                ReadOnlyMode = true;
                SaveSettings();
                DisableFileWatcher();
                PendingExportLines.Clear();
                MelonLogger.Msg("Read-Only mode is forced on Android.");
                return;
            }

            ReadOnlyMode = value;
            SaveSettings();

            if (ReadOnlyMode)
            {
                DisableFileWatcher();
                PendingExportLines.Clear();
                MelonLogger.Msg("Read-Only mode enabled. File watching and text exporting are disabled.");
            }
            else
            {
                // Clearing the registry makes the next scan treat every text as new, so each one
                // goes through RegisterNewTextComponent and is offered for export again.
                ClearTextRuntimeCaches();
                SetupFileWatcher();
                ForceScanAllTexts();
                MelonLogger.Msg("Read-Only mode disabled. File watching and text exporting are enabled.");
            }
        }

        /// <summary>
        /// Empties every instance-ID keyed collection, so all components are registered again on
        /// the next scan.
        /// </summary>
        private static void ClearTextRuntimeCaches()
        {
            RegisteredTexts.Clear();
            ActiveTexts.Clear();
            OriginalTexts.Clear();
            TranslatedObjectIDs.Clear();
            LastSetTextInputs.Clear();
            LastSetTextOutputs.Clear();
            ClipboardProxyTextCache.Clear();
            NotificationTextCache.Clear();
            RichTextPlainExportKeys.Clear();
            PlainTextExportLocations.Clear();
        }

        /// <summary>
        /// Registers a component seen for the first time: records its source text, exports it if it
        /// is new, and shows its translation. An exception leaves the component registered but
        /// possibly untranslated.
        /// </summary>
        private static void RegisterNewTextComponent(TMP_Text textComponent)
        {
            try
            {
                if (textComponent == null) return;

                int id = textComponent.GetInstanceID();
                if (RegisteredTexts.Contains(id)) return;

                RegisteredTexts.Add(id);
                ActiveTexts.Add(textComponent);

                string current = textComponent.text;
                if (string.IsNullOrWhiteSpace(current)) return;

                current = SanitizeText(current, true);

                // Uses the same key form as ExportText and LoadTranslations. For example, "Ammo
                // 12" gives "Ammo {{A}}", so a text whose template is already in a file takes the
                // short path below.
                string exportKey = EscapeTranslationFileValue(SanitizeText(NormalizeTextTemplate(current), true));
                if (ExportedTexts.Contains(exportKey))
                {
                    string existingOriginal = current;
                    // If the screen already shows a translation, the original is recovered from
                    // it; otherwise the current text is taken as the original.
                    if (TryResolveOriginalFromTranslatedText(current, out string resolvedFromCurrent))
                        existingOriginal = resolvedFromCurrent;

                    OriginalTexts[id] = existingOriginal;

                    string translatedFromExisting = Translate(existingOriginal);
                    if (translatedFromExisting != existingOriginal)
                    {
                        textComponent.text = translatedFromExisting;
                        TranslatedObjectIDs.Add(id);
                    }

                    ApplyFont(textComponent);
                    return;
                }

                // Path for a text not yet exported.
                string original = current;
                if (TryResolveOriginalFromTranslatedText(current, out string resolvedOriginal))
                    original = resolvedOriginal;
                // A text the setter saw before this first scan keeps the original it saved there.
                else if (OriginalTexts.TryGetValue(id, out string savedOriginal))
                    original = GetCurrentDynamicOriginal(savedOriginal, current);

                OriginalTexts[id] = original;

                // ExportText checks Read-Only and the other filters itself.
                if (ShouldExportText(original, textComponent)) ExportText(textComponent, original);

                string translated = Translate(original);
                if (translated != original)
                {
                    textComponent.text = translated;
                    TranslatedObjectIDs.Add(id);
                }
                else if (original != current)
                {
                    // The screen showed a translation that no longer applies, for example after
                    // its line was removed, so the recovered original is put back.
                    textComponent.text = original;
                }

                ApplyFont(textComponent);
            }
            catch { }
        }

        /// <summary>
        /// Revisits every TMP_Text, including inactive ones. New components are registered; known
        /// ones have their source resolved again and are set to the current translation, or back to
        /// the original when no translation applies.
        /// </summary>
        private static void ForceScanAllTexts()
        {
            try
            {
                TMP_Text[] allTexts = UnityEngine.Object.FindObjectsOfType<TMP_Text>(true);
                MelonLogger.Msg($"Force scanning {allTexts.Length} text components...");

                int updated = 0;
                foreach (TMP_Text textComponent in allTexts)
                {
                    if (textComponent == null) continue;

                    int id = textComponent.GetInstanceID();
                    string current = textComponent.text;

                    // The font is applied before the registration check, so every component gets
                    // it, new or known.
                    ApplyFont(textComponent);

                    if (!RegisteredTexts.Contains(id))
                    {
                        RegisterNewTextComponent(textComponent);
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(current)) continue;
                    // Texts that are only numbers, such as "125" or "3/10", are left alone.
                    if (IsStandaloneDynamicValue(current)) continue;

                    string originalToProcess = null;

                    // 反查优先: 只要当前文本本身是一段"合法的翻译文字", 就以
                    // 它反推原文. 这一步独立于 KnownTranslatedTexts, 处理文件
                    // 已经被改动但当前进程还没接收过"那一行"导出的场景.
                    if (TryResolveOriginalFromTranslatedText(current, out string candidate))
                    {
                        originalToProcess = candidate;
                    }
                    else if (OriginalTexts.TryGetValue(id, out string savedOriginal))
                    {
                        // A saved original with the same template shape takes the current numbers.
                        // For example, saved "Ammo 12" with current "Ammo 9" gives "Ammo 9".
                        // Otherwise the saved original is used.
                        originalToProcess = GetCurrentDynamicOriginal(savedOriginal, current);
                    }
                    else
                    {
                        originalToProcess = current;
                    }

                    string translated = Translate(originalToProcess);

                    // Both checks are needed: the first confirms a translation exists, the second
                    // skips setting text that already shows it.
                    if (originalToProcess != translated && current != translated)
                    {
                        textComponent.text = translated;
                        TranslatedObjectIDs.Add(id);
                        updated++;
                        // The saved original is replaced only when none exists or the new one has
                        // the same numbered shape, so a component reused for a different text
                        // keeps its first original.
                        if (!OriginalTexts.ContainsKey(id) || HasSameTemplateShape(OriginalTexts[id], originalToProcess))
                            OriginalTexts[id] = originalToProcess;
                        continue;
                    }

                    // 关键: 当前不该翻译(Ignore/空 Translation 条目命中)但 current
                    // 仍是旧译文时, 必须还原原文, 否则旧译文会残留.
                    if (originalToProcess == translated && current != originalToProcess)
                    {
                        textComponent.text = originalToProcess;
                        TranslatedObjectIDs.Remove(id);
                        LastSetTextInputs.Remove(id);
                        LastSetTextOutputs.Remove(id);
                        updated++;
                    }
                }

                MelonLogger.Msg($"Force scan completed. Updated {updated} text components.");
            }
            catch (Exception ex)
            {
                MelonLogger.Error("ForceScanAllTexts error: " + ex.Message);
            }
        }

        /// <summary>
        /// Automatic check after a level load, delayed one second. It shares the in-progress flag
        /// with the manual check.
        /// </summary>
        private static void ScheduleLocalizationUpdateCheck()
        {
            if (localizationUpdateCheckScheduled) return;

            localizationUpdateCheckScheduled = true;
            MelonLoader.MelonCoroutines.Start(DelayedLocalizationUpdateCheck(false));
        }

        /// <summary>
        /// Manual check from the menu, started without delay. Unlike the automatic check, it
        /// reports "already latest" when no newer release exists.
        /// </summary>
        private static void StartManualLocalizationUpdateCheck()
        {
            if (localizationUpdateCheckScheduled) return;

            localizationUpdateCheckScheduled = true;
            MelonLoader.MelonCoroutines.Start(DelayedLocalizationUpdateCheck(true));
        }

        /// <summary>
        /// Polls the fetch task once per frame, so the coroutine never blocks the main thread. The
        /// in-progress flag is cleared as soon as the task finishes, before its result is
        /// inspected.
        /// </summary>
        private static IEnumerator DelayedLocalizationUpdateCheck(bool manualCheck)
        {
            if (!manualCheck) yield return new WaitForSeconds(1.0f);

            Task<LocalizationReleaseFetchResult> checkTask = FetchLatestLocalizationReleaseAsync();
            while (!checkTask.IsCompleted) yield return null;

            localizationUpdateCheckScheduled = false;

            LocalizationReleaseFetchResult fetchResult = null;
            // Reading Result rethrows a task fault; that case is reported the same way as a
            // network failure.
            try { fetchResult = checkTask.Result; }
            catch
            {
                SendNetworkFailureNotification();
                yield break;
            }

            if (fetchResult == null) yield break;
            if (fetchResult.NetworkFailed)
            {
                SendNetworkFailureNotification();
                yield break;
            }

            LocalizationReleaseInfo releaseInfo = fetchResult.ReleaseInfo;
            if (releaseInfo == null) yield break;

            Version installedVersion = GetInstalledLocalizationVersion();
            // A missing or unreadable Version.txt gives null, which counts as older, so an update
            // notice is shown.
            if (installedVersion != null && installedVersion.CompareTo(releaseInfo.Version) >= 0)
            {
                if (manualCheck) SendLatestVersionNotification();
                yield break;
            }

            // The manifest title is shown when present; otherwise the version number, for example
            // "1.2.0".
            string version = string.IsNullOrWhiteSpace(releaseInfo.Title) ? releaseInfo.Version.ToString() : releaseInfo.Title;
            var notification = new BoneLib.Notifications.Notification
            {
                Title = new BoneLib.Notifications.NotificationText("中文本地化模组"),
                Message = new BoneLib.Notifications.NotificationText("中文本地化模组有更新可用:" + version + "。"),
                ShowTitleOnPopup = true,
                PopupLength = 4.0f,
                Type = BoneLib.Notifications.NotificationType.Information
            };

            BoneLib.Notifications.Notifier.Send(notification);
        }

        private static void SendLatestVersionNotification()
        {
            var notification = new BoneLib.Notifications.Notification
            {
                Title = new BoneLib.Notifications.NotificationText("中文本地化模组"),
                Message = new BoneLib.Notifications.NotificationText("已是最新版本"),
                ShowTitleOnPopup = true,
                PopupLength = 4.0f,
                Type = BoneLib.Notifications.NotificationType.Information
            };

            BoneLib.Notifications.Notifier.Send(notification);
        }

        /// <summary>
        /// Downloads the manifest from the URL in the preferences, with a 20-second timeout and a
        /// fixed User-Agent, and parses it.
        /// </summary>
        private static async Task<LocalizationReleaseFetchResult> FetchLatestLocalizationReleaseAsync()
        {
            try
            {
                using (HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                    httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("LabLocalizer/1.0");

                    using (HttpResponseMessage response = await httpClient.GetAsync(_updateManifestUrlEntry.Value))
                    {
                        // A non-success status counts as reachable but gives no release info, so
                        // no notification is shown, even for a manual check.
                        if (!response.IsSuccessStatusCode) return new LocalizationReleaseFetchResult { NetworkFailed = false };

                        string manifestText = await response.Content.ReadAsStringAsync();
                        return new LocalizationReleaseFetchResult { ReleaseInfo = ParseLocalizationRelease(manifestText), NetworkFailed = false };
                    }
                }
            }
            catch
            {
                // Any exception, including a timeout or a malformed URL in the preference, is
                // reported as a network failure.
                return new LocalizationReleaseFetchResult { NetworkFailed = true };
            }
        }

        private static void SendNetworkFailureNotification()
        {
            var notification = new BoneLib.Notifications.Notification
            {
                Title = new BoneLib.Notifications.NotificationText("中文本地化模组"),
                Message = new BoneLib.Notifications.NotificationText("无法连接到Github,请检查你的网络连接"),
                ShowTitleOnPopup = true,
                PopupLength = 4.0f,
                Type = BoneLib.Notifications.NotificationType.Warning
            };

            BoneLib.Notifications.Notifier.Send(notification);
        }

        /// <summary>
        /// Expects a JSON object with a string "version" and an optional string "title".
        /// Version.TryParse needs two to four numeric parts, so "1.2.0" parses but "v1.2" gives
        /// null. A non-string value makes GetString throw, and the method returns null.
        /// </summary>
        private static LocalizationReleaseInfo ParseLocalizationRelease(string manifestText)
        {
            try
            {
                using (var document = System.Text.Json.JsonDocument.Parse(manifestText))
                {
                    if (!document.RootElement.TryGetProperty("version", out var versionElement)) return null;

                    string versionString = versionElement.GetString();
                    if (string.IsNullOrWhiteSpace(versionString)) return null;
                    if (!Version.TryParse(versionString.Trim(), out Version version)) return null;

                    string title = "";
                    if (document.RootElement.TryGetProperty("title", out var titleElement)) title = titleElement.GetString() ?? "";

                    return new LocalizationReleaseInfo { Version = version, Title = title };
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the folder is unset, the file is missing or empty, or the text is not
        /// a valid Version.
        /// </summary>
        private static Version GetInstalledLocalizationVersion()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ModFolder)) return null;

                string versionFile = Path.Combine(ModFolder, "Version.txt");
                if (!File.Exists(versionFile)) return null;

                string text = File.ReadAllText(versionFile).Trim();
                if (string.IsNullOrWhiteSpace(text)) return null;

                return Version.TryParse(text, out Version parsed) ? parsed : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Escaped values contain no raw newline, since EscapeTranslationFileValue turns it into
        /// "\n". Readers can therefore split the key at its first newline to recover the file path.
        /// </summary>
        private static string GetPendingExportKey(string file, string escaped)
        {
            return file + "\n" + escaped;
        }

        /// <summary>
        /// Queues "X =&gt; X". LoadTranslations skips lines whose two sides are equal, so an
        /// exported line changes nothing until a translator edits its right side. A text already
        /// queued for the same file is not queued again.
        /// </summary>
        private static void QueueExportLine(string file, string escaped)
        {
            if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(escaped)) return;

            string key = GetPendingExportKey(file, escaped);
            if (!PendingExportLines.ContainsKey(key))
                PendingExportLines.Add(key, escaped + " => " + escaped);
        }

        private static void RemovePendingExportLine(string file, string escaped)
        {
            if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(escaped)) return;

            string key = GetPendingExportKey(file, escaped);
            PendingExportLines.Remove(key);
        }

        /// <summary>
        /// Deletes the first line in the file that is exactly "X =&gt; X" and forgets X in
        /// ExportedTexts. A line a translator has already edited no longer matches and is kept.
        /// Encoding.UTF8 writes a byte-order mark; SanitizeText removes it when the file is read.
        /// </summary>
        private static void RemoveAutoGeneratedSelfTranslationLine(string file, string escaped)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(escaped)) return;
                if (!File.Exists(file)) return;

                string candidate = escaped + " => " + escaped;
                string[] allLines = File.ReadAllLines(file);
                List<string> kept = new List<string>(allLines.Length);
                bool changed = false;

                foreach (string line in allLines)
                {
                    if (!changed && line == candidate)
                    {
                        changed = true;
                        continue;
                    }

                    kept.Add(line);
                }

                if (changed)
                {
                    File.WriteAllLines(file, kept.ToArray(), System.Text.Encoding.UTF8);
                    ExportedTexts.Remove(escaped);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Failed to remove superseded plain text export: " + ex.Message);
            }
        }

        /// <summary>
        /// Records where a plain text from this component was queued, so
        /// RemoveSupersededPlainTextExport can find it. Object ID 0, meaning no component, is not
        /// tracked.
        /// </summary>
        private static void RememberPlainTextExportLocation(int objectId, string plainExportKey, string file, string escaped)
        {
            if (objectId == 0 || string.IsNullOrWhiteSpace(plainExportKey)) return;

            Dictionary<string, string> map;
            if (!PlainTextExportLocations.TryGetValue(objectId, out map))
            {
                map = new Dictionary<string, string>();
                PlainTextExportLocations[objectId] = map;
            }

            map[plainExportKey] = GetPendingExportKey(file, escaped);
        }

        /// <summary>
        /// When a component exports a tagged text, the plain line it exported earlier is withdrawn.
        /// For example, a label that first showed "Start" and later "&lt;b&gt;Start&lt;/b&gt;" has
        /// its "Start =&gt; Start" line removed from the queue and, if already written, from the
        /// file.
        /// </summary>
        private static void RemoveSupersededPlainTextExport(int objectId, string plainExportKey)
        {
            if (objectId == 0 || string.IsNullOrWhiteSpace(plainExportKey)) return;

            Dictionary<string, string> map;
            if (!PlainTextExportLocations.TryGetValue(objectId, out map)) return;

            string location;
            if (!map.TryGetValue(plainExportKey, out location)) return;

            int separator = location.IndexOf('\n');
            // A separator at index 0 would mean an empty file path, so such a stored location is
            // ignored.
            if (separator <= 0) return;

            string file = location.Substring(0, separator);
            string escaped = location.Substring(separator + 1);
            RemovePendingExportLine(file, escaped);
            RemoveAutoGeneratedSelfTranslationLine(file, escaped);
            map.Remove(plainExportKey);
        }

        /// <summary>
        /// Writes queued lines, grouped by file, skipping any original the file already has. The
        /// watcher is paused during the writes so they do not trigger a reload, then set back to
        /// its previous state.
        /// </summary>
        public static void FlushPendingExports()
        {
            try
            {
                // In Read-Only mode the queue is discarded, not kept for later.
                if (ReadOnlyMode)
                {
                    PendingExportLines.Clear();
                    return;
                }

                if (PendingExportLines.Count == 0) return;

                EnsureModFileStructure();

                Dictionary<string, List<string>> byFile = new Dictionary<string, List<string>>();
                foreach (KeyValuePair<string, string> pair in PendingExportLines)
                {
                    int separator = pair.Key.IndexOf('\n');
                    if (separator <= 0) continue;

                    string file = pair.Key.Substring(0, separator);
                    List<string> lines;
                    if (!byFile.TryGetValue(file, out lines))
                    {
                        lines = new List<string>();
                        byFile[file] = lines;
                    }
                    lines.Add(pair.Value);
                }

                bool watcherWasEnabled = fileWatcher != null && fileWatcher.EnableRaisingEvents;
                try
                {
                    if (fileWatcher != null) fileWatcher.EnableRaisingEvents = false;

                    foreach (KeyValuePair<string, List<string>> pair in byFile)
                    {
                        string file = pair.Key;
                        Directory.CreateDirectory(Path.GetDirectoryName(file));

                        HashSet<string> existingOriginals = new HashSet<string>();
                        if (File.Exists(file))
                        {
                            foreach (string line in File.ReadAllLines(file))
                            {
                                // Existing originals are compared in their escaped form, the text
                                // left of " => ", which is the same form as the queued lines.
                                int separator = FindTranslationSeparator(line);
                                if (separator > 0)
                                    existingOriginals.Add(line.Substring(0, separator).Trim());
                            }
                        }
                        else
                        {
                            // Creates the file empty so the append below writes into a file that
                            // exists.
                            File.WriteAllText(file, "", System.Text.Encoding.UTF8);
                        }

                        System.Text.StringBuilder batch = new System.Text.StringBuilder();
                        foreach (string line in pair.Value)
                        {
                            int separator = FindTranslationSeparator(line);
                            if (separator <= 0) continue;

                            string original = line.Substring(0, separator).Trim();
                            if (existingOriginals.Contains(original)) continue;

                            existingOriginals.Add(original);
                            batch.AppendLine(line);
                        }

                        if (batch.Length > 0)
                            File.AppendAllText(file, batch.ToString(), System.Text.Encoding.UTF8);
                    }

                    // The queue is cleared only after every file is written. If an exception stops
                    // the loop, the catch below logs it, the queue survives, and the next flush
                    // retries; lines already appended are skipped by the existing-originals check.
                    PendingExportLines.Clear();
                }
                finally
                {
                    if (fileWatcher != null) fileWatcher.EnableRaisingEvents = watcherWasEnabled;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to flush exports: " + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes a source text to its template form, chooses a file for it and queues it. It
        /// also keeps only the tagged variant per component when a text appears both with and
        /// without rich-text tags.
        /// </summary>
        public static void ExportText(TMP_Text textComponent, string text)
        {
            try
            {
                if (ReadOnlyMode) return;
                if (string.IsNullOrWhiteSpace(text)) return;

                text = SanitizeText(text, true);

                if (IsTranslationOfOtherText(text)) return;
                if (!ShouldExportText(text, textComponent)) return;

                int textObjectId = textComponent != null ? textComponent.GetInstanceID() : 0;
                // For example, "<color=red>Ammo 12</color>" gives the plain key "Ammo {{A}}".
                string plainExportKey = GetPlainExportKey(text);
                bool hasRichTextTags = StripRichTextTags(text) != text;

                HashSet<string> existingKeys;
                // This component already exported a tagged form with the same plain content, so
                // the plain form is not exported.
                if (!hasRichTextTags && textObjectId != 0 && RichTextPlainExportKeys.TryGetValue(textObjectId, out existingKeys) && existingKeys.Contains(plainExportKey))
                    return;

                string normalized = NormalizeTextTemplate(text);
                normalized = SanitizeText(normalized, true);

                string escaped = EscapeTranslationFileValue(normalized);
                if (ExportedTexts.Contains(escaped)) return;

                // The file is chosen from the templated text, so the length and dynamic checks
                // apply to that form.
                string file = GetExportFile(textComponent, normalized);
                // Marked before queueing, so the same text from another component is not queued
                // again.
                ExportedTexts.Add(escaped);

                if (hasRichTextTags && textObjectId != 0 && !string.IsNullOrWhiteSpace(plainExportKey))
                {
                    RemoveSupersededPlainTextExport(textObjectId, plainExportKey);
                    if (!RichTextPlainExportKeys.TryGetValue(textObjectId, out existingKeys))
                    {
                        existingKeys = new HashSet<string>();
                        RichTextPlainExportKeys[textObjectId] = existingKeys;
                    }
                    existingKeys.Add(plainExportKey);
                }
                else if (!hasRichTextTags)
                {
                    RememberPlainTextExportLocation(textObjectId, plainExportKey, file, escaped);
                }

                QueueExportLine(file, escaped);
            }
            catch { }
        }

        /// <summary>
        /// Lookup order: a text that is only numbers is returned as is, then the cache, then an
        /// exact entry, then a template entry. For example, with "Ammo {{A}} =&gt; Munition {{A}}"
        /// loaded, "Ammo 12" has no exact entry, templates to "Ammo {{A}}" with values ["12"], and
        /// returns "Munition 12", which is cached under "Ammo 12".
        /// </summary>
        public static string Translate(string original)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(original)) return original;

                original = SanitizeText(original, true);

                if (IsStandaloneDynamicValue(original))
                {
                    TranslationCache[original] = original;
                    return original;
                }

                if (TranslationCache.TryGetValue(original, out string cached)) return cached;

                if (Translations.TryGetValue(original, out string translated))
                {
                    RememberTranslatedText(translated);
                    TranslationCache[original] = translated;
                    return translated;
                }

                if (TryTranslateTemplate(original, out string templatedTranslation))
                {
                    RememberTranslatedText(templatedTranslation);
                    TranslationCache[original] = templatedTranslation;
                    return templatedTranslation;
                }

                // Misses are cached as the text itself, which is why every reload must clear the
                // cache.
                TranslationCache[original] = original;
                return original;
            }
            catch
            {
                // On an exception the input is returned unchanged.
                return original;
            }
        }

        /// <summary>
        /// True when the text is known as a translation, or when it can be reversed to a unique
        /// original.
        /// </summary>
        public static bool IsTranslationOfOtherText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            text = SanitizeText(text, true);

            if (IsKnownTranslatedLookupText(text)) return true;
            // TryResolveOriginalFromTranslatedText 直接以反查表识别译文,
            // 覆盖所有"本进程还没看到这一行"的场景. 仅当这段文本
            // 确有对应原文时返回 true.
            return TryResolveOriginalFromTranslatedText(text, out _);
        }

        /// <summary>
        /// Checks the known and ambiguous translation sets in the same four forms that
        /// RememberTranslatedText stores.
        /// </summary>
        private static bool IsKnownTranslatedLookupText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            text = SanitizeText(text, true);

            if (KnownTranslatedTexts.Contains(text) || AmbiguousTranslatedTexts.Contains(text)) return true;

            string templatedText = NormalizeTemplateTokens(SanitizeText(NormalizeTextTemplate(text), true));
            if (KnownTranslatedTexts.Contains(templatedText) || AmbiguousTranslatedTexts.Contains(templatedText)) return true;

            string stripped = StripRichTextTags(text);
            if (stripped != text)
            {
                stripped = SanitizeText(stripped, true);
                if (KnownTranslatedTexts.Contains(stripped) || AmbiguousTranslatedTexts.Contains(stripped)) return true;

                string strippedTemplate = NormalizeTemplateTokens(SanitizeText(NormalizeTextTemplate(stripped), true));
                if (KnownTranslatedTexts.Contains(strippedTemplate) || AmbiguousTranslatedTexts.Contains(strippedTemplate)) return true;
            }

            return false;
        }

        /// <summary>
        /// Stores a translation in up to four forms. For example, "&lt;b&gt;Munition 12&lt;/b&gt;"
        /// stores itself, "&lt;b&gt;Munition {{A}}&lt;/b&gt;", "Munition 12" and "Munition {{A}}".
        /// </summary>
        private static void RememberTranslatedText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;

            text = SanitizeText(text, true);
            if (string.IsNullOrWhiteSpace(text)) return;

            KnownTranslatedTexts.Add(text);

            string templatedText = NormalizeTemplateTokens(SanitizeText(NormalizeTextTemplate(text), true));
            if (!string.IsNullOrWhiteSpace(templatedText)) KnownTranslatedTexts.Add(templatedText);

            string stripped = StripRichTextTags(text);
            if (stripped != text)
            {
                stripped = SanitizeText(stripped, true);
                if (!string.IsNullOrWhiteSpace(stripped)) KnownTranslatedTexts.Add(stripped);

                string strippedTemplate = NormalizeTemplateTokens(SanitizeText(NormalizeTextTemplate(stripped), true));
                if (!string.IsNullOrWhiteSpace(strippedTemplate)) KnownTranslatedTexts.Add(strippedTemplate);
            }
        }

        /// <summary>
        /// Adds one translated-to-original pair and keeps the reverse map unambiguous. For example,
        /// "Start =&gt; Beginnen" followed by "Begin =&gt; Beginnen" gives "Beginnen" two
        /// candidates, so its reverse entry is removed and it is marked ambiguous. The same pair
        /// added twice keeps one candidate.
        /// </summary>
        private static void RegisterReverseTranslation(string translated, string original)
        {
            if (string.IsNullOrWhiteSpace(translated) || string.IsNullOrWhiteSpace(original)) return;

            translated = SanitizeText(translated, true);
            original = SanitizeText(original, true);
            if (string.IsNullOrWhiteSpace(translated) || string.IsNullOrWhiteSpace(original)) return;

            RememberTranslatedText(translated);

            HashSet<string> candidates;
            if (!ReverseTranslationCandidates.TryGetValue(translated, out candidates))
            {
                candidates = new HashSet<string>();
                ReverseTranslationCandidates[translated] = candidates;
            }

            candidates.Add(original);
            if (candidates.Count == 1)
            {
                ReverseTranslations[translated] = original;
                AmbiguousTranslatedTexts.Remove(translated);
            }
            else
            {
                ReverseTranslations.Remove(translated);
                AmbiguousTranslatedTexts.Add(translated);
            }
        }

        /// <summary>
        /// Turns CRLF and CR line endings into LF and removes invisible characters, trimming on
        /// request. Null input gives null. Most keys pass through this, so texts differing only in
        /// these characters compare equal.
        /// </summary>
        public static string SanitizeText(string text, bool trim = false)
        {
            if (text == null) return null;

            text = text.Replace("\r\n", "\n").Replace("\r", "\n");
            text = InvisibleCharsRegex.Replace(text, "");

            if (trim) text = text.Trim();
            return text;
        }

        public static string StripRichTextTags(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return RichTextTagRegex.Replace(text, "");
        }

        /// <summary>
        /// The export key of a text with its tags removed. It is compared across a component's
        /// plain and tagged exports.
        /// </summary>
        private static string GetPlainExportKey(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";

            return EscapeTranslationFileValue(SanitizeText(NormalizeTextTemplate(StripRichTextTags(SanitizeText(text, true))), true));
        }

        /// <summary>
        /// Encodes a value for one line of a file: a newline becomes "\n", a backslash becomes
        /// "\\", and " =&gt; " becomes "\=&gt;". For example, "Hold A =&gt; jump" becomes "Hold
        /// A\=&gt;jump", which keeps the separator pattern out of ordinary values.
        /// </summary>
        private static string EscapeTranslationFileValue(string text)
        {
            if (text == null) return "";

            text = SanitizeText(text);
            System.Text.StringBuilder sb = new System.Text.StringBuilder(text.Length + 16);

            foreach (char c in text)
            {
                switch (c)
                {
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString().Replace(" => ", "\\=>");
        }

        /// <summary>
        /// Reverses EscapeTranslationFileValue. "\=&gt;" becomes " =&gt; " again, spaces included.
        /// Any other backslash pair keeps only the second character, so "\t" becomes "t"; a single
        /// trailing backslash is kept.
        /// </summary>
        private static string UnescapeTranslationFileValue(string text)
        {
            if (text == null) return null;

            System.Text.StringBuilder sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    sb.Append(c);
                    continue;
                }

                char next = text[i + 1];
                switch (next)
                {
                    case 'n':
                        sb.Append('\n');
                        i++;
                        break;
                    case 'r':
                        sb.Append('\r');
                        i++;
                        break;
                    case '\\':
                        sb.Append('\\');
                        i++;
                        break;
                    case '=':
                        if (i + 2 < text.Length && text[i + 2] == '>')
                        {
                            sb.Append(" => ");
                            i += 2;
                        }
                        else
                        {
                            sb.Append(next);
                            i++;
                        }
                        break;
                    default:
                        sb.Append(next);
                        i++;
                        break;
                }
            }

            return SanitizeText(sb.ToString());
        }

        /// <summary>
        /// Returns the index of the first " =&gt; ", or -1 if there is none. The original is the
        /// text before that index and the translation starts four characters later.
        /// </summary>
        private static int FindTranslationSeparator(string line)
        {
            if (string.IsNullOrEmpty(line)) return -1;

            for (int i = 0; i <= line.Length - 4; i++)
            {
                if (line[i] == ' ' && line[i + 1] == '=' && line[i + 2] == '>' && line[i + 3] == ' ')
                    return i;
            }

            return -1;
        }

        public static string NormalizeTextTemplate(string text)
        {
            return NormalizeTextTemplate(text, out _);
        }

        /// <summary>
        /// Tags are copied as they are, while each stretch of plain text between tags is templated
        /// on its own. Placeholder letters run across all stretches in order. For example,
        /// "&lt;b&gt;Wave 3&lt;/b&gt; of 10" gives "&lt;b&gt;Wave {{A}}&lt;/b&gt; of {{B}}" with
        /// values ["3", "10"]. A '&lt;' with no later '&gt;' copies the rest unchanged, so "HP &lt;
        /// 50" keeps its number.
        /// </summary>
        public static string NormalizeTextTemplate(string text, out List<string> values)
        {
            List<string> capturedValues = new List<string>();
            values = capturedValues;
            int placeholderIndex = 0;

            if (string.IsNullOrWhiteSpace(text)) return text;
            text = SanitizeText(text);

            System.Text.StringBuilder result = new System.Text.StringBuilder(text.Length);
            System.Text.StringBuilder plainTextBuffer = new System.Text.StringBuilder();

            void FlushPlainText()
            {
                if (plainTextBuffer.Length == 0) return;

                string normalizedSegment = NormalizePlainTextSegment(
                    plainTextBuffer.ToString(),
                    capturedValues,
                    ref placeholderIndex);
                result.Append(normalizedSegment);
                plainTextBuffer.Clear();
            }

            bool insideTag = false;
            foreach (char c in text)
            {
                if (c == '<')
                {
                    FlushPlainText();
                    insideTag = true;
                    result.Append(c);
                }
                else if (insideTag)
                {
                    result.Append(c);
                    if (c == '>') insideTag = false;
                }
                else
                {
                    plainTextBuffer.Append(c);
                }
            }

            FlushPlainText();
            return result.ToString();
        }

        /// <summary>
        /// Named rules are tried first. When one matches, the digits in that stretch are not
        /// templated separately; for example, "Player7 joined the server" gives "{{A}} joined the
        /// server" with value "Player7".
        /// </summary>
        private static string NormalizePlainTextSegment(string text, List<string> capturedValues, ref int placeholderIndex)
        {
            if (string.IsNullOrEmpty(text)) return text;

            if (TryApplyNamedTemplateRule(text, capturedValues, ref placeholderIndex, out string namedTemplate))
                return namedTemplate;

            return TemplatizeNumbers(text, capturedValues, ref placeholderIndex);
        }

        private static bool TryApplyNamedTemplateRule(
            string text,
            List<string> capturedValues,
            ref int placeholderIndex,
            out string template)
        {
            template = text;
            if (string.IsNullOrWhiteSpace(text)) return false;

            var joinedMatch = JoinedServerRegex.Match(text);
            if (joinedMatch.Success)
            {
                capturedValues.Add(joinedMatch.Groups["PLAYER"].Value);
                var placeholder = CreateTemplateToken(placeholderIndex);
                placeholderIndex++;
                // The match is rebuilt as fixed lowercase text without the final period, so "Bob
                // Joined the Server." and "Bob joined the server" give the same template.
                template = JoinedServerRegex.Replace(text, placeholder + " joined the server");
                return true;
            }

            var leftMatch = LeftServerRegex.Match(text);
            if (leftMatch.Success)
            {
                capturedValues.Add(leftMatch.Groups["PLAYER"].Value);
                var placeholder = CreateTemplateToken(placeholderIndex);
                placeholderIndex++;
                template = LeftServerRegex.Replace(text, placeholder + " left the server");
                return true;
            }

            var codeMatch = CodeStringRegex.Match(text);
            if (codeMatch.Success)
            {
                capturedValues.Add(codeMatch.Groups["STRING"].Value);
                var placeholder = CreateTemplateToken(placeholderIndex);
                placeholderIndex++;
                // The prefix is kept as it was written, so "code:" and "Code :" remain different
                // templates.
                template = codeMatch.Groups["PREFIX"].Value + placeholder;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A run starts at a digit, extends over digits, full-width digits and the characters '*'
        /// through ':' (which include "+,-./"), and ends at the last digit in that stretch. For
        /// example, "1,234.5" and "12:30" each become one token, "10." becomes "{{A}}.", and "-5"
        /// becomes "-{{A}}".
        /// </summary>
        private static string TemplatizeNumbers(string text, List<string> capturedValues, ref int placeholderIndex)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder(text.Length + 16);
            int i = 0;

            while (i < text.Length)
            {
                char currentChar = text[i];
                if (!IsTemplateNumber(currentChar))
                {
                    result.Append(currentChar);
                    i++;
                    continue;
                }

                int start = i;
                int end = i;
                for (int j = i; j < text.Length && IsTemplateNumberOrSeparator(text[j]); j++)
                {
                    if (IsTemplateNumber(text[j])) end = j;
                }

                string numberText = text.Substring(start, end - start + 1);
                capturedValues.Add(numberText);
                result.Append(CreateTemplateToken(placeholderIndex));
                placeholderIndex++;
                i = end + 1;
            }

            return result.ToString();
        }

        private static bool IsTemplateNumberOrSeparator(char c)
        {
            return ('*' <= c && c <= ':') || ('\uFF10' <= c && c <= '\uFF19');
        }

        private static bool IsTemplateNumber(char c)
        {
            return ('0' <= c && c <= '9') || ('\uFF10' <= c && c <= '\uFF19');
        }

        /// <summary>
        /// Index 0 gives "{{A}}", 1 gives "{{B}}", and so on.
        /// </summary>
        private static string CreateTemplateToken(int index)
        {
            return "{{" + ((char)('A' + index)).ToString() + "}}";
        }

        /// <summary>
        /// Fails when templating changes nothing, when the template is only placeholders, or when
        /// no translation exists for the template. Otherwise it fills the translated template with
        /// the values taken from this text.
        /// </summary>
        private static bool TryTranslateTemplate(string original, out string translated)
        {
            translated = original;

            string template = NormalizeTextTemplate(original, out List<string> values);
            if (template == original) return false;
            if (IsStandaloneTemplateValue(template)) return false;
            if (!Translations.TryGetValue(template, out string templateTranslation)) return false;

            translated = FillTemplatePlaceholders(templateTranslation, values);
            return true;
        }

        /// <summary>
        /// Recovers the original of a text shown in translation. It tries a direct reverse lookup,
        /// then the tag-stripped text, then the template form with the current values filled back
        /// in. For example, with "Munition {{A}}" mapped to "Ammo {{A}}", "Munition 9" resolves to
        /// "Ammo 9". An ambiguous form stops the search with false.
        /// </summary>
        public static bool TryResolveOriginalFromTranslatedText(string text, out string original)
        {
            original = text;
            if (string.IsNullOrWhiteSpace(text)) return false;

            text = SanitizeText(text, true);

            if (IsStandaloneDynamicValue(text)) return false;
            if (AmbiguousTranslatedTexts.Contains(text)) return false;

            if (ReverseTranslations.TryGetValue(text, out string directOriginal))
            {
                original = directOriginal;
                return true;
            }

            string stripped = StripRichTextTags(text);
            if (stripped != text)
            {
                stripped = SanitizeText(stripped, true);
                if (AmbiguousTranslatedTexts.Contains(stripped)) return false;

                if (ReverseTranslations.TryGetValue(stripped, out directOriginal))
                {
                    original = directOriginal;
                    return true;
                }
            }

            // The template lookup uses the tagged text first. Only when that text has nothing to
            // template does it fall back to the stripped text; the resolved original then carries
            // no tags.
            string template = NormalizeTextTemplate(text, out List<string> values);
            if (template == text)
            {
                if (stripped == text) return false;

                template = NormalizeTextTemplate(stripped, out values);
                if (template == stripped) return false;
            }

            string neutralTemplate = NormalizeTemplateTokens(template);
            if (AmbiguousTranslatedTexts.Contains(neutralTemplate)) return false;

            if (!ReverseTranslations.TryGetValue(neutralTemplate, out string templateOriginal)) return false;

            original = FillTemplatePlaceholders(templateOriginal, values);
            return true;
        }

        /// <summary>
        /// Uppercases placeholder letters so that "{{a}}" and "{{A}}" give the same key.
        /// </summary>
        private static string NormalizeTemplateTokens(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return TemplateTokenRegex.Replace(text, match => match.Value.ToUpperInvariant());
        }

        /// <summary>
        /// True only when the template holds at least one placeholder and nothing else but
        /// whitespace. "{{A}} {{B}}" gives true; "{{A}} HP" gives false.
        /// </summary>
        private static bool IsStandaloneTemplateValue(string template)
        {
            if (string.IsNullOrWhiteSpace(template)) return false;

            string neutral = NormalizeTemplateTokens(SanitizeText(template, true));
            return TemplateTokenRegex.IsMatch(neutral) && !ContainsUntemplatedCharacters(neutral);
        }

        /// <summary>
        /// Skips over each "{{...}}" pair and reports whether any character outside them is not
        /// whitespace.
        /// </summary>
        private static bool ContainsUntemplatedCharacters(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;

            bool insideToken = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (insideToken)
                {
                    if (c == '}' && i + 1 < text.Length && text[i + 1] == '}')
                    {
                        i++;
                        insideToken = false;
                    }
                    continue;
                }

                if (c == '{' && i + 1 < text.Length && text[i + 1] == '{')
                {
                    i++;
                    insideToken = true;
                    continue;
                }

                if (!char.IsWhiteSpace(c)) return true;
            }

            return false;
        }

        /// <summary>
        /// True for text made only of numbers or named values. "42" and "3 / 10" are standalone;
        /// "Level 42" is not. A literal "{{A}}" gives false, because templating leaves it
        /// unchanged.
        /// </summary>
        public static bool IsStandaloneDynamicValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            string sanitized = SanitizeText(text, true);
            string template = NormalizeTextTemplate(sanitized);
            return template != sanitized && IsStandaloneTemplateValue(template);
        }

        /// <summary>
        /// True only when both texts template to the same key containing at least one placeholder.
        /// "Ammo 12" and "Ammo 9" match; "Start" and "Start" do not, because they have no
        /// placeholder.
        /// </summary>
        private static bool HasSameTemplateShape(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;

            string firstTemplate = NormalizeTemplateTokens(SanitizeText(NormalizeTextTemplate(first), true));
            string secondTemplate = NormalizeTemplateTokens(SanitizeText(NormalizeTextTemplate(second), true));
            return !string.IsNullOrWhiteSpace(firstTemplate) && firstTemplate == secondTemplate && TemplateTokenRegex.IsMatch(firstTemplate);
        }

        /// <summary>
        /// Chooses between the saved original and the current text. The current text wins when the
        /// two share a numbered shape, so values updated by the game carry into the translation;
        /// otherwise the saved original is kept.
        /// </summary>
        private static string GetCurrentDynamicOriginal(string savedOriginal, string currentText)
        {
            if (string.IsNullOrWhiteSpace(savedOriginal)) return currentText;
            if (string.IsNullOrWhiteSpace(currentText)) return savedOriginal;

            savedOriginal = SanitizeText(savedOriginal, true);
            currentText = SanitizeText(currentText, true);

            if (HasSameTemplateShape(savedOriginal, currentText)) return currentText;

            return savedOriginal;
        }

        /// <summary>
        /// Replaces each token with the value at its letter's index. A token past the end of the
        /// list is left as it is. For example, "{{B}} of {{A}}" with ["3", "10"] gives "10 of 3".
        /// </summary>
        private static string FillTemplatePlaceholders(string template, List<string> values)
        {
            if (string.IsNullOrEmpty(template) || values == null || values.Count == 0) return template;

            return TemplateTokenRegex.Replace(template, match =>
            {
                int valueIndex = GetTemplateTokenIndex(match.Value);
                if (valueIndex < 0) return match.Value;
                if (valueIndex >= values.Count) return match.Value;
                return values[valueIndex];
            });
        }

        /// <summary>
        /// "{{C}}" gives 2; text that is not a token gives -1.
        /// </summary>
        private static int GetTemplateTokenIndex(string token)
        {
            Match match = TemplateTokenRegex.Match(token);
            if (!match.Success) return -1;

            string argument = match.Groups["ARG"].Value;
            if (string.IsNullOrEmpty(argument)) return -1;

            return char.ToUpperInvariant(argument[0]) - 'A';
        }

        /// <summary>
        /// Creates any missing export file under Global. Files that already exist are never
        /// touched. A new Ignore.txt gets a short comment header; the others are created empty.
        /// </summary>
        public static void CreateDefaultFiles()
        {
            EnsureModFileStructure();
            string globalFolder = Path.Combine(TranslationFolder, "Global");
            Directory.CreateDirectory(globalFolder);

            string[] defaultFiles = new string[]
            {
                Path.Combine(globalFolder, "UI.txt"),
                Path.Combine(globalFolder, "Common.txt"),
                Path.Combine(globalFolder, "Notification.txt"),
                Path.Combine(globalFolder, "ClipboardProxy.txt"),
                Path.Combine(globalFolder, "LongText.txt"),
                Path.Combine(globalFolder, "Dynamic.txt"),
                Path.Combine(globalFolder, "Scenes.txt"),
                Path.Combine(globalFolder, "Ignore.txt")
            };

            foreach (string file in defaultFiles)
            {
                if (!File.Exists(file))
                {
                    if (IsIgnoreFile(file))
                    {
                        File.WriteAllText(file, "# One ignored text per line. Ignored texts will not be exported." + Environment.NewLine +
                            "# Lines starting with # are comments. Use \\n for line breaks." + Environment.NewLine, System.Text.Encoding.UTF8);
                    }
                    else
                    {
                        File.WriteAllText(file, "", System.Text.Encoding.UTF8);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds every translation index from disk. Ignore rules are loaded first. Files are
        /// read in path order ignoring case, so when two files translate the same original
        /// differently, the earlier path wins and the later one is logged as a conflict.
        /// </summary>
        public static void LoadTranslations()
        {
            try
            {
                EnsureModFileStructure();
                Translations.Clear();
                ReverseTranslations.Clear();
                ReverseTranslationCandidates.Clear();
                AmbiguousTranslatedTexts.Clear();
                KnownTranslatedTexts.Clear();
                IgnoredTexts.Clear();
                LastSetTextInputs.Clear();
                LastSetTextOutputs.Clear();
                LoadIgnoreRules();

                HashSet<string> exportedKeys = new HashSet<string>();
                string[] files = Directory.GetFiles(TranslationFolder, "*.txt", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);

                int count = 0;
                int conflicts = 0;
                Dictionary<string, string> sourceFiles = new Dictionary<string, string>();

                foreach (string file in files)
                {
                    if (IsIgnoreFile(file)) continue;

                    string[] lines = File.ReadAllLines(file);
                    foreach (string rawLine in lines)
                    {
                        if (string.IsNullOrWhiteSpace(rawLine)) continue;

                        string line = SanitizeText(rawLine);
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        // A line is a comment when its first non-whitespace character is '#'.
                        if (line.TrimStart().StartsWith("#")) continue;

                        int separatorIndex = FindTranslationSeparator(line);
                        if (separatorIndex < 0) continue;

                        // Both sides are decoded, and the translation starts four characters after
                        // the separator index.
                        string original = UnescapeTranslationFileValue(line.Substring(0, separatorIndex));
                        string translated = UnescapeTranslationFileValue(line.Substring(separatorIndex + 4));

                        original = SanitizeText(original, true);
                        translated = SanitizeText(translated, true);

                        // Every parsed line, translated or not, marks its original as exported, so
                        // untranslated entries already in a file are not appended again.
                        string escapedOriginalKey = EscapeTranslationFileValue(original);
                        if (!exportedKeys.Contains(escapedOriginalKey)) exportedKeys.Add(escapedOriginalKey);

                        // "X => X" lines give no translation and no reverse entry.
                        if (original == translated) continue;

                        if (!Translations.ContainsKey(original))
                        {
                            Translations.Add(original, translated);
                            sourceFiles[original] = file;
                            count++;
                        }
                        else if (Translations[original] != translated)
                        {
                            conflicts++;
                            string oldFile;
                            string oldFileName = sourceFiles.TryGetValue(original, out oldFile) ? oldFile : "unknown file";
                            MelonLogger.Warning("Translation conflict detected for original text:" + Environment.NewLine +
                                original + Environment.NewLine +
                                "Using: " + Translations[original] + Environment.NewLine +
                                "From: " + oldFileName + Environment.NewLine +
                                "Ignored: " + translated + Environment.NewLine +
                                "From: " + file);
                        }

                        // The reverse entry is registered for every line with differing sides,
                        // including a line that lost a conflict above, so its translation also
                        // counts as a known translation.
                        RegisterReverseTranslation(translated, original);

                        string templatedTranslation = NormalizeTemplateTokens(SanitizeText(NormalizeTextTemplate(translated), true));
                        string templateKey = NormalizeTemplateTokens(SanitizeText(NormalizeTextTemplate(original), true));
                        RememberTranslatedText(translated);
                        RememberTranslatedText(templatedTranslation);
                        // The template form of the original becomes its own translation key, so
                        // later texts with different numbers match it and fill in their own numbers.
                        // The first file to supply a template key keeps it.
                        if (!string.IsNullOrWhiteSpace(templateKey) && !Translations.ContainsKey(templateKey))
                        {
                            // For text without numbers the template key equals the original added
                            // above, so nothing new is added.
                            Translations.Add(templateKey, templatedTranslation);
                            sourceFiles[templateKey] = file;
                        }
                        else
                        {
                            string existingTemplateTranslation;
                            if (!string.IsNullOrWhiteSpace(templateKey) &&
                                Translations.TryGetValue(templateKey, out existingTemplateTranslation) &&
                                existingTemplateTranslation != translated)
                            {
                                conflicts++;
                                string oldTemplateFile;
                                string oldTemplateFileName = sourceFiles.TryGetValue(templateKey, out oldTemplateFile) ? oldTemplateFile : "unknown file";
                                MelonLogger.Warning("Translation conflict detected for normalized text:" + Environment.NewLine +
                                    templateKey + Environment.NewLine +
                                    "Using: " + existingTemplateTranslation + Environment.NewLine +
                                    "From: " + oldTemplateFileName + Environment.NewLine +
                                    "Ignored: " + translated + Environment.NewLine +
                                    "From: " + file);
                            }
                        }

                        // The templated translation maps back to the template key, which lets
                        // numbered translations be reversed.
                        if (templatedTranslation != translated && !string.IsNullOrWhiteSpace(templatedTranslation))
                            RegisterReverseTranslation(templatedTranslation, templateKey);
                    }
                }

                // The set of exported keys is replaced wholesale, so keys that were only queued
                // before this reload and not yet written are dropped from it.
                ExportedTexts = exportedKeys;
                MelonLogger.Msg($"Loaded {count} translations from {files.Length} files. " +
                    $"Already exported: {ExportedTexts.Count} unique texts. Conflicts: {conflicts}.");
            }
            catch (Exception e)
            {
                MelonLogger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Files named Ignore.txt, in any folder and any case, are skipped as translation files.
        /// LoadIgnoreRules reads only the one in Global.
        /// </summary>
        private static bool IsIgnoreFile(string file)
        {
            return string.Equals(Path.GetFileName(file), "Ignore.txt", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads Global/Ignore.txt, one text per line with the same escapes as the translation
        /// files. Blank lines and lines starting with '#' after trimming are skipped.
        /// </summary>
        private static void LoadIgnoreRules()
        {
            try
            {
                string ignoreFile = Path.Combine(TranslationFolder, "Global", "Ignore.txt");
                if (!File.Exists(ignoreFile)) return;

                string[] lines = File.ReadAllLines(ignoreFile);
                foreach (string rawLine in lines)
                {
                    if (string.IsNullOrWhiteSpace(rawLine)) continue;

                    string line = SanitizeText(rawLine, true);
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;

                    RegisterIgnoredText(UnescapeTranslationFileValue(line));
                }

                MelonLogger.Msg($"Loaded {IgnoredTexts.Count} ignore text keys.");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Failed to load ignore rules: " + ex.Message);
            }
        }

        /// <summary>
        /// Stores the text in the same four forms that IsIgnoredText checks.
        /// </summary>
        private static void RegisterIgnoredText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;

            text = SanitizeText(text, true);
            if (string.IsNullOrWhiteSpace(text)) return;

            IgnoredTexts.Add(text);

            string templatedText = NormalizeTemplateTokens(SanitizeText(NormalizeTextTemplate(text), true));
            if (!string.IsNullOrWhiteSpace(templatedText)) IgnoredTexts.Add(templatedText);

            string stripped = StripRichTextTags(text);
            if (stripped != text)
            {
                stripped = SanitizeText(stripped, true);
                if (!string.IsNullOrWhiteSpace(stripped)) IgnoredTexts.Add(stripped);

                string strippedTemplate = NormalizeTemplateTokens(SanitizeText(NormalizeTextTemplate(stripped), true));
                if (!string.IsNullOrWhiteSpace(strippedTemplate)) IgnoredTexts.Add(strippedTemplate);
            }
        }

        /// <summary>
        /// Builds the root page with the reload, update-check and Read-Only entries, plus the font
        /// submenu.
        /// </summary>
        private void SetupBoneMenu()
        {
            try
            {
                _page = Page.Root.CreatePage("Lab Localizer", Color.white, 0, true);

                // Runs through a coroutine, so the reload and scan start on the next frame and not
                // inside the menu callback.
                _page.CreateFunction("Load Translations", Color.white, () =>
                {
                    MelonCoroutines.Start(ExecuteScanOnMainThread());
                });

                _page.CreateFunction("检查更新", Color.white, StartManualLocalizationUpdateCheck);

                // On Android no toggle is created, because Read-Only cannot be turned off there.
                if (!ForceReadOnlyMode)
                    _page.CreateBool("Read-Only", Color.white, ReadOnlyMode, SetReadOnlyMode);

                _fontPage = _page.CreatePage("Font Settings", Color.white, 0, true);
                RefreshFontMenu();

                MelonLogger.Msg("BoneMenu setup complete");
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to setup BoneMenu: " + ex.Message);
            }
        }

        /// <summary>
        /// Empties the font submenu and rebuilds it from the current bundle and file lists. The
        /// submenu's first entry calls this method again to refresh the list.
        /// </summary>
        private static void RefreshFontMenu()
        {
            try
            {
                if (_fontPage == null) return;

                _fontPage.RemoveAll();
                _fontPage.CreateFunction("Refresh Font List", Color.white, RefreshFontMenu);

                // Refreshing the menu loads the bundle files added since the last scan, so they show
                // up without a restart. Bundles already loaded are kept, not loaded again.
                ScanNewFontBundles();
                List<BundleFontEntry> bundleFonts = GetAvailableBundleFonts();
                List<string> fonts = GetAvailableFontFiles();

                BuildPcFontMenu(bundleFonts, fonts);
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to rebuild font menu: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists bundle fonts prefixed "AB:" and font files prefixed "File:". The entry matching
        /// the saved setting, compared ignoring case, is marked "(Current)".
        /// </summary>
        private static void BuildPcFontMenu(List<BundleFontEntry> bundleFonts, List<string> fonts)
        {
            if (bundleFonts.Count == 0 && fonts.Count == 0)
            {
                _fontPage.CreateFunction("No fonts found", Color.gray, () => { });
                return;
            }

            string currentFontSetting = NormalizeFontSettingValue(LastUsedFontPath);

            foreach (BundleFontEntry bundleFont in bundleFonts)
            {
                if (bundleFont == null || bundleFont.FontAsset == null) continue;

                // Each item keeps its own copy of the setting string for its callback.
                string capturedSetting = bundleFont.SettingValue;
                string displayName = "AB: " + bundleFont.DisplayName;
                if (string.Equals(capturedSetting, currentFontSetting, StringComparison.OrdinalIgnoreCase))
                    displayName += " (Current)";

                _fontPage.CreateFunction(displayName, Color.white, () =>
                {
                    SelectBundleFont(capturedSetting);
                });
            }

            foreach (string font in fonts)
            {
                string fileName = Path.GetFileName(font);
                string displayName = "File: " + fileName;

                if (string.Equals(fileName, currentFontSetting, StringComparison.OrdinalIgnoreCase))
                    displayName += " (Current)";

                _fontPage.CreateFunction(displayName, Color.white, () =>
                {
                    SelectPcFont(font);
                });
            }
        }

        /// <summary>
        /// Manual reload. Unlike a file-triggered reload it has no cooldown and no pending-reload
        /// guard, and it clears the translation cache after LoadTranslations so the scan sees the
        /// new entries.
        /// </summary>
        private IEnumerator ExecuteScanOnMainThread()
        {
            yield return null;

            LoadTranslations();
            TranslationCache.Clear();
            ForceScanAllTexts();

            MelonLogger.Msg("Translations manually loaded and applied.");
        }
    }
}

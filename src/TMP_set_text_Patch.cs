/*
 * A Harmony prefix on the TMP_Text text setter rewrites the incoming string before TMP stores it.
 * Per-object caches of the last input and output, keyed by instance ID, let repeated or
 * re-assigned strings skip translation. Otherwise the original is recorded, exported unless
 * read-only, translated and cached. Exceptions are swallowed so the setter still runs.
 */
using Il2CppTMPro;
using HarmonyLib;

namespace LabLocalizer
{
    /// <summary>
    /// Patch: TMP_Text.set_text - Runs every time game sets ANY text.
    /// Catches text BEFORE TMP renders it, translates instead.
    /// </summary>
    [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.text), MethodType.Setter)]
    public class TMP_set_text_Patch
    {
        public static void Prefix(TMP_Text __instance, ref string value)
        {
            try
            {
                if (__instance == null)
                    return;
                int id = __instance.GetInstanceID();
                string input = value;

                // When the same input arrives again for this object, the cached output is reused
                // without calling Translate; if "Start" last became "Inicio", setting "Start"
                // again yields "Inicio".
                if (Core.LastSetTextInputs.TryGetValue(id, out string? lastInput) &&
                    Core.LastSetTextOutputs.TryGetValue(id, out string? lastOutput) &&
                    input == lastInput)
                {
                    value = lastOutput;
                    Core.ApplyFont(__instance);
                    Core.TranslatedObjectIDs.Add(id);
                    return;
                }
                // An input equal to the last output is already this object's translation, so it is
                // kept as is rather than translated a second time.
                if (Core.LastSetTextOutputs.TryGetValue(id, out lastOutput) &&
                    input == lastOutput)
                {
                    Core.ApplyFont(__instance);
                    Core.TranslatedObjectIDs.Add(id);
                    return;
                }
                // A standalone dynamic value passes through unchanged but is cached with output
                // equal to input, and the object is not marked as translated.
                if (Core.IsStandaloneDynamicValue(value))
                {
                    Core.ApplyFont(__instance);
                    Core.LastSetTextInputs[id] = input;
                    Core.LastSetTextOutputs[id] = value;
                    return;
                }
                // Text that reverse-maps to an original is already translated, so it is neither
                // saved as an original nor exported.
                bool isReverseLookupAlreadyTranslated = !string.IsNullOrWhiteSpace(value) &&
                    Core.TryResolveOriginalFromTranslatedText(value!.Trim(), out _);

                // Save original
                if (!string.IsNullOrWhiteSpace(value) && !isReverseLookupAlreadyTranslated)
                {
                    Core.OriginalTexts[id] = value;
                }

                // Export if not already translated and not in read-only mode
                if (!string.IsNullOrWhiteSpace(value) && 
                    !isReverseLookupAlreadyTranslated &&
                    !Core.ReadOnlyMode)
                {
                    Core.ExportText(__instance, value);
                }

                string translated = Core.Translate(value);
                value = translated;
                // Caching after translation lets the next identical input hit the first branch.
                Core.LastSetTextInputs[id] = input;
                Core.LastSetTextOutputs[id] = translated;
                Core.ApplyFont(__instance);
                Core.TranslatedObjectIDs.Add(id);
            }
            catch {}
        }
    }
}

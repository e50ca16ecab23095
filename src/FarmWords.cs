/*
 * Builds UI text keys from English phrases and localizes biome tokens, falling back to the given
 * text.
 */
using System.Text.RegularExpressions;

namespace CyriBex.Farming
{
    internal static class FarmWords
    {
        internal static string Get(string english)
        {
            // "Debris removal" becomes the key "mwfarm_ui_debris_removal", with the English text
            // passed along as the fallback.
            return UI.Kit.Word("mwfarm_ui_" + Regex.Replace(english.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_'), english);
        }

        internal static string Biome(string name)
        {
            string token = "$biome_" + name.ToLowerInvariant();

            return Localization.instance != null ? Localization.instance.Localize(token) : name;
        }
    }
}

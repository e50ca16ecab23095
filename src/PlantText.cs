using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming {
    /// <summary>
    /// The name and the description a wild plant is shown by. They come from two hidden settings and
    /// are written into the translation table as words of their own.
    /// </summary>
    public static class PlantText {
        private static Setting<string> _names;
        private static Setting<string> _descriptions;

        /// <summary>
        /// True from Init until Undo. The override lists are consulted only while it holds.
        /// </summary>
        public static bool On => _names != null;

        // The names already warned about, so each is warned about once.
        private static readonly HashSet<string> Warned = new HashSet<string>();

        // What a word held before this wrote one, and what this wrote, so it can be put back.
        private static readonly Dictionary<string, string> Previous = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> Written = new Dictionary<string, string>(StringComparer.Ordinal);

        // The tokens this made known to the local player, so they are forgotten again on the way out.
        private static readonly HashSet<string> AddedKnown = new HashSet<string>(StringComparer.Ordinal);

        // The same reflection the translations are written through, and what holds what is known.
        private static readonly MethodInfo AddWord = AccessTools.Method(typeof(Localization), "AddWord");
        private static readonly FieldInfo Translations = AccessTools.Field(typeof(Localization), "m_translations");
        private static readonly FieldInfo Cache = AccessTools.Field(typeof(Localization), "m_cache");
        private static readonly FieldInfo KnownRecipes = AccessTools.Field(typeof(Player), "m_knownRecipes");
        private static readonly FieldInfo KnownMaterial = AccessTools.Field(typeof(Player), "m_knownMaterial");

        /// <summary>The setting itself, so the page shows how it stands as the others do.</summary>
        internal static Setting<string> NameList => _names;

        internal static Setting<string> DescriptionList => _descriptions;

        public static void Init(SettingsPage page) {
            _names = page.Text("plant_names", "Plant display names", "", default(SettingPolicy), true);
            _descriptions = page.Text("plant_descriptions", "Plant display descriptions", "", default(SettingPolicy), true);
            // Kept off the page
            page.Hide(_names);
            page.Hide(_descriptions);

            // A change to either list rewrites every plant's words.
            _names.Changed += ApplyAll;
            _descriptions.Changed += ApplyAll;

            _harmony = new Harmony("miteren.cyribex.farming.plant_text");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "farming plant text");
            // The words sit in the table of the language in use, so a change of language writes
            // them again.
            Localization.OnLanguageChange += ApplyAll;
            LedgerTrack.Subscription("farming plant text language", () => Localization.OnLanguageChange -= ApplyAll);

            Ledger.Add("farming plant text", Undo);

            // The words are written now, so that whatever reads the translation table first has the
            // overrides already in it
            ApplyAll();
        }

        private static Harmony _harmony;

        // What the lists name, keyed by the plant, as last parsed.
        private static Dictionary<string, string> _nameOverrides;
        private static Dictionary<string, string> _descOverrides;

        private static void Undo() {
            if (_names != null) _names.Changed -= ApplyAll;
            if (_descriptions != null) _descriptions.Changed -= ApplyAll;
            _names = null;
            _descriptions = null;
            // RestorePieces runs after both settings are cleared, so On is false and every piece
            // gets the item's own name and an empty description back. Run before, it would dress
            // them with the overrides again.
            RestorePieces();

            // Only the words this wrote are put back, because a word the game has and this never touched
            // must not be removed on the way out
            foreach (string word in new List<string>(Written.Keys)) Withdraw(word);
            Previous.Clear();
            Written.Clear();
            // What this made known is forgotten again
            Forget(AddedKnown);
            AddedKnown.Clear();
            Warned.Clear();
            _nameOverrides = null;
            _descOverrides = null;
            _harmony = null;
        }

        /// <summary>
        /// Gives a piece the name and the description a wild plant is shown by, or the item's own name
        /// and an empty description when there is no override.
        /// </summary>
        internal static void Dress(Piece piece, string pickable, ItemDrop drop) {
            if (piece == null || string.IsNullOrEmpty(pickable)) return;
            ItemDrop.ItemData.SharedData shared = drop == null || drop.m_itemData == null ? null : drop.m_itemData.m_shared;
            if (shared == null) return;

            List<string> problems = new List<string>();
            string overridden;
            // Only whether the plant is listed matters here; the text itself goes in through
            // ApplyWords.
            bool overriding = On && _nameOverrides != null && _nameOverrides.TryGetValue(pickable, out overridden);
            // A $ token is what makes the name change with the language
            string name = PlantTextRules.PieceToken(pickable, overriding, problems);
            // No token means the piece keeps the item's own name.
            piece.m_name = name ?? shared.m_name;

            // A description token is given only when the description list names the plant, else
            // the description is emptied.
            string desc = On && _descOverrides != null && _descOverrides.TryGetValue(pickable, out overridden)
                ? PlantTextRules.Token(PlantTextRules.DescPrefix, pickable, problems)
                : null;
            piece.m_description = desc ?? "";
            // Each bad name is warned about once, however often the pieces are dressed.
            foreach (string problem in problems) Warn(problem, "cannot name '" + problem + "'");
        }

        /// <summary>
        /// Reads the settings and writes the plant words, so everything that reads the translation
        /// table next sees what the lists say and not what the game says.
        /// </summary>
        internal static void ApplyAll() {
            // Nothing is written before the scene exists; the spawn patch and a change of language
            // call this again later.
            if (ZNetScene.instance == null) return;

            // The lists are parsed first so the pieces and words below follow the settings as they
            // stand now.
            Parse();

            // The growth words are written in the language in use
            foreach (KeyValuePair<string, string> source in GrowthRules.Words) Register(source.Key, Lang.Derived(source.Key, source.Value));

            Player player = Player.m_localPlayer;
            // Every plant in the table and, while on, every plant either list names. Ordinal
            // sorting keeps the order the same from run to run.
            SortedSet<string> names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (WildPlantSpec spec in WildPlantTable.All) names.Add(spec.Pickable);
            if (On) {
                foreach (KeyValuePair<string, string> entry in _nameOverrides) names.Add(entry.Key);
                foreach (KeyValuePair<string, string> entry in _descOverrides) names.Add(entry.Key);
            }

            foreach (string name in names) {
                WildPlantSpec spec = WildPlantTable.Find(name);
                if (spec == null) {
                    // A listed name with no plant in the table is skipped and warned about once.
                    Warn(name, "no plant " + name);
                    continue;
                }

                Piece piece = WildPlants.PieceFor(name);
                ItemDrop drop = DropOf(spec);
                if (piece != null) Dress(piece, name, drop);
                // The words are written even when the plant has no piece.
                ApplyWords(spec.Pickable);
                // Knowing the token needs the item's name, so a plant without a drop is left as it
                // was.
                if (piece != null && drop != null) Known(piece, drop.m_itemData.m_shared.m_name, player);
            }

            WildPlants.Refresh();
        }

        private static void ApplyWords(string pickable) {
            string overridden = null;
            bool overriding = On && _nameOverrides != null && _nameOverrides.TryGetValue(pickable, out overridden);
            // With no override and no built-in name the word is withdrawn, which puts back
            // whatever the table held before this wrote it.
            string value = PlantTextRules.PieceWord(pickable, overriding, overridden);
            if (value != null) Register(PlantTextRules.NamePrefix + pickable, value);
            else Withdraw(PlantTextRules.NamePrefix + pickable);

            // The description word exists only while the list names the plant.
            if (On && _descOverrides.TryGetValue(pickable, out overridden)) Register(PlantTextRules.DescPrefix + pickable, overridden);
            else Withdraw(PlantTextRules.DescPrefix + pickable);
        }

        /// <summary>
        /// Dresses every wild plant's piece again with the lists as they stand now.
        /// </summary>
        private static void RestorePieces() {
            foreach (WildPlantSpec spec in WildPlantTable.All) {
                Piece piece = WildPlants.PieceFor(spec.Pickable);
                if (piece != null) Dress(piece, spec.Pickable, DropOf(spec));
            }
        }

        private static void Known(Piece piece, string item, Player player) {
            if (player == null || KnownRecipes == null) return;
            HashSet<string> known = KnownRecipes.GetValue(player) as HashSet<string>;
            if (known == null) return;

            HashSet<string> resources = KnownMaterial == null ? null : KnownMaterial.GetValue(player) as HashSet<string>;
            // The token is built from the piece's object name, so it matches only when Dress named
            // the piece from that same name.
            string token = "$" + PlantTextRules.NamePrefix + piece.name;
            if (piece.m_name == token) {
                // A plant named by its own token is known once its item is known
                if (WildPickableRules.KeepToken(true, resources != null && resources.Contains(item))) {
                    known.Add(token);
                    // Recorded so that Undo forgets only the tokens this added.
                    AddedKnown.Add(token);
                } else if (known.Remove(token)) { AddedKnown.Remove(token); }
            } else if (known.Remove(token)) { AddedKnown.Remove(token); }
        }

        private static void Forget(IEnumerable<string> tokens) {
            Player player = Player.m_localPlayer;
            if (player == null || KnownRecipes == null) return;
            HashSet<string> known = KnownRecipes.GetValue(player) as HashSet<string>;
            if (known == null) return;
            foreach (string token in tokens) known.Remove(token);
        }

        private static ItemDrop DropOf(WildPlantSpec spec) {
            if (spec == null || ObjectDB.instance == null) return null;
            GameObject resource = ObjectDB.instance.GetItemPrefab(spec.Item);
            return resource == null ? null : resource.GetComponent<ItemDrop>();
        }

        private static void Parse() {
            List<string> problems = new List<string>();
            _nameOverrides = PlantTextRules.Words(_names == null ? null : _names.Value, problems);
            _descOverrides = PlantTextRules.Words(_descriptions == null ? null : _descriptions.Value, problems);
            foreach (string problem in problems) Warn(problem, "skipped '" + problem + "'");
        }

        /// <summary>
        /// Sets a word in the live translation table, remembering what was there before.
        /// </summary>
        private static void Register(string word, string text) {
            Localization loc = Localization.instance;
            if (loc == null || AddWord == null || Translations == null) return;

            // Only the first value is kept as the one before, so a later write never records this
            // text as the game's own.
            if (!Previous.ContainsKey(word)) {
                Dictionary<string, string> table = Translations.GetValue(loc) as Dictionary<string, string>;
                // Null marks a word the table did not have, which Withdraw then removes rather
                // than restores.
                Previous[word] = table != null && table.TryGetValue(word, out string before) ? before : null;
            }

            try { AddWord.Invoke(loc, new object[] { word, text }); }
            catch (Exception) { return; }
            Written[word] = text;
            // The cache is emptied so the next lookup finds the new text and not an old one.
            ClearCache(loc);
        }

        private static void Withdraw(string word) {
            // Words this never wrote or looked at are left alone.
            if (!Written.ContainsKey(word) && !Previous.ContainsKey(word)) return;
            Localization loc = Localization.instance;
            if (loc == null || Translations == null) return;
            Dictionary<string, string> table = Translations.GetValue(loc) as Dictionary<string, string>;
            if (table == null) return;
            // A word the table had before gets that text back; one it did not have is removed.
            if (Previous.TryGetValue(word, out string before) && before != null) table[word] = before; else table.Remove(word);
            Written.Remove(word);
            ClearCache(loc);
        }

        private static void ClearCache(Localization loc) {
            // The cache is emptied through reflection, looked up on its own type
            if (Cache == null) return;
            object cache = Cache.GetValue(loc);
            if (cache == null) return;
            // EvictAll is looked up on the cache's runtime type each time, and a failure is
            // swallowed.
            try { AccessTools.Method(cache.GetType(), "EvictAll")?.Invoke(cache, null); }
            catch (Exception) { /* A cold cache only costs a translation search */ }
        }

        /// <summary>What the lists hold, one line at a time, for the diagnostic page.</summary>
        public static List<string> Report() {
            List<string> lines = new List<string>();
            if (_names == null) {
                lines.Add("text not present");
                return lines;
            }

            // Parsing here makes the report follow the settings as they stand, and it may warn
            // about skipped parts.
            Parse();
            lines.Add("text " + (On ? "on" : "off") + " language=" + (Localization.instance == null ? "none" : Localization.instance.GetSelectedLanguage())
                      + " names=" + _nameOverrides.Count + " descriptions=" + _descOverrides.Count);

            // Every plant either list names, once
            SortedSet<string> names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> entry in _nameOverrides) names.Add(entry.Key);
            foreach (KeyValuePair<string, string> entry in _descOverrides) names.Add(entry.Key);
            foreach (string name in names) {
                string word;
                Piece piece = WildPlants.PieceFor(name);
                lines.Add(name
                          + " name=" + (_nameOverrides.TryGetValue(name, out word) ? word : "-")
                          + " desc=" + (_descOverrides.TryGetValue(name, out word) ? word : "-")
                          + (piece == null ? "" : " piece=" + piece.m_name));
            }

            return lines;
        }

        private static void Warn(string name, string message) {
            // Warned is keyed by name alone, so a name warned about for one reason is not warned
            // about again for another.
            if (!Warned.Add(name)) return;
            MwLog.Warn("farming: " + message);
        }

        /// <summary>
        /// Writes the words again once the local player has spawned.
        /// </summary>
        private static class Patches {
            [HarmonyPatch(typeof(Player), "OnSpawned")]
            [HarmonyPostfix]
            private static void Spawned(Player __instance) {
                // Only the local player's spawn rewrites the words, since the known tokens belong
                // to that player.
                if (__instance == Player.m_localPlayer) SafeRegister.Run("PlantText.Spawned", ApplyAll);
            }
        }
    }

    /// <summary>
    /// The reading of a text list for names and descriptions, and the tokens they are written under.
    /// </summary>
    public static class PlantTextRules {
        public const string NamePrefix = "mwfarm_name_";
        public const string DescPrefix = "mwfarm_desc_";

        /// <summary>
        /// Reads a text list into what it names, skipping and reporting what it cannot.
        /// </summary>
        public static Dictionary<string, string> Words(string text, List<string> problems) {
            Dictionary<string, string> overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in PlantTuningRules.Parts(text)) {
                string key;
                string value;
                // A bare name, or a name with nothing after the equals sign, is skipped and
                // reported.
                if (!PlantTuningRules.Pair(part, out key, out value) || value.Length == 0) {
                    PlantTuningRules.Problem(problems, part);
                    continue;
                }

                // Keys compare without case, and a later part with the same name overwrites an
                // earlier one.
                overrides[key] = value;
            }

            return overrides;
        }

        /// <summary>
        /// The token a word is written under, or null when the prefab is empty or holds anything but
        /// letters, digits and underscores.
        /// </summary>
        public static string Token(string prefix, string prefab, List<string> problems) {
            if (string.IsNullOrEmpty(prefab)) {
                // A null problem list is allowed here.
                problems?.Add(prefab ?? "");
                return null;
            }

            for (int i = 0; i < prefab.Length; i++) {
                char c = prefab[i];
                // char.IsLetterOrDigit takes letters and digits of any script, not only the plain
                // Latin ones.
                if (!char.IsLetterOrDigit(c) && c != '_') {
                    PlantTuningRules.Problem(problems, prefab);
                    return null;
                }
            }

            // Pickable_Flax under NamePrefix gives "$mwfarm_name_Pickable_Flax".
            return "$" + prefix + prefab;
        }

        /// <summary>
        /// The name a prefab is shown by without the list saying one, or null where there is none.
        /// </summary>
        public static string BuiltinName(string prefab) {
            if (prefab == "Pickable_Flax") return CyriBex.Core.Lang.T("farming.flax_plants", "Flax plants");
            if (prefab == "Pickable_Barley") return CyriBex.Core.Lang.T("farming.barley_plants", "Barley plants");
            return null;
        }

        /// <summary>
        /// The token a piece's name is held under, or null when neither an override nor a built-in
        /// name gives it one.
        /// </summary>
        public static string PieceToken(string prefab, bool useOverride, List<string> problems) {
            if (string.IsNullOrEmpty(prefab)) return null;
            // With nothing to name by, the tokens are left to the translations they always used
            if (!useOverride && BuiltinName(prefab) == null) return null;
            return Token(PlantTextRules.NamePrefix, prefab, problems);
        }

        public static string PieceWord(string prefab, bool useOverride, string overrideText) {
            // An override wins over the built-in name.
            if (useOverride) return overrideText;
            return BuiltinName(prefab);
        }

        /// <summary>The word a token is written for, which is everything after the dollar, and anything else is not one of them.</summary>
        public static string Key(string token) {
            // "$abc" gives "abc", while "abc", "" and null give null.
            return !string.IsNullOrEmpty(token) && token[0] == '$' ? token.Substring(1) : null;
        }
    }

}

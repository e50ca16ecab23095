// Stand-in for the game's Localization: $tokens in a text are replaced from the translation table
// (key without the $), with a cache of translated texts and a language-change event.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    public class TranslationCache
    {
        public Dictionary<string, string> m_items = new Dictionary<string, string>();
        public void EvictAll() { m_items.Clear(); }
    }

    static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());
    public static event Action OnLanguageChange;
    static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public TranslationCache m_cache = new TranslationCache();
    public string m_language = "English";

    public string GetSelectedLanguage() { return m_language; }

    public void SetLanguage(string language)
    {
        m_language = language;
        m_cache.EvictAll();
        OnLanguageChange?.Invoke();
    }

    public void AddWord(string key, string text) { m_translations[key] = text; }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        if (m_cache.m_items.TryGetValue(text, out string cached)) return cached;
        string result = Token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
        m_cache.m_items[text] = result;
        return result;
    }

    public string GetBoundKeyString(string bindingName, bool emptyNoKey = false) { return ZInput.GetBoundKeyString(bindingName); }
}

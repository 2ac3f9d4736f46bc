// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

// Turns "$word" tokens into the texts of the selected language; a missing word shows as "[word]".
public class Localization
{
    private static Localization m_instance;

    public static Localization instance
    {
        get
        {
            if (m_instance == null) (m_instance = new Localization()).SetupLanguage("English");
            return m_instance;
        }
    }

    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        // The game's own texts (only English ones exist here).
        foreach (KeyValuePair<string, string> word in GameContent.Words) m_translations[word.Key] = word.Value;
        return true;
    }

    public string GetSelectedLanguage() { return m_language; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddWord(string key, string value) { m_translations[key] = value; }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            int start = i + 1;
            if (text[i] != '$' || start >= text.Length || !(char.IsLetter(text[start]) || text[start] == '_'))
            {
                sb.Append(text[i++]);
                continue;
            }
            int end = start;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string word = text.Substring(start, end - start);
            sb.Append(m_translations.TryGetValue(word, out string t) ? t : "[" + word + "]");
            i = end;
        }
        return sb.ToString();
    }

    // "$1", "$2"… in the text are replaced by the (localized) words.
    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        if (words == null) return s;
        for (int i = words.Length - 1; i >= 0; i--) s = s.Replace("$" + (i + 1), Localize(words[i]));
        return s;
    }

}

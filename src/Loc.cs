/*
 * Keeps a table of English strings under short keys, filled on first read by Strings.Register, and
 * hands out "$mm_"-prefixed tokens for them. T asks the game's Localization for a key and falls
 * back to the English text, filling $1, $2 and so on from its arguments. Plain maps a token
 * straight to English without the game.
 */
using System;
using System.Collections.Generic;

namespace MutagenicWilds;

/// <summary>
/// The mod's text: English defaults under "$mm_" tokens, localized through the game when it has them.
/// </summary>
public static class Loc
{
    public const string Prefix = "mm_";

    private static readonly Dictionary<string, string> English = new Dictionary<string, string>();

    private static bool _filled;

    /// <summary>
    /// Only rises, by one per Changed call.
    /// </summary>
    public static int Revision { get; private set; }

    public static void Changed()
    {
        Revision++;
    }

    public static string Add(string key, string english)
    {
        English[key] = english;
        return "$" + Prefix + key;
    }

    public static string Token(string key)
    {
        return "$" + Prefix + key;
    }

    public static string Plain(string tokenOrText)
    {
        Fill();
        // Example: "$mm_foo" is looked up as "foo"; text without the prefix, an unknown key, or
        // null comes back unchanged.
        if (tokenOrText != null && tokenOrText.StartsWith("$" + Prefix, StringComparison.Ordinal) &&
            English.TryGetValue(tokenOrText.Substring(1 + Prefix.Length), out var text))
        {
            return text;
        }

        return tokenOrText;
    }

    private static void Fill()
    {
        if (_filled)
        {
            return;
        }

        // Set before Register runs, so a nested call made during registration returns at once
        // instead of registering again.
        _filled = true;
        Strings.Register();
    }

    public static IEnumerable<KeyValuePair<string, string>> All
    {
        get
        {
            Fill();
            return English;
        }
    }

    public static string T(string key, params string[] words)
    {
        Fill();
        if (!English.TryGetValue(key, out var english))
        {
            // An unregistered key comes back as the bare key, not as a token.
            return key;
        }

        string token = Token(key);
        var loc = Localization.instance;
        if (loc != null)
        {
            string text = words == null || words.Length == 0 ? loc.Localize(token) : loc.Localize(token, words);
            if (!string.IsNullOrEmpty(text) && text != token)
            {
                // the game shows a missing token as "[mm_key]"
                bool missing = text.Length > 2 && text[0] == '[' && text[text.Length - 1] == ']' &&
                               text.IndexOf(Prefix + key, StringComparison.Ordinal) >= 0;
                if (!missing)
                {
                    return text;
                }
            }
        }

        // Fallback: the English text with $1 replaced by words[0], $2 by words[1] and so on; a
        // null word becomes empty.
        return Fill(english, words);
    }

    public static string Span(float seconds)
    {
        // Rounds up to whole seconds. Example: 125.2 becomes 126, shown as "2:06"; 59.1 gives
        // "1:00"; 42 gives "42s"; zero or negative gives "0s".
        int s = seconds <= 0f ? 0 : (int)Math.Ceiling(seconds);
        if (s >= 60)
        {
            return (s / 60).ToString() + ":" + (s % 60).ToString("00");
        }

        return s.ToString() + "s";
    }

    private static string Fill(string text, string[] words)
    {
        if (words == null)
        {
            return text;
        }

        for (int i = 0; i < words.Length; i++)
        {
            text = text.Replace("$" + (i + 1).ToString(), words[i] ?? "");
        }

        return text;
    }
}

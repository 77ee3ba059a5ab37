/*
 * The program's words. English is the source language and no translation catalog ships, so T and
 * F give back the text they are handed; Language names the current UI culture for the server.
 */
using System.Globalization;

namespace Pulse.Core;

/// <summary>Text a person reads, in the language Pulse speaks.</summary>
public static class L
{
    /// <summary>A fixed text.</summary>
    public static string T(string text) => text;

    /// <summary>A text with values filled in.</summary>
    public static string F(string text) => text;

    /// <summary>The two-letter code of the current UI culture, such as "en".</summary>
    public static string Language => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    public static bool IsRussian => Language == "ru";
}

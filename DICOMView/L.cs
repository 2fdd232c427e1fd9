/*
 * Translates English interface text into Italian when the user's UI language is Italian.
 * Otherwise, or when no translation exists, it returns the English text unchanged.
 */
using System.Globalization;

namespace DICOMView;

/// <summary>Testi in italiano per il programma.</summary>
internal static class L
{
    public static readonly bool Italian = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "it";

    public static string T(string english) =>
        Italian && Strings.It.TryGetValue(english, out string? it) ? it : english;

    public static string F(string english, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(english), args);
}

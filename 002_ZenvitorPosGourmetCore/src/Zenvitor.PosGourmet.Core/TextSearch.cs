/*
 * Matches text while ignoring accents, case and surrounding whitespace. Normalize decomposes the
 * text, drops combining marks, uppercases the rest and recomposes it, so "São" and "sao" both
 * become "SAO". Contains then compares the normalized forms ordinally.
 */
using System.Globalization;
using System.Text;

namespace Zenvitor.PosGourmet.Core;

public static class TextSearch
{
    public static bool Contains(string? value, string search)
    {
        // A blank search matches everything, even a null value.
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        return Normalize(value).Contains(Normalize(search), StringComparison.Ordinal);
    }

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);

        foreach (var character in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            // After FormD decomposition, accents are separate mark characters, so skipping them
            // leaves only the base letters.
            if (category == UnicodeCategory.NonSpacingMark ||
                category == UnicodeCategory.SpacingCombiningMark ||
                category == UnicodeCategory.EnclosingMark)
            {
                continue;
            }

            builder.Append(char.ToUpperInvariant(character));
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}

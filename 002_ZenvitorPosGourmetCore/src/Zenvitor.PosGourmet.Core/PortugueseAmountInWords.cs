/*
 * Spells a decimal amount out in European Portuguese words, as whole currency units plus cents.
 * For example, 1234.50 becomes "Mil duzentos e trinta e quatro Kwanzas e cinquenta Cêntimos".
 * Format checks the range, rounds to cents and splits the amount. IntegerToWords cuts each part
 * into groups of a thousand, UnderOneThousand words each group, and Joiner picks the link placed
 * before each group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zenvitor.PosGourmet.Core;

public static class PortugueseAmountInWords
{
    /// <summary>
    /// Keeps the whole part below one trillion, so IntegerToWords only meets group scales 0 to 3.
    /// </summary>
    private static readonly decimal Maximum = 999999999999.99m;

    private static readonly string[] Units =
    [
        "", "um", "dois", "três", "quatro", "cinco", "seis", "sete", "oito", "nove",
        "dez", "onze", "doze", "treze", "catorze", "quinze", "dezasseis", "dezassete", "dezoito", "dezanove",
    ];

    private static readonly string[] Tens =
    [
        "", "", "vinte", "trinta", "quarenta", "cinquenta", "sessenta", "setenta", "oitenta", "noventa",
    ];

    private static readonly string[] Hundreds =
    [
        "", "cento", "duzentos", "trezentos", "quatrocentos", "quinhentos", "seiscentos", "setecentos", "oitocentos", "novecentos",
    ];

    public static string Format(decimal value, string currencySingular = "Kwanza", string currencyPlural = "Kwanzas")
    {
        // The range is checked before rounding, so 999999999999.995 throws instead of rounding up
        // to 1000000000000.00.
        if (value > Maximum || value < -Maximum)
        {
            throw new ArgumentOutOfRangeException(nameof(value), $"O valor por extenso não pode exceder {Maximum:N2}.");
        }

        // Rounding half away from zero turns 0.005 into 0.01 ("Um Cêntimo"), while -0.004 rounds
        // to zero and so gets no "menos".
        var rounded = decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        var isNegative = rounded < 0;
        var absolute = Math.Abs(rounded);
        var wholePart = decimal.ToInt64(decimal.Truncate(absolute));
        var centsPart = decimal.ToInt32((absolute - wholePart) * 100m);
        var parts = new List<string>();

        if (wholePart > 0)
        {
            parts.Add($"{IntegerToWords(wholePart)} {(wholePart == 1 ? currencySingular : currencyPlural).Trim()}");
        }
        else if (centsPart == 0)
        {
            // "Zero" appears only when both parts are zero; 0.50 reads just "Cinquenta Cêntimos".
            parts.Add($"zero {currencyPlural.Trim()}");
        }

        if (centsPart > 0)
        {
            parts.Add($"{IntegerToWords(centsPart)} {(centsPart == 1 ? "Cêntimo" : "Cêntimos")}");
        }

        var sentence = string.Join(" e ", parts).Trim();
        if (isNegative)
        {
            sentence = "menos " + sentence;
        }

        return sentence.Length == 0
            ? string.Empty
            : char.ToUpperInvariant(sentence[0]) + sentence[1..];
    }

    private static string IntegerToWords(long value)
    {
        if (value == 0)
        {
            return "zero";
        }

        // Splits the number into base-1000 groups from the lowest and skips empty ones. So 1000050
        // gives (50,0) and (1,2), which reads "um milhão e cinquenta".
        var groups = new List<(int Value, int Scale)>();
        int scale = 0;
        while (value > 0)
        {
            var groupValue = (int)(value % 1000);
            if (groupValue > 0)
            {
                groups.Add((groupValue, scale));
            }

            value /= 1000;
            scale++;
        }

        groups.Reverse();
        var output = string.Empty;
        for (var index = 0; index < groups.Count; index++)
        {
            var current = groups[index];
            var text = current.Scale switch
            {
                0 => UnderOneThousand(current.Value),
                1 => current.Value == 1 ? "mil" : UnderOneThousand(current.Value) + " mil",
                2 => current.Value == 1 ? "um milhão" : UnderOneThousand(current.Value) + " milhões",
                3 => current.Value == 1 ? "um bilião" : UnderOneThousand(current.Value) + " biliões",
                _ => throw new ArgumentOutOfRangeException(nameof(value)),
            };

            output = output.Length == 0 ? text : output + Joiner(current.Value, current.Scale) + text;
        }

        return output;
    }

    /// <summary>
    /// Links the group being appended with " e " when it is below 100 or a round hundred. Otherwise
    /// it uses a space at the units group or a comma at higher scales. For example, 1200 gives "mil
    /// e duzentos" and 1234000 gives "um milhão, duzentos e trinta e quatro mil".
    /// </summary>
    private static string Joiner(int nextGroup, int scale)
    {
        return (nextGroup >= 100 && nextGroup % 100 != 0) ? (scale != 0 ? ", " : " ") : " e ";
    }

    /// <summary>
    /// Exactly 100 is "cem", while 101 to 199 use "cento", e.g. 121 gives "cento e vinte e um".
    /// </summary>
    private static string UnderOneThousand(int value)
    {
        if (value == 100)
        {
            return "cem";
        }

        var parts = new List<string>();
        var hundreds = value / 100;
        var rest = value % 100;
        if (hundreds > 0)
        {
            parts.Add(Hundreds[hundreds]);
        }

        if (rest > 0)
        {
            var restWords = rest < 20 ? Units[rest] : Tens[rest / 10] + (rest % 10 == 0 ? string.Empty : " e " + Units[rest % 10]);
            parts.Add(restWords);
        }

        return string.Join(" e ", parts);
    }
}

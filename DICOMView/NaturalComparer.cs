/*
 * Compares strings so that runs of digits are ordered by numeric value, while other characters are
 * compared one at a time, ignoring case in the current culture. Digit runs are compared by length
 * after their leading zeros are removed, then ordinally, so numbers of any length work without
 * overflow.
 */
using System;
using System.Collections.Generic;

namespace DICOMView;

/// <summary>
/// Sorts "1.dcm, 2.dcm, 10.dcm" the way people count, not the way bytes are
/// ordered.
/// </summary>
internal sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? a, string? b)
    {
        // Null is treated as the empty string.
        a ??= "";
        b ??= "";
        var i = 0;
        var j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                var startA = i;
                var startB = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                var na = a[startA..i].TrimStart('0');
                var nb = b[startB..j].TrimStart('0');
                // Example: "10" against "9" has length 2 against 1, so it sorts after; "007" and
                // "7" both trim to "7", compare equal, and the scan continues.
                if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                var c = string.CompareOrdinal(na, nb);
                if (c != 0) return c;
                continue;
            }
            var k = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
            if (k != 0) return k;
            i++;
            j++;
        }
        // When one string runs out, the one with less left over comes first: "a" against "a1"
        // leaves 0 against 1.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}

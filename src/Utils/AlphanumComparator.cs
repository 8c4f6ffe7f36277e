/*
 * Orders strings for display so that runs of digits compare by numeric value and other characters
 * compare one at a time, case-insensitively in the current culture.
 */
using System;

namespace Tallenia.Utils
{
    /// <summary>
    /// Compares names the way people count: "file2" before "file10".
    /// </summary>
    public static class AlphanumComparator
    {
        public static int Compare(string x, string y)
        {
            // A null string sorts before any non-null string.
            if (x == null || y == null)
            {
                return string.Compare(x, y, StringComparison.CurrentCultureIgnoreCase);
            }
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    string nx = x.Substring(si, i - si).TrimStart('0');
                    string ny = y.Substring(sj, j - sj).TrimStart('0');
                    // Trimmed runs compare by digit count, then ordinally, so digit runs of any
                    // length work without parsing: "2" against "10" is 1 digit against 2, giving
                    // -1, while "007" and "7" tie and the scan goes on.
                    int c = nx.Length != ny.Length ? nx.Length.CompareTo(ny.Length) : string.CompareOrdinal(nx, ny);
                    if (c != 0) return c;
                }
                else
                {
                    int c = string.Compare(x[i].ToString(), y[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                    if (c != 0) return c;
                    i++;
                    j++;
                }
            }
            // When one string is a prefix of the other, the one with fewer characters left sorts
            // first.
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}

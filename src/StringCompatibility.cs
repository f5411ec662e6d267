/*
 * Replaces every occurrence of a substring under a chosen StringComparison. It copies the text
 * between matches, and each replacement, into a StringBuilder.
 */
using System;
using System.Text;

namespace GarneVio
{
    /// <summary>
    /// netstandard2.0 has no string.Replace that takes a StringComparison.
    /// </summary>
    public static class StringCompatibility
    {
        public static string Replace(string value, string oldValue, string newValue, StringComparison comparison)
        {
            var builder = new StringBuilder();
            var start = 0;
            int index;

            while ((index = value.IndexOf(oldValue, start, comparison)) != -1)
            {
                builder.Append(value, start, index - start).Append(newValue);
                // Resumes after the whole match, so matches never overlap: replacing "aa" in "aaa"
                // gives one replacement followed by "a".
                start = index + oldValue.Length;
            }

            // Appends the tail after the last match, or the whole value when nothing matched.
            return builder.Append(value, start, value.Length - start).ToString();
        }
    }
}

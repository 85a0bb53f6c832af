/*
 * Helpers for strings, collections and processes. ToNameValueCollection parses
 * "key=value;key=value" text into a collection, and ToKeyValueString writes a collection back out
 * with the separators it is given. StripPrefix builds on TryStripPrefix. GetCommandLine reads the
 * Linux /proc file system.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace UC.Common.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        public static string ToSafeString(this string s)
        {
            return s ?? string.Empty;
        }

        /// <summary>
        /// If value is empty, IndexOf returns 0, so the result is true.
        /// </summary>
        public static bool Contains(this string s, string value, StringComparison comparison)
        {
            return s.IndexOf(value, comparison) >= 0;
        }

        /// <summary>
        /// For a null s the result is false and rest is null; when the prefix doesn't match, rest
        /// is s unchanged; "tel:+4930" with the prefix "tel:" gives "+4930".
        /// </summary>
        public static bool TryStripPrefix(this string s, string prefix, out string rest, StringComparison comparison)
        {
            var found = s != null && s.StartsWith(prefix, comparison);
            rest = found ? s.Substring(prefix.Length) : s;
            return found;
        }

        public static string StripPrefix(this string s, string prefix, StringComparison comparison)
        {
            string rest;
            s.TryStripPrefix(prefix, out rest, comparison);
            return rest;
        }

        public static string RemoveSpaces(this string s)
        {
            return new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        public static bool IsInBrackets(this string s, string open, string close)
        {
            // The length check keeps open and close from overlapping: "[" with "[" and "]" gives
            // false.
            return s.Length >= open.Length + close.Length && s.StartsWith(open, StringComparison.Ordinal) && s.EndsWith(close, StringComparison.Ordinal);
        }

        public static string ExtractBetweenAndReplace(this string s, string open, string close, Func<string, string> replace)
        {
            // The lazy match takes each pair on its own, and Singleline lets the text between them
            // span lines: "a{x}b{y}" with "{" and "}" replaces x and y separately, and an open
            // with no close stays as it is.
            return Regex.Replace(s, Regex.Escape(open) + "(.*?)" + Regex.Escape(close), m => replace(m.Groups[1].Value), RegexOptions.Singleline);
        }

        public static NameValueCollection ToNameValueCollection(this string s)
        {
            var nvc = new NameValueCollection();
            // Null gives an empty collection, and empty pieces such as those from ";;" are
            // skipped.
            foreach (var pair in s.ToSafeString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                // The split is at the first '=': "user=a=b" gives key user and value "a=b", a
                // piece with no '=' gives an empty value, and a repeated key keeps its last value.
                nvc[i < 0 ? pair : pair.Substring(0, i)] = i < 0 ? string.Empty : pair.Substring(i + 1);
            }
            return nvc;
        }
    }

    public static class CollectionExtensions
    {
        public static T Optional<T>(this T[] array, int index) where T : class
        {
            // An index at or past the end gives null instead of throwing.
            return index < array.Length ? array[index] : null;
        }

        public static string ToKeyValueString(this NameValueCollection nvc, string keyValueSeparator, string pairSeparator, bool urlEncode)
        {
            // Only values are URL-encoded; keys and separators are written as they are.
            return string.Join(pairSeparator, nvc.AllKeys.Select(k => k + keyValueSeparator + (urlEncode ? HttpUtility.UrlEncode(nvc[k]) : nvc[k])));
        }
    }
}

namespace UC.Common.Windows.Extensions
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// /proc/&lt;pid&gt;/cmdline ends each argument with a NUL; trimming the last NUL avoids an
        /// empty final argument, so "a\0b c\0" gives a "b c".
        /// </summary>
        public static string GetCommandLine(this Process process)
        {
            // Quoted where it holds a space, as Windows shows the arguments that it was started with.
            var arguments = File.ReadAllText($"/proc/{process.Id}/cmdline").TrimEnd('\0').Split('\0');
            return string.Join(" ", arguments.Select(a => a.Any(char.IsWhiteSpace) ? "\"" + a + "\"" : a));
        }
    }
}

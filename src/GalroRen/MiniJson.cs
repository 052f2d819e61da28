/*
 * Parses JSON text by recursive descent. Every reader shares one string index passed by ref and
 * advances it past what it consumed. Parse is the only entry point for reading; Get and its typed
 * helpers then read fields of the parsed objects and fall back instead of throwing when a key is
 * missing or holds another type. Write is the reverse path, walking dictionaries, lists and
 * primitives into compact text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalroRen
{
    /// <summary>
    /// The small JSON reader and writer of the light protocol. Objects are Dictionary&lt;string, object&gt;,
    /// arrays List&lt;object&gt;, whole numbers long and other numbers double.
    /// </summary>
    internal static class MiniJson
    {
        /// <summary>
        /// Text that is not valid JSON gives null and never throws, so a stray datagram is passed over.
        /// </summary>
        public static object Parse(string text)
        {
            // Null text gives null without entering the reader.
            if (text == null) return null;
            try
            {
                int i = 0;
                object value = ReadValue(text, ref i);
                SkipSpace(text, ref i);
                // Anything other than whitespace after the first value rejects the whole text. For
                // example, "{} x" stops at index 3 of 4, so null comes back. An empty or all-space
                // string fails earlier, when ReadValue indexes past the end.
                return i == text.Length ? value : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Output has no spaces or line breaks, and keys come out in the dictionary's enumeration
        /// order.
        /// </summary>
        public static string Write(object value)
        {
            StringBuilder sb = new StringBuilder();
            WriteValue(sb, value);
            return sb.ToString();
        }

        public static Dictionary<string, object> AsObject(object value)
        {
            // An array, number, string or null parse result gives null here, so callers can chain
            // Get on it without a type check.
            return value as Dictionary<string, object>;
        }

        // A null object or a missing key gives null.
        public static object Get(Dictionary<string, object> obj, string key)
        {
            object value;
            // A key that is present but holds JSON null also gives null, so it can't be told apart
            // from a missing key.
            return obj != null && obj.TryGetValue(key, out value) ? value : null;
        }

        public static string GetString(Dictionary<string, object> obj, string key)
        {
            // A value of another type, such as a number, gives null rather than its text.
            return Get(obj, key) as string;
        }

        public static bool GetBool(Dictionary<string, object> obj, string key, bool fallback)
        {
            object value = Get(obj, key);
            // Only a real JSON boolean counts; the string "true" gives the fallback.
            return value is bool ? (bool)value : fallback;
        }

        public static int GetInt(Dictionary<string, object> obj, string key, int fallback)
        {
            object value = Get(obj, key);
            if (value is long) return (int)(long)value;
            // Fractions round to the nearest whole number with ties to even, as Math.Round does by
            // default: 2.5 gives 2 and 3.5 gives 4.
            if (value is double) return (int)Math.Round((double)value);
            return fallback;
        }

        private static void SkipSpace(string t, ref int i)
        {
            while (i < t.Length && (t[i] == ' ' || t[i] == '\t' || t[i] == '\r' || t[i] == '\n')) i++;
        }

        private static void Expect(string t, ref int i, char c)
        {
            SkipSpace(t, ref i);
            // Running off the end throws IndexOutOfRangeException, which Parse turns into null
            // just like this FormatException.
            if (t[i] != c) throw new FormatException("expected " + c);
            i++;
        }

        private static bool Word(string t, ref int i, string word)
        {
            // Matches only when the whole word is present at i, and moves i only on a match. The
            // following character isn't checked, so in trueX the X is left for the caller to
            // reject.
            if (string.CompareOrdinal(t, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        // Indexing past the end throws, which Parse turns into null.
        private static object ReadValue(string t, ref int i)
        {
            SkipSpace(t, ref i);
            // The first non-space character decides which kind of value is read.
            char c = t[i];
            if (c == '{')
            {
                Dictionary<string, object> obj = new Dictionary<string, object>();
                i++;
                SkipSpace(t, ref i);
                // An empty object is handled here because the loop below demands a key first; []
                // is handled the same way further down.
                if (t[i] == '}') { i++; return obj; }
                while (true)
                {
                    SkipSpace(t, ref i);
                    // A trailing comma, as in {"a":1,}, reaches this check with '}' and throws, so
                    // the whole text parses to null.
                    if (t[i] != '"') throw new FormatException("expected a key");
                    string key = ReadString(t, ref i);
                    Expect(t, ref i, ':');
                    // A repeated key keeps its last value.
                    obj[key] = ReadValue(t, ref i);
                    SkipSpace(t, ref i);
                    if (t[i] == ',') { i++; continue; }
                    Expect(t, ref i, '}');
                    return obj;
                }
            }
            if (c == '[')
            {
                List<object> list = new List<object>();
                i++;
                SkipSpace(t, ref i);
                if (t[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(ReadValue(t, ref i));
                    SkipSpace(t, ref i);
                    if (t[i] == ',') { i++; continue; }
                    Expect(t, ref i, ']');
                    return list;
                }
            }
            if (c == '"') return ReadString(t, ref i);
            if (Word(t, ref i, "true")) return true;
            if (Word(t, ref i, "false")) return false;
            if (Word(t, ref i, "null")) return null;
            // Whatever is left must be a number, and ReadNumber throws on anything else.
            return ReadNumber(t, ref i);
        }

        private static string ReadString(string t, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            // Steps over the opening quote, which callers have already checked.
            i++;
            // A string with no closing quote indexes past the end and throws.
            while (t[i] != '"')
            {
                char c = t[i++];
                if (c != '\\') { sb.Append(c); continue; }
                char e = t[i++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        sb.Append((char)int.Parse(t.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: throw new FormatException("bad escape");
                }
            }
            i++;
            return sb.ToString();
        }

        private static object ReadNumber(string t, ref int i)
        {
            int start = i;
            if (t[i] == '-') i++;
            // A minus must be followed by a digit, so "-" or "-x" is rejected. The scan that
            // follows takes any run of digits, signs, points and exponent letters, so a malformed
            // run such as 1-2 is left for double.Parse to reject.
            if (i >= t.Length || !char.IsDigit(t[i])) throw new FormatException("expected a value");
            while (i < t.Length && "0123456789+-.eE".IndexOf(t[i]) >= 0) i++;
            string text = t.Substring(start, i - start);
            long whole;
            // Text with no '.', 'e' or 'E' that fits in a long becomes a long: "42" gives 42L,
            // while "1.5" gives the double 1.5. A whole number too large for long, such as twenty
            // nines, falls through to double.
            if (text.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole))
                return whole;
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static void WriteValue(StringBuilder sb, object v)
        {
            // The checks run in this order: null, string, bool, a string-keyed object dictionary,
            // any IList, then double or float as round-trip "R" text, other IFormattable values in
            // the invariant culture, and last any other object as its ToString text in quotes.
            if (v == null) sb.Append("null");
            else if (v is string) WriteString(sb, (string)v);
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            else if (v is IDictionary<string, object>)
            {
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> kv in (IDictionary<string, object>)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, kv.Key);
                    sb.Append(':');
                    WriteValue(sb, kv.Value);
                }
                sb.Append('}');
            }
            else if (v is IList)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in (IList)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, item);
                }
                sb.Append(']');
            }
            else if (v is double || v is float) sb.Append(Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture));
            else if (v is IFormattable) sb.Append(((IFormattable)v).ToString(null, CultureInfo.InvariantCulture));
            else WriteString(sb, v.ToString());
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }
}

/*
 * Reads and writes a minimal JSON form built from plain .NET values: objects become
 * Dictionary<string, object>, arrays become List<object>, numbers become double, and strings,
 * booleans and null map directly. Parse hands the text to a one-shot Reader, which walks a single
 * cursor forward and recurses through Read for nested values. The Obj, Arr, Get, Str, Num and Bool
 * helpers read the parsed tree, falling back to defaults on wrong or absent values. Stringify goes
 * the other way through the recursive Write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZenneVik.RogueRacing {
    public static class Json {
        /// <summary>Parses the exact JSON shapes this game writes.  It is deliberately strict: a malformed file fails closed.</summary>
        private sealed class Reader {
            private readonly string text;
            /// <summary>
            /// Cursor into text, shared by every Read call; each method leaves it just past what it
            /// consumed.
            /// </summary>
            private int at;
            public Reader(string s) { text = s ?? ""; }
            private void WS () { while (at < text.Length && char.IsWhiteSpace(text[at])) at++; }
            private char Take () { if (at >= text.Length) throw new FormatException("Truncated JSON"); return text[at++]; }
            public object Read () {
                WS(); char c = Take();
                if (c == '{') { var o = new Dictionary<string, object>(); WS(); if (text[at] == '}') { at++; return o; }
                    do { WS(); if (Take() != '"') throw new FormatException("JSON key"); string k = Quoted(); WS();
                        if (Take() != ':') throw new FormatException("JSON colon"); o[k] = Read(); WS(); c = Take(); if (c == '}') return o;
                    } while (c == ','); throw new FormatException("JSON object"); }
                if (c == '[') { var a = new List<object>(); WS(); if (text[at] == ']') { at++; return a; }
                    do { a.Add(Read()); WS(); c = Take(); if (c == ']') return a; } while (c == ','); throw new FormatException("JSON array"); }
                // Rest throws on a mismatch rather than returning false, so a bad literal such as
                // "tru" fails the parse.
                if (c == '"') return Quoted(); if (c == 't' && Rest("rue")) return true; if (c == 'f' && Rest("alse")) return false; if (c == 'n' && Rest("ull")) return null;
                // Any other first character is read as a number; start steps back one place to
                // include the character Take already consumed. For "-12.5e3," the scan stops at
                // the comma and parses -12500. A non-numeric character makes double.Parse throw.
                int start = at - 1; while (at < text.Length && "0123456789.eE+-".IndexOf(text[at]) >= 0) at++;
                return double.Parse(text.Substring(start, at - start), CultureInfo.InvariantCulture);
            }
            private bool Rest (string s) { if (text.Substring(at, s.Length) != s) throw new FormatException(); at += s.Length; return true; }
            private string Quoted () {
                var b = new StringBuilder();
                while (true) {
                    char c = Take(); if (c == '"') return b.ToString(); if (c != '\\') { b.Append(c); continue; }
                    c = Take(); switch (c) { case 'n': b.Append('\n'); break; case 'r': b.Append('\r'); break; case 't': b.Append('\t'); break; case 'b': b.Append('\b'); break; case 'f': b.Append('\f'); break; case 'u': b.Append((char)int.Parse(text.Substring(at, 4), System.Globalization.NumberStyles.HexNumber)); at += 4; break; default: b.Append(c); break; }
                }
            }
        }

        public static object Parse (string text) { return new Reader(text).Read(); }
        /// <summary>
        /// Wrong-typed or null input yields a fresh empty container, so callers can chain lookups
        /// without null checks. Writes into that fallback are not stored anywhere.
        /// </summary>
        public static Dictionary<string, object> Obj (object o) { return o as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        public static List<object> Arr (object o) { return o as List<object> ?? new List<object>(); }
        public static object Get (this Dictionary<string, object> d, string k, object fallback = null) { return d.ContainsKey(k) ? d[k] : fallback; }
        public static string Str (this Dictionary<string, object> d, string k, string fallback = "") { return Convert.ToString(d.Get(k, fallback), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Any conversion failure, such as a string that is not a number or a nested object,
        /// returns fallback. A stored null converts to 0.
        /// </summary>
        public static double Num (this Dictionary<string, object> d, string k, double fallback = 0) { try { return Convert.ToDouble(d.Get(k, fallback), CultureInfo.InvariantCulture); } catch { return fallback; } }
        /// <summary>
        /// Only a real boolean counts: a stored "true" string or a number 1 yields fallback.
        /// </summary>
        public static bool Bool (this Dictionary<string, object> d, string k, bool fallback = false) { return d.Get(k, fallback) as bool? ?? fallback; }

        public static string Stringify (object value) { var sb = new StringBuilder(); Write(sb, value); return sb.ToString(); }
        static void Write (StringBuilder sb, object o) {
            if (o == null) { sb.Append("null"); return; }
            if (o is string s) { sb.Append('"'); foreach (char c in s) { if (c == '"') sb.Append("\\\""); else if (c == '\\') sb.Append("\\\\"); else if (c == '\n') sb.Append("\\n"); else if (c == '\r') sb.Append("\\r"); else if (c == '\t') sb.Append("\\t"); else if (c < 32) sb.Append("\\u" + ((int)c).ToString("x4")); else sb.Append(c); } sb.Append('"'); return; }
            if (o is bool b) { sb.Append(b ? "true" : "false"); return; }
            // Checked before IEnumerable because dictionaries are also enumerable. Strings are
            // tested earlier for the same reason. Keys are written as strings via ToString.
            if (o is System.Collections.IDictionary d) { sb.Append('{'); bool first = true; foreach (System.Collections.DictionaryEntry e in d) { if (!first) sb.Append(','); Write(sb, e.Key.ToString()); sb.Append(':'); Write(sb, e.Value); first = false; } sb.Append('}'); return; }
            if (o is System.Collections.IEnumerable list) { sb.Append('['); bool first = true; foreach (object item in list) { if (!first) sb.Append(','); Write(sb, item); first = false; } sb.Append(']'); return; }
            // Invariant culture keeps '.' as the decimal separator, which matches how the Reader
            // parses numbers.
            sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture));
        }
    }
}

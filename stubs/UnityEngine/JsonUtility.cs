// Stand-in for the Unity engine: JsonUtility with Unity's rules, written from the documented behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Public (or [SerializeField]) fields of [Serializable] types; lists and arrays; nested objects (null ones written as
    /// defaults); enums as numbers; no dictionaries or properties; floats written so they read back exactly.</summary>
    public static class JsonUtility
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static bool Serialized(FieldInfo f) => !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField)));
        static bool Engine(Type t) => t.IsValueType && t.Assembly == typeof(Object).Assembly && !t.IsEnum;
        /// <summary>Serialized fields in declaration order, base class first; engine structs use all their fields.</summary>
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>(); for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType) chain.Insert(0, b);
            return chain.SelectMany(b => b.GetFields(All)).Where(f => (Engine(t) ? !f.IsStatic : Serialized(f)) && Supported(f.FieldType));
        }
        static string Key(FieldInfo f) => f.DeclaringType.Assembly == typeof(Object).Assembly ? f.Name.TrimStart('_') : f.Name;
        static bool Leaf(Type t) => t.IsPrimitive || t == typeof(string) || t.IsEnum;
        static bool Composite(Type t) => Engine(t) || (t.IsDefined(typeof(SerializableAttribute)) && !t.IsAbstract && !t.IsInterface && !typeof(IEnumerable).IsAssignableFrom(t) && !t.IsGenericType && !t.IsPrimitive && !t.IsEnum && t != typeof(string));
        static Type Element(Type t) => t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        static bool Supported(Type t) { var e = Element(t); return e != null ? Element(e) == null && (Leaf(e) || Composite(e)) : Leaf(t) || Composite(t); }

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder(); WriteObject(sb, obj, obj.GetType(), prettyPrint, 0); return sb.ToString();
        }
        static void Newline(StringBuilder sb, bool pretty, int depth) { if (pretty) sb.Append('\n').Append(' ', depth * 4); }
        static void WriteObject(StringBuilder sb, object o, Type t, bool pretty, int depth)
        {
            if (o == null) o = Create(t);
            sb.Append('{'); bool first = true;
            if (depth < 10)
                foreach (var f in Fields(t))
                {
                    if (!first) sb.Append(','); first = false;
                    Newline(sb, pretty, depth + 1); Str(sb, Key(f)); sb.Append(pretty ? ": " : ":");
                    WriteValue(sb, f.GetValue(o), f.FieldType, pretty, depth + 1);
                }
            if (!first) Newline(sb, pretty, depth);
            sb.Append('}');
        }
        static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            var e = Element(t);
            if (e != null)
            {
                sb.Append('['); int n = 0;
                if (v != null) foreach (var x in (IEnumerable)v) { if (n++ > 0) sb.Append(','); Newline(sb, pretty, depth + 1); WriteValue(sb, x, e, pretty, depth + 1); }
                if (n > 0) Newline(sb, pretty, depth);
                sb.Append(']');
            }
            else if (t == typeof(string)) Str(sb, (string)v ?? "");
            else if (t == typeof(float)) Num(sb, ((float)v).ToString("R", Inv), float.IsFinite((float)v));
            else if (t == typeof(double)) Num(sb, ((double)v).ToString("R", Inv), double.IsFinite((double)v));
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t.IsEnum) sb.Append(Convert.ToInt64(v, Inv).ToString(Inv));
            else if (t == typeof(char)) sb.Append((int)(char)v);
            else if (t.IsPrimitive) sb.Append(Convert.ToString(v, Inv));
            else WriteObject(sb, v, t, pretty, depth);
        }
        static void Num(StringBuilder sb, string s, bool finite) { if (finite) sb.Append(s); else Str(sb, s); }
        static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            sb.Append('"');
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        /// <summary>
        /// This stub accepts any target type. Unity's FromJson throws ArgumentException for types
        /// derived from UnityEngine.Object, which Unity fills only through FromJsonOverwrite.
        /// </summary>
        public static object FromJson(string json, Type type) => string.IsNullOrWhiteSpace(json) ? null : Parse(json, type, null);
        /// <summary>Reads the JSON's fields into an existing object; fields the JSON lacks keep their values.</summary>
        static object Parse(string json, Type t, object into)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc) return Read(doc.RootElement, t, into);
        }
        static object Create(Type t) => t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null
            ? (t.IsValueType ? Activator.CreateInstance(t) : RuntimeHelpers.GetUninitializedObject(t)) : Activator.CreateInstance(t, true);
        /// <summary>A value of type t from JSON; objects fill 'into' (or a new instance) field by field.</summary>
        internal static object Read(JsonElement e, Type t, object into)
        {
            var el = Element(t);
            if (el != null)
            {
                if (e.ValueKind != JsonValueKind.Array) return into ?? (t.IsArray ? Array.CreateInstance(el, 0) : Activator.CreateInstance(t));
                var items = e.EnumerateArray().Select(x => Read(x, el, null)).ToList();
                if (t.IsArray) { var a = Array.CreateInstance(el, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)Activator.CreateInstance(t); foreach (var x in items) list.Add(x); return list;
            }
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.Null ? "" : e.GetRawText();
            if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0);
            if (Leaf(t))
            {
                string s = e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.Number ? e.GetRawText() : "0";
                if (t == typeof(float)) return float.Parse(s, NumberStyles.Float, Inv);
                if (t == typeof(double)) return double.Parse(s, NumberStyles.Float, Inv);
                if (t.IsEnum) return e.ValueKind == JsonValueKind.String && !char.IsDigit(s[0]) && s[0] != '-' ? Enum.Parse(t, s) : Enum.ToObject(t, (long)double.Parse(s, Inv));
                if (t == typeof(char)) return (char)(int)double.Parse(s, Inv);
                return long.TryParse(s, NumberStyles.Integer, Inv, out var l) ? Convert.ChangeType(l, t, Inv) : Convert.ChangeType(double.Parse(s, Inv), t, Inv);
            }
            var o = into ?? Create(t);
            if (e.ValueKind != JsonValueKind.Object) return o;
            var fields = Fields(t).ToList();
            foreach (var p in e.EnumerateObject())
            {
                var f = fields.FirstOrDefault(x => Key(x) == p.Name); if (f == null) continue;
                var cur = f.GetValue(o);
                f.SetValue(o, Read(p.Value, f.FieldType, Element(f.FieldType) == null && !f.FieldType.IsValueType ? cur : null));
            }
            return o;
        }
    }
}

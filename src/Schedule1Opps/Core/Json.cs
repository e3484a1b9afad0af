/*
 * A small JSON reader and writer for the save file. JsonValue is one node: null, bool, number,
 * string, array or object. Objects keep their keys in insertion order and a repeated Set replaces
 * the value in place. Numbers are kept as their invariant-culture text, so ints stay exact and
 * floats written with "R" read back equal. The typed getters return the caller's default when the
 * key is absent or holds another kind. Json.Parse reads a whole document and throws a
 * FormatException naming the position of the first fault; Json.Serialize writes compact text or,
 * when pretty, one member per line indented by two spaces. Strings escape quotes, backslashes and
 * every character outside printable ASCII as \uXXXX, so any string survives a round trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Schedule1Opps.Core
{
    /// <summary>
    /// One class holds every kind of node, and only the fields that match Kind are read: _bool for
    /// Bool, StringValue for String and Number, _items for Array, and _keys with _fields for
    /// Object.
    /// </summary>
    public sealed class JsonValue
    {
        private bool _bool;
        private readonly List<JsonValue> _items = new List<JsonValue>();
        /// <summary>
        /// _keys sets the write order and _fields does the lookup. Set keeps the two in step, so
        /// each key appears once in _keys. Keys compare ordinally, so "Name" and "name" are
        /// separate members.
        /// </summary>
        private readonly List<string> _keys = new List<string>();
        private readonly Dictionary<string, JsonValue> _fields = new Dictionary<string, JsonValue>(StringComparer.Ordinal);

        public JsonKind Kind { get; private set; }

        /// <summary>The text of a string, or the invariant text of a number.</summary>
        public string StringValue { get; private set; } = "";

        public static JsonValue NewObject() => new JsonValue { Kind = JsonKind.Object };
        public static JsonValue NewArray() => new JsonValue { Kind = JsonKind.Array };
        /// <summary>
        /// A null string gives a plain new JsonValue, the same node ReadValue builds for the
        /// literal null. GetString on such a node returns the fallback, not null.
        /// </summary>
        public static JsonValue Of(string value) => value == null ? new JsonValue() : new JsonValue { Kind = JsonKind.String, StringValue = value };
        internal static JsonValue Of(bool value) => new JsonValue { Kind = JsonKind.Bool, _bool = value };
        internal static JsonValue Number(string text) => new JsonValue { Kind = JsonKind.Number, StringValue = text };

        public void Set(string key, int value) => Set(key, Number(value.ToString(CultureInfo.InvariantCulture)));
        /// <summary>
        /// "R" gives text that parses back to the same float; for example, 0.1f is written as 0.1.
        /// </summary>
        public void Set(string key, float value) => Set(key, Number(value.ToString("R", CultureInfo.InvariantCulture)));
        public void Set(string key, bool value) => Set(key, Of(value));
        public void Set(string key, string value) => Set(key, Of(value));

        public void Set(string key, JsonValue value)
        {
            // A key is added to _keys only the first time, so setting it again replaces the value
            // but keeps its position: Set a=1, b=2, a=3 writes {"a":3,"b":2}. A null value is
            // stored as a fresh node, never as a C# null.
            if (!_fields.ContainsKey(key)) _keys.Add(key);
            _fields[key] = value ?? new JsonValue();
        }

        public void Add(JsonValue value) => _items.Add(value ?? new JsonValue());

        /// <summary>
        /// Returns C# null both for a missing key and when this node is not an object, so callers
        /// can tell an absent key from a stored JSON null.
        /// </summary>
        public JsonValue Get(string key) => Kind == JsonKind.Object && _fields.TryGetValue(key, out JsonValue value) ? value : null;

        public int GetInt(string key, int fallback)
        {
            JsonValue value = Get(key, JsonKind.Number);
            if (value == null) return fallback;
            // NumberStyles.Integer allows a sign but no point or exponent, so "42" and "-7" return
            // here. "2.9", "1e3" and values past the int range go on to the double path.
            if (int.TryParse(value.StringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return n;
            // A fraction or exponent is cut toward zero, and numbers past the int range keep the default.
            double d = double.Parse(value.StringValue, CultureInfo.InvariantCulture);
            // For example, "2.9" gives 2, "-2.9" gives -2, "1e3" gives 1000, and "3e10" returns
            // the fallback.
            return d >= int.MinValue && d <= int.MaxValue ? (int)d : fallback;
        }

        public float GetFloat(string key, float fallback)
        {
            JsonValue value = Get(key, JsonKind.Number);
            // A float written by Set(float) reads back bit for bit. A longer value such as
            // 0.1000000001 is rounded to the nearest float.
            return value != null ? float.Parse(value.StringValue, CultureInfo.InvariantCulture) : fallback;
        }

        /// <summary>
        /// There is no conversion between kinds here: a string "true", a number or a JSON null
        /// under the key all give the fallback.
        /// </summary>
        public bool GetBool(string key, bool fallback) => Get(key, JsonKind.Bool)?._bool ?? fallback;

        public string GetString(string key, string fallback) => Get(key, JsonKind.String)?.StringValue ?? fallback;

        /// <summary>Reads a ulong kept as decimal text in a string, as SaveCodec writes the RNG state.</summary>
        public ulong GetUlong(string key, ulong fallback)
        {
            JsonValue value = Get(key, JsonKind.String);
            // NumberStyles.None accepts plain decimal digits only, so "-1", " 5", anything above
            // ulong.MaxValue, and a state stored as a JSON number all give the fallback.
            return value != null && ulong.TryParse(value.StringValue, NumberStyles.None, CultureInfo.InvariantCulture, out ulong n) ? n : fallback;
        }

        public List<JsonValue> GetArray(string key)
        {
            JsonValue value = Get(key, JsonKind.Array);
            // The list is a fresh copy, so adding or removing entries leaves this node unchanged,
            // but the element nodes are shared, not cloned. A missing or non-array key gives an
            // empty list, never null.
            return value != null ? new List<JsonValue>(value._items) : new List<JsonValue>();
        }

        /// <summary>The value under the key when it is of the given kind, else null.</summary>
        private JsonValue Get(string key, JsonKind kind)
        {
            JsonValue value = Get(key);
            return value != null && value.Kind == kind ? value : null;
        }

        internal void Write(StringBuilder sb, bool pretty, int depth)
        {
            switch (Kind)
            {
                case JsonKind.Bool: sb.Append(_bool ? "true" : "false"); break;
                case JsonKind.Number: sb.Append(StringValue); break;
                case JsonKind.String: WriteString(sb, StringValue); break;
                case JsonKind.Array:
                case JsonKind.Object:
                    bool isObject = Kind == JsonKind.Object;
                    int count = isObject ? _keys.Count : _items.Count;
                    sb.Append(isObject ? '{' : '[');
                    for (int i = 0; i < count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        // In pretty output each member starts on its own line, indented one level
                        // deeper than its bracket. For example, {"a":1} at depth 0 becomes {, then
                        // a line of two spaces and "a": 1, then }.
                        if (pretty) sb.Append('\n').Append(' ', (depth + 1) * 2);
                        if (isObject)
                        {
                            WriteString(sb, _keys[i]);
                            sb.Append(pretty ? ": " : ":");
                        }
                        (isObject ? _fields[_keys[i]] : _items[i]).Write(sb, pretty, depth + 1);
                    }
                    // The closing bracket gets its own line only when a member was written, so
                    // empty containers stay {} or [] even in pretty output.
                    if (pretty && count > 0) sb.Append('\n').Append(' ', depth * 2);
                    sb.Append(isObject ? '}' : ']');
                    break;
                default: sb.Append("null"); break;
            }
        }

        private static void WriteString(StringBuilder sb, string text)
        {
            sb.Append('"');
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ' || c > '~') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }

    public static class Json
    {
        public static string Serialize(JsonValue value, bool pretty)
        {
            var sb = new StringBuilder();
            (value ?? new JsonValue()).Write(sb, pretty, 0);
            return sb.ToString();
        }

        /// <summary>Reads one JSON document; anything but whitespace after it is an error.</summary>
        public static JsonValue Parse(string text)
        {
            // A null text is read as empty, so it fails with "ended early at position 0".
            var reader = new Reader(text ?? "");
            JsonValue value = reader.ReadValue();
            reader.SkipSpace();
            // Without this check, a valid prefix such as {"a":1}} or 1 2 would be accepted and the
            // rest dropped.
            if (reader.Pos < reader.Text.Length) throw reader.Error("unexpected text after the document");
            return value;
        }

        private sealed class Reader
        {
            public readonly string Text;
            /// <summary>
            /// Pos is the index of the next unread character. Error reports its current value, so
            /// the position in a message is where reading stopped.
            /// </summary>
            public int Pos;

            public Reader(string text) { Text = text; }

            public FormatException Error(string what) => new FormatException("JSON " + what + " at position " + Pos + ".");

            /// <summary>
            /// Only these four characters count as whitespace. Any other space character reaches
            /// ReadValue and fails there as an unexpected character.
            /// </summary>
            public void SkipSpace()
            {
                while (Pos < Text.Length && (Text[Pos] == ' ' || Text[Pos] == '\t' || Text[Pos] == '\n' || Text[Pos] == '\r')) Pos++;
            }

            public JsonValue ReadValue()
            {
                SkipSpace();
                if (Pos >= Text.Length) throw Error("ended early");
                char c = Text[Pos];
                if (c == '{') return ReadObject();
                if (c == '[') return ReadArray();
                if (c == '"') return JsonValue.Of(ReadString());
                // A number must begin with a minus or a digit, so +1 and .5 fall through to the
                // unexpected-character error.
                if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber();
                if (Word("true")) return JsonValue.Of(true);
                if (Word("false")) return JsonValue.Of(false);
                if (Word("null")) return JsonValue.Of((string)null);
                throw Error("unexpected character '" + c + "'");
            }

            private bool Word(string word)
            {
                // This matches the word as a prefix only. "trueish" reads as true and leaves
                // "ish", which then fails in EndOf or in Parse's trailing-text check.
                if (string.CompareOrdinal(Text, Pos, word, 0, word.Length) != 0) return false;
                Pos += word.Length;
                return true;
            }

            private JsonValue ReadObject()
            {
                JsonValue node = JsonValue.NewObject();
                Pos++;
                SkipSpace();
                if (Pos < Text.Length && Text[Pos] == '}') { Pos++; return node; }
                while (true)
                {
                    SkipSpace();
                    // After a comma the loop requires another key, so a trailing comma, as in
                    // {"a":1,}, fails here.
                    if (Pos >= Text.Length || Text[Pos] != '"') throw Error("expected a key");
                    string key = ReadString();
                    SkipSpace();
                    if (Pos >= Text.Length || Text[Pos] != ':') throw Error("expected ':'");
                    Pos++;
                    // Because Set replaces in place, a repeated key keeps its first position with
                    // the last value: {"a":1,"b":2,"a":3} reads as a=3, b=2.
                    node.Set(key, ReadValue());
                    if (EndOf('}')) return node;
                }
            }

            private JsonValue ReadArray()
            {
                JsonValue node = JsonValue.NewArray();
                Pos++;
                SkipSpace();
                if (Pos < Text.Length && Text[Pos] == ']') { Pos++; return node; }
                while (true)
                {
                    // A trailing comma, as in [1,], makes ReadValue meet the ] and fail as an
                    // unexpected character.
                    node.Add(ReadValue());
                    if (EndOf(']')) return node;
                }
            }

            /// <summary>After a member: true at the closing bracket, false after a comma.</summary>
            private bool EndOf(char close)
            {
                SkipSpace();
                if (Pos >= Text.Length) throw Error("ended early");
                char c = Text[Pos++];
                if (c == close) return true;
                if (c == ',') return false;
                // Stepping back makes the error position point at the offending character rather
                // than past it.
                Pos--;
                throw Error("expected ',' or '" + close + "'");
            }

            private string ReadString()
            {
                var sb = new StringBuilder();
                // Called with Pos on the opening quote; it returns with Pos just past the closing
                // quote.
                Pos++;
                while (true)
                {
                    if (Pos >= Text.Length) throw Error("string not closed");
                    char c = Text[Pos++];
                    if (c == '"') return sb.ToString();
                    // Raw characters below space must be escaped. Characters from space upward,
                    // non-ASCII included, are taken as they stand.
                    if (c < ' ') throw Error("control character in a string");
                    if (c != '\\') { sb.Append(c); continue; }
                    if (Pos >= Text.Length) throw Error("string not closed");
                    char e = Text[Pos++];
                    switch (e)
                    {
                        case '"': case '\\': case '/': sb.Append(e); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            // Checking that four characters remain makes a cut-off escape a
                            // FormatException rather than a Substring exception. Four hex digits
                            // give a code from 0 to 65535, which always fits a char.
                            if (Pos + 4 > Text.Length || !int.TryParse(Text.Substring(Pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                                throw Error("bad \\u escape");
                            sb.Append((char)code);
                            Pos += 4;
                            break;
                        default: throw Error("bad escape '\\" + e + "'");
                    }
                }
            }

            private JsonValue ReadNumber()
            {
                int start = Pos;
                while (Pos < Text.Length && "+-0123456789.eE".IndexOf(Text[Pos]) >= 0) Pos++;
                string text = Text.Substring(start, Pos - start);
                // The scan above is greedy over sign, digit, point and exponent characters, so 1-2
                // is taken whole and rejected here. The reported position is then just past the
                // scanned text.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) throw Error("bad number '" + text + "'");
                // The text is kept exactly as written, so -12.50 is written back as -12.50, and it
                // is parsed only when a typed getter asks for it.
                return JsonValue.Number(text);
            }
        }
    }
}

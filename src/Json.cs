/*
 * Reads and writes JSON, mapping objects to JsonObject, arrays to List<object>, strings, numbers
 * as JsonNumber that keep their original text, bool and null. Parse hands the text to a Parser
 * that walks it with one position index and a nesting counter, rejecting anything after the first
 * value. Serialize writes the same set of types back with sorted keys, two-space indentation and
 * CRLF line breaks, so a parsed document is written out in a stable form with its numbers
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SarSetup
{
    /// <summary>解析後的 JSON 物件；鍵比對區分大小寫。</summary>
    internal sealed class JsonObject : Dictionary<string, object>
    {
        /// <summary>
        /// The ordinal comparer makes "Name" and "name" distinct keys, both when parsing and when
        /// looking up.
        /// </summary>
        public JsonObject() : base(StringComparer.Ordinal)
        {
        }
    }

    /// <summary>保留原始文字的數字，寫回時不改格式。</summary>
    internal sealed class JsonNumber
    {
        /// <summary>
        /// Raw is stored unchecked; a value built here rather than by the parser is written out
        /// exactly as given.
        /// </summary>
        public JsonNumber(string raw)
        {
            Raw = raw;
        }

        public string Raw
        {
            get;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Float, so "1.5e3" gives 1500 whatever
        /// the machine's decimal separator.
        /// </summary>
        public bool TryGetDouble(out double value)
        {
            return double.TryParse(Raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The invariant culture keeps the text valid JSON, such as "-5", whatever the current
        /// culture.
        /// </summary>
        public static JsonNumber FromInt(int value)
        {
            return new JsonNumber(value.ToString(CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return Raw;
        }
    }

    internal sealed class JsonException : Exception
    {
        public JsonException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// 極簡的 JSON 解析／序列化。
    /// </summary>
    internal static class Json
    {
        /// <summary>
        /// Limit on nested objects plus arrays; deeper input fails with a JsonException instead of
        /// recursing further.
        /// </summary>
        private const int MaxDepth = 256;

        /// <summary>解析文件。回傳 <see cref="JsonObject"/> / <c>List&lt;object&gt;</c> / <c>string</c> / <see cref="JsonNumber"/> / <c>bool</c> / <c>null</c>。</summary>
        public static object Parse(string text)
        {
            return new Parser(text).ParseDocument();
        }

        /// <summary>序列化成鍵排序、兩格縮排的穩定輸出。</summary>
        public static string Serialize(object value)
        {
            // For example a JsonObject with "b" = 1 and "a" = an empty list becomes {, then "a":
            // [], then "b": 1, then }, each on its own line with the inner lines indented two
            // spaces, followed by a final CRLF.
            StringBuilder builder = new StringBuilder();
            Write(builder, value, 0);
            builder.Append("\r\n");
            return builder.ToString();
        }

        /// <summary>
        /// Only the types Parse produces are accepted; a plain int or double throws JsonException,
        /// so numbers must be wrapped in JsonNumber, for instance through FromInt.
        /// </summary>
        private static void Write(StringBuilder builder, object value, int indent)
        {
            if (value == null)
            {
                builder.Append("null");
            }
            else if (value is bool)
            {
                builder.Append((bool)value ? "true" : "false");
            }
            else if (value is JsonNumber)
            {
                builder.Append(((JsonNumber)value).Raw);
            }
            else if (value is string)
            {
                WriteString(builder, (string)value);
            }
            else if (value is JsonObject)
            {
                WriteObject(builder, (JsonObject)value, indent);
            }
            else if (value is List<object>)
            {
                WriteArray(builder, (List<object>)value, indent);
            }
            else
            {
                throw new JsonException("無法寫成 JSON 的值：" + value.GetType().Name);
            }
        }

        private static void WriteObject(StringBuilder builder, JsonObject obj, int indent)
        {
            builder.Append('{');
            bool first = true;
            // Keys are written in ordinal order regardless of insertion order, so equal content
            // always gives identical output.
            foreach (string key in obj.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                if (!first)
                {
                    builder.Append(',');
                }
                first = false;
                NewLine(builder, indent + 1);
                WriteString(builder, key);
                builder.Append(": ");
                Write(builder, obj[key], indent + 1);
            }
            // Empty objects and arrays close on the same line, giving {} and [] rather than a
            // blank line.
            if (obj.Count > 0)
            {
                NewLine(builder, indent);
            }
            builder.Append('}');
        }

        private static void WriteArray(StringBuilder builder, List<object> array, int indent)
        {
            builder.Append('[');
            for (int i = 0; i < array.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(',');
                }
                NewLine(builder, indent + 1);
                Write(builder, array[i], indent + 1);
            }
            if (array.Count > 0)
            {
                NewLine(builder, indent);
            }
            builder.Append(']');
        }

        private static void NewLine(StringBuilder builder, int indent)
        {
            builder.Append("\r\n").Append(' ', indent * 2);
        }

        private static void WriteString(StringBuilder builder, string text)
        {
            builder.Append('"');
            foreach (char ch in text)
            {
                switch (ch)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    // '/' is written as \/, which JSON allows and Parse reads back.
                    case '/': builder.Append("\\/"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (ch < ' ' || ch == 127)
                        {
                            builder.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(ch);
                        }
                        break;
                }
            }
            builder.Append('"');
        }

        /// <summary>以位置為基礎的遞迴下降解析器。</summary>
        private sealed class Parser
        {
            private readonly string text;
            /// <summary>
            /// pos is the index of the next unread character and is shared by every parse method;
            /// depth counts the objects and arrays currently open.
            /// </summary>
            private int pos;
            private int depth;

            public Parser(string text)
            {
                // A null document is treated as empty text, which then fails in ParseValue as
                // incomplete JSON.
                this.text = text ?? "";
            }

            public object ParseDocument()
            {
                SkipWhitespace();
                object value = ParseValue();
                SkipWhitespace();
                // Trailing whitespace is allowed but any other leftover text fails; "01", for
                // example, parses 0 and then stops at the 1.
                if (pos < text.Length)
                {
                    throw Error("JSON 結尾之後還有多餘的內容");
                }
                return value;
            }

            private JsonException Error(string message)
            {
                // Reports a 1-based character position, pos + 1, and is returned rather than
                // thrown so callers write throw Error(...).
                return new JsonException(message + "（第 " + (pos + 1).ToString() + " 個字元）");
            }

            private void SkipWhitespace()
            {
                // Only the four JSON whitespace characters are skipped; other Unicode spaces cause
                // an error.
                while (pos < text.Length && (text[pos] == ' ' || text[pos] == '\t'
                    || text[pos] == '\r' || text[pos] == '\n'))
                {
                    pos++;
                }
            }

            /// <summary>
            /// Dispatches on the first character only; the called methods check the rest.
            /// </summary>
            private object ParseValue()
            {
                if (pos >= text.Length)
                {
                    throw Error("JSON 不完整");
                }
                char ch = text[pos];
                if (ch == '{')
                {
                    return ParseObject();
                }
                if (ch == '[')
                {
                    return ParseArray();
                }
                if (ch == '"')
                {
                    return ParseString();
                }
                if (ch == 't')
                {
                    ExpectLiteral("true");
                    return true;
                }
                if (ch == 'f')
                {
                    ExpectLiteral("false");
                    return false;
                }
                if (ch == 'n')
                {
                    ExpectLiteral("null");
                    return null;
                }
                if (ch == '-' || (ch >= '0' && ch <= '9'))
                {
                    return ParseNumber();
                }
                throw Error("無法辨識的字元「" + ch + "」");
            }

            private void ExpectLiteral(string literal)
            {
                // Compares the whole literal at pos, so "trux" or "nul" is rejected; pos moves
                // only on a match.
                if (string.CompareOrdinal(text, pos, literal, 0, literal.Length) != 0)
                {
                    throw Error("無法辨識的內容");
                }
                pos += literal.Length;
            }

            private void Enter()
            {
                // Each object or array increments depth on entry and decrements it on a successful
                // close; an error abandons the whole parse, so depth need not be restored.
                if (++depth > MaxDepth)
                {
                    throw Error("JSON 巢狀層數太多");
                }
            }

            private JsonObject ParseObject()
            {
                Enter();
                JsonObject obj = new JsonObject();
                // Skips the opening brace, which ParseValue has already seen.
                pos++;
                SkipWhitespace();
                // An immediate } returns an empty object; after that a trailing comma, as in
                // {"a":1,}, fails because the loop then demands a quoted key.
                if (pos < text.Length && text[pos] == '}')
                {
                    pos++;
                    depth--;
                    return obj;
                }
                while (true)
                {
                    SkipWhitespace();
                    if (pos >= text.Length || text[pos] != '"')
                    {
                        throw Error("物件裡應該是以雙引號開頭的鍵");
                    }
                    string key = ParseString();
                    SkipWhitespace();
                    if (pos >= text.Length || text[pos] != ':')
                    {
                        throw Error("鍵後面應該是冒號");
                    }
                    pos++;
                    SkipWhitespace();
                    // A repeated key overwrites the earlier value, so {"a":1,"a":2} yields a = 2.
                    obj[key] = ParseValue();
                    SkipWhitespace();
                    if (pos < text.Length && text[pos] == ',')
                    {
                        pos++;
                        continue;
                    }
                    break;
                }
                if (pos < text.Length && text[pos] == '}')
                {
                    pos++;
                    depth--;
                    return obj;
                }
                throw Error("物件裡應該是逗號或右大括號");
            }

            private List<object> ParseArray()
            {
                Enter();
                List<object> array = new List<object>();
                pos++;
                SkipWhitespace();
                if (pos < text.Length && text[pos] == ']')
                {
                    pos++;
                    depth--;
                    return array;
                }
                while (true)
                {
                    // A trailing comma such as [1,] fails in ParseValue on the ], which is not a
                    // value start.
                    SkipWhitespace();
                    array.Add(ParseValue());
                    SkipWhitespace();
                    if (pos < text.Length && text[pos] == ',')
                    {
                        pos++;
                        continue;
                    }
                    break;
                }
                if (pos < text.Length && text[pos] == ']')
                {
                    pos++;
                    depth--;
                    return array;
                }
                throw Error("陣列裡應該是逗號或右中括號");
            }

            private string ParseString()
            {
                StringBuilder builder = new StringBuilder();
                pos++;
                while (true)
                {
                    if (pos >= text.Length)
                    {
                        throw Error("字串沒有結束的雙引號");
                    }
                    // pos advances past each character before it is examined, so on return it sits
                    // just after the closing quote.
                    char ch = text[pos++];
                    if (ch == '"')
                    {
                        return builder.ToString();
                    }
                    // Raw control characters below U+0020 must be escaped inside strings; DEL is
                    // accepted unescaped.
                    if (ch < ' ')
                    {
                        throw Error("字串裡有未跳脫的控制字元");
                    }
                    if (ch != '\\')
                    {
                        builder.Append(ch);
                        continue;
                    }
                    if (pos >= text.Length)
                    {
                        throw Error("字串沒有結束的雙引號");
                    }
                    char escape = text[pos++];
                    switch (escape)
                    {
                        case '"': builder.Append('"'); break;
                        case '\\': builder.Append('\\'); break;
                        case '/': builder.Append('/'); break;
                        case 'b': builder.Append('\b'); break;
                        case 'f': builder.Append('\f'); break;
                        case 'n': builder.Append('\n'); break;
                        case 'r': builder.Append('\r'); break;
                        case 't': builder.Append('\t'); break;
                        case 'u': builder.Append(ParseHex4()); break;
                        default:
                            throw Error("無法辨識的跳脫字元「\\" + escape + "」");
                    }
                }
            }

            private char ParseHex4()
            {
                if (pos + 4 > text.Length)
                {
                    throw Error("\\u 後面要有 4 個十六進位數字");
                }
                int value;
                if (!int.TryParse(text.Substring(pos, 4), NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out value))
                {
                    throw Error("\\u 後面要有 4 個十六進位數字");
                }
                pos += 4;
                return (char)value;
            }

            /// <summary>
            /// Follows JSON's number grammar: optional minus, a lone 0 or digits starting 1-9,
            /// optional fraction, optional exponent. For "-12.5e+3" it reads '-', "12", ".5" and
            /// "e+3" and keeps the whole text as Raw; a leading '+' or '.' never reaches here
            /// because ParseValue does not dispatch them.
            /// </summary>
            private JsonNumber ParseNumber()
            {
                int start = pos;
                if (text[pos] == '-')
                {
                    pos++;
                }
                // 照 JSON 規範：0 不能後面再接數字（"01" 拒絕）。
                if (pos < text.Length && text[pos] == '0')
                {
                    pos++;
                }
                else if (!ReadDigits())
                {
                    throw Error("數字格式錯誤");
                }
                if (pos < text.Length && text[pos] == '.')
                {
                    pos++;
                    if (!ReadDigits())
                    {
                        throw Error("數字格式錯誤");
                    }
                }
                if (pos < text.Length && (text[pos] == 'e' || text[pos] == 'E'))
                {
                    pos++;
                    if (pos < text.Length && (text[pos] == '+' || text[pos] == '-'))
                    {
                        pos++;
                    }
                    if (!ReadDigits())
                    {
                        throw Error("數字格式錯誤");
                    }
                }
                return new JsonNumber(text.Substring(start, pos - start));
            }

            private bool ReadDigits()
            {
                int start = pos;
                while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9')
                {
                    pos++;
                }
                // True when at least one digit was consumed; callers use this to reject "1." or
                // "1e".
                return pos > start;
            }
        }
    }
}

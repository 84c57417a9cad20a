/*
 * Writes and reads delimited text that uses double-quote quoting. Quote wraps a field only when it
 * must. Read is a lazy character-by-character state machine that yields each row as a list of
 * strings. It rejects rows with more than Book.Columns fields, fields over 32,767 characters and
 * malformed quoting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace wellavel
{
    public static class Delimited
    {
        /// <summary>
        /// An empty value also gets quotes, giving "". Embedded quotes are doubled, so a"b is
        /// written as "a""b".
        /// </summary>
        public static string Quote(string value, char delimiter)
        {
            return value.Length > 0 && value.IndexOfAny(new[] { '"', delimiter, '\r', '\n' }) < 0
                ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Exceptions surface during enumeration, after earlier rows have already been yielded.
        /// </summary>
        public static IEnumerable<List<string>> Read(TextReader reader, char delimiter)
        {
            var row = new List<string>();
            var field = new StringBuilder();
            // quoted: inside a quoted field. wasQuoted: a closing quote was seen, so only a
            // delimiter or line end may follow. pending: characters were read since the last
            // yielded row.
            bool quoted = false, wasQuoted = false, pending = false;
            int next;
            while ((next = reader.Read()) >= 0)
            {
                char c = (char)next;
                pending = true;
                if (quoted)
                {
                    // Inside quotes, delimiters and line breaks are literal, and a doubled quote
                    // adds one quote.
                    if (c != '"') field.Append(c);
                    else if (reader.Peek() == '"') { reader.Read(); field.Append('"'); }
                    else { quoted = false; wasQuoted = true; }
                }
                else if (c == delimiter || c == '\r' || c == '\n')
                {
                    row.Add(field.ToString());
                    if (row.Count > Book.Columns) throw new InvalidDataException("A row exceeds the 200 column limit.");
                    field.Clear(); wasQuoted = false;
                    if (c != delimiter)
                    {
                        // CRLF counts as one line end, and a lone CR or LF also ends a row. A
                        // blank line yields a row holding one empty field.
                        if (c == '\r' && reader.Peek() == '\n') reader.Read();
                        yield return row;
                        row = new List<string>();
                        pending = false;
                    }
                }
                else if (wasQuoted) throw new InvalidDataException("Unexpected text following a quoted field.");
                else if (c == '"' && field.Length == 0) quoted = true;
                else field.Append(c);
                if (field.Length > 32767) throw new InvalidDataException("A delimited field exceeds 32,767 characters.");
            }
            if (quoted) throw new InvalidDataException("A quoted field was left open.");
            // When the input ends with a line break, no extra empty row is added; empty input
            // yields no rows.
            if (!pending) yield break;
            row.Add(field.ToString());
            if (row.Count > Book.Columns) throw new InvalidDataException("A row exceeds the 200 column limit.");
            yield return row;
        }
    }
}

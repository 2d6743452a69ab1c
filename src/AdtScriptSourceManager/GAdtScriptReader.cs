/*
 * Decodes a whole script up front and records, for each char, the byte offset where it starts, so
 * char-by-char reading can report and seek by byte positions. The constructor detects the
 * encoding, decodes the bytes after the byte-order mark and builds the offset table. Read and Peek
 * then walk a char index over the text, and Read also moves the char, line and in-line counters
 * and echoes each char into command_text_orig. Seek maps a byte offset back to a char index
 * through the table and leaves the counters for the caller to set again with the Set_ methods.
 */
using System;
using System.Text;

namespace Telvovio.Support.AdtScriptSourceManager
{
    /// <summary>
    /// Reads one script's bytes. The encoding comes from the byte-order mark, else UTF-8.
    /// Positions are byte offsets in the script.
    /// </summary>
    public class GAdtScriptReader : IGAdtScriptReader
    {
        private readonly string _text;
        // _offsets[i] is the byte offset where char i starts; the last item is the byte length.
        private readonly long[] _offsets;
        /// <summary>
        /// Index into _text; it equals _text.Length at the end, which is why _offsets has one item
        /// more than the text.
        /// </summary>
        private int _pos = 0;
        private char _last_char = ' ';
        private int _akt_char_num = 0;
        private int _akt_line_num = 0;
        private int _akt_line_char_num = 0;

        public GAdtScriptReader(string a_script_name, byte[] a_bytes)
        {
            script_name = a_script_name;
            command_text_orig = new StringBuilder();
            encoding = DetectEncoding(a_bytes, out int preamble);
            _text = encoding.GetString(a_bytes, preamble, a_bytes.Length - preamble);
            _offsets = new long[_text.Length + 1];
            // Offsets start after the byte-order mark, so positions include it. For a UTF-8 script
            // with a mark and the text "aé", the table is 3, 4, then the byte length 6, since 'é'
            // takes two bytes.
            long offset = preamble;
            for (int i = 0; i < _text.Length; i++)
            {
                _offsets[i] = offset;
                // A surrogate pair is counted whole on its first half.
                if (char.IsSurrogatePair(_text, i))
                    offset += encoding.GetByteCount(_text.Substring(i, 2));
                else if (!char.IsLowSurrogate(_text[i]))
                    offset += GetByteCountForChar(_text[i]);
            }
            _offsets[_text.Length] = a_bytes.Length;
        }

        /// <summary>
        /// The encoding named by the byte-order mark, else UTF-8; a_preamble is the mark's length.
        /// </summary>
        public static Encoding DetectEncoding(byte[] a_bytes, out int a_preamble)
        {
            // Marks are tried in this order and the first match wins; an empty or unmarked array
            // falls through to UTF-8 without a mark and a preamble of 0.
            foreach (Encoding e in new Encoding[] { new UTF8Encoding(true), new UnicodeEncoding(false, true), new UnicodeEncoding(true, true), new UTF32Encoding(false, true) })
            {
                byte[] p = e.GetPreamble();
                // The length check keeps AsSpan from slicing past the end of an array shorter than
                // the mark.
                if (a_bytes.Length >= p.Length && a_bytes.AsSpan(0, p.Length).SequenceEqual(p))
                {
                    a_preamble = p.Length;
                    return e;
                }
            }
            a_preamble = 0;
            return new UTF8Encoding(false);
        }

        public string script_name { get; }

        public Encoding encoding { get; }

        public StringBuilder command_text_orig { get; set; }

        public bool EndOfStream
        {
            get { return _pos >= _text.Length; }
        }

        public long stream_position
        {
            get { return _offsets[_pos]; }
        }

        public long stream_position_peek
        {
            // The offset just past the next char, clamped to the end offset when no char is left.
            get { return _offsets[Math.Min(_pos + 1, _text.Length)]; }
        }

        public long stream_end_position
        {
            get { return _offsets[_text.Length]; }
        }

        public string percent_position
        {
            // Whole percent of the byte length, truncated; for the marked "aé" example the start
            // position 3 of 6 gives "50". A zero length gives an empty string instead of a
            // division by zero.
            get { return stream_end_position == 0 ? "" : (stream_position * 100 / stream_end_position).ToString(); }
        }

        public int akt_char_num
        {
            get { return _akt_char_num; }
        }

        public int akt_line_num
        {
            get { return _akt_line_num; }
        }

        public int akt_line_char_num
        {
            get { return _akt_line_char_num; }
        }

        /// <summary>
        /// Returns the next char and appends it to command_text_orig; '\0' at the end.
        /// </summary>
        public char Read()
        {
            // At the end nothing is appended and no counter moves.
            if (EndOfStream)
                return '\0';
            char c = _text[_pos++];
            command_text_orig.Append(c);
            _akt_char_num++;
            // In CR LF only the LF ends the line, so CR LF, a lone LF and a lone CR (also one at
            // the very end, where Peek is null) each advance akt_line_num once. A CR never counts
            // as a char of the line.
            if (c == '\n' || (c == '\r' && Peek() != '\n'))
            {
                _akt_line_num++;
                _akt_line_char_num = 0;
            }
            else if (c != '\r')
            {
                _akt_line_char_num++;
            }
            _last_char = c;
            return c;
        }

        public char? Peek()
        {
            if (EndOfStream)
                return null;
            return _text[_pos];
        }

        public int GetByteCountForChar(char a_char)
        {
            return encoding.GetByteCount(new char[] { a_char });
        }

        /// <summary>
        /// Makes the next Read return the char that starts at byte a_position.
        /// </summary>
        public void Seek(long a_position, long a_position_peek)
        {
            // BinarySearch returns the index of an exact char start, or else the complement of the
            // next larger offset. With offsets 3, 4, 6, Seek(4) lands on index 1 and Seek(5) lands
            // on index 2, the end.
            int i = Array.BinarySearch(_offsets, a_position);
            _pos = i >= 0 ? i : ~i;
        }

        public void Set_akt_char_num(int a_value)
        {
            _akt_char_num = a_value;
        }

        public void Set_akt_line_char_num(int a_value)
        {
            _akt_line_char_num = a_value;
        }

        public void Set_akt_line_num(int a_value)
        {
            _akt_line_num = a_value;
        }

        public void Set_last_char(char a_char)
        {
            _last_char = a_char;
        }

        public void Dispose()
        {
        }
    }
}

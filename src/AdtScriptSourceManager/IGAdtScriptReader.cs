/*
 * Declares a reader that walks one script char by char while reporting byte positions within the
 * script, along with char and line counters. Seek moves to a given byte position, and the Set_
 * members let a caller restore the counters and the last char that belong with that position.
 */
using System;
using System.Text;

namespace Telvovio.Support.AdtScriptSourceManager
{
    /// <summary>
    /// Reads one script char by char, keeping byte positions and line counters.
    /// </summary>
    public interface IGAdtScriptReader : IDisposable
    {
        string script_name { get; }
        Encoding encoding { get; }
        StringBuilder command_text_orig { get; set; }
        bool EndOfStream { get; }
        long stream_position { get; }
        long stream_position_peek { get; }
        long stream_end_position { get; }
        string percent_position { get; }
        int akt_char_num { get; }
        int akt_line_num { get; }
        int akt_line_char_num { get; }

        char Read();
        char? Peek();
        int GetByteCountForChar(char a_char);
        void Seek(long a_position, long a_position_peek);
        void Set_akt_char_num(int a_value);
        void Set_akt_line_char_num(int a_value);
        void Set_akt_line_num(int a_value);
        void Set_last_char(char a_char);
    }
}

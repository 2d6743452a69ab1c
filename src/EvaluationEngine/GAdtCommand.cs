/*
 * Holds one script command as the reader produced it, together with what happens when it runs. The
 * constructor fixes the text, the symbol table and the position fields. GAdtSqlEngine later fills
 * command_text_sql, command_log_sql_text, command_sql_in_arguments and durationSql, and
 * GAdtException keeps the command to say where an error happened. Timing runs as CommandStarted,
 * then CommandStoped or CommandStopedWithError. The stopwatch is never stopped, so each stop call
 * records the time since the latest start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// One command read from a script: its text, the symbols taken out of it, where it stands
    /// and how long it ran.
    /// </summary>
    public class GAdtCommand
    {
        /// <summary>
        /// The reader makes DDL for directives and DDSL for SQL; AdtCommand and SqlCommand are
        /// the same two values under the names ExecuteCommand uses.
        /// </summary>
        public enum CommandBaseTypeEnum
        {
            Base,
            ADT,
            DDL,
            DDSL,
            AdtCommand = DDL,
            SqlCommand = DDSL
        }

        /// <summary>
        /// Null until CommandStarted runs, and replaced by a new stopwatch on each later call.
        /// </summary>
        private Stopwatch _stopwatch;

        public GAdtCommand(CommandBaseTypeEnum a_type, string a_command_type, string a_command_text, string a_command_text_orig, string a_script_name, string a_script_stack,
                           long a_stream_position, long a_stream_position_peek, long a_stream_end_position,
                           int a_from_char, int a_to_char, int a_from_line, int a_to_line, int a_from_line_char, int a_to_line_char,
                           Dictionary<string, object> a_symbols)
        {
            command_base_type = a_type;
            command_type = a_command_type;
            command_text = a_command_text;
            command_text_orig = a_command_text_orig;
            // Starts out equal to the original text; unlike command_text_orig, it can be replaced
            // later.
            command_log_text = a_command_text_orig;
            script_name = a_script_name;
            script_stack = a_script_stack;
            stream_position = a_stream_position;
            stream_position_peek = a_stream_position_peek;
            stream_end_position = a_stream_end_position;
            from_char = a_from_char;
            to_char = a_to_char;
            from_line = a_from_line;
            to_line = a_to_line;
            from_line_char = a_from_line_char;
            to_line_char = a_to_line_char;
            symbols = a_symbols;
        }

        public CommandBaseTypeEnum command_base_type { get; }
        public string command_type { get; set; }
        public string command_text { get; }
        public string command_text_orig { get; }
        public string command_text_sql { get; set; }
        public string command_log_text { get; set; }
        public string command_log_sql_text { get; set; }
        public string command_sql_in_arguments { get; set; }
        public string script_name { get; }
        public string script_stack { get; }
        public long stream_position { get; }
        public long stream_position_peek { get; }
        public long stream_end_position { get; }
        public int from_char { get; }
        public int to_char { get; }
        public int from_line { get; }
        public int to_line { get; }
        public int from_line_char { get; }
        public int to_line_char { get; }
        /// <summary>
        /// The caller's dictionary is kept by reference, so the caller's later changes show up
        /// here.
        /// </summary>
        public Dictionary<string, object> symbols { get; }
        public Exception Error { get; set; }
        public CancellationToken cancel_token { get; set; }
        public int task_id { get; set; }
        public string profil { get; set; }
        public TimeSpan? duration { get; set; }
        public TimeSpan? durationSql { get; set; }

        /// <summary>
        /// Returns duration, which stays null until a stop call follows a start.
        /// </summary>
        public TimeSpan? trvani_prikazu
        {
            get { return duration; }
        }

        /// <summary>
        /// Returns durationSql, which GAdtSqlEngine sets after every SQL run, including failed
        /// ones.
        /// </summary>
        public TimeSpan? trvani_prikazu_sql
        {
            get { return durationSql; }
        }

        public void CommandStarted()
        {
            _stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Does nothing before CommandStarted; calling it again overwrites duration with the longer
        /// elapsed time.
        /// </summary>
        public void CommandStoped()
        {
            if (_stopwatch != null)
                duration = _stopwatch.Elapsed;
        }

        /// <summary>
        /// Error is set even when no start was recorded and duration stays null.
        /// </summary>
        public void CommandStopedWithError(Exception a_exc)
        {
            CommandStoped();
            Error = a_exc;
        }
    }
}

/*
 * Turns the next stretch of script text from the shared reader into one GAdtCommand. It returns
 * null when only whitespace, comments and bare separators remain before the end of the stream. A
 * first pass skips blanks, '--' line comments and '#region' lines until it finds either a '--#'
 * directive or a word that IsFirstCharForSqlCommand accepts, and it names the command from that
 * first word. A second pass reads the rest of the command up to its end. It swaps string
 * constants, bind arguments and trailing comments for generated symbol names, whose values go into
 * a dictionary handed to the command, and in directives it resolves '@(name)' attributes against
 * the evaluation engine's globals and variables. Syntax problems are thrown as
 * GAdtInvalidSyntaxException or GAdtInvalidArgumentException, and any GAdtException raised inside
 * carries a command describing the position reached.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Telvovio.Support.EvaluationEngine;
using Telvovio.Support.Database;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.General;

namespace Telvovio.Support.ScriptEngine
{
    public partial class GScriptEngine : IDisposable
    {
        /// <summary>
        /// Reads one command from the reader's current position and leaves the reader just past the
        /// character that ended it, so repeated calls walk the script command by command. The
        /// returned command is typed DDL when a directive opened it and DDSL when an SQL word did;
        /// Base is used only for commands attached to exceptions. Returns null when the stream ends
        /// before any command text was collected.
        /// </summary>
        public GAdtCommand ReadNextCommand_internal()
        {
            // Stays null unless a complete command is built at the end or an error path fills it
            // in just before throwing; the null return is what a caller sees once the script holds
            // no further command.
            GAdtCommand result = null;
            // Maps each generated symbol name (Con., Bin., Com. and _cu prefixes) to the text it
            // replaced; the command text refers to these names instead of the original literals,
            // comments and arguments.
            Dictionary<string, object> symbols = new Dictionary<string, object>();
            // Normalised command text: the head word with one trailing space, then the body with
            // literals swapped for symbol names and, in directive text, runs of blanks collapsed
            // to one.
            StringBuilder ret_command_text = new StringBuilder();
            // Scratch buffer reused in turn for the current string constant, bind argument name,
            // attribute name or comment body; each consumer clears it once the symbol or
            // substitution is made.
            string string_value = "";
            // Text of a ':VAL.' expression, gathered from 'VAL.' up to and including its closing
            // ')'.
            string argument_expression = "";
            string tmp_symbol_name = "";
            // String constant and comment symbols are numbered by symbols.Count + 1, so their
            // numbering is shared across every symbol kind stored for this command and a new
            // number is never one already in use.
            int symbol_number = 0;
            // Starts as a blank so that lastc is a blank for the first character read; lastc is
            // consulted for the N and '$' prefixes in front of a string.
            char c = ' ';
            // Null once the stream has no further character; several branches use that to emit a
            // pending symbol at once because the loop will not run again.
            char? nextc = null;
            char? lastc = null;
            // When set, the second pass handles the current c again instead of reading a new
            // character; used when one character ends a token and must also be seen by the next
            // check, such as the ';' that closes a head word.
            bool reread_c = false;
            // Quote character that opened the current string constant, or a blank when no string
            // is open.
            char string_constant_sign = ' ';
            bool string_const_start = false;
            // Set when the opening quote directly follows an N, which selects the Con._csn symbol
            // prefix for that constant.
            bool string_const_with_N = false;
            // True once a blank has been emitted after a word; directive text then drops further
            // blanks, and the head word loops stop.
            bool word_ended = true;
            // Set by a single '-' and cleared by most other characters, so only two dashes in a
            // row are taken as the start of a '--' comment or directive.
            bool comment = false;
            // Set after a backslash; inside a string it makes the next quote part of the value,
            // and outside one it stops a following quote from opening a string.
            bool string_constant_escape = false;
            // Set after a lone single quote inside a string, so that a second quote is treated as
            // the doubled-quote form rather than the end of the string.
            bool string_constant_in_constant = false;
            // True while inside a ':VAL.' expression; its characters, and the symbol names of
            // strings inside it, go to argument_expression until ')'.
            bool Bin_in_const = false;
            // True after a ':' followed by V or v, while a bind argument name is being collected
            // into string_value.
            bool argument_start = false;
            // True between '@(' and ')' in directive text while the attribute name is collected.
            bool attribute_start = false;
            // Stops both passes; set early for directives that take no argument, so the second
            // pass leaves before reading a single character.
            bool command_end = false;
            // Set when an SQL word opened the command; it selects the DDSL command type for the
            // body.
            bool previous_is_command = false;
            string command_name = "";
            // Set for LET and SET directives until their first '='; while set, '@(name)' defines a
            // variable instead of reading its value.
            bool vyraz_let = false;
            // The argument_* values hold the reader's position when the command, or an error, is
            // cut off; the first_char_* values hold where the head word began. Both sets go into
            // every GAdtCommand built here.
            int argument_column = 0;
            int argument_line = 0;
            int argument_line_end = 0;
            int first_char_column = 0;
            int first_char_line = 0;
            int first_char_line_char = 0;
            // Byte offsets in the stream: the start of the head, and for directives also the peek
            // position, both moved back to the first '-'.
            long start_stream_pos = 0;
            long end_stream_pos = 0;
            long command_start_position = 0;
            long command_end_position = 0;

            // Reset per call, so Bin._cv, Bin._ca and _cu symbol numbers start from 1 within each
            // command.
            m_argument_count = 0;
            // Starts a fresh buffer for the command's original text on the shared reader; it is
            // replaced again once the head word is found.
            _AdtScriptReader.command_text_orig = new StringBuilder();
            try
            {
                nextc = _AdtScriptReader.Peek();

                // First pass: consumes characters until a command head is found and the loop is
                // left with break, or the stream ends; each branch handles one kind of leading
                // character, and the order of the checks decides which branch a '-' reaches.
                while (!_AdtScriptReader.EndOfStream && !command_end)
                {
                    // Position before c is read; used as the start offset of an SQL command.
                    start_stream_pos = _AdtScriptReader.stream_position;

                    lastc = c;
                    c = _AdtScriptReader.Read();
                    nextc = _AdtScriptReader.Peek();
                    // Whitespace between commands is skipped. A blank while a single '-' is still
                    // pending is rejected, since only '--' may open a comment or directive.
                    if (c == ' ' || c == '\t' || c == '\r' || c == '\n')
                    {
                        if (comment)
                        {
                            argument_column = _AdtScriptReader.akt_char_num;
                            argument_line = _AdtScriptReader.akt_line_num;
                            argument_line_end = _AdtScriptReader.akt_line_char_num;
                            result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                            throw new GAdtInvalidSyntaxException(21370055, 21300108, result, "-");
                        }
                        comment = false;
                    }
                    else if (c == '-' & comment && nextc!=null && nextc == '#')
                    {
                        if (ret_command_text.Length > 0)
                        {
                            argument_column = _AdtScriptReader.akt_char_num;
                            argument_line = _AdtScriptReader.akt_line_num;
                            argument_line_end = _AdtScriptReader.akt_line_char_num;
                            result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                            throw new GAdtInvalidSyntaxException(21370053, 21300107, result);
                        }
                        else
                        {
                            // Moves the start offsets back over the two dashes already read, using
                            // the reader's byte count for '-' so the offset follows the stream's
                            // encoding; the column values likewise step back by 2.
                            start_stream_pos = _AdtScriptReader.stream_position - _AdtScriptReader.GetByteCountForChar('-') - _AdtScriptReader.GetByteCountForChar('-');
                            end_stream_pos = _AdtScriptReader.stream_position_peek - _AdtScriptReader.GetByteCountForChar('-') - _AdtScriptReader.GetByteCountForChar('-');
                            command_start_position = start_stream_pos;
                            command_end_position = end_stream_pos;
                            first_char_column = _AdtScriptReader.akt_char_num - 2;
                            first_char_line = _AdtScriptReader.akt_line_num;
                            first_char_line_char = _AdtScriptReader.akt_line_char_num - 2;
                            // The directive's original text restarts with the two dashes consumed
                            // before the directive was recognised.
                            _AdtScriptReader.command_text_orig = new StringBuilder();
                            _AdtScriptReader.command_text_orig.Append("--");
                            ret_command_text.Append("--");
                            word_ended = false;
                            // Reads the directive word after '--'. A ';' or blank ends it with one
                            // appended space, and a ';' is also flagged to be handled again; a '('
                            // ends it and stays part of the word. For '--##IF x' this leaves
                            // '--##IF '.
                            do
                            {
                                lastc = c;
                                c = _AdtScriptReader.Read();

                                if (c == ';')
                                {
                                    ret_command_text.Append(' ');
                                    word_ended = true;
                                    reread_c = true;
                                }
                                else if (c == '\n' || c == '\r' || c == ' ' || c == '\t')
                                {
                                    // The loop condition stops at the first blank, so exactly one
                                    // space is appended however many blanks follow.
                                    if (word_ended) continue;
                                    else
                                    {
                                        ret_command_text.Append(' ');
                                        word_ended = true;
                                        continue;
                                    }
                                }
                                else if (c == '(')
                                {
                                    // A '(' ends the word and is kept, so '--##CATCH(e)' yields
                                    // '--##CATCH(' and is named by the prefix checks further down
                                    // rather than by the exact table.
                                    if (!word_ended)
                                    {
                                        ret_command_text.Append(c);
                                        word_ended = true;
                                    }
                                }
                                else ret_command_text.Append(c);

                            } while (!_AdtScriptReader.EndOfStream && !word_ended);

                            // Case-insensitive lookup: the upper-cased word is switched first on
                            // its length, then on one character index that differs among words of
                            // that length, and only then compared in full. Example: '--##ELSEIF '
                            // has length 11 and 'S' at index 6, so only the ELSEIF comparison
                            // runs.
                            string command_cname = ret_command_text.ToString().ToUpper();
                            switch (command_cname.Length)
                            {
                                case 5:
                                    if (command_cname == "--## ")
                                    {
                                        // '--## ' with nothing after the hashes names a FUNCTION
                                        // command.
                                        command_name = "FUNCTION";
                                    }
                                    break;
                                case 7:
                                    if (command_cname == "--##IF ")
                                    {
                                        command_name = "IF";
                                    }
                                    break;
                                case 8:
                                    // For length 8 the character at index 4 tells LET, SET and TRY
                                    // apart.
                                    switch (command_cname[4])
                                    {
                                        case 'L':
                                            if (command_cname == "--##LET ")
                                            {
                                                // LET and SET share the name LET; both treat
                                                // '@(name)' before the '=' as a variable to define.
                                                vyraz_let = true;
                                                command_name = "LET";
                                            }
                                            break;
                                        case 'S':
                                            if (command_cname == "--##SET ")
                                            {
                                                vyraz_let = true;
                                                command_name = "LET";
                                            }
                                            break;
                                        case 'T':
                                            if (command_cname == "--##TRY ")
                                            {
                                                // TRY takes no argument: command_end makes the
                                                // second pass stop at once, so the command is just
                                                // the word.
                                                command_end = true;
                                                command_name = "TRY";
                                                _AdtScriptReader.command_text_orig.Remove(_AdtScriptReader.command_text_orig.Length - 1, 1);//# odstranit mezeru - puvodni
                                                reread_c = true;
                                            }
                                            break;
                                    }
                                    break;
                                case 9:
                                    switch (command_cname[5])
                                    {
                                        case 'A':
                                            if (command_cname == "--##HALT ")
                                            {
                                                // HALT, STOP, EXIT, KONEC and the other directives
                                                // that set command_end likewise end with their word
                                                // and read no argument.
                                                command_end = true;
                                                command_name = "HALT";
                                                reread_c = true;
                                            }
                                            break;
                                        case 'L':
                                            if (command_cname == "--##ELSE ")
                                            {
                                                command_end = true;
                                                command_name = "ELSE";
                                                _AdtScriptReader.command_text_orig.Remove(_AdtScriptReader.command_text_orig.Length - 1, 1);//# odstranit mezeru - puvodni
                                                reread_c = true;
                                            }
                                            break;
                                        case 'T':
                                            if (command_cname == "--##STOP ")
                                            {
                                                command_end = true;
                                                command_name = "STOP";
                                                reread_c = true;
                                            }
                                            break;
                                        case 'X':
                                            if (command_cname == "--##EXIT ")
                                            {
                                                command_end = true;
                                                command_name = "EXIT";
                                                reread_c = true;
                                            }
                                            break;
                                    }
                                    break;
                                case 10:
                                    switch (command_cname[4])
                                    {
                                        case 'C':
                                            if (command_cname == "--##CATCH ")
                                            {
                                                // CATCH followed by a blank has no argument; a
                                                // 'CATCH(' word misses this entry, is named by
                                                // prefix instead, and then reads its argument up to
                                                // ')'.
                                                command_end = true;
                                                command_name = "CATCH";
                                            }
                                            break;
                                        case 'E':
                                            if (command_cname == "--##ENDIF ")
                                            {
                                                command_end = true;
                                                command_name = "ENDIF";
                                                if (c == '\n' || c == '\r') reread_c = true;
                                            }
                                            else if (command_cname == "--##ERROR ")
                                            {
                                                command_name = "ERROR";
                                            }
                                            break;
                                        case 'K':
                                            if (command_cname == "--##KONEC ")
                                            {
                                                command_end = true;
                                                command_name = "KONEC";
                                                reread_c = true;
                                            }
                                            break;
                                        case 'M':
                                            if (command_cname == "--##MACRO ")
                                            {
                                                command_name = "MACRO";
                                            }
                                            break;
                                        case 'S':
                                            if (command_cname == "--##SEPAR ")
                                            {
                                                command_name = "SEPAR";
                                            }
                                            break;
                                        case 'T':
                                            if (command_cname == "--##THROW ")
                                            {
                                                command_name = "THROW";
                                            }
                                            break;
                                    }
                                    break;
                                case 11:
                                    switch (command_cname[6])
                                    {
                                        case 'D':
                                            if (command_cname == "--##ENDTRY ")
                                            {
                                                command_end = true;
                                                command_name = "ENDTRY";
                                                _AdtScriptReader.command_text_orig.Remove(_AdtScriptReader.command_text_orig.Length - 1, 1);//# odstranit mezeru - puvodni
                                                reread_c = true;
                                            }
                                            break;
                                        case 'F':
                                            if (command_cname == "--##DEFINE ")
                                            {
                                                command_name = "DEFINE";
                                            }
                                            break;
                                        case 'M':
                                            if (command_cname == "--##COMMIT ")
                                            {
                                                command_end = true;
                                                command_name = "COMMIT";
                                                reread_c = true;
                                            }
                                            break;
                                        case 'P':
                                            if (command_cname == "--##REPEAT ")
                                            {
                                                command_name = "REPEAT";
                                                // REPEAT is rejected as a directive; the name is set
                                                // first, so the command the catch block attaches to
                                                // the exception reports it.
                                                throw new GAdtInvalidSyntaxException(21370060, 21300109, null, ret_command_text.ToString());
                                            }
                                            break;
                                        case 'S':
                                            if (command_cname == "--##ELSEIF ")
                                            {
                                                command_name = "ELSEIF";
                                            }
                                            break;
                                        case 'T':
                                            if (command_cname == "--##RETURN ")
                                            {
                                                command_name = "RETURN";
                                            }
                                            break;
                                    }
                                    break;
                                case 12:
                                    if (command_cname == "--##FINALLY ")
                                    {
                                        command_end = true;
                                        command_name = "FINALLY";
                                        _AdtScriptReader.command_text_orig.Remove(_AdtScriptReader.command_text_orig.Length - 1, 1);
                                        reread_c = true;
                                    }
                                    break;
                                case 13:
                                    switch (command_cname[4])
                                    {
                                        case 'C':
                                            if (command_cname == "--##CONTINUE ")
                                            {
                                                command_end = true;
                                                command_name = "CONTINUE";
                                                reread_c = true;
                                            }
                                            break;
                                        case 'D':
                                            if (command_cname == "--##DO_WHILE ")
                                            {
                                                // DO_WHILE is named WHILE; its text is read in the
                                                // second pass until it ends with LOOP.
                                                command_name = "WHILE";
                                            }
                                            break;
                                        case 'E':
                                            if (command_cname == "--##END_LOOP ")
                                            {
                                                command_end = true;
                                                // END_LOOP is reported as ENDLOOP.
                                                command_name = "ENDLOOP";
                                                reread_c = true;
                                            }
                                            break;
                                        case 'R':
                                            if (command_cname == "--##ROLLBACK ")
                                            {
                                                command_end = true;
                                                command_name = "ROLLBACK";
                                                reread_c = true;
                                            }
                                            break;
                                        case 'Z':
                                            if (command_cname == "--##ZUDPARAM ")
                                            {
                                                command_name = "ZUDPARAM";
                                            }
                                            break;
                                    }
                                    break;
                                case 14:
                                    switch (command_cname[4])
                                    {
                                        case 'M':
                                            if (command_cname == "--##MULTITASK ")
                                            {
                                                command_name = "MULTITASK";
                                            }
                                            break;
                                        case 'R':
                                            if (command_cname == "--##RECONNECT ")
                                            {
                                                command_end = true;
                                                command_name = "RECONNECT";
                                                reread_c = true;
                                            }
                                            break;
                                    }
                                    break;

                                case 15:
                                    if (command_cname == "--##MESSAGEBOX ")
                                    {
                                        command_name = "MESSAGEBOX";
                                    }//MESSAGEBOX
                                    break;
                                case 18:
                                    // COMMENT_BEGIN and COMMENT_END both produce the name COMMENT
                                    // and end at once; only the command text tells them apart.
                                    if (command_cname == "--##COMMENT_BEGIN ")
                                    {
                                        command_end = true;
                                        command_name = "COMMENT";
                                        reread_c = true;
                                    }//COMMENT
                                    break;
                                case 16:
                                    if (command_cname == "--##COMMENT_END ")
                                    {
                                        command_end = true;
                                        command_name = "COMMENT";
                                        reread_c = true;
                                    }//COMMENT
                                    break;
                                default:
                                    break;
                            }

                            // Words the exact table did not match, chiefly those ended by '(' or
                            // by a character glued to the word, are named by prefix in this order.
                            // The order matters where prefixes overlap: '--##TRY_INCLUDE(x)' is
                            // named TRY_INCLUDE because that check comes before the TRY check.
                            // These names do not set command_end, so their argument is read by the
                            // second pass.
                            if (command_name.Length == 0)
                            {
                                string u_ret_command_text = ret_command_text.ToString();

                                if (u_ret_command_text.StartsWith("--##IGNORE", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    command_name = "IGNORE";
                                }
                                else if (u_ret_command_text.StartsWith("--##STOP", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    command_name = "STOP";
                                }
                                else if (u_ret_command_text.StartsWith("--##NEPIS", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    command_name = "NEPIS";
                                }
                                else if (u_ret_command_text.StartsWith("--##INCLUDE", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    command_name = "INCLUDE";
                                }
                                else if (u_ret_command_text.StartsWith("--##TRY_INCLUDE", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    command_name = "TRY_INCLUDE";
                                }
                                else if (u_ret_command_text.StartsWith("--##MACRO", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    command_name = "MACRO";
                                }
                                else if (u_ret_command_text.StartsWith("--##RETURN", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    command_name = "RETURN";
                                }
                                else if (u_ret_command_text.StartsWith("--##MESSAGEBOX", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    command_name = "MESSAGEBOX";
                                }
                                else if (u_ret_command_text.StartsWith("--##ON_ERROR", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    command_name = "ON_ERROR";
                                }
                                else if (u_ret_command_text.StartsWith("--##THROW", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    command_name = "THROW";
                                }
                                else if (u_ret_command_text.StartsWith("--##TRY", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    command_name = "TRY";
                                }
                                else if (u_ret_command_text.StartsWith("--##CATCH", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    command_name = "CATCH";
                                }
                                else if (u_ret_command_text.StartsWith("--#", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, u_ret_command_text, u_ret_command_text, script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, _AdtScriptReader.akt_char_num, first_char_line, _AdtScriptReader.akt_line_num, first_char_line_char, _AdtScriptReader.akt_line_char_num, new Dictionary<string, object>());
                                    throw new GAdtInvalidSyntaxException(21370096, 21300195, result, u_ret_command_text);
                                }
                                else
                                {
                                    if (_AdtEvalEng.run_rezim == VRUNREZIM.run)
                                    {
                                        command_end = true;
                                        command_name = "COMMENT";
                                        do
                                        {
                                            lastc = c;
                                            c = _AdtScriptReader.Read();
                                            if (c == '\n' || c == '\r') break;
                                        } while (!_AdtScriptReader.EndOfStream);
                                    }
                                    else
                                    {
                                        argument_column = _AdtScriptReader.akt_char_num;
                                        argument_line = _AdtScriptReader.akt_line_num;
                                        argument_line_end = _AdtScriptReader.akt_line_char_num;
                                        result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                                        throw new GAdtInvalidSyntaxException(21370052, 21300106, result, ret_command_text.ToString());
                                    }
                                }
                            }
                        }
                        // The first pass ends here with the directive head in ret_command_text and
                        // command_name set.
                        comment = false;
                        break;
                    }
                    else if (IsFirstCharForSqlCommand(c))//# Musí být až po podmínce pro #
                    {
                        // SQL commands start at the position taken before their first character
                        // was read, without the peek adjustment that directives use.
                        command_start_position = start_stream_pos;

                        // Column values step back by one, the single head character already read.
                        first_char_column = _AdtScriptReader.akt_char_num - 1;
                        first_char_line = _AdtScriptReader.akt_line_num;
                        first_char_line_char = _AdtScriptReader.akt_line_char_num - 1;
                        // The original text restarts with the head character, since everything
                        // read before it was whitespace, comment or bare separators.
                        _AdtScriptReader.command_text_orig = new StringBuilder();
                        _AdtScriptReader.command_text_orig.Append(c);
                        ret_command_text.Append(c);
                        word_ended = false;
                        do //# loop - read next chars after first
                        {
                            lastc = c;
                            c = _AdtScriptReader.Read();
                            // Same word rule as for directives, minus the '(' case: a ';' or blank
                            // ends the word with one space, and a ';' is flagged to be handled
                            // again so it ends the command in the second pass. Example:
                            // 'select*from t;' holds no blank before 'from', so 'select*from '
                            // becomes the head word.
                            if (c == ';')
                            {
                                ret_command_text.Append(' ');
                                word_ended = true;
                                reread_c = true;
                            }
                            else if (c == '\n' || c == '\r' || c == ' ' || c == '\t')
                            {
                                if (word_ended) continue;
                                ret_command_text.Append(' ');
                                word_ended = true;
                                continue;
                            }
                            else ret_command_text.Append(c);
                        } while (!_AdtScriptReader.EndOfStream && !word_ended);


                        // Same length-then-character dispatch as for directives. Example: 'DELETE
                        // ' has length 7 and 'L' at index 2, which it shares with 'SELECT ', so
                        // both full comparisons are tried.
                        string command_cname = ret_command_text.ToString().ToUpper();
                        switch (command_cname.Length)
                        {
                            case 4:
                                if (command_cname == "SET ")
                                {
                                    command_name = "SET";
                                }
                                break;
                            case 5:
                                switch (command_cname[0])
                                {
                                    case 'D':
                                        if (command_cname == "DROP ")
                                        {
                                            command_name = "DROP";
                                        }
                                        break;
                                    case 'W':
                                        if (command_cname == "WITH ")
                                        {
                                            // A query opened by WITH is named SELECT.
                                            command_name = "SELECT";
                                        }
                                        break;
                                }
                                break;
                            case 6:
                                switch (command_cname[0])
                                {
                                    case 'A':
                                        if (command_cname == "ALTER ")
                                        {
                                            command_name = "ALTER";
                                        }
                                        break;
                                    case 'G':
                                        if (command_cname == "GRANT ")
                                        {
                                            command_name = "GRANT";
                                        }
                                        break;
                                    case 'M':
                                        if (command_cname == "MERGE ")
                                        {
                                            command_name = "MERGE";
                                        }
                                        break;
                                }
                                break;
                            case 7:
                                switch (command_cname[2])
                                {
                                    case 'D':
                                        if (command_cname == "UPDATE ")
                                        {
                                            command_name = "UPDATE";
                                        }
                                        break;
                                    case 'E':
                                        if (command_cname == "CREATE ")
                                        {
                                            command_name = "CREATE";
                                        }
                                        break;
                                    case 'L':
                                        if (command_cname == "SELECT ")
                                        {
                                            command_name = "SELECT";
                                        }
                                        else if (command_cname == "DELETE ")
                                        {
                                            command_name = "DELETE";
                                        }
                                        break;
                                    case 'M':
                                        if (command_cname == "COMMIT ")
                                        {
                                            command_name = "COMMIT";
                                        }
                                        break;
                                    case 'N':
                                        if (command_cname == "RENAME ")
                                        {
                                            command_name = "RENAME";
                                        }
                                        break;
                                    case 'P':
                                        if (command_cname == "REPEAT ")
                                        {
                                            command_name = "REPEAT";
                                            // REPEAT and FREPEAT are rejected as SQL heads; the
                                            // name is set first so the attached command carries
                                            // it.
                                            throw new GAdtInvalidSyntaxException(21370061, 21300110, null, ret_command_text.ToString());
                                        }
                                        break;
                                    case 'S':
                                        if (command_cname == "INSERT ")
                                        {
                                            command_name = "INSERT";
                                        }
                                        break;
                                    case 'V':
                                        if (command_cname == "REVOKE ")
                                        {
                                            command_name = "REVOKE";
                                        }
                                        break;
                                }
                                break;
                            case 8:
                                if (command_cname == "FREPEAT ")
                                {
                                    command_name = "FREPEAT";
                                    throw new GAdtInvalidSyntaxException(21370062, 21300111, null, ret_command_text.ToString());
                                }
                                break;
                            case 9:
                                switch (command_cname[0])
                                {
                                    case 'R':
                                        if (command_cname == "ROLLBACK ")
                                        {
                                            command_name = "ROLLBACK";
                                        }
                                        break;
                                    case 'T':
                                        if (command_cname == "TRUNCATE ")
                                        {
                                            command_name = "TRUNCATE";
                                        }
                                        break;
                                }
                                break;
                            case 11:
                                if (command_cname == "UPDATEBLOB ")
                                {
                                    command_name = "UPDATEBLOB";
                                }
                                break;

                            default:
                                break;
                        }

                        // Unmatched words: LOAD, UNLOAD and OUTPUT are named by prefix in any
                        // case, and anything else is named 'SQL:' plus the upper-cased, trimmed
                        // word. Example: 'exec ' becomes 'SQL:EXEC', and 'select*from ' becomes
                        // 'SQL:SELECT*FROM'.
                        if (command_name.Length == 0)
                        {
                            string u_ret_command_text = ret_command_text.ToString();

                            if (u_ret_command_text.StartsWith("LOAD", StringComparison.InvariantCultureIgnoreCase))
                            {
                                command_name = "LOAD";
                            }
                            else if (u_ret_command_text.StartsWith("UNLOAD", StringComparison.InvariantCultureIgnoreCase))
                            {
                                command_name = "UNLOAD";
                            }
                            else if (u_ret_command_text.StartsWith("OUTPUT", StringComparison.InvariantCultureIgnoreCase))
                            {
                                command_name = "OUTPUT";
                            }
                            else
                            {
                                command_name = "SQL:" + u_ret_command_text.ToUpper().Trim();
                            }
                        }

                        // Marks the command as SQL-headed, which makes the second pass keep every
                        // blank and leave '@(' as ordinary text.
                        previous_is_command = true;
                        break;
                    }
                    else if (c == '-' && comment)
                    {
                        do
                        {
                            lastc = c;
                            c = _AdtScriptReader.Read();
                            if (c == '\n' || c == '\r') break;
                        } while (!_AdtScriptReader.EndOfStream);
                        comment = false;
                        nextc = _AdtScriptReader.Peek();
                    }
                    else if (c == '-' && !comment && nextc!=null && nextc!='-')
                    {
                        argument_column = _AdtScriptReader.akt_char_num;
                        argument_line = _AdtScriptReader.akt_line_num;
                        argument_line_end = _AdtScriptReader.akt_line_char_num;
                        result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                        throw new GAdtInvalidSyntaxException(21370008, 21300105, null, c.ToString(), ret_command_text.ToString(), _AdtScriptReader.script_name, script_stack, _AdtScriptReader.akt_line_num.ToString());
                        
                    }
                    else if (c == '-' && !comment)
                    {
                        // First '-' of a possible comment; the next character decides which branch
                        // handles it.
                        comment = true;
                    }
                    else if (ret_command_text.Length == 0 && c == ';')
                    {
                        previous_is_command = false;
                    }
                    else if (ret_command_text.Length == 0 && c == '#')
                    {//# region
                        // A '#' here may only open a '#region' or '#endregion' line, and the whole
                        // line is skipped.
                        StringBuilder compiler_command = new StringBuilder();
                        bool is_region_endregion = false;
                        do
                        {
                            lastc = c;
                            c = _AdtScriptReader.Read();

                            if (!is_region_endregion)
                            {
                                if (c == ' ' || c == '\t' || c == '\r' || c == '\n')
                                {
                                    // The word after '#' is checked at its first blank or line
                                    // break and passes when it ends with region or endregion, in
                                    // any case. Example: '#region Setup' is accepted at the blank
                                    // and ' Setup' is ignored, while '#define X' is rejected.
                                    if (compiler_command.EndsWith("region",StringComparison.InvariantCultureIgnoreCase) || compiler_command.EndsWith("endregion", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        is_region_endregion = true;
                                    }
                                    else
                                    {
                                        argument_column = _AdtScriptReader.akt_char_num;
                                        argument_line = _AdtScriptReader.akt_line_num;
                                        argument_line_end = _AdtScriptReader.akt_line_char_num;
                                        result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                                        throw new GAdtInvalidSyntaxException(21370144, 21300215, null, c.ToString(), ret_command_text.ToString(), _AdtScriptReader.script_name, script_stack, _AdtScriptReader.akt_line_num.ToString());
                                    }
                                }
                                compiler_command.Append(c);
                            }

                        } while (!_AdtScriptReader.EndOfStream && (c!='\n' && c!='\r'));

                        // The line is consumed, so the comment state is cleared and nextc is
                        // refreshed from the character after it.
                        comment = false;
                        nextc = _AdtScriptReader.Peek();
                    }
                    else
                    {
                        // Any other character cannot begin a command and is reported together with
                        // the text collected so far.
                        argument_column = _AdtScriptReader.akt_char_num;
                        argument_line = _AdtScriptReader.akt_line_num;
                        argument_line_end = _AdtScriptReader.akt_line_char_num;
                        result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                        throw new GAdtInvalidSyntaxException(21370007, 21300104, result, c.ToString(), ret_command_text.ToString(), _AdtScriptReader.script_name, _AdtScriptReader.akt_line_num.ToString());
                    }
                }

                nextc = _AdtScriptReader.Peek();

                // Command type for the body and the result: DDL for directives, switched to DDSL
                // when an SQL word opened the command.
                GAdtCommand.CommandBaseTypeEnum _type = GAdtCommand.CommandBaseTypeEnum.DDL;

                if (previous_is_command)
                {
                    _type = GAdtCommand.CommandBaseTypeEnum.DDSL;
                }

                // Second pass: reads the command body one character at a time. Branch order is
                // significant: an open string takes every character first, then ':VAL.'
                // expressions, bind argument names, '@(' attributes, the end-of-command check, and
                // finally plain text.
                while (!_AdtScriptReader.EndOfStream)
                {
                    // Directives without an argument, or a body that ended in the previous step,
                    // leave here with their token flags cleared.
                    if (command_end)
                    {
                        nextc = _AdtScriptReader.Peek();
                        command_end = true;
                        Bin_in_const = false;
                        argument_start = false;
                        string_const_start = false;
                        string_constant_in_constant = false;
                        string_constant_escape = false;
                        word_ended = false;
                        comment = false;
                        break;
                    }
                    else
                    {
                        // Handles again the character that ended the previous token instead of
                        // reading a new one; for example, the ';' that closed the head word now
                        // ends the command.
                        if (reread_c)
                        {
                            reread_c = false;
                        }
                        else
                        {
                            lastc = c;
                            c = _AdtScriptReader.Read();
                            // nextc becomes null at the end of the stream, which the name and
                            // expression branches use to emit their symbol at once.
                            if (_AdtScriptReader.EndOfStream) nextc = null;
                            else nextc = _AdtScriptReader.Peek();
                        }


                        // Closing quote of a string constant. In a single-quoted string two quotes
                        // in a row stand for one literal quote: the first is let through when
                        // another quote follows, and the second is let through because
                        // string_constant_in_constant is set. So 'it''s' closes only at its final
                        // quote and keeps both inner quotes in its value.
                        if (string_const_start && !string_constant_escape && c == string_constant_sign)
                        {
                            if (!(string_constant_in_constant && string_constant_sign == '\''))
                            {
                                if (string_constant_sign == '\'' && nextc != null && nextc == string_constant_sign)
                                {
                                    //# dvojite uvozovky v retezci
                                }
                                else
                                {

                                    string_const_start = false;
                                    string_constant_in_constant = false;
                                    word_ended = false;
                                    string_constant_escape = false;
                                    comment = false;
                                    // The finished constant becomes a symbol: Con._csn after an N
                                    // prefix, Con._csa for single quotes, Con._csu for double
                                    // quotes, numbered by symbols.Count + 1 and zero-padded to
                                    // m_symbol_size minus 4 digits. Example: with m_symbol_size 8
                                    // and two symbols already stored, a single-quoted constant is
                                    // named Con._csa0003.
                                    symbol_number = symbols.Count + 1;
                                    if (string_const_with_N) tmp_symbol_name = "Con._csn" + symbol_number.ToString().PadLeft(m_symbol_size - 4, '0');
                                    else if (string_constant_sign == '\'') tmp_symbol_name = "Con._csa" + symbol_number.ToString().PadLeft(m_symbol_size - 4, '0');
                                    else tmp_symbol_name = "Con._csu" + symbol_number.ToString().PadLeft(m_symbol_size - 4, '0');
                                    string_const_with_N = false;
                                    string u_string_value = "";//# Unescaped
                                    // Tilde sequences are decoded into the stored value: '~~'
                                    // gives one '~', and '~r', '~n' and '~t' give carriage return,
                                    // line feed and tab; any other '~' is kept. Example: a
                                    // constant written as a~nb is stored as 'a', a line feed and
                                    // 'b'.
                                    for (int i = 0, l = string_value.Length; i < l; i++)
                                    {
                                        char eschar = string_value[i];
                                        char next_eschar = i < l - 1 ? string_value[i + 1] : ' ';
                                        if (eschar == '~' && next_eschar == '~')
                                        {
                                            u_string_value += eschar;
                                            i++;
                                        }
                                        else if (eschar == '~' && next_eschar == 'r')
                                        {
                                            u_string_value += '\r';
                                            i++;
                                        }
                                        else if (eschar == '~' && next_eschar == 'n') 
                                        {
                                            u_string_value += '\n';
                                            i++;
                                        }
                                        else if (eschar == '~' && next_eschar == 't') 
                                        {
                                            u_string_value += '\t';
                                            i++;
                                        }
                                        else u_string_value += eschar;
                                    }
                                    symbols.Add(tmp_symbol_name, u_string_value);
                                    // Inside a ':VAL.' expression the symbol name joins the
                                    // expression text; elsewhere it replaces the literal in the
                                    // command text.
                                    if (Bin_in_const) argument_expression += tmp_symbol_name;
                                    else ret_command_text.Append(tmp_symbol_name);
                                    string_constant_sign = ' ';
                                    string_value = "";
                                    continue;
                                }
                            }
                        }

                        if (!string_const_start && !string_constant_escape)
                        {
                            // An opening quote outside a string. A preceding N selects the
                            // national prefix, and a preceding '$' is removed from the command
                            // text so that only the symbol name remains in its place.
                            if (c == '"' || c == '\'')
                            {
                                string_constant_sign = c;
                                string_const_start = true;
                                if (lastc == 'N') string_const_with_N = true;
                                if (lastc == '$') ret_command_text.Length = ret_command_text.Length - 1;
                                string_constant_in_constant = false;
                                word_ended = false;
                                string_constant_escape = false;
                                comment = false;
                                string_value = "";
                                continue;
                            }
                        }

                        if (string_const_start)
                        {
                            // With _string_constant_with_escape set, two backslashes leave one
                            // backslash in the value, a backslash then a double quote becomes that
                            // quote, and a backslash then a single quote becomes two single
                            // quotes, replacing the backslash already stored. A quote right after
                            // a backslash never closes the string, because the closing check needs
                            // no escape pending.
                            if (_string_constant_with_escape)
                            {
                                if (c == '\\' && string_constant_escape)
                                {
                                    string_constant_in_constant = false;
                                    string_constant_escape = false;
                                }
                                else if (c == '"' && string_constant_escape)
                                {
                                    string_constant_in_constant = false;
                                    string_constant_escape = false;
                                    string_value = Left(string_value, string_value.Length - 1) + "\"";
                                }
                                else if (c == '\'' && string_constant_escape)
                                {
                                    string_constant_in_constant = false;
                                    string_constant_escape = false;
                                    string_value = Left(string_value, string_value.Length - 1) + "''";
                                }
                                else if (c == '\\')
                                {
                                    string_constant_in_constant = false;
                                    string_constant_escape = true;
                                    string_value += c;
                                }
                                else if (c == '\'' && string_constant_in_constant)
                                {
                                    string_constant_in_constant = false;
                                    string_constant_escape = false;
                                    string_value += c;
                                }
                                else if (c == '\'')
                                {
                                    string_constant_escape = false;
                                    string_constant_in_constant = true;
                                    string_value += c;
                                }
                                else
                                {
                                    string_constant_in_constant = false;
                                    string_constant_escape = false;
                                    string_value += c;
                                }
                            }
                            else
                            {
                                // Without backslash escapes only the doubled single quote is
                                // tracked; every character, both quotes of a pair included, goes
                                // into the value.
                                if (c == '\'' && string_constant_in_constant)
                                {
                                    string_constant_in_constant = false;
                                    string_constant_escape = false;
                                    string_value += c;
                                }
                                else if (c == '\'')
                                {
                                    string_constant_escape = false;
                                    string_constant_in_constant = true;
                                    string_value += c;
                                }
                                else
                                {
                                    string_constant_in_constant = false;
                                    string_constant_escape = false;
                                    string_value += c;
                                }
                            }
                        }
                        else if (Bin_in_const && c != ')')
                        {
                            argument_expression += c;
                        }
                        else if (Bin_in_const && c == ')')
                        {
                            //# koneec parametru
                            argument_expression += c;
                            // The complete expression, such as 'VAL.(a+1)', is stored as a Bin._cv
                            // symbol numbered by m_argument_count and padded to m_symbol_size
                            // minus 3 digits, and the name goes into the command text.
                            Bin_in_const = false;
                            argument_start = false;
                            string_const_start = false;
                            string_constant_in_constant = false;
                            string_constant_escape = false;
                            word_ended = false;
                            comment = false;
                            m_argument_count ++;
                            tmp_symbol_name = "Bin._cv" + m_argument_count.ToString().PadLeft(m_symbol_size - 3, '0');
                            symbols.Add(tmp_symbol_name, argument_expression);
                            ret_command_text.Append(tmp_symbol_name);
                            string_constant_sign = ' ';
                            argument_expression = "";
                            string_value = "";
                        }
                        else if (argument_start && string_value.Equals("VAL.", StringComparison.OrdinalIgnoreCase))
                        {
                            Bin_in_const = true;
                            string_value += c;
                            argument_expression = string_value;
                            string_value = "";
                            if (!nextc.HasValue)
                            {
                                m_argument_count ++;
                                tmp_symbol_name = "Bin._cv" + m_argument_count.ToString().PadLeft(m_symbol_size - 3, '0');
                                symbols.Add(tmp_symbol_name, argument_expression);
                                ret_command_text.Append(tmp_symbol_name);
                            }

                        }
                        else if (argument_start && string_value.Length == 3 && ((c != '.') || !(string_value.Equals("VAR", StringComparison.InvariantCultureIgnoreCase) || string_value.Equals("VAL", StringComparison.InvariantCultureIgnoreCase))))
                        {
                            ret_command_text.Append(":");
                            ret_command_text.Append(string_value);
                            argument_start = false;
                            string_const_start = false;
                            string_constant_in_constant = false;
                            string_constant_escape = false;
                            word_ended = false;
                            comment = false;
                            string_value = "";
                            // The character after the name is handled again, so a ';' still ends
                            // the command.
                            reread_c = true;
                        }
                        else if (argument_start && IsFirstCharForArgumentName(c))
                        {
                            // Name characters accumulate in string_value; if the stream ends here
                            // the name is stored at once as a Bin._ca symbol.
                            string_value += c;
                            if (!nextc.HasValue)
                            {
                                m_argument_count ++;
                                tmp_symbol_name = "Bin._ca" + m_argument_count.ToString().PadLeft(m_symbol_size - 3, '0');
                                symbols.Add(tmp_symbol_name, string_value);
                                ret_command_text.Append(tmp_symbol_name);
                            }
                        }
                        else if (argument_start && !IsFirstCharForArgumentName(c))
                        {
                            // The first non-name character ends the argument. The collected name,
                            // for example 'VAR.x' from ':VAR.x' or 'V1' from ':V1 ', becomes a
                            // Bin._ca symbol, and the ending character is handled again so a ';'
                            // still closes the command.
                            argument_start = false;
                            string_const_start = false;
                            string_constant_in_constant = false;
                            string_constant_escape = false;
                            word_ended = false;
                            comment = false;
                            m_argument_count ++;
                            tmp_symbol_name = "Bin._ca" + m_argument_count.ToString().PadLeft(m_symbol_size - 3, '0');
                            symbols.Add(tmp_symbol_name, string_value);
                            ret_command_text.Append(tmp_symbol_name);
                            string_constant_sign = ' ';
                            string_value = "";
                            reread_c = true;
                        }
                        else if (c == ':' && nextc!=null && (nextc.Value == 'V' || nextc.Value == 'v'))
                        {
                            // The ':' is held back, not appended, because it may open a bind
                            // argument; the three-character branch puts it back when it does not.
                            argument_start = true;
                            string_value = "";
                        }
                        else if (attribute_start && c == ')')
                        {//# @(...)
                            // Closing ')' of '@(name)'. The name is resolved in a fixed order:
                            // kept unchanged when _skip_command is set, defined as a VARIANT
                            // variable while a LET has not reached '=', then read from Globals,
                            // then from Variables; a name found in neither is a hard error.
                            attribute_start = false;
                            string_const_start = false;
                            string_constant_in_constant = false;
                            string_constant_escape = false;
                            word_ended = false;
                            comment = false;
                            if (_skip_command)
                            {
                                //# atributy typu $@(VAR.SetUdfs.86:811100036) zustavi nezmenene bez chyby, to slouzi pro resolving atributu
                                ret_command_text.Append("@(" + string_value + ")");
                            }
                            else if (vyraz_let)
                            {
                                // The defined name is lower-cased, so '@(Total)' on the left of a
                                // LET becomes 'Var.total'; the Globals and Variables lookups below
                                // use the name as written.
                                string atr_name = "Var." + string_value.ToLower();
                                ret_command_text.Append(atr_name);
                                _AdtEvalEng.DefineVar(atr_name, "VARIANT", false);
                            }
                            else if (_AdtEvalEng.Globals.ContainsKey("Var." + string_value))
                            {
                                // A global's value is inlined as text, not as a symbol; a null
                                // conversion is a hard error.
                                string atr_value = Expression.To_string(_AdtEvalEng.Globals["Var." + string_value]);
                                if (atr_value == null)
                                {
                                    argument_column = _AdtScriptReader.akt_char_num;
                                    argument_line = _AdtScriptReader.akt_line_num;
                                    argument_line_end = _AdtScriptReader.akt_line_char_num;
                                    result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                                    GAdtInvalidArgumentException ex = new GAdtInvalidArgumentException(-131996, 21300085, result, string_value);
                                    ex.HardError = true;
                                    throw ex;
                                }
                                ret_command_text.Append(atr_value);
                            }
                            else if (_AdtEvalEng.Variables.ContainsKey("Var." + string_value))
                            {
                                // today and now are inlined from the clock as yyyy-MM-dd and
                                // HH:mm:ss instead of from their stored values.
                                if (string_value == "today") ret_command_text.Append(DateTime.Today.ToString("yyyy-MM-dd"));
                                else if (string_value == "now") ret_command_text.Append(DateTime.Now.ToString("HH\\:mm\\:ss"));
                                else
                                {
                                    string atr_value = Expression.To_string(_AdtEvalEng.Variables["Var." + string_value]);
                                    if (atr_value == null)
                                    {
                                        argument_column = _AdtScriptReader.akt_char_num;
                                        argument_line = _AdtScriptReader.akt_line_num;
                                        argument_line_end = _AdtScriptReader.akt_line_char_num;
                                        result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                                        GAdtInvalidArgumentException ex = new GAdtInvalidArgumentException(-131996, 21300086, result, string_value);
                                        ex.HardError = true;
                                        throw ex;
                                    }
                                    else
                                    {
                                        ret_command_text.Append(atr_value);
                                    }
                                }

                            }
                            else
                            {
                                // Neither a global nor a variable: the attribute cannot be
                                // resolved.
                                argument_column = _AdtScriptReader.akt_char_num;
                                argument_line = _AdtScriptReader.akt_line_num;
                                argument_line_end = _AdtScriptReader.akt_line_char_num;
                                result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                                GAdtInvalidArgumentException ex = new GAdtInvalidArgumentException(-131997, 21300087, result, string_value);
                                ex.HardError = true;
                                throw ex;
                            }
                            string_constant_sign = ' ';
                            string_value = "";
                        }
                        else if (attribute_start && !IsFirstCharForArgumentName(c))
                        {
                            // An attribute name may contain only name characters up to its ')'.
                            argument_column = _AdtScriptReader.akt_char_num;
                            argument_line = _AdtScriptReader.akt_line_num;
                            argument_line_end = _AdtScriptReader.akt_line_char_num;
                            result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                            throw new GAdtInvalidSyntaxException(-131995, 21300088, result, c.ToString());
                        }
                        else if (attribute_start && IsFirstCharForArgumentName(c))
                        {
                            // At the end of the stream an unfinished attribute name is stored as a
                            // _cu symbol.
                            string_value += c;
                            if (!nextc.HasValue)
                            {
                                m_argument_count ++;
                                tmp_symbol_name = "_cu" + m_argument_count.ToString().PadLeft(m_symbol_size - 3, '0');
                                symbols.Add(tmp_symbol_name, string_value);
                                ret_command_text.Append(tmp_symbol_name);
                            }
                        }
                        else if (_type == GAdtCommand.CommandBaseTypeEnum.DDL && c == '@' && nextc!=null && nextc == '(')
                        {
                            // Only in directive text: '@' followed by '(' consumes the '(' as well
                            // and starts an attribute; in SQL-headed text '@' stays ordinary text.
                            lastc = c;
                            c = _AdtScriptReader.Read();
                            nextc = _AdtScriptReader.Peek();
                            attribute_start = true;
                            string_value = "";
                            comment = false;
                        }
                        else if ((c == ';' && !double_separ_znak)
                            || (c == ';' && nextc != null && nextc == ';' && double_separ_znak)
                            || ((c == '\n' || c == '\r') && command_name == "ENDIF")
                            || _AdtScriptReader.EndOfStream)
                        {//# je konec dotazu
                            // End of command: a single ';' normally, or ';;' when
                            // double_separ_znak is set, in which case a lone ';' falls through to
                            // plain text; also a line break for ENDIF, or the end of the stream.
                            command_end = true;
                            Bin_in_const = false;
                            argument_start = false;
                            string_const_start = false;
                            string_constant_in_constant = false;
                            string_constant_escape = false;
                            word_ended = false;
                            comment = false;
                            if (c == ';' && nextc != null && nextc == ';' && double_separ_znak && !_AdtScriptReader.EndOfStream)
                            {
                                // Consumes the second ';' of the pair so the next call starts
                                // after it.
                                lastc = c;
                                _AdtScriptReader.Read();
                            }
                            // The last character of a script that ends without a separator still
                            // belongs to the command.
                            else if (c != ';' && !char.IsWhiteSpace(c))
                            {
                                ret_command_text.Append(c);
                            }
                            break;
                        }
                        else
                        {//# Reading all characters in while
                            // In SQL-headed text every blank is copied as is, so the original
                            // spacing reaches the command.
                            if (_type == GAdtCommand.CommandBaseTypeEnum.DDSL)
                            {//# všechno za prvním příkazem, mohou být obsaženy parametry
                                if (c == ' ' || c == '\t')
                                {
                                    ret_command_text.Append(c);
                                    word_ended = true;
                                    comment = false;
                                    string_constant_escape = false;
                                    continue;
                                }
                            }
                            // In directive text only the first blank after a word is kept, so runs
                            // of blanks collapse to one; line breaks are not blanks here and are
                            // copied by the last branch.
                            if (c == ' ' || c == '\t')
                            {
                                if (!word_ended)
                                {
                                    ret_command_text.Append(' ');
                                    word_ended = true;
                                    comment = false;
                                    string_constant_escape = false;
                                    continue;
                                }
                            }
                            else if (c == '-' && comment)
                            {//# vstup do komentare
                                // Second '-' of '--' inside a command: the rest of the line
                                // becomes a comment symbol, Com._cp when a blank follows the
                                // dashes and Com._cc otherwise. In directive text '--#' is an
                                // error, since a directive cannot sit inside another command.
                                bool comment_zistit = false;
                                nextc = _AdtScriptReader.Peek();
                                if (nextc!=null && (nextc == ' ' || nextc == '\t'))
                                {
                                    comment_zistit = true;
                                }
                                else if (_type == GAdtCommand.CommandBaseTypeEnum.DDL)
                                {
                                    if (nextc!=null && nextc == '#')
                                    {
                                        argument_column = _AdtScriptReader.akt_char_num;
                                        argument_line = _AdtScriptReader.akt_line_num;
                                        argument_line_end = _AdtScriptReader.akt_line_char_num;
                                        result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                                        throw new GAdtInvalidSyntaxException(21370097, 21300196, result, ret_command_text.ToString());
                                    }
                                }
                                string_constant_escape = false;
                                // The first '-' was already appended; it is removed so that the
                                // symbol name stands for the whole comment.
                                ret_command_text.Remove(ret_command_text.Length - 1, 1);
                                string_value = "";
                                do
                                {
                                    lastc = c;
                                    c = _AdtScriptReader.Read();
                                    if (c == '\n' || c == '\r') break;
                                    else string_value += c;
                                } while (!_AdtScriptReader.EndOfStream);
                                // Comment symbols use the same symbols.Count + 1 numbering as
                                // string constants, padded to m_symbol_size minus 3 digits. The
                                // character that ended the comment, normally the line break, is
                                // appended after the name so the text keeps its line structure.
                                symbol_number = symbols.Count + 1;
                                if(comment_zistit) tmp_symbol_name = "Com._cp" + symbol_number.ToString().PadLeft(m_symbol_size - 3, '0');
                                else tmp_symbol_name = "Com._cc" + symbol_number.ToString().PadLeft(m_symbol_size - 3, '0');
                                symbols.Add(tmp_symbol_name, string_value);
                                ret_command_text.Append(tmp_symbol_name);
                                ret_command_text.Append(c);
                                Bin_in_const = false;
                                argument_start = false;
                                string_const_start = false;
                                string_constant_in_constant = false;
                                string_constant_escape = false;
                                word_ended = false;
                                comment = false;
                                // A comment that reached the end of the stream leaves the loop,
                                // since no character remains for the end-of-command check.
                                if (command_end) break;
                                else if (_AdtScriptReader.EndOfStream) break;
                                continue;
                            }
                            else if (c == '-' && !comment)
                            {///# Komentar - start
                                // A first '-' is appended as text; it is removed again if a second
                                // '-' follows.
                                string_constant_escape = false;
                                comment = true;
                                ret_command_text.Append(c);
                                word_ended = false;
                            }
                            else if (c != ' ' && c != '\t')
                            {
                                //# Veškeré předchozí mezery neřešit, pokud nejsou ve stringu
                                comment = false;
                                // The first '=' of a LET ends its target part; after it '@(name)'
                                // reads values instead of defining variables.
                                if (vyraz_let && c == '=')
                                {
                                    vyraz_let = false;//--LET nepovinne pouziti - optional using
                                }
                                ret_command_text.Append(c);
                                word_ended = false;
                                // A backslash outside a string is remembered so that a quote right
                                // after it is copied as text instead of opening a string.
                                if (c == '\\') string_constant_escape = true;
                                else string_constant_escape = false;
                                if (_type == GAdtCommand.CommandBaseTypeEnum.DDL)
                                {
                                    // Block-opening directives end without a separator once their
                                    // text reaches a keyword: CATCH at ')', IF and ELSEIF at THEN,
                                    // WHILE at LOOP, and ELSE at once. Example: '--##IF x > 1
                                    // THEN' ends on the N of THEN, and the next call starts at the
                                    // character after it.
                                    if (command_name == "CATCH" || command_name == "IF" || command_name == "ELSEIF" || command_name == "WHILE" || command_name == "ELSE")
                                    {
                                        if ((command_name == "CATCH" && ret_command_text.EndsWith(")", StringComparison.InvariantCultureIgnoreCase))
                                        || (command_name == "IF" && ret_command_text.EndsWith("THEN", StringComparison.InvariantCultureIgnoreCase))
                                        || (command_name == "ELSEIF" && ret_command_text.EndsWith("THEN", StringComparison.InvariantCultureIgnoreCase))
                                        || (command_name == "WHILE" && ret_command_text.EndsWith("LOOP", StringComparison.InvariantCultureIgnoreCase))
                                        || command_name == "ELSE")
                                        {
                                            command_end = true;
                                            Bin_in_const = false;
                                            argument_start = false;
                                            string_const_start = false;
                                            string_constant_in_constant = false;
                                            string_constant_escape = false;
                                            word_ended = false;
                                            break; //# končí command
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // After the body, an open string, a pending single quote or a trailing backslash
                // means the text stopped inside a token; each is reported with its own error code.
                if (string_const_start)
                {
                    argument_column = _AdtScriptReader.akt_char_num;
                    argument_line = _AdtScriptReader.akt_line_num;
                    argument_line_end = _AdtScriptReader.akt_line_char_num;
                    result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                    throw new GAdtInvalidSyntaxException(21370004, 21300101, result);//# "String value is not terminated by '\"'"
                }

                if (string_constant_in_constant)
                {
                    argument_column = _AdtScriptReader.akt_char_num;
                    argument_line = _AdtScriptReader.akt_line_num;
                    argument_line_end = _AdtScriptReader.akt_line_char_num;
                    result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                    throw new GAdtInvalidSyntaxException(21370005, 21300102, result);
                }

                if (string_constant_escape)
                {
                    argument_column = _AdtScriptReader.akt_char_num;
                    argument_line = _AdtScriptReader.akt_line_num;
                    argument_line_end = _AdtScriptReader.akt_line_char_num;
                    result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                    throw new GAdtInvalidSyntaxException(21370006, 21300103, result);
                }

                // When the stream ended with nothing collected, result stays null and the caller
                // gets no command. Otherwise the command must have reached an end condition, and
                // text cut off without one is a syntax error.
                if (!_AdtScriptReader.EndOfStream || ret_command_text.Length != 0)
                {
                    if (!command_end)
                    {
                        argument_column = _AdtScriptReader.akt_char_num;
                        argument_line = _AdtScriptReader.akt_line_num;
                        argument_line_end = _AdtScriptReader.akt_line_char_num;
                        result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                        throw new GAdtInvalidSyntaxException(21370003, 21300100, result);
                    }
                    else
                    {
                        argument_column = _AdtScriptReader.akt_char_num;
                        argument_line = _AdtScriptReader.akt_line_num;
                        argument_line_end = _AdtScriptReader.akt_line_char_num;
                        // Only here is the command built with its real type, DDL or DDSL, together
                        // with the symbol table gathered above.
                        result = new GAdtCommand(_type, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                    }
                }
            }
            catch (GAdtException exc)
            {
                // Exceptions thrown without a command, such as a rejected REPEAT head or a stray
                // '-', get one built from the state reached so far, so each GAdtException leaving
                // the method points at a script position.
                if (exc.AdtCommand == null)
                {
                    argument_column = _AdtScriptReader.akt_char_num;
                    argument_line = _AdtScriptReader.akt_line_num;
                    argument_line_end = _AdtScriptReader.akt_line_char_num;
                    result = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.Base, command_name, ret_command_text.ToString(), _AdtScriptReader.command_text_orig.ToString(), script_name, script_stack, command_start_position, command_end_position, stream_end_position, first_char_column, argument_column, first_char_line, argument_line, first_char_line_char, argument_line_end, symbols);
                    exc.AdtCommand = result;
                }

                throw exc;
            }
            catch
            {
                // Other exceptions leave the method unchanged, with no command attached.
                throw;
            }

            return result;
        }
    }
}

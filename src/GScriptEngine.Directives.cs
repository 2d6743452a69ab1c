/*
 * Runs the individual directives of a script interpreter: assignment, variable and parameter
 * definitions, loops, conditionals, TRY/CATCH, error and separator settings, includes, RETURN,
 * THROW, message boxes, PAUSE and on-error handlers. Expressions are evaluated and variables
 * stored through the GEvaluationEngine, and database access and logging go through the
 * `_AdtEvalEng` field. Block directives share `_while_stack`, `_if_stack` and `_try_stack` with
 * the `_is_find_end_block` flag. Loops work by saving the DO WHILE command and seeking the script
 * reader back to its stream position on LOOP or CONTINUE. False conditions, EXIT, ELSE and CATCH
 * skip forward through the Hledej_* search methods, whose bool result is passed back as the
 * directive's result.
 */
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;
using Telvovio.General;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Telvovio.Support.EvaluationEngine.GEvaluationEngine;

namespace Telvovio.Support.ScriptEngine
{
    public partial class GScriptEngine : IDisposable
    {

        /// <summary>
        /// Spustí provádění příkazu LET
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Let(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {


            // The target list is taken from between the space after the keyword and the "=", and
            // the expression from after the "=", so "LET a, b = f(x)" splits into " a, b " and "
            // f(x)".
            string prom = GStrFce.CutFromTo(a_prikaz.command_text, " ", "=", false);
            bool vrat = true;
            string retezec = GStrFce.CutFrom(a_prikaz.command_text, "=", false);

            // Trimming spaces, tabs and line breaks lets the prefix tests below (INCLUDE, "(",
            // List_From_Select) and the EndsWith(")") check see the first and last real
            // characters.
            retezec = retezec.Trim(new char[] { ' ', '\t', '\n', '\r' });

            // RemoveEmptyEntries drops empty names, so "a,,b" gives two targets; the count of
            // `proms` later decides between the single-target and multi-target branches.
            string[] proms = prom.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Every target is checked before anything is evaluated, so a bad target aborts the
            // whole command without any variable being changed.
            foreach (var target in proms) {
                var name = target.Trim();
                // Constants and system variables are read-only: assigning to them is a hard syntax
                // error, not a warning.
                if (a_AdtEvalEng.IsConstant(name)) {
                    _AdtEvalEng.LogError("Syntax error. Byl učiněn pokus o přiřazení do konstanty " + name + ".");
                    var ex = new GAdtInvalidSyntaxException(21370149, 21300216, a_prikaz, name);
                    ex.HardError = true;
                    throw ex;
                }
                if (a_AdtEvalEng.IsSystemVar(name)) {
                    _AdtEvalEng.LogError("Syntax error. Byl učiněn pokus o přiřazení do systémové proměnné " + name + ". Ta je určena pouze pro čtení.");
                    var ex = new GAdtInvalidSyntaxException(21370150, 21300217, a_prikaz, name);
                    ex.HardError = true;
                    throw ex; 
                }
                // SQL system variables and undefined variables may still be assigned; they only
                // produce a logged warning, and only in the GOPAL and SQL_SELECT run types.
                // Because of the else-if, a SQL system variable is never also checked for being
                // undefined.
                if (a_AdtEvalEng.IsSqlSystemVar(name, false)) {
                    if ((_AdtEvalEng.run_type == VRUNTYPE.VRT_GOPAL) || (_AdtEvalEng.run_type == VRUNTYPE.VRT_SQL_SELECT)) {
                        _AdtEvalEng.LogError("Syntax warning. Byl učiněn pokus o přiřazení do systémové proměnné " + name + ". Ta by se již neměla nastavovat.");
                    }
                } else if (!a_AdtEvalEng.TestVar(name)) {
                    if ((_AdtEvalEng.run_type == VRUNTYPE.VRT_GOPAL) || (_AdtEvalEng.run_type == VRUNTYPE.VRT_SQL_SELECT)) {
                        _AdtEvalEng.LogError("Syntax warning. Byl učiněn pokus o přiřazení do nedefinované proměnné " + name + ". Tato konstrukce by se již neměla používat.");
                    }
                }
            }




            // Case-insensitive prefix test under the default thread culture; when that property is
            // null, StartsWith falls back to the current culture.
            if (retezec.StartsWith("INCLUDE", true, CultureInfo.DefaultThreadCurrentCulture)) {
                // Output names are cut again from the raw text between the "--##LET" marker and
                // "=". The uppercased copy is used only to locate the marker, so the names keep
                // their original case.
                string[] proms_vyst = GStrFce.CutFromTo(a_prikaz.command_text, a_prikaz.command_text.ToUpper(), "--##LET", "=", false).Split(new Char[] { ',' });

                // The command is handed to Delej_Include as an INCLUDE, and its type is set back
                // to LET once the outputs are stored.
                a_prikaz.command_type = "INCLUDE";
                // The include result is cast to a list of output values; any other result type
                // makes the cast throw.
                var vyst = (List<object>)Delej_Include(a_AdtEvalEng, a_prikaz);

                /// Kontrola jestli nebyl volán STOP z vnořeného scriptu. Pokud byl, pak pokračovat nemá význam.
                if (IsHalt) {
                    // A STOP inside the included script halts this script too, and no outputs are
                    // assigned.
                    return false;
                }


                // The number of returned values must match the number of targets. For example, if
                // "LET a, b, c = INCLUDE(...)" gets back 2 values, a hard error is raised
                // reporting 2 and 3.
                if (vyst.Count != proms_vyst.Length) {
                    var ex = new GAdtInvalidArgumentException(21370074, 21300115, a_prikaz, vyst.Count.ToString(), proms_vyst.Length.ToString());
                    ex.HardError = true;
                    throw ex;
                }

                /// Přenos výstupních hodnot do proměnných
                for (int k = 0; k < vyst.Count; k++) {
                    // Values are assigned by position: the k-th output goes to the k-th name.
                    a_AdtEvalEng.SetVar(proms_vyst[k], vyst[k]);
                }

                /// vrácení typu příkazu zpět na LET
                a_prikaz.command_type = "LET";

            } else if (retezec.StartsWith("(")) {
                // A connection that should be open but is not counts as an unexpected drop: it is
                // logged, one emergency reconnect is tried, and the outcome is logged either way.
                if (!_AdtEvalEng.Database.Connected && _AdtEvalEng.Database.ShouldBeConnected) {
                    _AdtEvalEng.LogSqlError(new GAdtSqlNoConnectException(21300179, a_prikaz), "Bylo detekováno nenadálé ukončení DB připojení");
                    _AdtEvalEng.Database.EmergencyRestoreConnect();
                    if (_AdtEvalEng.Database.Connected) {
                        _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení byl úspěšný.");
                    } else {
                        _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení NEBYL úspěšný.");
                    }
                }
                // This check covers both a failed reconnect and a connection that was never
                // expected to be open.
                if (!a_AdtEvalEng.Database.Connected) {
                    throw new GAdtSqlNoConnectException(21300186, a_prikaz);
                }

                // A parenthesised SQL right-hand side must also end with ")"; Delej_DbSelect then
                // handles the whole command, and its result becomes the return value.
                if (!retezec.EndsWith(")")) {
                    throw new GAdtInvalidSyntaxException(21370002, 21300180, a_prikaz);
                }
                vrat = Delej_DbSelect(a_AdtEvalEng, a_prikaz);

            } else if (retezec.StartsWith("List_From_Select", true, CultureInfo.DefaultThreadCurrentCulture)) {
                // Same reconnect-then-check sequence as the SQL branch, with its own error codes.
                if (!_AdtEvalEng.Database.Connected && _AdtEvalEng.Database.ShouldBeConnected) {
                    _AdtEvalEng.LogSqlError(new GAdtSqlNoConnectException(21300181, a_prikaz), "Bylo detekováno nenadálé ukončení DB připojení");
                    _AdtEvalEng.Database.EmergencyRestoreConnect();
                    if (_AdtEvalEng.Database.Connected) {
                        _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení byl úspěšný.");
                    } else {
                        _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení NEBYL úspěšný.");
                    }
                }
                if (!a_AdtEvalEng.Database.Connected) {
                    throw new GAdtSqlNoConnectException(21300187, a_prikaz);
                }

                vrat = Delej_List_From_Select(a_AdtEvalEng, a_prikaz);

            } else if (proms.Length == 1) {
                // With one target, the expression's value is stored as it is, with no list
                // unpacking.
                string var_name = prom.Trim();

                try {
                    var_name = a_AdtEvalEng.NormalizeVarName(var_name);

                    // The name is normalized first, and then the "Var." prefix is stripped so that
                    // a dotted member path can be detected.
                    var var_name_no_prefix = var_name.CutFrom("Var.");

                    //----------------------- connection.name := --------------------------
                    if (var_name_no_prefix.Contains(".")) {
                        // For "Var.conn.name", this forms "Var.conn". If that is a defined
                        // variable of type VTADODB_CONNECTION whose value is null, an empty
                        // GAdtDataRow is stored in it, so the member assignment has a row to write
                        // into.
                        var match_connection_name = "Var." + var_name_no_prefix.CutTo(".");
                        if (a_AdtEvalEng.TestVar(match_connection_name) && (a_AdtEvalEng.GetVarType(match_connection_name) == VTYPE.VTADODB_CONNECTION)) {
                            var row = a_AdtEvalEng.GetVar(match_connection_name);
                            if (row == null) {
                                row = new GAdtDataRow();
                                a_AdtEvalEng.SetVar(match_connection_name, row);
                            }
                        }
                    }
                    //---------------- konec connection.name := konec  --------------------

                    object value = a_AdtEvalEng.Evaluate(retezec);
                    a_AdtEvalEng.SetVar(var_name, value);
                }
                catch (GAdtException e)
                {
                    // The failing command is attached to engine exceptions so the error can be
                    // tied to its place in the script.
                    e.AdtCommand = a_prikaz;
                    throw e;
                }
            } else {
                // With several targets, the expression is evaluated once and must yield a
                // List<object> with exactly one value per target.
                object value = null;
                try {
                    value = a_AdtEvalEng.Evaluate(retezec);
                } catch (GAdtException e) {
                    e.AdtCommand = a_prikaz;
                    throw e;
                }

                if (value is List<object>) {
                    List<object> values = (List<object>)value;
                    // For example, "LET a, b = f()" where f returns three values raises a hard
                    // error reporting 3 and 2.
                    if (values.Count != proms.Length) {
                        var ex = new GAdtInvalidArgumentException(21370072, 21300182, a_prikaz, values.Count.ToString(), proms.Length.ToString());
                        ex.HardError = true;
                        throw ex;
                    }
                    for (int j = 0; j < values.Count; j++) {
                        a_AdtEvalEng.SetVar(proms[j], values[j]);
                    }
                } else {
                    // A non-list result cannot be spread over several targets; the error reports
                    // the target count against "1".
                    var ex = new GAdtInvalidSyntaxException(21370073, 21300114, a_prikaz, proms.Length.ToString(), "1");
                    ex.HardError = true;
                    throw ex;
                }
            }
            // Stays true unless the SQL select or List_From_Select branch set it.
            return vrat;
        }


        /// <summary>
        /// Provede příkaz DEFINE
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private void Delej_Define(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // The text after "ZUDPARAM" is taken, or failing that the text after "DEFINE", found
            // case-insensitively through the uppercased copy. The parsing is identical to
            // Delej_Zudparam's.
            string novy = GStrFce.CutFrom(a_prikaz.command_text, a_prikaz.command_text.ToUpper(), "ZUDPARAM", false);
            if (string.IsNullOrWhiteSpace(novy)) {
                novy = GStrFce.CutFrom(a_prikaz.command_text, a_prikaz.command_text.ToUpper(), "DEFINE", false);
            }
            novy = novy.Trim();

            // After trimming, the part before the first space is the name and the part after it is
            // the type, so "x INTEGER" gives name "x" and type "INTEGER".
            string typ = GStrFce.CutFrom(novy, " ", false);
            novy = GStrFce.CutTo(novy, " ", false);

            // The definition is carried out by evaluating a generated call, for example DefineVar(
            // "x", "INTEGER" ).
            var expression = "DefineVar( \"" + novy + "\", \"" + typ + "\" )";
            try {
                // Failures are mapped to script errors: InvalidCastException becomes a type error
                // and ArgumentException an argument error, and any other exception is wrapped in
                // GAdtException. All of these are hard errors. Since this compiles,
                // GAdtInvalidArgumentException does not derive from ArgumentException, and its
                // catch must stay before the general one so it passes through unwrapped.
                a_AdtEvalEng.Evaluate(expression);
            } catch (InvalidCastException innerEx) {
                var ex = new GAdtInvalidTypeException(21370141, 21300214, a_prikaz, innerEx.Message);
                ex.HardError = true;
                throw ex;
            } catch (ArgumentException innerEx) {
                var ex = new GAdtInvalidArgumentException(21370142, 21300213, a_prikaz, innerEx.Message);
                ex.HardError = true;
                throw ex;
            } catch(GAdtInvalidArgumentException) {
                throw;
            } catch (Exception innerEx) {
                var ex = new GAdtException(21370143, 21300212, this.GetAssembly(), a_prikaz, innerEx.Message);
                ex.HardError = true;
                throw ex;
            }

        }

        /// <summary>
        /// Provede příkaz ZUDPARAM
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private void Delej_Zudparam(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz) {
            // Parses the name and type exactly as Delej_Define does, but evaluates DefineZudParam
            // instead of DefineVar and uses its own error codes.
            string novy = GStrFce.CutFrom(a_prikaz.command_text, a_prikaz.command_text.ToUpper(), "ZUDPARAM", false);
            if (string.IsNullOrWhiteSpace(novy)) {
                novy = GStrFce.CutFrom(a_prikaz.command_text, a_prikaz.command_text.ToUpper(), "DEFINE", false);
            }
            novy = novy.Trim();

            string typ = GStrFce.CutFrom(novy, " ", false);
            novy = GStrFce.CutTo(novy, " ", false);

            var expression = "DefineZudParam( \"" + novy + "\", \"" + typ + "\" )";
            try {
                // Same exception mapping as Delej_Define: casts become type errors, argument
                // errors become argument errors, GAdtInvalidArgumentException is rethrown as it
                // is, and anything else is wrapped. All wrapped errors are hard.
                a_AdtEvalEng.Evaluate(expression);
            } catch (InvalidCastException innerEx) {
                var ex = new GAdtInvalidTypeException(21370148, 21300214, a_prikaz, innerEx.Message);
                ex.HardError = true;
                throw ex;
            } catch (ArgumentException innerEx) {
                var ex = new GAdtInvalidArgumentException(21370147, 21300213, a_prikaz, innerEx.Message);
                ex.HardError = true;
                throw ex;
            } catch(GAdtInvalidArgumentException) {
                throw;
            } catch (Exception innerEx) {
                var ex = new GAdtException(21370146, 21300212, this.GetAssembly(), a_prikaz, innerEx.Message);
                ex.HardError = true;
                throw ex;
            }
        }

        /// <summary>
        /// Provede příkaz DO WHILE
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>        
        private bool Delej_While(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            bool vrat = true;
            string text = a_prikaz.command_text;

            // The condition is the text after the "--##DO_WHILE" marker and must end with "LOOP"
            // in any case. Those four characters are cut off, so "x < 10 LOOP" evaluates "x < 10
            // ".
            string condition = GStrFce.CutFrom(text, text.ToUpper(), "--##DO_WHILE", false);

            if (!condition.EndsWith("LOOP", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new GAdtInvalidSyntaxException(-131999, 21300188, a_prikaz, condition);
            }
            condition = GStrFce.Left(condition, condition.Length - 4);
            object value = null;
            try
            {
                value = a_AdtEvalEng.Evaluate(condition);
            }
            catch (InvalidCastException e)
            {
                var ex = new GAdtInvalidTypeException(21370140, 21300209, a_prikaz, e.Message);
                ex.HardError = true;
                throw ex;
            }
            catch (ArgumentException e)
            {
                var ex = new GAdtInvalidArgumentException(21370139, 21300210, a_prikaz, e.Message);
                ex.HardError = true;
                throw ex;
            } catch (Exception e) {
                // Any other evaluation failure becomes a hard generic engine error carrying the
                // message.
                throw new GAdtException(21370138, 21300211, a_prikaz, e.Message) { HardError = true };
            }

            if (value is bool)
            {
                //pokud vyraz neplati, hledej LOOP, jinak ne
                if ((bool)value)
                {
                    // A true condition records this command together with the current IF and TRY
                    // stacks. This lets LOOP, CONTINUE and EXIT jump back to it and restore the
                    // nesting state.
                    _while_stack.Push(new GWhilePoint(a_prikaz, _if_stack, _try_stack));
                }
                else
                {
                    //preskoci i vnorene bloky
                    vrat = Hledej_Loop();
                }
                return vrat;
            }
            // Any non-boolean result is a type error. A null result has no type to name.
            throw new GAdtInvalidTypeException(-131999, 21300084, a_prikaz, value?.GetType().ToString());
        }

        /// <summary>
        /// Provede příkaz EXIT
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Exit(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // EXIT outside any loop is a syntax error that reports the script name and line.
            if (_while_stack.Count == 0)
            {
                throw new GAdtInvalidSyntaxException(21370102, 21300201, a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());
            }
            {
                // The innermost loop is discarded, and the IF and TRY stacks are reset to their
                // state at its DO WHILE, dropping any blocks opened inside the loop body.
                var wp = _while_stack.Pop();
                _if_stack = wp._if_stack;
                _try_stack = wp._try_stack;
            }
            // The flag is raised only while searching forward for the loop's LOOP, and is cleared
            // again right after.
            _is_find_end_block = true;
            var vrat = Hledej_Loop();
            _is_find_end_block = false;
            return vrat;
        }

        /// <summary>
        /// Provede příkaz CONTINUE
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Continue(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            bool vrat = true;
            if (_while_stack.Count == 0)
            {
                throw new GAdtInvalidSyntaxException(21370101, 21300200, a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());
            }
            // CONTINUE drops the current loop entry and restores the IF and TRY stacks just as
            // EXIT does, but then jumps back instead of forward.
            GWhilePoint wp = _while_stack.Pop();
            _if_stack = wp._if_stack;
            _try_stack = wp._try_stack;
            GAdtCommand cp = wp._adtCommand;
            // The reader is rewound to the DO WHILE command so that it is read and evaluated
            // again; a true condition then pushes a fresh loop entry. The counters are set to
            // from_char - 1 and from_line - 1, with ";" as the last character.
            _AdtScriptReader.Seek(cp.stream_position, cp.stream_position_peek);
            _AdtScriptReader.Set_akt_char_num(cp.from_char - 1);
            _AdtScriptReader.Set_akt_line_char_num(cp.from_line_char);
            _AdtScriptReader.Set_akt_line_num(cp.from_line - 1 );
            _AdtScriptReader.Set_last_char(';');
            return vrat;
        }



        /// <summary>
        /// Provede příkaz LOOP
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>        
        private bool Delej_EndWhile(GAdtCommand a_prikaz)
        {
            bool vrat = true;
            if (_while_stack.Count == 0)
            {
                // LOOP without an open DO WHILE is a syntax error that reports the script name and
                // line.
                throw new GAdtInvalidSyntaxException(21370100, 21300199, a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());
            }
            {
                GWhilePoint wp = _while_stack.Pop();
                if (_AdtEvalEng.run_rezim == VRUNREZIM.VRNR_GOPAL)
                {
                    // In GOPAL mode, the IF and TRY nesting must be back to the depth saved at DO
                    // WHILE. For example, an IF opened in the body and not closed before LOOP
                    // leaves the counts 2 against 1 and raises an error.
                    if (_if_stack.Count != wp._if_stack.Count)
                    {
                        throw new GAdtInvalidSyntaxException(21370067, 21300118, a_prikaz);
                    }
                    if (_try_stack.Count != wp._try_stack.Count)
                    {
                        throw new GAdtInvalidSyntaxException(21370068, 21300119, a_prikaz);
                    }
                }
                GAdtCommand cp = wp._adtCommand;
                // The reader jumps back to the DO WHILE command. Its entry has just been popped,
                // so re-running it pushes a new one, and the stack depth stays the same from one
                // pass to the next.
                _AdtScriptReader.Seek(cp.stream_position, cp.stream_position_peek);
                _AdtScriptReader.Set_akt_char_num(cp.from_char - 1);
                _AdtScriptReader.Set_akt_line_char_num(cp.from_line_char);
                _AdtScriptReader.Set_akt_line_num(cp.from_line);
                _AdtScriptReader.Set_last_char(';');
            }
            return vrat;
        }





        /// <summary>
        /// Provede příkaz DO IF
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_If(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {

            bool vrat = true;
            string text = a_prikaz.command_text;

            // The condition is the text after the "--##IF" marker with its last four characters
            // cut off; unlike DO WHILE, those characters are not checked.
            string condition = GStrFce.CutFrom(text, text.ToUpper(), "--##IF", false);
            condition = GStrFce.Left(condition, condition.Length - 4);
            object value = null;


            try
            {
                value = a_AdtEvalEng.Evaluate(condition);
            }
            catch (InvalidCastException e)
            {
                var ex = new GAdtInvalidTypeException(21370132, 21300203, a_prikaz, e.Message);
                ex.HardError = true;
                throw ex;
            }
            catch (ArgumentException e)
            {
                var ex = new GAdtInvalidArgumentException(21370134, 21300205, a_prikaz, e.Message);
                ex.HardError = true;
                throw ex;
            } catch (Exception e) {
                // Evaluation failures are mapped as in DO WHILE: cast errors, argument errors and
                // then any other exception, all hard.
                throw new GAdtException(21370133, 21300204, a_prikaz, e.Message) { HardError = true };
            }
            // A null condition is rejected before the bool test, because calling value.GetType() on
            // null below would fail.
            if (value == null)
            {
                throw new GAdtInvalidTypeException(21370094, 21300194, a_prikaz);
            }
            if (value is bool)
            {
                if ((bool)value)
                {
                    // A true condition pushes the IF, and the matching ELSE, ELSE IF or END IF
                    // pops it later.
                    _if_stack.Push(a_prikaz);
                }
                else
                {
                    // A false condition searches forward for an ELSE or END IF; this search
                    // receives the evaluation engine, unlike the other searches.
                    _is_find_end_block = true; //abych mel jistotu ze nic nepreskocim
                    vrat = Hledej_ElseOrEndIf(a_AdtEvalEng);
                    _is_find_end_block = false;
                }
            }
            else
            {
                // Any non-boolean condition is a type error that names the value's runtime type.
                throw new GAdtInvalidTypeException(-131998, 21300083, a_prikaz, value.GetType().ToString());
            }
            return vrat;

        }



        /// <summary>
        /// Provede příkaz ELSE IF
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_ElseIf(GAdtCommand a_prikaz)
        {
            // Reaching ELSE IF during normal execution means an earlier branch ran, so its IF
            // entry is popped and everything up to END IF is skipped.
            if (_if_stack.Count == 0)
            {
                throw new GAdtInvalidSyntaxException(21370103, 21300202, a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());
            }
            _if_stack.Pop();
            _is_find_end_block = true;
            var vrat = Hledej_EndIf();
            _is_find_end_block = false;
            return vrat;
        }

        /// <summary>
        /// Provede příkaz ELSE
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Else(GAdtCommand a_prikaz)
        {
            // Reaching ELSE during normal execution means the IF branch ran, so its entry is
            // popped and the else block is skipped up to END IF.
            if (_if_stack.Count == 0)
            {
                throw new GAdtInvalidSyntaxException(21370098, 21300197, a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());
            }
            _if_stack.Pop();
            _is_find_end_block = true;
            var vrat = Hledej_EndIf();
            _is_find_end_block = false;
            return vrat;
        }

        /// <summary>
        /// Provede příkaz END IF
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>         
        private bool Delej_EndIf(GAdtCommand a_prikaz)
        {
            bool vrat = true;
            if (_if_stack.Count == 0)
            {
                // END IF without an open IF is a syntax error that reports the script name and
                // line.
                throw new GAdtInvalidSyntaxException(21370020, 21300112, a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());
            }
            // Removes the entry pushed by a true IF.
            _if_stack.Pop();
            return vrat;
        }





        /// <summary>
        /// Provede příkaz TRY
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Try(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            bool vrat = true;
            // Records the TRY command together with the current loop and IF stacks.
            _try_stack.Push(new GTryCatchPoint(a_prikaz, _while_stack, _if_stack));
            return vrat;
        }


        /// <summary>
        /// Provede příkaz CATCH
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Catch(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // CATCH without an open TRY is a syntax error.
            if (_try_stack.Count == 0)
            {
                throw new GAdtInvalidSyntaxException(21370099, 21300198, a_prikaz, a_prikaz.script_name, a_prikaz.from_line.ToString());
            }
            // Reaching CATCH during normal execution means the TRY body finished, so its entry is
            // removed and the catch block is skipped up to END TRY.
            _try_stack.Pop();
            _is_find_end_block = true;
            var vrat = Hledej_EndTry();
            _is_find_end_block = false;
            return vrat;
        }


        /// <summary>
        /// Provede příkaz END TRY
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>   
        private bool Delej_EndTry(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {           
            // Changes no state: the TRY entry has already been removed when CATCH was reached.
            return true;
        }

        /// <summary>
        /// Provede příkaz ERROR STOP | IGNORE | NEPIS | PIS
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Error(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // The mode is the text after "ERROR" in the uppercased command. STOP and IGNORE set
            // Var.err_stop to true or false, and PIS and NEPIS set Var.err_pis to true or false.
            string mode = GStrFce.CutFrom(a_prikaz.command_text.ToUpper(), "ERROR", false);
            switch (mode.Trim())
            {
                case "STOP":
                    a_AdtEvalEng.SetVar("Var.err_stop", true);
                    break;
                case "IGNORE":
                    a_AdtEvalEng.SetVar("Var.err_stop", false);
                    break;
                case "NEPIS":
                    a_AdtEvalEng.SetVar("Var.err_pis", false);
                    break;
                case "PIS":
                    a_AdtEvalEng.SetVar("Var.err_pis", true);
                    break;
                default:
                    //nemelo by nastat, osetreno uz pri parsovani
                    throw new GAdtInvalidSyntaxException(21370012, 21300117, null);
            }
            return true;
        }


        /// <summary>
        /// Provede příkaz SEPAR ZNAK1 | ZNAK2
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Separ(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // ZNAK2 stores ";;" and ZNAK1 stores ";" in Var.separ_znak. Unlike the other settings,
            // this one is written through SetLVar.
            string mode = GStrFce.CutFrom(a_prikaz.command_text.ToUpper(), "SEPAR", false);
            switch (mode.Trim())
            {
                case "ZNAK2":
                    a_AdtEvalEng.SetLVar("Var.separ_znak", ";;");
                    break;
                case "ZNAK1":
                    a_AdtEvalEng.SetLVar("Var.separ_znak", ";");
                    break;
                default:
                    //nemelo by nastat, osetreno uz pri parsovani
                    throw new GAdtInvalidSyntaxException(21370019, 21300116, null);
            }
            return true;
        }


        /// <summary>
        /// Provede příkaz IGNORE (/D;J/)
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Ignore(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // The codes between the parentheses are stored uppercased and trimmed as one string,
            // replacing any earlier list; for example, "IGNORE (abc)" stores "ABC".
            string codes = GStrFce.CutFromTo(a_prikaz.command_text.ToUpper(), "(", ")", false);
            codes = codes.Trim();
            a_AdtEvalEng.SetVar("Var.err_ignore", codes);
            return true;
        }


        /// <summary>
        /// Provede příkaz NEPIS(/D;J/)
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Nepis(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // Same handling as IGNORE, but the code string goes to Var.err_nepis.
            string codes = GStrFce.CutFromTo(a_prikaz.command_text.ToUpper(), "(", ")", false);
            codes = codes.Trim();
            a_AdtEvalEng.SetVar("Var.err_nepis", codes);
            return true;
        }

        /// <summary>
        /// Provede příkaz INCLUDE ( /S/ [,par1, .. ,par n])
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private object Delej_Include(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {

            // The text inside the parentheses holds the script name, optionally followed by
            // parameters.
            var script = GStrFce.CutFromTo(a_prikaz.command_text, "(", ")", false);
            string param_list = "";
            // Parameters are given either in square brackets or as a comma list after the script
            // name. For example, "(s, a, b)" gives script "s" and the parameters "a, b".
            if (script.Contains("[")) {
                // The bracketed form "(s[a, b])" gives script "s" and parameter list "a, b".
                param_list = GStrFce.CutFromTo(script, "[", "]", false);
                script = GStrFce.CutTo(script, "[", false);
            } else {
                param_list = script.CutFrom(",");
                // Appending "," ensures the cut finds a comma even when there are no parameters,
                // so "(s)" still gives "s".
                script = (script + ",").CutTo(",");
            }
           
            script = script.Trim();
            // A name that is neither a "Var." variable nor a defined constant is quoted so the
            // engine treats it as a literal string: s becomes 's'.
            if (!script.StartsWith("Var.", StringComparison.OrdinalIgnoreCase) && !a_AdtEvalEng.Constants.ContainsKey(script)) {
                script = "'" + script + "'";
            }


            var vrat = a_AdtEvalEng.Delej_Include(a_prikaz, script, param_list);

            /// Pokud byl v includovaném scriptu zavolán STOP, přenese se stav zastavení i sem
            if (a_AdtEvalEng.IsHalt){
                    // Setting `_is_halt` here is what lets the caller's IsHalt check, such as the
                    // one in Delej_Let, stop this script as well.
                    _is_halt = true;
            }


            return vrat;
        }

        /// <summary>
        /// Provede příkaz RETURN
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Return(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // The expression in parentheses is found through a search text from SubsSubstr. If
            // that yields only whitespace, the text after "RETURN" is used instead, so both the
            // parenthesised and the bare forms work.
            string search_text = GStrFce.SubsSubstr(a_prikaz.command_text, "(", ")");
            string expr = GStrFce.CutFromTo(a_prikaz.command_text, search_text, "(", ")", false);
            if (expr.Trim() == string.Empty)
            {
                expr = GStrFce.CutFrom(a_prikaz.command_text, a_prikaz.command_text.ToUpper(), "RETURN", false);
            }
            return a_AdtEvalEng.Delej_Return(expr);
        }

        /// <summary>
        /// Provede příkaz THROW
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Throw(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // Same fallback as RETURN: the expression in parentheses is used, or, if it is blank,
            // everything after "THROW".
            var expr = GStrFce.CutFromTo(a_prikaz.command_text, "(", ")", false);
            if (expr.Trim() == string.Empty)
            {
                expr = GStrFce.CutFrom(a_prikaz.command_text, a_prikaz.command_text.ToUpper(), "THROW", false);
            }
            return a_AdtEvalEng.Delej_Throw(a_prikaz, expr);
        }

        /// <summary>
        /// Provede příkaz MESSAGEBOX
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_MessageBox(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // Only the text inside the parentheses is passed to the engine, together with the
            // command.
            string expr = GStrFce.CutFromTo(a_prikaz.command_text, "(", ")", false);
            return a_AdtEvalEng.Delej_Message(a_prikaz, expr);
        }

        /// <summary>
        /// Provede příkaz PAUSE
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Pause(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // The wait is handled entirely by the engine held in the field.
            return _AdtEvalEng.Delej_Pause(a_prikaz);
        }

        /// <summary>
        /// Provede příkaz ONERROR {IN/OUT}
        /// </summary>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_OnError(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            bool vrat = true;
            // The mode is the text in the parentheses. The script name is the text after ")" and
            // then after "INCLUDE", cut from an uppercased copy, so "ONERROR(IN) INCLUDE handler"
            // passes "IN" and "HANDLER".
            string rezim = GStrFce.CutFromTo(a_prikaz.command_text, "(", ")", false);
            string script = GStrFce.CutFrom(a_prikaz.command_text, ")", false);
            script = GStrFce.CutFrom(script.ToUpper(), "INCLUDE", false);
            script = script.Trim();

            _AdtEvalEng.Delej_OnError(a_prikaz, rezim, script);
            // Always true: the engine's result is not checked here.
            return vrat;
        }
    }
}
